/*
 * Drives one rooted ADB session with a head unit over TCP. Connect validates the address, connects
 * adb.exe, waits for the device and stores its identity, which later calls compare again before
 * they change anything. Every remote command goes through Execute, which wraps it in a subshell
 * and recovers the exit status from a trailing line carrying a fresh nonce; files move over a sync
 * connection through the local ADB server instead. Install creates a private stage folder, uploads
 * and hash-checks files, and runs named run-step.sh steps that must each print a WELT_OK marker.
 * It backs up to the computer and, after a failure, rolls changed components back in reverse
 * order. NewStage resets the shared stage state (Stage, owner and uploaded), and the release and
 * cleanup paths clear it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TalleTor
{
    /// <summary>
    /// The ADB session with one head unit. Commands run through the payload's adb.exe with
    /// -s ip:5555; files move through AdbSyncTransfer on the local ADB server. A remote command
    /// that ends with a non-zero status throws an IOException whose message is "ADB: " followed by
    /// its output.
    /// </summary>
    public sealed class AdbTransport : IDisposable
    {
        /// <summary>
        /// Prefix of every stage folder; NewStage appends a new 32-hex-digit owner id, so each
        /// session gets a folder of its own.
        /// </summary>
        private const string Tmp = "/data/local/tmp/talletor-";
        /// <summary>
        /// Entries are "model|fingerprint" pairs. PayloadEntries compares them with the identity
        /// read at Connect, and only an exact match selects mic-gain-wbs instead of mic-gain.
        /// </summary>
        private static readonly string[] WidebandProfiles = {
            "CQ1301|HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/29:user/dev-keys",
            "CQ1301|HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/66:user/dev-keys",
            "CQ1301-AA|HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/66:user/dev-keys"
        };
        /// <summary>
        /// Source of adb.exe, the manifest with expected hashes, and local paths of the payload
        /// files.
        /// </summary>
        private readonly Bundle bundle;
        private readonly Action<string> log;
        /// <summary>
        /// Random id of the current stage, written into .client-owner and passed to the early
        /// cleanup, so the head unit can tell this session's folder from any other.
        /// </summary>
        private string owner;
        // Files of the current stage with their hashes, for the early cleanup of this session.
        private readonly Dictionary<string, string> uploaded = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Set by Connect from getprop; VerifyIdentity compares fresh reads with it before each
        /// step that changes the unit.
        /// </summary>
        public DeviceIdentity Identity { get; private set; }
        /// <summary>
        /// Set to ip:5555 at the start of Connect, even when that connect then fails; Dispose
        /// resets it to null, which Execute and RequireConnected check.
        /// </summary>
        public string Serial { get; private set; }
        /// <summary>
        /// Null before NewStage and again once the stage has been released or confirmed removed;
        /// CleanupBeforeBackup returns at once while it is null.
        /// </summary>
        public string Stage { get; private set; }
        /// <summary>
        /// The backup state of the last installation, also after it failed.
        /// </summary>
        public BackupStatus Backup { get; private set; }

        public AdbTransport(Bundle bundle, Action<string> log) { this.bundle = bundle; this.log = log; }

        private static int ServerPort
        {
            // An unset or non-numeric ANDROID_ADB_SERVER_PORT falls back to 5037, the standard ADB
            // server port, which AdbSyncTransfer then dials.
            get { int port; return int.TryParse(Environment.GetEnvironmentVariable("ANDROID_ADB_SERVER_PORT"), out port) ? port : 5037; }
        }

        /// <summary>
        /// Plain dotted IPv4 only: four decimal octets without leading zeros; loopback, "this
        /// network", multicast, reserved and broadcast addresses are refused.
        /// </summary>
        public static string ValidateIp(string ip)
        {
            Match match = Regex.Match(ip ?? "", @"\A(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\.(0|[1-9][0-9]{0,2})\z");
            int[] octets = match.Success ? Enumerable.Range(1, 4).Select(i => int.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray() : null;
            if (octets == null || octets.Any(o => o > 255) || octets[0] == 0 || octets[0] == 127 || octets[0] >= 224)
                throw new ArgumentException("Укажите IPv4-адрес ГУ в локальной сети, например 192.168.1.10.");
            // Returns the input unchanged, so Connect builds the serial from exactly the text that
            // was checked.
            return ip;
        }

        /// <summary>
        /// Windows argv quoting: backslashes before a quote are doubled and the quote escaped, and
        /// trailing backslashes are doubled before the closing quote.
        /// </summary>
        public static string Arg(string value)
        {
            // The result always opens and closes with a quote, so an empty value becomes "" and
            // still stays one argument.
            StringBuilder result = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in value)
            {
                // Backslashes are counted instead of copied, because how many to emit depends on
                // the character that follows them.
                if (c == '\\') { slashes++; continue; }
                // Before a quote the run is doubled and one more backslash escapes the quote. For
                // example a\"b becomes a\\\"b. Before any other character the run is copied
                // unchanged, so C:\dir stays as is.
                result.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            // A trailing run is doubled so it cannot escape the closing quote: C:\dir\ becomes
            // "C:\dir\\".
            return result.Append('\\', slashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// Each embedded ' closes the quote, emits a double-quoted ' and reopens the quote, so it's
        /// becomes 'it'"'"'s' and the shell sees the text literally.
        /// </summary>
        public static string ShellQuote(string value) { return "'" + value.Replace("'", "'\"'\"'") + "'"; }

        public static string SelectionCsv(string[] ids)
        {
            // Null, empty, unknown and duplicated ids are all refused, so the comma list the
            // device steps receive is never empty and never repeats an id.
            if (ids == null || ids.Length == 0 || ids.Any(id => !ComponentNames.OptionalIds.Contains(id)) || ids.Distinct().Count() != ids.Length)
                throw new ArgumentException("Некорректный выбор компонентов.");
            return string.Join(",", ids);
        }

        public static void RequireStepMarker(string output, string step)
        {
            // After CR is removed, exactly one line must equal "WELT_OK <step>". No such line and
            // two such lines both fail, and a marker line with trailing text does not count.
            if ((output ?? "").Replace("\r", "").Split('\n').Count(line => line == "WELT_OK " + step) != 1)
                throw new IOException("ГУ не подтвердила шаг «" + ComponentNames.Get(step) + "».");
        }

        public static bool IsBootstrapEntry(string entry)
        {
            // The helper jar and everything under scripts/ go into every stage, whatever the
            // selection, because RemoteHash and Step depend on them.
            return entry == "TalleTorHelper.jar" || entry.StartsWith("scripts/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Manifest files to upload for the selection, skipping ids whose device copy is already
        /// current. mic-gain takes the wideband library on the three profiles that need it.
        /// </summary>
        public static string[] PayloadEntries(Bundle bundle, string[] selected, HashSet<string> identicalIds, DeviceIdentity identity = null)
        {
            // Manifest file names are collected in selection order.
            List<string> files = new List<string>();
            foreach (string id in selected)
            {
                // Ids the audit found already current get no upload, but their device steps still
                // run later.
                if (identicalIds.Contains(id)) continue;
                // Several ids map to manifest entries with other names, and time and adb-autostart
                // need two files each.
                if (id == "whitelist") files.Add(bundle.Get("whitelist-recovery").file);
                else if (id == "time") files.AddRange(new[] { "ntp-probe", "ntp-script" }.Select(name => bundle.Get(name).file));
                else if (id == "adb-autostart") files.AddRange(new[] { "adb-init-board", "adb-init-rule" }.Select(name => bundle.Get(name).file));
                else if (id == "mic-gain") files.Add(bundle.Get(identity != null && WidebandProfiles.Contains(identity.model + "|" + identity.fingerprint) ? "mic-gain-wbs" : "mic-gain").file);
                else if (ComponentNames.IsFileComponent(id)) files.Add(bundle.Get(id).file);
            }
            // Duplicates collapse while first-seen order is kept.
            return files.Distinct(StringComparer.Ordinal).ToArray();
        }

        public void Connect(string address)
        {
            // ValidateIp throws before the assignment, so Serial is never set from an unchecked
            // address.
            Serial = ValidateIp(address) + ":5555";
            log("Подключение к ГУ " + Serial + "…");
            int status;
            // This overload returns the status instead of throwing, so the message below can
            // include the output.
            string output = Run(new[] { "connect", Serial }, 30000, null, out status);
            // adb connect can exit with 0 without connecting, so the output must also contain
            // "connected to"; "already connected to" satisfies this as well.
            if (status != 0 || !output.Contains("connected to")) throw new IOException("ГУ " + Serial + " не ответила по ADB: " + output.Trim());
            // A fresh TCP link may report offline for a while, so the device is polled before the
            // first shell command.
            WaitForDevice(30000);
            Identity = ReadIdentity();
            Identity.RequireComplete();
            log("Подключено: " + Identity.model + ", серийный номер " + Identity.serial + ", прошивка " + Identity.fingerprint);
        }

        private void WaitForDevice(int timeoutMs)
        {
            // The deadline covers the whole wait, but each poll can itself take up to 10 s and
            // each reconnect up to 30 s.
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                string state;
                // A failing get-state counts as not ready instead of ending the wait.
                try { state = Run(new[] { "-s", Serial, "get-state" }, 10000, null).Trim(); }
                catch (IOException) { state = ""; }
                // Only the exact state "device" ends the wait; "offline" or "unauthorized" keep it
                // polling.
                if (state == "device") return;
                // The deadline is checked only after a poll fails, so at least one poll always
                // happens, and the last state seen is put in the message.
                if (DateTime.UtcNow > deadline) throw new IOException("ГУ " + Serial + " не готова к работе по ADB (" + state + ").");
                Thread.Sleep(1000);
                // A restarted adbd drops the TCP link, so the unit is reconnected after each miss.
                // A non-zero exit of this connect throws out of the wait.
                Run(new[] { "connect", Serial }, 30000, null);
            }
        }

        private DeviceIdentity ReadIdentity()
        {
            // Each property is one shell round trip, and Trim drops the trailing newline of the
            // output.
            Func<string, string> prop = name => Shell("getprop " + name, 15000).Trim();
            return new DeviceIdentity { serial = prop("ro.serialno"), fingerprint = prop("ro.build.fingerprint"), model = prop("ro.product.model") };
        }

        public void EnsureRoot()
        {
            RequireConnected();
            string output = Device(new[] { "root" }, 30000);
            // adbd restarts when it was not yet root, which drops the connection for a moment.
            if (!output.Contains("already running as root")) WaitForDevice(60000);
            // Root is confirmed by the effective uid 0, not by the text that adb root printed.
            if (Shell("id -u", 15000).Trim() != "0") throw new IOException("ГУ не предоставила root-доступ ADB.");
        }

        public void VerifyIdentity()
        {
            RequireConnected();
            // A fresh read of serial, fingerprint and model is compared with the stored identity,
            // so a different unit or firmware answering at the same address is refused.
            if (!ReadIdentity().SameAs(Identity))
                throw new IOException("По адресу " + Serial + " отвечает другая ГУ или другая прошивка. Подключитесь заново.");
        }

        /// <summary>
        /// Both values are needed: Serial alone is already set by a Connect that failed.
        /// </summary>
        private void RequireConnected() { if (Serial == null || Identity == null) throw new IOException("ГУ не подключена."); }

        /// <summary>
        /// Runs the payload's adb.exe and returns stdout and stderr; a non-zero exit throws.
        /// </summary>
        private string Run(string[] arguments, int timeoutMs, Action<string> onLine)
        {
            int status;
            string output = Run(arguments, timeoutMs, onLine, out status);
            // The message carries the combined stdout and stderr text, so callers can look for
            // device markers in it.
            if (status != 0) throw new IOException("ADB: " + output);
            return output;
        }

        private string Run(string[] arguments, int timeoutMs, Action<string> onLine, out int status)
        {
            // Each argument goes through Arg, so a multi-line shell script with quotes reaches
            // adb.exe as one argv entry.
            ProcessStartInfo start = new ProcessStartInfo(bundle.FilePath("adb.exe"), string.Join(" ", arguments.Select(Arg)))
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            StringBuilder output = new StringBuilder();
            using (Process process = new Process { StartInfo = start })
            {
                // Stdout and stderr share one buffer, so their lines interleave in arrival order.
                // The lock is needed because both streams raise their events on other threads.
                DataReceivedEventHandler collect = delegate (object sender, DataReceivedEventArgs e)
                {
                    // Null data marks the end of a stream and adds nothing.
                    if (e.Data == null) return;
                    lock (output) output.Append(e.Data).Append('\n');
                    // An exception from the live-line callback is swallowed, so a failing display
                    // cannot stop output collection.
                    if (onLine != null) try { onLine(e.Data); } catch { }
                };
                process.OutputDataReceived += collect;
                process.ErrorDataReceived += collect;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // On timeout the process is killed and the first line of the last argument names
                // what was running. For a shell call that line is the "(" that opens the wrapper.
                if (!process.WaitForExit(timeoutMs))
                {
                    // Kill throws InvalidOperationException when the process exits between the
                    // wait and the kill.
                    try { process.Kill(); } catch (InvalidOperationException) { }
                    throw new IOException("ADB: истекло время ожидания ГУ (" + arguments.Last().Split('\n')[0] + ").");
                }
                // The second wait lets the asynchronous readers deliver the last lines.
                process.WaitForExit();
                status = process.ExitCode;
                lock (output) return output.ToString();
            }
        }

        public string Device(string[] adbArgs, int timeoutMs)
        {
            // Prefixes -s with this session's serial; a non-zero exit throws IOException.
            return Run(new[] { "-s", Serial }.Concat(adbArgs).ToArray(), timeoutMs, null);
        }

        public string Shell(string command, int timeoutMs, Action<string> onLine = null)
        {
            // The first line of the command names the operation in interruption errors, and
            // mayChange is always true here.
            return Execute(command, timeoutMs, onLine, command.Split('\n')[0], true);
        }

        /// <summary>
        /// The head unit's shell does not return the exit status, so the command runs in a
        /// subshell followed by a status line carrying a fresh nonce.
        /// </summary>
        private string Execute(string command, int timeoutMs, Action<string> onLine, string operation, bool mayChange)
        {
            // Unlike RequireConnected, only Serial is checked, so ReadIdentity can run during
            // Connect before Identity exists.
            if (Serial == null) throw new IOException("ГУ не подключена.");
            // A new GUID per call makes it unlikely that command output contains the same marker
            // text by chance.
            string marker = "WELT_EXIT_" + Guid.NewGuid().ToString("N") + "=";
            // The command runs inside ( ) so an exit in it ends only the subshell. printf then
            // emits a newline, the marker and $? of the subshell. The callback hides the marker
            // line from live output.
            string output = Run(new[] { "-s", Serial, "shell", "(\n" + command + "\n)\nprintf '\\n" + marker + "%s\\n' \"$?\"" }, timeoutMs,
                line => { if (onLine != null && !line.StartsWith(marker, StringComparison.Ordinal)) onLine(line); });
            // The marker must end the output. For example "ok\n\nWELT_EXIT_<nonce>=0\n" matches at
            // the second \n, gives status 0 and leaves "ok\n". No match means the shell was cut
            // off before printf ran.
            Match match = Regex.Match(output, "\n?" + marker + "([0-9]+)\n?\\z");
            if (!match.Success) throw new IOException("ADB: связь с ГУ прервана во время команды.\n" + output);
            output = output.Substring(0, match.Index);
            int status = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            // Interruption is tested before the plain status, so an interrupted command raises
            // ProcessInterruptedException, which says whether the command may have changed the
            // unit.
            if (ProcessFailure.Interrupted(status, output)) throw new ProcessInterruptedException(operation, status, output, mayChange);
            if (status != 0) throw new IOException("ADB: " + output);
            return output;
        }

        public void Push(string local, string remote)
        {
            // A new sync connection through the local ADB server is opened for each transfer;
            // adb.exe push is not used.
            new AdbSyncTransfer(ServerPort, Serial).Push(local, remote, null);
        }

        public void Pull(string remote, string local, string sha256, long size)
        {
            new AdbSyncTransfer(ServerPort, Serial).Pull(remote, local, size, null);
            // The downloaded file is hashed locally and compared without regard to case; on a
            // mismatch the file stays where it is and the caller deletes it.
            if (!string.Equals(Bundle.HashFile(local), sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Файл, скачанный с ГУ, не прошёл проверку SHA-256: " + remote);
        }

        public string RemoteHash(string remote)
        {
            // Hashing runs the staged helper jar through app_process, so the jar must already be
            // in Stage. The first whitespace-separated token is taken, or an empty string when the
            // output has none.
            return Shell("CLASSPATH=" + ShellQuote(Stage + "/TalleTorHelper.jar") + " app_process / TalleTorHelper hash " + ShellQuote(remote), 60000)
                .Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
        }

        /// <summary>
        /// A new session folder /data/local/tmp/talletor-&lt;owner&gt; holding .client-owner.
        /// </summary>
        private void NewStage()
        {
            // The owner id is hex digits only, so it can be written below without quoting.
            owner = Guid.NewGuid().ToString("N");
            Stage = Tmp + owner;
            // uploaded tracks only this stage, so the early cleanup never removes files of an
            // earlier stage.
            uploaded.Clear();
            // umask 077 makes the folders and files readable only by their owner. mkdir without -p
            // fails when the folder exists, so two sessions never share a stage.
            Shell("umask 077; mkdir " + ShellQuote(Stage) + " && mkdir " + ShellQuote(Stage + "/scripts") + " && printf '%s' " + owner + " > " + ShellQuote(Stage + "/.client-owner"), 15000);
        }

        /// <summary>
        /// Uploads manifest files into the stage. The helper jar is pulled back and hashed here,
        /// because the jar hashes everything else on the head unit.
        /// </summary>
        private void Upload(IEnumerable<string> entries)
        {
            // The helper jar goes first, because RemoteHash of every later file runs that jar.
            foreach (string entry in entries.OrderBy(e => e == "TalleTorHelper.jar" ? 0 : 1))
            {
                // First throws when an entry is missing from the manifest, before anything is
                // pushed for it.
                Payload payload = bundle.Manifest.files.First(p => p.file == entry);
                string remote = Stage + "/" + entry;
                // The hash is recorded before the push, so a failed transfer still leaves the
                // entry in the set that the early cleanup examines.
                uploaded[entry] = payload.sha256;
                log("Передача на ГУ: " + entry);
                Push(bundle.FilePath(entry), remote);
                if (entry == "TalleTorHelper.jar")
                {
                    // The copy path includes the owner id, so two sessions do not overwrite each
                    // other's temporary copy.
                    string copy = Path.Combine(Path.GetTempPath(), "talletor-helper-" + owner + ".jar");
                    // The jar cannot hash itself before it is verified, so it is pulled back and
                    // hashed here. The copy is deleted whether or not the check passes.
                    try { Pull(remote, copy, payload.sha256, new FileInfo(bundle.FilePath(entry)).Length); }
                    finally { File.Delete(copy); }
                }
                else if (!string.Equals(RemoteHash(remote), payload.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Контрольная сумма файла на ГУ не совпала: " + entry);
            }
        }

        public void StageExperimentalBundle(Bundle payload)
        {
            NewStage();
            // Only the helper and two scripts are staged here, and no run-step.sh.
            Upload(new[] { "TalleTorHelper.jar", "scripts/experimental-patches.sh", "scripts/payload-rules.sh" });
        }

        public void RemoveOwnedExperimentalStage()
        {
            // Only files this session uploaded, plus .client-owner, are removed. rmdir then fails
            // on a folder that still holds anything else, and the command throws with Stage left
            // set.
            string removals = string.Join(" ", uploaded.Keys.Concat(new[] { ".client-owner" }).Select(entry => ShellQuote(Stage + "/" + entry)));
            Shell("rm -f " + removals + " && rmdir " + ShellQuote(Stage + "/scripts") + " && rmdir " + ShellQuote(Stage), 20000);
            // Reached only when the whole chain succeeded.
            Stage = null;
        }

        public void StageLauncherCompletion(Bundle payload)
        {
            NewStage();
            // Bootstrap files plus the manifest file of the launcher entry.
            Upload(payload.Entries.Where(IsBootstrapEntry).Concat(new[] { payload.Get("launcher").file }));
        }

        /// <summary>
        /// Removes this session's stage before a backup exists. The head unit keeps it when any
        /// recovery evidence, another owner or another identity is found.
        /// </summary>
        public void CleanupBeforeBackup()
        {
            if (Stage == null) return;
            // A random script name cannot collide with an uploaded entry or with a script of
            // another session.
            string entry = ".early-cleanup-" + Guid.NewGuid().ToString("N") + ".sh";
            // The device first has to answer with a WELT_EARLY_CLEANUP_READY line. Any other
            // answer keeps the stage and logs what the device printed.
            string ready = Shell(EarlyStageCleanup.PrepareCommand(Stage, owner, Identity.fingerprint, Identity.model, entry), 30000);
            if (!Regex.IsMatch(ready, "(?m)^WELT_EARLY_CLEANUP_READY\r?$")) { log("Каталог подготовки сохранён на ГУ: " + Stage + "\n" + ready); return; }
            // Only the helper jar and run-step.sh go in as required files with their expected
            // hashes; the full uploaded set is passed separately.
            Dictionary<string, string> required = uploaded.Where(item => item.Key == "TalleTorHelper.jar" || item.Key == "scripts/run-step.sh").ToDictionary(item => item.Key, item => item.Value);
            string script = EarlyStageCleanup.Command(Stage, owner, Identity.fingerprint, Identity.model, required, uploaded, entry);
            string local = Path.Combine(Path.GetTempPath(), entry);
            try
            {
                // Written as UTF-8 without a byte order mark, so the head unit's shell reads the
                // first line as a plain command.
                File.WriteAllText(local, script, new UTF8Encoding(false));
                Push(local, Stage + "/" + entry);
                // The run command carries the hash of the script itself and the helper jar's hash.
                // Upload records the jar before it pushes it, so the lookup finds the jar after
                // any Upload that included it.
                string output = Shell(EarlyStageCleanup.RunCommand(Stage, owner, Identity.fingerprint, Identity.model, entry, Bundle.HashFile(local), uploaded["TalleTorHelper.jar"]), 120000);
                if (!Regex.IsMatch(output, "(?m)^WELT_EARLY_STAGE_REMOVED\r?$")) { log("Каталог подготовки сохранён на ГУ: " + Stage + "\n" + output); return; }
                log("Временные файлы на ГУ удалены.");
                // Stage is cleared only after the device confirms the removal with its marker
                // line.
                Stage = null;
            }
            finally { File.Delete(local); }
        }

        /// <summary>
        /// Restarts the head unit only after RebootSafety confirms the read-only state for the
        /// checked stage, then waits until the same head unit answers again.
        /// </summary>
        public void RebootAndWait(bool ensureRoot, string checkedStage)
        {
            // A blocked check fails as "ADB: WELT_REBOOT_BLOCKED: ...", the form RebootSafety reads.
            RebootSafety.RequireSafe(Shell(RebootSafety.Command(checkedStage), 60000));
            log("Перезагрузка ГУ…");
            // The reboot is requested only after RequireSafe returned without throwing.
            Device(new[] { "reboot" }, 60000);
            // Polling starts after a pause, and the wait below allows up to 240 s for the boot.
            Thread.Sleep(3000);
            WaitForDevice(240000);
            // Root is asked for again only when the caller requests it.
            if (ensureRoot) EnsureRoot();
            // A different unit or firmware answering after the restart makes this throw.
            VerifyIdentity();
            log("ГУ снова на связи после перезагрузки.");
        }

        /// <summary>
        /// Adds a bounded logcat, framed by WELT_LOGCAT_BEGIN, to the session log unless the
        /// failure already carries one.
        /// </summary>
        public void CaptureCrashLog(Exception error)
        {
            // Skipped without a connection, and when the error message already holds a crash log,
            // so it is not written twice.
            if (Serial == null || ProcessFailure.HasCrashLog(error.Message)) return;
            // logcat -d dumps and exits, and -t 300 limits it to the last 300 lines. A failure is
            // only logged, so it never replaces the original error.
            try { SessionLog.Write("WELT_LOGCAT_BEGIN\n" + Shell("logcat -d -t 300", 30000) + "\nWELT_LOGCAT_END"); }
            catch (Exception e) { SessionLog.WriteDiagnostic("Журнал ГУ не получен: " + e.Message); }
        }

        public RootConsoleResult ExecuteConsole(string command)
        {
            string nonce = Guid.NewGuid().ToString("N");
            // Runs adb.exe directly instead of through Execute, with the same new nonce handed to
            // the remote script and to the reader of its output.
            return RootConsoleProcess.Run(bundle.FilePath("adb.exe"), new[] { "-s", Serial, "shell", RootConsole.RemoteScript(command, nonce) }, nonce);
        }

        /// <summary>
        /// Copies the carService file that differs from every known version into directory and
        /// returns its description, or null when the file is a known one.
        /// </summary>
        public Dictionary<string, object> ReadCarServiceDiagnostic(Bundle payload, string directory)
        {
            Payload carService = payload.Get("carservice");
            // Hash and size are both read first, so both are at hand when the file turns out
            // unknown.
            string hash = RemoteHash(carService.target);
            long size = long.Parse(Shell("wc -c < " + ShellQuote(carService.target), 30000).Trim(), CultureInfo.InvariantCulture);
            // A match with the payload's own hash or with any listed original hash means the file
            // is known; null originalHashes counts as an empty list.
            if (hash == carService.sha256 || (carService.originalHashes ?? new string[0]).Contains(hash)) return null;
            // The limit is 2 MiB, that is 2 097 152 bytes, because the whole file is then embedded
            // as Base64 in the result.
            if (size > 2 * 1024 * 1024) throw new IOException("Файл carService слишком большой для отчёта.");
            string local = Path.Combine(directory, "carservice-diagnostic.bin");
            // Pull checks the downloaded bytes against the hash just read on the device.
            Pull(carService.target, local, hash, size);
            return new Dictionary<string, object> { { "target", carService.target }, { "sha256", hash }, { "bytes", size }, { "content", Convert.ToBase64String(File.ReadAllBytes(local)) } };
        }

        /// <summary>
        /// Runs one run-step.sh step in the stage; read-only steps are retried as
        /// ProcessFailure.Retry allows.
        /// </summary>
        private string Step(string step, params string[] arguments)
        {
            // The step name goes unquoted and every other argument single-quoted, with the stage
            // path as the first argument, for example sh '<stage>/scripts/run-step.sh' plan-space
            // '<stage>' 'a,b'.
            string command = "sh " + ShellQuote(Stage + "/scripts/run-step.sh") + " " + step + " " + ShellQuote(Stage) + string.Concat(arguments.Select(a => " " + ShellQuote(a)));
            // Attempts count from 1. Only ProcessInterruptedException is retried, and only while
            // ProcessFailure.Retry agrees; any other error ends the loop at once.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    log(ComponentNames.Get(step) + "…");
                    // Each attempt may run for 15 minutes. Read-only steps pass false for
                    // mayChange, so their interruption reports that nothing was changed.
                    string output = Execute(command, 900000, null, ComponentNames.Get(step), !ProcessFailure.ReadOnlyStep(step));
                    if (output.Trim().Length > 0) log(output.Trim());
                    // The marker is checked after the output is logged, so a step without a marker
                    // still shows what it printed.
                    RequireStepMarker(output, step);
                    return output;
                }
                catch (ProcessInterruptedException failure) when (ProcessFailure.Retry(failure, step, attempt)) { log(failure.Message + " Повтор."); }
            }
        }

        /// <summary>
        /// The installation job: optional /data/local/tmp cleanup, stage, checks, backup with a
        /// local recovery kit, each component and its verification, restart when needed, and
        /// release of the stage. After a failure the changed components are rolled back from the
        /// backup unless the stage must be preserved.
        /// </summary>
        internal void Install(InstallationOptions options, ComponentAuditSnapshot snapshot, string timeZone, bool telemetry, Action<string> progress)
        {
            // Backup is replaced at the start of every run and kept after a failure, so the window
            // can describe it in either case.
            Backup = new BackupStatus("на компьютере", options.SkipBackup, options.Components.Length == 0);
            // Without consent no report exists, and the finally block skips it.
            TelemetryReport report = telemetry ? new TelemetryReport(options.ReportSteps(), log, timeZone, options.CleanDataLocalTmp, options.SkipBackup) : null;
            // Components in the order their steps started; RollBack walks this list backwards.
            List<string> changed = new List<string>();
            // current names the running step for progress, the error log line and the report's
            // final state.
            string current = "preflight", error = null;
            try
            {
                VerifyIdentity();
                EnsureRoot();
                // The zone value is resolved before anything changes, so a bad time zone fails
                // early.
                string zone = options.Components.Contains("timezone") ? RegionalSettings.InstallationValue("timezone", timeZone) : null;
                if (options.CleanDataLocalTmp)
                {
                    progress(ComponentNames.Get(current = ComponentNames.CleanTmpId));
                    string cleanup = bundle.FilePath("scripts/clean-tmp.sh");
                    // The cleanup script is checked against its manifest hash before its text is
                    // sent.
                    if (Bundle.HashFile(cleanup) != bundle.Manifest.files.First(p => p.file == "scripts/clean-tmp.sh").sha256) throw new IOException("Сценарий очистки повреждён.");
                    // The script text is sent as one shell command, because no stage exists yet to
                    // hold it.
                    string output = Shell(File.ReadAllText(cleanup), 300000);
                    log(output.Trim());
                    RequireStepMarker(output, ComponentNames.CleanTmpId);
                }
                // With only the cleanup flag the job ends here, and the finally block still
                // records success in the report.
                if (options.Components.Length == 0) { log("Очистка /data/local/tmp завершена."); return; }
                string csv = SelectionCsv(options.Components);
                // Without a snapshot nothing counts as current and every file is uploaded.
                HashSet<string> identical = new HashSet<string>(options.Components.Where(id => snapshot != null && snapshot.States.ContainsKey(id) && snapshot.States[id].Current));
                progress(current = "Подготовка файлов на ГУ");
                NewStage();
                Upload(bundle.Entries.Where(IsBootstrapEntry).Concat(PayloadEntries(bundle, options.Components, identical, Identity)));
                if (report != null)
                {
                    report.Capture(this, bundle);
                    // The carService file goes into the report only when the audit marked it
                    // unsupported.
                    if (snapshot != null && snapshot.States["carservice"].Unsupported) report.CaptureCarServiceDiagnostic(this, bundle);
                }
                progress(ComponentNames.Get(current = "preflight"));
                Step(current);
                // The whitelist check runs only when whitelist is selected.
                if (options.Components.Contains("whitelist")) { progress(ComponentNames.Get(current = "whitelist-check")); Step(current); }
                // Space is planned by a separate step when no backup is taken, and both steps get
                // the selection list.
                progress(ComponentNames.Get(current = options.SkipBackup ? "plan-space-no-backup" : "plan-space"));
                Step(current, csv);
                // The identity is checked again right before the backup or the no-backup
                // preparation.
                VerifyIdentity();
                if (options.SkipBackup) { progress(ComponentNames.Get(current = "prepare-no-backup")); Step(current, csv); }
                else BackupSelection(csv, options.Components, progress, ref current);
                bool restart = false;
                foreach (string id in options.Components)
                {
                    // Regional settings pass their value as the only step argument; other
                    // components get none.
                    string[] value = ComponentNames.IsRegionalSetting(id) ? new[] { RegionalSettings.InstallationValue(id, zone) } : new string[0];
                    VerifyIdentity();
                    progress(ComponentNames.Get(current = id));
                    // Added before its step runs, so a component that fails midway is still rolled
                    // back.
                    changed.Add(id);
                    // A component that prints a line starting with WELT_REBOOT_REQUIRED asks for
                    // the one restart that follows all components.
                    restart |= Regex.IsMatch(Step(id, value), "(?m)^WELT_REBOOT_REQUIRED\\b");
                    progress(ComponentNames.Get(current = id + "-verify"));
                    // The verify step gets the same arguments as the component step.
                    Step(current, value);
                }
                if (restart)
                {
                    progress(ComponentNames.Get(current = "reboot-check"));
                    // The current stage is passed as the checked stage, and root is requested
                    // again after the boot.
                    RebootAndWait(true, Stage);
                    progress(ComponentNames.Get(current = "postboot-cleanup"));
                    Step(current);
                }
                // The home step runs only when the launcher was part of this run.
                if (changed.Contains("launcher")) { progress(ComponentNames.Get(current = "home")); Step(current); }
                progress(ComponentNames.Get(current = options.SkipBackup ? "release-no-backup" : "release-staging"));
                // After the release step the stage belongs to the device, so Stage is cleared and
                // no later cleanup touches it.
                Step(current);
                Stage = null;
                log("Установка завершена. " + Backup.Describe());
            }
            catch (Exception e)
            {
                error = e.Message;
                log("Ошибка на шаге «" + current + "»: " + e.Message);
                // Rollback runs only when the backup on the device is complete, something was
                // changed and the failure does not require keeping the stage.
                if (Backup.RemoteComplete && changed.Count > 0 && !ProcessFailure.MustPreserve(e)) RollBack(changed);
                else if (!Backup.RemoteStarted && Stage != null && !ProcessFailure.MustPreserve(e))
                    try { CleanupBeforeBackup(); } catch (Exception cleanup) { log("Каталог подготовки сохранён на ГУ: " + cleanup.Message); }
                CaptureCrashLog(e);
                log(Backup.Describe());
                // The original exception is rethrown, and the finally block records failure
                // together with the step name.
                throw;
            }
            finally { if (report != null) report.Finish(error == null ? "success" : "failed", error, current); }
        }

        private void BackupSelection(string csv, string[] components, Action<string> progress, ref string current)
        {
            progress(ComponentNames.Get(current = "backup"));
            // Marked as started before the step runs, so a failure inside it keeps Install from
            // removing the stage that may hold a partial backup.
            Backup.BeginRemote(Stage + "/backups");
            string output = Step(current, csv);
            // Both lines need a lowercase 64-hex SHA-256 and a byte count, for example
            // "WELT_BACKUP_ARCHIVE <64 hex> 1048576".
            Match archive = Regex.Match(output, "(?m)^WELT_BACKUP_ARCHIVE ([a-f0-9]{64}) ([0-9]+)\r?$");
            Match restore = Regex.Match(output, "(?m)^WELT_BACKUP_RESTORE ([a-f0-9]{64}) ([0-9]+)\r?$");
            if (!archive.Success || !restore.Success) throw new IOException("ГУ не сообщила контрольные суммы резервной копии.");
            // Confirmed only after both lines were found; from here on a failed component is
            // rolled back.
            Backup.ConfirmRemote();
            long archiveBytes = long.Parse(archive.Groups[2].Value, CultureInfo.InvariantCulture), restoreBytes = long.Parse(restore.Groups[2].Value, CultureInfo.InvariantCulture);
            // The folder name is local time plus the unit's serial, under the user's documents
            // folder in TalleTorBackups.
            string local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TalleTorBackups", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Identity.serial);
            // checked makes a sum that overflows throw instead of wrapping to a small requirement.
            LocalStorage.RequireSpace(local, checked(archiveBytes + restoreBytes + RecoveryWriter.RequiredToolBytes(bundle) + LocalStorage.ReserveBytes), "резервная копия", log);
            // An existing folder is refused, so an earlier backup is never overwritten.
            if (Directory.Exists(local)) throw new IOException("Папка резервной копии уже существует: " + local);
            Bundle.SafeDirectory(local);
            // Marked as begun before the downloads, so the status describes a partial local copy
            // after a failure.
            Backup.BeginLocal(local);
            progress("Скачивание резервной копии на компьютер");
            // Each download is checked against the size and hash the device reported.
            Pull(Stage + "/backups/backup.tar", Path.Combine(local, "backup.tar"), archive.Groups[1].Value, archiveBytes);
            Pull(Stage + "/backups/restore.sh", Path.Combine(local, "restore.sh"), restore.Groups[1].Value, restoreBytes);
            RecoveryWriter.Write(local, bundle, Identity, Serial, components, archive.Groups[1].Value, Stage);
            SessionLog.AttachBackup(local);
            // Confirmed only after both files, the recovery kit and the log link exist.
            Backup.ConfirmLocal();
            log(Backup.Describe());
        }

        private void RollBack(List<string> changed)
        {
            // Reverse order undoes the latest change first. A failing rollback is logged and the
            // remaining ones still run.
            foreach (string id in Enumerable.Reverse(changed))
            {
                try { Step("rollback-" + id); }
                catch (Exception e) { log("Возврат «" + ComponentNames.Get(id) + "» не подтверждён: " + e.Message); }
            }
        }

        public void Dispose()
        {
            // Returns at once on a second call or when no connect was tried.
            if (Serial == null) return;
            // Disconnect errors are ignored, and Serial is then cleared so Execute and
            // RequireConnected refuse further calls.
            try { Run(new[] { "disconnect", Serial }, 15000, null); } catch (Exception) { }
            Serial = null;
        }
    }
}
