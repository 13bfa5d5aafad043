/*
 * Tracks who is connected to the collector hub. Each connect or disconnect adjusts the shared
 * client count and admin list in CollectorState and writes an audit record through
 * DatabaseService. On connect, only the caller receives the collector's description. When any
 * computers are known, the caller also receives the latest snapshot, so a new client has data
 * before the polling loop's next broadcast.
 */
using System.Security.Principal;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using FenleLio.RDSM.DataCollector.Services;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Hubs;
using FenleLio.RDSM.Shared.Models;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.DataCollector.Hubs;

[Authorize]
public class RdsmHub : Hub<IRdsmHubClient>
{
    private readonly CollectorState _state;
    private readonly DatabaseService _db;
    public RdsmHub(CollectorState state, DatabaseService db) { _state = state; _db = db; }

    public override async Task OnConnectedAsync()
    {
        // Counted under a lock on the state, so concurrent connects and disconnects lose no update.
        lock (_state) _state.ConnectedClientCount++;
        // Falls back to "Unknown" when the principal carries no name, so the admin list and audit
        // records still get a key.
        string user = Context.User?.Identity?.Name ?? "Unknown";
        _state.AddAdmin(user);
        _db.WriteAudit(user, AuditAction.CollectorConnect, "", "");

        // Send collector info
        var groups = _db.GetGroups();
        var info = new CollectorInfo
        {
            Version = "2026.04.04-SE", MachineName = Environment.MachineName,
            RefreshIntervalSeconds = _state.Settings.RefreshIntervalSeconds, Groups = groups,
            IsPolling = _state.IsPolling,
        };
        await Clients.Caller.ReceiveCollectorInfo(info);

        // Send current snapshot
        var (computers, sessions) = _state.GetSnapshot();
        // With no computers in the state, no snapshot is sent and the client waits for the next
        // broadcast.
        if (computers.Count > 0)
        {
            var snap = new DataSnapshot
            {
                Timestamp = _state.LastRefresh, Computers = computers, Sessions = sessions,
                Groups = _state.GetGroupNames()
            };
            await Clients.Caller.ReceiveSnapshot(snap);
        }

        await base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        // Clamped at zero so that a disconnect without a counted connect cannot drive the count
        // negative.
        lock (_state) _state.ConnectedClientCount = Math.Max(0, _state.ConnectedClientCount - 1);
        string user = Context.User?.Identity?.Name ?? "Unknown";
        _state.RemoveAdmin(user);
        _db.WriteAudit(user, AuditAction.CollectorDisconnect, "", "");
        return base.OnDisconnectedAsync(exception);
    }
}
