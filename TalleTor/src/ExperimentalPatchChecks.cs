using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace TalleTor {
    /// <summary>
    /// Self-checks for the device-output parsers. Run returns the number of passed checks and
    /// throws on the first failure, so a nonzero result means every check held.
    /// </summary>
    internal static class ExperimentalPatchChecks {
        private static int checks;
        private static void Check(bool value, string label) { if (!value) throw new Exception("Experimental check failed: " + label); checks++; }

        /// <summary>
        /// Counts a check only when the action throws. Any exception type qualifies, so this proves
        /// rejection, not the reason for it.
        /// </summary>
        private static void Reject(Action action, string label) {
            try { action(); } catch { checks++; return; }
            throw new Exception("Experimental check accepted: " + label);
        }

        private static readonly string Hash = new string('a', 64);
        /// <summary>
        /// Builds a prepare output that announces all 14 files, with the exact sizes FileRecord
        /// demands for this kind. Every hash, including the READY one, is the same 64-character
        /// value, so the index hash matches the acknowledgement.
        /// </summary>
        private static string Fixture(string kind) {
            var sizes = new Dictionary<string,long>{
                {"kind.txt",9},{"identity.txt",128},{"backup/identity.txt",128},{"backup/hashes.txt",256},
                {"backup/rootfs.before.img",64L*1024L*1024L},{"backup/rootfsb.before.img",64L*1024L*1024L},
                {"backup/reserved.before.img",14L*1024L*1024L},{"rootfs.patch.bin",kind=="recovery"?4:2296},
                {"rootfs.original.bin",kind=="recovery"?4:2296},{"rootfsb.patch.bin",kind=="recovery"?4:2296},
                {"rootfsb.original.bin",kind=="recovery"?4:2296},{"reserved.patch.bin",kind=="recovery"?14L*1024L*1024L:1},
                {"plan.txt",1024},{"backup-index.txt",2048}};
            return string.Join("\n", sizes.Select(file => "WELT_EXPERIMENTAL_FILE experimental/" + file.Key + " " +
                file.Value.ToString(CultureInfo.InvariantCulture) + " " + Hash)) + "\nWELT_EXPERIMENTAL_READY " + Hash;
        }

        public static int Run() {
            checks = 0;
            foreach (var kind in new[]{"recovery","bootmonitor"}) {
                string acknowledgement;
                string fixture = Fixture(kind);
                var files = ExperimentalPatch.ParsePrepare(fixture, kind, out acknowledgement);
                Check(files.Length == 14 && acknowledgement == Hash, "complete backup " + kind);
                Check(files.Single(file => file.Name == "experimental/reserved.patch.bin").Size == (kind == "recovery" ? 14680064 : 1), "patch-specific reserved size " + kind);
                // A fixture for one kind must fail for the other. The patch and original .bin
                // sizes differ (4 vs 2296), and so does reserved.patch.bin (14 MiB vs 1).
                Reject(() => ExperimentalPatch.ParsePrepare(fixture, kind == "recovery" ? "bootmonitor" : "recovery", out acknowledgement), "other kind backup");
                Reject(() => ExperimentalPatch.ParsePrepare(fixture.Replace("experimental/plan.txt", "experimental/../plan.txt"), kind, out acknowledgement), "traversal");
                // This gives kind.txt twice and no plan.txt. RequireComplete rejects either fault.
                Reject(() => ExperimentalPatch.ParsePrepare(fixture.Replace("experimental/plan.txt", "experimental/kind.txt"), kind, out acknowledgement), "duplicate or missing backup entry");
                Reject(() => ExperimentalPatch.ParsePrepare(fixture + "\nWELT_EXPERIMENTAL_READY " + Hash, kind, out acknowledgement), "duplicate ready");
                // The line starts with the FILE marker, so it is picked up, then fails the
                // four-field rule.
                Reject(() => ExperimentalPatch.ParsePrepare(fixture + "\nWELT_EXPERIMENTAL_FILEbad", kind, out acknowledgement), "malformed file announcement");
                Reject(() => ExperimentalPatch.ParsePrepare(fixture.Replace("WELT_EXPERIMENTAL_READY " + Hash, "WELT_EXPERIMENTAL_READY " + new string('b', 64)), kind, out acknowledgement), "mismatching index hash");
                // 67108864 is 64 MiB. This changes both rootfs image lines to one byte short of
                // the exact size.
                Reject(() => ExperimentalPatch.ParsePrepare(fixture.Replace("67108864", "67108863"), kind, out acknowledgement), "truncated partition backup");
                // Names outside .img/.bin are capped at 64 KiB.
                Reject(() => ExperimentalPatch.ParsePrepare(fixture.Replace("plan.txt 1024", "plan.txt 9999999999999"), kind, out acknowledgement), "oversized service file");
                foreach (var action in new[]{"apply","restore","verify","cleanup"}) {
                    string success = "WELT_EXPERIMENTAL_OK action=" + action + " patch=" + kind;
                    // Only lines starting with the OK marker count. Other output around them is
                    // ignored.
                    ExperimentalPatch.RequireSuccess("progress\n" + success, action, kind); checks++;
                    Reject(() => ExperimentalPatch.RequireSuccess(success + "\n" + success, action, kind), "duplicate completion");
                    Reject(() => ExperimentalPatch.RequireSuccess(success + "\nWELT_EXPERIMENTAL_OK action=bad", action, kind), "contradictory completion");
                }
                Check(ExperimentalPatch.BackupRoot(kind).EndsWith(Path.DirectorySeparatorChar + kind), "separate backup roots");
            }
            Reject(() => ExperimentalPatch.RequireKindName("bootmonitor;reboot"), "unknown kind");
            Check(!ExperimentalPatch.Supports(null), "missing identity");
            Check(ExperimentalPatch.Supports(new DeviceIdentity{model="CQ1301",fingerprint="HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/29:user/dev-keys"}), "build 29");
            Check(ExperimentalPatch.Supports(new DeviceIdentity{model="CQ1301-AA",fingerprint="HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/66:user/dev-keys"}), "build 66");
            Check(!ExperimentalPatch.Supports(new DeviceIdentity{model="unknown",fingerprint="HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/66:user/dev-keys"}), "unknown model");
            return checks;
        }
    }
}
