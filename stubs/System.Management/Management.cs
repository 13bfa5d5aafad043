// Stand-in for System.Management (WMI) off Windows, with only the members that the collector calls.
// The computer comes from the scope path (\\computer\namespace) and is the folder of that name under
// STUB_FARM: wmi/Class.json holds the instances of a class as a JSON array of objects, and
// registry.json the registry values that StdRegProv reads, as { "key path": { "value": number } }.
using System.Collections;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management;

public enum ImpersonationLevel { Impersonate = 3 }

public enum AuthenticationLevel { PacketPrivacy = 6 }

public class ManagementException(string message) : Exception(message);

public class ConnectionOptions
{
    public TimeSpan            Timeout        { get; set; }
    public ImpersonationLevel  Impersonation  { get; set; }
    public AuthenticationLevel Authentication { get; set; }
}

public class ManagementPath(string path)
{
    /// <summary>
    /// The whole argument becomes ClassName here, whereas the real ManagementPath parses a full
    /// path and gives only its class part.
    /// </summary>
    public string ClassName { get; } = path;
}

public class ObjectQuery(string queryString)
{
    public string QueryString { get; } = queryString;
}

public class ManagementScope
{
    public ManagementScope(string path) : this(path, new ConnectionOptions()) { }

    public ManagementScope(string path, ConnectionOptions options)
    {
        Computer = path.TrimStart('\\').Split('\\')[0];
        Options  = options;
    }

    public ConnectionOptions Options  { get; }
    internal string          Computer { get; }

    /// <summary>The computer's folder; a computer without one can't be reached.</summary>
    internal string Folder
    {
        get
        {
            var farm = Environment.GetEnvironmentVariable("STUB_FARM") ?? "";
            var folder = Path.Combine(farm, Computer);
            if (farm == "" || !Directory.Exists(folder))
                throw new ManagementException($"The RPC server is unavailable. ({Computer})");
            return folder;
        }
    }

    public void Connect() => _ = Folder;

    internal string ClassFile(string className) => Path.Combine(Folder, "wmi", className + ".json");
}

public class ManagementBaseObject : IDisposable
{
    internal Dictionary<string, object?> Properties { get; } = new(StringComparer.OrdinalIgnoreCase);

    public object? this[string propertyName]
    {
        get => Properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found");
        set => Properties[propertyName] = value;
    }

    public void Dispose() { }
}

public class ManagementObject : ManagementBaseObject
{
    private protected readonly ManagementScope _scope;
    private protected readonly string          _className;

    internal ManagementObject(ManagementScope scope, string className)
    {
        _scope     = scope;
        _className = className;
    }

    /// <summary>Win32_Process.Terminate removes the process from the computer's file.</summary>
    public object InvokeMethod(string methodName, object[] args)
    {
        if (!_className.Equals("Win32_Process", StringComparison.OrdinalIgnoreCase) || methodName != "Terminate")
            throw new ManagementException($"Method {methodName} not found on {_className}");
        var file = _scope.ClassFile(_className);
        var kept = JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(file))!
            .Where(p => p.GetProperty("ProcessId").ToString() != this["ProcessId"]?.ToString());
        File.WriteAllText(file, JsonSerializer.Serialize(kept, new JsonSerializerOptions { WriteIndented = true }));
        // Always reports 0, success, even when no listed process had that ProcessId, while WMI's
        // Terminate returns a nonzero code when it fails.
        return 0u;
    }

    /// <summary>StdRegProv.GetDWORDValue reads the value from the computer's registry.json.</summary>
    public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParams, object? options)
    {
        if (_className != "StdRegProv" || methodName != "GetDWORDValue")
            throw new ManagementException($"Method {methodName} not found on {_className}");
        var result = new ManagementBaseObject { ["ReturnValue"] = 2u, ["uValue"] = null };
        var file = Path.Combine(_scope.Folder, "registry.json");
        if (!File.Exists(file)) return result;
        var keys = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, uint>>>(File.ReadAllText(file))!;
        var key = keys.FirstOrDefault(k => k.Key.Equals(inParams["sSubKeyName"]?.ToString(), StringComparison.OrdinalIgnoreCase)).Value;
        if (key != null && key.TryGetValue(inParams["sValueName"]?.ToString() ?? "", out var value))
        {
            result["ReturnValue"] = 0u;
            result["uValue"]      = value;
        }
        return result;
    }
}

public class ManagementClass : ManagementObject
{
    public ManagementClass(ManagementScope scope, ManagementPath path, object? options)
        : base(scope, path.ClassName) { }

    /// <summary>
    /// Returns an object with no properties, whereas the real class gives the method's declared
    /// in-parameters; callers still work here because this stub's indexer setter adds any name.
    /// </summary>
    public ManagementBaseObject GetMethodParameters(string methodName) => new();
}

public class ManagementObjectCollection(List<ManagementObject> objects) : IEnumerable<ManagementObject>, IDisposable
{
    public IEnumerator<ManagementObject> GetEnumerator() => objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

/// <summary>Answers "SELECT ... FROM Class [WHERE Prop = value]" from the class's file.</summary>
public class ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) : IDisposable
{
    private static readonly Regex QueryPattern = new(
        @"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(.+?))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    public ManagementObjectCollection Get()
    {
        var match = QueryPattern.Match(query.QueryString);
        if (!match.Success) throw new ManagementException("Invalid query");
        var className = match.Groups[1].Value;
        var file = scope.ClassFile(className);
        if (!File.Exists(file)) throw new ManagementException("Invalid class");

        var objects = new List<ManagementObject>();
        foreach (var instance in JsonSerializer.Deserialize<List<JsonElement>>(File.ReadAllText(file))!)
        {
            var obj = new ManagementObject(scope, className);
            foreach (var p in instance.EnumerateObject()) obj[p.Name] = ToValue(p.Value);
            if (match.Groups[2].Success &&
                !string.Equals(Convert.ToString(obj.Properties.GetValueOrDefault(match.Groups[2].Value), CultureInfo.InvariantCulture),
                    match.Groups[3].Value.Trim('\'', '"'), StringComparison.OrdinalIgnoreCase))
                continue;
            objects.Add(obj);
        }
        return new ManagementObjectCollection(objects);
    }

    private static object? ToValue(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.True   => true,
        JsonValueKind.False  => false,
        _                    => null,
    };

    public void Dispose() { }
}

/// <summary>Reads WMI's datetime form, yyyyMMddHHmmss.ffffff+UUU (offset in minutes), as local time.</summary>
public static class ManagementDateTimeConverter
{
    public static DateTime ToDateTime(string dmtfDate)
    {
        var time   = DateTime.ParseExact(dmtfDate[..21], "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
        var offset = TimeSpan.FromMinutes(int.Parse(dmtfDate[21..], CultureInfo.InvariantCulture));
        return new DateTimeOffset(time, offset).LocalDateTime;
    }
}
