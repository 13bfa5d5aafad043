/*
 * Writes computer and session metric rows straight into a fresh database and reads them back
 * through AnalyticsController. It checks per-computer history, per-poll farm totals, daily and
 * hourly trends, and the top-computer and top-user rankings and bandwidth sums. Every expected
 * value is worked out from the rows inserted in that test.
 */
using FenleLio.RDSM.DataCollector.Controllers;
using FenleLio.RDSM.Shared.Models;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.Tests;

public class AnalyticsTests
{
    private readonly DatabaseService     _db        = TestDb.Create();
    private readonly AnalyticsController _analytics;

    public AnalyticsTests() => _analytics = new AnalyticsController(_db);

    [Fact]
    public void ComputerMetricsAreReadPerComputerAndAggregatedPerPollAcrossTheFarm()
    {
        _db.InsertComputerMetrics([
            new ComputerInfo { Name = "rds01", CpuPercent = 40, SessionCount = 3, ActiveCount = 2, IdleCount = 1 },
            new ComputerInfo { Name = "rds02", CpuPercent = 10, SessionCount = 1, DisconnectedCount = 1 }]);
        // Keeps the two inserts apart in time so that they count as two polls in the aggregates
        // below.
        Thread.Sleep(20);
        _db.InsertComputerMetrics([new ComputerInfo { Name = "rds01", CpuPercent = 60, SessionCount = 5, ActiveCount = 5 }]);

        // The lookup ignores case ("RDS01" finds rds01) and returns points oldest first.
        Assert.Equal([40.0, 60.0], _analytics.GetComputerMetrics("RDS01").Select(p => p.CpuPercent));
        var counts = Assert.Single(_analytics.GetSessionMetrics("rds02"));
        Assert.Equal((1, 0, 0, 1), (counts.Total, counts.Active, counts.Idle, counts.Disconnected));

        var trend = Assert.Single(_analytics.GetSessionTrends());
        // Poll totals are 3+1=4, then 5, so the day's peak is 5 and its average is (4+5)/2=4.5.
        // The trend is stamped with today's UTC date.
        Assert.Equal((DateTime.UtcNow.Date, 5, 4.5), (trend.Date, trend.PeakSessions, trend.AvgSessions));
        var peak = Assert.Single(_analytics.GetPeakHours());
        Assert.Equal((DateTime.UtcNow.Hour, 4.5), (peak.Hour, peak.AvgSessions));

        // rds01 averages (3+5)/2=4 sessions, with a peak of 5 and CPU of (40+60)/2=50. rds02 has
        // one poll of 1 session at 10%.
        Assert.Equal([("rds01", 4.0, 5, 50.0), ("rds02", 1.0, 1, 10.0)],
            _analytics.GetTopComputers().Select(t => (t.ComputerName, t.AvgSessions, t.PeakSessions, t.AvgCpuPercent)));
        // The two rows of the first poll come before rds01's row from the second poll.
        Assert.Equal(["rds01", "rds02", "rds01"], _analytics.GetAllComputerMetrics().Select(p => p.ComputerName));
    }

    [Fact]
    public void BandwidthIsSummedPerPollOverTheSessionsThatMatch()
    {
        _db.InsertSessionMetrics([
            new UserSession { Username = "alice", ComputerName = "rds01", BandwidthSentMBps = 1, BandwidthRecvMBps = 0.5 },
            new UserSession { Username = "bob",   ComputerName = "rds01", BandwidthSentMBps = 2, BandwidthRecvMBps = 1 },
            new UserSession { Username = "alice", ComputerName = "rds02", BandwidthSentMBps = 4, BandwidthRecvMBps = 2 }]);

        // Unfiltered, the single poll sums 1+2+4=7 MB/s sent. Alice alone gives 1+4=5, and alice
        // on rds01, matched regardless of case, receives 0.5.
        Assert.Equal(7, Assert.Single(_analytics.GetBandwidthTrends()).SentMBps);
        Assert.Equal(5, Assert.Single(_analytics.GetBandwidthTrends(user: "alice")).SentMBps);
        Assert.Equal(0.5, Assert.Single(_analytics.GetBandwidthTrends(user: "ALICE", computer: "rds01")).RecvMBps);
        // An empty user filter applies no filter and gives the full 7.
        Assert.Equal(7, Assert.Single(_analytics.GetBandwidthTrends(user: "")).SentMBps);

        // Users are ranked by average sent: alice at (1+4)/2=2.5, then bob at 2.
        Assert.Equal([("alice", 2.5), ("bob", 2.0)], _analytics.GetTopUsers().Select(u => (u.Username, u.AvgSentMBps)));
        Assert.Equal(["alice", "bob"], _analytics.GetUserNames());
    }
}
