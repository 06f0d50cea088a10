/*
 * Runs install tests against the rig device shared through the "rig" collection: each test
 * installs a group of component ids and expects a component audit to report all of them current
 * afterwards. The constructor and Dispose both restart the rig device, so every fact starts from
 * an unmodified head unit and leaves one behind for the next test in the collection.
 * InstallCurrent holds the common sequence of audit, install, audit again, then a check that no
 * staging is left. The individual facts add what their group changes on disk, such as copied APKs,
 * a single reboot, or a rollback after a failed verify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TalleTor.Tests
{
    /// <summary>
    /// Each group of like components installs on a fresh stand-in and reads current in the next check.
    /// </summary>
    [Collection("rig")]
    public class ComponentTests : IDisposable
    {
        private readonly RigFixture rig;
        /// <summary>
        /// xUnit builds a new instance for every fact, so this restart runs before each test.
        /// </summary>
        public ComponentTests(RigFixture rig) { this.rig = rig; RigFixture.Stub("rig-device", "restart"); }
        public void Dispose() { RigFixture.Stub("rig-device", "restart"); }

        /// <summary>
        /// Returns the rig's boot counter as trimmed text, so callers can parse it or compare it as
        /// a string.
        /// </summary>
        private string BootCount() { return File.ReadAllText(rig.Device("data/stub/boot-count")).Trim(); }

        /// <summary>
        /// Installs ids on the fresh stand-in (restarted by the constructor); each reads current afterwards.
        /// </summary>
        private void InstallCurrent(Action<string> progress, params string[] ids)
        {
            using (AdbTransport adb = rig.Connect())
            {
                // The first snapshot serves as a precondition, since an id that is already current
                // would make the final assert prove nothing, and it is also the audit handed to
                // Install.
                ComponentAuditSnapshot before = ComponentAudit.Check(adb, rig.Bundle, null);
                Assert.All(ids, id => Assert.False(before.States[id].Current, id));
                // Install receives the ids, the earlier snapshot, no time zone, false, and the
                // progress callback, which is called with step names.
                adb.Install(new InstallationOptions(ids), before, null, false, progress);
                ComponentAuditSnapshot after = ComponentAudit.Check(adb, rig.Bundle, null);
                Assert.True(after.Completed);
                Assert.All(ids, id => Assert.True(after.States[id].Current, id));
            }
            // Checked after the connection is disposed: no staging may remain on the device once
            // installation has finished.
            Assert.Empty(rig.Stages());
        }

        [Fact]
        public void ApplicationsInstall()
        {
            InstallCurrent(text => { }, "systemui", "vehicle", "dvr", "assistant", "radio", "open-headunit", "my-apps");
            // Exactly two APKs are expected; each must be byte-identical to the installed base.apk
            // under data/app/<package>-1.
            string[] apks = Directory.GetFiles(rig.Device("mnt/udisk/myapps"), "*.apk");
            Assert.Equal(2, apks.Length);
            foreach (string apk in apks)
            {
                // Single throws if the package= line is missing or repeated; Substring(8) drops
                // the eight characters of "package=".
                string package = File.ReadAllLines(apk).Single(line => line.StartsWith("package=")).Substring(8);
                Assert.Equal(File.ReadAllBytes(apk), File.ReadAllBytes(rig.Device("data/app/" + package + "-1/base.apk")));
            }
        }

        [Fact]
        public void FilesInstallAndRestartThroughTheRebootCheck()
        {
            RigFixture.Stub("rig-device", "restart --no-flash");
            // This count is the baseline for the one reboot expected below, taken after the
            // --no-flash restart.
            int boots = int.Parse(BootCount());
            List<string> steps = new List<string>();
            bool rootfs = false;
            InstallCurrent(text =>
            {
                // Every step name is recorded so a failed assertion can print the whole sequence.
                steps.Add(text);
                // The reboot check covers rootfs once adb-autostart has changed it.
                if (text == ComponentNames.Get("reboot-check")) rootfs = Directory.GetFiles(rig.Device("data/local/tmp"), "rootfs.reboot-check", SearchOption.AllDirectories).Length == 1;
            }, "carservice", "mic-gain", "adb-autostart");
            Assert.True(rootfs, string.Join("\n", steps));
            // A missing postboot-cleanup gives -1 and fails this check; a missing reboot-check has
            // already failed the rootfs assert.
            Assert.True(steps.IndexOf(ComponentNames.Get("reboot-check")) < steps.IndexOf(ComponentNames.Get("postboot-cleanup")), string.Join("\n", steps));
            // Exactly one reboot: a count of 4 before must read "5" afterwards.
            Assert.Equal((boots + 1).ToString(), BootCount());
        }

        [Fact]
        public void SettingsInstall() { InstallCurrent(text => { }, "whitelist", "time"); }

        [Fact]
        public void VisibilityChangesInstall() { InstallCurrent(text => { }, "hide-apps", "hide-activation"); }

        [Fact]
        public void FailedVerifyRollsBackToTheOriginal()
        {
            string target = rig.Device(rig.Bundle.Get("carservice").target);
            // The original bytes of the carservice target are kept so the rollback can be compared
            // once the install has failed.
            byte[] original = File.ReadAllBytes(target);
            using (AdbTransport adb = rig.Connect())
            {
                // The installed file changes under the installer just before its verify step runs.
                Action<string> tamper = text => { if (text == ComponentNames.Get("carservice-verify")) File.WriteAllText(target, "tampered"); };
                // The audit is taken inline so Install starts from the current state; ThrowsAny
                // accepts any exception type because only the message is checked.
                Exception failure = Assert.ThrowsAny<Exception>(() => adb.Install(new InstallationOptions(new[] { "carservice" }), ComponentAudit.Check(adb, rig.Bundle, null), null, false, tamper));
                Assert.Contains("Проверка carservice не прошла", failure.Message);
                // Even when the install fails, the local backup must be verified, named by
                // Describe, and contain backup.tar.
                Assert.True(adb.Backup.LocalVerified);
                Assert.Contains(adb.Backup.LocalDirectory, adb.Backup.Describe());
                Assert.True(File.Exists(Path.Combine(adb.Backup.LocalDirectory, "backup.tar")));
            }
            // Once the connection is closed, the target must hold exactly its original bytes
            // again.
            Assert.Equal(original, File.ReadAllBytes(target));
        }
    }
}
