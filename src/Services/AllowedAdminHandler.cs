using Microsoft.AspNetCore.Authorization;
using FenleLio.RDSM.Shared.Services;

namespace FenleLio.RDSM.DataCollector.Services
{
    /// <summary>
    /// Marker requirement with no data; the handler does all the checking.
    /// </summary>
    public class AllowedAdminRequirement : IAuthorizationRequirement { }

    public class AllowedAdminHandler : AuthorizationHandler<AllowedAdminRequirement>
    {
        private readonly DatabaseService _db;
        public AllowedAdminHandler(DatabaseService db) => _db = db;

        /// <summary>
        /// Call this after the allowed-user list changes; otherwise cached decisions can stay out
        /// of date for up to CacheTtl.
        /// </summary>
        public static void FlushCache()
        {
            lock (_cacheLock) _cache.Clear();
        }

        protected override Task HandleRequirementAsync(
            AuthorizationHandlerContext context,
            AllowedAdminRequirement requirement)
        {
            var username = context.User?.Identity?.Name ?? "";
            // An anonymous or nameless identity fails at once and is never cached.
            if (string.IsNullOrEmpty(username)) { context.Fail(); return Task.CompletedTask; }

            lock (_cacheLock)
            {
                if (_cache.TryGetValue(username, out var cached))
                {
                    // An expired entry is not removed here; it falls through to a fresh check and
                    // is overwritten below.
                    if (DateTime.UtcNow < cached.Expiry)
                    {
                        if (cached.Allowed) context.Succeed(requirement);
                        else                context.Fail();
                        return Task.CompletedTask;
                    }
                }
            }

            // Database and AD lookups run outside the lock so a slow query does not block other
            // users. Two concurrent requests for the same user may both query, and the later write
            // wins.
            var allowed = IsAllowed(username);

            lock (_cacheLock)
            {
                // Pruning removes only expired entries, so with more than 500 live users the cache
                // can stay above 500.
                _cache[username] = (allowed, DateTime.UtcNow.Add(CacheTtl));
                // Prevent unbounded growth
                if (_cache.Count > 500)
                    foreach (var key in _cache.Where(kv => DateTime.UtcNow >= kv.Value.Expiry).Select(kv => kv.Key).ToList())
                        _cache.Remove(key);
            }

            if (allowed) context.Succeed(requirement);
            else         context.Fail();

            return Task.CompletedTask;
        }

        // Static so the cache is shared across the whole process lifetime
        private static readonly Dictionary<string, (bool Allowed, DateTime Expiry)> _cache =
            new(StringComparer.OrdinalIgnoreCase);
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);
        private static readonly Lock _cacheLock = new();

        /// <summary>
        /// Returns on the first matching entry. For "CORP\alice", samPart is "alice": the entries
        /// "alice" and "CORP\alice" match, while "OTHER\alice" does not.
        /// </summary>
        private bool IsAllowed(string username)
        {
            var users = _db.GetAllowedUsers();
            // An empty list denies everyone, and that denial is cached like any other.
            if (users.Count == 0) return false; // no admins configured = deny all

            // Splitting with a count of 2 keeps everything after the first backslash as the
            // account part.
            var samPart = username.Contains('\\')
                ? username.Split('\\', 2)[1]
                : username;

            foreach (var entry in users)
            {
                if (entry.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                {
                    // AD group DN — expand members and match DOMAIN\user in full
                    var members = AdService.GetUsersInGroup(entry);
                    if (members.Any(m => string.Equals(m, username, StringComparison.OrdinalIgnoreCase)))
                        return true;
                }
                else
                {
                    // Individual user — DOMAIN\user matches in full, a plain SAM the SAM part
                    if (!entry.Contains('\\') && string.Equals(entry, samPart, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(entry,    username, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }
    }
}
