/*
 * Each test here installs settings on the rig and finds the backup kit folder that the install
 * leaves behind. It then runs the kit's Restore.ps1 to validate the kit, to reject a damaged copy,
 * to restore the file and to refuse a different head unit. The device stub is restarted in both
 * the constructor and Dispose, so a serial changed by one test never carries over to the next test
 * in the shared "rig" collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TalleTor.Tests
{
    [Collection("rig")]
    public class KitTests : IDisposable
    {
        private readonly RigFixture rig;
        public KitTests(RigFixture rig) { this.rig = rig; RigFixture.Stub("rig-device", "restart"); }
        public void Dispose() { RigFixture.Stub("rig-device", "restart"); }

        // The kit's Restore.ps1 under the PowerShell 7 that .ci/run installs into build/pwsh.
        private static string Restore(string kit, string arguments)
        {
            // Five levels up from the test binaries' folder leads to the repository root, where
            // build/pwsh/pwsh is expected.
            string pwsh = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../build/pwsh/pwsh");
            ProcessStartInfo start = new ProcessStartInfo(pwsh, "-NoProfile -File " + Path.Combine(kit, "Restore.ps1") + " " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Putting the exit code in front of the combined output lets the assertions match
                // on "0 " or "1 " and still search the text for messages.
                return process.ExitCode + " " + output;
            }
        }

        [Fact]
        public void RestorePutsTheSettingsBack()
        {
            // This snapshot of existing backup folders lets the new kit be found by set difference
            // after the install.
            string[] before = RigFixture.Folders(RigFixture.BackupRoot);
            string target = rig.Device(rig.Bundle.Get("settings").target), original = Bundle.HashFile(target);
            using (AdbTransport adb = rig.Connect())
                adb.Install(new InstallationOptions(new[] { "settings" }), ComponentAudit.Check(adb, rig.Bundle, null), null, false, text => { });
            // Single() fails unless the install created exactly one new backup folder.
            string kit = RigFixture.Folders(RigFixture.BackupRoot).Except(before).Single(), broken = kit + "-broken";
            Assert.StartsWith("0 ", Restore(kit, "-ValidateOnly"));
            // Only the tools subfolder is created before copying, so the loop below assumes the
            // kit's files sit at the top level or under tools.
            Directory.CreateDirectory(broken + "/tools");
            foreach (string file in Directory.GetFiles(kit, "*", SearchOption.AllDirectories)) File.Copy(file, broken + file.Substring(kit.Length));
            // Cutting one byte off backup.tar is enough for -ValidateOnly to fail with exit code
            // 1.
            using (FileStream tar = File.Open(Path.Combine(broken, "backup.tar"), FileMode.Open)) tar.SetLength(tar.Length - 1);
            Assert.StartsWith("1 ", Restore(broken, "-ValidateOnly"));
            Directory.Delete(broken, true);

            // This proves the install really changed the file before the restore is checked.
            Assert.NotEqual(original, Bundle.HashFile(target));
            Assert.StartsWith("0 ", Restore(kit, "-Ip " + RigFixture.Ip));
            Assert.Equal(original, Bundle.HashFile(target));
            // After the restore, the audit no longer reports the settings component as current.
            using (AdbTransport adb = rig.Connect())
                Assert.False(ComponentAudit.Check(adb, rig.Bundle, null).States["settings"].Current);

            // Another head unit at that address: refused before anything is pushed.
            RigFixture.Stub("rig-device", "restart --serial TU0000000002");
            // The stub now reports another serial at the same IP. The empty data/local/tmp on the
            // next line shows the refusal happened before any push.
            Assert.Contains("другая ГУ", Restore(kit, "-Ip " + RigFixture.Ip));
            Assert.Empty(Directory.GetFileSystemEntries(rig.Device("data/local/tmp")));
        }
    }
}
