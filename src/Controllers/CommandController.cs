/*
 * Runs administrative actions against remote session hosts and wraps each outcome in a
 * CommandResult inside a 200 response. Messaging, disconnect and reset validate the computer name,
 * call a Windows command-line tool through PowerShellService, turn a nonzero exit code into a
 * failure, and write an audit entry. Refresh re-queries the chosen computers, merges the results
 * into CollectorState's current snapshot, and broadcasts the merged snapshot to every hub client.
 * Process listing and termination go to the remote machine over WMI; listing samples CPU time
 * twice to derive a usage percentage.
 */
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using FenleLio.RDSM.DataCollector.Services;
using FenleLio.RDSM.DataCollector.Hubs;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Hubs;
using FenleLio.RDSM.Shared.Models;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.DataCollector.Controllers;

[ApiController]
[Authorize]
[Route("api/commands")]
public class CommandController : ControllerBase
{
    private readonly CollectorState                               _state;
    private readonly DatabaseService                              _db;
    private readonly IHubContext<RdsmHub, IRdsmHubClient>         _hub;

    private string AdminUser => User.Identity?.Name ?? "Unknown";

    public CommandController(
        CollectorState state,
        DatabaseService db,
        IHubContext<RdsmHub, IRdsmHubClient> hub)
    {
        _state = state;
        _db    = db;
        _hub   = hub;
    }

    /// <summary>
    /// Allows only letters, digits, dot, underscore and hyphen, so no spaces or quotes can reach
    /// the argument strings built below. Null or empty fails.
    /// </summary>
    private static bool IsValidComputerName(string? computer)
        => !string.IsNullOrEmpty(computer) && Regex.IsMatch(computer, @"^[A-Za-z0-9._-]+$");

    [HttpPost("message")]
    public async Task<IActionResult> SendComputerMessage([FromBody] ComputerMessageRequest req)
    {
        // An invalid name still returns 200 with a failed CommandResult, so callers must check
        // Success rather than the HTTP status.
        if (!IsValidComputerName(req.Computer))
            return Ok(CommandResult.Fail("Invalid computer name"));

        // Double quotes become single quotes because the message is wrapped in double quotes in
        // the msg.exe arguments. A null message stays null and is interpolated as empty.
        var safeMessage = req.Message?.Replace("\"", "'");

        // The asterisk targets every session on the server, the message is shown for 60 seconds,
        // and 15000 is passed as the timeout.
        var (_, error, exitCode) = await PowerShellService.RunCommandAsync(
            "msg.exe", $"* /server:{req.Computer} /time:60 \"{safeMessage}\"", 15000);

        // The returned error text is preferred. When it is empty, the exit code is reported
        // instead, e.g. "Exit code 1".
        var result = exitCode == 0
            ? CommandResult.Ok()
            : CommandResult.Fail(string.IsNullOrEmpty(error) ? $"Exit code {exitCode}" : error);

        // The audit details keep the first 120 characters of the message as received, not the
        // quote-replaced text.
        _db.WriteAudit(AdminUser, AuditAction.ComputerMessaged, req.Computer,
            req.Message.Substring(0, Math.Min(120, req.Message.Length)),
            result.Success, result.ErrorMessage);

        return Ok(result);
    }

    [HttpPost("refresh")]
    public async Task<IActionResult> RefreshComputers([FromBody] RefreshComputersRequest req)
    {
        var current = _state.GetComputers();
        // An empty request list means refresh every tracked computer. Otherwise names match
        // case-insensitively, and any name that is not currently tracked is ignored.
        var toRefresh = req.Computers.Count == 0
            ? current
            : current.Where(c => req.Computers.Contains(c.Name, StringComparer.OrdinalIgnoreCase)).ToList();

        if (toRefresh.Count == 0)
            return Ok(CommandResult.Ok());

        // All computers are refreshed concurrently, and their per-computer session lists are
        // flattened into one list.
        var freshSessions = (await Task.WhenAll(
            toRefresh.Select(c => MonitoringService.RefreshComputerAsync(c))))
            .SelectMany(s => s)
            .ToList();

        // The snapshot is taken again after the awaits, so the merge is applied to whatever state
        // exists once the refresh has finished.
        var (snapshotComputers, oldSessions) = _state.GetSnapshot();
        var refreshedNames = toRefresh.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Each snapshot computer is replaced by its matching entry from toRefresh when there is
        // one, keeping the snapshot order. Computers that were not refreshed keep their snapshot
        // entry.
        var updatedComputers = snapshotComputers.Select(c =>
            toRefresh.FirstOrDefault(r => r.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase)) ?? c
        ).ToList();

        // All old sessions of the refreshed computers are dropped in favour of the fresh ones, so
        // a session that has ended disappears. Sessions on other computers are kept as they were.
        var mergedSessions = oldSessions
            .Where(s => !refreshedNames.Contains(s.ComputerName))
            .Concat(freshSessions)
            .ToList();

        // State is updated before the broadcast, so the snapshot clients receive matches
        // LastRefresh and any later read of CollectorState.
        _state.UpdateComputersAndSessions(updatedComputers, mergedSessions);
        _state.LastRefresh = DateTime.UtcNow;

        var snapshot = new DataSnapshot
        {
            Timestamp  = _state.LastRefresh,
            Computers  = updatedComputers,
            Sessions   = mergedSessions,
            Groups     = _state.GetGroupNames(),
        };

        // Every connected client receives the full merged snapshot, not just the refreshed
        // computers.
        await _hub.Clients.All.ReceiveSnapshot(snapshot);

        return Ok(CommandResult.Ok());
    }

    [HttpPost("disconnect")]
    public async Task<IActionResult> DisconnectSession([FromBody] SessionActionRequest req)
    {
        if (!IsValidComputerName(req.Computer))
            return Ok(CommandResult.Fail("Invalid computer name"));

        // tsdiscon.exe disconnects the session but leaves it running, while ResetSession uses
        // rwinsta.exe to end it; both pass 10000 as the timeout.
        var (_, error, exitCode) = await PowerShellService.RunCommandAsync(
            "tsdiscon.exe", $"{req.SessionId} /server:{req.Computer}", 10000);

        var result = exitCode == 0
            ? CommandResult.Ok()
            : CommandResult.Fail(string.IsNullOrEmpty(error) ? $"Exit code {exitCode}" : error);

        _db.WriteAudit(AdminUser, AuditAction.SessionDisconnected, req.Computer,
            $"Session {req.SessionId}", result.Success, result.ErrorMessage);

        return Ok(result);
    }

    [HttpPost("reset")]
    public async Task<IActionResult> ResetSession([FromBody] SessionActionRequest req)
    {
        if (!IsValidComputerName(req.Computer))
            return Ok(CommandResult.Fail("Invalid computer name"));

        var (_, error, exitCode) = await PowerShellService.RunCommandAsync(
            "rwinsta.exe", $"{req.SessionId} /server:{req.Computer}", 10000);

        var result = exitCode == 0
            ? CommandResult.Ok()
            : CommandResult.Fail(string.IsNullOrEmpty(error) ? $"Exit code {exitCode}" : error);

        _db.WriteAudit(AdminUser, AuditAction.SessionReset, req.Computer,
            $"Session {req.SessionId}", result.Success, result.ErrorMessage);

        return Ok(result);
    }

    [HttpGet("processes")]
    public IActionResult GetProcesses([FromQuery] string computer, [FromQuery] int sessionId)
    {
        var processes = GetSessionProcesses(computer, sessionId);
        return Ok(processes);
    }

    /// <summary>
    /// The outer catch turns a failed connection or an unguarded query failure into an empty or
    /// partial list. Results are sorted by memory, largest first.
    /// </summary>
    private static List<ProcessInfo> GetSessionProcesses(string computer, int sessionId)
    {
        var results = new List<ProcessInfo>();
        try
        {
            var scopePath = $"\\\\{computer}\\root\\cimv2";
            var options = new System.Management.ConnectionOptions
            {
                Timeout        = TimeSpan.FromSeconds(15),
                Impersonation  = System.Management.ImpersonationLevel.Impersonate,
                Authentication = System.Management.AuthenticationLevel.PacketPrivacy,
            };
            var scope = new System.Management.ManagementScope(scopePath, options);
            scope.Connect();

            // The start time is taken just before the first CPU sample, so elapsedTicks spans the
            // sampling interval.
            var snapshotTimeTicks = DateTime.UtcNow.Ticks;

            // Snapshot 1: CPU times for processes in this session
            var prevCpu = new Dictionary<int, long>();
            using (var cpuSearcher1 = new System.Management.ManagementObjectSearcher(scope,
                new System.Management.ObjectQuery(
                    $"SELECT ProcessId, UserModeTime, KernelModeTime FROM Win32_Process WHERE SessionId = {sessionId}")))
            {
                foreach (System.Management.ManagementObject o in cpuSearcher1.Get())
                {
                    var pid = Convert.ToInt32(o["ProcessId"]);
                    prevCpu[pid] = Convert.ToInt64(o["UserModeTime"]) + Convert.ToInt64(o["KernelModeTime"]);
                }
            }

            // Waits 500 ms between the two CPU-time samples. Accumulated user plus kernel time
            // grows over this wall-clock gap, and that growth gives the usage figure.
            Thread.Sleep(500);

            // Elapsed time is at least one tick so the division below can never be by zero.
            var elapsedTicks = Math.Max(1L, DateTime.UtcNow.Ticks - snapshotTimeTicks);

            // Defaults to one core if the query fails or returns no row, which makes the
            // percentage relative to a single core.
            int cpuCores = 1;
            try
            {
                using var coreSearcher = new System.Management.ManagementObjectSearcher(scope,
                    new System.Management.ObjectQuery("SELECT NumberOfLogicalProcessors FROM Win32_ComputerSystem"));
                foreach (System.Management.ManagementObject o in coreSearcher.Get())
                {
                    cpuCores = Math.Max(1, Convert.ToInt32(o["NumberOfLogicalProcessors"]));
                    break;
                }
            }
            catch { }

            // WorkingSetPrivate perf counter (bytes)
            var wsPrivateByPid = new Dictionary<int, long>();
            // Private working set is preferred. If this performance-class query fails, the map
            // stays empty and every process falls back to WorkingSetSize.
            try
            {
                using var perfSearcher = new System.Management.ManagementObjectSearcher(scope,
                    new System.Management.ObjectQuery("SELECT IDProcess, WorkingSetPrivate FROM Win32_PerfFormattedData_PerfProc_Process"));
                foreach (System.Management.ManagementObject o in perfSearcher.Get())
                    wsPrivateByPid[Convert.ToInt32(o["IDProcess"])] = Convert.ToInt64(o["WorkingSetPrivate"]);
            }
            catch { }

            using var searcher = new System.Management.ManagementObjectSearcher(scope,
                new System.Management.ObjectQuery(
                    "SELECT Name, ProcessId, WorkingSetSize, UserModeTime, KernelModeTime " +
                    $"FROM Win32_Process WHERE SessionId = {sessionId}"));

            foreach (System.Management.ManagementObject o in searcher.Get())
            {
                var pid     = Convert.ToInt32(o["ProcessId"]);
                var totalNow = Convert.ToInt64(o["UserModeTime"]) + Convert.ToInt64(o["KernelModeTime"]);
                // A process that started after the first sample has no earlier value and reports
                // 0% CPU. A negative delta is clamped to zero.
                var cpuDeltaTicks = prevCpu.TryGetValue(pid, out var prev) ? Math.Max(0L, totalNow - prev) : 0L;
                // The CPU times are in 100-nanosecond units, the same as DateTime ticks. For
                // example, a delta of 2,500,000 over 5,000,000 elapsed ticks on 4 cores gives 0.5
                // / 4 × 100 = 12.5%, capped at 100.
                var cpuPercent    = Math.Min(100.0, (cpuDeltaTicks / (double)elapsedTicks) / cpuCores * 100.0);

                var memBytes = wsPrivateByPid.TryGetValue(pid, out var wpv)
                    ? wpv
                    : Convert.ToDouble(o["WorkingSetSize"]);

                results.Add(new ProcessInfo
                {
                    Name       = o["Name"]?.ToString() ?? "",
                    Pid        = pid,
                    MemoryMB   = memBytes / (1024.0 * 1024.0),
                    CpuPercent = Math.Round(cpuPercent, 1),
                });
            }
        }
        catch { }

        return results.OrderByDescending(p => p.MemoryMB).ToList();
    }

    [HttpPost("kill")]
    public IActionResult KillProcess([FromBody] KillProcessRequest req)
    {
        try
        {
            var scopePath = $"\\\\{req.Computer}\\root\\cimv2";
            var options = new System.Management.ConnectionOptions
            {
                Timeout        = TimeSpan.FromSeconds(10),
                Impersonation  = System.Management.ImpersonationLevel.Impersonate,
                Authentication = System.Management.AuthenticationLevel.PacketPrivacy,
            };
            var scope = new System.Management.ManagementScope(scopePath, options);
            scope.Connect();

            using var searcher = new System.Management.ManagementObjectSearcher(scope,
                new System.Management.ObjectQuery($"SELECT * FROM Win32_Process WHERE ProcessId = {req.Pid}"));

            foreach (System.Management.ManagementObject proc in searcher.Get())
            {
                // Terminate is called with exit code 0. A return value of 0 is success; any other
                // value becomes a failed result carrying that number.
                var returnCode = Convert.ToInt32(proc.InvokeMethod("Terminate", [0U]));
                var result = returnCode == 0
                    ? CommandResult.Ok()
                    : CommandResult.Fail($"Terminate returned {returnCode}");

                _db.WriteAudit(AdminUser, AuditAction.ComputerMessaged, req.Computer,
                    $"Kill PID {req.Pid}", result.Success, result.ErrorMessage);

                // Returns after the first process that matches the PID.
                return Ok(result);
            }

            // Reached only when the query matched no process.
            return Ok(CommandResult.Fail($"Process {req.Pid} not found on {req.Computer}"));
        }
        catch (Exception ex)
        {
            // Connection and query errors come back as a failed result carrying the exception
            // message, not as an HTTP error status.
            return Ok(CommandResult.Fail(ex.Message));
        }
    }
}
