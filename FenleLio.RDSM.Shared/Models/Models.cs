/*
 * Plain data for the monitored farm: the state of each computer and user session, processes, the
 * directory groups under watch and the collector's settings. DatabaseService copies ComputerInfo
 * and UserSession fields into its metric tables on each insert and maps AdGroup to the groups
 * table. It also fills AppSettings from settings.json.
 */
namespace FenleLio.RDSM.Shared.Models;

public enum ComputerStatus { Online, Offline, Error }

/// <summary>
/// Stored by member name in session_metrics.state, so renaming a member changes the text written
/// for new rows.
/// </summary>
public enum SessionState { Active, Idle, Disconnected, Listen, Unknown }

public class ComputerInfo
{
    public string         Name              { get; set; } = "";
    public string         DisplayName       { get; set; } = "";
    public List<string>   Groups            { get; set; } = new();
    public ComputerStatus Status            { get; set; } = ComputerStatus.Offline;
    /// <summary>
    /// Computed from Status, so a computer in Error counts as not online; a new instance is Offline
    /// until Status is set.
    /// </summary>
    public bool           IsOnline          => Status == ComputerStatus.Online;
    public string         ErrorMessage      { get; set; } = "";
    public double         CpuPercent        { get; set; }
    public double         MemoryPercent     { get; set; }
    public double         MemoryUsedGB      { get; set; }
    public double         MemoryTotalGB     { get; set; }
    public double         DiskReadMBs       { get; set; }
    public double         DiskWriteMBs      { get; set; }
    public int            SessionCount      { get; set; }
    public int            ActiveCount       { get; set; }
    public int            IdleCount         { get; set; }
    public int            DisconnectedCount { get; set; }
    public DateTime       LastSeen          { get; set; }
    public string         OsVersion         { get; set; } = "";
    public double         UptimeHours       { get; set; }
    public bool           LogonEnabled      { get; set; } = true;
    public bool           DrainMode         { get; set; }
}

public class UserSession
{
    public string       Username          { get; set; } = "";
    public string       ComputerName      { get; set; } = "";
    public int          SessionId         { get; set; }
    public string       SessionName       { get; set; } = "";
    public SessionState State             { get; set; }
    public string       IdleTime          { get; set; } = "";
    public string       LogonTime         { get; set; } = "";
    public DateTime?    StateSince        { get; set; }
    public double       CpuPercent        { get; set; }
    public double       MemoryMB          { get; set; }
    public string       ClientName        { get; set; } = "";
    public string       ClientAddress     { get; set; } = "";
    public double       BandwidthSentMBps { get; set; }
    public double       BandwidthRecvMBps { get; set; }
}

public class ProcessInfo
{
    public string Name       { get; set; } = "";
    public int    Pid        { get; set; }
    public double MemoryMB   { get; set; }
    public double CpuPercent { get; set; }
}

public class AdGroup
{
    /// <summary>
    /// The groups table's row id; it stays 0 on an instance not read from the database.
    /// </summary>
    public int    Id                { get; set; }
    public string DisplayName       { get; set; } = "";
    public string DistinguishedName { get; set; } = "";
    public bool   IsActive          { get; set; } = true;
}

/// <summary>
/// Defaults apply when settings.json is missing. Because System.Text.Json keeps initialized values,
/// they also apply to any key the file leaves out.
/// </summary>
public class AppSettings
{
    public int    HttpPort               { get; set; } = 8080;
    public int    HttpsPort              { get; set; } = 8443;
    public bool   UseHttps               { get; set; }
    public bool   AutoStart              { get; set; } = true;
    public int    RefreshIntervalSeconds { get; set; } = 30;
    /// <summary>
    /// Empty or whitespace makes DatabaseService use rdsm.db in its data folder.
    /// </summary>
    public string CustomDatabasePath     { get; set; } = "";
}
