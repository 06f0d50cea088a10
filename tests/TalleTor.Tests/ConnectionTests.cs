/*
 * Checks the ADB connection layer against the rig device: identity and root after connect, the
 * forms that silent addresses and failing shell commands take, hash-checked pulls, refusal of a
 * different head unit, the network scan, and the root console in the main window. Unlike the other
 * classes in the "rig" collection, it does not restart the device for every test. Only
 * VerifyIdentityRefusesAnotherHeadUnit changes the device, and it restores it in a finally block.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace TalleTor.Tests
{
    [Collection("rig")]
    public class ConnectionTests
    {
        private readonly RigFixture rig;
        public ConnectionTests(RigFixture rig) { this.rig = rig; }

        [Fact]
        public void ConnectReadsIdentityAndRoot()
        {
            using (AdbTransport adb = rig.Connect())
            {
                Assert.Equal("CQ1301", adb.Identity.model);
                Assert.Equal("TU0000000001", adb.Identity.serial);
                Assert.Equal("HeadUnit/full_j6headunit/j6headunit:6.0.1/M4B30Z/29:user/dev-keys", adb.Identity.fingerprint);
                // Serial is the rig address with port 5555 appended, and id -u printing 0 shows
                // the shell runs as root.
                Assert.Equal("192.168.77.2:5555", adb.Serial);
                Assert.Equal("0", adb.Shell("id -u", 10000).Trim());
            }
        }

        [Fact]
        public void SilentAddressFailsWithAMessage()
        {
            // No device answers at this address, so Connect must throw IOException; the message
            // names the address with the port it appended.
            IOException failure = Assert.Throws<IOException>(() => new AdbTransport(rig.Bundle, line => { }).Connect("192.168.77.3"));
            Assert.StartsWith("ГУ 192.168.77.3:5555 не ответила по ADB", failure.Message);
        }

        [Fact]
        public void RemoteFailuresKeepTheirForms()
        {
            using (AdbTransport adb = rig.Connect())
            {
                // A non-zero exit such as 3 surfaces as IOException, and the message keeps the
                // partial output after the "ADB: " prefix.
                IOException failed = Assert.Throws<IOException>(() => adb.Shell("echo partial; exit 3", 10000));
                Assert.StartsWith("ADB: partial", failed.Message);
                // A killed shell is reported through a separate exception type; 137 is 128 plus
                // signal 9, carried in ExitStatus.
                ProcessInterruptedException killed = Assert.Throws<ProcessInterruptedException>(() => adb.Shell("sh -c 'kill -9 $$'", 10000));
                Assert.Equal(137, killed.ExitStatus);
            }
        }

        [Fact]
        public void PullRefusesAChangedFile()
        {
            string local = Path.GetTempFileName();
            File.WriteAllText(local, "transfer check");
            using (AdbTransport adb = rig.Connect())
            {
                adb.Push(local, "/data/local/tmp/transfer-check");
                string back = local + ".back";
                // Pull takes the expected hash and length; with the local file's true values, the
                // copy arrives unchanged.
                adb.Pull("/data/local/tmp/transfer-check", back, Bundle.HashFile(local), new FileInfo(local).Length);
                Assert.Equal(File.ReadAllText(local), File.ReadAllText(back));
                // A hash that differs from the file's makes Pull throw instead of accepting the
                // file.
                Assert.Throws<IOException>(() => adb.Pull("/data/local/tmp/transfer-check", back, new string('0', 64), new FileInfo(local).Length));
            }
        }

        [Fact]
        public void VerifyIdentityRefusesAnotherHeadUnit()
        {
            using (AdbTransport adb = rig.Connect())
            {
                // The device restarts under another serial; a fresh connection waits for it, and
                // then the earlier adb, which connected to TU0000000001, must refuse it.
                RigFixture.Stub("rig-device", "restart --serial TU0000000002");
                try
                {
                    new AdbTransport(rig.Bundle, line => { }).Connect(RigFixture.Ip);
                    Assert.Throws<IOException>(() => adb.VerifyIdentity());
                }
                finally { RigFixture.Stub("rig-device", "restart"); }
            }
        }

        [Fact]
        public void ScanFindsTheHeadUnit()
        {
            List<string> found = new List<string>();
            // The found callback may run concurrently, hence the lock; Wait blocks until the scan
            // task ends, and exactly the rig address must be found.
            NetworkScanner.Scan(line => { }, address => { lock (found) found.Add(address); }).Wait();
            Assert.Equal(new[] { RigFixture.Ip }, found);
        }

        [Fact]
        public void ConsoleRunsThroughTheWindow()
        {
            rig.InWindow(form =>
            {
                Window.Get<TextBox>(form, "ip").Text = RigFixture.Ip;
                Window.Find<TextBox>(form, "root-command").Text = "id -u; echo привет; ls /nonexistent";
                // Blocks on the console task with 120 as the limit passed to Window.Wait.
                Window.Wait(form.RunRootConsole(), 120);
                string output = Window.Find<TextBox>(form, "root-output").Text;
                // Line endings are normalised to CRLF so the check holds whether output uses LF or
                // CRLF: 0 from id -u followed by the echoed line.
                Assert.Contains("0\r\nпривет", output.Replace("\r\n", "\n").Replace("\n", "\r\n"));
                Assert.Contains("nonexistent", output);
                // The failing ls makes the final status non-zero, so the [exit: n] trailer appears
                // and is not [exit: 0].
                Assert.Contains("[exit: ", output);
                Assert.DoesNotContain("[exit: 0]", output);
                // Console output must not be copied into the session log file.
                Assert.DoesNotContain("привет", File.ReadAllText(SessionLog.FilePath));
            });
        }
    }
}
