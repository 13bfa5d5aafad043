/*
 * Runs two refresh cycles of PollingWorker against one stub computer. It checks that each cycle
 * updates CollectorState, stores metrics, audits sessions that appear or go away, and broadcasts a
 * snapshot through the substitute hub.
 */
using System.Reflection;
using Microsoft.AspNetCore.SignalR;
using NSubstitute;
using FenleLio.RDSM.DataCollector.Hubs;
using FenleLio.RDSM.DataCollector.Services;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Hubs;
using FenleLio.RDSM.Shared.Models;

namespace FenleLio.RDSM.Tests;

public class PollingTests
{
    /// <summary>
    /// Calls the private RunRefreshCycleAsync by reflection so that a single pass can be run on
    /// demand; renaming that method breaks this helper.
    /// </summary>
    private static Task Cycle(PollingWorker worker) => (Task)typeof(PollingWorker)
        .GetMethod("RunRefreshCycleAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
        .Invoke(worker, [CancellationToken.None])!;

    [Fact]
    public async Task APollStoresTheFarmAndItsMetricsAndAuditsLogonsAndLogoffs()
    {
        var folder = Farm.Make("127.0.0.51");
        var db     = TestDb.Create();
        var state  = new CollectorState();
        var hub    = Substitute.For<IHubContext<RdsmHub, IRdsmHubClient>>();
        state.UpdateComputersAndSessions([new ComputerInfo { Name = "127.0.0.51" }], []);
        var worker = new PollingWorker(hub, db, state);

        await Cycle(worker);
        Assert.Equal((1, 3), (state.OnlineComputerCount, state.SessionCount));
        // All three stub sessions are new on the first cycle, so each one gets a SessionLogon
        // audit.
        Assert.Equal(["alice", "bob", "carol"], db.GetAuditLog(1).Where(e => e.Action == AuditAction.SessionLogon)
            .Select(e => e.Target).Order());

        // Keeps only the first quser row, so bob and carol vanish before the second cycle.
        File.WriteAllLines(Path.Combine(folder, "sessions"), File.ReadAllLines(Path.Combine(folder, "sessions")).Take(1));
        await Cycle(worker);
        Assert.Equal(1, state.SessionCount);
        // In the two newest audit entries, bob's disappearance is a logoff and carol's is a
        // disconnect.
        Assert.Equal([(AuditAction.SessionLogoff, "bob"), (AuditAction.SessionDisconnect, "carol")],
            db.GetAuditLog(1).Take(2).Select(e => (e.Action, e.Target)).OrderBy(e => e.Target));

        var top = Assert.Single(db.GetTopComputers(1));
        // Session counts over the two polls are 3 and 1, giving an average of 2 and a peak of 3.
        // CPU is 37 in both polls.
        Assert.Equal((2.0, 3, 37.0), (top.AvgSessions, top.PeakSessions, top.AvgCpuPercent));
        // The stored session metrics still name bob and carol from the first poll.
        Assert.Equal(["alice", "bob", "carol"], db.GetUserNames(1));
        // One snapshot is broadcast per cycle.
        await hub.Clients.All.Received(2).ReceiveSnapshot(Arg.Any<DataSnapshot>());
    }
}
