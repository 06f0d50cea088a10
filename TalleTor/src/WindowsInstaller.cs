/*
 * Runs a self-test of the installer's main window and keeps the session's journal file. Run opens
 * a MainForm and waits until it is shown. It then posts RunChecks to the UI thread, which works
 * through the form's private fields and methods by reflection. RunChecks measures the layout at
 * minimum size on every tab, drives the root console through a blocking fixture connection, and
 * checks that update prompts wait until the form is not busy. Failures are stored and rethrown
 * once the message loop ends. SessionLog writes timestamped UTF-8 lines to one file under local
 * application data, can mirror them to a backup directory, and guards all its state with a single
 * lock.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalleTor {
internal static class RootConsoleWinFormsChecks {
	/// <summary>
	/// Reflection flags for reaching MainForm's private instance fields and methods and Button's
	/// protected OnClick.
	/// </summary>
	const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

	static void Check(bool value, string label) {
		if (!value) throw new Exception("Root console UI check failed: " + label);
	}

	/// <summary>
	/// SessionLog keeps its write handle open and shares only read access, so this reader must
	/// allow ReadWrite sharing or the open fails.
	/// </summary>
	static string Journal() {
		using (var stream = new System.IO.FileStream(SessionLog.FilePath,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.ReadWrite))
		using (var reader = new System.IO.StreamReader(stream)) return reader.ReadToEnd();
	}

	/// <summary>
	/// Exceptions cannot leave the message loop cleanly, so a failure is captured inside the posted
	/// delegate, the form is closed, and the failure is rethrown wrapped after Application.Run
	/// returns.
	/// </summary>
	public static void Run(Bundle resources) {
		using (var form = new MainForm(false)) {
			Exception failure = null;
			form.Shown += delegate {
				// BeginInvoke queues the checks behind the Shown event, so they start only after
				// the window exists and its handlers have run.
				form.BeginInvoke((Action)delegate {
					try {
						try { RunChecks(form, resources); }
						catch(Exception exception) { failure = exception; }
					} finally {
						// The finally block clears bundle and busy and closes the form whether the
						// checks pass or throw, so Application.Run always returns.
						typeof(MainForm).GetField("bundle",Private).SetValue(form,null);
						typeof(MainForm).GetField("busy",Private).SetValue(form,false);
						form.Close();
					}
				});
			};
			Application.Run(form);
			if(failure != null) throw new Exception("WinForms checks failed",failure);
		}
	}

	static void RunChecks(MainForm form, Bundle resources) {
		typeof(MainForm).GetField("bundle", Private).SetValue(form, resources);
		typeof(MainForm).GetField("loaded", Private).SetValue(form, true);
		Check(typeof(MainForm).GetField("updateCheck",Private).GetValue(form) == null,"self-test does not start network update checks");
		var tabs = (TabControl) typeof(MainForm).GetField("tabs", Private).GetValue(form);
		// Later steps depend on fixed tab indices: index 3 is the console and index 5 holds the
		// experimental patch actions.
		Check(tabs.TabPages[2].Text.Contains("Компоненты") && tabs.TabPages[3].Text == "Root-консоль","console immediately after components/help");
		var command = (TextBox) Enumerable.Single(form.Controls.Find("root-command",true));
		var output = (TextBox) Enumerable.Single(form.Controls.Find("root-output",true));
		var execute = (Button) Enumerable.Single(form.Controls.Find("root-execute",true));
		var clear = (Button) Enumerable.Single(form.Controls.Find("root-clear",true));
		var install = (Button) typeof(MainForm).GetField("install",Private).GetValue(form);
		// Yields four buttons, in the order recovery-apply, recovery-restore, bootmonitor-apply,
		// bootmonitor-restore; Single throws if any name is missing or duplicated.
		var actions = new[]{"recovery","bootmonitor"}.SelectMany(kind => new[]{"apply","restore"}.Select(action => (Button) Enumerable.Single(form.Controls.Find("experimental-" + kind + "-" + action,true)))).ToArray();
		Check(actions.Length == 4,"apply and restore controls for both experimental patches");
		var experimentalHint = Enumerable.Single(install.Parent.Controls.OfType<Label>(), label => label.Text == "Рекомендуется выключить bluetooth на ГУ");
		// The window stays off the taskbar and fully transparent but is still laid out, and it is
		// shrunk to its minimum size so every fit check tests the worst case.
		form.ShowInTaskbar = false;
		form.Opacity = 0;
		form.Size = form.MinimumSize;
		Application.DoEvents();
		// For each selected tab, layout is forced and pending messages are pumped before
		// measuring, so each tab header's rectangle must lie inside the tab control's client area.
		for (int selected = 0; selected < tabs.TabPages.Count; selected++) {
			tabs.SelectedIndex = selected;
			form.PerformLayout();
			Application.DoEvents();
			for (int header = 0; header < tabs.TabPages.Count; header++) {
				var bounds = tabs.GetTabRect(header);
				Check(bounds.Left >= 0 && bounds.Right <= tabs.ClientSize.Width && bounds.Top >= 0 && bounds.Bottom <= tabs.ClientSize.Height,"tab headers fit minimum window: selected=" + selected + " header=" + header + " bounds=" + bounds + " available=" + tabs.ClientSize);
			}
			Check(experimentalHint.Visible && experimentalHint.Right <= install.Left,"Bluetooth hint next to installation button");
			foreach (var control in new Control[]{experimentalHint,install}) {
				// Mapping the control's origin to the screen and back into form coordinates
				// includes the offsets of all nested containers.
				var point = form.PointToClient(control.PointToScreen(Point.Empty));
				Check(point.X >= 0 && point.Y >= 0 && point.X + control.Width <= form.ClientSize.Width && point.Y + control.Height <= form.ClientSize.Height,"installation footer fits minimum window");
			}
			if (selected == 3) {
				foreach (var control in new Control[]{command,execute,clear,output}) {
					var point = form.PointToClient(control.PointToScreen(Point.Empty));
					Check(point.X >= 0 && point.Y >= 0 && point.X + control.Width <= form.ClientSize.Width && point.Y + control.Height <= form.ClientSize.Height,"console controls fit minimum window");
				}
				// If the output box is too short, a screenshot is saved next to the executable
				// before the Check below throws, leaving an image of the failing layout.
				if (output.Height < 60) {
				var capture = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Application.ExecutablePath), "minimum-console.png");
				using (var bitmap = new Bitmap(form.Width,form.Height)) {
					form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,form.Size));
					bitmap.Save(capture);
				}
			}
			// Requires at least 60 px of output height and 200 px of command width; the message
			// also lists the row heights of the parent TableLayoutPanel.
			Check(output.Height >= 60 && command.Width >= 200,"usable console at minimum window: output=" + output.Height + " input=" + command.Width + " form=" + form.ClientSize + " tabs=" + tabs.Height + " panel=" + output.Parent.Height + " rows=" + string.Join(",",((TableLayoutPanel) output.Parent).GetRowHeights()));
			}
			if (selected == 5) {
				foreach (var action in actions) {
					var point = form.PointToClient(action.PointToScreen(Point.Empty));
					Check(action.Visible && point.X >= 0 && point.Y >= 0 && point.X + action.Width <= form.ClientSize.Width && point.Y + action.Height <= form.ClientSize.Height,"experimental patch actions fit minimum window");
					var actionScreen = action.RectangleToScreen(action.ClientRectangle);
					// Walks every ancestor up to the form and requires the button's screen
					// rectangle to lie inside each ancestor's client area, which detects clipping
					// by a scrolled or undersized container.
					for (Control parent = action.Parent; parent != null; parent = parent.Parent) Check(parent.RectangleToScreen(parent.ClientRectangle).Contains(actionScreen),"experimental actions clipped by parent viewport");
				}
				// On the experimental tab a screenshot is saved to the base directory every time,
				// even when all checks pass.
				using (var capture = new Bitmap(form.Width,form.Height)) {
					form.DrawToBitmap(capture,new Rectangle(Point.Empty,capture.Size));
					capture.Save(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"windows-experimental.png"));
				}
			}
		}
		tabs.SelectedIndex = 3;
		// The fixture replaces the real console connection through the factory, so no device is
		// contacted.
		var fixture = new RootConsoleChecks.Connection();
		form.ConsoleConnectionFactory = () => fixture;
		using (var release = new ManualResetEvent(false)) {
			// Execution blocks on the event for up to 5 s, so the operation is still running when
			// the disabled-state check runs right after RunRootConsole.
			fixture.OnExecute = delegate {
				release.WaitOne(5000);
				return fixture.Result;
			};
			// Toggling SetBusy shows that the console follows the shared busy state: enabled when
			// idle, and both it and the experimental buttons disabled when busy.
			typeof(MainForm).GetMethod("SetBusy",Private).Invoke(form,new object[]{false,"fixture"});
			Check(execute.Enabled,"console enabled with prepared resources");
			typeof(MainForm).GetMethod("SetBusy",Private).Invoke(form,new object[]{true,"fixture"});
			Check(!execute.Enabled && !command.Enabled,"console isolated from installation/status/recovery busy state");
			Check(Enumerable.All(actions, button => !button.Enabled),"experimental operations isolated from another operation");
			typeof(MainForm).GetMethod("SetBusy",Private).Invoke(form,new object[]{false,"fixture"});
			// This sentinel text is searched for in the session log later to prove the command is
			// not logged.
			command.Text = "echo ROOT_CONSOLE_PRIVATE_SENTINEL";
			var running = form.RunRootConsole();
			Check(!execute.Enabled && !command.Enabled,"execution keeps conflicting UI disabled");
			release.Set();
			var queueDeadline = DateTime.UtcNow.AddSeconds(10);
			// Polling with DoEvents lets continuations posted to the UI thread run; the loop gives
			// up after 10 s.
			while (!running.IsCompleted && DateTime.UtcNow < queueDeadline) {
				Application.DoEvents();
				Thread.Sleep(5);
			}
			Check(running.IsCompleted,"console operation exceeded bounded wait");
			// GetResult rethrows any exception from the console operation.
			running.GetAwaiter().GetResult();
			Check(fixture.Command == command.Text && output.Text.Contains("console-private-output") && output.Text.Contains("console-private-stderr") && output.Text.Contains("exit: 7"),"private command output and remote exit displayed");
			Check(!Journal().Contains("ROOT_CONSOLE_PRIVATE_SENTINEL") && !Journal().Contains("console-private-output"),"console command/output excluded from shared installation log");
			// Calling the protected OnClick raises Click the same way a real press would.
			typeof(Button).GetMethod("OnClick",Private).Invoke(clear,new object[]{EventArgs.Empty});
			Check(output.Text.Length == 0,"clear output");
		}
		var updatePrompts = 0;
		var updateOpens = 0;
		// The prompt callback counts calls and always accepts; the opener checks the exact URL
		// built for platform windows-x86 and version 0.2.99 and counts calls.
		form.ConfigureUpdateCheck(() => InstallerUpdateChecks.Newer("windows-x86"),
			update => { updatePrompts++; return Task.FromResult(true); },
			url => { Check(url == InstallerUpdates.DownloadUrl("windows-x86","0.2.99"),"update exact URL"); updateOpens++; });
		// Busy is set before the startup check, so the check must finish while busy without
		// prompting.
		typeof(MainForm).GetMethod("SetBusy",Private).Invoke(form,new object[]{true,"fixture"});
		var startup = form.StartUpdateCheckAsync();
		var startupDeadline = DateTime.UtcNow.AddSeconds(5);
		while (!startup.IsCompleted && DateTime.UtcNow < startupDeadline) {
			Application.DoEvents();
			System.Threading.Thread.Sleep(5);
		}
		Check(startup.IsCompleted,"startup check finishes independently from busy state");
		startup.GetAwaiter().GetResult();
		Check(updatePrompts == 0 && updateOpens == 0 && !command.Enabled,"update deferred through active console/install/recovery state");
		typeof(MainForm).GetMethod("SetBusy",Private).Invoke(form,new object[]{false,"fixture"});
		// Clearing busy and setting it again before pumping checks that a queued update reads the
		// busy state when it runs, not when it was queued.
		typeof(MainForm).GetMethod("SetBusy",Private).Invoke(form,new object[]{true,"fixture"});
		Application.DoEvents();
		Check(updatePrompts == 0,"queued update rechecks busy state");
		typeof(MainForm).GetMethod("SetBusy",Private).Invoke(form,new object[]{false,"fixture"});
		// After two pumps while idle, exactly one prompt and one open must have happened, with the
		// console still enabled.
		Application.DoEvents();
		Application.DoEvents();
		Check(updatePrompts == 1 && updateOpens == 1 && command.Enabled,"single update offered after idle without changing UI availability");
		typeof(MainForm).GetField("bundle",Private).SetValue(form,null);
	}
}

/// <summary>
/// Process-wide journal; every member that touches the streams takes Gate.
/// </summary>
internal static class SessionLog {
	static readonly object Gate = new object();
	static System.IO.FileStream primary;
	static System.IO.StreamWriter writer;
	static System.IO.FileStream mirror;
	static System.IO.StreamWriter mirrorWriter;
	public static string DirectoryPath { get; private set; }
	public static string FilePath { get; private set; }

	public static void Initialize() {
		lock (Gate) {
			if (writer != null) return;
			// The directory name is the local time in yyyyMMdd-HHmmss form plus the first 8 hex
			// digits of a new GUID, so sessions started in the same second get separate
			// directories.
			DirectoryPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TalleTor","logs",DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0,8));
			System.IO.Directory.CreateDirectory(DirectoryPath);
			FilePath = System.IO.Path.Combine(DirectoryPath,"session.log");
			// CreateNew throws if the file already exists, and WriteThrough together with
			// Flush(true) in Write pushes each line to disk.
			primary = new System.IO.FileStream(FilePath,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.Read,4096,System.IO.FileOptions.WriteThrough);
			writer = new System.IO.StreamWriter(primary,new UTF8Encoding(false)) { AutoFlush = true };
			// Monitor locks are reentrant, and writer is already set here, so Write does not call
			// Initialize again.
			Write("TalleTor 0.6.0; запуск сессии; журнал: " + FilePath);
		}
	}

	public static string Write(string message) {
		lock (Gate) {
			// If the log has not been opened yet, or was closed, the first Write starts a new
			// session directory.
			if (writer == null) Initialize();
			// Each line gets a millisecond timestamp with UTC offset, and the message has
			// surrounding whitespace trimmed; a null message throws.
			var line = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + "  " + message.Trim();
			writer.WriteLine(line);
			writer.Flush();
			primary.Flush(true);
			if (mirrorWriter != null) {
				mirrorWriter.WriteLine(line);
				mirrorWriter.Flush();
				mirror.Flush(true);
			}
			return line;
		}
	}

	/// <summary>
	/// Swallows every exception, so diagnostic logging never breaks the caller.
	/// </summary>
	internal static void WriteDiagnostic(string message) {
		try { Write(message); }
		catch { }
	}

	/// <summary>
	/// Initialize must have run first, otherwise writer is null and this throws. Any previous
	/// mirror is closed, the journal so far is copied to journal.log, and later lines are appended
	/// to that copy, so the backup holds the full session.
	/// </summary>
	public static void AttachBackup(string directory) {
		lock (Gate) {
			if (mirrorWriter != null) {
				mirrorWriter.Dispose();
				mirrorWriter = null;
				mirror = null;
			}
			writer.Flush();
			primary.Flush(true);
			var target = System.IO.Path.Combine(directory,"journal.log");
			CopyJournal(target);
			mirror = new System.IO.FileStream(target,System.IO.FileMode.Append,System.IO.FileAccess.Write,System.IO.FileShare.Read,4096,System.IO.FileOptions.WriteThrough);
			mirrorWriter = new System.IO.StreamWriter(mirror,new UTF8Encoding(false)) { AutoFlush = true };
			Write("Копия журнала подключена: " + target);
		}
	}

	/// <summary>
	/// With a mirror attached, flushing it is enough because it already holds every line; without
	/// one, a snapshot is copied to the given directory.
	/// </summary>
	public static void CopyTo(string directory) {
		lock (Gate) {
			writer.Flush();
			primary.Flush(true);
			if (mirrorWriter != null) {
				mirrorWriter.Flush();
				mirror.Flush(true);
			} else CopyJournal(System.IO.Path.Combine(directory,"journal.log"));
		}
	}

	/// <summary>
	/// FileMode.Create overwrites an existing target.
	/// </summary>
	static void CopyJournal(string target) {
		// The source is opened sharing write access, because this process keeps its own write
		// handle on it.
		using (var source = new System.IO.FileStream(FilePath,System.IO.FileMode.Open,System.IO.FileAccess.Read,System.IO.FileShare.ReadWrite))
		using (var copy = new System.IO.FileStream(target,System.IO.FileMode.Create,System.IO.FileAccess.Write)) source.CopyTo(copy);
	}

	/// <summary>
	/// Calling Close again does nothing, and the streams are disposed even if the final Write
	/// fails; disposing each writer also closes its stream.
	/// </summary>
	public static void Close() {
		lock (Gate) {
			if (writer == null) return;
			try { Write("Сессия завершена."); }
			finally {
				if (mirrorWriter != null) mirrorWriter.Dispose();
				writer.Dispose();
				mirrorWriter = null;
				writer = null;
				mirror = null;
				primary = null;
			}
		}
	}
}
}
