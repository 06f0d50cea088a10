/*
 * Checks for a newer release by downloading a small JSON metadata document, parsing it with a
 * strict subset-of-JSON reader and validating every platform entry. It returns the caller's
 * platform entry only when that release is newer than the current version. StartupUpdateCheck runs
 * the fetch on the thread pool under a time limit and keeps a found update until the idle callback
 * allows a prompt. It opens the download URL when the prompt accepts, and Dispose stops any later
 * prompt, open or log. LocalStorage asks Windows for the free space on the nearest existing folder
 * and throws an IOException when the required bytes do not fit.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TalleTor
{
    public static class InstallerUpdates
    {
        public const string Endpoint = "https://downloads.example/downloads/talletor-latest.json";
        /// <summary>
        /// MaxBytes (32768) caps both the declared Content-Length and the bytes actually read.
        /// TimeoutMilliseconds bounds the request, each read and the whole-call timer, and is also
        /// the upper limit for StartupUpdateCheck.
        /// </summary>
        public const int MaxBytes = 32 * 1024, TimeoutMilliseconds = 8000;
        private const string BetaSuffix = "-beta";
        static bool IsBeta(string value) { return value != null && value.EndsWith(BetaSuffix, StringComparison.Ordinal); }
        /// <summary>
        /// Strips one "-beta" suffix, so "1.2.3-beta" becomes "1.2.3"; any other suffix stays and
        /// makes VersionParts throw.
        /// </summary>
        static string NumberedVersion(String value) { return IsBeta(value) ? value.Substring(0, value.Length - BetaSuffix.Length) : value; }
        static int[] VersionParts(string value)
        {
            // The pattern allows exactly three dot-separated parts, with no leading zeros, signs
            // or spaces; null is tested as "" and fails.
            if (!Regex.IsMatch(value ?? "", @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$")) throw new InvalidDataException("Invalid release version");
            string[] parts = value.Split('.'); int[] numbers = new int[3];
            // The regex allows arbitrarily long parts, so "2147483648.0.0" matches but fails here
            // as an overflow.
            for (int i = 0; i < 3; i++) if (!Int32.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) throw new InvalidDataException("Release version overflow");
            return numbers;
        }
        public static int CompareVersions(string left, string right)
        {
            int[] a = VersionParts(NumberedVersion(left)), b = VersionParts(NumberedVersion(right));
            for (int i = 0; i < 3; i++) { int c = a[i].CompareTo(b[i]); if (c != 0) return c; }
            // Equal numbers rank a beta below the release: left "1.0.0-beta" and right "1.0.0"
            // gives false.CompareTo(true) = -1, so left is older; two betas compare equal.
            return IsBeta(right).CompareTo(IsBeta(left));
        }
        public static string DownloadUrl(string platform, string version)
        {
            // Validates the version before it is placed into the asset name.
            VersionParts(version);
            string asset;
            switch (platform)
            {
                case "windows-x86": asset = "TalleTor-Windows-x86-" + version + ".exe"; break;
                case "macos-arm64": asset = "TalleTor-macOS-osx-arm64-" + version + ".zip"; break;
                case "macos-x64": asset = "TalleTor-macOS-osx-x64-" + version + ".zip"; break;
                case "android": asset = "TalleTor-android-" + version + ".apk"; break;
                default: throw new InvalidDataException("Unsupported update platform");
            }
            return "https://downloads.example/downloads/" + asset;
        }
        static System.Collections.Generic.Dictionary<string, object> Object(object value, params string[] keys)
        {
            var dictionary = value as System.Collections.Generic.Dictionary<string, object>;
            // The key count must equal keys.Length and every key must be present, so both extra
            // and missing fields are rejected.
            if (dictionary == null || dictionary.Count != keys.Length) throw new InvalidDataException("Invalid release object");
            foreach (string key in keys) if (!dictionary.ContainsKey(key)) throw new InvalidDataException("Missing release field");
            return dictionary;
        }
        static readonly string[] Platforms = { "windows-x86", "macos-arm64", "macos-x64", "android" };
        public static InstallerUpdate Parse(byte[] bytes, string platform, string currentVersion)
        {
            // Validates the platform and current version (beta allowed) before the bytes, so bad
            // arguments throw even with valid metadata.
            DownloadUrl(platform, NumberedVersion(currentVersion)); if (bytes == null || bytes.Length == 0 || bytes.Length > MaxBytes) throw new InvalidDataException("Release metadata size rejected");
            // The throwing UTF-8 decoder rejects invalid byte sequences. A leading byte order mark
            // is kept as a character, and Space does not skip it, so parsing then fails.
            string text = new UTF8Encoding(false, true).GetString(bytes);
            // The reader produces only long, string and dictionary values, so schemaVersion must
            // be the integer 1.
            var root = Object(new ReleaseJson(text).Read(), "schemaVersion", "version", "downloads"); if (!(root["schemaVersion"] is long) || (long)root["schemaVersion"] != 1L) throw new InvalidDataException("Unsupported release schema");
            // Unlike currentVersion, the published version is not stripped, so a "-beta" release
            // version is rejected here.
            string version = root["version"] as string; VersionParts(version);
            var downloads = Object(root["downloads"], Platforms); InstallerUpdate selected = null;
            // Every platform entry is checked, not only the selected one, so a single bad entry
            // rejects the whole document. Each URL must equal the address built from the same
            // version exactly.
            foreach (string name in Platforms)
            {
                var item = Object(downloads[name], "url", "sha256", "bytes"); string url = item["url"] as string, sha = item["sha256"] as string;
                if (!string.Equals(url, DownloadUrl(name, version), StringComparison.Ordinal)) throw new InvalidDataException("Release download URL rejected");
                if (sha == null || sha.Length != 64 || !Regex.IsMatch(sha, "^[a-fA-F0-9]{64}$") || !(item["bytes"] is long) || (long)item["bytes"] <= 0L) throw new InvalidDataException("Release download integrity metadata rejected");
                if (name == platform) selected = new InstallerUpdate(version, currentVersion, url, sha.ToLowerInvariant(), (long)item["bytes"]);
            }
            // Returns null when the release is equal or older. Current "1.2.3-beta" and release
            // "1.2.3" compare as 1, so the update is offered.
            return CompareVersions(version, currentVersion) > 0 ? selected : null;
        }
        internal static byte[] ReadBounded(Stream input)
        {
            // Each read asks for at most MaxBytes + 1 minus what is stored. At 32768 stored bytes
            // it asks for one, and any byte read then throws. An empty stream yields an empty
            // array, which Parse rejects.
            using (var memory = new MemoryStream()) { byte[] chunk = new byte[4096]; int read; while ((read = input.Read(chunk, 0, Math.Min(chunk.Length, MaxBytes + 1 - (int)memory.Length))) > 0) { memory.Write(chunk, 0, read); if (memory.Length > MaxBytes) throw new InvalidDataException("Release metadata exceeds limit"); } return memory.ToArray(); }
        }
        public static InstallerUpdate Fetch(string platform, string currentVersion)
        {
            // The environment variable overrides the endpoint. The |= adds TLS 1.2 without
            // removing protocols already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; var request = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("TALLETOR_UPDATE_ENDPOINT") ?? Endpoint);
            // With redirects off, a 3xx response reaches the status check below and is rejected
            // instead of being followed.
            request.Method = "GET"; request.Accept = "application/json"; request.AllowAutoRedirect = false; request.Timeout = request.ReadWriteTimeout = TimeoutMilliseconds; request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            // The per-operation timeouts do not bound the total time, so this timer aborts the
            // request after the limit; exceptions from Abort are swallowed, and the finally block
            // disposes the timer.
            var deadline = new Timer(delegate(object unused) { try { request.Abort(); } catch { } }, null, TimeoutMilliseconds, Timeout.Infinite);
            try
            {
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // ContentLength is -1 when the length is unknown and passes here; ReadBounded
                // still enforces the limit.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > MaxBytes) throw new InvalidDataException("Release response rejected");
                using (var stream = response.GetResponseStream()) return Parse(ReadBounded(stream), platform, currentVersion);
            }
            } finally { if (deadline != null) deadline.Dispose(); }
        }
        /// <summary>
        /// Recursive-descent reader for objects, strings and integers only, with no arrays,
        /// booleans, null, fractions or exponents. offset is the shared cursor, and each method
        /// leaves it just past what it consumed.
        /// </summary>
        sealed class ReleaseJson
        {
            private readonly string source; private int offset;
            public ReleaseJson(string value) { source = value; }
            private void Space() { while (offset < source.Length && (source[offset] == ' ' || source[offset] == '\r' || source[offset] == '\n' || source[offset] == '\t')) offset++; }
            private bool Take(char value) { Space(); if (offset < source.Length && source[offset] == value) { offset++; return true; } return false; }
            private void Require(char value) { if (!Take(value)) throw new InvalidDataException("Malformed release JSON"); }
            /// <summary>
            /// Any non-whitespace after the root value is rejected.
            /// </summary>
            public object Read() { object value = Value(0); Space(); if (offset != source.Length) throw new InvalidDataException("Trailing release JSON"); return value; }
            private object Value(int depth)
            {
                // The root is depth 0 and each object adds one level, so a value at depth 5
                // throws; release metadata needs depth 3.
                Space(); if (depth > 4 || offset == source.Length) throw new InvalidDataException("Invalid release JSON depth/value");
                if (source[offset] == '"') return Text();
                if (source[offset] == '{')
                {
                    offset++; var values = new System.Collections.Generic.Dictionary<string, object>(StringComparer.Ordinal); if (Take('}')) return values;
                    // Keys compare ordinally and duplicates throw. A trailing comma fails because
                    // Text then requires a quote.
                    do { string key = Text(); Require(':'); object value = Value(depth + 1); if (values.ContainsKey(key)) throw new InvalidDataException("Duplicate release key"); values.Add(key, value); } while (Take(',')); Require('}');
                    return values;
                }
                int start = offset; if (source[offset] == '-') offset++;
                if (offset == source.Length || source[offset] < '0' || source[offset] > '9') throw new InvalidDataException("Expected JSON integer");
                // A leading zero is consumed alone, so "012" stops after "0", and the leftover
                // digits fail in the caller.
                if (source[offset] == '0') offset++; else while (offset < source.Length && source[offset] >= '0' && source[offset] <= '9') offset++;
                // Digits beyond the long range fail TryParse; "-" followed by a non-digit already
                // failed above.
                long number; if (!Int64.TryParse(source.Substring(start, offset - start), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number)) throw new InvalidDataException("JSON integer overflow");
                return number;
            }
            private string Text()
            {
                Require('"'); var text = new StringBuilder();
                while (offset < source.Length)
                {
                    // Raw characters below 32 are rejected, while escaped ones such as \n are
                    // allowed.
                    char value = source[offset++]; if (value == '"') return text.ToString(); if (value < 32) throw new InvalidDataException("JSON string control character");
                    if (value == '\\') { if (offset == source.Length) break; value = source[offset++]; switch (value) { case '"': case '/': case '\\': break; case 'b': value = '\b'; break; case 'f': value = '\f'; break; case 'n': value = '\n'; break; case 'r': value = '\r'; break; case 't': value = '\t'; break; case 'u': int code; if (offset + 4 > source.Length || !Int32.TryParse(source.Substring(offset, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) throw new InvalidDataException("Invalid JSON unicode escape"); value = (char)code; offset += 4; break; default: throw new InvalidDataException("Invalid JSON escape"); } }
                    text.Append(value);
                }
                throw new InvalidDataException("Unterminated release JSON string");
            }
        }
    }

    public sealed class StartupUpdateCheck : IDisposable
    {
        private readonly Func<InstallerUpdate> fetch;
        private readonly Func<bool> idle;
        private readonly Func<InstallerUpdate, Task<bool>> prompt;
        private readonly Action<string> open;
        private readonly Action<string> log;
        private readonly int timeoutMilliseconds;
        /// <summary>
        /// started allows StartAsync to run once, presenting blocks overlapping prompts, stopped is
        /// set by Dispose, and pending holds an update until the idle check passes.
        /// </summary>
        private bool started;
        private bool presenting;
        private bool stopped;
        private InstallerUpdate pending;

        public StartupUpdateCheck(Func<InstallerUpdate> fetch, Func<bool> idle, Func<InstallerUpdate, Task<bool>> prompt, Action<string> open, Action<string> log, int timeoutMilliseconds = InstallerUpdates.TimeoutMilliseconds)
        {
            // The timeout must lie in 1..8000 ms.
            if (timeoutMilliseconds <= 0 || timeoutMilliseconds > InstallerUpdates.TimeoutMilliseconds) throw new ArgumentOutOfRangeException("timeoutMilliseconds");
            this.fetch = fetch; this.idle = idle; this.prompt = prompt; this.open = open; this.log = log; this.timeoutMilliseconds = timeoutMilliseconds;
        }

        public async Task StartAsync()
        {
            if (started || stopped) return;
            started = true;
            try
            {
                // Fetch blocks, so it runs on the default scheduler; ConfigureAwait(true) brings
                // the flag checks and the prompt back to the captured context.
                Task<InstallerUpdate> request = Task.Factory.StartNew(fetch, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
                Task completed = await Task.WhenAny(request, Task.Delay(timeoutMilliseconds)).ConfigureAwait(true);
                if (!ReferenceEquals(completed, request))
                {
                    // Never block the UI or keep an abandoned request
                    // task's eventual fault unobserved.
                    request.ContinueWith(delegate(Task<InstallerUpdate> failed) { var ignored = failed.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    throw new TimeoutException();
                }
                InstallerUpdate update = await request.ConfigureAwait(true);
                // Disposal during the fetch discards the result silently.
                if (stopped) return;
                // pending is null when no newer release exists, and OfferPendingAsync then returns
                // at once.
                pending = update;
                await OfferPendingAsync().ConfigureAwait(true);
            }
            catch (Exception exception) { if (!stopped) Log("Проверка обновлений недоступна (" + exception.GetType().Name + "). Работа приложения продолжается."); }
        }

        /// <summary>
        /// Can be called again later, once idle returns true. The update is taken out of pending
        /// before the prompt, so it is offered at most once, even if prompt throws.
        /// </summary>
        public async Task OfferPendingAsync()
        {
            if (stopped || presenting || pending == null || !idle()) return;
            InstallerUpdate update = pending; pending = null; presenting = true;
            // Opens only when the prompt accepts and Dispose has not run while it awaited.
            try { if (await prompt(update).ConfigureAwait(true) && !stopped) open(update.Url); }
            catch (Exception exception) { if (!stopped) Log("Не удалось открыть страницу обновления (" + exception.GetType().Name + ")."); }
            finally { presenting = false; }
        }
        /// <summary>
        /// A throwing log callback is swallowed so reporting a failure cannot fault the caller.
        /// </summary>
        private void Log(string message) { try { log(message); } catch { } }

        public void Dispose()
        {
            // Does not cancel a running fetch or prompt; it only stops their results from being
            // used.
            stopped = true;
            pending = null;
        }
    }

    internal static class LocalStorage
    {
        public const long ReserveBytes = 16L * 1024 * 1024;
        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string directory, out ulong available, out ulong total, out ulong free);
        public static void RequireSpace(string destination, long required, string purpose, Action<string> log)
        {
            // The destination may not exist yet, so the walk climbs to the nearest existing
            // ancestor; a path whose root is missing throws.
            string directory = Path.GetFullPath(destination); while (!Directory.Exists(directory)) { DirectoryInfo parent = Directory.GetParent(directory); if (parent == null) throw new IOException("Не найден диск для локального пути: " + destination); directory = parent.FullName; }
            // available is the byte count usable by the caller, which can be lower than free.
            ulong available, total, free; if (!GetDiskFreeSpaceEx(directory, out available, out total, out free)) throw new IOException("Не удалось проверить свободное место Windows для «" + purpose + "»: " + destination + " (код " + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ").");
            CheckAvailable(destination, required, available, purpose, log);
        }
        internal static void CheckAvailable(string path, long required, ulong available, string purpose, Action<string> log = null)
        {
            // Negative sizes are rejected before the cast to ulong. The message rounds required up
            // and available down, so 1,500,000 bytes shows as 2 MiB needed and 1 MiB available.
            if (required < 0) throw new ArgumentOutOfRangeException("required"); string details = "Windows, " + purpose + ": нужно " + Math.Ceiling(required / 1048576.0).ToString("0") + " МиБ; доступно " + Math.Floor(available / 1048576.0).ToString("0") + " МиБ. Путь: " + path;
            // The check is exact in bytes, so equal amounts pass; details are logged before it in
            // either case.
            if (log != null) log(details); if (available < (ulong)required) throw new IOException("Недостаточно места на компьютере. " + details + ". Освободите место или измените расположение папки; операция остановлена до копирования.");
        }
    }
}
