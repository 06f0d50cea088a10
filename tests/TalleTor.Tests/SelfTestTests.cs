/*
 * Runs the built TalleTor.exe under mono as a separate process with a command-line option and an
 * output path, then checks what it wrote: a self-test result or a window preview image. Start
 * names a unique temporary file, waits for the process to exit, and requires exit code 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TalleTor.Tests
{
    /// <summary>
    /// Starts TalleTor.exe the way a user does, so Program.Main runs in a process of its own.
    /// </summary>
    public class SelfTestTests
    {
        private static string Start(string option, string extension)
        {
            // A GUID makes the output name unique, so repeated runs never read a stale file.
            string output = Path.Combine(Path.GetTempPath(), "talletor-" + Guid.NewGuid().ToString("N") + extension);
            // Both the assembly path and the output path are quoted, so spaces in them survive
            // argument splitting.
            using (Process process = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Bundle).Assembly.Location + "\" " + option + " \"" + output + "\"") { UseShellExecute = false }))
            {
                // The process gets up to 300000 ms, which is five minutes, to exit.
                Assert.True(process.WaitForExit(300000));
                // On a non-zero exit code, the failure message shows whatever the process wrote,
                // or "no output".
                Assert.True(process.ExitCode == 0, File.Exists(output) ? File.ReadAllText(output) : "no output");
            }
            return output;
        }

        [Fact]
        public void SelfTestThroughMainWritesPass()
        {
            string text = File.ReadAllText(Start("--self-test", ".txt"));
            Assert.True(text.StartsWith("PASS"), text);
        }

        [Fact]
        public void PreviewWritesTheWindowAsPng()
        {
            // The PNG must be at least 800 × 520 pixels.
            using (var image = new System.Drawing.Bitmap(Start("--preview", ".png"))) Assert.True(image.Width >= 800 && image.Height >= 520);
        }
    }
}
