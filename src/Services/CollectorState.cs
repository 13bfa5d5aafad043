/*
 * Holds the collector's in-memory view shared across the process: current settings, computers from
 * active AD groups, the latest sessions, connected admin names and per-session state timestamps.
 * One lock guards the collections. Readers get copies of the lists so they can enumerate without
 * the lock, and writers swap in whole lists instead of editing them. Computer lists are built from
 * AD before the lock is taken. Settings, LastRefresh, IsPolling and ConnectedClientCount are
 * assigned without the lock.
 */
using FenleLio.RDSM.Shared.Models;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.DataCollector.Services
{
    public class CollectorState
    {
        private readonly object _lock = new();

        private List<ComputerInfo> _computers = new();
        private List<UserSession> _sessions = new();
        private List<string> _groupNames = new();
        public AppSettings Settings { get; private set; } = new();
        public DateTime LastRefresh { get; set; } = DateTime.MinValue;
        public bool IsPolling { get; set; }
        public int ConnectedClientCount { get; set; }
        public int ComputerCount { get { lock (_lock) return _computers.Count; } }
        public int OnlineComputerCount { get { lock (_lock) return _computers.Count(c => c.IsOnline); } }
        public int SessionCount { get { lock (_lock) return _sessions.Count; } }

        /// <summary>
        /// The set ignores case, so one user with two connections is stored once, and a single
        /// RemoveAdmin drops them entirely.
        /// </summary>
        public void AddAdmin(string username) { lock (_lock) _connectedAdmins.Add(username); }
        // Connected admins
        private readonly HashSet<string> _connectedAdmins = new(StringComparer.OrdinalIgnoreCase);

        public void RemoveAdmin(string username) { lock (_lock) _connectedAdmins.Remove(username); }
        /// <summary>
        /// Returns a copy, so callers can enumerate it while admins are added or removed.
        /// </summary>
        public List<string> GetAdmins() { lock (_lock) return [.. _connectedAdmins]; }

        // State since-timestamps: key = "computer|user|sessionId", value = (state, since)
        private readonly Dictionary<string, (SessionState State, DateTime Since)> _stateTimes = new();

        public void UpdateSettings(AppSettings s) => Settings = s;

        /// <summary>
        /// Settings and group rows are reloaded from the database, and AD is queried before the
        /// lock, so readers keep the old lists until the swap.
        /// </summary>
        public void ReloadGroups(DatabaseService db)
        {
            Settings = db.LoadSettings();
            var activeGroups = db.GetGroups().Where(g => g.IsActive).ToList();
            var computers = BuildComputerList(activeGroups);
            lock (_lock)
            {
                _computers = computers;
                _groupNames = activeGroups.Select(g => g.DisplayName).ToList();
            }
        }

        /// <summary>
        /// The copies are shallow: the lists are new, but the ComputerInfo objects inside them are
        /// shared.
        /// </summary>
        public List<ComputerInfo> GetComputers() { lock (_lock) return [.. _computers]; }
        public List<string> GetGroupNames() { lock (_lock) return [.. _groupNames]; }

        /// <summary>
        /// The given lists are stored as-is, not copied, so the caller must not change them
        /// afterwards.
        /// </summary>
        public void UpdateComputersAndSessions(List<ComputerInfo> computers, List<UserSession> sessions)
        {
            lock (_lock) { _computers = computers; _sessions = sessions; }
        }

        public void UpdateSessions(List<UserSession> sessions)
        {
            lock (_lock) { _sessions = sessions; }
        }

        public (List<ComputerInfo> Computers, List<UserSession> Sessions) GetSnapshot()
        {
            lock (_lock) return ([.. _computers], [.. _sessions]);
        }

        /// <summary>
        /// Writes StateSince onto the passed sessions. Key "PC1|bob|3" first seen Active at t0 is
        /// stored as (Active, t0) and gets StateSince t0 if it is null. Still Active later, it gets
        /// t0 again. Disconnected at t1, the entry becomes t1, but StateSince is only set when it
        /// is null.
        /// </summary>
        public void UpdateSessionStateTimes(List<UserSession> sessions)
        {
            lock (_lock)
            {
                foreach (var s in sessions)
                {
                    var key = $"{s.ComputerName}|{s.Username}|{s.SessionId}";
                    if (_stateTimes.TryGetValue(key, out var prev))
                    {
                        // Keep since timestamp if state hasn't changed
                        if (prev.State == s.State)
                            s.StateSince = prev.Since;
                        else
                            _stateTimes[key] = (s.State, DateTime.UtcNow);
                    }
                    else
                    {
                        _stateTimes[key] = (s.State, DateTime.UtcNow);
                    }

                    if (s.StateSince == null && _stateTimes.TryGetValue(key, out var cur))
                        s.StateSince = cur.Since;
                }

                // Prune stale entries (sessions that no longer exist)
                var activeKeys = sessions.Select(s => $"{s.ComputerName}|{s.Username}|{s.SessionId}").ToHashSet();
                // Keys missing from this call are dropped, so the list must hold every current
                // session; a session left out restarts its timestamp when it reappears.
                foreach (var stale in _stateTimes.Keys.Except(activeKeys).ToList())
                    _stateTimes.Remove(stale);
            }
        }

        /// <summary>
        /// Like ReloadGroups, but it uses the given groups and leaves Settings unchanged.
        /// </summary>
        public void SetGroups(DatabaseService db, List<AdGroup> groups)
        {
            var activeGroups = groups.Where(g => g.IsActive).ToList();
            var computers = BuildComputerList(activeGroups);
            lock (_lock)
            {
                _computers = computers;
                _groupNames = activeGroups.Select(g => g.DisplayName).ToList();
            }
        }

        /// <summary>
        /// Merges membership across groups: PC1 in groups A and B becomes one ComputerInfo with
        /// Groups [A, B]. Names ignore case, keeping the first spelling, and computers in no active
        /// group drop out.
        /// </summary>
        private static List<ComputerInfo> BuildComputerList(IEnumerable<AdGroup> activeGroups)
        {
            // One AD query per group
            var map = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in activeGroups)
            {
                foreach (var name in AdService.GetComputersInGroup(g.DistinguishedName))
                {
                    if (!map.TryGetValue(name, out var set))
                        map[name] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    set.Add(g.DisplayName);
                }
            }
            return map.Select(kv => new ComputerInfo
            {
                Name        = kv.Key,
                DisplayName = kv.Key,
                Groups      = kv.Value.ToList()
            }).ToList();
        }
    }
}
