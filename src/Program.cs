/*
 * Joins this computer to a tailnet using a pasted connection string, then polls Tailscale's JSON
 * status through a ConnectionMonitor until Check returns true, and then logs the computer out. A
 * refused server override exits with code 1 before the prompt appears.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;

namespace TailscalePortable {
    static class Program {
        // TailscalePortable.exe [--server https://host]
        static int Main(string[] args) {
            string serverOverride = null, server, key;
            // Any other argument list is ignored, and no override is set.
            if (args.Length == 2 && args[0] == "--server") {
                serverOverride = args[1];
                string refused = ConnectionString.CheckServer(serverOverride);
                if (refused != null) {
                    Console.WriteLine(refused);
                    return 1;
                }
            }
            Console.Write("Paste the connection string that the troubleshooter shows: ");
            // Parse returns null on success; with an override, the pasted text may be just the
            // key.
            string error = ConnectionString.Parse(Console.ReadLine(), serverOverride, out server, out key);
            if (error != null) {
                Console.WriteLine(error);
                return 1;
            }
            Tailscale("up --login-server=" + server + " --authkey=" + key, false);
            var monitor = new ConnectionMonitor(() => Tailscale("status --json", true), Console.WriteLine);
            // A false result means keep watching, and each round sleeps for Interval before the
            // next status call.
            while (!monitor.Check())
                Thread.Sleep(ConnectionMonitor.Interval);
            Tailscale("logout", false);
            Console.WriteLine("This computer needed a login for too long and was removed.");
            return 0;
        }

        // Runs the Tailscale command line; returns its standard output when captured, or null
        // when it fails or cannot be started.
        static string Tailscale(string arguments, bool capture) {
            var start = new ProcessStartInfo("tailscale", arguments) {
                UseShellExecute = false, RedirectStandardOutput = capture, RedirectStandardError = capture };
            try {
                using (Process process = Process.Start(start)) {
                    // Output is read to the end before waiting, so a child that fills the pipe
                    // cannot block both processes.
                    string output = capture ? process.StandardOutput.ReadToEnd() : null;
                    process.WaitForExit();
                    return process.ExitCode == 0 ? output : null;
                }
            } catch (Win32Exception) {
                return null;
            }
        }
    }
}
