/*
 * These tests apply experimental patches on the rig, check their backups and receipts, and restore
 * from them. Tampered or unreceipted copies of a backup must be refused while the partitions stay
 * patched. Another test covers a launcher install cut off before its restart, then finished by
 * PendingLauncher from its backup. Partition hashes are compared before and after each step, and
 * rig.Stages() must be empty at the end, which shows that no staging folder is left behind.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TalleTor.Tests
{
    /// <summary>
    /// The recovery jobs against the stand-in: experimental patches with their backup and restore,
    /// and completing a launcher install that stopped before its restart.
    /// </summary>
    [Collection("rig")]
    public class RecoveryTests : IDisposable
    {
        /// <summary>
        /// Hashes() reads the partitions in this order. Partitions[0] is the image checked for the
        /// marker at 1 MiB.
        /// </summary>
        private static readonly string[] Partitions = { "dev/block/mmcblk0p10", "dev/block/mmcblk0p11", "dev/block/mmcblk0p7" };
        private readonly RigFixture rig;
        public RecoveryTests(RigFixture rig) { this.rig = rig; RigFixture.Stub("rig-device", "restart"); }
        public void Dispose() { RigFixture.Stub("rig-device", "restart"); }

        private string[] Hashes() { return Partitions.Select(p => Bundle.HashFile(rig.Device(p))).ToArray(); }

        /// <summary>
        /// Log lines go into the shared rig.Log under its lock, and progress text is ignored.
        /// </summary>
        private ExperimentalPatch Patch(AdbTransport adb, string kind) { return new ExperimentalPatch(adb, rig.Bundle, line => { lock (rig.Log) rig.Log.Add(line); }, text => { }, kind); }

        /// <summary>
        /// Copies a whole backup folder recursively into a sibling named folder + suffix, creating
        /// each subdirectory first. The copy can then be damaged without touching the original.
        /// </summary>
        private static string Copy(string folder, string suffix)
        {
            string copy = folder + suffix;
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
            {
                string target = copy + file.Substring(folder.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return copy;
        }

        /// <summary>
        /// Toggles the lowest bit of one byte; for example, 0x41 becomes 0x40. The offset must lie
        /// inside the file.
        /// </summary>
        private static void Flip(string file, long at)
        {
            using (FileStream stream = new FileStream(file, FileMode.Open))
            {
                stream.Position = at;
                int value = stream.ReadByte();
                // ReadByte has moved the position forward by one, so it is reset before the write
                // lands on the same byte.
                stream.Position = at;
                stream.WriteByte((byte)(value ^ 1));
            }
        }

        [Fact]
        public void RecoveryPatchAppliesAndRestores()
        {
            using (AdbTransport adb = rig.Connect())
            {
                string[] original = Hashes();
                ExperimentalPatch apply = Patch(adb, "recovery");
                apply.Apply(false);
                string folder = apply.BackupDirectory;
                // The backup folder must sit directly under the recovery backup root.
                Assert.Equal(ExperimentalPatch.BackupRoot("recovery"), Path.GetDirectoryName(folder));
                // The experimental subfolder must hold exactly 14 files, counted recursively.
                Assert.Equal(14, Directory.GetFiles(Path.Combine(folder, "experimental"), "*", SearchOption.AllDirectories).Length);
                Assert.True(File.Exists(Path.Combine(folder, "recovery-verified.sha256")));
                string[] patched = Hashes();
                // All three partitions must differ from their original hashes after the patch.
                Assert.All(Enumerable.Range(0, 3), i => Assert.NotEqual(original[i], patched[i]));
                using (FileStream rootfs = File.OpenRead(rig.Device(Partitions[0])))
                {
                    byte[] bytes = new byte[4];
                    // The marker is read at offset 1024 × 1024 = 1048576 of the rootfs image, as
                    // four ASCII bytes.
                    rootfs.Position = 1024 * 1024;
                    rootfs.Read(bytes, 0, 4);
                    Assert.Equal("RCV1", System.Text.Encoding.ASCII.GetString(bytes));
                }
                Assert.Empty(rig.Stages());

                // One changed byte, or no receipt, is refused before anything reaches the head unit.
                string changed = Copy(folder, "-changed");
                Flip(Path.Combine(changed, "experimental/rootfs.original.bin"), 0);
                // Throws requires exactly IOException. The unreceipted case below uses ThrowsAny,
                // which also accepts subclasses such as FileNotFoundException.
                Assert.Throws<IOException>(() => Patch(adb, "recovery").Restore(changed));
                string unreceipted = Copy(folder, "-unreceipted");
                File.Delete(Path.Combine(unreceipted, "recovery-verified.sha256"));
                Assert.ThrowsAny<IOException>(() => Patch(adb, "recovery").Restore(unreceipted));
                // The partitions still carry the patched hashes, which proves both refusals came
                // before any write.
                Assert.Equal(patched, Hashes());
                Assert.Empty(rig.Stages());

                // Restoring from the untouched folder returns all three hashes to their originals
                // and leaves no stage.
                Patch(adb, "recovery").Restore(folder);
                Assert.Equal(original, Hashes());
                Assert.Empty(rig.Stages());
            }
        }

        [Fact]
        public void PatchRefusesAnotherModel()
        {
            // With the stub reporting a different model, Apply must throw before it changes
            // partitions, stages anything or creates a backup folder.
            RigFixture.Stub("rig-device", "restart --model CQ1302");
            // This snapshot is compared after the refusal to show that no bootmonitor backup
            // folder appeared.
            string[] before = RigFixture.Folders(ExperimentalPatch.BackupRoot("bootmonitor"));
            string[] original = Hashes();
            using (AdbTransport adb = rig.Connect())
                Assert.Throws<IOException>(() => Patch(adb, "bootmonitor").Apply(false));
            Assert.Equal(original, Hashes());
            Assert.Empty(rig.Stages());
            Assert.Equal(before, RigFixture.Folders(ExperimentalPatch.BackupRoot("bootmonitor")));
        }

        [Fact]
        public void StoppedLauncherInstallIsCompletedFromItsBackup()
        {
            string[] before = RigFixture.Folders(RigFixture.BackupRoot);
            using (AdbTransport adb = rig.Connect())
            {
                // The window closing mid-run disposes the session (MainForm.OnFormClosed) just
                // before the restart: the launcher is changed, its stage and backup stay.
                Assert.ThrowsAny<IOException>(() => adb.Install(new InstallationOptions(new[] { "launcher" }), null, null, false,
                    text => { if (text == ComponentNames.Get("reboot-check")) adb.Dispose(); }));
            }
            // Exactly one stage survives, and its backups/backup.tar is still there.
            Assert.Single(rig.Stages());
            Assert.True(File.Exists(Path.Combine(rig.Stages()[0], "backups/backup.tar")));
            string folder = RigFixture.Folders(RigFixture.BackupRoot).Except(before).Single();
            using (AdbTransport adb = rig.Connect())
            {
                // The launcher is not yet a home activity, because the restart never happened.
                Assert.DoesNotContain("com.welt.launcher", adb.Shell("pm query-home", 10000));
                string changed = Copy(folder, "-changed");
                // Flipping one bit at offset 100 of backup.tar must make Complete refuse the copy.
                Flip(Path.Combine(changed, "backup.tar"), 100);
                Assert.Throws<IOException>(() => PendingLauncher.Complete(adb, rig.Bundle, changed, line => { }));
                string other = Copy(folder, "-other"), json = Path.Combine(other, "restore.json");
                // Replacing the connected device's serial in restore.json makes the backup belong
                // to another unit, which must also be refused.
                File.WriteAllText(json, File.ReadAllText(json).Replace(adb.Identity.serial, "TU0000000002"));
                Assert.Throws<IOException>(() => PendingLauncher.Complete(adb, rig.Bundle, other, line => { }));
                // Neither refusal consumed the stage.
                Assert.Single(rig.Stages());

                // Completing from the real folder registers the launcher as home and removes the
                // last stage.
                PendingLauncher.Complete(adb, rig.Bundle, folder, line => { lock (rig.Log) rig.Log.Add(line); });
                Assert.Contains("com.welt.launcher", adb.Shell("pm query-home", 10000));
            }
            Assert.Empty(rig.Stages());
        }
    }
}
