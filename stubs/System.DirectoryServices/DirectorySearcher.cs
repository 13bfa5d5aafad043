// Stand-in for System.DirectoryServices off Windows, with only the members that AdService calls.
// Each search goes to the LDAP server named by STUB_LDAP_SERVER (host:port), bound anonymously,
// under the naming context that the server's root DSE gives.
using System.Collections;
using System.Collections.ObjectModel;
using System.DirectoryServices.Protocols;

namespace System.DirectoryServices;

public class DirectorySearcher : IDisposable
{
    private readonly string   _filter;
    private readonly string[] _propertiesToLoad;

    public DirectorySearcher(string filter, string[] propertiesToLoad)
    {
        _filter           = filter;
        _propertiesToLoad = propertiesToLoad;
    }

    public SearchResultCollection FindAll()
    {
        var server = Environment.GetEnvironmentVariable("STUB_LDAP_SERVER")
            ?? throw new InvalidOperationException("STUB_LDAP_SERVER is not set");
        var hostPort = server.Split(':');
        using var connection = new LdapConnection(
            new LdapDirectoryIdentifier(hostPort[0], int.Parse(hostPort[1])), null, AuthType.Anonymous);
        connection.SessionOptions.ProtocolVersion = 3;
        connection.Bind();

        var rootDse = (SearchResponse)connection.SendRequest(
            new SearchRequest("", "(objectClass=*)", SearchScope.Base, "namingContexts"));
        // Takes the first naming context the server lists; the real searcher, with no search root,
        // searches the current domain.
        var searchBase = rootDse.Entries[0].Attributes["namingContexts"][0].ToString();

        var response = (SearchResponse)connection.SendRequest(
            new SearchRequest(searchBase, _filter, SearchScope.Subtree, _propertiesToLoad));
        var results = new List<SearchResult>();
        foreach (SearchResultEntry entry in response.Entries)
        {
            var properties = new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in entry.Attributes.AttributeNames)
                properties[name] = new ResultPropertyValueCollection(entry.Attributes[name].GetValues(typeof(string)));
            results.Add(new SearchResult(new ResultPropertyCollection(properties)));
        }
        return new SearchResultCollection(results);
    }

    public void Dispose() { }
}

public class SearchResultCollection(List<SearchResult> results) : IEnumerable, IDisposable
{
    public IEnumerator GetEnumerator() => results.GetEnumerator();
    public void Dispose() { }
}

public class SearchResult(ResultPropertyCollection properties)
{
    public ResultPropertyCollection Properties { get; } = properties;
}

/// <summary>A property the entry lacks gives an empty collection.</summary>
public class ResultPropertyCollection(Dictionary<string, ResultPropertyValueCollection> properties)
{
    public ResultPropertyValueCollection this[string name]
        => properties.TryGetValue(name, out var values) ? values : new ResultPropertyValueCollection([]);
}

public class ResultPropertyValueCollection(object[] values) : ReadOnlyCollection<object>(values);
