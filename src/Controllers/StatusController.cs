/*
 * Reports collector health over HTTP. One anonymous endpoint returns a summary built from the
 * shared CollectorState counters and the last PsSessionPool error. A second, authorized endpoint
 * takes one session snapshot and sorts the RDP sessions by state. It then probes RemoteFX network
 * performance counters over WMI on the computers hosting those sessions. Each blocking WMI probe
 * runs on a thread-pool task, but the tasks are awaited one computer at a time. A failure is
 * recorded in that computer's result instead of failing the request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using FenleLio.RDSM.DataCollector.Services;
using FenleLio.RDSM.Shared.Models;

namespace FenleLio.RDSM.DataCollector.Controllers;

/// <summary>
/// The class-level Authorize requires authentication for every action unless the action is marked
/// AllowAnonymous.
/// </summary>
[ApiController]
[Authorize]
[Route("api/status")]
public class StatusController : ControllerBase
{
    /// <summary>
    /// Shared collector state, injected through the constructor; this controller only reads from
    /// it.
    /// </summary>
    private readonly CollectorState _state;
    public StatusController(CollectorState state) { _state = state; }

    /// <summary>
    /// AllowAnonymous overrides the class-level Authorize, so health checks can poll without
    /// credentials; online is a constant true because any response means the service answered.
    /// </summary>
    [AllowAnonymous]
    [HttpGet]
    public object Get() => new
    {
        online = true,
        polling = _state.IsPolling,
        version = "2026.04.04-SE",
        machine = Environment.MachineName,
        lastRefresh = _state.LastRefresh,
        clients = _state.ConnectedClientCount,
        computers = _state.ComputerCount,
        computersOnline = _state.OnlineComputerCount,
        sessions = _state.SessionCount,
        psError = PsSessionPool.LastError,
    };

    /// <summary>
    /// Diagnostic: dump what the cached sessions look like and probe the RemoteFX network
    /// counters over WMI on the computers that host RDP sessions.
    /// </summary>
    [HttpGet("bandwidth-diag")]
    public async Task<object> BandwidthDiag()
    {
        // Takes a single snapshot so every step below works on the same session list, even if
        // polling refreshes state meanwhile.
        var sessions = _state.GetSnapshot().Sessions;

        // Step 1: dump all sessions and their state values as reported by PS
        var stateBreakdown = sessions
            .GroupBy(s => s.State.ToString())
            .Select(g => new { State = g.Key, Count = g.Count() })
            .ToList();

        // Step 2: check Active sessions
        var activeWithRdp = sessions
            .Where(s => s.State == SessionState.Active
                        && !string.IsNullOrEmpty(s.SessionName)
                        && s.SessionName.StartsWith("rdp-tcp#", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Step 3: check IDLE/Disconnected sessions
        var idleWithRdp = sessions
            .Where(s => s.State != SessionState.Active
                        && !string.IsNullOrEmpty(s.SessionName)
                        && s.SessionName.StartsWith("rdp-tcp#", StringComparison.OrdinalIgnoreCase))
            .Select(s => new { Username = s.Username, ComputerName = s.ComputerName,
                               SessionName = s.SessionName, SessionId = s.SessionId,
                               State = s.State.ToString(), IdleTime = s.IdleTime })
            .ToList();

        // Step 4: attempt WMI on every computer with Active sessions
        var byComputer = activeWithRdp.GroupBy(s => s.ComputerName, StringComparer.OrdinalIgnoreCase).ToList();
        // Holds one result object per computer, in the same shape whether or not WMI connected.
        var wmiResults = new List<object>();
        foreach (var group in byComputer)
        {
            var computer    = group.Key;
            // The filter above guarantees the "rdp-tcp#" prefix, which is 8 characters, so [8..]
            // keeps the suffix; for example "rdp-tcp#3" becomes "rdp-tcp 3", listed beside the
            // Name values actually returned for comparison.
            var expectedInstances = group
                .Select(s => "rdp-tcp " + s.SessionName[8..])
                .ToList();

            // Task.Run moves the synchronous WMI calls off the request thread; because it is
            // awaited inside the loop, computers are probed sequentially and total time grows with
            // their count.
            var result = await Task.Run(() =>
            {
                try
                {
                    var scope = new System.Management.ManagementScope(
                        $@"\\{computer}\root\cimv2");
                    // Caps each WMI operation at 8 seconds so an unreachable host cannot stall the
                    // request indefinitely.
                    scope.Options.Timeout = TimeSpan.FromSeconds(8);
                    // Connects under the service process identity and requests packet-privacy
                    // authentication, which encrypts the traffic.
                    scope.Options.Impersonation = System.Management.ImpersonationLevel.Impersonate;
                    scope.Options.Authentication = System.Management.AuthenticationLevel.PacketPrivacy;
                    scope.Connect();
                    var found = new List<object>();
                    using var searcher = new System.Management.ManagementObjectSearcher(scope,
                        new System.Management.ObjectQuery(
                            "SELECT Name, TotalSentBytes, TotalReceivedBytes FROM Win32_PerfRawData_Counters_RemoteFXNetwork"));
                    // Counter values are returned as strings, and a missing property yields null
                    // instead of an exception.
                    foreach (System.Management.ManagementObject mo in searcher.Get())
                        found.Add(new {
                            Name              = mo["Name"]?.ToString(),
                            TotalSentBytes    = mo["TotalSentBytes"]?.ToString(),
                            TotalReceivedBytes= mo["TotalReceivedBytes"]?.ToString()
                        });
                    // The null-forgiving cast only silences the nullable warning; error is null on
                    // success.
                    return (object)new { computer, wmiConnected = true,  error = (string)null!,
                                        expectedInstances, instanceCount = found.Count, instances = found };
                }
                catch (Exception ex)
                {
                    // Any exception, such as access denied, an RPC failure or a timeout, becomes
                    // an entry with wmiConnected false and no instances.
                    return (object)new { computer, wmiConnected = false, error = ex.Message,
                                        expectedInstances, instanceCount = 0, instances = new List<object>() };
                }
            });
            wmiResults.Add(result);
        }

        // Step 5: attempt WMI on first 2 IDLE computers to check if virtual channels persist after disconnect
        var idleWmiTargets = sessions
            .Where(s => s.State == SessionState.Disconnected
                        && !string.IsNullOrEmpty(s.SessionName)
                        && s.SessionName.StartsWith("rdp-tcp#", StringComparison.OrdinalIgnoreCase))
            .GroupBy(s => s.ComputerName, StringComparer.OrdinalIgnoreCase)
            .Where(g => !byComputer.Any(a => a.Key.Equals(g.Key, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Targets exclude computers already probed for Active sessions, compared
        // case-insensitively; unlike idleWithRdp, only Disconnected sessions count here.
        var idleWmiResults = new List<object>();
        // Take(2) probes just the first two groups in snapshot order, which bounds the extra
        // latency to two probes.
        foreach (var group in idleWmiTargets.Take(2))
        {
            var computer = group.Key;
            // Records which disconnected sessions were on the host, so any counter instances found
            // can be matched to them.
            var idleSessions = group.Select(s => new { s.Username, s.SessionName, s.SessionId, s.IdleTime }).ToList();

            // Performs the same WMI probe as the Active-session loop, with the same timeout and
            // security options.
            var result = await Task.Run(() =>
            {
                try
                {
                    var scope = new System.Management.ManagementScope(
                        $@"\\{computer}\root\cimv2");
                    scope.Options.Timeout = TimeSpan.FromSeconds(8);
                    scope.Options.Impersonation = System.Management.ImpersonationLevel.Impersonate;
                    scope.Options.Authentication = System.Management.AuthenticationLevel.PacketPrivacy;
                    scope.Connect();
                    var found = new List<object>();
                    using var searcher = new System.Management.ManagementObjectSearcher(scope,
                        new System.Management.ObjectQuery(
                            "SELECT Name, TotalSentBytes, TotalReceivedBytes FROM Win32_PerfRawData_Counters_RemoteFXNetwork"));
                    foreach (System.Management.ManagementObject mo in searcher.Get())
                        found.Add(new {
                            Name              = mo["Name"]?.ToString(),
                            TotalSentBytes    = mo["TotalSentBytes"]?.ToString(),
                            TotalReceivedBytes= mo["TotalReceivedBytes"]?.ToString()
                        });
                    // The note marks these entries as disconnected-only hosts that the Active
                    // filter would have skipped.
                    return (object)new { computer, note = "IDLE sessions — excluded by Active filter but testing WMI anyway",
                                        idleSessions, wmiConnected = true, error = (string)null!,
                                        instanceCount = found.Count, instances = found };
                }
                catch (Exception ex)
                {
                    return (object)new { computer, note = "IDLE sessions — excluded by Active filter but testing WMI anyway",
                                        idleSessions, wmiConnected = false, error = ex.Message,
                                        instanceCount = 0, instances = new List<object>() };
                }
            });
            idleWmiResults.Add(result);
        }

        // wouldUpdateBandwidth compares the refresh interval to the fixed 30-second bandwidth
        // interval; for example, a 15-second refresh gives false and a 60-second refresh gives
        // true.
        return new
        {
            timestamp       = DateTime.UtcNow,
            sessionCount    = sessions.Count,
            stateBreakdown,
            activeWithRdp   = activeWithRdp.Select(s => new { s.Username, s.ComputerName,
                                  s.SessionName, s.SessionId,
                                  State = s.State.ToString(), s.IdleTime }),
            idleWithRdp,
            wmiRefreshInterval = _state.Settings.RefreshIntervalSeconds,
            bandwidthInterval  = 30,
            wouldUpdateBandwidth = _state.Settings.RefreshIntervalSeconds >= 30,
            wmiProbeResults = wmiResults,
            idleWmiProbeResults = idleWmiResults
        };
    }
}
