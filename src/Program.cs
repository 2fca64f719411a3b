/*
 * Launches msiexec to install or upgrade an MSI product, and can instead copy its own folder to a
 * temp directory. Options come first: /x does the copy, /q turns quiet mode on, /raw skips package
 * handling, and "-" sends every later argument straight through to msiexec. Otherwise it picks the
 * x86 or x64 package to match the process bitness and reads the product code and versions from
 * setup.ini. It asks msi.dll whether an installed machine-wide copy exists, then chooses a fresh
 * install, an upgrade reinstall or a refusal. It runs msiexec with verbose logging and returns its
 * exit code.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Text;


namespace Setup
{
    class Program
    {
        #region Interop

        /// <summary>
        /// Product states returned by MsiQueryProductState; ADVERTISED and REMOVED share the value
        /// 1, and only LOCAL and DEFAULT are treated as installed below.
        /// </summary>
        private enum INSTALLSTATE
        {
            INSTALLSTATE_NOTUSED = -7,  // component disabled
            INSTALLSTATE_BADCONFIG = -6,  // configuration data corrupt
            INSTALLSTATE_INCOMPLETE = -5,  // installation suspended or in progress
            INSTALLSTATE_SOURCEABSENT = -4,  // run from source, source is unavailable
            INSTALLSTATE_MOREDATA = -3,  // return buffer overflow
            INSTALLSTATE_INVALIDARG = -2,  // invalid function argument
            INSTALLSTATE_UNKNOWN = -1,  // unrecognized product or feature
            INSTALLSTATE_BROKEN = 0,  // broken
            INSTALLSTATE_ADVERTISED = 1,  // advertised feature
            INSTALLSTATE_REMOVED = 1,  // component being removed (action state, not settable)
            INSTALLSTATE_ABSENT = 2,  // Uninstalled (or action state absent but clients remain)
            INSTALLSTATE_LOCAL = 3,  // installed on local drive
            INSTALLSTATE_SOURCE = 4,  // run from source, CD or net
            INSTALLSTATE_DEFAULT = 5,  // use default, local or source
        }

        /// <summary>
        /// Install contexts for MsiGetProductInfoEx; only MACHINE is queried, so a per-user install
        /// makes the version query fail and leaves a plain install.
        /// </summary>
        private enum MSIINSTALLCONTEXT
        {
            MSIINSTALLCONTEXT_FIRSTVISIBLE = 0,
            MSIINSTALLCONTEXT_NONE = 0, 
            MSIINSTALLCONTEXT_USERMANAGED = 1, 
            MSIINSTALLCONTEXT_USERUNMANAGED = 2, 
            MSIINSTALLCONTEXT_MACHINE = 4, 
            MSIINSTALLCONTEXT_ALL = 7, 
            MSIINSTALLCONTEXT_ALLUSERMANAGED = 8 
        }   

        
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern INSTALLSTATE MsiQueryProductState([MarshalAs(UnmanagedType.LPWStr)] string szProduct);

        /// <summary>
        /// Writes the named product property into lpValue, with pcchValue as the in/out buffer size
        /// in characters; a return of 0 means success.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductInfoEx(
            [MarshalAs(UnmanagedType.LPWStr)] string szProductCode,
            [MarshalAs(UnmanagedType.LPWStr)] string szUserSid,
            MSIINSTALLCONTEXT dwContext,
            [MarshalAs(UnmanagedType.LPWStr)] string szProperty,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpValue,
            ref int pcchValue);

        [DllImport("msi.dll")]
        private static extern int MsiOpenPackage(
            [MarshalAs(UnmanagedType.LPWStr)] string szPackagePath, out IntPtr hProduct);

        [DllImport("msi.dll")]
        private static extern int MsiCloseHandle(IntPtr hAny);
        #endregion


        /// <summary>
        /// Exit codes: 0 after /x, 1 when the user cancels the upgrade prompt, 2 when a newer
        /// version is installed, and otherwise the exit code of msiexec.
        /// </summary>
        static int Main(string[] args)
        {
            // The MSI packages and setup.ini are resolved in the folder holding the running
            // assembly.
            string installDirectory = Path.GetDirectoryName(typeof (Program).Assembly.Location);
            string logFile = Path.Combine(Path.GetTempPath(), "PostSharp 2.0 Setup.log");

            StringBuilder passThroughArgs = new StringBuilder();
            bool quiet = false;
            bool passThrough = false;
            bool raw = false;

            foreach (string arg in args)
            {
                // After "-", every argument is collected as it stands, including /q or /raw.
                // Arguments with spaces are re-quoted, so `"INSTALLDIR=C:\My Dir"` stays one
                // msiexec argument.
                if (passThrough)
                {
                    if (passThroughArgs.Length > 0) 
                        passThroughArgs.Append(' ');
                    if (arg.Contains(" "))
                    {
                        passThroughArgs.Append('"');
                        passThroughArgs.Append(arg);
                        passThroughArgs.Append('"');
                    }
                    else
                    {
                        passThroughArgs.Append(arg);
                    }

                    continue;
                }


                // Matching ignores case, and arguments that match no case fall out of the switch
                // and are ignored.
                switch (arg.ToLowerInvariant())
                {
                    case "/x":
                        // GetTempFileName creates an empty file with a unique name; deleting it
                        // and creating a directory at that path reuses the name. Only top-level
                        // files are copied.
                        string copyDirectory = Path.GetTempFileName();
                        File.Delete(copyDirectory);
                        Directory.CreateDirectory(copyDirectory);

                        foreach (string file in Directory.GetFiles(installDirectory))
                        {
                            File.Copy(file, Path.Combine(copyDirectory, Path.GetFileName(file)));
                        }

                        // /n opens a new Explorer window and /root roots it at the copy.
                        Process.Start("explorer.exe", "/n /root,\"" + copyDirectory + "\"");

                        return 0;

                    case "/q":
                        quiet = true;
                        continue;

                    case "/raw":
                        raw = true;
                        continue;

                    // break leaves only the switch; the "-" itself is not appended, since
                    // pass-through starts with the next argument.
                    case "-":
                        passThrough = true;
                        break;
                }
            }

            string arguments;
            
            // In raw mode the command line is just the pass-through arguments, with no package
            // path, version check, /quiet or log switch added.
            if ( raw )
            {
                arguments = passThroughArgs.ToString();
            }
            else
            {
                // IntPtr.Size is 4 in a 32-bit process, so a 32-bit process on a 64-bit system
                // still picks the x86 package.
                string msiPath =
                    Path.Combine(installDirectory,
                                 IntPtr.Size == 4 ? "PostSharp-x86.msi" : "PostSharp-x64.msi");
                string setupMode = "/i";

                // setup.ini holds, line by line, the product code, the package version and the
                // version shown to the user; a missing line or an unparsable version throws.
                string[] setupInfo = File.ReadAllLines(Path.Combine(installDirectory, "setup.ini"));
                string productCode = setupInfo[0];
                Version installVersion = new Version(setupInfo[1]);
                Version displayVersion = new Version(setupInfo[2]);

                // Any state other than LOCAL (3) or DEFAULT (5) keeps setupMode "/i".
                INSTALLSTATE currentState = MsiQueryProductState(productCode);

                if (currentState == INSTALLSTATE.INSTALLSTATE_DEFAULT ||
                    currentState == INSTALLSTATE.INSTALLSTATE_LOCAL)
                {
                    // The capacity of 32 characters is passed by ref as pcchValue.
                    int bufferSize = 32;
                    StringBuilder versionString = new StringBuilder(bufferSize);
                    int queryResult = MsiGetProductInfoEx(productCode, null, MSIINSTALLCONTEXT.MSIINSTALLCONTEXT_MACHINE,
                                                          "VersionString", versionString, ref bufferSize);
                    // A nonzero result skips the comparison, so the package is installed with
                    // "/i".
                    if (queryResult == 0)
                    {
                        Version currentVersion = new Version(versionString.ToString());
                        // Empties the builder before the second query fills it.
                        versionString.Length = 0;
                        queryResult = MsiGetProductInfoEx(productCode, null,
                                                          MSIINSTALLCONTEXT.MSIINSTALLCONTEXT_MACHINE,
                                                          "VersionString", versionString, ref bufferSize);
                        // If the second query fails, the installed version also serves as the
                        // display version.
                        Version currentDisplayVersion = queryResult == 0 ? new Version(versionString.ToString()) : currentVersion;




                        if (currentVersion != installVersion)
                        {
                            if (currentVersion < installVersion)
                            {
                                // In quiet mode there is no prompt and the upgrade proceeds;
                                // Cancel or closing the box returns 1.
                                if (!quiet &&
                                    MessageBox.Show(
                                        string.Format("Do you want to upgrade PostSharp {0} to version {1}?",
                                                      currentDisplayVersion, displayVersion), "PostSharp 2.0 Setup Program",
                                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) !=
                                    DialogResult.OK)
                                    return 1;

                                // Reinstall switch: f with v re-caches the package, and o, m, u
                                // and s replace older or missing files and rewrite machine and
                                // user registry entries and shortcuts.
                                setupMode = "/fvomus";
                            }
                            else if (currentVersion > installVersion)
                            {
                                if (!quiet)
                                {
                                    MessageBox.Show(
                                        string.Format(
                                            "The current setup program is for PostSharp {0}, but the more recent PostSharp {1} is already installed on your machine.",
                                            displayVersion, currentDisplayVersion), "PostSharp 2.0 Setup Program",
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }

                                return 2;
                            }
                        }
                    }
                }

                // Gives for example `/i "<dir>\PostSharp-x64.msi"  /quiet /l*v "<temp>\PostSharp
                // 2.0 Setup.log"`, with any pass-through arguments added last.
                arguments = string.Format("{0} \"{1}\" ", setupMode, msiPath);
                if (quiet) arguments += " /quiet";
                arguments += string.Format(" /l*v \"{0}\"", logFile);

                if (passThroughArgs.Length > 0)
                    arguments += " " + passThroughArgs;
            }

            ProcessStartInfo processInfo = new ProcessStartInfo();
            // msiexec is taken from the System folder, not looked up on the PATH.
            processInfo.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
            processInfo.Arguments = arguments;
            // Starts msiexec directly, without the shell, with the install folder as its working
            // directory.
            processInfo.UseShellExecute = false;
            processInfo.WorkingDirectory = installDirectory;

            // Replaces any earlier contents of the log file with a single line giving the command
            // about to run.
            File.WriteAllText(logFile, string.Format("Starting: \"{0}\" {1}", processInfo.FileName, processInfo.Arguments));

            Process msiExec = Process.Start(processInfo);
            // Blocks until msiexec exits so that its exit code becomes this program's exit code.
            msiExec.WaitForExit();
            return msiExec.ExitCode;
        }
    }
}
