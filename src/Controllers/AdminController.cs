/*
 * Exposes authenticated endpoints for administering the collector: the monitored AD group list,
 * the allowed-user list, the audit log, the auth cache, polling, and a status summary. Each group
 * change is written to DatabaseService first and audited. The full group list is then reread and
 * pushed into the shared CollectorState, so the in-memory copy matches what is stored. Polling
 * start and stop only flip a flag on CollectorState, and GetStatus reports counts read from that
 * same state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Models;
using FenleLio.RDSM.Shared.Services;
using FenleLio.RDSM.DataCollector.Services;

namespace FenleLio.RDSM.DataCollector.Controllers;

[ApiController]
[Authorize]
[Route("api/[controller]")]
public class AdminController : ControllerBase
{
    private readonly DatabaseService  _db;
    private readonly CollectorState   _state;

    /// <summary>
    /// Name of the authenticated caller, used in audit entries; falls back to "Unknown" when the
    /// identity has no name.
    /// </summary>
    private string AdminUser => User.Identity?.Name ?? "Unknown";

    public AdminController(DatabaseService db, CollectorState state)
    {
        _db    = db;
        _state = state;
    }

    // --- Groups ---
    [HttpGet("groups")]
    public List<AdGroup> GetGroups() => _db.GetGroups();

    [HttpPost("groups")]
    public IActionResult AddGroup([FromBody] AddGroupRequest req)
    {
        _db.AddGroup(req.DisplayName, req.DistinguishedName);
        _db.WriteAudit(AdminUser, AuditAction.GroupAdded, req.DisplayName, req.DistinguishedName, true);
        // Rereads the whole list rather than appending the request, so CollectorState holds
        // exactly what the database stored.
        _state.SetGroups(_db, _db.GetGroups());
        return Ok();
    }

    [HttpDelete("groups/{id}")]
    public IActionResult RemoveGroup(int id)
    {
        // The group is looked up before it is deleted because its names are needed for the audit
        // entry. An unknown id is still passed to RemoveGroup, but it writes no audit row.
        var group = _db.GetGroups().FirstOrDefault(g => g.Id == id);
        _db.RemoveGroup(id);
        if (group is not null)
            _db.WriteAudit(AdminUser, AuditAction.GroupRemoved, group.DisplayName, group.DistinguishedName, true);
        _state.SetGroups(_db, _db.GetGroups());
        return Ok();
    }

    [HttpGet("groups/search")]
    public List<AdGroup> SearchGroups([FromQuery] string filter = "")
        => AdService.SearchGroups(filter);

    // --- Allowed Users ---
    [HttpGet("allowed-users")]
    public List<string> GetAllowedUsers() => _db.GetAllowedUsers();

    [HttpPost("allowed-users")]
    public IActionResult AddAllowedUser([FromBody] AllowedUserRequest req)
    {
        _db.AddAllowedUser(req.Username);
        return Ok();
    }

    [HttpDelete("allowed-users/{username}")]
    public IActionResult RemoveAllowedUser(string username)
    {
        _db.RemoveAllowedUser(username);
        return Ok();
    }

    // --- Audit Log ---
    [HttpGet("audit")]
    public List<AuditEntry> GetAudit([FromQuery] double hours = 168)
        => _db.GetAuditLog(hours);

    /// <summary>Record an audit entry from the Admin Client (performed locally by the admin).</summary>
    [HttpPost("audit")]
    public IActionResult RecordClientAudit([FromBody] ClientAuditRequest req)
    {
        // The client-supplied timestamp is kept so the entry records when the admin acted. The
        // user recorded is always the authenticated caller, never a value taken from the request.
        _db.WriteAudit(AdminUser, req.Action, req.Target, req.Details, req.Success, req.ErrorMessage, req.Timestamp);
        return Ok();
    }

    // --- Auth cache ---
    [AllowAnonymous]
    [HttpPost("auth-cache/flush")]
    public IActionResult FlushAuthCache()
    {
        AllowedAdminHandler.FlushCache();
        return Ok();
    }

    // --- Polling control ---
    [HttpPost("polling/start")]
    public IActionResult StartPolling()
    {
        // Only sets the flag and returns at once; it does not wait for any collection to happen.
        _state.IsPolling = true;
        return Ok();
    }

    [HttpPost("polling/stop")]
    public IActionResult StopPolling()
    {
        _state.IsPolling = false;
        return Ok();
    }

    [HttpGet("status")]
    public object GetStatus()
    {
        // Offline and per-state session counts come from this one snapshot. The other counts are
        // read from separate CollectorState properties.
        var (computers, sessions) = _state.GetSnapshot();
        return new
        {
            _state.IsPolling,
            _state.LastRefresh,
            _state.ConnectedClientCount,
            Admins        = _state.GetAdmins(),
            ComputerCount = _state.ComputerCount,
            OnlineCount   = _state.OnlineComputerCount,
            OfflineCount  = computers.Count(c => !c.IsOnline),
            TotalSessions = _state.SessionCount,
            ActiveCount   = sessions.Count(s => s.State == SessionState.Active),
            IdleCount     = sessions.Count(s => s.State == SessionState.Idle),
            DisconnCount  = sessions.Count(s => s.State == SessionState.Disconnected),
        };
    }
}
