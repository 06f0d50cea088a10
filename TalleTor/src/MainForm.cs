/*
 * Builds the installer window and runs each device action as a job on a worker thread, mostly
 * through Run. The form owns the bundle, which loads only after the window is shown, plus the
 * current AdbTransport and the last audit snapshot. Handlers copy these fields into locals before
 * starting a job, so a reconnect cannot swap them under a running job. SetBusy is the one place
 * that enables and disables controls, and every job ends with SetBusy(false). Log, Status and
 * AuditProgress may be called from worker threads and reach the controls through Ui.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalleTor
{
    /// <summary>
    /// The main window: six tabs above a footer with progress, status, donation cards and the
    /// install button. Device work runs off the UI thread; SetBusy keeps every other device action
    /// disabled meanwhile and offers a deferred update once the window is idle again.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// When false, OnShown never loads the bundle, so loaded stays false and all device actions
        /// stay disabled.
        /// </summary>
        private readonly bool loadResources;
        private Bundle bundle;
        /// <summary>
        /// Null until a connect succeeds; a new connect detaches it before its job starts.
        /// </summary>
        private AdbTransport adb;
        /// <summary>
        /// Cleared on every connect; Install uses it to skip uploads of components found current.
        /// </summary>
        private ComponentAuditSnapshot snapshot;
        private StartupUpdateCheck updateCheck;
        /// <summary>
        /// The update check reads it through its gate, so no prompt appears while a job runs.
        /// </summary>
        private bool busy;
        private bool loaded;
        private bool shown;
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly ToolTip tips = new ToolTip { AutoPopDelay = 30000 };
        // The examples elsewhere in the project use this address, so the field never starts empty.
        private readonly TextBox ip = new TextBox { Text = "192.168.1.10", Width = 130, Anchor = AnchorStyles.Left };
        /// <summary>
        /// Filled by the scan, one address per item; picking one copies it into the IP box.
        /// </summary>
        private readonly ListBox found = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        private readonly Label device = Note("ГУ не подключена.");
        private readonly TextBox journal = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly ComboBox zone = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, Anchor = AnchorStyles.Left };
        /// <summary>
        /// Holds every install option, the two run flags included, with the id in each box's Tag.
        /// </summary>
        private readonly Dictionary<string, CheckBox> boxes = new Dictionary<string, CheckBox>();
        /// <summary>
        /// Labels only for real components, so audit results never overwrite the run flags' help
        /// text.
        /// </summary>
        private readonly Dictionary<string, Label> states = new Dictionary<string, Label>();
        private readonly TextBox command = new TextBox { Name = "root-command", Dock = DockStyle.Fill };
        private readonly TextBox output = new TextBox { Name = "root-output", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9F) };
        private readonly Label backupState = Note("В этой сессии установка ещё не запускалась.");
        private readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Fill, Height = 16 };
        private readonly Label status = new Label { Dock = DockStyle.Fill, Height = 20, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly List<Button> patches = new List<Button>();
        private readonly Button scan, connect, check, execute, recover, install;

        /// <summary>
        /// The default factory reads the bundle field each time it is called, so it sees the bundle
        /// that loads after construction.
        /// </summary>
        public Func<IRootConsoleConnection> ConsoleConnectionFactory { get; set; }

        public MainForm(bool loadResources) : this(loadResources, false) { }

        public MainForm(bool loadResources, bool checkUpdates)
        {
            this.loadResources = loadResources;
            Text = "TalleTor 0.6.0 — установщик для ГУ";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(900, 640);
            // The footer row (donation cards, hint, install) is the widest part: 775 px of client
            // width with Mono's fonts here, less with the Windows default font.
            MinimumSize = new Size(800, 520);
            ConsoleConnectionFactory = () => new AdbRootConsoleConnection(bundle);
            scan = NewButton("Найти ГУ в сети", ScanClick);
            connect = NewButton("Подключить", ConnectClick);
            check = NewButton("Проверить состояние", async delegate { await RunCheck(); });
            // The returned task is discarded; RunRootConsole turns its own errors into output
            // text.
            execute = NewButton("Выполнить", delegate { var ignored = RunRootConsole(); });
            execute.Name = "root-execute";
            recover = NewButton("Выбрать копию и завершить установку лаунчера…", RecoverClick);
            install = NewButton("Установить выбранное", InstallClick);
            install.Anchor = AnchorStyles.Right;

            // Four columns with the scan button's column stretching, and three rows with the found
            // list taking the remaining height.
            TableLayoutPanel connection = Grid(4, 3, 3);
            connection.Controls.Add(new Label { Text = "IP-адрес ГУ:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            connection.Controls.Add(ip, 1, 0);
            connection.Controls.Add(connect, 2, 0);
            connection.Controls.Add(scan, 3, 0);
            connection.Controls.Add(device, 0, 1);
            connection.SetColumnSpan(device, 4);
            connection.Controls.Add(found, 0, 2);
            connection.SetColumnSpan(found, 4);
            // A picked address only fills the box; ConnectClick still validates it.
            found.SelectedIndexChanged += delegate { if (found.SelectedItem != null) ip.Text = (string)found.SelectedItem; };
            Page("Подключение", connection);
            Page("Журнал", journal);

            // One checkbox per run flag and component, the audited state beside each component.
            TableLayoutPanel list = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 2 };
            foreach (string id in ComponentNames.InstallOptionIds)
            {
                CheckBox box = new CheckBox { Text = ComponentNames.Get(id), Tag = id, AutoSize = true };
                Label state = new Label { AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = SystemColors.GrayText };
                // The two run flags get a tooltip instead of an audit state and are left out of
                // states.
                if (id == ComponentNames.CleanTmpId || id == ComponentNames.SkipBackupId)
                {
                    string help = id == ComponentNames.CleanTmpId ? ComponentNames.CleanTmpHelp : ComponentNames.SkipBackupHelp;
                    tips.SetToolTip(box, help);
                    state.Text = "Справка — наведите указатель";
                    tips.SetToolTip(state, help);
                }
                else
                {
                    state.Text = "Не проверено";
                    states[id] = state;
                }
                boxes[id] = box;
                list.Controls.Add(box);
                list.Controls.Add(state);
            }
            // The time zone column stretches, and the component list fills the last row.
            TableLayoutPanel components = Grid(3, 2, 2);
            components.Controls.Add(check, 0, 0);
            components.Controls.Add(new Label { Text = "Часовой пояс:", AutoSize = true, Anchor = AnchorStyles.Right }, 1, 0);
            components.Controls.Add(zone, 2, 0);
            components.Controls.Add(list, 0, 1);
            components.SetColumnSpan(list, 3);
            Page("Компоненты", components);

            Button clear = NewButton("Очистить", delegate { output.Clear(); });
            clear.Name = "root-clear";
            command.KeyDown += delegate (object sender, KeyEventArgs e)
            {
                // Only Enter is handled; other keys type as usual.
                if (e.KeyCode != Keys.Enter) return;
                // Stops Enter from reaching the single-line text box.
                e.SuppressKeyPress = true;
                // Enter obeys the same busy and loaded gate as the Execute button.
                if (execute.Enabled) { var ignored = RunRootConsole(); }
            };
            // The command column stretches, and the output box fills the last row.
            TableLayoutPanel console = Grid(3, 3, 0);
            Label consoleHelp = Note(RootConsole.Help);
            console.Controls.Add(consoleHelp, 0, 0);
            console.SetColumnSpan(consoleHelp, 3);
            console.Controls.Add(command, 0, 1);
            console.Controls.Add(execute, 1, 1);
            console.Controls.Add(clear, 2, 1);
            console.Controls.Add(output, 0, 2);
            console.SetColumnSpan(output, 3);
            Page("Root-консоль", console);

            TableLayoutPanel recovery = Grid(1, 5, 0);
            recovery.Controls.Add(Note("Резервная копия последней установки:"), 0, 0);
            recovery.Controls.Add(backupState, 0, 1);
            recovery.Controls.Add(Note("Если установка лаунчера прервалась, выберите её исходную резервную копию (папку с restore.json): установщик проверит копию и ГУ и завершит установку. Автономный откат — Restore.ps1 в той же папке."), 0, 2);
            recovery.Controls.Add(recover, 0, 3);
            Page("Восстановление", recovery);

            TableLayoutPanel experimental = Grid(2, 4, 1);
            Label warning = Note("Экспериментальные патчи изменяют загрузочные разделы ГУ. Перед изменением создаётся резервная копия на компьютере. Доступно после подключения CQ1301 или CQ1301-AA с прошивкой 29 или 66.");
            experimental.Controls.Add(warning, 0, 0);
            experimental.SetColumnSpan(warning, 2);
            // Each iteration has its own kind variable, so every handler keeps its own kind and
            // title.
            foreach (string kind in new[] { "recovery", "bootmonitor" })
            {
                string title = kind == "recovery" ? "recovery" : "Bootmonitor";
                Button apply = NewButton("Применить патч " + title + "…", delegate { ApplyPatch(kind, title); });
                Button restore = NewButton("Вернуть копию " + title + "…", delegate { RestorePatch(kind, title); });
                apply.Name = "experimental-" + kind + "-apply";
                restore.Name = "experimental-" + kind + "-restore";
                patches.Add(apply);
                patches.Add(restore);
                experimental.Controls.Add(apply);
                experimental.Controls.Add(restore);
            }
            Page("Эксперименты", experimental);

            // Footer under the tabs: progress, status, then donation cards, the hint and install.
            TableLayoutPanel footer = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 3, RowCount = 3, Padding = new Padding(4) };
            // Column 0 stretches, so the hint and the install button stay at the right edge.
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.Controls.Add(progress, 0, 0);
            footer.SetColumnSpan(progress, 3);
            footer.Controls.Add(status, 0, 1);
            footer.SetColumnSpan(status, 3);
            footer.Controls.Add(DonationControls.Create(this), 0, 2);
            footer.Controls.Add(new Label { Text = "Рекомендуется выключить bluetooth на ГУ", AutoSize = true, Anchor = AnchorStyles.Right }, 1, 2);
            footer.Controls.Add(install, 2, 2);
            // The footer is added last and so docks first, taking the bottom before the tabs fill
            // what remains.
            Controls.Add(tabs);
            Controls.Add(footer);
            // The ToolTip is not in Controls, so it is disposed together with the form here.
            Disposed += delegate { tips.Dispose(); };

            // StartupUpdateCheck logs a browser that fails to open.
            if (checkUpdates)
                ConfigureUpdateCheck(() => InstallerUpdates.Fetch("windows-x86", "0.6.0"),
                    update => Task.FromResult(Ask(update.Question, "Обновление TalleTor", MessageBoxIcon.Question)),
                    url => Process.Start(url));
            // loaded is still false here, so only the scan button is enabled.
            SetBusy(false, loadResources ? "Подготовка ресурсов…" : "");
        }

        /// <summary>
        /// True once the payload is loaded and the window has been shown.
        /// </summary>
        public bool ReadyForPreview { get { return loaded && shown; } }

        public void SavePreview(string path)
        {
            // Mono's DrawToBitmap paints only the form's own background, so there the shown
            // window is copied from the screen instead.
            bool mono = Type.GetType("Mono.Runtime") != null;
            // On Windows the whole window, frame included, is drawn at the form's size; on Mono
            // the client area is copied from its screen position, without the frame.
            Rectangle area = mono ? RectangleToScreen(ClientRectangle) : new Rectangle(Point.Empty, Size);
            using (Bitmap image = new Bitmap(area.Width, area.Height))
            {
                if (!mono) DrawToBitmap(image, area);
                else using (Graphics graphics = Graphics.FromImage(image)) graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
                // The image is always saved as PNG, whatever the extension of the path.
                image.Save(path, ImageFormat.Png);
            }
        }

        public void ConfigureUpdateCheck(Func<InstallerUpdate> fetch, Func<InstallerUpdate, Task<bool>> prompt, Action<string> open)
        {
            // The previous check is disposed, so only one update check runs at a time.
            if (updateCheck != null) updateCheck.Dispose();
            // The gate !busy lets the check hold back its prompt while a job runs.
            updateCheck = new StartupUpdateCheck(fetch, () => !busy, prompt, open, Log);
        }

        public Task StartUpdateCheckAsync() { return updateCheck == null ? Task.CompletedTask : updateCheck.StartAsync(); }

        /// <summary>
        /// Runs one console command off the UI thread. Command, output and errors stay in
        /// root-output only, never in the session log.
        /// </summary>
        public async Task RunRootConsole()
        {
            // Inputs are read on the UI thread before the await; the factory is copied too, so a
            // later replacement does not affect this command.
            string text = command.Text, target = ip.Text.Trim();
            Func<IRootConsoleConnection> factory = ConsoleConnectionFactory;
            SetBusy(true, "Root-консоль: команда выполняется…");
            string reply;
            // A failure becomes an "[Ошибка]" text in the output box instead of a message box.
            try { reply = (await Task.Run(() => RootConsole.Execute(factory, target, text))).Display(); }
            catch (Exception e) { reply = "[Ошибка] " + e.Message + "\r\n"; }
            output.Text = RootConsole.AppendHistory(output.Text, "# " + text + "\r\n" + reply);
            // The caret moves to the end so the newest result is scrolled into view.
            output.SelectionStart = output.TextLength;
            output.ScrollToCaret();
            SetBusy(false, "Root-консоль: готово");
        }

        /// <summary>
        /// async void, so an exception that escapes here goes to the UI thread's handler; the load
        /// below catches its own.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            shown = true;
            // The update check starts without waiting, even when no resources are loaded.
            if (updateCheck != null) { var ignored = StartUpdateCheckAsync(); }
            if (!loadResources) return;
            SetBusy(true, "Распаковка и проверка ресурсов…");
            try
            {
                // The bundle is unpacked and checked off the UI thread, and its progress reaches
                // the status line through Status.
                bundle = await Task.Run(() => new Bundle(Status));
                loaded = true;
                Log("Ресурсы установщика распакованы и проверены.");
                // loaded is set before this SetBusy, so connect, install and the console become
                // enabled.
                SetBusy(false, "Готово. Укажите IP-адрес ГУ и подключитесь.");
            }
            catch (Exception error)
            {
                Log("Ресурсы установщика не загружены: " + error.Message);
                SetBusy(false, "Ресурсы не загружены");
                // The message includes the path of the session log for details.
                MessageBox.Show(this, error.Message + "\r\nЖурнал: " + SessionLog.FilePath, "Ресурсы TalleTor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (updateCheck != null) updateCheck.Dispose();
            // Disposing the transport sends adb disconnect for the current unit.
            if (adb != null) adb.Dispose();
            adb = null;
            // A failure to delete the temporary resources is logged and does not stop the window
            // from closing.
            try { if (bundle != null) bundle.Dispose(); }
            catch (Exception error) { Log("Временные ресурсы не удалены: " + error.Message); }
            bundle = null;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Busy disables every device action and shows what runs. Idle enables each action whose
        /// precondition holds and offers a pending update from a posted call, which checks busy
        /// again because another job may have started in between.
        /// </summary>
        private void SetBusy(bool busy, string what)
        {
            this.busy = busy;
            status.Text = what;
            progress.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
            // Requires the bundle and a transport whose Serial is still set.
            bool connected = loaded && adb != null && adb.Serial != null;
            // && short-circuits, so adb.Identity is read only when a connection exists.
            bool patchable = connected && ExperimentalPatch.Supports(adb.Identity) && ExperimentalPatch.CanStage(bundle);
            scan.Enabled = !busy;
            // Connect, install and the console need only the bundle; check and recover also need a
            // connection, and scan needs only an idle window.
            connect.Enabled = install.Enabled = command.Enabled = execute.Enabled = !busy && loaded;
            check.Enabled = recover.Enabled = !busy && connected;
            foreach (Button patch in patches) patch.Enabled = !busy && patchable;
            // IsHandleCreated skips the posted call during construction, when the window has no
            // handle for BeginInvoke yet.
            if (!busy && updateCheck != null && IsHandleCreated)
                BeginInvoke((Action)async delegate { if (!this.busy && updateCheck != null) await updateCheck.OfferPendingAsync(); });
        }

        /// <summary>
        /// Runs a device job off the UI thread. A failure is logged and shown (the free-space text
        /// when the device reported a deficit) before the window becomes idle again.
        /// </summary>
        private async Task<bool> Run(string what, Action job)
        {
            // Returns false after a failure, which ConnectClick uses to skip the device summary;
            // the finally block makes the window idle again in every case.
            SetBusy(true, what + "…");
            string result = what + ": готово";
            try
            {
                await Task.Run(job);
                return true;
            }
            catch (Exception e)
            {
                result = what + ": ошибка";
                Log(result + ": " + e.Message);
                // InstallSpaceFailure.Description gives the free-space text, and when it returns
                // null the plain message is shown.
                MessageBox.Show(this, InstallSpaceFailure.Description(e) ?? e.Message, what, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally { SetBusy(false, result); }
        }

        private async void ScanClick(object sender, EventArgs e)
        {
            // Old results are cleared before the scan, so the final count covers this scan only.
            found.Items.Clear();
            SetBusy(true, "Поиск ГУ в сети…");
            // Each address found is added through Ui, so it reaches the list on the UI thread
            // whichever thread reports it.
            try { await NetworkScanner.Scan(Log, address => Ui(() => found.Items.Add(address))); }
            catch (Exception error) { Log("Поиск не выполнен: " + error.Message); }
            finally { SetBusy(false, "Поиск завершён: найдено " + found.Items.Count); }
        }

        private async void ConnectClick(object sender, EventArgs e)
        {
            string target;
            // Validated before the current session is dropped, so a mistyped address keeps the old
            // connection.
            try { target = AdbTransport.ValidateIp(ip.Text.Trim()); }
            catch (ArgumentException error) { Warn(error.Message); return; }
            // The old session and its audit display are cleared on the UI thread; the old
            // transport itself is disposed inside the job.
            AdbTransport previous = adb, next = new AdbTransport(bundle, Log);
            adb = null;
            snapshot = null;
            device.Text = "ГУ не подключена.";
            foreach (Label state in states.Values) state.Text = "Не проверено";
            zone.Items.Clear();
            bool connected = await Run("Подключение к ГУ", delegate
            {
                if (previous != null) previous.Dispose();
                try
                {
                    next.Connect(target);
                    next.EnsureRoot();
                }
                catch
                {
                    next.Dispose();
                    throw;
                }
                Log("Root-доступ ADB подтверждён.");
                // Assigned on the worker thread only after root is confirmed; Run's final SetBusy
                // reads it on the UI thread afterwards.
                adb = next;
            });
            if (connected)
            {
                device.Text = "Модель: " + adb.Identity.model + "   Серийный номер: " + adb.Identity.serial + "\r\nПрошивка: " + adb.Identity.fingerprint;
                // A successful connect starts the component audit at once.
                await RunCheck();
            }
        }

        private async Task RunCheck()
        {
            // Fields are copied so the job keeps using the same transport and bundle even if a
            // reconnect starts later.
            AdbTransport unit = adb;
            Bundle payload = bundle;
            ComponentAuditSnapshot result = null;
            await Run("Проверка компонентов", delegate { result = ComponentAudit.Check(unit, payload, Log, AuditProgress, SessionLog.WriteDiagnostic); });
            // result stays null after a failure that Run already reported, and the previous
            // display is then kept.
            if (result == null) return;
            snapshot = result;
            status.Text = result.Completed ? "Состояние компонентов проверено" : "Состояние компонентов не подтверждено: подробности в журнале";
            foreach (KeyValuePair<string, ComponentState> item in result.States)
                if (states.ContainsKey(item.Key)) states[item.Key].Text = item.Value.Explanation;
            zone.Items.Clear();
            zone.Items.AddRange(result.TimeZones);
            // The picker is refilled from the unit's own time zone list after every check.
            zone.SelectedItem = RegionalSettings.PickerDefault(result.TimeZones, result.CurrentTimeZone);
        }

        private async void InstallClick(object sender, EventArgs e)
        {
            InstallationOptions options;
            // A checked set that InstallationOptions refuses arrives as ArgumentException and is
            // shown as a warning.
            try { options = new InstallationOptions(boxes.Values.Where(box => box.Checked).Select(box => (string)box.Tag).ToArray()); }
            catch (ArgumentException error) { Warn(error.Message); return; }
            if (options.Components.Length == 0 && !options.CleanDataLocalTmp) { Warn("Отметьте пункты для установки на вкладке «Компоненты»."); return; }
            if (adb == null) { Warn("Сначала подключитесь к ГУ на вкладке «Подключение»."); return; }
            // my-apps and adb-autostart together are refused before any device work starts.
            if (options.Components.Contains("my-apps") && options.Components.Contains("adb-autostart")) { Warn(ComponentNames.MyAppsFlashConflict); return; }
            // Consent is asked on every installation.
            bool consent = Ask(ComponentNames.TelemetryQuestion, "Отчёт разработчику", MessageBoxIcon.Question);
            AdbTransport unit = adb;
            ComponentAuditSnapshot audit = snapshot;
            string picked = zone.SelectedItem as string;
            // Switches to the log tab, the second page, so progress is visible.
            tabs.SelectedIndex = 1;
            await Run("Установка", delegate { unit.Install(options, audit, picked, consent, Status); });
            // Install sets Backup before any step and Run catches the failure, so the backup state
            // is shown even after an error.
            if (unit.Backup != null) backupState.Text = unit.Backup.Describe();
            // The components are audited again, so the labels show what is on the unit now.
            await RunCheck();
        }

        private async void RecoverClick(object sender, EventArgs e)
        {
            // The dialog starts in the folder where BackupSelection writes its copies, when that
            // folder exists.
            string folder = ChooseFolder("Исходная резервная копия установки лаунчера", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TalleTorBackups"));
            // Cancelling the dialog starts nothing.
            if (folder == null) return;
            AdbTransport unit = adb;
            Bundle payload = bundle;
            await Run("Завершение установки лаунчера", delegate { PendingLauncher.Complete(unit, payload, folder, Log); });
        }

        private async void ApplyPatch(string kind, string title)
        {
            // Declining the warning returns before any consent question or device work.
            if (!Ask("Патч " + title + " перезаписывает загрузочные разделы ГУ. Сбой, обрыв связи или питания во время записи может сделать ГУ незагружаемой; тогда вернуть её можно только средствами восстановления прошивки. Перед записью будет создана резервная копия на компьютере. Продолжить?", "Экспериментальный патч " + title, MessageBoxIcon.Warning)) return;
            bool consent = Ask(ComponentNames.TelemetryQuestion, "Отчёт разработчику", MessageBoxIcon.Question);
            AdbTransport unit = adb;
            Bundle payload = bundle;
            await Run("Патч " + title, delegate { new ExperimentalPatch(unit, payload, Log, Status, kind).Apply(consent); });
        }

        private async void RestorePatch(string kind, string title)
        {
            string folder = ChooseFolder("Резервная копия патча " + title, ExperimentalPatch.BackupRoot(kind));
            if (folder == null) return;
            AdbTransport unit = adb;
            Bundle payload = bundle;
            await Run("Возврат копии " + title, delegate { new ExperimentalPatch(unit, payload, Log, Status, kind).Restore(folder); });
        }

        private void AuditProgress(int completed, int total, string title)
        {
            Ui(delegate
            {
                progress.Style = ProgressBarStyle.Blocks;
                // Maximum is at least 1 and the value is clamped, so a total of 0 or a count past
                // the total cannot throw; completed 5 of total 3 shows a full bar.
                progress.Maximum = Math.Max(1, total);
                progress.Value = Math.Min(completed, progress.Maximum);
                status.Text = title;
            });
        }

        /// <summary>
        /// Writes the session log and shows the written line on the log tab; any thread may call.
        /// </summary>
        private void Log(string message)
        {
            // The written line is converted to CRLF, because the multi-line TextBox breaks lines
            // only on \r\n.
            string line = SessionLog.Write(message).Replace("\r\n", "\n").Replace("\n", "\r\n");
            Ui(() => journal.AppendText(line + "\r\n"));
        }

        private void Status(string text) { Ui(() => status.Text = text); }

        private void Ui(Action action)
        {
            // On the UI thread the action runs at once unless the form is already disposed.
            if (!InvokeRequired) { if (!IsDisposed) action(); return; }
            // A job may still report after the window has closed.
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        private void Warn(string text) { MessageBox.Show(this, text, "TalleTor", MessageBoxButtons.OK, MessageBoxIcon.Warning); }

        private bool Ask(string text, string caption, MessageBoxIcon icon)
        {
            return MessageBox.Show(this, text, caption, MessageBoxButtons.YesNo, icon) == DialogResult.Yes;
        }

        private string ChooseFolder(string description, string start)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = description, ShowNewFolderButton = false })
            {
                // A start folder that does not exist is ignored, and the dialog opens at its
                // default.
                if (Directory.Exists(start)) dialog.SelectedPath = start;
                // Returns null on cancel, which every caller treats as "do nothing".
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        private void Page(string text, Control content)
        {
            TabPage page = new TabPage(text) { UseVisualStyleBackColor = true, Padding = new Padding(3) };
            page.Controls.Add(content);
            tabs.TabPages.Add(page);
        }

        private static Button NewButton(string text, EventHandler click)
        {
            Button button = new Button { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, UseVisualStyleBackColor = true };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// A table filling its tab: auto-sized rows and columns, except that the last row and the
        /// fill column take the rest.
        /// </summary>
        private static TableLayoutPanel Grid(int columns, int rows, int fill)
        {
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows };
            for (int column = 0; column < columns; column++)
                grid.ColumnStyles.Add(column == fill ? new ColumnStyle(SizeType.Percent, 100F) : new ColumnStyle(SizeType.AutoSize));
            for (int row = 0; row < rows; row++)
                grid.RowStyles.Add(row == rows - 1 ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.AutoSize));
            return grid;
        }

        /// <summary>
        /// Text wraps at 700 px wide, and the extra vertical margin separates stacked notes.
        /// </summary>
        private static Label Note(string text) { return new Label { Text = text, AutoSize = true, MaximumSize = new Size(700, 0), Margin = new Padding(3, 6, 3, 6) }; }
    }
}
