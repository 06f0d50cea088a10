/*
 * These tests drive MainForm inside the rig window. They check that an update offer waits while
 * the form is busy and is made once when idle. They also check that a consented telemetry report
 * is written, sent, and kept even when sending fails. Private members are reached through
 * reflection: SetBusy is invoked, and the fetch delegate is read from the form's
 * StartupUpdateCheck. The rig-server stub is set back to "start 0.7.0" in finally blocks, because
 * the other tests expect that server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace TalleTor.Tests
{
    [Collection("rig")]
    public class ReportTests
    {
        private readonly RigFixture rig;
        public ReportTests(RigFixture rig) { this.rig = rig; }

        /// <summary>
        /// Binding flags for private instance members, used for SetBusy and the fetch field.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// SetBusy takes a flag and a text, and the tests always pass an empty text.
        /// </summary>
        private static void SetBusy(MainForm form, bool busy) { typeof(MainForm).GetMethod("SetBusy", Private).Invoke(form, new object[] { busy, "" }); }

        /// <summary>
        /// Walks the nested dictionaries that JavaScriptSerializer returns, one key per level. A
        /// missing key throws KeyNotFoundException.
        /// </summary>
        private static object At(object json, params string[] keys)
        {
            foreach (string key in keys) json = ((Dictionary<string, object>)json)[key];
            return json;
        }

        [Fact]
        public void UpdateIsOfferedOnceWhenIdle()
        {
            // The fetch that a real start of the window wires up, against the rig's server.
            Func<InstallerUpdate> fetch;
            // A form built with these arguments is used only to take its fetch delegate, and it is
            // disposed at once.
            using (MainForm start = new MainForm(false, true))
                fetch = (Func<InstallerUpdate>)typeof(StartupUpdateCheck).GetField("fetch", Private).GetValue(Window.Get<StartupUpdateCheck>(start, "updateCheck"));
            List<string> asked = new List<string>(), opened = new List<string>();
            // The ask delegate records each question and always answers yes, so the download
            // address reaches opened.
            Func<InstallerUpdate, Task<bool>> ask = update => { asked.Add(update.Question); return Task.FromResult(true); };
            try
            {
                rig.InWindow(form =>
                {
                    // Busy defers the offer; two idle moments then offer it once.
                    form.ConfigureUpdateCheck(fetch, ask, opened.Add);
                    // While busy, StartUpdateCheckAsync completes without asking anything.
                    SetBusy(form, true);
                    Window.Wait(form.StartUpdateCheckAsync(), 20);
                    Assert.Empty(asked);
                    SetBusy(form, false);
                    // Two idle transitions must still produce only one question.
                    SetBusy(form, false);
                    // This gives the deferred offer time to run on the window.
                    Window.Wait(Task.Delay(500), 5);
                    Assert.Equal(new[] { "Доступна версия 0.7.0. Сейчас 0.6.0. Скачать?" }, asked);
                    Assert.Equal(new[] { "https://downloads.example/downloads/TalleTor-Windows-x86-0.7.0.exe" }, opened);

                    asked.Clear();
                    // Server version 0.6.0 matches the current version, so no offer is made. A
                    // stopped server must be reported in the journal instead of asking.
                    foreach (string server in new[] { "start 0.6.0", "stop" })
                    {
                        RigFixture.Stub("rig-server", server);
                        form.ConfigureUpdateCheck(fetch, ask, opened.Add);
                        Window.Wait(form.StartUpdateCheckAsync(), 20);
                    }
                    Assert.Empty(asked);
                    Assert.Contains("Проверка обновлений недоступна", Window.Get<TextBox>(form, "journal").Text);
                });
            }
            finally { RigFixture.Stub("rig-server", "start 0.7.0"); }
        }

        [Fact]
        public void ConsentedReportIsSavedAndSent()
        {
            // The report, the sent marker holding the report id, and the diagnostic file all sit
            // in the session log folder.
            string folder = SessionLog.DirectoryPath, report = Path.Combine(folder, "telemetry-report.json"), sent = Path.Combine(folder, "telemetry-sent.txt");
            // A temporary file with arbitrary content stands for the unknown carservice original,
            // so its SHA-256 must appear in the report.
            string unknown = Path.GetTempFileName();
            File.WriteAllText(unknown, "unknown firmware file");
            Func<bool, bool> install = consent =>
            {
                // Earlier results are deleted first, so each call's return value reflects only
                // that install.
                foreach (string file in new[] { report, sent, Path.Combine(folder, "carservice-diagnostic.bin") }) File.Delete(file);
                using (AdbTransport adb = rig.Connect())
                    adb.Install(new InstallationOptions(new[] { "skip-backup", "timezone" }), ComponentAudit.Check(adb, rig.Bundle, null), "Asia/Yekaterinburg", consent, text => { });
                // Returns whether this install wrote a report.
                return File.Exists(report);
            };
            try
            {
                RigFixture.Stub("rig-device", "restart --original-carservice " + unknown);
                // Without consent no report is written. With consent the next call writes one.
                Assert.False(install(false));
                Assert.True(install(true));
                object json = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(report));
                Assert.Equal<object>("TU0000000001", At(json, "device", "serial"));
                Assert.Equal<object>("TALLETORSTANDIN01", At(json, "vehicle", "files", "vin"));
                Assert.Equal<object>("48213", At(json, "vehicle", "files", "odometerKm"));
                Assert.Equal<object>(Bundle.HashFile(unknown), At(json, "diagnostics", "carService", "sha256"));
                // telemetry-sent.txt holds exactly the reportId, and the server saved a file under
                // that id in RIG_REPORTS.
                Assert.Equal(At(json, "reportId"), File.ReadAllText(sent));
                Assert.True(File.Exists(Path.Combine(Environment.GetEnvironmentVariable("RIG_REPORTS"), "report-" + File.ReadAllText(sent) + ".json")));

                // With the server stopped, the report is still saved, the sent marker is missing
                // and a failure line is logged.
                RigFixture.Stub("rig-server", "stop");
                Assert.True(install(true));
                Assert.False(File.Exists(sent));
                Assert.Contains(rig.Log, line => line.StartsWith("Отправка отчёта не удалась."));
            }
            finally { File.Delete(unknown); RigFixture.Stub("rig-server", "start 0.7.0"); RigFixture.Stub("rig-device", "restart"); }
        }
    }
}
