/*
 * Keeps the collector's SQLite store. Every public method opens a fresh connection through Open
 * and runs one command through Execute or Query, or a transaction of inserts through InsertAll,
 * then closes it. Only the connection string is kept between calls. Initialize must run before the
 * other methods to create the tables, and repeated runs are harmless because of IF NOT EXISTS.
 * Times are written in one fixed invariant format, so text comparison and substr on the timestamp
 * columns behave like time arithmetic.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using FenleLio.RDSM.Shared.Contracts;
using FenleLio.RDSM.Shared.Models;

namespace FenleLio.RDSM.Shared.Services;

/// <summary>
/// The collector's SQLite database: monitored groups, allowed admins, the audit log and the metrics
/// stored on every poll for the analytics queries. Times are stored as UTC text.
/// </summary>
public class DatabaseService
{
    /// <summary>The folder of the crash log, the certificate, the settings and the database.</summary>
    public static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "FenleLio RDS Manager Enterprise");

    /// <summary>
    /// Fixed in the data folder; a custom database path does not move it.
    /// </summary>
    public static string SettingsPath => Path.Combine(DataFolder, "settings.json");

    /// <summary>
    /// Fixed-width, zero-padded and year first, so the text order of a timestamp column matches
    /// time order and &gt;= against a formatted since-time filters correctly. Characters 1 to 10
    /// are the date and 12 to 13 the hour, which GetSessionTrends and GetPeakHours cut out with
    /// substr.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

    private readonly string _connectionString;

    /// <summary>An empty path means rdsm.db in the data folder.</summary>
    public DatabaseService(string? customDatabasePath)
    {
        var path = string.IsNullOrWhiteSpace(customDatabasePath)
            ? Path.Combine(DataFolder, "rdsm.db")
            : customDatabasePath;
        // Creates the parent folder of the database so SQLite can create the file on first open; a
        // relative path is resolved against the current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
    }

    // --- Settings ---

    /// <summary>Reads settings.json from the data folder; a missing file gives the defaults.</summary>
    public static AppSettings LoadSettingsFromDefaultCfg()
        => File.Exists(SettingsPath)
            ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath),
                  new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new AppSettings()
            : new AppSettings();

    /// <summary>
    /// Ignores the instance's database path: settings always come from settings.json in the data
    /// folder. A file holding JSON null also gives the defaults, through the ?? in the static
    /// method.
    /// </summary>
    public AppSettings LoadSettings() => LoadSettingsFromDefaultCfg();

    // --- Schema ---

    public void Initialize() => Execute(@"
CREATE TABLE IF NOT EXISTS groups (
    id                 INTEGER PRIMARY KEY AUTOINCREMENT,
    display_name       TEXT NOT NULL,
    distinguished_name TEXT NOT NULL UNIQUE COLLATE NOCASE,
    is_active          INTEGER NOT NULL DEFAULT 1);
CREATE TABLE IF NOT EXISTS allowed_users (
    username TEXT PRIMARY KEY COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS audit_log (
    id            INTEGER PRIMARY KEY AUTOINCREMENT,
    timestamp     TEXT NOT NULL,
    username      TEXT NOT NULL,
    action        TEXT NOT NULL,
    target        TEXT NOT NULL,
    details       TEXT NOT NULL,
    success       INTEGER NOT NULL,
    error_message TEXT);
CREATE TABLE IF NOT EXISTS computer_metrics (
    timestamp          TEXT NOT NULL,
    computer           TEXT NOT NULL COLLATE NOCASE,
    cpu_percent        REAL NOT NULL,
    memory_percent     REAL NOT NULL,
    disk_read_mbs      REAL NOT NULL,
    disk_write_mbs     REAL NOT NULL,
    session_count      INTEGER NOT NULL,
    active_count       INTEGER NOT NULL,
    idle_count         INTEGER NOT NULL,
    disconnected_count INTEGER NOT NULL);
CREATE INDEX IF NOT EXISTS ix_computer_metrics_time ON computer_metrics (timestamp);
CREATE TABLE IF NOT EXISTS session_metrics (
    timestamp   TEXT NOT NULL,
    computer    TEXT NOT NULL COLLATE NOCASE,
    username    TEXT NOT NULL COLLATE NOCASE,
    session_id  INTEGER NOT NULL,
    state       TEXT NOT NULL,
    cpu_percent REAL NOT NULL,
    memory_mb   REAL NOT NULL,
    sent_mbps   REAL NOT NULL,
    recv_mbps   REAL NOT NULL);
CREATE INDEX IF NOT EXISTS ix_session_metrics_time ON session_metrics (timestamp);");

    // --- Groups ---

    public List<AdGroup> GetGroups() => Query(
        "SELECT id, display_name, distinguished_name, is_active FROM groups ORDER BY display_name",
        r => new AdGroup
        {
            Id                = r.GetInt32(0),
            DisplayName       = r.GetString(1),
            DistinguishedName = r.GetString(2),
            IsActive          = r.GetBoolean(3),
        });

    /// <summary>
    /// distinguished_name is unique under NOCASE, so a DN already present in any letter case is
    /// silently skipped and the stored display name stays as first added. New rows get is_active 1
    /// from the column default.
    /// </summary>
    public void AddGroup(string displayName, string distinguishedName) => Execute(
        "INSERT OR IGNORE INTO groups (display_name, distinguished_name) VALUES (@name, @dn)",
        ("@name", displayName), ("@dn", distinguishedName));

    /// <summary>
    /// An id with no row deletes nothing and raises no error.
    /// </summary>
    public void RemoveGroup(int id) => Execute("DELETE FROM groups WHERE id = @id", ("@id", id));

    // --- Allowed users: user names (DOMAIN\user or user) and group DNs ---

    public List<string> GetAllowedUsers()
        => Query("SELECT username FROM allowed_users ORDER BY username", r => r.GetString(0));

    /// <summary>
    /// username is the primary key under NOCASE collation, so a name already stored in any case is
    /// ignored without error.
    /// </summary>
    public void AddAllowedUser(string username)
        => Execute("INSERT OR IGNORE INTO allowed_users (username) VALUES (@u)", ("@u", username));

    /// <summary>
    /// Matches through the column's NOCASE collation, so the case of the argument does not matter.
    /// </summary>
    public void RemoveAllowedUser(string username)
        => Execute("DELETE FROM allowed_users WHERE username = @u", ("@u", username));

    // --- Audit log ---

    public void WriteAudit(string user, AuditAction action, string target, string details,
        bool success = true, string? errorMessage = null, DateTime? timestamp = null) => Execute(@"
INSERT INTO audit_log (timestamp, username, action, target, details, success, error_message)
VALUES (@t, @user, @action, @target, @details, @success, @error)",
        ("@t", Format((timestamp ?? DateTime.UtcNow).ToUniversalTime())), ("@user", user),
        ("@action", action.ToString()), ("@target", target ?? ""), ("@details", details ?? ""),
        ("@success", success), ("@error", errorMessage));

    /// <summary>The entries of the last hours, newest first.</summary>
    public List<AuditEntry> GetAuditLog(double hours) => Query(@"
SELECT id, timestamp, username, action, target, details, success, error_message FROM audit_log
WHERE timestamp >= @since ORDER BY timestamp DESC, id DESC",
        r => new AuditEntry
        {
            Id           = r.GetInt64(0),
            Timestamp    = Parse(r.GetString(1)),
            Username     = r.GetString(2),
            Action       = Enum.Parse<AuditAction>(r.GetString(3)),
            Target       = r.GetString(4),
            Details      = r.GetString(5),
            Success      = r.GetBoolean(6),
            ErrorMessage = r.IsDBNull(7) ? null : r.GetString(7),
        },
        ("@since", Format(DateTime.UtcNow.AddHours(-hours))));

    // --- Metrics, one timestamp for all the rows of one poll ---

    public void InsertComputerMetrics(List<ComputerInfo> computers)
        => InsertAll(computers, @"
INSERT INTO computer_metrics VALUES (@t, @computer, @cpu, @mem, @read, @write, @sessions, @active, @idle, @disc)",
            c => [("@computer", c.Name), ("@cpu", c.CpuPercent), ("@mem", c.MemoryPercent),
                  ("@read", c.DiskReadMBs), ("@write", c.DiskWriteMBs), ("@sessions", c.SessionCount),
                  ("@active", c.ActiveCount), ("@idle", c.IdleCount), ("@disc", c.DisconnectedCount)]);

    public void InsertSessionMetrics(List<UserSession> sessions)
        => InsertAll(sessions, @"
INSERT INTO session_metrics VALUES (@t, @computer, @user, @id, @state, @cpu, @mem, @sent, @recv)",
            s => [("@computer", s.ComputerName), ("@user", s.Username), ("@id", s.SessionId),
                  ("@state", s.State.ToString()), ("@cpu", s.CpuPercent), ("@mem", s.MemoryMB),
                  ("@sent", s.BandwidthSentMBps), ("@recv", s.BandwidthRecvMBps)]);

    // --- Analytics ---

    public List<ComputerMetricPoint> GetComputerMetrics(string computer, int hours) => Query(@"
SELECT timestamp, cpu_percent, memory_percent, disk_read_mbs, disk_write_mbs FROM computer_metrics
WHERE computer = @computer AND timestamp >= @since ORDER BY timestamp",
        r => new ComputerMetricPoint
        {
            Timestamp     = Parse(r.GetString(0)),
            CpuPercent    = r.GetDouble(1),
            MemoryPercent = r.GetDouble(2),
            DiskReadMBs   = r.GetDouble(3),
            DiskWriteMBs  = r.GetDouble(4),
        },
        ("@computer", computer), ("@since", SinceHours(hours)));

    /// <summary>
    /// Rows of one computer, matched without regard to case, from the last hours until now, oldest
    /// first; a computer never inserted gives an empty list.
    /// </summary>
    public List<SessionCountPoint> GetComputerSessionMetrics(string computer, int hours) => Query(@"
SELECT timestamp, session_count, active_count, idle_count, disconnected_count FROM computer_metrics
WHERE computer = @computer AND timestamp >= @since ORDER BY timestamp",
        r => new SessionCountPoint
        {
            Timestamp    = Parse(r.GetString(0)),
            Total        = r.GetInt32(1),
            Active       = r.GetInt32(2),
            Idle         = r.GetInt32(3),
            Disconnected = r.GetInt32(4),
        },
        ("@computer", computer), ("@since", SinceHours(hours)));

    // The farm-wide session total of each poll, the base of the trend and peak-hour queries.
    private const string FarmTotals = @"
(SELECT timestamp, SUM(session_count) AS total FROM computer_metrics
 WHERE timestamp >= @since GROUP BY timestamp)";

    public List<SessionTrendPoint> GetSessionTrends(int days) => Query($@"
SELECT substr(timestamp, 1, 10) AS day, MAX(total), AVG(total) FROM {FarmTotals}
GROUP BY day ORDER BY day",
        r => new SessionTrendPoint
        {
            Date         = Parse(r.GetString(0), "yyyy-MM-dd"),
            PeakSessions = r.GetInt32(1),
            AvgSessions  = r.GetDouble(2),
        },
        ("@since", SinceDays(days)));

    /// <summary>
    /// Averages the per-poll totals of each UTC hour over all days in range; hours without any poll
    /// are absent from the result rather than given as zero.
    /// </summary>
    public List<PeakHourPoint> GetPeakHours(int days) => Query($@"
SELECT CAST(substr(timestamp, 12, 2) AS INTEGER) AS hour, AVG(total) FROM {FarmTotals}
GROUP BY hour ORDER BY hour",
        r => new PeakHourPoint { Hour = r.GetInt32(0), AvgSessions = r.GetDouble(1) },
        ("@since", SinceDays(days)));

    /// <summary>
    /// At most ten computers, highest average session_count first, with ties ordered by name.
    /// </summary>
    public List<TopComputerPoint> GetTopComputers(int days) => Query(@"
SELECT computer, AVG(session_count), MAX(session_count), AVG(cpu_percent) FROM computer_metrics
WHERE timestamp >= @since GROUP BY computer ORDER BY AVG(session_count) DESC, computer LIMIT 10",
        r => new TopComputerPoint
        {
            ComputerName  = r.GetString(0),
            AvgSessions   = r.GetDouble(1),
            PeakSessions  = r.GetInt32(2),
            AvgCpuPercent = r.GetDouble(3),
        },
        ("@since", SinceDays(days)));

    public List<AllComputerMetricPoint> GetAllComputerMetrics(int hours) => Query(@"
SELECT timestamp, computer, cpu_percent, memory_percent, session_count FROM computer_metrics
WHERE timestamp >= @since ORDER BY timestamp, computer",
        r => new AllComputerMetricPoint
        {
            Timestamp     = Parse(r.GetString(0)),
            ComputerName  = r.GetString(1),
            CpuPercent    = r.GetDouble(2),
            MemoryPercent = r.GetDouble(3),
            SessionCount  = r.GetInt32(4),
        },
        ("@since", SinceHours(hours)));

    /// <summary>Bandwidth summed per poll over the sessions of the user and computer, when given.</summary>
    public List<BandwidthPoint> GetBandwidthTrends(int days, string? user, string? computer) => Query(@"
SELECT timestamp, SUM(sent_mbps), SUM(recv_mbps) FROM session_metrics
WHERE timestamp >= @since
  AND (@user IS NULL OR username = @user)
  AND (@computer IS NULL OR computer = @computer)
GROUP BY timestamp ORDER BY timestamp",
        r => new BandwidthPoint
        {
            Timestamp = Parse(r.GetString(0)),
            SentMBps  = r.GetDouble(1),
            RecvMBps  = r.GetDouble(2),
        },
        ("@since", SinceDays(days)),
        ("@user", string.IsNullOrEmpty(user) ? null : user),
        ("@computer", string.IsNullOrEmpty(computer) ? null : computer));

    /// <summary>
    /// Averages over session rows, so a user with two sessions in one poll adds two samples. Users
    /// are ranked by mean sent plus received, at most ten, with ties ordered by name.
    /// </summary>
    public List<TopUserPoint> GetTopUsers(int days) => Query(@"
SELECT username, AVG(sent_mbps), AVG(recv_mbps) FROM session_metrics
WHERE timestamp >= @since GROUP BY username ORDER BY AVG(sent_mbps + recv_mbps) DESC, username LIMIT 10",
        r => new TopUserPoint
        {
            Username    = r.GetString(0),
            AvgSentMBps = r.GetDouble(1),
            AvgRecvMBps = r.GetDouble(2),
        },
        ("@since", SinceDays(days)));

    /// <summary>
    /// DISTINCT uses the column's NOCASE collation, so names differing only in case come back once.
    /// </summary>
    public List<string> GetUserNames(int days) => Query(
        "SELECT DISTINCT username FROM session_metrics WHERE timestamp >= @since ORDER BY username",
        r => r.GetString(0),
        ("@since", SinceDays(days)));

    // --- Helpers ---

    private static string Format(DateTime utc) => utc.ToString(TimeFormat, CultureInfo.InvariantCulture);
    /// <summary>
    /// Both helpers count back from UTC now, and the text they give is compared with &gt;= against
    /// the timestamp column.
    /// </summary>
    private static string SinceHours(int hours) => Format(DateTime.UtcNow.AddHours(-hours));
    private static string SinceDays(int days) => Format(DateTime.UtcNow.AddDays(-days));

    /// <summary>
    /// The stored text has no zone; AssumeUniversal with AdjustToUniversal returns a DateTime of
    /// Utc kind. GetSessionTrends passes the date-only format for its day keys.
    /// </summary>
    private static DateTime Parse(string text, string format = TimeFormat)
        => DateTime.ParseExact(text, format, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    /// <summary>
    /// A new connection per call, which the caller must dispose.
    /// </summary>
    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql,
        (string Name, object? Value)[] args)
    {
        var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        // A null value is sent as DBNull so the statement sees SQL NULL. The @user IS NULL tests
        // in GetBandwidthTrends and a null error_message depend on this.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Runs the whole command text, including the several statements of Initialize, and closes the
    /// connection before returning.
    /// </summary>
    private void Execute(string sql, params (string Name, object? Value)[] args)
    {
        using var connection = Open();
        using var cmd = Command(connection, sql, args);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// map reads columns by ordinal in SELECT order and is called once per row. All rows are copied
    /// into the list before the reader and connection are disposed.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params (string Name, object? Value)[] args)
    {
        using var connection = Open();
        using var cmd = Command(connection, sql, args);
        using var reader = cmd.ExecuteReader();
        var list = new List<T>();
        while (reader.Read()) list.Add(map(reader));
        return list;
    }

    private void InsertAll<T>(List<T> items, string sql, Func<T, (string Name, object? Value)[]> args)
    {
        // Taken once before the loop, so all rows of one call share a timestamp; the GROUP BY
        // timestamp queries use it to tell polls apart.
        var now = Format(DateTime.UtcNow);
        using var connection = Open();
        // One transaction for the call: if any insert throws, disposing tx without Commit rolls
        // back every row of it. An empty list commits an empty transaction and writes nothing.
        using var tx = connection.BeginTransaction();
        foreach (var item in items)
        {
            // @t comes first and the item's parameters follow it, so no item should supply @t as
            // well.
            using var cmd = Command(connection, sql, [("@t", now), .. args(item)]);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }
}
