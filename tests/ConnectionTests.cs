/*
 * Checks that connection strings are split into server and key or refused with a readable reason.
 * Also checks that the monitor logs each status change once and signals removal only after about
 * twenty seconds of continuous NeedsLogin.
 */
using System.Collections.Generic;
using System.Threading;
using TailscalePortable;
using Xunit;

public class ConnectionStringTests {
    [Fact]
    public void FindsServerAndKey() {
        string server, key;
        // Surrounding spaces and the slash before '#' are dropped.
        Assert.Null(ConnectionString.Parse(" https://host.example/#k1 ", null, out server, out key));
        Assert.Equal("https://host.example", server);
        Assert.Equal("k1", key);
        // With an override, bare text is taken as the key.
        Assert.Null(ConnectionString.Parse("k2", "https://other.example", out server, out key));
        Assert.Equal("https://other.example", server);
        Assert.Equal("k2", key);
    }

    [Theory]
    [InlineData(" ", "Nothing entered.")]
    [InlineData("k1", "not a connection string")]
    [InlineData("https://host.example#", "no key after '#'")]
    [InlineData("https://host.example#k 1", "contains spaces")]
    [InlineData("http://host.example#k1", "not a valid https address")]
    [InlineData("https://host.example/path#k1", "not a valid https address")]
    [InlineData("https://host.example/?q=1#k1", "not a valid https address")]
    [InlineData("https://user@host.example#k1", "not a valid https address")]
    public void RefusesWithItsReason(string input, string reason) {
        string server, key;
        Assert.Contains(reason, ConnectionString.Parse(input, null, out server, out key));
    }
}

public class ConnectionMonitorTests {
    const string Running = "{\"BackendState\":\"Running\"}";

    [Fact]
    public void LogsEachChangeOnce() {
        // The statuses are fed in order: the first Running logs nothing, a Health entry differing
        // only by a leading space counts once, and a repeated Stopped adds nothing. Empty text and
        // invalid JSON share one no-status line, and null logs another after Running has returned.
        var statuses = new[] {
            Running,
            "{\"BackendState\":\"Stopped\",\"Health\":[\"x\",\" x\"]}",
            "{\"BackendState\":\"Stopped\",\"Health\":[\"x\"]}",
            "", "not json", Running, null,
        };
        var log = new List<string>();
        var monitor = new ConnectionMonitor(new Queue<string>(statuses).Dequeue, log.Add);
        foreach (string status in statuses)
            monitor.Check();
        Assert.Equal(new[] {
            "Tailscale state: Stopped. The troubleshooter cannot reach this computer now.",
            "Warning: x",
            "Connection monitor: no status from Tailscale.",
            "Connected to the tailnet again.",
            "Cleared: x",
            "Connection monitor: no status from Tailscale.",
        }, log);
    }

    static System.Func<bool> Monitor(params string[] states) {
        var queue = new Queue<string>(states);
        // Each call takes the next state name from the queue and wraps it as status JSON; log
        // output is discarded.
        return new ConnectionMonitor(() => "{\"BackendState\":\"" + queue.Dequeue() + "\"}", s => { }).Check;
    }

    [Fact]
    public void RemovesAfterTwentySecondsOfNeedsLogin() {
        // through reaches NeedsLogin early and is still there after the sleep, so its third check
        // returns true. Stopped never counts, and back's Running resets the clock, so its later
        // NeedsLogin is too recent.
        var through = Monitor("Starting", "NeedsLogin", "NeedsLogin");
        var stopped = Monitor("Stopped", "Stopped");
        var back = Monitor("NeedsLogin", "Running", "NeedsLogin");
        Assert.False(through());
        Assert.False(through());
        Assert.False(stopped());
        Assert.False(back());
        Assert.False(back());
        Thread.Sleep(20500);
        Assert.True(through());
        Assert.False(stopped());
        Assert.False(back());
    }
}
