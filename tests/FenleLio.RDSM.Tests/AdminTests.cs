/*
 * Drives AdminController against a fresh temporary database and a fresh CollectorState. It calls
 * the controller's actions directly as the signed-in user RDSM\alice and checks what lands in the
 * database, in the shared state and in the results. The tests cover the allowed-user list, the
 * client audit trail, starting and stopping polling along with the status counts, and directory
 * groups whose computers are fed into the state. xUnit builds a new instance for each test, so
 * every test starts with its own database and state.
 */
using FenleLio.RDSM.DataCollector.Controllers;
using FenleLio.RDSM.DataCollector.Services;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Models;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.Tests;

public class AdminTests
{
    private readonly DatabaseService _db    = TestDb.Create();
    private readonly CollectorState  _state = new();

    /// <summary>
    /// Each call wraps a new controller around the same database and state, with RDSM\alice as its
    /// HttpContext user, so audit entries written by the controller carry that name.
    /// </summary>
    private AdminController Controller() => TestDb.As(new AdminController(_db, _state));

    [Fact]
    public void AllowedUsersAreAddedOnceListedAndRemoved()
    {
        var admin = Controller();
        admin.AddAllowedUser(new AllowedUserRequest { Username = @"RDSM\alice" });
        // This name differs from the previous one only in case, and the expected list still holds
        // a single alice entry, spelled as it was first added.
        admin.AddAllowedUser(new AllowedUserRequest { Username = @"rdsm\ALICE" });
        admin.AddAllowedUser(new AllowedUserRequest { Username = "CN=RDSM Admins,DC=rdsm,DC=test" });
        // The expected list is sorted, so the group's distinguished name ("C...") comes before
        // "RDSM\alice".
        Assert.Equal(["CN=RDSM Admins,DC=rdsm,DC=test", @"RDSM\alice"], admin.GetAllowedUsers());

        // Removal also ignores case: the lower-case name removes the entry stored as RDSM\alice.
        admin.RemoveAllowedUser(@"rdsm\alice");
        Assert.Equal(["CN=RDSM Admins,DC=rdsm,DC=test"], admin.GetAllowedUsers());
    }

    [Fact]
    public void ClientAuditIsRecordedUnderTheAdminAndReadNewestFirstWithinTheWindow()
    {
        var admin = Controller();
        admin.RecordClientAudit(new ClientAuditRequest
        {
            Action = AuditAction.SessionReset, Target = "rds01", Details = "older", Timestamp = DateTime.UtcNow.AddHours(-3),
        });
        // No Timestamp is set here, yet the test expects this entry inside the one-hour window
        // below.
        admin.RecordClientAudit(new ClientAuditRequest
        {
            Action = AuditAction.ComputerMessaged, Target = "rds01", Details = "newer", Success = false, ErrorMessage = "denied",
        });

        // A one-hour window leaves out the entry stamped three hours back. The username comes from
        // the controller's user, since the request sets none.
        var entry = Assert.Single(admin.GetAudit(1));
        Assert.Equal((@"RDSM\alice", AuditAction.ComputerMessaged, "rds01", false, "denied"),
            (entry.Username, entry.Action, entry.Target, entry.Success, entry.ErrorMessage));
        // Widened to 24 hours, both entries come back, newest first.
        Assert.Equal(["newer", "older"], admin.GetAudit(24).Select(e => e.Details));
    }

    [Fact]
    public void PollingStopsAndStartsAndTheStatusCountsComputersAndSessionsByState()
    {
        // Computer "b" sets no Status and is counted as offline below. The four sessions split
        // into one active, one idle and two disconnected.
        _state.UpdateComputersAndSessions(
            [new ComputerInfo { Name = "a", Status = ComputerStatus.Online }, new ComputerInfo { Name = "b" }],
            [new UserSession { State = SessionState.Active }, new UserSession { State = SessionState.Idle },
             new UserSession { State = SessionState.Disconnected }, new UserSession { State = SessionState.Disconnected }]);
        var admin = Controller();

        admin.StopPolling();
        Assert.False(_state.IsPolling);
        admin.StartPolling();
        Assert.True(_state.IsPolling);

        var status = TestDb.Json(admin.GetStatus());
        // Expected values in order: 2 computers, 1 online, 1 offline, 4 sessions, 1 active, 1
        // idle, 2 disconnected.
        Assert.Equal([2, 1, 1, 4, 1, 1, 2],
            new[] { "ComputerCount", "OnlineCount", "OfflineCount", "TotalSessions", "ActiveCount", "IdleCount", "DisconnCount" }
                .Select(p => status.GetProperty(p).GetInt32()));
    }

    [Fact]
    public void DirectoryGroupsAreFoundAndAMonitoredGroupGivesItsComputers()
    {
        var admin = Controller();
        var found = admin.SearchGroups("farm");
        Assert.Equal(["CN=RDS Farm A,DC=rdsm,DC=test", "CN=RDS Farm B,DC=rdsm,DC=test"],
            found.Select(g => g.DistinguishedName).Order());
        Assert.Equal(3, admin.SearchGroups("").Count);
        // A term made of filter syntax is expected to match no group at all, not to widen the
        // search.
        Assert.Empty(admin.SearchGroups("*)(cn=*"));

        var farmA = found.Single(g => g.DisplayName == "RDS Farm A");
        // Adding a monitored group loads its member computers into the state, each tagged with the
        // group's display name.
        admin.AddGroup(new AddGroupRequest { DisplayName = farmA.DisplayName, DistinguishedName = farmA.DistinguishedName });
        var computer = Assert.Single(_state.GetComputers());
        Assert.Equal("localhost", computer.Name);
        Assert.Equal(["RDS Farm A"], computer.Groups);
        Assert.Equal(1, TestDb.Json(admin.GetStatus()).GetProperty("ComputerCount").GetInt32());

        // Removing the group takes its computers out of the state again. The audit log lists
        // newest first, so the removal comes before the addition.
        admin.RemoveGroup(Assert.Single(admin.GetGroups()).Id);
        Assert.Equal(0, _state.ComputerCount);
        Assert.Equal([AuditAction.GroupRemoved, AuditAction.GroupAdded], _db.GetAuditLog(1).Select(e => e.Action));
    }
}
