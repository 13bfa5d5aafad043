/*
 * Exercises CommandController against stub RDS computers made by Farm.Make, each under its own
 * loopback address. It checks both the changes left in the farm files and the audit entries the
 * controller writes. The hub context is a substitute, so broadcasts can be checked, and session
 * refresh is checked against CollectorState. The last test also covers StatusController's
 * bandwidth diagnostic and which of its actions need authorization.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using NSubstitute;
using FenleLio.RDSM.DataCollector.Controllers;
using FenleLio.RDSM.DataCollector.Hubs;
using FenleLio.RDSM.DataCollector.Services;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Hubs;
using FenleLio.RDSM.Shared.Models;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.Tests;

public class CommandTests
{
    private readonly DatabaseService _db    = TestDb.Create();
    private readonly CollectorState  _state = new();
    private readonly IHubContext<RdsmHub, IRdsmHubClient> _hub = Substitute.For<IHubContext<RdsmHub, IRdsmHubClient>>();
    private readonly CommandController _commands;

    public CommandTests() => _commands = TestDb.As(new CommandController(_state, _db, _hub));

    /// <summary>
    /// Unwraps an OK result; any other result type makes the cast throw and the test fail.
    /// </summary>
    private static T Value<T>(IActionResult result) => (T)((OkObjectResult)result).Value!;

    [Fact]
    public async Task MessageDisconnectAndResetChangeTheFarmAndAreAudited()
    {
        var folder = Farm.Make("127.0.0.41");
        Assert.True(Value<CommandResult>(await _commands.SendComputerMessage(
            new ComputerMessageRequest { Computer = "127.0.0.41", Message = "Restart at \"six\"" })).Success);
        Assert.True(Value<CommandResult>(await _commands.DisconnectSession(
            new SessionActionRequest { Computer = "127.0.0.41", SessionId = 2 })).Success);
        Assert.True(Value<CommandResult>(await _commands.ResetSession(
            new SessionActionRequest { Computer = "127.0.0.41", SessionId = 4 })).Success);

        // The double quotes in the message are written to the computer's messages file as single
        // quotes.
        Assert.EndsWith("Restart at 'six'\n", File.ReadAllText(Path.Combine(folder, "messages")));
        // After these calls, session 2 is disconnected and session 4 is no longer listed once it
        // has been reset.
        Assert.Equal([("alice", SessionState.Disconnected), ("bob", SessionState.Idle)],
            (await MonitoringService.GetSessionsAsync("127.0.0.41")).Select(s => (s.Username, s.State)));
        // Audit entries come back newest first, so their order is the reverse of the calls.
        Assert.Equal([AuditAction.SessionReset, AuditAction.SessionDisconnected, AuditAction.ComputerMessaged],
            _db.GetAuditLog(1).Select(e => e.Action));
    }

    [Fact]
    public async Task AnInvalidComputerNameAnUnknownComputerOrAnUnknownSessionFail()
    {
        Farm.Make("127.0.0.42");
        var invalid = Value<CommandResult>(await _commands.SendComputerMessage(
            new ComputerMessageRequest { Computer = "rds01 /server:x", Message = "hi" }));
        // A name containing a space and a switch is rejected with exactly this message.
        Assert.Equal((false, "Invalid computer name"), (invalid.Success, invalid.ErrorMessage));

        var unknownComputer = Value<CommandResult>(await _commands.ResetSession(
            new SessionActionRequest { Computer = "no-such-rds", SessionId = 2 }));
        // A computer with no stub folder is reported as unavailable.
        Assert.Contains("unavailable", unknownComputer.ErrorMessage);

        var unknownSession = Value<CommandResult>(await _commands.DisconnectSession(
            new SessionActionRequest { Computer = "127.0.0.42", SessionId = 99 }));
        Assert.Contains("not found", unknownSession.ErrorMessage);

        // Each of the three failed commands is audited with Success false.
        Assert.All(_db.GetAuditLog(1), e => Assert.False(e.Success));
    }

    [Fact]
    public void ProcessesAreListedByMemoryAndKillRemovesOne()
    {
        Farm.Make("127.0.0.43");
        var processes = Value<List<ProcessInfo>>(_commands.GetProcesses("127.0.0.43", 2));
        // The processes of session 2 come sorted by memory, largest first.
        Assert.Equal([("WINWORD.EXE", 150.0), ("explorer.exe", 60.0)], processes.Select(p => (p.Name, p.MemoryMB)));

        Assert.True(Value<CommandResult>(_commands.KillProcess(new KillProcessRequest { Computer = "127.0.0.43", Pid = 5230 })).Success);
        // After 5230 is killed only 4120 remains, and a second kill of 5230 reports not found.
        Assert.Equal([4120], Value<List<ProcessInfo>>(_commands.GetProcesses("127.0.0.43", 2)).Select(p => p.Pid));
        Assert.Contains("not found", Value<CommandResult>(_commands.KillProcess(
            new KillProcessRequest { Computer = "127.0.0.43", Pid = 5230 })).ErrorMessage);
        Assert.False(Value<CommandResult>(_commands.KillProcess(new KillProcessRequest { Computer = "no-such-rds", Pid = 1 })).Success);
        // An unknown computer gives an empty process list, not a failure.
        Assert.Empty(Value<List<ProcessInfo>>(_commands.GetProcesses("no-such-rds", 2)));
    }

    [Fact]
    public async Task RefreshReplacesTheSessionsOfTheNamedComputersOnlyAndBroadcasts()
    {
        Farm.Make("127.0.0.44");
        // Seeds stale state: "gone" is a session on the computer about to be refreshed, and "kept"
        // is one on another computer.
        _state.UpdateComputersAndSessions(
            [new ComputerInfo { Name = "127.0.0.44" }, new ComputerInfo { Name = "rds-other" }],
            [new UserSession { Username = "gone", ComputerName = "127.0.0.44" },
             new UserSession { Username = "kept", ComputerName = "rds-other" }]);

        await _commands.RefreshComputers(new RefreshComputersRequest { Computers = ["127.0.0.44"] });

        var (computers, sessions) = _state.GetSnapshot();
        // The refreshed computer's sessions are replaced by the three read from its stub. "gone"
        // is dropped and "kept" survives.
        Assert.Equal(["alice", "bob", "carol", "kept"], sessions.Select(s => s.Username).Order());
        Assert.True(computers.Single(c => c.Name == "127.0.0.44").IsOnline);
        // The broadcast snapshot holds all four sessions: the 3 fresh ones plus "kept".
        await _hub.Clients.All.Received().ReceiveSnapshot(Arg.Is<DataSnapshot>(s => s.Sessions.Count == 4));
    }

    [Fact]
    public async Task BandwidthDiagnosticsShowTheRemoteFxInstancesOfComputersWithActiveSessions()
    {
        Farm.Make("127.0.0.45");
        // The active session's name "rdp-tcp#1" is what the expected instance below is derived
        // from.
        _state.UpdateSessions([new UserSession
        {
            Username = "alice", ComputerName = "127.0.0.45", SessionName = "rdp-tcp#1", State = SessionState.Active,
        }]);

        var probe = TestDb.Json(await new StatusController(_state).BandwidthDiag())
            .GetProperty("wmiProbeResults")[0];
        Assert.True(probe.GetProperty("wmiConnected").GetBoolean());
        // The "#" of the session name appears as a space in the expected RemoteFX instance name,
        // and the stub exposes two instances.
        Assert.Equal("rdp-tcp 1", probe.GetProperty("expectedInstances")[0].GetString());
        Assert.Equal(2, probe.GetProperty("instanceCount").GetInt32());

        // Only the plain status is open to anonymous callers; the diagnostic needs an allowed admin.
        object[] Attributes(string action) => [.. typeof(StatusController).GetCustomAttributes(true),
                                               .. typeof(StatusController).GetMethod(action)!.GetCustomAttributes(true)];
        // Class and method attributes are gathered together, so an authorization attribute on
        // either one counts.
        Assert.Contains(Attributes(nameof(StatusController.Get)), a => a is IAllowAnonymous);
        Assert.DoesNotContain(Attributes(nameof(StatusController.BandwidthDiag)), a => a is IAllowAnonymous);
        Assert.Contains(Attributes(nameof(StatusController.BandwidthDiag)), a => a is IAuthorizeData);
    }
}
