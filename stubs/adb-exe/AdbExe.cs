// Stand-in for Google's adb.exe in the TalleTor payload. Under Mono it replaces its own process
// (execv) with Debian's /usr/bin/adb, so arguments, stdin, stdout, stderr (byte for byte) and the
// exit code are adb's own, and killing this process kills adb. Mono has already split the
// Windows-quoted command line into args.
using System;
using System.Runtime.InteropServices;

namespace TalleTor
{
    internal static class AdbExe
    {
        private const string RealAdb = "/usr/bin/adb";

        [DllImport("libc", SetLastError = true)]
        private static extern int execv(string path, string[] argv);

        private static int Main(string[] args)
        {
            // argv for execv: the program name, the arguments, then the terminating null.
            string[] argv = new string[args.Length + 2];
            argv[0] = "adb";
            Array.Copy(args, 0, argv, 1, args.Length);
            execv(RealAdb, argv);
            Console.Error.WriteLine("adb.exe: cannot run " + RealAdb + " (errno " + Marshal.GetLastWin32Error() + ")");
            return 1;
        }
    }
}
