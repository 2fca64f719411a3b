/* Stand-in for Windows Installer's msi.dll (a host program), built into libmsi.so: only the two
   functions that Setup.exe calls. The installed products are read from the text file named by the
   environment variable MSI_PRODUCTS, one a line: "{product code} <state number> <version string>".
   No variable or no file means that nothing is installed. Strings are UTF-16, as Windows has them. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define INSTALLSTATE_UNKNOWN (-1)
#define ERROR_MORE_DATA 234
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608

static void narrow(const uint16_t *wide, char *text, size_t size)
{
    size_t i = 0;
    while (wide && wide[i] && i + 1 < size)
    {
        text[i] = (char)wide[i];
        i++;
    }
    text[i] = 0;
}

/* Returns 1 and the product's state and version when the product is listed, else 0. */
static int find_product(const uint16_t *product, int *state, char *version)
{
    char code[128], listed[128];
    const char *path = getenv("MSI_PRODUCTS");
    FILE *file = path ? fopen(path, "r") : NULL;
    int found = 0;

    if (!file)
        return 0;
    narrow(product, code, sizeof code);
    while (!found && fscanf(file, "%127s %d %127s", listed, state, version) == 3)
        found = strcmp(listed, code) == 0;
    fclose(file);
    return found;
}

int MsiQueryProductState(const uint16_t *product)
{
    int state;
    char version[128];

    return find_product(product, &state, version) ? state : INSTALLSTATE_UNKNOWN;
}

unsigned MsiGetProductInfoEx(const uint16_t *product, const uint16_t *user_sid, int context,
                             const uint16_t *property, uint16_t *value, int *length)
{
    int state, size, i;
    char version[128], name[64];

    if (!find_product(product, &state, version))
        return ERROR_UNKNOWN_PRODUCT;
    narrow(property, name, sizeof name);
    if (strcmp(name, "VersionString") != 0)
        return ERROR_UNKNOWN_PROPERTY;
    size = *length;
    *length = (int)strlen(version);
    if (*length >= size)
        return ERROR_MORE_DATA;
    for (i = 0; i <= *length; i++)
        value[i] = (uint16_t)version[i];
    return 0;
}
