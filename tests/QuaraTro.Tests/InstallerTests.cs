/*
 * Runs the built installer under mono and checks the .addin manifests it writes under
 * /usr/share/Autodesk/Revit/Addins. The constructor provides only a 2023 folder. It records the
 * highest directory it had to create, so Dispose removes exactly that: the whole Autodesk folder
 * if it was absent, or else just the 2023 folder. RunInstaller asserts exit code 0 and returns
 * standard output.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QuaraTro.Tests
{
    // Runs the built AddIns.exe under Mono, as its users run it; Mono's CommonApplicationData is /usr/share.
    public class InstallerTests : IDisposable
    {
        static readonly string AddinsRoot = "/usr/share/Autodesk/Revit/Addins";
        static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "AddIns.exe");
        readonly string _made;

        public InstallerTests()
        {
            _made = Directory.Exists("/usr/share/Autodesk") ? Path.Combine(AddinsRoot, "2023") : "/usr/share/Autodesk";
            Directory.CreateDirectory(Path.Combine(AddinsRoot, "2023"));
        }

        public void Dispose()
        {
            Directory.Delete(_made, true);
        }

        static string RunInstaller(string args)
        {
            var start = new ProcessStartInfo("mono", $"\"{Exe}\" {args}") { RedirectStandardOutput = true };
            // MONO_IOMAP=all has Mono accept backslash separators and match file names regardless
            // of case.
            start.Environment["MONO_IOMAP"] = "all";
            using (var process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe buffer
                // cannot stall the child process.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        [Fact]
        public void WritesTheManifestForEachInstalledVersionOnly()
        {
            RunInstaller("");

            var manifest = File.ReadAllText(Path.Combine(AddinsRoot, "2023", "GARDENIAToolbar.addin"));
            Assert.Contains("<FullClassName>QuaraTro.AppBar</FullClassName>", manifest);
            Assert.Contains($"<Assembly>{AppContext.BaseDirectory.TrimEnd('/')}\\Revit2023\\QuaraTro.dll</Assembly>", manifest);
            Assert.False(Directory.Exists(Path.Combine(AddinsRoot, "2021")));
        }

        [Fact]
        public void RemoveDeletesTheManifests()
        {
            RunInstaller("");
            RunInstaller("remove");

            Assert.False(File.Exists(Path.Combine(AddinsRoot, "2023", "GARDENIAToolbar.addin")));
        }
    }
}
