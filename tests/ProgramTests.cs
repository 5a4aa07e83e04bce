/*
 * Runs the built program under mono with TAILSCALE_STUB_DIR set to a fresh temp directory and
 * pastes a connection string. It expects exit code 0 once the state file says NeedsLogin, with up
 * first and logout last in the calls file.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using TailscalePortable;
using Xunit;

public class ProgramTests {
    [Fact]
    public void JoinsMonitorsAndRemovesAfterNeedingALogin() {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        var start = new ProcessStartInfo("mono", "\"" + typeof(ConnectionMonitor).Assembly.Location + "\"") {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.EnvironmentVariables["TAILSCALE_STUB_DIR"] = dir;
        using (Process program = Process.Start(start)) {
            program.StandardInput.WriteLine("https://host.example/#k1");
            // Waits up to ten seconds (100 × 100 ms) for the state file to appear before
            // overwriting it.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(dir, "state")); i++)
                Thread.Sleep(100);
            File.WriteAllText(Path.Combine(dir, "state"), "NeedsLogin");
            // The 60-second limit leaves room for the twenty seconds of NeedsLogin.
            Assert.True(program.WaitForExit(60000));
            string output = program.StandardOutput.ReadToEnd();
            Assert.Equal(0, program.ExitCode);
            Assert.Contains("Tailscale state: NeedsLogin.", output);
            Assert.Contains("removed", output);
        }
        string[] calls = File.ReadAllLines(Path.Combine(dir, "calls"));
        Assert.Equal("up --login-server=https://host.example --authkey=k1", calls[0]);
        Assert.Equal("logout", calls[calls.Length - 1]);
    }
}
