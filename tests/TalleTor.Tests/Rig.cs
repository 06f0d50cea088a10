using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace TalleTor.Tests
{
    /// <summary>
    /// The payload and the head-unit stand-in of stubs/rig, shared by every test that talks to a
    /// head unit. The tests run inside the rig (build.sh test).
    /// </summary>
    public sealed class RigFixture : IDisposable
    {
        public const string Ip = "192.168.77.2";
        public readonly Bundle Bundle;
        public readonly List<string> Log = new List<string>();

        public RigFixture()
        {
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RIG_DEVICE")), "run the tests inside stubs/rig");
            SessionLog.Initialize();
            Bundle = new Bundle();
        }

        public string Device(string path) { return Path.Combine(Environment.GetEnvironmentVariable("RIG_DEVICE"), path.TrimStart('/')); }

        /// <summary>
        /// The installer's session folders left in the head unit's /data/local/tmp.
        /// </summary>
        public string[] Stages() { return Directory.GetDirectories(Device("data/local/tmp"), "talletor-*"); }

        public static readonly string BackupRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "TalleTorBackups");

        /// <summary>
        /// The folders under root, none when it does not exist yet.
        /// </summary>
        public static string[] Folders(string root) { return Directory.Exists(root) ? Directory.GetDirectories(root) : new string[0]; }

        public AdbTransport Connect()
        {
            AdbTransport adb = new AdbTransport(Bundle, line => { lock (Log) Log.Add(line); });
            adb.Connect(Ip);
            adb.EnsureRoot();
            return adb;
        }

        /// <summary>
        /// Runs a rig command (rig-device, rig-server) from stubs/ and waits for it.
        /// </summary>
        public static string Stub(string name, string arguments)
        {
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(stubs, name), arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, name + " " + arguments + ": " + output);
                return output;
            }
        }

        /// <summary>
        /// Shows the window with the extracted payload and runs the check on its message loop.
        /// </summary>
        public void InWindow(Action<MainForm> check)
        {
            using (MainForm form = new MainForm(false))
            {
                Exception failure = null;
                form.Shown += delegate
                {
                    form.BeginInvoke((Action)delegate
                    {
                        try { Window.Set(form, "bundle", Bundle); Window.Set(form, "loaded", true); check(form); }
                        catch (Exception e) { failure = e; }
                        finally { Window.Set(form, "bundle", null); form.Close(); }
                    });
                };
                // A window that never shows its first frame ends the test instead of the run.
                using (new System.Threading.Timer(delegate { failure = failure ?? new TimeoutException("window check timed out"); form.BeginInvoke((Action)form.Close); }, null, 600000, System.Threading.Timeout.Infinite))
                    Application.Run(form);
                if (failure != null) throw new Exception("window check failed", failure);
            }
        }

        public void Dispose() { Bundle.Dispose(); }
    }

    [CollectionDefinition("rig")]
    public sealed class RigCollection : ICollectionFixture<RigFixture> { }

    internal static class Window
    {
        const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        public static T Get<T>(MainForm form, string field) { return (T)typeof(MainForm).GetField(field, Private).GetValue(form); }
        public static void Set(MainForm form, string field, object value) { typeof(MainForm).GetField(field, Private).SetValue(form, value); }
        public static T Find<T>(MainForm form, string name) where T : Control { return (T)form.Controls.Find(name, true)[0]; }

        /// <summary>
        /// Pumps the message loop until the task ends, so its UI continuations can run.
        /// </summary>
        public static void Wait(System.Threading.Tasks.Task task, int seconds)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!task.IsCompleted && DateTime.UtcNow < deadline) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
            Assert.True(task.IsCompleted, "timed out");
            task.GetAwaiter().GetResult();
        }
    }
}
