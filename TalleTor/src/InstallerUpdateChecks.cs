/*
 * Self-tests for installer update logic that cover version comparison, manifest parsing, bounded
 * reading and the startup offer coordinator. Each passing Check or Reject adds to a shared
 * counter, and Run returns it. Manifest builds a synthetic manifest for four platforms with a
 * fixed hash and size, and the malformed cases are derived from it by string replacement. A failed
 * expectation throws with its label, so Run either returns the full count or stops at the first
 * failure.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TalleTor {
	internal static class InstallerUpdateChecks {
		/// <summary>
		/// Reset at the start of Run, so repeated runs are not cumulative.
		/// </summary>
		private static int count;
		private static void Check(bool value, string label) {
			if (!value) throw new Exception("Installer update check failed: " + label);
			count++;
		}
		/// <summary>
		/// Passes when the action throws any exception type.
		/// </summary>
		private static void Reject(Action action, string label) {
			try { action(); } catch { count++; return; }
			throw new Exception("Installer update accepted: " + label);
		}
		internal static string Manifest(string version) {
			// Built by concatenation with the version inserted unescaped; for "0.2.99" each
			// platform gets DownloadUrl(platform, "0.2.99"), a 64-character hash and bytes 123456.
			var b = new StringBuilder("{\"schemaVersion\":1,\"version\":\"" + version + "\",\"downloads\":{");
			foreach (string platform in new string[] {"windows-x86", "macos-arm64", "macos-x64", "android"}) {
				// Adds a comma before every entry except the first, which is detected by the
				// builder still ending in the opening brace.
				if (b[b.Length - 1] != '{') b.Append(',');
				b.Append('"').Append(platform).Append("\":{\"url\":\"").Append(InstallerUpdates.DownloadUrl(platform, version)).Append("\",\"sha256\":\"").Append(new string('a', 64)).Append("\",\"bytes\":123456}");
			}
			return b.Append("}}").ToString();
		}
		internal static InstallerUpdate Newer(string platform) {
			// Manifest 0.2.99 against current 0.2.14, so an offer is expected.
			return InstallerUpdates.Parse(Encoding.UTF8.GetBytes(Manifest("0.2.99")), platform, "0.2.14");
		}
		public static int Run() {
			count = 0;
			// Components compare as numbers: 0.10.0 beats 0.9.99 even though it sorts lower as
			// text.
			Check(InstallerUpdates.CompareVersions("0.2.15", "0.2.14") > 0 && InstallerUpdates.CompareVersions("0.10.0", "0.9.99") > 0, "numeric comparison");
			Check(InstallerUpdates.CompareVersions("1.0.0", "0.999.999") > 0 && InstallerUpdates.CompareVersions("0.2.14", "0.2.14") == 0, "major and equality comparison");
			// A -beta suffix ranks below the same release but above any lower version.
			Check(InstallerUpdates.CompareVersions("0.4.0-beta", "0.3.16") > 0 && InstallerUpdates.CompareVersions("0.4.0", "0.4.0-beta") > 0, "beta ordering");
			// Each must throw: wrong component count, a negative component, a leading zero, a
			// value past int range, a suffix other than plain -beta, and a trailing newline.
			foreach (string invalid in new string[] {"1.2", "1.2.3.4", "1.2.-1", "01.2.3", "1.2.2147483648", "1.2.3-beta2", "1.2.3\n"}) {
				Reject(() => InstallerUpdates.CompareVersions(invalid, "0.2.14"), "invalid version");
			}
			string manifest = Manifest("0.2.99");
			foreach (string platform in new string[] {"windows-x86", "macos-arm64", "macos-x64", "android"}) {
				InstallerUpdate update = InstallerUpdates.Parse(Encoding.UTF8.GetBytes(manifest), platform, "0.2.14");
				Check(update.Url == InstallerUpdates.DownloadUrl(platform, "0.2.99") && update.Sha256.Length == 64 && update.Bytes == 123456 && update.Question.Contains("0.2.14"), "own platform and prompt");
			}
			// An equal or older manifest version yields null rather than an exception.
			Check(InstallerUpdates.Parse(Encoding.UTF8.GetBytes(manifest), "windows-x86", "0.2.99") == null && InstallerUpdates.Parse(Encoding.UTF8.GetBytes(manifest), "windows-x86", "0.3.0") == null, "same/older releases do not offer");
			// A beta current version is offered its stable release.
			Check(InstallerUpdates.Parse(Encoding.UTF8.GetBytes(Manifest("0.4.0")), "windows-x86", "0.4.0-beta").Version == "0.4.0", "stable release offered to beta");

			// Each rejection case is isolated; a later accepted download mutation must not hide an earlier invalid one.
			foreach (string malformed in new string[] {
				manifest.Replace("\"schemaVersion\":1", "\"schemaVersion\":\"1\""),
				manifest.Replace("\"schemaVersion\":1", "\"schemaVersion\":2"),
				manifest.Replace("\"version\":", "\"version\":\"0.2.99\",\"ver\\u0073ion\":"),
				manifest.Replace("0.2.99", "0.2.99-beta"),
				manifest.Replace("123456", "true"),
				manifest.Replace("123456", "\"123456\""),
				manifest.Replace("123456", "1.5"),
				manifest.Replace("123456", "1e3"),
				manifest.Replace("123456", "0"),
				manifest.Replace("123456", "-1"),
				manifest.Replace("123456", "9223372036854775808"),
				manifest.Replace(new string('a', 64), new string('a', 63)),
				manifest.Replace(new string('a', 64), new string('g', 64)),
				manifest.Replace(new string('a', 64), new string('a', 64) + "\\n"),
				manifest.Replace("https://downloads.example/", "http://downloads.example/"),
				manifest.Replace("https://downloads.example/", "https://downloads.example.evil.example/"),
				manifest.Replace("/downloads/", "/other/"),
				manifest.Replace(".exe\"", ".exe?token=1\""),
				manifest.Replace("Windows-x86-0.2.99.exe", "Windows-x86-0.2.98.exe"),
				manifest.Replace("\"android\":", "\"other\":"),
				manifest + "{}",
				manifest.Substring(0, manifest.Length - 1),
				"null",
				"[]"
			}) {
				// Each variant must make Parse throw, not return null. The cases cover schema type
				// and value, a duplicated key written with a JSON escape, a prerelease manifest,
				// bytes type and range, hash length and hex, URL scheme, host, path, query and
				// file version, a missing platform, trailing or truncated JSON, and non-object
				// roots.
				Reject(() => InstallerUpdates.Parse(Encoding.UTF8.GetBytes(malformed), "windows-x86", "0.2.14"), "malformed/unsafe metadata");
			}
			// 32769 is one byte over the 32768 bytes that ReadBounded accepts exactly below.
			Reject(() => InstallerUpdates.Parse(new byte[32769], "windows-x86", "0.2.14"), "oversize response");
			Reject(() => InstallerUpdates.Parse(new byte[] {0xff}, "windows-x86", "0.2.14"), "invalid UTF8");
			// The same bound applied to a stream: one extra byte rejects, while exactly 32768
			// passes.
			using (var stream = new MemoryStream(new byte[32769])) Reject(() => InstallerUpdates.ReadBounded(stream), "chunked oversize limit");
			using (var stream = new MemoryStream(new byte[32768])) Check(InstallerUpdates.ReadBounded(stream).Length == 32768, "exact response boundary");
			// Blocking keeps Run synchronous; the coordinator's Check calls add to the same count.
			Coordinator().GetAwaiter().GetResult();
			return count;
		}

		private static async Task Coordinator() {
			// Startup permits one request; a busy dialog defers, idle accepts once, and decline never downloads.
			bool idle = false;
			// The counters record side effects of the injected delegates and carry over across all
			// five cases.
			int requests = 0, prompts = 0, opened = 0, logs = 0;
			var update = Newer("windows-x86");
			// Constructor arguments in order: fetch, idle test, prompt returning consent, URL
			// opener, logger, and deadline in milliseconds.
			using (var check = new StartupUpdateCheck(() => { requests++; return update; }, () => idle, value => { prompts++; Check(object.ReferenceEquals(value, update), "offered parsed release"); return Task.FromResult(true); }, url => { opened++; Check(url == update.Url, "open exact validated URL"); }, message => logs++, 8000)) {
				await check.StartAsync();
				// A second start must not fetch again.
				await check.StartAsync();
				// Idle is false here, so the offer stays pending.
				await check.OfferPendingAsync();
				Check(requests == 1 && prompts == 0 && opened == 0, "one startup request and busy defer");
				idle = true;
				await check.OfferPendingAsync();
				// After acceptance, a further call must not prompt again.
				await check.OfferPendingAsync();
				Check(prompts == 1 && opened == 1 && logs == 0, "single idle offer and consent-only browser open");
			}
			// Declining raises prompts from 1 to 2 and leaves opened at 1.
			using (var check = new StartupUpdateCheck(() => update, () => true, value => { prompts++; return Task.FromResult(false); }, url => opened++, message => logs++, 8000)) {
				await check.StartAsync();
				await check.OfferPendingAsync();
				Check(prompts == 2 && opened == 1, "dismissal does not open or repeat");
			}
			// A throwing fetch is expected to raise logs from 0 to 1, with no prompt.
			using (var check = new StartupUpdateCheck(() => { throw new IOException("offline"); }, () => true, value => { prompts++; return Task.FromResult(true); }, url => opened++, message => logs++, 8000)) {
				await check.StartAsync();
				Check(logs == 1 && prompts == 2 && opened == 1, "offline error logged without dialog");
			}
			// Null from the fetch means no newer release.
			using (var check = new StartupUpdateCheck(() => null, () => true, value => { prompts++; return Task.FromResult(true); }, url => opened++, message => logs++, 8000)) {
				await check.StartAsync();
				Check(prompts == 2 && opened == 1, "no newer release no dialog");
			}
			using (var release = new ManualResetEvent(false)) {
				var check = new StartupUpdateCheck(() => {
					release.WaitOne(3000);
					return update;
				}, () => true, value => { prompts++; return Task.FromResult(true); }, url => opened++, message => logs++, 8000);
				var task = check.StartAsync();
				// Disposed while the fetch is still blocked, so the delayed result must produce no
				// prompt.
				check.Dispose();
				release.Set();
				await task;
				Check(prompts == 2 && opened == 1, "closed window ignores late completion");
			}
			using (var release = new ManualResetEvent(false)) {
				// The worker may still complete later, but the startup coordinator must return at its deadline.
				using (var check = new StartupUpdateCheck(() => {
					release.WaitOne(3000);
					return update;
				}, () => true, value => { prompts++; return Task.FromResult(true); }, url => opened++, message => logs++, 40)) {
					DateTime started = DateTime.UtcNow;
					await check.StartAsync();
					release.Set();
					// The 2 s bound leaves margin over the 40 ms deadline while staying below the
					// 3 s worker wait.
					Check(DateTime.UtcNow - started < TimeSpan.FromSeconds(2) && logs == 2 && prompts == 2, "total deadline returns without a late offer");
				}
			}
		}
	}
}
