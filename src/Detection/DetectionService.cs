/*
 * Decides whether each library item is installed by checking registry evidence in a fixed order. A
 * DetectionContext takes one snapshot of uninstall entries from the machine and user hives, in
 * both 64- and 32-bit views, and precomputes normalized key and display names. Many IsInstalled
 * calls can then share a single registry scan. DetectAllAsync builds one context and writes
 * Installed or NotInstalled into each item's State, while IsInstalledAsync builds a fresh context
 * on every call. Normalize is applied to both sides of every comparison, so registry text and item
 * text are always compared in the same form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using RuntimeTool.Models;

namespace RuntimeTool.Detection;

/// <summary>
/// One uninstall subkey as read from the registry; KeyName is the subkey name, and entries are only
/// created when DisplayName is non-empty.
/// </summary>
public sealed class UninstallEntry
{
    public string KeyName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string DisplayVersion { get; init; } = "";
}

/// <summary>一次检测上下文，封装一次卸载注册项快照，避免每个条目各自读取注册表。</summary>
public sealed class DetectionContext
{
    internal DetectionContext(IReadOnlyList<UninstallEntry> entries)
    {
        Entries = entries;
        // Key names are normalized into an ordinal set for exact GUID lookups; the same key seen
        // in several hive/view combinations collapses to one element.
        NormalizedKeys = new HashSet<string>(entries.Select(e => DetectionService.Normalize(e.KeyName)), StringComparer.Ordinal);
        // Display names that normalize to empty are dropped and duplicates removed, which shortens
        // the linear substring scan in MatchesUninstallName.
        NormalizedDisplays = entries.Select(e => DetectionService.Normalize(e.DisplayName))
            .Where(d => d.Length > 0).Distinct(StringComparer.Ordinal).ToArray();
    }

    public IReadOnlyList<UninstallEntry> Entries { get; }
    internal HashSet<string> NormalizedKeys { get; }
    internal IReadOnlyList<string> NormalizedDisplays { get; }
}

/// <summary>
/// 安装状态检测：依次按 CLSID、.NET 运行时、WebView2、卸载注册项键名和卸载显示名称匹配。
/// 卸载注册项和 CLSID 各自跨 64/32 位视图读取，实际安装到 32 位程序目录时 64 位视图看不到卸载项。
/// </summary>
public sealed class DetectionService
{
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>创建一次检测上下文，封装卸载注册项快照。</summary>
    public DetectionContext CreateContext() => new(ReadUninstallEntries());

    /// <summary>
    /// Registry reading is synchronous, so it runs on the thread pool; the token can only prevent
    /// the task from starting and does not stop a scan in progress.
    /// </summary>
    public Task<DetectionContext> CreateContextAsync(CancellationToken cancellationToken = default)
        => Task.Run(CreateContext, cancellationToken);

    public Task DetectAllAsync(IReadOnlyList<LibraryItem> items, CancellationToken cancellationToken = default)
        => DetectAllAsync(items, progress: null, cancellationToken);

    /// <summary>
    /// The snapshot is read once before the loop, so every item is judged against the same registry
    /// state. Cancellation is checked before each item, and items already processed keep their new
    /// State. progress receives the running count, from 1 to items.Count.
    /// </summary>
    public Task DetectAllAsync(IReadOnlyList<LibraryItem> items, IProgress<int>? progress, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            var context = CreateContext();
            var completed = 0;
            foreach (var item in items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                item.State = IsInstalled(item, context)
                    ? InstallState.Installed
                    : InstallState.NotInstalled;
                progress?.Report(++completed);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// A new context is built on each call, so the result reflects the registry as it is now, for
    /// example right after an installer exits, at the cost of a full uninstall scan.
    /// </summary>
    public Task<bool> IsInstalledAsync(LibraryItem item, CancellationToken cancellationToken = default)
        => Task.Run(() => IsInstalled(item, CreateContext()), cancellationToken);

    /// <summary>
    /// The first check that succeeds returns true and later checks, including the detector calls,
    /// are skipped. Only steps 4 and 5 use the context snapshot; the CLSID, .NET and WebView2
    /// checks read live state.
    /// </summary>
    public bool IsInstalled(LibraryItem item, DetectionContext context)
    {
        // 1. CLSID 是 COM 组件唯一可靠的安装印记。
        if (item.Clsids.Any(ClsidExists))
            return true;

        // 2. .NET 运行时由专用检测器判断。
        if (item.DotNetVersion.Length > 0 && DotNetDetector.IsInstalled(item.DotNetVersion))
            return true;

        // 3. WebView2 单独检测。
        if (item.UninstallName.Contains("WebView2", StringComparison.OrdinalIgnoreCase) && WebView2Detector.IsInstalled())
            return true;

        // 4. 卸载注册项键名匹配。
        if (item.Guids.Count > 0
            && item.Guids.Select(Normalize).Any(g => g.Length > 0 && context.NormalizedKeys.Contains(g)))
            return true;

        // 5. 兜底：按卸载显示名称匹配（规范化后的包含匹配）。
        return MatchesUninstallName(item.UninstallName, context.NormalizedDisplays);
    }

    /// <summary>
    /// Example: " Foo Runtime 2.0 | ab " gives the targets ["fooruntime20"], because "ab" is
    /// shorter than five characters and is dropped. That target matches a display name normalized
    /// to "fooruntime20x64". An empty name, or one with only short fragments, returns false without
    /// scanning.
    /// </summary>
    private static bool MatchesUninstallName(string uninstallName, IReadOnlyList<string> normalizedDisplays)
    {
        // 竖线分隔的片段任一匹配即可。
        var targets = uninstallName.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Normalize).Where(t => t.Length >= 5).ToArray();
        if (targets.Length == 0)
            return false;
        foreach (var display in normalizedDisplays)
        {
            foreach (var target in targets)
            {
                if (display.Contains(target, StringComparison.Ordinal))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reads the uninstall key in four places: the machine and user hives, each in the 64- and
    /// 32-bit views. Subkeys without a string DisplayName are skipped, so their key names are also
    /// unavailable for GUID matching. Where two views resolve to the same key, its entries are
    /// added twice; the context removes the duplicates.
    /// </summary>
    private static List<UninstallEntry> ReadUninstallEntries()
    {
        var result = new List<UninstallEntry>();
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninstall = baseKey.OpenSubKey(UninstallPath);
                if (uninstall is null)
                    continue;
                foreach (var keyName in uninstall.GetSubKeyNames())
                {
                    try
                    {
                        using var key = uninstall.OpenSubKey(keyName);
                        if (key is null)
                            continue;
                        // The 'as string' cast turns a missing value, or a value of another kind,
                        // into an empty name, and that entry is then skipped.
                        var displayName = key.GetValue("DisplayName") as string ?? "";
                        if (displayName.Length == 0)
                            continue;
                        result.Add(new UninstallEntry
                        {
                            KeyName = keyName,
                            DisplayName = displayName,
                            DisplayVersion = key.GetValue("DisplayVersion") as string ?? ""
                        });
                    }
                    catch
                    {
                        // 单个坏项不影响整体检测
                    }
                }
            }
            catch
            {
                // 单棵注册表树失败不影响其他检测
            }
        }
        return result;
    }

    private static bool ClsidExists(string clsid)
    {
        // Accepts a CLSID with or without braces and surrounding whitespace, and the path below
        // adds exactly one pair back. For example, " {1234-ABCD} " is looked up as
        // CLSID\{1234-ABCD}.
        var id = clsid.Trim().Trim('{', '}');
        if (id.Length == 0)
            return false;
        // Only the machine hive is searched, 64-bit view first; a key found in either view counts
        // as present.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var key = baseKey.OpenSubKey($@"SOFTWARE\Classes\CLSID\{{{id}}}");
                if (key is not null)
                    return true;
            }
            catch
            {
                // 单次视图打开失败不影响另一视图
            }
        }
        return false;
    }

    /// <summary>
    /// Trims whitespace and quotes, removes the '_is1' and '.KB953595' substrings and all braces,
    /// lowercases the text, then keeps only letters and digits. Example: "{ABC-123}_is1" becomes
    /// "{ABC-123}", then "ABC-123", then "abc123". A GUID written with or without braces or dashes
    /// therefore normalizes to the same text.
    /// </summary>
    internal static string Normalize(string value)
    {
        var text = value.Trim().Trim('"').Trim()
            .Replace("_is1", "", StringComparison.OrdinalIgnoreCase)
            .Replace(".KB953595", "", StringComparison.OrdinalIgnoreCase)
            .Replace("{", "", StringComparison.Ordinal)
            .Replace("}", "", StringComparison.Ordinal);
        var builder = new StringBuilder(text.Length);
        foreach (var ch in text.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch))
                builder.Append(ch);
        }
        return builder.ToString();
    }
}
