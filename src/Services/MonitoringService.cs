/*
 * Collects health data for remote Windows hosts and writes it onto a shared ComputerInfo object.
 * The data covers reachability by ping, WMI metrics (CPU, memory, disk, uptime, OS caption), a
 * Terminal Server registry value, user sessions parsed from quser output, and per-session CPU,
 * memory and client details. RefreshComputerAsync is the entry point. It pings first, then runs
 * the metrics, logon and session queries concurrently, and returns the session list. A static
 * per-computer cycle counter limits the costly per-session resource and client queries to odd
 * cycles. Most failures are swallowed, so callers get partly filled data rather than exceptions.
 * GetBandwidthAsync is called separately with sessions that were already collected, and samples
 * RemoteFX counters twice to get rates.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using FenleLio.RDSM.Shared.Models;

namespace FenleLio.RDSM.DataCollector.Services;

public static class MonitoringService
{
    /// <summary>
    /// Applies to each ping. An unreachable host makes IsOnlineAsync return false after about 1.5
    /// seconds rather than blocking a refresh.
    /// </summary>
    private const int PingTimeoutMs = 1500;

    /// <summary>
    /// Any reply status other than Success (for example a timeout) gives false, and so does any
    /// exception, such as a name that cannot be resolved. A host that drops ICMP is therefore
    /// treated as offline even if WMI would answer.
    /// </summary>
    public static async Task<bool> IsOnlineAsync(string computerName)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(computerName, PingTimeoutMs);
            return reply.Status == IPStatus.Success;
        }
        catch { return false; }
    }

    /// <summary>
    /// Counts refreshes per computer name, ignoring case, across all calls to RefreshComputerAsync.
    /// AddOrUpdate on a ConcurrentDictionary is atomic per key, so concurrent refreshes of
    /// different computers can share this map.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _refreshCycles =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Mutates the passed computer in place and returns its sessions. The offline path and the
    /// exception path both return an empty list. On the exception path, fields already written by
    /// earlier steps keep their new values.
    /// </summary>
    public static async Task<List<UserSession>> RefreshComputerAsync(ComputerInfo computer)
    {
        try
        {
            bool online = await IsOnlineAsync(computer.Name);
            if (!online)
            {
                // Only the live metrics and counts are zeroed. MemoryTotalGB, OsVersion,
                // UptimeHours, LogonEnabled and DrainMode keep whatever the last successful
                // refresh stored.
                computer.Status            = ComputerStatus.Offline;
                computer.CpuPercent        = 0;
                computer.MemoryPercent     = 0;
                computer.MemoryUsedGB      = 0;
                computer.DiskReadMBs       = 0;
                computer.DiskWriteMBs      = 0;
                computer.SessionCount      = 0;
                computer.ActiveCount       = 0;
                computer.IdleCount         = 0;
                computer.DisconnectedCount = 0;
                computer.LastSeen          = DateTime.UtcNow;
                return new List<UserSession>();
            }

            // Set before any WMI work. If QueryAllMetrics later fails to connect, the computer
            // stays Online and only ErrorMessage records the failure.
            computer.Status = ComputerStatus.Online;

            // Metrics, logon status and sessions are queried in parallel
            var metricsTask  = Task.Run(() => QueryAllMetrics(computer));
            // QueryAllMetrics and QueryLogonStatus write to different fields of the same computer
            // object from thread-pool threads. The session query runs on the async path.
            var logonTask    = Task.Run(() => QueryLogonStatus(computer));
            var sessionsTask = GetSessionsAsync(computer.Name);

            // Awaiting sessionsTask again after WhenAll only reads its already completed result.
            await Task.WhenAll(metricsTask, logonTask, sessionsTask);
            var sessions = await sessionsTask;

            // Heavy CPU/mem + client info — every other cycle to keep refresh fast
            int cycle = _refreshCycles.AddOrUpdate(computer.Name, 1, (_, c) => c + 1);
            // Session resources and client info are fetched only on each computer's odd cycles.
            if (sessions.Count > 0 && cycle % 2 == 1)
            {
                // Heavy CPU/mem — every other cycle
                try
                {
                    // Results are matched by session ID. Sessions with no line in the script
                    // output keep their existing CpuPercent and MemoryMB.
                    var resResult = await GetSessionResourcesAsync(computer.Name);
                    foreach (var s in sessions)
                        if (resResult.TryGetValue(s.SessionId, out var res))
                        { s.CpuPercent = res.Cpu; s.MemoryMB = res.MemMB; }
                }
                catch { }

                // Client info — WTS API direct, with 5s timeout
                try
                {
                    // Run WTS query with a timeout in case the server is slow to respond
                    var clientTask = Task.Run(() =>
                        GetSessionClientInfo(computer.Name, sessions.Select(s => s.SessionId)));
                    // The 5-second delay acts as a timeout. The WTS task is not cancelled when the
                    // delay wins; it keeps running and its result is discarded.
                    var completed  = await Task.WhenAny(clientTask, Task.Delay(5000));
                    if (completed == clientTask)
                    {
                        var clientInfo = await clientTask;
                        foreach (var s in sessions)
                            if (clientInfo.TryGetValue(s.SessionId, out var ci))
                            { s.ClientName = ci.name; s.ClientAddress = ci.address; }
                    }
                    // If timeout fires first, client fields remain empty — next cycle will get them
                }
                catch { }
            }

            // ParseQuser only yields Active, Idle or Disconnected sessions, so SessionCount equals
            // the sum of the three counts below.
            computer.SessionCount      = sessions.Count;
            computer.ActiveCount       = sessions.Count(s => s.State == SessionState.Active);
            computer.IdleCount         = sessions.Count(s => s.State == SessionState.Idle);
            computer.DisconnectedCount = sessions.Count(s => s.State == SessionState.Disconnected);
            computer.LastSeen          = DateTime.UtcNow;

            return sessions;
        }
        catch (Exception ex)
        {
            // ErrorMessage keeps the exception text. Status Error distinguishes this case from an
            // unreachable host.
            computer.ErrorMessage = ex.Message;
            computer.Status       = ComputerStatus.Error;
            return new List<UserSession>();
        }
    }

    /// <summary>
    /// Builds a path such as \\host\root\cimv2 but does not connect. Callers either call Connect or
    /// let a searcher connect on first use. The 8-second timeout bounds each WMI operation. Packet
    /// privacy requests encrypted DCOM traffic, and impersonation lets the remote side act as the
    /// caller.
    /// </summary>
    private static ManagementScope GetScope(string computerName, string ns = @"root\cimv2")
    {
        var scope = new ManagementScope($@"\\{computerName}\{ns}");
        scope.Options.Timeout        = TimeSpan.FromSeconds(8);
        scope.Options.Impersonation  = System.Management.ImpersonationLevel.Impersonate;
        scope.Options.Authentication = System.Management.AuthenticationLevel.PacketPrivacy;
        return scope;
    }

    /// <summary>
    /// Uses one scope for all the queries below. A failed connect records the error and returns
    /// before any field is cleared, so CPU, memory and disk values from the previous cycle remain.
    /// </summary>
    private static void QueryAllMetrics(ComputerInfo computer)
    {
        try
        {
            var scope = GetScope(computer.Name);
            try { scope.Connect(); }
            catch (Exception ex)
            {
                computer.ErrorMessage = $"WMI connect failed: {ex.Message}";
                return;
            }

            // CPU — Win32_PerfFormattedData_PerfOS_Processor _Total gives exact % utilisation.
            // Cleared first, so the fallback below runs whenever this cycle's counter gives nothing.
            computer.CpuPercent = 0;
            try
            {
                // The _Total instance aggregates all processors, so one row is enough.
                var q = new ObjectQuery("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'");
                using var cs = new ManagementObjectSearcher(scope, q);
                foreach (ManagementObject obj in cs.Get())
                {
                    // Only the first row is used. The loop breaks immediately after reading it.
                    computer.CpuPercent = Convert.ToDouble(obj["PercentProcessorTime"]);
                    break;
                }
            }
            catch { }

            // Fallback: Win32_Processor LoadPercentage if perf counter unavailable
            if (computer.CpuPercent == 0)
            {
                try
                {
                    // Averages LoadPercentage over all processor instances that report a value;
                    // for example, two sockets at 30 and 50 give 40. A genuine 0% reading from the
                    // first counter also lands here, because zero cannot be told apart from "no
                    // value".
                    var q = new ObjectQuery("SELECT LoadPercentage FROM Win32_Processor");
                    using var cs = new ManagementObjectSearcher(scope, q);
                    double sum=0; int cnt=0;
                    foreach (ManagementObject obj in cs.Get())
                    { if (obj["LoadPercentage"] != null) { sum += Convert.ToUInt16(obj["LoadPercentage"]); cnt++; } }
                    if (cnt > 0) computer.CpuPercent = sum / cnt;
                }
                catch { }
            }

            // Memory
            try
            {
                // Memory values come back in kilobytes, so dividing by 1024 twice gives gigabytes.
                // For example, 16777216 KB total and 4194304 KB free give 16 GB total, 12 GB used
                // and 75%.
                var q = new ObjectQuery("SELECT TotalVisibleMemorySize, FreePhysicalMemory, LastBootUpTime, Caption FROM Win32_OperatingSystem");
                using var os = new ManagementObjectSearcher(scope, q);
                foreach (ManagementObject obj in os.Get())
                {
                    double totalKB = Convert.ToDouble(obj["TotalVisibleMemorySize"]);
                    double freeKB  = Convert.ToDouble(obj["FreePhysicalMemory"]);
                    computer.MemoryTotalGB = totalKB / 1024 / 1024;
                    computer.MemoryUsedGB  = (totalKB - freeKB) / 1024 / 1024;
                    computer.MemoryPercent = totalKB > 0 ? (totalKB - freeKB) / totalKB * 100 : 0;
                    computer.OsVersion     = obj["Caption"]?.ToString() ?? "";
                    // LastBootUpTime is a DMTF datetime string. The converter returns local time,
                    // so it is compared with local DateTime.Now. A missing or malformed value
                    // throws, which is caught here and leaves UptimeHours unchanged.
                    try { var boot = ManagementDateTimeConverter.ToDateTime(obj["LastBootUpTime"]?.ToString() ?? ""); computer.UptimeHours = (DateTime.Now - boot).TotalHours; } catch { }
                    break;
                }
            }
            catch { }

            // Disk — try logical disk counters first, fall back to physical disk counters
            if (!TryGetDiskPerf(scope, computer, "Win32_PerfFormattedData_PerfDisk_LogicalDisk"))
                TryGetDiskPerf(scope, computer, "Win32_PerfFormattedData_PerfDisk_PhysicalDisk");
        }
        catch { }
    }

    /// <summary>
    /// Returns true only when a _Total row exists, and then sets both disk fields. If neither class
    /// yields a row, the disk fields keep their previous values. Bytes per second divided by
    /// 1048576 gives MB/s; for example, 5242880 becomes 5.
    /// </summary>
    private static bool TryGetDiskPerf(ManagementScope scope, ComputerInfo computer, string wmiClass)
    {
        try
        {
            var q = new ObjectQuery($"SELECT DiskReadBytesPersec, DiskWriteBytesPersec FROM {wmiClass} WHERE Name='_Total'");
            using var s = new ManagementObjectSearcher(scope, q);
            foreach (ManagementObject obj in s.Get())
            {
                computer.DiskReadMBs  = Convert.ToDouble(obj["DiskReadBytesPersec"])  / 1024 / 1024;
                computer.DiskWriteMBs = Convert.ToDouble(obj["DiskWriteBytesPersec"]) / 1024 / 1024;
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Reads the TSServerDrainMode DWORD through the registry provider in root\default. A nonzero
    /// provider return code or a null value is treated as logons enabled and no drain. A value of 0
    /// gives enabled. A value of 2 gives drain. Any other nonzero value, such as 1, gives
    /// LogonEnabled false and DrainMode false. Exceptions are only logged, so both fields keep
    /// their prior values.
    /// </summary>
    private static void QueryLogonStatus(ComputerInfo computer)
    {
        try
        {
            var scope = GetScope(computer.Name, @"root\default");
            scope.Connect();
            // StdRegProv GetDWORDValue — HKEY_LOCAL_MACHINE = 0x80000002
            using var stdReg  = new ManagementClass(scope, new ManagementPath("StdRegProv"), null);
            using var inParams = stdReg.GetMethodParameters("GetDWORDValue");
            inParams["hDefKey"]     = 0x80000002u;
            inParams["sSubKeyName"] = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
            inParams["sValueName"]  = "TSServerDrainMode";
            using var result = stdReg.InvokeMethod("GetDWORDValue", inParams, null);
            uint retVal = Convert.ToUInt32(result["ReturnValue"]);
            if (retVal != 0 || result["uValue"] == null)
            { computer.LogonEnabled = true; computer.DrainMode = false; return; }
            uint v = Convert.ToUInt32(result["uValue"]);
            computer.LogonEnabled = v == 0;
            computer.DrainMode    = v == 2;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[MonitoringService] QueryLogonStatus failed for {computer.Name}: {ex.Message}");
        }
    }

    // ── Sessions — via quser ──────────────────────────────────────────────────

    public static Task<List<UserSession>> GetSessionsAsync(string computerName)
        => GetSessionsViaQuserAsync(computerName);

    /// <summary>
    /// The first output line is skipped as the column header, and blank lines are ignored. An
    /// exception before or during the loop returns whatever sessions were already added, so the
    /// result can be empty.
    /// </summary>
    private static async Task<List<UserSession>> GetSessionsViaQuserAsync(string computerName)
    {
        var sessions = new List<UserSession>();
        try
        {
            var (output, _, _) = await FenleLio.RDSM.Shared.Services.PowerShellService.RunCommandAsync(
                "quser", $"/server:{computerName}", 10000);
            if (string.IsNullOrWhiteSpace(output)) return sessions;
            foreach (var line in output.Split('\n').Skip(1))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var s = ParseQuser(line, computerName);
                if (s != null) sessions.Add(s);
            }
        }
        catch { }
        return sessions;
    }

    /// <summary>
    /// Parses one fixed-width quser row. A leading "&gt;" marks the caller's own session and is
    /// replaced by a space to keep columns aligned. The username is the first 22 characters,
    /// trimmed. The remaining text is split on whitespace. Disconnected sessions often have an
    /// empty session-name column, so a numeric first token is taken as the ID. For example, tokens
    /// "4 Disc 1:10" give an empty name, ID 4, Disconnected state and an idle time of 1h 10m.
    /// </summary>
    private static UserSession? ParseQuser(string line, string computer)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            if (line.StartsWith(">")) line = " " + line[1..];
            if (line.Length < 20) return null;
            string username = line[..Math.Min(22, line.Length)].Trim();
            if (string.IsNullOrWhiteSpace(username) ||
                username.Equals("USERNAME", StringComparison.OrdinalIgnoreCase)) return null;
            string rest = line.Length > 22 ? line[22..] : "";
            var parts = rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) return null;
            int sessionId;
            string sessionName, stateStr;
            int numStart;
            if (int.TryParse(parts[0], out sessionId))
            {
                sessionName = ""; stateStr = parts.Length > 1 ? parts[1] : ""; numStart = 2;
            }
            else
            {
                // Here the tokens look like "rdp-tcp#3 3 Active 5". That gives name rdp-tcp#3 and
                // ID 3, and puts the idle column at index 3.
                sessionName = parts[0];
                if (!int.TryParse(parts.Length > 1 ? parts[1] : "", out sessionId)) return null;
                stateStr = parts.Length > 2 ? parts[2] : ""; numStart = 3;
            }
            SessionState state = stateStr.Trim().ToLowerInvariant() switch
            {
                "active" => SessionState.Active, "disc" => SessionState.Disconnected,
                "idle"   => SessionState.Idle,   "listen" => SessionState.Listen,
                _        => SessionState.Unknown
            };
            // Listener rows and unrecognised states are dropped, so callers only ever see user
            // sessions.
            if (state is SessionState.Listen or SessionState.Unknown) return null;
            var  idleTime = ParseIdleTime(parts.Length > numStart ? parts[numStart] : ".");
            // An Active session idle for a minute or more is reported as Idle. With idle "5", the
            // state becomes Idle and IdleTime becomes "5m".
            if (state == SessionState.Active && idleTime.TotalMinutes >= 1)
                state = SessionState.Idle;
            // All tokens after the idle column are rejoined and parsed with the current culture. A
            // parse failure leaves MinValue, which becomes an empty LogonTime. A successful parse
            // is formatted with the general short pattern.
            DateTime logonTime = DateTime.MinValue;
            if (parts.Length > numStart + 1)
                DateTime.TryParse(string.Join(" ", parts.Skip(numStart + 1)), out logonTime);
            return new UserSession
            {
                Username = username, ComputerName = computer, SessionId = sessionId,
                SessionName = sessionName, State = state,
                IdleTime = idleTime.TotalMinutes < 1 ? "" : FormatTimeSpan(idleTime),
                LogonTime = logonTime == DateTime.MinValue ? "" : logonTime.ToString("g")
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Only called with at least one minute. From a day up, the hours are dropped: 1d 5h gives
    /// "1d". Two hours five minutes gives "2h 5m", and 45 minutes gives "45m".
    /// </summary>
    private static string FormatTimeSpan(TimeSpan ts)
    {
        if (ts.TotalDays   >= 1) return $"{(int)ts.TotalDays}d";
        if (ts.TotalHours  >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m";
        return $"{(int)ts.TotalMinutes}m";
    }

    private static TimeSpan ParseIdleTime(string s)
    {
        // "." and "none" mean no idle time. Other accepted forms are "h:mm" (e.g. "2:05" gives 2h
        // 5m), "D+h:mm" past a day (e.g. "1+02:03" gives 1d 2h 3m), "Nd" for whole days, or plain
        // minutes; anything else counts as zero.
        if (string.IsNullOrWhiteSpace(s) || s == "." || s.Equals("none", StringComparison.OrdinalIgnoreCase))
            return TimeSpan.Zero;
        if (s.Contains(':'))
        {
            var days = 0;
            var plus = s.IndexOf('+');
            // With no "+", plus is -1, the whole string is split and days stays 0. A non-numeric
            // day prefix returns zero at once.
            if (plus > 0 && !int.TryParse(s[..plus], out days)) return TimeSpan.Zero;
            var p = s[(plus + 1)..].Split(':');
            // Anything other than exactly two numeric parts, such as "1:2:3", falls through to the
            // checks below. Those also fail for such input, so the result is zero.
            if (p.Length == 2 && int.TryParse(p[0], out var h) && int.TryParse(p[1], out var m))
                return new TimeSpan(days, h, m, 0);
        }
        if (s.EndsWith("d", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(s[..^1], out var d)) return TimeSpan.FromDays(d);
        if (int.TryParse(s, out var mins)) return TimeSpan.FromMinutes(mins);
        return TimeSpan.Zero;
    }

    // ── WTSApi P/Invoke — client IP/name per session ──────────────────────────
    private static class WtsApi
    {
        /// <summary>
        /// Passed as the wtsInfoClass argument by QueryString and QueryClientAddress.
        /// </summary>
        public const int WTSClientAddress = 14;
        public const int WTSClientName    = 10;

        /// <summary>
        /// CharSet.Auto binds to the Unicode entry points on Windows. PtrToStringAuto reads the
        /// returned buffers with the same encoding.
        /// </summary>
        [DllImport("wtsapi32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr WTSOpenServer(string pServerName);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSCloseServer(IntPtr hServer);

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool WTSQuerySessionInformation(
            IntPtr hServer, uint sessionId, int wtsInfoClass,
            out IntPtr ppBuffer, out uint pBytesReturned);

        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        // Read a string (null-terminated wide string) from WTS buffer
        public static string QueryString(IntPtr server, uint sessionId, int infoClass)
        {
            // A failed query or a null buffer yields an empty string. The buffer belongs to WTS
            // and is freed in finally after the string has been copied out.
            if (!WTSQuerySessionInformation(server, sessionId, infoClass, out var ptr, out _))
                return "";
            if (ptr == IntPtr.Zero) return "";
            try { return Marshal.PtrToStringAuto(ptr) ?? ""; }
            finally { WTSFreeMemory(ptr); }
        }

        // Read client IP address from WTS buffer (WTS_CLIENT_ADDRESS struct)
        public static string QueryClientAddress(IntPtr server, uint sessionId)
        {
            // At least 10 bytes are required because the reads below go up to offset 9. The buffer
            // is freed on every path that obtained a pointer.
            if (!WTSQuerySessionInformation(server, sessionId, WTSClientAddress, out var ptr, out var bytesReturned))
                return "";
            if (ptr == IntPtr.Zero || bytesReturned < 10) return "";
            try
            {
                // WTS_CLIENT_ADDRESS: Address family (int32) + Address bytes
                int af = Marshal.ReadInt32(ptr, 0);
                if (af != 2) return ""; // 2 = IPv4
                // Offsets 6 to 9 start two bytes into the address array that follows the 4-byte
                // family field. Those four bytes are read as the IPv4 octets. An all-zero address
                // is reported as empty.
                byte b1 = Marshal.ReadByte(ptr, 6);
                byte b2 = Marshal.ReadByte(ptr, 7);
                byte b3 = Marshal.ReadByte(ptr, 8);
                byte b4 = Marshal.ReadByte(ptr, 9);
                return (b1 == 0 && b2 == 0 && b3 == 0 && b4 == 0) ? "" : $"{b1}.{b2}.{b3}.{b4}";
            }
            finally { WTSFreeMemory(ptr); }
        }
    }

    /// <summary>
    /// Opens one server handle for all sessions and closes it in finally. An exception partway
    /// through returns the entries gathered so far. A repeated session ID overwrites its earlier
    /// entry.
    /// </summary>
    private static Dictionary<int, (string name, string address)> GetSessionClientInfo(
        string computerName, IEnumerable<int> sessionIds)
    {
        var result = new Dictionary<int, (string, string)>();
        IntPtr server = IntPtr.Zero;
        try
        {
            server = WtsApi.WTSOpenServer(computerName);
            foreach (var id in sessionIds)
            {
                var name    = WtsApi.QueryString(server, (uint)id, WtsApi.WTSClientName);
                var address = WtsApi.QueryClientAddress(server, (uint)id);
                result[id] = (name, address);
            }
        }
        catch { }
        finally { if (server != IntPtr.Zero) WtsApi.WTSCloseServer(server); }
        return result;
    }

    // Per-session CPU% and Memory via WMI, sampled twice 500 ms apart
    private static async Task<Dictionary<int, (double Cpu, double MemMB)>> GetSessionResourcesAsync(
        string computerName)
    {
        // Runs a PowerShell script that targets the computer through WMI. Single quotes in the
        // name are doubled to fit the single-quoted PowerShell literals. The script snapshots each
        // process's UserModeTime plus KernelModeTime, waits 500 ms and snapshots again. Each
        // process delta is divided by the elapsed ticks (both in 100 ns units) and by the logical
        // CPU count, then multiplied by 100. For example, 10,000,000 ticks of CPU over 5,000,000
        // elapsed ticks on 4 CPUs gives 50%. Processes that appear only in the second snapshot
        // count as 0 CPU. Working sets are summed per session in MB.
        var result = new Dictionary<int, (double Cpu, double MemMB)>();
        try
        {
            var safeName = computerName?.Replace("'", "''");
            var (output, _) = await FenleLio.RDSM.Shared.Services.PowerShellService.RunFileAsync(
$@"
$auth = [System.Management.AuthenticationLevel]::PacketPrivacy
$imp  = [System.Management.ImpersonationLevel]::Impersonate
$numCPU = (Get-WmiObject Win32_ComputerSystem -ComputerName '{safeName}' -Authentication $auth -Impersonation $imp -ErrorAction Stop).NumberOfLogicalProcessors
if (-not $numCPU -or $numCPU -lt 1) {{ $numCPU = 1 }}
$t1_ticks = [DateTime]::UtcNow.Ticks
$t1 = @{{}}
Get-WmiObject Win32_Process -ComputerName '{safeName}' -Authentication $auth -Impersonation $imp -ErrorAction Stop | ForEach-Object {{
    $t1[[int]$_.ProcessId] = [long]($_.UserModeTime + $_.KernelModeTime)
}}
Start-Sleep -Milliseconds 500
$t2_ticks = [DateTime]::UtcNow.Ticks
$elapsed = [math]::Max(1, $t2_ticks - $t1_ticks)
$sessions = @{{}}
Get-WmiObject Win32_Process -ComputerName '{safeName}' -Authentication $auth -Impersonation $imp -ErrorAction Stop | ForEach-Object {{
    $pid2 = [int]$_.ProcessId
    $sid  = [string]$_.SessionId
    $mem  = [long]$_.WorkingSetSize
    $cpu2 = [long]($_.UserModeTime + $_.KernelModeTime)
    $delta = if ($t1.ContainsKey($pid2)) {{ $cpu2 - $t1[$pid2] }} else {{ 0 }}
    if ($delta -lt 0) {{ $delta = 0 }}
    if (-not $sessions.ContainsKey($sid)) {{ $sessions[$sid] = @{{ CPU=0.0; Mem=0L }} }}
    $sessions[$sid].CPU += ($delta / $elapsed / $numCPU * 100)
    $sessions[$sid].Mem += $mem
}}
foreach ($kv in $sessions.GetEnumerator()) {{
    $memMB = [math]::Round($kv.Value.Mem / 1MB, 0)
    $cpu   = [math]::Min(100.0, [math]::Round($kv.Value.CPU, 1))
    Write-Output ""$($kv.Key)|$cpu|$memMB""
}}", 35000);

            // Each line is expected as "sessionId|cpu|memMB". Lines without three numeric fields
            // are skipped, and a repeated session ID keeps its last line. Any exception returns
            // the entries parsed so far.
            foreach (var line in output.Trim().Split('\n'))
            {
                var parts = line.Trim().Split('|');
                if (parts.Length >= 3 &&
                    int.TryParse(parts[0], out var sid) &&
                    double.TryParse(parts[1], System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var cpu) &&
                    double.TryParse(parts[2], System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var mem))
                {
                    result[sid] = (cpu, mem);
                }
            }
        }
        catch { }
        return result;
    }

    // ── Session Bandwidth via RemoteFX network counters ───────────────────────
    // Returns per-session (sent MB/s, received MB/s) for RDP-Tcp sessions
    public static async Task<Dictionary<string, (double Sent, double Recv)>> GetBandwidthAsync(
        IEnumerable<UserSession> activeSessions, int sampleSeconds = 3)
    {
        // Keys are "computer|username|sessionId", compared without case. Only Active or Idle
        // sessions whose name starts with "rdp-tcp#" are sampled. Each computer's group is sampled
        // concurrently with the others.
        var result = new Dictionary<string, (double, double)>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var tasks = activeSessions
                .Where(s => s.State is SessionState.Active or SessionState.Idle
                         && !string.IsNullOrEmpty(s.SessionName)
                         && s.SessionName.StartsWith("rdp-tcp#", StringComparison.OrdinalIgnoreCase))
                .GroupBy(s => s.ComputerName, StringComparer.OrdinalIgnoreCase)
                .ToList()
                .Select(async grp =>
                {
                    var computer = grp.Key;
                    var sessions = grp.ToList();

                    try
                    {
                        // Map WMI instance name -> session
                        var instanceMap = new Dictionary<string, UserSession>(StringComparer.OrdinalIgnoreCase);
                        foreach (var s in sessions)
                        {
                            // SessionName = "rdp-tcp#0" -> instance = "rdp-tcp 0"
                            var inst = "rdp-tcp " + s.SessionName[8..]; // strip "rdp-tcp#"
                            // Two sessions with the same session name on one computer map to the
                            // same instance, and the last one wins.
                            instanceMap[inst] = s;
                        }

                        // Take first sample
                        var scope = GetScope(computer, @"root\cimv2");
                        // The counters are cumulative byte totals, so two reads are needed to get
                        // a rate. An empty first read, whether from a failed connection or no
                        // matching instances, skips the computer and adds no entries for it.
                        var sample1 = await Task.Run(() => ReadRemoteFxCounters(scope, instanceMap.Keys));
                        if (sample1.Count == 0) return; // RemoteFX not installed

                        await Task.Delay(sampleSeconds * 1000);

                        // Second sample
                        var sample2 = await Task.Run(() => ReadRemoteFxCounters(scope, instanceMap.Keys));

                        // Calculate bytes/sec delta
                        foreach (var (inst, sess) in instanceMap)
                        {
                            if (!sample1.TryGetValue(inst, out var s1)) continue;
                            if (!sample2.TryGetValue(inst, out var s2)) continue;
                            // The counter difference is divided by the sample length, and negative
                            // differences are clamped to 0. For example, 3,145,728 bytes sent over
                            // 3 seconds is 1,048,576 B/s, which the next step turns into 1.0 MB/s.
                            double sendBps = Math.Max(0, (double)(s2.Sent - s1.Sent) / sampleSeconds);
                            double recvBps = Math.Max(0, (double)(s2.Recv - s1.Recv) / sampleSeconds);
                            // Convert bytes/sec to MB/s for display
                            double sendMbps = sendBps / 1_048_576.0;
                            double recvMbps = recvBps / 1_048_576.0;
                            var key = $"{computer}|{sess.Username}|{sess.SessionId}";
                            // The per-computer lambdas run concurrently and Dictionary is not
                            // thread-safe, so every write goes through this lock.
                            lock (result) result[key] = (sendMbps, recvMbps);
                        }
                    }
                    catch (Exception) { }
                });

            await Task.WhenAll(tasks);
        }
        catch (Exception) { }
        return result;
    }

    /// <summary>
    /// Returns raw cumulative sent and received byte totals for the requested instance names only.
    /// Connect is called on the same scope for each sample. Only ManagementException is handled
    /// here; any other exception propagates to the per-computer catch in GetBandwidthAsync.
    /// </summary>
    private static Dictionary<string, (long Sent, long Recv)> ReadRemoteFxCounters(
        ManagementScope scope, IEnumerable<string> instanceFilter)
    {
        var result = new Dictionary<string, (long, long)>(StringComparer.OrdinalIgnoreCase);
        var instances = instanceFilter.ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            scope.Connect();

            using var s = new ManagementObjectSearcher(
                scope,
                new ObjectQuery("SELECT Name, TotalSentBytes, TotalReceivedBytes FROM Win32_PerfRawData_Counters_RemoteFXNetwork"));
            foreach (ManagementObject obj in s.Get())
            {
                var name = obj["Name"]?.ToString();
                if (name == null || !instances.Contains(name)) continue;
                result[name] = (
                    Convert.ToInt64(obj["TotalSentBytes"]),
                    Convert.ToInt64(obj["TotalReceivedBytes"]));
            }
        }
        catch (ManagementException)
        {
            // Connection failed or RemoteFX WMI class not available — expected on servers without RemoteFX
        }
        return result;
    }
}
