using System.DirectoryServices;
using System.Text;
using FenleLio.RDSM.Shared.Models;

namespace FenleLio.RDSM.Shared.Services;

/// <summary>
/// Active Directory look-ups, bound serverless to the domain of this machine. Where the directory
/// can't be reached, each look-up gives an empty list.
/// </summary>
public static class AdService
{
    /// <summary>Groups whose cn contains the filter.</summary>
    public static List<AdGroup> SearchGroups(string filter)
    {
        var cn = string.IsNullOrEmpty(filter) ? "*" : $"*{Escape(filter)}*";
        return Search($"(&(objectClass=group)(cn={cn}))", ["cn", "distinguishedName"],
            r => new AdGroup { DisplayName = Value(r, "cn"), DistinguishedName = Value(r, "distinguishedName") });
    }

    /// <summary>dNSHostName of each computer that is a member of the group.</summary>
    public static List<string> GetComputersInGroup(string groupDn)
        => Search($"(&(objectClass=computer)(memberOf={Escape(groupDn)}))", ["dNSHostName"],
            r => Value(r, "dNSHostName")).Where(n => n != "").ToList();

    /// <summary>msDS-PrincipalName (DOMAIN\account) of each user that is a member of the group.</summary>
    public static List<string> GetUsersInGroup(string groupDn)
        => Search($"(&(objectClass=user)(memberOf={Escape(groupDn)}))", ["msDS-PrincipalName"],
            r => Value(r, "msDS-PrincipalName")).Where(n => n != "").ToList();

    private static List<T> Search<T>(string filter, string[] properties, Func<SearchResult, T> map)
    {
        var list = new List<T>();
        try
        {
            using var searcher = new DirectorySearcher(filter, properties);
            using var results  = searcher.FindAll();
            foreach (SearchResult r in results) list.Add(map(r));
        }
        catch { }
        return list;
    }

    private static string Value(SearchResult r, string name)
        => r.Properties[name].Count > 0 ? r.Properties[name][0]?.ToString() ?? "" : "";

    /// <summary>Escapes a value for an LDAP filter (RFC 4515).</summary>
    private static string Escape(string value)
    {
        var sb = new StringBuilder();
        foreach (var c in value)
            sb.Append(c is '*' or '(' or ')' or '\\' or '\0' ? $"\\{(int)c:x2}" : c.ToString());
        return sb.ToString();
    }
}
