/*
 * Data-only types shared by the collector and its admin consoles: the kinds of audited action and
 * the audit row, a pass-or-fail result, request bodies, the payloads the hub pushes (see
 * IRdsmHubClient) and the rows the DatabaseService analytics queries return. None of them holds
 * logic beyond property defaults and the two CommandResult factories.
 */
using FenleLio.RDSM.Shared.Models;

namespace FenleLio.RDSM.Shared.Contracts;

/// <summary>
/// DatabaseService writes each action as its member name and reads it back with Enum.Parse.
/// Renaming or removing a member therefore makes GetAuditLog throw on older rows, while adding or
/// reordering members is harmless.
/// </summary>
public enum AuditAction
{
    GroupAdded, GroupRemoved, ComputerMessaged, SessionDisconnected, SessionReset,
    CollectorConnect, CollectorDisconnect, SessionLogon, SessionLogoff, SessionDisconnect,
}

/// <summary>
/// One audit_log row as GetAuditLog returns it; Timestamp has UTC kind and ErrorMessage is null
/// where the column is NULL.
/// </summary>
public class AuditEntry
{
    public long        Id           { get; set; }
    public DateTime    Timestamp    { get; set; }
    public string      Username     { get; set; } = "";
    public AuditAction Action       { get; set; }
    public string      Target       { get; set; } = "";
    public string      Details      { get; set; } = "";
    public bool        Success      { get; set; }
    public string?     ErrorMessage { get; set; }
}

public class CommandResult
{
    public bool    Success      { get; set; }
    public string? ErrorMessage { get; set; }

    public static CommandResult Ok()               => new() { Success = true };
    public static CommandResult Fail(string message) => new() { Success = false, ErrorMessage = message };
}

// --- Request bodies ---
public class AddGroupRequest        { public string DisplayName { get; set; } = ""; public string DistinguishedName { get; set; } = ""; }
public class AllowedUserRequest     { public string Username    { get; set; } = ""; }
public class ComputerMessageRequest { public string Computer    { get; set; } = ""; public string Message { get; set; } = ""; }
public class RefreshComputersRequest { public List<string> Computers { get; set; } = new(); }
public class SessionActionRequest   { public string Computer    { get; set; } = ""; public int SessionId { get; set; } }
public class KillProcessRequest     { public string Computer    { get; set; } = ""; public int Pid { get; set; } }

public class ClientAuditRequest
{
    public AuditAction Action       { get; set; }
    public string      Target       { get; set; } = "";
    public string      Details      { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a JSON body that leaves success out is taken as a successful action.
    /// </summary>
    public bool        Success      { get; set; } = true;
    public string?     ErrorMessage { get; set; }
    /// <summary>
    /// Nullable so the client may leave it out; DatabaseService.WriteAudit takes a null time as the
    /// current UTC time and converts any other to UTC before storing it.
    /// </summary>
    public DateTime?   Timestamp    { get; set; }
}

// --- Hub payloads ---
public class CollectorInfo
{
    public string        Version                { get; set; } = "";
    public string        MachineName            { get; set; } = "";
    public int           RefreshIntervalSeconds { get; set; }
    public List<AdGroup> Groups                 { get; set; } = new();
    public bool          IsPolling              { get; set; }
}

public class DataSnapshot
{
    public DateTime           Timestamp { get; set; }
    public List<ComputerInfo> Computers { get; set; } = new();
    public List<UserSession>  Sessions  { get; set; } = new();
    /// <summary>
    /// Only group names here, unlike CollectorInfo.Groups, which carries whole AdGroup records.
    /// </summary>
    public List<string>       Groups    { get; set; } = new();
}

public class CollectorStatus
{
    public DateTime     LastRefresh      { get; set; }
    public bool         IsPolling        { get; set; }
    public int          ConnectedClients { get; set; }
    public int          TotalComputers   { get; set; }
    public int          OnlineComputers  { get; set; }
    public int          TotalSessions    { get; set; }
    public List<string> ConnectedAdmins  { get; set; } = new();
}

// --- Analytics rows ---
public class ComputerMetricPoint    { public DateTime Timestamp { get; set; } public double CpuPercent { get; set; } public double MemoryPercent { get; set; } public double DiskReadMBs { get; set; } public double DiskWriteMBs { get; set; } }
public class SessionCountPoint      { public DateTime Timestamp { get; set; } public int Total { get; set; } public int Active { get; set; } public int Idle { get; set; } public int Disconnected { get; set; } }
/// <summary>
/// One UTC day of GetSessionTrends: PeakSessions and AvgSessions are the maximum and the mean of
/// that day's farm-wide per-poll session totals, and Date is midnight UTC of the day.
/// </summary>
public class SessionTrendPoint      { public DateTime Date { get; set; } public int PeakSessions { get; set; } public double AvgSessions { get; set; } }
/// <summary>
/// Hour is the UTC hour, 0 to 23, cut from the stored timestamp text.
/// </summary>
public class PeakHourPoint          { public int Hour { get; set; } public double AvgSessions { get; set; } }
/// <summary>
/// Per computer over the period: the mean and maximum session_count and the mean cpu_percent of its
/// metric rows.
/// </summary>
public class TopComputerPoint       { public string ComputerName { get; set; } = ""; public double AvgSessions { get; set; } public int PeakSessions { get; set; } public double AvgCpuPercent { get; set; } }
public class AllComputerMetricPoint { public DateTime Timestamp { get; set; } public string ComputerName { get; set; } = ""; public double CpuPercent { get; set; } public double MemoryPercent { get; set; } public int SessionCount { get; set; } }
public class BandwidthPoint         { public DateTime Timestamp { get; set; } public double SentMBps { get; set; } public double RecvMBps { get; set; } }
public class TopUserPoint           { public string Username { get; set; } = ""; public double AvgSentMBps { get; set; } public double AvgRecvMBps { get; set; } }
