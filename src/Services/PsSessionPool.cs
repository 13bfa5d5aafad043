/*
 * Collects user sessions from many remote computers through one in-process PowerShell runspace
 * that keeps a global pool of remote sessions. PollAsync is serialized by a semaphore. It makes
 * sure the runspace exists, rebuilds the pool when the computer list changes or no opened sessions
 * remain, runs quser on every pooled computer in one Invoke-Command, and parses the pipe-separated
 * output into a per-computer cache that GetSessions reads. RunScript runs each script under a
 * timeout, and a timeout discards the runspace, so the next poll starts from a fresh runspace and
 * pool.
 */
using System.Collections.Concurrent;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using FenleLio.RDSM.Shared.Models;
using SessionState = FenleLio.RDSM.Shared.Models.SessionState;

namespace FenleLio.RDSM.DataCollector.Services;

/// <summary>
/// Maintains a persistent local Runspace with a global PSSession pool.
/// quser is run via Invoke-Command across all sessions simultaneously,
/// rather than once per computer — eliminating per-computer WinRM connection overhead.
/// </summary>
internal static class PsSessionPool
{
    private static Runspace? _runspace;
    /// <summary>
    /// Serializes PollAsync so that only one poll touches the runspace and the global pool at a
    /// time.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);

    // Per-poll cache: computer → sessions found this cycle
    private static readonly Dictionary<string, List<UserSession>> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    // The computer list the current pool was built for
    private static string[] _poolComputers = Array.Empty<string>();
    /// <summary>
    /// False forces BuildPool on the next poll. It is cleared when the runspace is recreated or a
    /// script times out.
    /// </summary>
    private static bool _poolBuilt;
    /// <summary>
    /// Only overwritten on errors and never cleared, so it can still describe an earlier poll.
    /// </summary>
    private static string _lastError = "";

    public static string LastError => _lastError;

    /// <summary>
    /// Called with the full list of computer names.
    /// Rebuilds pool only when the computer list changes.
    /// Runs one Invoke-Command to collect quser output from all sessions in parallel.
    /// </summary>
    public static async Task PollAsync(string[] computers)
    {
        // An empty list returns before taking the lock and leaves the cache as it was.
        if (computers.Length == 0) return;

        await _lock.WaitAsync();
        try
        {
            // The PowerShell calls block, so they run on a thread-pool thread while the caller
            // awaits.
            await Task.Run(() =>
            {
                EnsureRunspace();
                if (_runspace == null) return;

                // Rebuild pool only if computer list changed
                bool listChanged = !_poolBuilt
                    || _poolComputers.Length != computers.Length
                    || !_poolComputers.SequenceEqual(computers, StringComparer.OrdinalIgnoreCase);

                // SequenceEqual is order-sensitive, so the same names in a different order also
                // rebuild the pool.
                if (listChanged) BuildPool(computers);
                // Any RunScript timeout sets _runspace to null, so each stage checks for that
                // before the next one runs.
                if (_runspace == null) return;

                // Evict dead sessions
                RunScript(@"
if ($global:SessionPool) {
    $global:SessionPool = @($global:SessionPool | Where-Object { $_.State -eq 'Opened' })
    if ($global:SessionPool.Count -eq 0) { $global:SessionPool = $null }
}", 10000);

                string poolCheck = RunScript(
                    "if ($global:SessionPool -and $global:SessionPool.Count -gt 0) { 'yes' } else { 'no' }",
                    5000);

                // If eviction left no opened sessions, the pool is rebuilt even when the computer
                // list is unchanged.
                if (poolCheck.Trim() != "yes") BuildPool(computers);
                if (_runspace == null) return;

                // Run quser across all sessions in parallel — one call for all computers
                string raw = RunScript(@"
if (-not $global:SessionPool -or $global:SessionPool.Count -eq 0) { return }
$results = Invoke-Command `
    -Session $global:SessionPool `
    -ThrottleLimit 25 `
    -ErrorAction SilentlyContinue `
    -ScriptBlock {
        $lines = quser 2>$null
        foreach ($line in ($lines | Select-Object -Skip 1)) {
            if (-not $line -or -not $line.Trim()) { continue }
            $l = $line.TrimStart()
            if ($l.StartsWith('>')) { $l = $l.Substring(1).TrimStart() }
            $parts = [regex]::Split($l, '\s{2,}') | Where-Object { $_ -ne '' }
            if ($parts.Count -ge 6) {
                # Active/Idle: username  sessionname  id  state  idle  logon
                [pscustomobject]@{ U=$parts[0]; Sn=$parts[1]; I=$parts[2]; T=$parts[3]; D=$parts[4]; L=$parts[5] }
            } elseif ($parts.Count -ge 5) {
                # Disconnected: username  id  state  idle  logon  (SESSIONNAME blank)
                [pscustomobject]@{ U=$parts[0]; Sn=''; I=$parts[1]; T=$parts[2]; D=$parts[3]; L=$parts[4] }
            }
        }
    }
foreach ($r in $results) {
    if ($null -eq $r) { continue }
    ""$($r.PSComputerName)|$($r.U)|$($r.Sn)|$($r.I)|$($r.T)|$($r.D)|$($r.L)""
}", 30000);

                // Reached only when the runspace survived every step; an earlier return leaves the
                // previous cache in place.
                ParseAndCache(raw, computers);
            });
        }
        catch (Exception ex) { _lastError = "PollAsync outer: " + ex.Message; }
        finally { _lock.Release(); }
    }

    /// <summary>Returns cached sessions for a computer from the last PollAsync call.</summary>
    public static List<UserSession> GetSessions(string computerName)
    {
        // Returns a copy of the list, so callers cannot alter the cached list; an unknown computer
        // gives an empty list.
        lock (_cache)
            return _cache.TryGetValue(computerName, out var s) ? s.ToList() : new List<UserSession>();
    }

    // ── Private helpers ────────────────────────────────────────────────────

    private static void EnsureRunspace()
    {
        // A runspace that is missing, or in any state other than Opened, is disposed and replaced.
        if (_runspace?.RunspaceStateInfo.State == RunspaceState.Opened) return;
        _runspace?.Dispose();
        _runspace = RunspaceFactory.CreateRunspace();
        _runspace.Open();
        RunScript("Set-ExecutionPolicy -ExecutionPolicy Bypass -Scope Process -Force", 5000);
        // The pool lived in the old runspace's global scope, so it is marked unbuilt and must be
        // created again.
        _poolBuilt = false;
        _poolComputers = Array.Empty<string>();
    }

    private static void BuildPool(string[] computers)
    {
        _poolComputers = computers;
        _poolBuilt = false;

        // Single quotes inside names are doubled to form PowerShell literals: a'b becomes 'a''b'.
        string compList = string.Join(", ",
            computers.Select(c => "'" + c.Replace("'", "''") + "'"));

        // Existing sessions are removed before new ones are created. With SilentlyContinue,
        // computers that fail to connect simply leave no session in the pool.
        RunScript($@"
$so = New-PSSessionOption -OpenTimeout 10000 -CancelTimeout 5000 -OperationTimeout 20000
if ($global:SessionPool) {{
    Remove-PSSession $global:SessionPool -ErrorAction SilentlyContinue
    $global:SessionPool = $null
}}$global:SessionPool = New-PSSession -ComputerName @({compList}) -ThrottleLimit 25 -SessionOption $so -ErrorAction SilentlyContinue",
            35000);

        // False when the script timed out, since a timeout nulls _runspace; the next poll then
        // rebuilds the pool.
        _poolBuilt = _runspace != null;
    }

    private static string RunScript(string script, int timeoutMs = 30000)
    {
        if (_runspace == null) return "";
        using var ps = PowerShell.Create();
        ps.Runspace = _runspace;
        ps.AddScript(script);

        var results = new PSDataCollection<PSObject>();
        // Output is collected in results while the call runs asynchronously, which lets the wait
        // below apply a timeout.
        var handle  = ps.BeginInvoke<PSObject, PSObject>(null, results);

        // On timeout the runspace is disposed and nulled, so EnsureRunspace builds a fresh one
        // next time. The message uses whole seconds, so 35000 ms gives 35s.
        if (!handle.AsyncWaitHandle.WaitOne(timeoutMs))
        {
            try { ps.Stop(); } catch { }
            _lastError = $"Script timed out after {timeoutMs / 1000}s";
            try { _runspace?.Dispose(); } catch { }
            _runspace = null;
            _poolBuilt = false;
            return "";
        }

        // Exceptions from EndInvoke are ignored, and script errors are read from the error stream
        // instead.
        try { ps.EndInvoke(handle); } catch { }

        // Errors are recorded, but any output is still returned, so partial results from reachable
        // computers are parsed.
        if (ps.HadErrors)
        {
            var errs = ps.Streams.Error
                .Select(e => e.Exception?.Message ?? e.ToString())
                .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            if (errs.Count > 0) _lastError = string.Join("; ", errs);
        }

        var sb = new System.Text.StringBuilder();
        foreach (var r in results)
            if (r != null) sb.AppendLine(r.ToString());
        return sb.ToString();
    }

    private static void ParseAndCache(string output, string[] computers)
    {
        var newCache = new Dictionary<string, List<UserSession>>(StringComparer.OrdinalIgnoreCase);

        // Each line reads computer|user|sessionName|id|state|idle|logon, as written by the remote
        // script. Lines with fewer than seven fields are dropped.
        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.Trim();
            if (string.IsNullOrEmpty(line)) continue;

            var p = line.Split('|');
            if (p.Length < 7) continue;

            string psComputer = p[0].Trim();
            string username   = p[1].Trim();
            string sname      = p[2].Trim();
            string sidStr     = p[3].Trim();
            string stateStr   = p[4].Trim();
            string idleRaw    = p[5].Trim();
            string logon      = p[6].Trim();

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(psComputer)) continue;
            // Sessions with a non-numeric id are skipped. Invoke-Command may report a short name,
            // which is mapped to the requested entry that equals it or starts with it plus a dot,
            // so pc1 matches pc1.domain; otherwise the reported name is kept.
            if (!int.TryParse(sidStr, out int sid)) continue;

            // Map PS-reported computer name back to original FQDN
            string computer = computers.FirstOrDefault(
                c => c.Equals(psComputer, StringComparison.OrdinalIgnoreCase)
                  || c.StartsWith(psComputer + ".", StringComparison.OrdinalIgnoreCase))
                ?? psComputer;

            double idleMins = ParseIdleMinutes(idleRaw);
            // quser's "Disc" marks a disconnected session. Otherwise one minute or more of idle
            // time makes a session Idle, so "5" is Idle and "." is Active.
            var sessionState = stateStr.Equals("Disc", StringComparison.OrdinalIgnoreCase)
                ? SessionState.Disconnected
                : idleMins >= 1.0 ? SessionState.Idle : SessionState.Active;

            if (!newCache.TryGetValue(computer, out var list))
                newCache[computer] = list = new();

            list.Add(new UserSession
            {
                Username = username, ComputerName = computer, SessionId = sid,
                SessionName = sname, State = sessionState, IdleTime = idleRaw, LogonTime = logon
            });
        }

        // The cache is replaced wholesale, so a computer with no sessions this poll, or whose
        // remote call failed, no longer has an entry.
        lock (_cache)
        {
            _cache.Clear();
            foreach (var kv in newCache) _cache[kv.Key] = kv.Value;
        }
    }

    private static double ParseIdleMinutes(string raw)
    {
        // Empty, ".", "0" and "none" all mean no idle time.
        if (raw is "." or "" or "0" or "none") return 0;
        int colon = raw.IndexOf(':');
        int plus  = raw.IndexOf('+');
        // "1:30" gives 90 minutes and "1+02:03" (a day and more) 1563; bare numbers are taken as
        // minutes.
        int days = 0;
        if (colon > 0
            && (plus < 0 || plus < colon && int.TryParse(raw[..plus], out days))
            && int.TryParse(raw[(plus + 1)..colon], out int h)
            && int.TryParse(raw[(colon + 1)..], out int m))
            return days * 1440.0 + h * 60.0 + m;
        // Anything unparsable counts as 0. For example, "1:xx" fails the minute parse above and
        // then fails here too.
        return double.TryParse(raw, out double d) ? d : 0;
    }
}
