/*
 * Runs Setup.exe end to end under mono and checks which msiexec or Explorer call it makes for each
 * set of options and installed state. Each test gets a new temporary folder holding a copy of the
 * exe and a setup.ini. Run writes the installed-product record, puts stubs/ ahead on the search
 * paths, and captures the exit code and stdout lines. The tests read those lines as the arguments
 * handed to msiexec, or as the folder handed to Explorer. Dispose deletes the whole folder after
 * each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Setup.Tests
{
    // Runs the built Setup.exe under mono as a user would, from a folder of its own, with the
    // stand-ins from stubs/ in place of Windows Installer and Explorer.
    public sealed class JobTests : IDisposable
    {
        private const string ProductCode = "{3E5B7A20-9C41-4D6F-8A12-5B0E4C7D9F31}";
        // A Unix exit code keeps only the low byte of msiexec's 1619 (the package cannot be opened).
        private const int PackageMissing = 1619 % 256;
        /// <summary>
        /// Four levels up from the test output folder is where src/ and stubs/ are found.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        private readonly string folder = Directory.CreateTempSubdirectory("setup-test").FullName;
        private readonly string exeFolder;
        private readonly string tempFolder;

        public JobTests()
        {
            exeFolder = Directory.CreateDirectory(Path.Combine(folder, "exe")).FullName;
            tempFolder = Directory.CreateDirectory(Path.Combine(folder, "tmp")).FullName;
            File.Copy(Path.Combine(Root, "src/bin/Debug/net48/Setup.exe"), Path.Combine(exeFolder, "Setup.exe"));
            File.WriteAllLines(Path.Combine(exeFolder, "setup.ini"), new[] { ProductCode, "2.0.0.0", "2.0" });
        }

        public void Dispose() => Directory.Delete(folder, true);

        // installed: the product's state and version as Windows Installer knows them, or "" for none.
        private (int ExitCode, string[] Output) Run(string installed, params string[] args)
        {
            string products = Path.Combine(folder, "products");
            File.WriteAllText(products, installed == "" ? "" : ProductCode + " " + installed);
            string stubs = Path.Combine(Root, "stubs");
            var info = new ProcessStartInfo("mono") { RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(exeFolder, "Setup.exe"));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["TMPDIR"] = tempFolder;
            info.Environment["MSI_PRODUCTS"] = products;
            // The stubs folder comes first, so the msiexec and explorer found there win over any
            // others.
            info.Environment["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            info.Environment["LD_LIBRARY_PATH"] = stubs;
            using Process process = Process.Start(info)!;
            // Stdout is read to the end before waiting, so a full pipe cannot stall the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // RemoveEmptyEntries drops the empty piece after the final newline, so a run that
            // prints nothing yields an empty array.
            return (process.ExitCode, output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void InstallHandsThePackageTheLogAndTheArgumentsToMsiexec()
        {
            // No package sits beside the exe yet, so this run fails with 1619, but its output
            // still reveals the package path Setup expects.
            var missing = Run("", "-", "A=1", "DIR=a b");
            Assert.Equal(PackageMissing, missing.ExitCode);
            Assert.Equal("/i", missing.Output[0]);
            string package = missing.Output[1];
            Assert.Equal(exeFolder, Path.GetDirectoryName(package));
            File.WriteAllText(package, "");

            var (exitCode, output) = Run("", "-", "A=1", "DIR=a b");

            Assert.Equal(0, exitCode);
            // The log name is not known in advance, so it is taken from its place after "/l*v" and
            // checked by folder instead.
            string log = output[3];
            Assert.Equal(new[] { "/i", package, "/l*v", log, "A=1", "DIR=a b" }, output);
            Assert.Equal(tempFolder, Path.GetDirectoryName(log));
            // The log is expected to hold the same lines that were printed.
            Assert.Equal(output, File.ReadAllLines(log));
        }

        // Installed at the same version, or older but in a state other than local (3) or default (5).
        [Theory]
        [InlineData("5 2.0.0.0")]
        [InlineData("4 1.0.0.0")]
        public void InstallsWhenNoUpgradeIsDue(string installed)
        {
            Assert.Equal("/i", Run(installed, "/q").Output[0]);
        }

        [Fact]
        public void QuietUpgradeReinstallsOverAnOlderVersion()
        {
            var (_, output) = Run("3 1.0.0.0", "/Q");

            Assert.Equal("/fvomus", output[0]);
            // Only the mode and the /quiet position are checked; the second argument is left open.
            Assert.Equal("/quiet", output[2]);
        }

        [Fact]
        public void DowngradeIsRefused()
        {
            var (exitCode, output) = Run("5 3.0.0.0", "/q");

            Assert.Equal(2, exitCode);
            // Nothing printed means no msiexec call was made.
            Assert.Empty(output);
        }

        [Fact]
        public void RawHandsOnlyTheArgumentsOn()
        {
            // The same newer installed version that DowngradeIsRefused rejects is ignored here;
            // only the arguments after "-" come out.
            Assert.Equal(new[] { "/i", "x.msi" }, Run("5 3.0.0.0", "/raw", "-", "/i", "x.msi").Output);
        }

        [Theory]
        [InlineData("/x")]
        [InlineData("/X")]
        public void ExtractCopiesTheTopLevelFilesAndOpensExplorer(string option)
        {
            File.WriteAllText(Path.Combine(exeFolder, "readme.txt"), "text");
            Directory.CreateDirectory(Path.Combine(exeFolder, "sub"));

            var (exitCode, output) = Run("", option);

            Assert.Equal(0, exitCode);
            // Exactly one folder is made under TMPDIR. The sub directory is left out of the copy,
            // and the printed line is the folder opened.
            string copy = Assert.Single(Directory.GetDirectories(tempFolder));
            Assert.Equal(new[] { "Setup.exe", "readme.txt", "setup.ini" },
                         Directory.GetFileSystemEntries(copy).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            Assert.Equal(copy, output[0]);
        }
    }
}
