// Stand-in for Microsoft.Win32.RegistryKey on hosts without a Windows registry. It reads a .reg
// export (the file RUNTIMETOOL_REGISTRY names; unset or missing means an empty registry) afresh at
// each OpenBaseKey. Only the members RuntimeTool calls; both registry views see the same keys.
using System.Text.RegularExpressions;

namespace Microsoft.Win32;

public sealed class RegistryKey : IDisposable
{
    private readonly Dictionary<string, Dictionary<string, object>> _keys;
    private readonly string _path;

    private RegistryKey(Dictionary<string, Dictionary<string, object>> keys, string path)
    {
        _keys = keys;
        _path = path;
    }

    public static RegistryKey OpenBaseKey(RegistryHive hKey, RegistryView view)
    {
        var root = hKey switch
        {
            RegistryHive.LocalMachine => "HKEY_LOCAL_MACHINE",
            RegistryHive.CurrentUser => "HKEY_CURRENT_USER",
            _ => throw new ArgumentException($"不支持的注册表根键 {hKey}", nameof(hKey))
        };
        var keys = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        var file = Environment.GetEnvironmentVariable("RUNTIMETOOL_REGISTRY");
        if (!File.Exists(file))
            return new RegistryKey(keys, root);

        Dictionary<string, object>? values = null;
        foreach (var raw in File.ReadAllLines(file))
        {
            var line = raw.Trim();
            var eq = line.IndexOf("\"=", StringComparison.Ordinal);
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                var path = line[1..^1];
                if (!keys.TryGetValue(path, out values))
                    keys[path] = values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }
            else if (values is not null && line.StartsWith('"') && eq > 0)
            {
                var data = line[(eq + 2)..];
                if (data.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
                    values[line[1..eq]] = Convert.ToInt32(data[6..], 16);
                else if (data.Length >= 2 && data.StartsWith('"') && data.EndsWith('"'))
                    values[line[1..eq]] = Regex.Replace(data[1..^1], @"\\(.)", "$1");
            }
        }
        return new RegistryKey(keys, root);
    }

    /// <summary>Null when neither the key nor any key below it is in the file.</summary>
    public RegistryKey? OpenSubKey(string name)
    {
        var path = $@"{_path}\{name.Trim('\\')}";
        return _keys.ContainsKey(path) || _keys.Keys.Any(k => k.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase))
            ? new RegistryKey(_keys, path)
            : null;
    }

    public string[] GetSubKeyNames()
        => _keys.Keys.Where(k => k.StartsWith(_path + @"\", StringComparison.OrdinalIgnoreCase))
            .Select(k => k[(_path.Length + 1)..].Split('\\')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Lines such as @="…" are never parsed into values, so GetValue(null) or GetValue("") gives
    /// null here, whereas the real class returns the key's default value.
    /// </summary>
    public object? GetValue(string? name)
        => _keys.TryGetValue(_path, out var values) && values.TryGetValue(name ?? "", out var value) ? value : null;

    /// <summary>
    /// Does nothing here, while the real class closes its registry handle.
    /// </summary>
    public void Dispose()
    {
    }
}
