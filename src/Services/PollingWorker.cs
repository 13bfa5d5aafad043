/*
 * Runs the background loop that drives data collection. Every five seconds it checks whether
 * polling is on and the refresh interval has passed, runs a refresh cycle if so, and then
 * broadcasts a status summary to all hub clients. A refresh cycle takes the computer list from
 * CollectorState and gathers sessions per computer through MonitoringService. It then optionally
 * adds bandwidth figures, writes state, audit events and metrics, and broadcasts a full snapshot.
 * Session audit events come from comparing each cycle's sessions with the previous cycle's, which
 * are held in _prevSessions.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Hosting;
using FenleLio.RDSM.DataCollector.Hubs;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Hubs;
using FenleLio.RDSM.Shared.Models;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.DataCollector.Services;

public class PollingWorker : BackgroundService
{
    private readonly IHubContext<RdsmHub, IRdsmHubClient> _hub;
    private readonly DatabaseService _db;
    private readonly CollectorState _state;
    /// <summary>
    /// Held for the whole refresh cycle and tried with a zero timeout, so an overlapping call skips
    /// the cycle instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    // Previous cycle's session dictionary for detecting session events
    private Dictionary<string, UserSession> _prevSessions = new();

    public PollingWorker(IHubContext<RdsmHub, IRdsmHubClient> hub, DatabaseService db, CollectorState state)
    {
        _hub = hub; _db = db; _state = state;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _state.ReloadGroups(_db);

        // AutoStart: if enabled, begin polling immediately on service start.
        _state.IsPolling = _state.Settings.AutoStart;

        DateTime lastRefreshAt = DateTime.MinValue;
        bool wasPolling = false;

        while (!stoppingToken.IsCancellationRequested)
        {
            // Run a refresh if polling is on and enough time has passed.
            if (_state.IsPolling)
            {
                // True on the first tick after polling turns on, which forces an immediate refresh
                // regardless of elapsed time.
                bool justStarted = !wasPolling;
                // Intervals under 10 s are raised to 10. The loop wakes every 5 s and elapsed
                // counts from the end of the last cycle, so the real period rounds up to a 5 s
                // step: with 12 s, the refresh comes on the tick 15 s after the previous cycle
                // ended.
                int interval = Math.Max(10, _state.Settings.RefreshIntervalSeconds);
                double elapsed = (DateTime.UtcNow - lastRefreshAt).TotalSeconds;

                if (justStarted || elapsed >= interval)
                {
                    await RunRefreshCycleAsync(stoppingToken);
                    lastRefreshAt = DateTime.UtcNow;
                }
            }

            // Recorded after the refresh check, so turning polling off and on again yields
            // justStarted on the next tick.
            wasPolling = _state.IsPolling;

            // Pushed on every tick, including while polling is off, so clients see counters and
            // admins change between refreshes.
            await PushStatusAsync();

            // Wake‑up tick: check frequently for cancellation and deadline.
            try { await Task.Delay(5000, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task RunRefreshCycleAsync(CancellationToken ct)
    {
        // With a zero timeout, a call that finds the semaphore already held returns at once
        // without queueing.
        if (!await _lock.WaitAsync(0)) return;
        try
        {
            var computers = _state.GetComputers();
            // Returning here still passes through finally, so the semaphore is released.
            if (computers.Count == 0) return;

            // ── Collect sessions ────────────────────────────────────────────
            var results = await Task.WhenAll(
                computers.Select(c => MonitoringService.RefreshComputerAsync(c)));

            // Flattened across all computers; this single list feeds the state update, bandwidth,
            // audit, metrics and the snapshot.
            var allSessions = results.SelectMany(s => s).ToList();
            _state.UpdateSessionStateTimes(allSessions);

            // ── Bandwidth (only when interval >= 30s) ───────────────────────
            // Uses 3 calibration samples.
            if (_state.Settings.RefreshIntervalSeconds >= 30)
            {
                try
                {
                    var bw = await MonitoringService.GetBandwidthAsync(allSessions, 3);
                    foreach (var s in allSessions)
                    {
                        // Uses the same computer|username|sessionId shape as the audit keys.
                        // Sessions with no matching entry keep their bandwidth values unchanged.
                        string key = $"{s.ComputerName}|{s.Username}|{s.SessionId}";
                        if (bw.TryGetValue(key, out var speeds))
                        {
                            s.BandwidthSentMBps = speeds.Sent;
                            s.BandwidthRecvMBps = speeds.Recv;
                        }
                    }
                }
                catch { /* bandwidth failure must not abort the refresh cycle */ }
            }

            // The state is updated before auditing and metrics, so a failure later in the cycle
            // still leaves the new data in CollectorState.
            _state.UpdateComputersAndSessions(computers, allSessions);
            _state.LastRefresh = DateTime.UtcNow;

            // ── Audit: detect session events ───────────────────────────────
            DetectSessionEvents(allSessions);

            // ── Store metrics ───────────────────────────────────────────────
            try
            {
                _db.InsertComputerMetrics(computers);
                _db.InsertSessionMetrics(allSessions);
            }
            catch { /* Telemetry failure must never abort the refresh cycle */ }

            var snapshot = new DataSnapshot
            {
                Timestamp = _state.LastRefresh, Computers = computers, Sessions = allSessions,
                Groups = _state.GetGroupNames()
            };
            await _hub.Clients.All.ReceiveSnapshot(snapshot);
        }
        catch (Exception ex)
        {
            // Any other failure ends the cycle without a broadcast. Because lastRefreshAt is still
            // set afterwards, the next attempt waits a full interval.
            Console.Error.WriteLine($"[PollingWorker] Refresh cycle failed: {ex.Message}");
        }
        finally { _lock.Release(); }
    }

    // ── Session event detection ─────────────────────────────────────────────

    private void DetectSessionEvents(List<UserSession> current)
    {
        try
        {
            // Only Active, Idle and Disconnected sessions are tracked, so a session that moves to
            // any other state counts as gone at the next comparison. A duplicate key makes
            // ToDictionary throw, and the empty catch then leaves _prevSessions as it was.
            var curDict = current
                .Where(s => s.State is SessionState.Active or SessionState.Idle or SessionState.Disconnected)
                .ToDictionary(s => $"{s.ComputerName}|{s.Username}|{s.SessionId}", s => s);

            // Detect new logons
            foreach (var kvp in curDict)
            {
                if (!_prevSessions.ContainsKey(kvp.Key))
                {
                    var s = kvp.Value;
                    _db.WriteAudit("System", AuditAction.SessionLogon, s.Username,
                        $"Computer: {s.ComputerName}, Session: {s.SessionId}, Logon: {s.LogonTime}");
                }
            }

            // Detect logoffs and disconnect state changes
            foreach (var prev in _prevSessions)
            {
                var s = prev.Value;

                // A gone session is logged by its last known state: one last seen Disconnected is
                // logged as a disconnect and anything else as a logoff. When StateSince is set,
                // the time spent in that last state is added.
                if (!curDict.TryGetValue(prev.Key, out var cur))
                {
                    // Session disappeared
                    string dur = s.StateSince.HasValue ? ", Duration: " + FormatDuration(DateTime.UtcNow - s.StateSince.Value) : "";
                    var action = s.State == SessionState.Disconnected ? AuditAction.SessionDisconnect : AuditAction.SessionLogoff;
                    _db.WriteAudit("System", action, s.Username,
                        $"Computer: {s.ComputerName}, Session: {s.SessionId}{dur}");
                    continue;
                }

                // Detect disconnect transition
                if ((s.State == SessionState.Active || s.State == SessionState.Idle)
                    && cur.State == SessionState.Disconnected)
                {
                    _db.WriteAudit("System", AuditAction.SessionDisconnect, cur.Username,
                        $"Computer: {cur.ComputerName}, Session: {cur.SessionId}");
                }
            }

            // Replaced only after both passes succeed, and becomes the baseline for the next
            // cycle. On the first cycle the baseline is empty, so every tracked session is logged
            // as a logon.
            _prevSessions = curDict;
        }
        catch { }
    }

    /// <summary>
    /// For example, 40 seconds gives "&lt; 1m", 45 minutes gives "45m", and 26 hours 3 minutes
    /// gives "26h 3m", since hours use the total and minutes only the remainder.
    /// </summary>
    private static string FormatDuration(TimeSpan span)
    {
        if (span.TotalMinutes < 1) return "< 1m";
        if (span.TotalHours < 1) return $"{(int)span.TotalMinutes}m";
        return $"{(int)span.TotalHours}h {span.Minutes}m";
    }

    private async Task PushStatusAsync()
    {
        try
        {
            var status = new CollectorStatus
            {
                LastRefresh    = _state.LastRefresh,
                IsPolling      = _state.IsPolling,
                ConnectedClients = _state.ConnectedClientCount,
                TotalComputers = _state.ComputerCount,
                OnlineComputers= _state.OnlineComputerCount,
                TotalSessions  = _state.SessionCount,
                ConnectedAdmins = _state.GetAdmins()
            };
            // Broadcast to all clients; failures are swallowed so that a send error never stops
            // the polling loop.
            await _hub.Clients.All.ReceiveStatus(status);
        }
        catch { }
    }
}
