/*
 * Guards automatic reboots of a head unit and runs one-off root shell commands on it over ADB.
 * RebootSafety builds a shell probe that checks that /system, and optionally the root filesystem,
 * is mounted read-only in three mount namespaces. Its RequireSafe then accepts the probe output
 * only when every expected marker line appears exactly as the probe prints it. RecoveryWriter
 * fills a recovery folder with tool copies, their SHA-256 hashes, a restore script and a manifest.
 * RootConsole checks a command, wraps it in a script that reports the exit code behind a
 * 32-hex-digit nonce marker, and parses that marker back, while RootConsoleProcess and
 * RootConsoleBuffer run the external process with bounded output and RootConsoleChecks exercises
 * these paths with a fake connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TalleTor
{
    public static class RebootSafety
    {
        public const string BlockedMarker = "WELT_REBOOT_BLOCKED";
        public const string SafeMarker = "WELT_REBOOT_SAFE";
        public const string CleanupFeature = "# WELT_POSTBOOT_CLEANUP_V1";
        /// <summary>
        /// The three namespaces the probe inspects, in the order it prints them; RequireSafe
        /// expects one /system line per entry and matches lines against these names.
        /// </summary>
        private static readonly string[] Namespaces = new[] { "current", "init", "system_server" };
        private const string RootfsRequired = "WELT_ROOTFS_CHECK_REQUIRED";
        /// <summary>
        /// Shared text that the probe's awk END block prints after the namespace name; RequireSafe
        /// compares whole lines, so this must stay identical to the script output.
        /// </summary>
        private const string MountDetails = " count=1 fs=ext4 mount=ro super=ro";
        private const string RootfsDevicePrefix = " device=/dev/block/mmcblk0p";

        /// <summary>
        /// Multiline match: the marker must start a line and may be followed by ":" and a reason,
        /// as fail_ro prints it. The optional \r is needed because in .NET, $ in multiline mode
        /// only matches before \n, so CRLF output would otherwise miss.
        /// </summary>
        private static bool HasMarkerLine(string result, string marker)
        {
            return result != null && Regex.IsMatch(result, "(?m)^" + Regex.Escape(marker) + "(?::[^\\r\\n]*)?\\r?$");
        }

        /// <summary>
        /// A second check covers results prefixed with "ADB: ", whose first line would otherwise
        /// fail the start-of-line anchor; the 5 stripped characters are exactly that prefix.
        /// </summary>
        public static bool IsBlocked(string result)
        {
            if (HasMarkerLine(result, BlockedMarker)) return true;
            return result != null && result.StartsWith("ADB: ", StringComparison.Ordinal) && HasMarkerLine(result.Substring(5), BlockedMarker);
        }

        public static bool IsBlockedFailure(Exception error)
        {
            // Walks at most 32 levels of InnerException, so a blocked marker wrapped several times
            // is still found and a cyclic or very deep chain cannot loop forever.
            for (int d = 0; error != null && d < 32; d++, error = error.InnerException) if (IsBlocked(error.Message)) return true;
            return false;
        }

        public static bool RootfsAbortedBeforeWrite(string result)
        {
            // True only for an unblocked result holding exactly one abort line with both
            // verifications; a duplicated line yields a count of 2 and returns false.
            return result != null && !IsBlocked(result) && Regex.Matches(result, "(?m)^WELT_ROOTFS_ABORTED_BEFORE_WRITE ro=verified originals=verified\\r?$").Count == 1;
        }

        /// <summary>
        /// Throws unless the result proves a safe state. It must contain exactly one bare
        /// WELT_REBOOT_SAFE line and no WELT_ERROR or blocked marker. Every WELT_SYSTEM_RO or
        /// WELT_ROOTFS_ line must then match an accepted form exactly. Lines with other prefixes,
        /// such as ordinary shell output, are ignored.
        /// </summary>
        public static void RequireSafe(string result)
        {
            if (IsBlocked(result) || result == null || HasMarkerLine(result, "WELT_ERROR") || Regex.Matches(result, "(?m)^WELT_REBOOT_SAFE\\r?$").Count != 1)
                throw new IOException(BlockedMarker + ": безопасное состояние /system не подтверждено. Автоперезагрузка заблокирована.");
            int[] systemCounts = new int[Namespaces.Length]; int[] rootfsCounts = new int[Namespaces.Length]; int rootfsMarkers = 0; string rootfsBlock = null;
            // Dropping \r lets the exact string comparisons below work on CRLF output too.
            string normalized = result.Replace("\r", "");
            foreach (string line in normalized.Split('\n'))
            {
                // WELT_ROOTFS_CHECK_REQUIRED is counted before the prefix test, because it also
                // starts with WELT_ROOTFS_ and would otherwise be rejected as unknown.
                if (line == RootfsRequired) { rootfsMarkers++; continue; }
                bool rootfs = line.StartsWith("WELT_ROOTFS_", StringComparison.Ordinal);
                bool system = line.StartsWith("WELT_SYSTEM_RO", StringComparison.Ordinal);
                if (!rootfs && !system) continue;
                bool accepted = false;
                for (int index = 0; index < Namespaces.Length; index++)
                {
                    if (line == "WELT_SYSTEM_RO " + Namespaces[index] + MountDetails) { systemCounts[index]++; accepted = true; break; }
                    string prefix = "WELT_ROOTFS_RO " + Namespaces[index] + MountDetails + RootfsDevicePrefix;
                    // Only blocks 10 and 11 are accepted; the suffix after the prefix becomes the
                    // block number compared across namespaces.
                    if (line != prefix + "10" && line != prefix + "11") continue;
                    string block = line.Substring(prefix.Length);
                    // All root lines must name the same block, e.g. current and init on p10 but
                    // system_server on p11 throws here.
                    if (rootfsBlock != null && rootfsBlock != block) throw new IOException(BlockedMarker + ": корневые разделы в проверках не совпадают.");
                    rootfsBlock = block; rootfsCounts[index]++; accepted = true; break;
                }
                // Any other WELT_ROOTFS_ line, including the abort line that
                // RootfsAbortedBeforeWrite looks for, makes the result unsafe here.
                if (!accepted) throw new IOException(BlockedMarker + ": неподтверждённое состояние раздела: " + line);
            }
            if (rootfsMarkers > 1) throw new IOException(BlockedMarker + ": повторное требование проверки корневого раздела.");
            for (int index = 0; index < Namespaces.Length; index++)
            {
                if (systemCounts[index] != 1) throw new IOException(BlockedMarker + ": отсутствует однозначная проверка /system для " + Namespaces[index] + ".");
                // rootfsMarkers is 0 or 1 at this point, so root lines are either forbidden
                // entirely or required exactly once per namespace. For example, a marker plus
                // three p10 lines passes, while a marker with only two root lines fails for the
                // third namespace.
                if (rootfsCounts[index] != rootfsMarkers) throw new IOException(BlockedMarker + ": отсутствует однозначная проверка корневого раздела для " + Namespaces[index] + ".");
            }
        }

        /// <summary>
        /// Builds the probe script run as root in a subshell with set -eu. Each failure goes
        /// through fail_ro, which prints the blocked marker to stderr and exits 1, so the script
        /// can only print WELT_REBOOT_SAFE after every check passes. It requires UID 0 and an awk,
        /// either on PATH or from a busybox at a fixed path, and it refuses to continue while a
        /// reboot.blocked entry exists in the stage, checking this both before and after the mount
        /// checks.
        /// </summary>
        public static string Command(string stage)
        {
            // The stage is pasted between single quotes in the script; the allowed characters
            // contain no quote, so the value cannot end the quoted string.
            if (stage == null || !Regex.IsMatch(stage, "^/data/local/tmp/talletor-[A-Za-z0-9-]+$"))
                throw new IOException(BlockedMarker + ": неизвестен каталог проверяемой сессии.");
            // When the stage holds rootfs.reboot-check, the script requires exactly one "/" mount
            // with root "/" on device 179:10 or 179:11, maps these to mmcblk0p10 or p11, and
            // cross-checks the sysfs dev number. Any saved identity file must equal the active
            // identity, and a session with none is accepted only on 179:10. The system_server pid
            // must be purely numeric, so two matches joined by a newline fail. mount_ro then needs
            // exactly one ext4 ro mount with ro super options for each namespace's mountinfo and
            // prints the line RequireSafe matches.
            return @"(
set -eu
fail_ro() { echo ""WELT_REBOOT_BLOCKED: ${1:-read-only state is not confirmed}"" >&2; exit 1; }
[ ""$(id -u)"" = 0 ] || fail_ro
if command -v awk >/dev/null 2>&1; then
  ro_awk() { awk ""$@""; }
elif [ -x /yf/bin/busybox ]; then
  ro_awk() { /yf/bin/busybox awk ""$@""; }
else fail_ro; fi
stage='" + stage + @"'
[ ! -e ""$stage/reboot.blocked"" ] && [ ! -L ""$stage/reboot.blocked"" ] || fail_ro 'persistent reboot block'
root_device=''
root_block=''
if [ -e ""$stage/rootfs.reboot-check"" ] || [ -L ""$stage/rootfs.reboot-check"" ]; then
  printf '%s\n' WELT_ROOTFS_CHECK_REQUIRED
  root_device=$(ro_awk '$5==""/"" {n++; if($4!=""/"")bad=1; dev=$3} END {if(n!=1 || bad || (dev!=""179:10"" && dev!=""179:11""))exit 1; print dev}' /proc/self/mountinfo) ||
    fail_ro 'cannot identify the root filesystem device'
  case ""$root_device"" in
    179:10) root_partition=rootfs; root_block=mmcblk0p10;;
    179:11) root_partition=rootfsb; root_block=mmcblk0p11;;
    *) fail_ro 'unexpected root filesystem device';;
  esac
  root_sysfs=$(cat ""/sys/class/block/$root_block/dev"") || fail_ro 'cannot read active root block identity'
  [ ""$root_sysfs"" = ""$root_device"" ] || fail_ro 'active root block identity mismatch'
  root_identity=""$root_partition $root_block $root_device""
  root_recorded=0
  for identity_file in ""$stage/adb-rootfs.identity"" ""$stage/backups/adb-autostart.rootfs.identity""; do
    if [ -e ""$identity_file"" ] || [ -L ""$identity_file"" ]; then
      [ -f ""$identity_file"" ] && [ ! -L ""$identity_file"" ] || fail_ro 'invalid saved root identity'
      [ ""$(cat ""$identity_file"")"" = ""$root_identity"" ] || fail_ro 'active root partition changed since backup'
      root_recorded=1
    fi
  done
  [ ""$root_recorded"" = 1 ] || [ ""$root_device"" = 179:10 ] || fail_ro 'legacy session has no rootfsb identity'
fi
ps_output=$(ps) || fail_ro
pid=$(printf '%s\n' ""$ps_output"" | ro_awk '$NF == ""system_server"" {print $2}')
case ""$pid"" in ''|*[!0-9]*) fail_ro;; esac
mount_ro() {
  ro_awk -v ns=""$namespace"" -v target=""$1"" -v dev=""$root_device"" -v block=""$root_block"" -v partition=""${root_partition:-}"" '
    target == ""/"" && ($5 == ""/init.j6headunitboard.rc"" || $5 == ""/init.welt-adb.rc"") { bad=1 }
    $5 == target {
      count++
      if($4 != ""/"") bad=1
      if(target == ""/"" && $3 != dev) bad=1
      split($6,v,"","")
      for(i in v) {if(v[i]==""ro"") mount_ro++; if(v[i]==""rw"") bad=1}
      for(i=7;i<=NF;i++) if($i==""-"") {
        separators++
        if($(i+1)!=""ext4"") bad=1
        if(target == ""/"" && $(i+2)!=""/dev/root"" && $(i+2)!=(""/dev/block/"" block) && $(i+2)!=(""/dev/"" block) && $(i+2)!=(""/dev/block/by-name/"" partition)) bad=1
        split($(i+3),s,"","")
        for(j in s) {if(s[j]==""ro"") super_ro++; if(s[j]==""rw"") bad=1}
      }
    }
    END {
      if(count!=1 || separators!=1 || mount_ro!=1 || super_ro!=1 || bad) exit 1
      if(target == ""/"") print ""WELT_ROOTFS_RO "" ns "" count=1 fs=ext4 mount=ro super=ro device=/dev/block/"" block
      else print ""WELT_SYSTEM_RO "" ns "" count=1 fs=ext4 mount=ro super=ro""
    }
  ' ""$info"" || fail_ro ""unsafe $1: $namespace""
}
for namespace in current init system_server; do
  case ""$namespace"" in current) info=/proc/self/mountinfo;; init) info=/proc/1/mountinfo;; system_server) info=""/proc/$pid/mountinfo"";; esac
  [ -r ""$info"" ] || fail_ro
  mount_ro /system
  if [ -n ""$root_device"" ]; then mount_ro /; fi
done
[ ! -e ""$stage/reboot.blocked"" ] && [ ! -L ""$stage/reboot.blocked"" ] || fail_ro 'persistent reboot block'
printf '%s\n' WELT_REBOOT_SAFE
)";
        }
    }

    internal static class RecoveryWriter
    {
        /// <summary>
        /// Copied into tools/ in this order; RequiredToolBytes sums their sizes and Write hashes
        /// each copy.
        /// </summary>
        private static readonly string[] ToolFiles = new[] { "adb.exe", "AdbWinApi.dll", "AdbWinUsbApi.dll", "TalleTorHelper.jar", "WeltAdbTransfer.dll" };

        public static long RequiredToolBytes(Bundle bundle)
        {
            long total = 0;
            // checked turns a size-sum overflow into an OverflowException instead of a wrapped
            // negative total.
            foreach (string name in ToolFiles) total = checked(total + new FileInfo(bundle.FilePath(name)).Length);
            return total;
        }

        public static void Write(string directory, Bundle bundle, DeviceIdentity identity, string hostSerial, string[] selected, string archiveHash, string originalStage = null)
        {
            // Identity and selection are validated before anything is created, so invalid input
            // leaves no partial folder behind.
            identity.RequireComplete(); AdbTransport.SelectionCsv(selected);
            Directory.CreateDirectory(Path.Combine(directory, "tools"));
            List<object> toolEntries = new List<object>();
            foreach (string name in ToolFiles)
            {
                string archivePath = "tools/" + name; string filePath = Path.Combine(directory, "tools", name);
                // overwrite is false, so an existing tool file makes File.Copy throw; Write needs
                // a fresh tools folder. Hashes are taken from the copies, not the sources.
                File.Copy(bundle.FilePath(name), filePath, false);
                toolEntries.Add(new { file = archivePath, sha256 = Bundle.HashFile(filePath) });
            }
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RestoreTemplate"))
            {
                if (s == null) throw new InvalidDataException("Не встроен сценарий восстановления.");
                // The embedded template is read with byte-order-mark detection and written back as
                // UTF-8 with a BOM.
                using (StreamReader r = new StreamReader(s, Encoding.UTF8, true)) File.WriteAllText(Path.Combine(directory, "Restore.ps1"), r.ReadToEnd(), new UTF8Encoding(true));
            }
            // restore.sh is hashed from the copy in the target directory, alongside the tool
            // entries.
            toolEntries.Add(new { file = "restore.sh", sha256 = Bundle.HashFile(Path.Combine(directory, "restore.sh")) });
            // Records the size of the largest selected file component, e.g. selected files of 3 MB
            // and 10 MB give 10 MB; it stays 0 if no file component is selected.
            long maximum = 0; foreach (string name in selected) if (ComponentNames.IsFileComponent(name)) maximum = Math.Max(maximum, new FileInfo(bundle.FilePath(bundle.Get(name).file)).Length);
            // The manifest is written as UTF-8 without a BOM, unlike the two text files.
            File.WriteAllText(Path.Combine(directory, "restore.json"), new JavaScriptSerializer().Serialize(new { schemaVersion = 1, installerVersion = "0.6.0", hostSerial, device = identity, selected, archiveSha256 = archiveHash, originalStage, largestMutationBytes = maximum, files = toolEntries }), new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(directory, "ВОССТАНОВЛЕНИЕ.txt"), "TalleTor 0.6.0\r\nГУ: " + identity.model + ", серийный номер " + identity.serial + "\r\n" +
                "\r\n" +
                "Запуск из PowerShell:\r\n" +
                "powershell.exe -NoProfile -ExecutionPolicy Bypass -File .\\Restore.ps1\r\n" +
                "\r\n" +
                "Если IP изменился, добавьте -Ip 192.168.1.10. Программа проверит серийный номер, модель и fingerprint. Другая ГУ не принимается.\r\n" +
                "Для локальной проверки без подключения: .\\Restore.ps1 -ValidateOnly\r\n" +
                "\r\n" +
                "Не удаляйте backup.tar, restore.json и tools. restore.sh также находится внутри архива. Восстановление требует доступного ADB и штатного root; при потере ADB нужны средства восстановления прошивки. Возвращаются файлы/настройки выбранных компонентов; пользовательские данные приложений архив не содержит. Downgrade, отвергнутый Android, останавливает восстановление без удаления данных.\r\n", new UTF8Encoding(true));
        }
    }
    /// <summary>
    /// Result of one console command. A null ExitCode means no exit marker was parsed. Truncated
    /// and TimedOut are reported to the user by Display.
    /// </summary>
    public sealed class RootConsoleResult
    {
        public string Output = "";
        public string Error = "";
        public int? ExitCode;
        public bool TimedOut;
        public bool Truncated;
        public string Display()
        {
            // The adb stderr section appears only when non-empty, and a missing exit code is shown
            // as unconfirmed rather than as a number.
            return "[stdout / stderr ГУ]\r\n" + Output +
                (Error.Length == 0 ? "" : "\r\n[stderr ADB]\r\n" + Error) +
                "\r\n[exit: " + (ExitCode.HasValue ? ExitCode.Value.ToString() : "не подтверждён") + "]" +
                (Truncated ? "\r\n[Вывод сокращён до безопасного размера.]" : "") +
                (TimedOut ? "\r\n[Истекло время ожидания. Удалённая команда могла продолжить работу.]" : "") + "\r\n";
        }
    }

    /// <summary>
    /// One root console session on a head unit: RootConsole.Execute connects, requests root,
    /// confirms UID 0 and only then runs the command.
    /// </summary>
    public interface IRootConsoleConnection : IDisposable
    {
        void Connect(string ip);
        void EnsureRoot();
        /// <summary>
        /// Returns the remote user id as text; RootConsole.Execute runs the command only if it
        /// equals "0".
        /// </summary>
        string Uid();
        RootConsoleResult Execute(string command);
    }

    public sealed class AdbRootConsoleConnection : IRootConsoleConnection
    {
        private readonly AdbTransport transport;
        /// <summary>
        /// The transport receives a callback that discards every string it is given.
        /// </summary>
        public AdbRootConsoleConnection(Bundle bundle) { transport = new AdbTransport(bundle, delegate (string ignored) { }); }
        public void Connect(string ip) { transport.Connect(ip); }
        /// <summary>
        /// Identity is verified after root is requested, so a unit that changed while gaining root
        /// is caught before any command runs.
        /// </summary>
        public void EnsureRoot() { transport.EnsureRoot(); transport.VerifyIdentity(); }
        /// <summary>
        /// Trimmed so a trailing newline does not break the comparison with "0".
        /// </summary>
        public string Uid() { return transport.Shell("id -u", 10000).Trim(); }
        public RootConsoleResult Execute(string command) { return transport.ExecuteConsole(command); }
        public void Dispose() { transport.Dispose(); }
    }

    public static class RootConsole
    {
        /// <summary>
        /// OutputLimit caps each captured stream in characters, HistoryLimit caps the UI history,
        /// and Timeout is the wait in milliseconds before the process is killed.
        /// </summary>
        public const int OutputLimit = 64 * 1024, HistoryLimit = 128 * 1024, Timeout = 60000;
        public const string Help = "Команда выполняется на ГУ с UID 0 через штатный ADB root. Каждая команда запускается в отдельном shell: cd и export не сохраняются. Enter — выполнить. Команды и вывод не добавляются в журнал установки и отчёт разработчику.";

        public static RootConsoleResult Execute(Func<IRootConsoleConnection> factory, string ip, string command)
        {
            // The IP and command are validated before the factory is called, so invalid input
            // never opens a connection.
            string target = AdbTransport.ValidateIp(ip ?? ""); ValidateCommand(command);
            // using disposes the connection on every path, including a root failure or a UID other
            // than "0".
            using (IRootConsoleConnection connection = factory()) { connection.Connect(target); connection.EnsureRoot(); if (connection.Uid() != "0") throw new IOException("ГУ не подтвердила UID 0. Команда не выполнена."); return connection.Execute(command); }
        }

        public static void ValidateCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) throw new ArgumentException("Введите команду для ГУ.");
            // Limits are in UTF-8 bytes: 2048 for the raw command, and 3600 for the full remote
            // script built with a 32-character nonce, since quoting can enlarge the command. For
            // example, 1025 copies of "ж" is 2050 bytes and is rejected.
            if (command.IndexOf('\0') >= 0 || Encoding.UTF8.GetByteCount(command) > 2048 || Encoding.UTF8.GetByteCount(RemoteScript(command, new string('a', 32))) > 3600)
                throw new ArgumentException("Команда слишком длинная или содержит нулевой символ. Выполните её отдельными частями.");
        }
        /// <summary>
        /// The nonce must be 32 lowercase hex characters. If the UID check fails, the script still
        /// prints the marker with 126 and exits 0, so Parse reports 126 instead of depending on the
        /// adb exit. sh -c gives each command a fresh shell, and 2&gt;&amp;1 merges its stderr into
        /// stdout.
        /// </summary>
        public static string RemoteScript(string command, string nonce)
        {
            if (!Regex.IsMatch(nonce ?? "", "^[a-f0-9]{32}$")) throw new ArgumentException("Invalid console result marker");
            string marker = "WELT_CONSOLE_EXIT_" + nonce + "=";
            // The marker is printed after a leading newline, so it starts its own line even when
            // command output lacks a trailing newline.
            return "if [ \"$(id -u)\" != 0 ]; then printf '%s\\n' 'UID 0 не подтверждён' >&2; printf '\\n" + marker + "126\\n'; exit 0; fi\n" +
                "sh -c " + AdbTransport.ShellQuote(command) + " 2>&1\n" +
                "welt_console_exit=$?\n" +
                "printf '\\n" + marker + "%s\\n' \"$welt_console_exit\"";
        }
        public static RootConsoleResult Parse(string output, string error, string nonce, bool timedOut, bool truncated)
        {
            RootConsoleResult result = new RootConsoleResult { Output = output ?? "", Error = error ?? "", TimedOut = timedOut, Truncated = truncated };
            // The marker must be the last line of output. Its match includes the preceding
            // newline, so cutting at match.Index also drops that newline.
            Match match = Regex.Match(result.Output, "(?:^|\\r?\\n)WELT_CONSOLE_EXIT_" + Regex.Escape(nonce) + "=([0-9]{1,3})\\r?\\n?$");
            int parsed;
            // More than 255 leaves ExitCode null. For example,
            // "result\nWELT_CONSOLE_EXIT_<nonce>=7\n" gives ExitCode 7 and Output "result".
            if (match.Success && int.TryParse(match.Groups[1].Value, out parsed) && parsed <= 255) { result.ExitCode = parsed; result.Output = result.Output.Substring(0, match.Index); }
            return result;
        }
        public static string AppendHistory(string current, string addition)
        {
            string combined = (current ?? "") + (addition ?? "");
            if (combined.Length <= HistoryLimit) return combined;
            const string cut = "[Начало вывода удалено.]\r\n";
            // Keeps the newest characters and the cut notice in exactly HistoryLimit characters;
            // 200000 + 6 characters become the notice plus the last 131046 characters.
            return cut + combined.Substring(combined.Length - HistoryLimit + cut.Length);
        }
    }

    /// <summary>
    /// Keeps the first half of the limit and a rolling tail of the newest characters. Output
    /// flooded in the middle still shows its beginning and its final exit marker.
    /// </summary>
    public sealed class RootConsoleBuffer
    {
        private readonly StringBuilder first = new StringBuilder(), tail = new StringBuilder();
        private readonly object gate = new object();
        private readonly int limit;
        private long total;
        /// <summary>
        /// A maximum below 128 is refused.
        /// </summary>
        public RootConsoleBuffer(int maximum) { if (maximum < 128) throw new ArgumentException(); limit = maximum; }
        public void Append(string text)
        {
            // NUL characters are replaced with a visible symbol before counting, so every count
            // below refers to the replaced text.
            text = (text ?? "").Replace("\0", "␀");
            lock (gate)
            {
                total += text.Length;
                // Fills the head up to limit/2, e.g. 64 characters for a limit of 128; once the
                // head is full, headChars is zero or negative and everything goes to the tail.
                int headChars = Math.Min(text.Length, limit / 2 - first.Length);
                if (headChars > 0) first.Append(text, 0, headChars);
                if (headChars < text.Length) tail.Append(text, headChars, text.Length - headChars);
                // Trims the oldest tail characters so head plus tail never exceed the limit.
                if (tail.Length > limit - first.Length) tail.Remove(0, tail.Length - (limit - first.Length));
            }
        }
        /// <summary>
        /// total counts every appended character, so output of exactly the limit is not truncated.
        /// </summary>
        public bool Truncated { get { lock (gate) return total > limit; } }
        public override string ToString()
        {
            // The skip notice is added only when more was appended than kept, which can push the
            // string a little past the limit.
            lock (gate) return first.ToString() + (total > limit ? "\r\n[часть вывода пропущена]\r\n" : "") + tail.ToString();
        }
    }

    internal static class RootConsoleProcess
    {
        private static void Drain(StreamReader reader, RootConsoleBuffer destination)
        {
            // Closing the streams from Run interrupts a blocked Read, so those two exceptions end
            // the drain quietly.
            try { char[] buffer = new char[2048]; int count; while ((count = reader.Read(buffer, 0, buffer.Length)) > 0) destination.Append(new string(buffer, 0, count)); }
            catch (IOException) { } catch (ObjectDisposedException) { }
        }
        public static RootConsoleResult Run(string executable, string[] arguments, string nonce)
        {
            StringBuilder line = new StringBuilder();
            // Each argument is quoted by AdbTransport.Arg and then joined with spaces into one
            // command line.
            foreach (string argument in arguments) { if (line.Length > 0) line.Append(' '); line.Append(AdbTransport.Arg(argument)); }
            ProcessStartInfo startInfo = new ProcessStartInfo(executable, line.ToString())
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            RootConsoleBuffer output = new RootConsoleBuffer(RootConsole.OutputLimit), error = new RootConsoleBuffer(RootConsole.OutputLimit);
            using (Process process = new Process { StartInfo = startInfo })
            {
                process.Start();
                // Both pipes are read at the same time, so a child filling one pipe cannot block
                // while the other is waited on.
                Task stdoutTask = Task.Factory.StartNew(delegate { Drain(process.StandardOutput, output); });
                Task stderrTask = Task.Factory.StartNew(delegate { Drain(process.StandardError, error); });
                bool timedOut = !process.WaitForExit(RootConsole.Timeout);
                // Kill can throw InvalidOperationException if the process exits between the wait
                // and the call; that race is ignored.
                if (timedOut) { try { process.Kill(); } catch (InvalidOperationException) { } }
                // A detached remote command may still retain the output pipe.
                if (!process.WaitForExit(3000)) { try { process.StandardOutput.Close(); process.StandardError.Close(); } catch { } }
                // If the readers still run after 3 seconds, closing the pipes ends them, followed
                // by one more bounded wait of 1 second.
                if (!Task.WaitAll(new[] { stdoutTask, stderrTask }, 3000)) { process.StandardOutput.Close(); process.StandardError.Close(); Task.WaitAll(new[] { stdoutTask, stderrTask }, 1000); }
                return RootConsole.Parse(output.ToString(), error.ToString(), nonce, timedOut, output.Truncated || error.Truncated);
            }
        }
    }

    internal static class RootConsoleChecks
    {
        /// <summary>
        /// Fake connection that records each call in order and can refuse root, report another UID,
        /// or return a set result.
        /// </summary>
        internal sealed class Connection : IRootConsoleConnection
        {
            public readonly List<string> Calls = new List<string>();
            public string User = "0";
            public string Command;
            public bool RootFails, Disposed;
            public RootConsoleResult Result = new RootConsoleResult { Output = "console-private-output", Error = "console-private-stderr", ExitCode = 7 };
            public Func<RootConsoleResult> OnExecute;
            public void Connect(string ip) { Calls.Add("connect:" + ip); }
            public void EnsureRoot() { Calls.Add("root"); if (RootFails) throw new IOException("No root"); }
            public string Uid() { Calls.Add("uid"); return User; }
            public RootConsoleResult Execute(string command) { Calls.Add("execute"); Command = command; return OnExecute == null ? Result : OnExecute(); }
            public void Dispose() { Disposed = true; }
        }
        private static int count;
        /// <summary>
        /// Each passing Check or Reject adds to count, which Run returns as the number of checks
        /// passed.
        /// </summary>
        private static void Check(bool value, string label) { if (!value) throw new Exception("Root console check failed: " + label); count++; }
        private static void Reject(Action action, string label)
        {
            try { action(); }
            catch { count++; return; }
            throw new Exception("Root console accepted: " + label);
        }
        /// <summary>
        /// Self-test of the console path; it throws on the first failed expectation and otherwise
        /// returns how many checks passed.
        /// </summary>
        public static int Run()
        {
            count = 0;
            string command = "printf '%s' '$HOME'; exit 7";
            Connection connection = new Connection();
            RootConsoleResult result = RootConsole.Execute(delegate { return connection; }, "192.168.1.10", command);
            // The exact call sequence shows that UID is read after root and that exactly one
            // execution follows.
            Check(string.Join(",", connection.Calls.ToArray()) == "connect:192.168.1.10,root,uid,execute", "connect/root/UID verified before one remote execution");
            Check(connection.Command == command && connection.Disposed && result.ExitCode == 7 && result.Error.Contains("stderr"), "literal command, stderr, nonzero exit and disposal");
            Connection denied = new Connection { User = "2000" };
            Reject(delegate { RootConsole.Execute(delegate { return denied; }, "192.168.1.10", command); }, "unverified UID0");
            Check(!denied.Calls.Contains("execute") && denied.Disposed, "no command under shell UID");
            Connection rootFailure = new Connection { RootFails = true };
            Reject(delegate { RootConsole.Execute(delegate { return rootFailure; }, "192.168.1.10", command); }, "root request failure");
            Check(!rootFailure.Calls.Contains("execute") && rootFailure.Disposed, "no command after root failure");
            // A working connection is offered and must stay unused, proving the IP is rejected
            // before connecting.
            Connection unused = new Connection();
            Reject(delegate { RootConsole.Execute(delegate { return unused; }, "1.2.3.4;reboot", command); }, "invalid IP");
            Check(unused.Calls.Count == 0, "no connection for an invalid IP");
            // The cases cover empty text, whitespace, an embedded NUL, 2049 ASCII bytes and 2050
            // UTF-8 bytes.
            foreach (string invalid in new[] { "", "  ", "a\0b", new string('x', 2049), new string('ж', 1025) })
                Reject(delegate { RootConsole.ValidateCommand(invalid); }, "invalid/oversized command");
            string nonce = new string('a', 32), marker = "WELT_CONSOLE_EXIT_" + nonce + "=";
            string script = RootConsole.RemoteScript(command, nonce);
            Check(script.IndexOf("id -u", StringComparison.Ordinal) < script.IndexOf("sh -c ", StringComparison.Ordinal) && script.Contains(AdbTransport.ShellQuote(command)), "remote root guard and quoted command");
            result = RootConsole.Parse("result\n" + marker + "7\n", "adb-error", nonce, false, false);
            Check(result.ExitCode == 7 && result.Output == "result" && result.Error == "adb-error", "exact remote exit parsing");
            Check(!RootConsole.Parse("partial", "", nonce, true, false).ExitCode.HasValue, "disconnect has no invented exit");
            Check(!RootConsole.Parse(marker + "999\n", "", nonce, false, false).ExitCode.HasValue, "invalid exit rejected");
            // The output holds the installer's blocked marker, but the console passes it back
            // without retrying or failing.
            connection = new Connection { Result = new RootConsoleResult { Output = "WELT_REBOOT_BLOCKED", ExitCode = 137 } };
            result = RootConsole.Execute(delegate { return connection; }, "192.168.1.10", "echo test");
            Check(connection.Calls.FindAll(delegate(string value) { return value == "execute"; }).Count == 1 && result.ExitCode == 137, "console output is not interpreted as installer protocol or replayed");
            RootConsoleBuffer limited = new RootConsoleBuffer(RootConsole.OutputLimit);
            // About 2 MB goes through a 64 KB buffer; the head keeps "prefix-" and the tail keeps
            // the final exit marker line.
            limited.Append("prefix-"); for (int index = 0; index < 2000; index++) limited.Append(new string('x', 1024)); limited.Append("\n" + marker + "0\n");
            // The 64-character allowance covers the skip notice that ToString inserts between head
            // and tail.
            Check(limited.Truncated && limited.ToString().Length <= RootConsole.OutputLimit + 64 && limited.ToString().StartsWith("prefix-"), "bounded prefix/tail for huge lines");
            // The marker survives in the tail, so exit 0 is still parsed after truncation.
            Check(RootConsole.Parse(limited.ToString(), "", nonce, false, true).ExitCode == 0, "exit retained after output flood");
            string history = RootConsole.AppendHistory(new string('x', 200000), "latest");
            Check(history.Length <= RootConsole.HistoryLimit && history.EndsWith("latest"), "bounded UI history");
            RootConsoleResult timedOut = new RootConsoleResult { TimedOut = true };
            Check(timedOut.Display().Contains("могла продолжить"), "timeout does not claim remote termination");
            return count;
        }
    }
}
