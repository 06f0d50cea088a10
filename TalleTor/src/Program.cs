/*
 * Starts the program in one of three modes. A normal start runs MainForm, logging UI-thread and
 * unhandled errors to SessionLog. --preview with a path waits until the form is ready, saves a
 * preview image and closes. --self-test runs offline checks and writes a PASS or FAIL report,
 * either to the given path or to a file in the temp directory. SessionLog is opened first and
 * closed in the finally block on every path, and the exit code is 0 on success and 1 on failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TalleTor {
	static class Program {
		/// <summary>
		/// Windows Forms needs a single-threaded apartment on the UI thread.
		/// </summary>
		[STAThread]
		static int Main(string[] args) {
			try {
				SessionLog.Initialize();
				// The self-test returns before any visual-style setup and never shows the form.
				if(args.Length > 0 && args[0] == "--self-test")
					return SelfTest(args.Length > 1 ? args[1] :
						Path.Combine(Path.GetTempPath(), "talletor-selftest.txt"));
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				// UI-thread exceptions are logged and shown, and the message loop keeps running.
				Application.ThreadException += delegate(object sender,
					System.Threading.ThreadExceptionEventArgs e) {
					SessionLog.Write("ОШИБКА ИНТЕРФЕЙСА: " + e.Exception);
					MessageBox.Show(e.Exception.Message + "\r\nЖурнал: " + SessionLog.FilePath,
						"Ошибка TalleTor", MessageBoxButtons.OK, MessageBoxIcon.Error);
				};
				// This handler only logs; the write is wrapped in a try block because logging
				// itself may fail while the process is going down.
				AppDomain.CurrentDomain.UnhandledException += delegate(object sender,
					UnhandledExceptionEventArgs e) {
					try { SessionLog.Write("НЕОБРАБОТАННАЯ ОШИБКА: " + e.ExceptionObject); } catch {}
				};
				// The second argument is false only when the first argument is --preview.
				using(MainForm form = new MainForm(true,
				!(args.Length > 0 && args[0] == "--preview"))) {
					if(args.Length > 1 && args[0] == "--preview") {
						// Polls every 1000 ms after the form is shown. The WinForms timer ticks on
						// the UI thread, so the form is touched safely, and Close lets
						// Application.Run return. --preview without a path runs the form normally.
						form.Shown += delegate(object sender, EventArgs e) {
							Timer timer = new Timer { Interval = 1000 };
							timer.Tick += delegate(object sender2, EventArgs e2) {
								if(!form.ReadyForPreview) return;
								timer.Stop();
								form.SavePreview(args[1]);
								form.Close();
							};
							timer.Start();
						};
				}
					Application.Run(form);
				}
				return 0;
			} catch(Exception e) {
				try { SessionLog.Write("РАННЯЯ ОШИБКА: " + e); } catch {}
				// SessionLog.FilePath may be null if initialization failed, so a fallback text is
				// shown instead.
				MessageBox.Show(e.Message + "\r\n\r\nЖурнал: " + (SessionLog.FilePath ??
					"не удалось создать"), "Ошибка запуска TalleTor",
					MessageBoxButtons.OK, MessageBoxIcon.Error);
				return 1;
			} finally { try { SessionLog.Close(); } catch {} }
		}
		/// <summary>
		/// Each check goes through Require, so the first failed condition throws. The catch then
		/// writes FAIL with the exception text and returns 1. bundle is declared outside try so the
		/// finally block can dispose it.
		/// </summary>
		static int SelfTest(string output) {
			Bundle bundle = null;
			try {
				Require(AdbTransport.ValidateIp("192.168.1.5") == "192.168.1.5",
					"IPv4 accepted");
				// Each of these must throw: shell metacharacters, loopback, broadcast, three
				// octets, an octet above 255, multicast and a port suffix.
				foreach(string invalid in new[] { "1.2.3.4;reboot", "127.0.0.1",
				"255.255.255.255", "192.168.1", "1.2.3.400", "224.0.0.1",
				"1.2.3.4:5555" }) {
					bool rejected = false;
					try { AdbTransport.ValidateIp(invalid); }
					catch { rejected = true; }
					Require(rejected, "Invalid IPv4 rejected: " + invalid);
				}
				// Parent traversal, drive and rooted paths and a colon stream name must all be
				// refused relative to the target directory.
				foreach(string invalid in new[] {
						"../escape", "safe/../../escape", "C:/escape", "/absolute",
						"safe/../escape", "safe\\..\\escape", "x:stream" }) {
					bool rejected = false;
					try { Bundle.SafeDestination(@"C:\Temp\WeltSelfTest", invalid); }
					catch { rejected = true; }
					Require(rejected, "Archive path rejected: " + invalid);
				}
				Require(Bundle.SafeDestination(@"C:\Temp\WeltSelfTest",
					"scripts/run-step.sh").EndsWith(Path.Combine("scripts", "run-step.sh")),
					"Valid archive path");
				// In Windows argv quoting, a trailing backslash must be doubled so that it does
				// not escape the closing quote.
				Require(AdbTransport.Arg(@"C:\path with space\") ==
					"\"C:\\path with space\\\\\"", "Trailing slash argv quoting");
				// A single quote becomes '"'"' inside single quotes, so "a'b" becomes 'a'"'"'b'.
				Require(AdbTransport.ShellQuote("a'b") == "'a'\"'\"'b'", "Shell quote");
				InstallationOptions cleanupOnly =
					new InstallationOptions(new[] { "clean-tmp" });
				Require(cleanupOnly.CleanDataLocalTmp && cleanupOnly.Components.Length == 0 &&
					!cleanupOnly.SkipBackup,
					"Cleanup-only selection cannot stage components");
				// skip-backup is an execution flag: it must appear in neither the payload
				// components nor the report steps.
				InstallationOptions skipBackup =
					new InstallationOptions(new[] { "clean-tmp", "skip-backup", "launcher" });
				Require(skipBackup.SkipBackup && AdbTransport.SelectionCsv(skipBackup.Components) == "launcher" &&
					string.Join(",", skipBackup.ReportSteps()) == "clean-tmp,launcher",
					"Execution flags are excluded from payload selection");
				// skip-backup with no component, or with only adb-autostart, must throw
				// ArgumentException while building the options.
				foreach(string[] plan in new[] {
						new[] { "skip-backup" },
						new[] { "skip-backup", "adb-autostart" } }) {
					bool rejected = false;
					try { new InstallationOptions(plan); }
					catch(ArgumentException) { rejected = true; }
					Require(rejected, "Invalid skip-backup plan rejected before device operations");
				}
				AdbTransport.RequireStepMarker("diagnostic\r\nWELT_OK clean-tmp\r\n", "clean-tmp");
				// The marker must stand alone on its line and appear exactly once; an echo command
				// containing it, or two copies, must fail.
				foreach(string invalid in new[] {
						"echo 'WELT_OK clean-tmp'",
						"WELT_OK clean-tmp\nWELT_OK clean-tmp" }) {
					bool rejected = false;
					try { AdbTransport.RequireStepMarker(invalid, "clean-tmp"); }
					catch(IOException) { rejected = true; }
					Require(rejected, "Cleanup confirmation requires one exact marker");
				}
				// Builds a restore line with a 64-character index and checks that RestoreIndex
				// returns it and rejects the doubled script.
				string pendingBackupIndex = new string('a', 64);
				string pendingScript = "helper verify-restore \"$b\" '" +
					pendingBackupIndex + "' >/dev/null";
				Require(PendingLauncher.RestoreIndex(pendingScript) == pendingBackupIndex,
					"Pending launcher uses original pinned backup index");
				bool ambiguousRejected = false;
				try {
					PendingLauncher.RestoreIndex(pendingScript + "\n" + pendingScript);
				} catch(IOException) { ambiguousRejected = true; }
				Require(ambiguousRejected, "Pending launcher rejects ambiguous recovery index");
				// Equal values must pass, while a value one higher must fail with a message naming
				// the destination.
				LocalStorage.CheckAvailable(@"C:\WeltStorageTest", 100, 100, "offline equality");
				bool lowSpaceRejected = false;
				try { LocalStorage.CheckAvailable(@"C:\WeltStorageTest", 101, 100, "offline low space"); }
				catch(IOException e) { lowSpaceRejected = e.Message.Contains(@"C:\WeltStorageTest"); }
				Require(lowSpaceRejected, "Local disk low-space check includes destination");
				bundle = new Bundle();
				Require(File.Exists(bundle.FilePath("manifest.json")), "Embedded bundle manifest");
				Require(File.Exists(bundle.FilePath("scripts/clean-tmp.sh")),
					"Verified inline cleanup script is present");
				// The third argument holds the components already identical on the unit; once it
				// contains the component, nothing is uploaded for it.
				Require(AdbTransport.PayloadEntries(bundle, new[] { "whitelist" },
					new System.Collections.Generic.HashSet<string>())
					.SequenceEqual(new[] { bundle.Get("whitelist-recovery").file }),
					"Whitelist stages only its verified repair XML");
				Require(!AdbTransport.PayloadEntries(bundle, new[] { "whitelist" },
					new System.Collections.Generic.HashSet<string>(new[] { "whitelist" })).Any(),
					"Healthy whitelist state skips the repair XML upload");
				Require(AdbTransport.PayloadEntries(bundle, new[] { "launcher" },
					new System.Collections.Generic.HashSet<string>()).SequenceEqual(
					new[] { bundle.Get("launcher").file }),
					"Only selected launcher is staged");
				Require(!AdbTransport.PayloadEntries(bundle, new[] { "launcher" },
					new System.Collections.Generic.HashSet<string>(new[] { "launcher" })).Any(),
					"Identical launcher does not upload");
				Require(AdbTransport.PayloadEntries(bundle, new[] { "time" },
					new System.Collections.Generic.HashSet<string>()).Length == 2,
					"NTP dependencies only when selected");
				Require(AdbTransport.PayloadEntries(bundle, new[] { "locale", "timezone" },
					new System.Collections.Generic.HashSet<string>()).Length == 0,
					"Regional settings don't upload APKs or patches");
				Require(!ComponentNames.IsApplication("locale") &&
					!ComponentNames.IsApplication("timezone"),
					"Regional settings don't need APK permission");
				string[] micGainOptions = new[] { "mic-gain", "hide-apps", "hide-activation" };
				string[] micMigration = AdbTransport.PayloadEntries(bundle, micGainOptions,
					new System.Collections.Generic.HashSet<string>());
				Require(micMigration.SequenceEqual(new[] {
					bundle.Get("mic-gain").file }),
					"Only the Bluetooth library is uploaded for new firmware options");
				// The first three profiles must get only the wideband library and the next two
				// only the original one, with the same empty hash set.
				var micGainSelection = new[] { "mic-gain", "hide-apps" };
				var micProfile = new DeviceIdentity { model = "CQ1301",
					fingerprint = "HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/29:user/dev-keys" };
				var apkHashes = new System.Collections.Generic.HashSet<string>();
				foreach(var widebandProfile in new[] { micProfile,
					new DeviceIdentity { model = "CQ1301",
						fingerprint = "HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/66:user/dev-keys" },
					new DeviceIdentity { model = "CQ1301-AA",
						fingerprint = "HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/66:user/dev-keys" } }) {
					string[] selected = AdbTransport.PayloadEntries(bundle, micGainSelection,
						apkHashes, widebandProfile);
					Require(selected.SequenceEqual(new[] { bundle.Get("mic-gain-wbs").file }),
						"The selected firmware receives the wideband variant only");
				}
				foreach(var unrelatedProfile in new[] {
						new DeviceIdentity { model = "CQ1301-AA", fingerprint =
							"HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/29:user/dev-keys" },
						new DeviceIdentity { model = "CQ1301", fingerprint =
							"HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/67:user/dev-keys" } }) {
					string[] selected = AdbTransport.PayloadEntries(bundle, micGainSelection,
						apkHashes, unrelatedProfile);
					Require(selected.SequenceEqual(new[] { bundle.Get("mic-gain").file }),
						"Another Bluetooth profile retains the original variant");
				}
				Require(!AdbTransport.PayloadEntries(bundle, micGainSelection,
					new System.Collections.Generic.HashSet<string>(new[] { "mic-gain" }),
					micProfile).Any(),
				"Identical wideband microphone update does not upload");
				Require(!ComponentNames.IsApplication("mic-gain") &&
					!ComponentNames.IsApplication("hide-apps") &&
					!ComponentNames.IsApplication("hide-activation"),
					"Firmware options do not require APK permission");
				Require(File.Exists(bundle.FilePath(bundle.Get("recovery-help").file)), "Offline rollback guide present");
				string[] autostartEntries = AdbTransport.PayloadEntries(bundle, new[] { "adb-autostart" },
					new System.Collections.Generic.HashSet<string>());
				Require(autostartEntries.Length == 2 &&
					autostartEntries.Contains(bundle.Get("adb-init-board").file) &&
					autostartEntries.Contains(bundle.Get("adb-init-rule").file),
					"ADB autostart stages the two pinned boot files");
				Require(!ComponentNames.IsApplication("adb-autostart"),
					"ADB autostart does not install APKs");
				string[] resources = new[] { "settings", "dvr" };
				Require(AdbTransport.SelectionCsv(resources) == "settings,dvr",
					"Settings and DVR selections accepted");
				foreach(string name in resources) {
					var metadata = bundle.Get(name);
					Require(metadata.displayVersion != null &&
						System.Text.RegularExpressions.Regex.IsMatch(
							metadata.displayVersion,
						@"^Версия от \d{2}\.\d{2}\.\d{4}$"),
						"Dated display version for " + name);
					Require(ComponentNames.IsApplication(name) &&
						ComponentNames.IsFileComponent(name),
						"Install, verify and rollback classification for " + name);
					Require(AdbTransport.PayloadEntries(bundle, new[] { name },
						new System.Collections.Generic.HashSet<string>())
						.SequenceEqual(new[] { metadata.file }),
						"Only selected resource staged for " + name);
					Require(!AdbTransport.PayloadEntries(bundle, new[] { name },
						new System.Collections.Generic.HashSet<string>(new[] { name })).Any(),
						"Identical resource upload skipped for " + name);
				}
				// Bootstrap staging takes scripts but leaves out APKs and local tools.
				Require(AdbTransport.IsBootstrapEntry("scripts/run-step.sh") &&
					!AdbTransport.IsBootstrapEntry("VehicleCenter.apk") &&
					!AdbTransport.IsBootstrapEntry("adb.exe"),
					"Bootstrap excludes unused APK and tools");
				// Fake backup.tar and restore.sh files in the session log directory give
				// RecoveryWriter real files to hash. Restore.ps1 and restore.json are then
				// checked. largestMutationBytes must equal the larger of the two resource file
				// sizes.
				string recoveryFixture = Path.Combine(SessionLog.DirectoryPath, "recovery-test");
				Directory.CreateDirectory(recoveryFixture);
				File.WriteAllText(Path.Combine(recoveryFixture, "backup.tar"),
					"OFFLINE RECOVERY FIXTURE - NOT A DEVICE BACKUP");
				File.WriteAllText(Path.Combine(recoveryFixture, "restore.sh"),
					"#!/system/bin/sh\nexit 1\n");
				RecoveryWriter.Write(recoveryFixture, bundle,
					new DeviceIdentity { serial = "OFFLINE-TEST",
						fingerprint = "offline/test", model = "CQ1301-TEST" },
					"192.168.1.5:5555", resources,
					Bundle.HashFile(Path.Combine(recoveryFixture, "backup.tar")),
					null);
				Require(File.Exists(Path.Combine(recoveryFixture, "Restore.ps1")),
					"Standalone recovery generated");
				var recoveryConfig = new JavaScriptSerializer().Deserialize<RecoverySelfTestConfig>(
					File.ReadAllText(Path.Combine(recoveryFixture, "restore.json")));
				Require(string.Join(",", recoveryConfig.selected) == "settings,dvr",
					"New component selections preserved for standalone recovery");
				Require(recoveryConfig.largestMutationBytes ==
					Math.Max(new FileInfo(bundle.FilePath(bundle.Get("settings").file)).Length,
					new FileInfo(bundle.FilePath(bundle.Get("dvr").file)).Length),
					"New component rollback space included in recovery");
				// Each suite returns a count of passed checks, which must reach the given minimum.
				Require(RootConsoleChecks.Run() >= 20, "Private root console core checks");
				Require(ExperimentalPatchChecks.Run() >= 40,
					"Experimental backup protocol and completion checks");
				Require(InstallerUpdateChecks.Run() >= 40,
					"Bounded startup update check contract and idle coordinator");
				RootConsoleWinFormsChecks.Run(bundle);
				// Overwrites the .welt-owner token, so Dispose must throw IOException and leave
				// the files in place. After the token is restored, Dispose must remove the whole
				// root but keep the recovery copy and the log.
				string ownRoot = bundle.Root, owner = Path.Combine(ownRoot, ".welt-owner");
				string ownerToken = File.ReadAllText(owner);
				File.WriteAllText(owner, "foreign-owner");
				bool foreignRejected = false;
				try { bundle.Dispose(); } catch(IOException) { foreignRejected = true; }
				Require(foreignRejected && File.Exists(bundle.FilePath("manifest.json")),
					"Cleanup refuses a different owner token");
				File.WriteAllText(owner, ownerToken);
				bundle.Dispose();
				Require(!Directory.Exists(ownRoot), "Own extracted session removed");
				Require(File.Exists(Path.Combine(recoveryFixture, "Restore.ps1")) &&
					File.Exists(SessionLog.FilePath),
					"Cleanup preserves logs and recovery copy");
				// The report also records the fixture path, the removed extraction root and the
				// number of bundle entries.
				File.WriteAllText(output, "PASS: IPv4 validation, Windows argv quoting, shell quoting, archive traversal, embedded bundle SHA-256, manifest payload hashes, selected-only staging, identical-version upload skip, Settings/DVR display dates, new component install/verify/rollback selection and recovery space, NTP dependencies, standalone recovery generation, local disk space guard, own-session cleanup preserving logs/recovery, private root console UID checks/output bounds/busy isolation and minimum window layout, bounded startup update metadata/timeout/idle defer and consent-only browser opening.\r\n" +
					"Version: 0.6.0\r\n" +
					"Recovery fixture: " + recoveryFixture + "\r\nRemoved extraction: " + ownRoot +
					"\r\nFiles: " + bundle.Entries.Length + "\r\nBundle SHA256: " +
					"613fd6164a25aa8b8a6ad341d86066d201744e6e9ea035e226a5285855a1cc9d");
				return 0;
			} catch(Exception e) {
				File.WriteAllText(output, "FAIL: " + e);
				return 1;
			} finally {
				// Runs again after a successful Dispose as well; cleanup errors here are only
				// logged, so they never replace the result already written.
				if(bundle != null)
					try { bundle.Dispose(); }
					catch(Exception e) { try { SessionLog.Write("Self-test cleanup: " + e.Message); } catch {} }
			}
		}
		static void Require(bool condition, string message) {
			if(!condition) throw new Exception(message);
		}
		/// <summary>
		/// Reads only the two restore.json fields that the self-test compares.
		/// </summary>
		public sealed class RecoverySelfTestConfig {
			public string[] selected { get; set; }
			public long largestMutationBytes { get; set; }
		}
	}
}
