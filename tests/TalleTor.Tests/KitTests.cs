using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace TalleTor.Tests
{
    [Collection("rig")]
    public class KitTests : IDisposable
    {
        private readonly RigFixture rig;
        public KitTests(RigFixture rig) { this.rig = rig; RigFixture.Stub("rig-device", "restart"); }
        public void Dispose() { RigFixture.Stub("rig-device", "restart"); }

        /// <summary>
        /// Runs a kit's Restore.ps1 with the PowerShell 7 that .ci/run installs into build/pwsh.
        /// </summary>
        private static int Restore(string kit, string arguments, out string output)
        {
            string pwsh = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../build/pwsh/pwsh"));
            Assert.True(File.Exists(pwsh), "PowerShell 7 missing: dotnet tool install PowerShell --version 7.6.10 --tool-path build/pwsh");
            ProcessStartInfo start = new ProcessStartInfo(pwsh, "-NoProfile -NonInteractive -File " + Path.Combine(kit, "Restore.ps1") + " " + arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            using (Process process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                output += error.Result;
                return process.ExitCode;
            }
        }

        [Fact]
        public void RestorePutsTheSettingsBack()
        {
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TalleTorBackups");
            string[] before = Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0];
            string target = rig.Bundle.Get("settings").target, original = Bundle.HashFile(rig.Device(target));
            using (AdbTransport adb = rig.Connect())
                adb.Install(new InstallationOptions(new[] { "settings" }), ComponentAudit.Check(adb, rig.Bundle, null), null, false, text => { });
            Assert.NotEqual(original, Bundle.HashFile(rig.Device(target)));
            string kit = Directory.GetDirectories(root).Except(before).Single(), output;

            // The offline check passes on the kit and fails on a copy whose backup.tar lost a byte.
            Assert.True(Restore(kit, "-ValidateOnly", out output) == 0, output);
            string broken = Path.Combine(Path.GetTempPath(), "kit-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(broken, "tools"));
            foreach (string file in Directory.GetFiles(kit, "*", SearchOption.AllDirectories)) File.Copy(file, broken + file.Substring(kit.Length));
            using (FileStream tar = File.Open(Path.Combine(broken, "backup.tar"), FileMode.Open)) tar.SetLength(tar.Length - 1);
            Assert.Equal(1, Restore(broken, "-ValidateOnly", out output));
            Assert.Contains("backup.tar", output);
            Directory.Delete(broken, true);

            Assert.True(Restore(kit, "-Ip " + RigFixture.Ip, out output) == 0, output);
            Assert.Equal(original, Bundle.HashFile(rig.Device(target)));
            using (AdbTransport adb = rig.Connect())
                Assert.False(ComponentAudit.Check(adb, rig.Bundle, null).States["settings"].Current);

            // Another head unit at the same address is refused before anything is pushed.
            RigFixture.Stub("rig-device", "restart --serial TU0000000002");
            Assert.Equal(1, Restore(kit, "-Ip " + RigFixture.Ip, out output));
            Assert.Contains("другая ГУ", output);
            Assert.Empty(Directory.GetFileSystemEntries(rig.Device("data/local/tmp")));
        }
    }
}
