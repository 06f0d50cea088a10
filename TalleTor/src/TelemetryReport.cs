/*
 * Builds one JSON report of an install run in a single shared dictionary that every method writes
 * into. The constructor seeds run metadata and a placeholder vehicle error. Capture adds the
 * selected parameters and device identity, then replaces the vehicle entry with the output of a
 * collector run on the device over adb. CaptureCarServiceDiagnostic may add a diagnostics entry,
 * and Finish, which should run last, adds the result and a log tail, saves the report locally and
 * posts it. Capture, CaptureCarServiceDiagnostic and Finish catch their own exceptions and only
 * log them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace TalleTor
{
    public sealed class TelemetryReport
    {
        private const string Endpoint = "https://installer-reports.example/cgi-bin/talletor-report.cgi";
        private readonly Action<string> log;
        /// <summary>
        /// Keys are overwritten rather than merged, so a second Capture replaces the earlier
        /// vehicle, device and parameter entries.
        /// </summary>
        private readonly Dictionary<string, object> report;
        private readonly string[] selected;
        private readonly string selectedTimeZone;
        /// <summary>
        /// Serialize throws InvalidOperationException when the output would exceed MaxJsonLength,
        /// which matches the 4 MiB upload cap that Finish checks. Finish relies on that exception
        /// to fall back to dropping diagnostics.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024, RecursionLimit = 100 };

        /// <summary>
        /// The steps are cloned, so later changes to the caller's array don't reach the report, and
        /// a null array throws at Clone. The vehicle entry starts as an error, so a report finished
        /// without Capture still records that collection never ran.
        /// </summary>
        public TelemetryReport(string[] selectedSteps, Action<string> logger, string timeZone = null, bool cleanDataLocalTmp = false, bool skipBackup = false)
        {
            selected = (string[])selectedSteps.Clone();
            log = logger;
            selectedTimeZone = timeZone;
            report = new Dictionary<string, object>
            {
                { "schemaVersion", 1 },
                { "reportId", Guid.NewGuid().ToString("D") },
                { "appVersion", "0.6.0" },
                { "platform", "windows" },
                { "createdAt", DateTimeOffset.UtcNow.ToString("o") },
                { "consent", true },
                { "installOptions", new Dictionary<string, object> {
                    { "cleanDataLocalTmp", cleanDataLocalTmp },
                    { "skipBackup", skipBackup }
                } },
                { "selectedSteps", selected },
                { "vehicle", new Dictionary<string, object> { { "collectionError", "Collection did not start" } } }
            };
        }

        /// <summary>
        /// Adds diagnostics at most once, because an existing entry returns at once. A null result
        /// adds nothing, and exceptions go only to the session diagnostic log, so the caller never
        /// sees a failure.
        /// </summary>
        internal void CaptureCarServiceDiagnostic(AdbTransport adb, Bundle bundle)
        {
            if (report.ContainsKey("diagnostics")) return;
            try
            {
                Dictionary<string, object> diagnostic = adb.ReadCarServiceDiagnostic(bundle, SessionLog.DirectoryPath);
                if (diagnostic == null) return;
                report["diagnostics"] = new Dictionary<string, object> { { "carService", diagnostic } };
                log("Проверенная диагностика carService включена в согласованный отчёт.");
            }
            catch (Exception e) { SessionLog.WriteDiagnostic("Диагностика carService не получена: " + e); }
        }

        /// <summary>
        /// Writes one parameter entry per selected id, in selection order. Any exception, such as a
        /// missing catalog or a hash mismatch, turns vehicle into a collectionError with the
        /// message, but selectedParameters and device set before the failure stay in the report.
        /// </summary>
        public void Capture(AdbTransport adb, Bundle bundle)
        {
            string remoteCatalog = null;
            try
            {
                var parameters = new List<Dictionary<string, object>>();
                foreach (string id in selected)
                {
                    // Find returns the first payload with this id, or null, in which case the
                    // entry keeps only id, label and any regional value.
                    Payload payload = bundle.Manifest.files.Find(value => value.id == id);
                    Dictionary<string, object> item = new Dictionary<string, object> { { "id", id }, { "label", ComponentNames.Get(id) } };
                    if (ComponentNames.IsRegionalSetting(id)) item["value"] = RegionalSettings.InstallationValue(id, selectedTimeZone);
                    if (payload != null)
                    {
                        item["version"] = payload.version;
                        item["displayVersion"] = payload.displayVersion;
                        item["sha256"] = payload.sha256;
                        item["target"] = payload.target;
                    }
                    parameters.Add(item);
                }
                report["selectedParameters"] = parameters;
                report["device"] = adb.Identity;

                // remoteCatalog is assigned only here, so the finally block deletes the remote file
                // only once an upload may have started.
                remoteCatalog = adb.Stage + "/telemetry-readers.json";
                Payload catalog = bundle.Get("telemetry-readers");
                adb.Push(bundle.FilePath(catalog.file), remoteCatalog);
                // The hashes are compared without regard to case, so the same hex digest in upper
                // or lower case still matches, and a mismatch stops the run before the collector
                // starts on an unverified catalog.
                if (!string.Equals(adb.RemoteHash(remoteCatalog), catalog.sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Snapshot catalog upload hash mismatch");
                string runCommand = "CLASSPATH=" + AdbTransport.ShellQuote(adb.Stage + "/TalleTorHelper.jar") +
                    " app_process / WeltTelemetryCollector " + AdbTransport.ShellQuote(remoteCatalog);
                // The collector's trimmed output must be JSON, and DeserializeObject turns it into
                // dictionaries and arrays. A timeout or a parse error lands in the catch below.
                string raw = adb.Shell(runCommand, 45000).Trim();
                report["vehicle"] = json.DeserializeObject(raw);
                log("Снимок данных автомобиля подготовлен с согласия пользователя.");
            }
            catch (Exception e)
            {
                report["vehicle"] = new Dictionary<string, object> { { "collectionError", e.Message } };
                log("Не удалось полностью прочитать данные автомобиля: " + e.Message);
            }
            finally
            {
                // Cleanup errors are swallowed, so they can't replace the vehicle result or escape
                // Capture.
                if (remoteCatalog != null) { try { adb.Shell("rm -f " + AdbTransport.ShellQuote(remoteCatalog), 10000); } catch { } }
            }
        }

        /// <summary>
        /// Returns at most the last 512 KiB of the session log, with secret-looking lines redacted.
        /// FileShare.ReadWrite lets the log stay open for writing while it is read.
        /// </summary>
        private static string LogTail(string path)
        {
            using (FileStream raw = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                const int tailSize = 512 * 1024;
                // For example, a 2,000,000-byte log gives start = 2,000,000 − 524,288 = 1,475,712.
                long start = Math.Max(0, raw.Length - tailSize);
                raw.Position = start;
                using (StreamReader reader = new StreamReader(raw, Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    // A seek into the middle of the file can land inside a line or a multi-byte
                    // character, so the partial first line is dropped. If the chunk has no newline
                    // at all, nothing is kept.
                    if (start > 0)
                    {
                        int first = text.IndexOf('\n');
                        text = first < 0 ? "" : text.Substring(first + 1);
                    }
                    // Defensive redaction of lines that may carry secret material.
                    text = Regex.Replace(text, "(?im)^.*(?:PASSWORD=|Authorization:|BEGIN [A-Z ]*PRIVATE KEY).*$", "[секрет исключён]");
                    // The Cyrillic replacement text can be longer in UTF-8 than the line it
                    // replaces, so the text is measured again in bytes after redaction.
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    if (bytes.Length <= tailSize) return text;
                    int offset = bytes.Length - tailSize;
                    while (offset < bytes.Length && (bytes[offset] & 0xC0) == 0x80) offset++;
                    return Encoding.UTF8.GetString(bytes, offset, bytes.Length - offset);
                }
            }
        }

        /// <summary>
        /// Null becomes an empty string, and longer strings are cut to size UTF-16 code units.
        /// </summary>
        private static string Limited(string value, int size) { return value == null ? "" : (value.Length <= size ? value : value.Substring(0, size)); }
        /// <summary>
        /// Reads the body in 1 KiB chunks and rejects it once more than 8192 bytes have arrived.
        /// The body must be a JSON object whose id, converted to a string, equals this report's id
        /// exactly.
        /// </summary>
        private void RequireAcknowledgement(HttpWebResponse response)
        {
            using (Stream raw = response.GetResponseStream())
            using (MemoryStream data = new MemoryStream())
            {
                byte[] buffer = new byte[1024]; int read;
                while ((read = raw.Read(buffer, 0, buffer.Length)) > 0)
                {
                    data.Write(buffer, 0, read);
                    if (data.Length > 8192) throw new IOException("Oversized report acknowledgement");
                }
                Dictionary<string, object> body = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data.ToArray()));
                object id; if (body == null || !body.TryGetValue("id", out id) || !string.Equals(Convert.ToString(id), (string)report["reportId"], StringComparison.Ordinal))
                    throw new IOException("The server did not acknowledge this report");
            }
        }

        /// <summary>
        /// Never throws, because errors in building the report and in sending it are only logged.
        /// The local copy is written before any upload, so it survives a failed send.
        /// </summary>
        public void Finish(string outcome, string error, string currentStep)
        {
            try
            {
                report["result"] = new Dictionary<string, object> { { "status", outcome }, { "error", Limited(error, 16384) }, { "stage", Limited(currentStep, 1024) } };
                report["logs"] = LogTail(SessionLog.FilePath);
                report["logOriginalBytes"] = new FileInfo(SessionLog.FilePath).Length;
                // Compares the original file size with the 512 KiB tail size, so a log of exactly
                // 524,288 bytes is not marked truncated.
                report["logsTruncated"] = ((long)report["logOriginalBytes"] > 512L * 1024L);

                byte[] data = null;
                // A serialization error is tolerated only when diagnostics is present, since
                // removing it is the one fallback. Otherwise the error goes to the outer catch.
                try { data = Encoding.UTF8.GetBytes(json.Serialize(report)); }
                catch (InvalidOperationException) { if (!report.ContainsKey("diagnostics")) throw; }
                if (data == null || data.Length > 4 * 1024 * 1024)
                {
                    // When data is null, diagnostics must exist, because the catch above rethrows
                    // otherwise, so this removal always succeeds in that case.
                    if (report.Remove("diagnostics"))
                    {
                        log("Файл диагностики carService исключён из-за ограничения размера отчёта.");
                        data = Encoding.UTF8.GetBytes(json.Serialize(report));
                    }
                }
                // A report still too large after the fallback is neither saved nor sent.
                if (data.Length > 4 * 1024 * 1024) throw new IOException("Report exceeds the upload limit");

                string path = Path.Combine(SessionLog.DirectoryPath, "telemetry-report.json");
                File.WriteAllBytes(path, data);
                log("Отчёт для разработчика сохранён: " + path);

                Exception last = null;
                // Makes two attempts with no delay between them. last keeps the final error for
                // the log message, and success also writes the report id to telemetry-sent.txt.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    try
                    {
                        // The OR keeps any protocols already enabled while making sure TLS 1.2 is
                        // on.
                        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                        // The environment variable, when set, overrides the built-in endpoint.
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("TALLETOR_REPORT_ENDPOINT") ?? Endpoint);
                        request.Method = "POST"; request.ContentType = "application/json; charset=utf-8";
                        request.AllowAutoRedirect = false;
                        request.Timeout = 10000; request.ReadWriteTimeout = 10000;
                        request.ContentLength = data.Length;
                        using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            // Redirects are not followed, and only 200 or 201 followed by a
                            // matching acknowledgement counts as delivered.
                            if (response.StatusCode != HttpStatusCode.OK && response.StatusCode != HttpStatusCode.Created)
                                throw new IOException("Unexpected report response: " + response.StatusCode);
                            RequireAcknowledgement(response);
                        }
                        log("Отчёт и журнал отправлены разработчику. Номер отчёта: " + report["reportId"]);
                        File.WriteAllText(Path.Combine(SessionLog.DirectoryPath, "telemetry-sent.txt"), report["reportId"].ToString(), Encoding.UTF8);
                        return;
                    }
                    catch (Exception e) { last = e; }
                }
                log("Отправка отчёта не удалась. Локальная копия сохранена. " + last.Message);
            }
            catch (Exception e) { log("Не удалось подготовить отчёт. Установка обработана независимо: " + e.Message); }
        }
    }
}
