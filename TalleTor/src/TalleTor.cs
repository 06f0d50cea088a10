/*
 * Checks which optional head-unit components are installed: it pushes a helper jar and audit
 * scripts over ADB, runs the status script, and parses its marker lines into per-component states
 * and a time-zone list. Check runs the whole round trip. It confirms identity and root, uploads
 * and hash-checks each payload file, feeds script output to ReportProgress, confirms identity
 * again, and hands the text to ParseSnapshot, which calls Parse. ComponentNames.OptionalIds sets
 * both the result set Parse expects and the progress order. InstallationOptions splits a selection
 * into run flags and components, DeviceIdentity compares device identifiers, and DonationControls
 * builds a small WinForms panel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TalleTor
{
    public static class ComponentAudit
    {
        /// <summary>
        /// Baseline map with every optional id set to "unknown". Parse starts from it, and Check
        /// returns it on failure, so every returned map has exactly one entry per id in
        /// ComponentNames.OptionalIds.
        /// </summary>
        private static Dictionary<string, ComponentState> Unknown()
        {
            return ComponentNames.OptionalIds.ToDictionary(id => id, id => new ComponentState("unknown", ComponentNames.IsApplication(id), id));
        }

        public static Dictionary<string, ComponentState> Parse(string output)
        {
            // Null is rejected here. An empty string instead reaches the completeness check below
            // and fails there, because no complete marker is seen.
            if (output == null) throw new InvalidDataException("Проверка компонентов не вернула результат.");
            Dictionary<string, ComponentState> states = Unknown();
            // Remembers ids already reported, so a second status line for the same id counts as
            // ambiguous instead of overwriting the first.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            int complete = 0;
            // CR characters are removed so CRLF output splits cleanly on LF. Lines that are
            // neither a status line nor the complete marker are skipped.
            foreach (string line in output.Replace("\r", "").Split('\n'))
            {
                if (line == "WELT_STATUS_COMPLETE") { complete++; continue; }
                if (!line.StartsWith("WELT_STATUS ", StringComparison.Ordinal)) continue;
                Match match = Regex.Match(line, @"^WELT_STATUS ([a-z0-9-]+) (current|not-current|unknown|unsupported)$");
                // Throws for a status line with an unexpected form, an id outside OptionalIds, or
                // a repeated id. For example, "WELT_STATUS dvr current" passes once, a later
                // "WELT_STATUS dvr unknown" throws, and "WELT_STATUS dvr installed" throws because
                // the state is not one of the four allowed.
                if (!match.Success || !states.ContainsKey(match.Groups[1].Value) || !seen.Add(match.Groups[1].Value))
                    throw new InvalidDataException("Неоднозначный результат проверки компонентов.");
                string id = match.Groups[1].Value;
                states[id] = new ComponentState(match.Groups[2].Value, ComponentNames.IsApplication(id), id);
            }
            // Success needs exactly one complete marker and one status line per id. If one id is
            // never reported, this throws even though the marker was seen.
            if (complete != 1 || seen.Count != states.Count) throw new InvalidDataException("Проверка компонентов завершилась не полностью.");
            return states;
        }

        internal static ComponentAuditSnapshot ParseSnapshot(string output)
        {
            // Parse validates the status section first and throws on any problem there. The
            // time-zone section is then read from the same text, but its problems never throw;
            // they only empty the zone list.
            Dictionary<string, ComponentState> states = Parse(output);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            int complete = 0;
            string current = null;
            bool valid = true;
            foreach (string line in output.Replace("\r", "").Split('\n')) {
                if (line == "WELT_TIMEZONES_COMPLETE") { complete++; continue; }
                if (line.StartsWith("WELT_TIMEZONE ", StringComparison.Ordinal)) {
                    string zone = line.Substring("WELT_TIMEZONE ".Length);
                    // A single invalid zone, a repeated zone or more than 1500 distinct zones
                    // marks the whole list invalid.
                    if (!RegionalSettings.IsValidTimeZone(zone) || !seen.Add(zone) || seen.Count > 1500) valid = false;
                    continue;
                }
                if (line.StartsWith("WELT_CURRENT_TIMEZONE ", StringComparison.Ordinal)) {
                    string zone = line.Substring("WELT_CURRENT_TIMEZONE ".Length);
                    // The last valid current-zone line wins, and invalid ones are ignored, leaving
                    // null if none is valid. The current zone is kept even when the zone list is
                    // discarded.
                    if (RegionalSettings.IsValidTimeZone(zone)) current = zone;
                }
            }
            // Zones are sorted ordinally only if exactly one zones-complete marker was seen and
            // every zone line was valid; otherwise the list is empty.
            string[] zones = complete == 1 && valid ? seen.OrderBy(zone => zone, StringComparer.Ordinal).ToArray() : new string[0];
            // The final true marks a confirmed result; Check's failure path passes false.
            return new ComponentAuditSnapshot(states, zones, current, true);
        }

        /// <summary>
        /// next is a cursor kept by the caller: -2 expects "bootstrap", -1 expects "timezones", and
        /// 0 to ids.Length-1 expect each id in OptionalIds order. A line that is not exactly the
        /// expected marker, including one out of order, is ignored and does not move the cursor.
        /// Once next reaches ids.Length, later lines are ignored.
        /// </summary>
        internal static void ReportProgress(string line, ref int next, Action<int, int, string> progress) {
            string[] ids = ComponentNames.OptionalIds;
            if (next < -2 || next >= ids.Length) return;
            string expected = next == -2 ? "bootstrap" : next == -1 ? "timezones" : ids[next];
            if (!string.Equals(line, "WELT_AUDIT_PROGRESS " + expected, StringComparison.Ordinal)) return;
            // At next -2 and -1 the completed count is 0. On the "whitelist" marker (next 0) it is
            // 1, so the last id reports ids.Length of ids.Length.
            int completed = Math.Max(0, next + 1);
            string title = next == -2
                ? "Проверка служебных файлов и прошивки ГУ"
                : next == -1 ? "Чтение списка часовых поясов" : "Проверка · " + ComponentNames.Get(expected);
            next++;
            if (progress != null) progress(completed, ids.Length, title);
        }

        public static ComponentAuditSnapshot Check(AdbTransport adb, Bundle bundle, Action<string> log, Action<int, int, string> progress = null, Action<string> diagnostic = null)
        {
            // Fresh random names keep runs apart: runDir holds the payload on the device, and
            // local receives the pulled-back jar.
            string runDir = "/data/local/tmp/welt-audit-" + Guid.NewGuid().ToString("N");
            string local = Path.Combine(Path.GetTempPath(), "welt-audit-" + Guid.NewGuid().ToString("N"));
            List<string> remotes = new List<string>();
            bool created = false;
            bool completed = false;
            int progressTotal = ComponentNames.OptionalIds.Length;
            try
            {
                if (progress != null) progress(0, progressTotal, "Подтверждение устройства и доступа для проверки");
                // Identity and root are checked before anything is created, so a failure here
                // leaves created false and nothing remote to remove.
                adb.VerifyIdentity();
                adb.EnsureRoot();
                Directory.CreateDirectory(local);
                // Command text contains only locally generated random identifiers; no device, record, host or file content can change it.
                adb.Shell("umask 077; mkdir " + AdbTransport.ShellQuote(runDir) + " && mkdir " + AdbTransport.ShellQuote(runDir + "/scripts"), 15000);
                // Set only after mkdir returns, so if it throws, finally does not try to remove a
                // run directory that was never made.
                created = true;
                // The jar goes first because every script hash below runs through it with
                // app_process. Distinct keeps first-seen order.
                List<string> payloadPaths = new List<string> { "TalleTorHelper.jar" };
                payloadPaths.AddRange(bundle.Manifest.files.Where(item => item.file.StartsWith("scripts/", StringComparison.Ordinal)).Select(item => item.file));
                string[] distinctPayloadPaths = payloadPaths.Distinct(StringComparer.Ordinal).ToArray();
                for (int index = 0; index < distinctPayloadPaths.Length; index++) {
                    string relative = distinctPayloadPaths[index];
                    // Each relative path is checked before it is used in a local path or a shell
                    // command: only letters, digits, '_', '.', '/' and '-' are allowed, with no
                    // "..".
                    if (!Regex.IsMatch(relative, @"^[A-Za-z0-9_./-]+$") || relative.Contains(".."))
                        throw new InvalidDataException("Некорректный путь проверки.");
                    string remote = runDir + "/" + relative;
                    // The remote path is recorded before the push, so a partly pushed file is
                    // still removed in finally.
                    remotes.Add(remote);
                    if (progress != null) progress(0, progressTotal, "Подготовка файлов проверки · " + (index + 1) + " / " + distinctPayloadPaths.Length);
                    if (log != null) log("Проверка компонентов: подготовка " + Path.GetFileName(relative));
                    adb.Device(new[] { "push", bundle.FilePath(relative), remote }, 120000);
                    string localHash = Bundle.HashFile(bundle.FilePath(relative));
                    string remoteHash;
                    // The jar is checked by pulling it back and hashing it on the computer,
                    // because the scripts' hashes are computed by this same jar on the device.
                    if (relative == "TalleTorHelper.jar")
                    {
                        string pulled = Path.Combine(local, "helper.jar");
                        adb.Device(new[] { "pull", remote, pulled }, 120000);
                        remoteHash = Bundle.HashFile(pulled);
                    }
                    else
                    {
                        string output = adb.Shell("CLASSPATH=" + AdbTransport.ShellQuote(runDir + "/TalleTorHelper.jar") + " app_process / TalleTorHelper hash " + AdbTransport.ShellQuote(remote), 30000);
                        // The first whitespace-separated token is taken as the hash. Empty output
                        // gives an empty string, which then fails the comparison.
                        remoteHash = output.Split(new[] { ' ', '\t', '\r', '\n' })[0];
                    }
                    // Compared case-insensitively, so hex letter case does not matter. A mismatch
                    // aborts the audit into the catch block.
                    if (!string.Equals(remoteHash, localHash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Контрольная сумма проверки не совпала.");
                }
                if (log != null) log("Проверка установленных версий и патчей на ГУ…");
                // Starts at -2 so the bootstrap marker is expected first. The lambda passes this
                // local by ref, so each line advances the same cursor.
                int progressNext = -2;
                string result = adb.Shell("sh " + AdbTransport.ShellQuote(runDir + "/scripts/audit-status.sh") + " " + AdbTransport.ShellQuote(runDir), 240000,
                    line => ReportProgress(line, ref progressNext, progress));
                if (progress != null) progress(progressTotal, progressTotal, "Подтверждение результатов проверки");
                // Identity is confirmed again after the script, so the parsed results belong to
                // the device verified at the start.
                adb.VerifyIdentity();
                // Exceptions from ParseSnapshot land in the catch below and produce the
                // all-unknown snapshot.
                ComponentAuditSnapshot snapshot = ParseSnapshot(result);
                if (log != null)
                    foreach (KeyValuePair<string, ComponentState> item in snapshot.States)
                        log(ComponentNames.Get(item.Key) + ": " + item.Value.Explanation);
                // Set only on success, so the finally block can report whether the check finished.
                completed = true;
                return snapshot;
            }
            catch (Exception ex)
            {
                // Every failure becomes an all-unknown snapshot flagged false. The diagnostic sink
                // gets the full exception, and the log gets only its message.
                if (diagnostic != null) diagnostic("Состояние компонентов не подтверждено: " + ex);
                if (log != null) log("Состояние компонентов не подтверждено: " + ex.Message);
                return new ComponentAuditSnapshot(Unknown(), new string[0], null, false);
            }
            finally
            {
                // Remote cleanup runs only once the run directory exists.
                if (created)
                {
                    try
                    {
                        if (progress != null) progress(completed ? progressTotal : 0, progressTotal, "Очистка временных файлов проверки");
                        // Removes each recorded upload plus last-check.txt. rm -f tolerates
                        // missing files, and rmdir removes only empty directories. Cleanup errors
                        // are logged, not rethrown, so they never replace the returned snapshot.
                        string removals = string.Join(" ", remotes.Concat(new[] { runDir + "/last-check.txt" }).Select(AdbTransport.ShellQuote));
                        adb.Shell("rm -f " + removals + "; rmdir " + AdbTransport.ShellQuote(runDir + "/scripts") + "; rmdir " + AdbTransport.ShellQuote(runDir), 20000);
                    }
                    catch (Exception cleanup)
                    {
                        if (diagnostic != null) diagnostic("Временная папка проверки пока осталась на ГУ: " + cleanup);
                        if (log != null) log("Временная папка проверки пока осталась на ГУ: " + cleanup.Message);
                    }
                }
                // Errors during local cleanup are swallowed. The non-recursive Directory.Delete
                // removes the temp folder only if it is empty.
                try
                {
                    string localHelper = Path.Combine(local, "helper.jar");
                    if (File.Exists(localHelper)) File.Delete(localHelper);
                    if (Directory.Exists(local)) Directory.Delete(local);
                }
                catch { }
                // This last progress callback fires on success and failure alike.
                if (progress != null) progress(completed ? progressTotal : 0, progressTotal, completed ? "Проверка компонентов завершена" : "Проверка компонентов не завершена");
            }
        }
    }

    internal static class ComponentNames
    {
        internal const string MyAppsFlashConflict = "Для установки из myapps оставьте флешку в ГУ. Проверка автозапуска ADB требует её извлечь. Запустите эти пункты отдельно.";
        internal const string CleanTmpId = "clean-tmp";
        internal const string SkipBackupId = "skip-backup";
        internal const string CleanTmpHelp = "Удаляет всё содержимое /data/local/tmp на ГУ, включая служебные файлы других программ, журналы и сохранённые на ГУ материалы восстановления. Копии на компьютере сохранятся. Удалённые файлы восстановить из установщика нельзя.";
        internal const string SkipBackupHelp = "Установщик не создаст резервную копию и сценарий отката для этой попытки. Автоматический откат при ошибке не выполняется. Для изменения разрешения установки приложений включите создание копии.";
        internal const string SkipBackupConflict = "Для установки постоянного ADB необходима резервная копия. Снимите галочку «Не делать резервную копию» или запустите эти пункты отдельно.";
        internal const string TelemetryQuestion = "Отправить разработчику данные о машине — VIN, комплектацию, телеметрию и результаты работы приложения? Если проверка обнаружит отличие, отчёт может включать один диагностический файл carService с ГУ. Это поможет сделать проект лучше.";
        /// <summary>
        /// This order is the order in which ReportProgress expects per-component markers, and its
        /// length is the progress total. Parse demands one status line for each id.
        /// </summary>
        public static readonly string[] OptionalIds = {
            "whitelist", "adb-autostart", "launcher", "systemui", "vehicle", "settings", "dvr", "carservice", "time", "locale", "timezone", "assistant", "radio", "open-headunit", "mic-gain", "hide-apps", "hide-activation", "my-apps"
        };
        /// <summary>
        /// Static initializers run in textual order, so this must stay below OptionalIds; moved
        /// above it, Concat would receive null.
        /// </summary>
        internal static readonly string[] InstallOptionIds = new[] { CleanTmpId, SkipBackupId }.Concat(OptionalIds).ToArray();

        public static bool IsVisibilityChange(string id) { return id == "hide-apps" || id == "hide-activation"; }
        public static bool IsRegionalSetting(string id) { return id == "locale" || id == "timezone"; }
        /// <summary>
        /// True only for ids in OptionalIds other than whitelist, time, adb-autostart, my-apps, the
        /// two visibility ids and the two regional ids. Ids outside OptionalIds, such as "home",
        /// give false.
        /// </summary>
        public static bool IsFileComponent(string id)
        {
            return id != "whitelist" && id != "time" && id != "adb-autostart" && id != "my-apps" && !IsVisibilityChange(id) && !IsRegionalSetting(id) && OptionalIds.Contains(id);
        }
        /// <summary>
        /// For example, "launcher" is a file component and an application, "carservice" is a file
        /// component but not an application, and "time" is neither.
        /// </summary>
        public static bool IsApplication(string id) { return id == "my-apps" || (IsFileComponent(id) && id != "carservice" && id != "mic-gain"); }
        /// <summary>
        /// Tries the name table first, then strips known affixes and resolves the rest recursively.
        /// </summary>
        public static string Get(string id)
        {
            string result;
            if (Names.TryGetValue(id, out result)) return result;
            // 7 is the length of "-verify", so "dvr-verify" becomes "Проверка: " followed by the
            // dvr name.
            if (id.EndsWith("-verify", StringComparison.Ordinal)) return "Проверка: " + Get(id.Substring(0, id.Length - 7));
            // 9 is the length of "rollback-", so "rollback-launcher" resolves "launcher".
            if (id.StartsWith("rollback-", StringComparison.Ordinal)) return "Возврат резервной копии: " + Get(id.Substring(9));
            // An unknown id is returned as is, so this never throws for a missing name.
            return id;
        }
        /// <summary>
        /// Besides the selectable ids, this also names run steps such as "preflight" and "backup".
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "clean-tmp", "Очистить /data/local/tmp" }, { "skip-backup", "Не делать резервную копию" },
            { "whitelist", "Разрешение установки приложений" }, { "whitelist-check", "Проверка разрешения установки" },
            { "launcher", "Лаунчер WELT V2 — основной экран" }, { "systemui", "Русский SystemUI" },
            { "vehicle", "Русский VehicleCenter" }, { "settings", "Русский Settings" }, { "dvr", "Видеорегистратор" },
            { "carservice", "Исправление времени от автомобиля" }, { "time", "Синхронизация времени" }, { "assistant", "Голосовой помощник" },
            { "locale", "Русская локаль (ru-RU)" }, { "timezone", "Часовой пояс" }, { "radio", "Музыка" },
            { "open-headunit", "Open HeadUnit" }, { "home", "Назначение главного экрана" },
            { "mic-gain", "Микрофон Bluetooth · +6 дБ" }, { "adb-autostart", "Постоянный ADB без флешки" },
            { "hide-apps", "Скрыть ненужные приложения" }, { "hide-activation", "Скрыть службу активации WM" },
            { "my-apps", "Установить мои приложения из каталога myapps" }, { "preflight", "Проверка совместимости ГУ" },
            { "plan-space", "Проверка свободного места и версий" },
            { "plan-space-no-backup", "Проверка свободного места без резервной копии" },
            { "prepare-no-backup", "Подготовка установки без резервной копии" },
            { "release-no-backup", "Освобождение временных файлов" },
            { "backup", "Резервная копия выбранных компонентов" },
            { "release-staging", "Освобождение временных файлов" }, { "release-upload", "Освобождение незавершенной загрузки" },
            { "postboot-cleanup", "Проверка после перезагрузки и очистка временных файлов" },
            { "reboot-check", "Проверка готовности к перезагрузке" }, { "ntp-probe", "Проверка NTP" }, { "ntp-script", "Настройка NTP" }
        };
    }
    internal sealed class InstallationOptions
    {
        internal readonly string[] Components;
        internal readonly bool CleanDataLocalTmp;
        internal readonly bool SkipBackup;
        /// <summary>
        /// clean-tmp and skip-backup are run flags, never components. Skip-backup needs at least
        /// one component and is refused with adb-autostart, before any device call.
        /// </summary>
        internal InstallationOptions(string[] selection)
        {
            CleanDataLocalTmp = selection.Contains(ComponentNames.CleanTmpId);
            SkipBackup = selection.Contains(ComponentNames.SkipBackupId);
            // Drops both flags and duplicates while keeping first-seen order. For example, {"dvr",
            // "clean-tmp", "dvr"} gives Components {"dvr"} with CleanDataLocalTmp true.
            Components = selection.Where(id => id != ComponentNames.CleanTmpId && id != ComponentNames.SkipBackupId).Distinct(StringComparer.Ordinal).ToArray();
            if (SkipBackup && Components.Length == 0) throw new ArgumentException("Выберите компонент для установки без резервной копии.");
            if (SkipBackup && Components.Contains("adb-autostart")) throw new ArgumentException(ComponentNames.SkipBackupConflict);
        }
        /// <summary>
        /// clean-tmp is listed first when set, and skip-backup never appears. {"clean-tmp", "dvr"}
        /// gives {"clean-tmp", "dvr"}, while {"dvr"} returns Components itself.
        /// </summary>
        internal string[] ReportSteps() { return CleanDataLocalTmp ? new[] { ComponentNames.CleanTmpId }.Concat(Components).ToArray() : Components; }
    }
    public sealed class DeviceIdentity
    {
        public string serial { get; set; }
        public string fingerprint { get; set; }
        public string model { get; set; }

        public void RequireComplete()
        {
            // The serial must be non-blank, must not be the literal "unknown" or "null", and may
            // contain only letters, digits, '.', '_' and '-'. Fingerprint and model only need to
            // be non-blank.
            if (string.IsNullOrWhiteSpace(serial) || serial == "unknown" || serial == "null" || !Regex.IsMatch(serial, "^[A-Za-z0-9._-]+$")
                || string.IsNullOrWhiteSpace(fingerprint) || string.IsNullOrWhiteSpace(model))
                throw new InvalidOperationException("ГУ не сообщила серийный номер, модель или fingerprint. Без проверяемого идентификатора установка и создание восстановления запрещены.");
        }

        /// <summary>
        /// Ordinal comparison of all three fields. A null other gives false, and two identities
        /// with the same null fields compare equal.
        /// </summary>
        public bool SameAs(DeviceIdentity other) { return other != null && serial == other.serial && fingerprint == other.fingerprint && model == other.model; }
    }
    internal static class DonationControls
    {
        /// <summary>
        /// Link targets handed to the shell by Link.
        /// </summary>
        private const string CloudTipsUrl = "https://pay.cloudtips.ru/p/00000000";
        private const string GoDonateUrl = "https://godonate.ru/@example-author";

        /// <summary>
        /// Returns a one-column table with the caption and links row above a row of two copy
        /// buttons. The caller owns the returned panel.
        /// </summary>
        public static Control Create(Form owner)
        {
            FlowLayoutPanel cards = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            ToolTip tips = new ToolTip();
            // The ToolTip is not a Control, so it is disposed together with the card panel it
            // serves.
            cards.Disposed += delegate { tips.Dispose(); };
            cards.Controls.Add(Card(owner, tips, "Казахстан", "0000 0000 0000 0001", DrawFlag(true)));
            cards.Controls.Add(Card(owner, tips, "Россия", "0000 0000 0000 0002", DrawFlag(false)));
            FlowLayoutPanel links = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            links.Controls.Add(new Label { Text = "Отблагодарить автора", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(7, 0, 12, 3) });
            links.Controls.Add(Link(owner, "CloudTips", CloudTipsUrl));
            links.Controls.Add(Link(owner, "GoDonate", GoDonateUrl));
            TableLayoutPanel panel = new TableLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); panel.RowStyles.Add(new RowStyle(SizeType.AutoSize)); panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            panel.Controls.Add(links, 0, 0); panel.Controls.Add(cards, 0, 1);
            return panel;
        }

        /// <summary>
        /// Opens the address through the shell. If that throws, a message box shows the address so
        /// it can be copied by hand.
        /// </summary>
        private static LinkLabel Link(Form owner, string name, string url)
        {
            LinkLabel label = new LinkLabel { Text = name, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(7, 0, 10, 0), LinkColor = Color.FromArgb(28, 70, 120), ActiveLinkColor = Color.FromArgb(28, 70, 120), AccessibleDescription = "Открыть " + name + " в браузере" };
            label.LinkClicked += delegate {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch { MessageBox.Show(owner, "Не удалось открыть " + name + ". Адрес: " + url, "Отблагодарить автора", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
            return label;
        }

        /// <summary>
        /// The button shows the number beside the flag. A click copies the number with its spaces
        /// removed; if the clipboard call throws, the number is shown in a message box instead.
        /// </summary>
        private static Button Card(Form owner, ToolTip tips, string country, string number, Bitmap flag)
        {
            Button button = new Button { Text = number, Image = flag, TextImageRelation = TextImageRelation.ImageBeforeText, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(4, 2, 4, 2), Margin = new Padding(4, 0, 0, 0), Anchor = AnchorStyles.Left, UseVisualStyleBackColor = true, AccessibleName = country + ". Скопировать номер карты " + number };
            string tip = country + " · скопировать номер карты";
            tips.SetToolTip(button, tip);
            // The button takes ownership of the flag bitmap and disposes it with itself.
            button.Disposed += delegate { flag.Dispose(); };
            button.Click += delegate {
                // The confirmation appears just below the button (y = button.Height) for 1700 ms.
                try { Clipboard.SetText(number.Replace(" ", "")); tips.Show("Номер скопирован", button, 0, button.Height, 1700); }
                catch (Exception) { MessageBox.Show(owner, "Не удалось скопировать номер. Номер карты: " + number, country, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
            return button;
        }

        /// <summary>
        /// Returns a new 25×15 bitmap that the caller must dispose. true draws a blue-green field
        /// with a gold circle, a gold polygon and a gold zigzag near the left edge; false draws
        /// white, blue and red horizontal bands, 5 pixels each.
        /// </summary>
        private static Bitmap DrawFlag(bool kazakhstan)
        {
            Bitmap image = new Bitmap(25, 15);
            using (Graphics g = Graphics.FromImage(image))
            {
                if (kazakhstan)
                {
                    g.Clear(Color.FromArgb(0, 171, 194)); g.SmoothingMode = SmoothingMode.AntiAlias;
                    Color gold = Color.FromArgb(255, 218, 68);
                    using (SolidBrush brush = new SolidBrush(gold)) using (Pen pen = new Pen(gold, 1))
                    { g.FillEllipse(brush, 10, 3, 7, 7); g.DrawPolygon(pen, new[] { new Point(7,10), new Point(12,11), new Point(14,12), new Point(16,11), new Point(21,10), new Point(18,13), new Point(14,14), new Point(10,13) }); g.DrawLines(pen, new[] { new Point(3,1), new Point(2,3), new Point(4,5), new Point(2,7), new Point(4,9), new Point(2,11), new Point(3,14) }); }
                    // Returning inside the using block still disposes the Graphics.
                    return image;
                }
                g.Clear(Color.White);
                using (SolidBrush blue = new SolidBrush(Color.FromArgb(0, 57, 166))) using (SolidBrush red = new SolidBrush(Color.FromArgb(213, 43, 30)))
                { g.FillRectangle(blue, 0, 5, 25, 5); g.FillRectangle(red, 0, 10, 25, 5); }
                // Draws a gray line across the top pixel row, over the white band.
                using (Pen pen = new Pen(Color.FromArgb(160, 160, 160))) g.DrawLine(pen, 0, 0, 24, 0);
            }
            return image;
        }
    }
}
