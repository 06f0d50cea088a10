/*
 * Runs complete installations on the rig device, with the constructor and Dispose restarting it so
 * each test sees a fresh head unit. Results are read from three places: the audit snapshot from
 * ComponentAudit.Check, device properties read through getprop, and the backup kit folders under
 * RigFixture.BackupRoot. The kit folders are listed before and after a run to tell whether a kit
 * was made. The cases cover a fresh-unit audit, an unrecognised original file, a backed-up
 * install, two options that make no backup, and a low-space failure that must leave the device
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace TalleTor.Tests
{
    [Collection("rig")]
    public class InstallTests : IDisposable
    {
        private readonly RigFixture rig;
        public InstallTests(RigFixture rig) { this.rig = rig; RigFixture.Stub("rig-device", "restart"); }
        public void Dispose() { RigFixture.Stub("rig-device", "restart"); }

        /// <summary>
        /// Listed before a run; the set difference afterwards reveals any new kit.
        /// </summary>
        private static string[] Backups() { return RigFixture.Folders(RigFixture.BackupRoot); }

        /// <summary>
        /// Trims the newline that getprop prints, using the same 10000 limit as the other Shell
        /// calls here.
        /// </summary>
        private string Prop(AdbTransport adb, string name) { return adb.Shell("getprop " + name, 10000).Trim(); }

        [Fact]
        public void CheckReadsTheFreshHeadUnit()
        {
            using (AdbTransport adb = rig.Connect())
            {
                ComponentAuditSnapshot snapshot = ComponentAudit.Check(adb, rig.Bundle, null);
                Assert.True(snapshot.Completed);
                // On a fresh unit, every optional file component must carry the "available for
                // installation" explanation.
                foreach (string id in ComponentNames.OptionalIds.Where(ComponentNames.IsFileComponent))
                    Assert.Equal("Изменение доступно для установки", snapshot.States[id].Explanation);
                Assert.False(snapshot.States["locale"].Current);
                // The fresh rig reports Asia/Almaty and offers Asia/Yekaterinburg, the zone
                // InstallWithBackupEndsCurrent later sets.
                Assert.Equal("Asia/Almaty", snapshot.CurrentTimeZone);
                Assert.Contains("Asia/Yekaterinburg", snapshot.TimeZones);
                // Running the audit must leave data/local/tmp empty.
                Assert.Empty(Directory.GetFileSystemEntries(rig.Device("data/local/tmp")));
            }
        }

        [Fact]
        public void CheckReadsAnUnknownOriginalUnsupported()
        {
            string unknown = Path.GetTempFileName();
            File.WriteAllText(unknown, "unknown firmware file");
            // The rig restarts with carservice replaced by content the bundle does not know, so
            // the audit must mark it Unsupported rather than current or installable.
            RigFixture.Stub("rig-device", "restart --original-carservice " + unknown);
            using (AdbTransport adb = rig.Connect())
                Assert.True(ComponentAudit.Check(adb, rig.Bundle, null).States["carservice"].Unsupported);
        }

        [Fact]
        public void InstallWithBackupEndsCurrent()
        {
            string[] before = Backups();
            using (AdbTransport adb = rig.Connect())
            {
                string[] ids = { "launcher", "settings", "locale", "timezone" };
                // The third argument is the zone the timezone component applies.
                adb.Install(new InstallationOptions(ids), ComponentAudit.Check(adb, rig.Bundle, null), "Asia/Yekaterinburg", false, text => { });
                Assert.True(adb.Backup.LocalVerified);
                // Single requires exactly one kit folder to have appeared during this install.
                string kit = Backups().Except(before).Single();
                // A kit must hold the archive, the restore scripts and metadata, the tools folder,
                // the instructions text and the journal.
                foreach (string name in new[] { "backup.tar", "restore.sh", "restore.json", "Restore.ps1", "tools", "ВОССТАНОВЛЕНИЕ.txt", "journal.log" })
                    Assert.True(File.Exists(Path.Combine(kit, name)) || Directory.Exists(Path.Combine(kit, name)), name);
                Assert.Equal("Asia/Yekaterinburg", Prop(adb, "persist.sys.timezone"));
                Assert.Equal("ru-RU", Prop(adb, "persist.sys.locale"));
                // Checks the home query output for the launcher package installed with the
                // launcher component.
                Assert.Contains("com.welt.launcher", adb.Shell("pm query-home", 10000));
                Assert.Empty(rig.Stages());
                ComponentAuditSnapshot after = ComponentAudit.Check(adb, rig.Bundle, null);
                Assert.All(ids, id => Assert.True(after.States[id].Current, id));
            }
        }

        [Fact]
        public void CleanTmpAloneMakesNoBackup()
        {
            File.WriteAllText(rig.Device("data/local/tmp/leftover.txt"), "old");
            string[] before = Backups();
            using (AdbTransport adb = rig.Connect())
            {
                // clean-tmp runs with no audit, and Describe reports that no backup is made for
                // it.
                adb.Install(new InstallationOptions(new[] { "clean-tmp" }), null, null, false, text => { });
                Assert.Equal("Резервная копия для очистки /data/local/tmp не создаётся.", adb.Backup.Describe());
            }
            // The pre-placed leftover.txt is gone, and the list of kit folders is unchanged.
            Assert.Empty(Directory.GetFileSystemEntries(rig.Device("data/local/tmp")));
            Assert.Equal(before, Backups());
        }

        [Fact]
        public void SkipBackupMakesNoKit()
        {
            string[] before = Backups();
            using (AdbTransport adb = rig.Connect())
            {
                // skip-backup is passed as an id next to timezone; the zone is still applied while
                // no kit appears.
                adb.Install(new InstallationOptions(new[] { "skip-backup", "timezone" }), null, "Asia/Yekaterinburg", false, text => { });
                Assert.Equal("Asia/Yekaterinburg", Prop(adb, "persist.sys.timezone"));
            }
            Assert.Equal(before, Backups());
        }

        [Fact]
        public void LowSpaceOnTheHeadUnitChangesNothing()
        {
            // The rig restarts with --data-free 1000000 so the settings install finds too little
            // room.
            RigFixture.Stub("rig-device", "restart --data-free 1000000");
            // The hash of the settings target is taken before the attempt and compared after it.
            string settings = rig.Bundle.Get("settings").target, original = Bundle.HashFile(rig.Device(settings));
            using (AdbTransport adb = rig.Connect())
            {
                Exception failure = Assert.ThrowsAny<Exception>(() => adb.Install(new InstallationOptions(new[] { "settings" }), null, null, false, text => { }));
                // Description returns null for any other failure; ?? "" turns that into a plain
                // false whose message is the full exception text.
                Assert.True((InstallSpaceFailure.Description(failure) ?? "").StartsWith("На ГУ недостаточно свободного места."), failure.ToString());
            }
            // Nothing changed: the settings target has the same hash, and no staging is left on
            // the device.
            Assert.Equal(original, Bundle.HashFile(rig.Device(settings)));
            Assert.Empty(rig.Stages());
        }
    }
}
