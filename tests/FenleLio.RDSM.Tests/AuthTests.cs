/*
 * Checks who AllowedAdminHandler lets in by running it on a hand-built authorization context for a
 * Negotiate user, against allowed entries stored in a fresh database. It also checks what RdsmHub
 * does on connect and disconnect: it sends the collector info, tracks the console and audits it.
 * The handler keeps its decisions in a static cache, so each test flushes that cache first.
 */
using Microsoft.AspNetCore.Authorization;
using NSubstitute;
using Microsoft.AspNetCore.SignalR;
using FenleLio.RDSM.DataCollector.Hubs;
using FenleLio.RDSM.DataCollector.Services;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Hubs;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.Tests;

public class AuthTests
{
    private readonly DatabaseService _db = TestDb.Create();

    /// <summary>
    /// The cache outlives test instances, so without this flush a decision from an earlier test
    /// could decide this one.
    /// </summary>
    public AuthTests() => AllowedAdminHandler.FlushCache();

    /// <summary>
    /// Returns whether the handler succeeded the single AllowedAdminRequirement for the named user.
    /// </summary>
    private async Task<bool> Allowed(string user)
    {
        var requirement = new AllowedAdminRequirement();
        var context = new AuthorizationHandlerContext([requirement], TestDb.User(user), null);
        await new AllowedAdminHandler(_db).HandleAsync(context);
        return context.HasSucceeded;
    }

    [Fact]
    public async Task UserEntriesMatchOnTheDomainAndAccountNameAndDecisionsAreCachedUntilAFlush()
    {
        Assert.False(await Allowed(@"RDSM\alice"));

        _db.AddAllowedUser(@"RDSM\alice");
        _db.AddAllowedUser("carol");
        // Still denied, because the denial from the first check is served from the cache until the
        // flush below.
        Assert.False(await Allowed(@"RDSM\alice"));
        AllowedAdminHandler.FlushCache();
        Assert.True(await Allowed(@"RDSM\alice"));
        // The bare "carol" entry matches the account name under the RDSM domain.
        Assert.True(await Allowed(@"RDSM\carol"));
        // The same account name under another domain is refused, and so is an empty name.
        Assert.False(await Allowed(@"CORP\alice"));
        Assert.False(await Allowed(@"RDSM\bob"));
        Assert.False(await Allowed(""));
    }

    [Fact]
    public async Task AGroupEntryLetsItsMembersInAndKeepsOthersOut()
    {
        _db.AddAllowedUser("CN=RDSM Admins,DC=rdsm,DC=test");
        // RDSM\alice gets in through membership of the allowed group, while CORP\alice and
        // RDSM\bob are not members.
        Assert.True(await Allowed(@"RDSM\alice"));
        Assert.False(await Allowed(@"CORP\alice"));
        Assert.False(await Allowed(@"RDSM\bob"));
    }

    [Fact]
    public async Task AConsoleGetsTheCollectorInfoAndIsListedAndAuditedWhileConnected()
    {
        var state = new CollectorState();
        _db.AddGroup("RDS Farm A", "CN=RDS Farm A,DC=rdsm,DC=test");
        var caller  = Substitute.For<IRdsmHubClient>();
        var clients = Substitute.For<IHubCallerClients<IRdsmHubClient>>();
        clients.Caller.Returns(caller);
        var context = Substitute.For<HubCallerContext>();
        context.User.Returns(TestDb.User(@"RDSM\alice"));
        // The hub gets substitutes for its context and its clients, so the calls it makes on
        // Clients.Caller can be checked.
        var hub = new RdsmHub(state, _db) { Context = context, Clients = clients };

        await hub.OnConnectedAsync();
        await caller.Received().ReceiveCollectorInfo(Arg.Is<CollectorInfo>(i => i.Groups.Single().DisplayName == "RDS Farm A"));
        // A new console gets the collector info, which lists the monitored group, but no data
        // snapshot on connect.
        await caller.DidNotReceive().ReceiveSnapshot(Arg.Any<DataSnapshot>());
        Assert.Equal(1, state.ConnectedClientCount);
        Assert.Equal([@"RDSM\alice"], state.GetAdmins());

        await hub.OnDisconnectedAsync(null);
        Assert.Equal(0, state.ConnectedClientCount);
        Assert.Empty(state.GetAdmins());
        // Newest first: the disconnect is audited after the connect.
        Assert.Equal([AuditAction.CollectorDisconnect, AuditAction.CollectorConnect], _db.GetAuditLog(1).Select(e => e.Action));
    }
}
