/*
 * Reads config.xml into library items, a home link and per-file mirror lists. Load locates the
 * file through AppPaths and cuts off any text before the XML root. It then turns each top-level
 * element other than Vars, GUID, CLSID and Mirror into a LibraryItem whose Id is unique
 * case-insensitively. Mirrors are read first from mirrors.txt beside the config file and then from
 * Mirror elements, merged by file name with duplicate URLs dropped, so the entry read earlier
 * wins.
 */
using System.Xml.Linq;
using RuntimeTool.Models;

namespace RuntimeTool.Config;

public sealed record MirrorEntry(string Url, string Md5);

public sealed class ConfigLoadResult
{
    public string HomeLink { get; init; } = "";
    public IReadOnlyList<LibraryItem> Items { get; init; } = Array.Empty<LibraryItem>();
    /// <summary>
    /// Keys match case-insensitively, and the key "*" holds mirrors given without a file name.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<MirrorEntry>> Mirrors { get; init; } =
        new Dictionary<string, IReadOnlyList<MirrorEntry>>(StringComparer.OrdinalIgnoreCase);
}

public static class ConfigLoader
{
    public static ConfigLoadResult Load()
    {
        var path = AppPaths.ConfigFile;
        if (!File.Exists(path))
            throw new FileNotFoundException("未找到 config.xml，请确认 alllibs 目录是否完整。", path);

        var xml = File.ReadAllText(path, System.Text.Encoding.UTF8);
        // Any text before the root element would make XDocument.Parse fail, so the string is cut
        // at "<config_3dm", or at the XML declaration when that root is not found past the first
        // character.
        var start = xml.IndexOf("<config_3dm", StringComparison.OrdinalIgnoreCase);
        if (start > 0)
            xml = xml[start..];
        else
        {
            var anyStart = xml.IndexOf("<?xml", StringComparison.OrdinalIgnoreCase);
            if (anyStart > 0)
                xml = xml[anyStart..];
        }

        var doc = XDocument.Parse(xml, LoadOptions.None);
        var root = doc.Root ?? throw new InvalidDataException("config.xml 根节点无效。");
        var items = new List<LibraryItem>();
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var mirrors = LoadMirrors(path);

        foreach (var el in root.Elements())
        {
            var kind = el.Name.LocalName;
            // These names are sub-element or mirror tags, not items, so they are skipped at the
            // top level.
            if (kind is "Vars" or "GUID" or "CLSID" or "Mirror")
                continue;

            var name = Attr(el, "name");
            if (string.IsNullOrWhiteSpace(name))
                continue;

            var vars = Child(el, "Vars");
            var guidsEl = Child(el, "GUID");
            var clsidsEl = Child(el, "CLSID");

            // A repeated kind and name gets a counter: a second Runtime element named VC becomes
            // "Runtime:VC#2" and a third becomes "Runtime:VC#3".
            var id = $"{kind}:{name}";
            var suffix = 2;
            while (!seenIds.Add(id))
                id = $"{kind}:{name}#{suffix++}";

            items.Add(new LibraryItem
            {
                Id = id,
                Name = name.Trim(),
                Description = Attr(el, "description").Trim(),
                SizeText = Attr(el, "size").Trim(),
                Url = Attr(el, "link").Trim(),
                Md5 = Attr(el, "md5").Trim(),
                Recommend = Attr(el, "recommend").Trim() == "1",
                Depend = Attr(el, "depend").Trim(),
                SilentArgs = Attr(vars, "varRun").Trim(),
                UninstallName = Attr(vars, "var1").Trim(),
                DotNetVersion = Attr(vars, "var2").Trim(),
                Guids = ReadIdentifiers(guidsEl),
                Clsids = ReadIdentifiers(clsidsEl)
            });
        }

        foreach (var mirror in root.Elements().Where(e => e.Name.LocalName == "Mirror"))
        {
            var fileKey = Attr(mirror, "file").Trim();
            var link = Attr(mirror, "link").Trim();
            if (link.Length == 0)
                continue;

            // A Mirror without a file attribute applies to any file and is stored under "*". The
            // mirrors.txt entries were added first, so a Mirror repeating one of their URLs is
            // ignored.
            AddMirror(mirrors, fileKey.Length == 0 ? "*" : fileKey,
                new MirrorEntry(link, Attr(mirror, "md5").Trim()));
        }

        var mirrorView = mirrors.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<MirrorEntry>)pair.Value,
            StringComparer.OrdinalIgnoreCase);

        return new ConfigLoadResult
        {
            HomeLink = Attr(root, "link").Trim(),
            Items = items,
            Mirrors = mirrorView
        };
    }

    /// <summary>mirrors.txt：<c>文件名|镜像URL|MD5</c>，或兼容旧格式 <c>文件名=https://...</c>。</summary>
    private static Dictionary<string, List<MirrorEntry>> LoadMirrors(string configPath)
    {
        var dict = new Dictionary<string, List<MirrorEntry>>(StringComparer.OrdinalIgnoreCase);
        var file = Path.Combine(Path.GetDirectoryName(configPath) ?? AppPaths.BaseDir, "mirrors.txt");
        if (!File.Exists(file))
            return dict;

        foreach (var raw in File.ReadAllLines(file, System.Text.Encoding.UTF8))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
                continue;

            // A line with at least one '|' is read as key, URL and optional MD5, so "a.exe|U|M"
            // gives key a.exe, URL U and MD5 M. Otherwise the line needs an '=' after a non-empty
            // key.
            var parts = line.Split('|');
            string key;
            string url;
            string md5 = "";
            if (parts.Length >= 2)
            {
                key = parts[0].Trim();
                url = parts[1].Trim();
                if (parts.Length >= 3)
                    md5 = parts[2].Trim();
            }
            else
            {
                var eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                key = line[..eq].Trim();
                url = line[(eq + 1)..].Trim();
            }

            if (key.Length == 0 || url.Length == 0)
                continue;
            AddMirror(dict, key, new MirrorEntry(url, md5));
        }

        return dict;
    }

    private static void AddMirror(Dictionary<string, List<MirrorEntry>> mirrors, string key, MirrorEntry entry)
    {
        if (!mirrors.TryGetValue(key, out var list))
        {
            list = [];
            mirrors[key] = list;
        }

        // Duplicate URLs under the same key are compared case-insensitively, and the first entry
        // is kept along with its MD5.
        if (list.Any(x => string.Equals(x.Url, entry.Url, StringComparison.OrdinalIgnoreCase)))
            return;
        list.Add(entry);
    }

    /// <summary>
    /// Attribute names match case-insensitively, and a null element or missing attribute gives "",
    /// which lets callers Trim without null checks.
    /// </summary>
    private static string Attr(XElement? el, string name)
        => el?.Attributes().FirstOrDefault(a =>
               string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))?.Value
           ?? "";

    private static XElement? Child(XElement el, string name)
        => el.Elements().FirstOrDefault(e => string.Equals(e.Name.LocalName, name,
            StringComparison.OrdinalIgnoreCase));

    private static IReadOnlyList<string> ReadIdentifiers(XElement? el)
    {
        if (el is null)
            return Array.Empty<string>();

        var list = new List<string>();
        foreach (var attr in el.Attributes())
        {
            // Only attribute values count and their names are ignored; surrounding quotes are
            // stripped, and empty values or a lone "{" are skipped.
            var v = attr.Value.Trim().Trim('"').Trim();
            if (v.Length == 0 || v == "{")
                continue;
            list.Add(v);
        }

        return list;
    }
}
