/*
 * Watches a status JSON supplied by a callback and turns changes in it into log lines, and checks
 * connection strings typed by the user. ConnectionMonitor.Check is meant to be polled repeatedly:
 * it finds sleep gaps by comparing two clocks, parses the status, logs transitions of the backend
 * state and of the health messages, and reports when a NeedsLogin state has lasted long enough.
 * All its memory lives in the instance fields, so one instance must be reused across polls.
 * ConnectionString.Parse splits pasted text into server and key and validates the server with
 * CheckServer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace TailscalePortable {
    internal sealed class ConnectionMonitor {
        public static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// A gap must exceed 20 s of sleep before it is logged, so ordinary scheduling jitter
        /// between polls stays silent.
        /// </summary>
        static readonly TimeSpan SleepThreshold = TimeSpan.FromSeconds(20);
        static readonly TimeSpan RemovedAfter = TimeSpan.FromSeconds(20);
        readonly Func<string> _statusJson;
        readonly Action<string> _log;
        /// <summary>
        /// Set after a failed parse so the "no status" line is logged once per outage rather than
        /// on every poll.
        /// </summary>
        bool _noStatusReported;
        ulong _lastTicks = NativeMethods.GetTickCount64();
        ulong _lastUnbiased = UnbiasedMs();
        /// <summary>
        /// Starting at "Running" means the first poll logs nothing if Tailscale is running, but
        /// logs any other state.
        /// </summary>
        string _state = "Running";
        /// <summary>
        /// MinValue means "not set"; it keeps the moment the state first left Running.
        /// </summary>
        DateTime _notRunningSince = DateTime.MinValue;
        // The situation the background agent already reported, so that each one is logged
        // once when it starts and once when it goes away, not on every poll.
        HashSet<string> _warnings = new HashSet<string>();

        public ConnectionMonitor(Func<string> statusJson, Action<string> log) {
            _statusJson = statusJson;
            _log = log;
        }

        // Called every few seconds. Returns true once the computer has needed a login for
        // a while: the caller removes the computer.
        public bool Check() {
            ulong ticks = NativeMethods.GetTickCount64(), unbiased = UnbiasedMs();
            // The tick count keeps counting during sleep while unbiased time does not, so the
            // difference is the time spent asleep. Example: ticks advanced 65000 ms and unbiased
            // 5000 ms gives 60000, logged as "1m0s".
            long asleep = (long)(ticks - _lastTicks - (unbiased - _lastUnbiased));
            if (asleep > SleepThreshold.TotalMilliseconds) {
                DateTime now = DateTime.Now;
                DateTime since = now.AddMilliseconds(-asleep);
                _log("This computer was asleep from " + since.ToString("HH:mm:ss") + " to " +
                    now.ToString("HH:mm:ss") + " (" + FormatDuration(TimeSpan.FromMilliseconds(asleep)) +
                    "). The connection comes back by itself if this was short.");
            }
            // Both baselines move on every poll, even when nothing was logged, so each sleep is
            // reported only once.
            _lastTicks = ticks;
            _lastUnbiased = unbiased;

            string state;
            List<string> health;
            if (!TryParse(_statusJson(), out state, out health)) {
                if (!_noStatusReported)
                    _log("Connection monitor: no status from Tailscale.");
                _noStatusReported = true;
                return false;
            }
            _noStatusReported = false;

            if (state != _state) {
                if (state == "Running") {
                    _log("Connected to the tailnet again.");
                    // Back in Running, the NeedsLogin clock is cleared.
                    _notRunningSince = DateTime.MinValue;
                } else {
                    _log("Tailscale state: " + state + ". The troubleshooter cannot reach this computer now.");
                    // Only set if unset, so passing through several non-Running states keeps the
                    // earliest time.
                    if (_notRunningSince == DateTime.MinValue)
                        _notRunningSince = DateTime.UtcNow;
                }
                _state = state;
            }

            var current = new HashSet<string>();
            foreach (string message in health) {
                string m = message.Trim();
                // Messages are trimmed and deduplicated; Add returns false for a repeat within the
                // same poll.
                if (current.Add(m) && !_warnings.Contains(m))
                    _log("Warning: " + m);
            }
            foreach (string m in _warnings)
                if (!current.Contains(m))
                    _log("Cleared: " + m);
            // Replacing the set is what lets a message that disappears be logged as cleared
            // exactly once.
            _warnings = current;

            // The 20 s counts from first leaving Running, not from entering NeedsLogin, so a
            // NeedsLogin reached after another state may trigger at once.
            return _state == "NeedsLogin" && _notRunningSince != DateTime.MinValue &&
                DateTime.UtcNow - _notRunningSince >= RemovedAfter;
        }

        /// <summary>
        /// Fails when the text is blank, is not a JSON object, or lacks a string BackendState;
        /// Health is optional and its non-string entries are skipped.
        /// </summary>
        static bool TryParse(string json, out string backendState, out List<string> health) {
            backendState = null;
            health = new List<string>();
            if (string.IsNullOrWhiteSpace(json))
                return false;
            try {
                var obj = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                object v;
                if (obj == null || !obj.TryGetValue("BackendState", out v) || !(v is string))
                    return false;
                backendState = (string)v;
                if (obj.TryGetValue("Health", out v) && v is IEnumerable && !(v is string))
                    foreach (object item in (IEnumerable)v)
                        if (item is string)
                            health.Add((string)item);
                return true;
            } catch (ArgumentException) {
                return false;
            } catch (InvalidOperationException) {
                return false;
            }
        }

        /// <summary>
        /// If the unbiased clock is unavailable the tick count is used, so both clocks match and no
        /// sleep is ever detected.
        /// </summary>
        static ulong UnbiasedMs() {
            ulong t;
            // Unbiased interrupt time is in 100 ns units, the same as a TimeSpan's ticks.
            return NativeMethods.QueryUnbiasedInterruptTime(out t) ? t / TimeSpan.TicksPerMillisecond :
                NativeMethods.GetTickCount64();
        }

        /// <summary>
        /// Fractions of a second are dropped; 3725 s gives "1h2m5s", 45.9 s gives "45s".
        /// </summary>
        static string FormatDuration(TimeSpan d) {
            if (d.TotalHours >= 1) return string.Format("{0}h{1}m{2}s", (int)d.TotalHours, d.Minutes, d.Seconds);
            if (d.TotalMinutes >= 1) return string.Format("{0}m{1}s", d.Minutes, d.Seconds);
            return string.Format("{0}s", d.Seconds);
        }
    }

    // Finds the server and the key in what the other computer displays. The whole
    // thing can be pasted, or the key alone when the server is already known.
    static class ConnectionString {
        // Returns null when server and key were found; otherwise the reason.
        public static string Parse(string input, string serverOverride, out string server,
                                   out string key) {
            server = null;
            key = null;
            input = (input ?? "").Trim();
            if (input.Length == 0)
                return "Nothing entered.";
            // The last '#' is used, so any '#' earlier in the text stays in the server part.
            int i = input.LastIndexOf('#');
            if (i < 0) {
                if (serverOverride == null)
                    return "That is not a connection string. Paste the whole string from the " +
                        "troubleshooter (server#key).";
                server = serverOverride;
                key = input;
            } else {
                // A given server override replaces whatever precedes the '#'; otherwise an empty
                // server part fails CheckServer below.
                server = serverOverride ?? input.Substring(0, i).Trim();
                key = input.Substring(i + 1).Trim();
            }
            if (key.Length == 0)
                return "The connection string has no key after '#'.";
            foreach (char c in key)
                if (char.IsWhiteSpace(c))
                    return "The key contains spaces. Paste the string again, in one piece.";
            string error = CheckServer(server);
            if (error != null)
                return error;
            server = server.TrimEnd('/');
            return null;
        }

        /// <summary>
        /// Accepts only an absolute https address with a host and no path beyond "/", no query and
        /// no user info; returns null when valid.
        /// </summary>
        public static string CheckServer(string server) {
            Uri uri;
            if (!Uri.TryCreate(server, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps ||
                uri.Host.Length == 0 || uri.AbsolutePath != "/" || uri.Query.Length > 0 ||
                uri.UserInfo.Length > 0)
                return "The server in the connection string is not a valid https address: " + server;
            return null;
        }
    }
}
