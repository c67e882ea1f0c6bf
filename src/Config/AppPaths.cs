/*
 * Resolves the directories and files the tool reads and writes, fixed once when the class is first
 * used. The data root, config file and local package folder come from one ordered candidate list,
 * and each takes the first candidate holding an alllibs folder or config file, falling back to
 * paths under BaseDir. The download and log paths are fixed under system folders.
 */
using RuntimeTool.Infrastructure;

namespace RuntimeTool.Config;

public static class AppPaths
{
    /// <summary>
    /// Must stay declared first, because static initializers run in textual order and the resolvers
    /// below read BaseDir.
    /// </summary>
    public static string BaseDir { get; } = AppContext.BaseDirectory;

    public static string DataRoot { get; } = ResolveDataRoot();

    public static string ConfigFile { get; } = ResolveConfigFile();

    public static string LocalPackageDir { get; } = ResolveLocalPackageDir();

    public static string DownloadDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VelmeRo", "packages");

    public static string LogFile { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RuntimeTool", "install.log");

    private static IEnumerable<string> Candidates()
    {
        yield return BaseDir;
        // Only the offline edition also searches upward, yielding the parent and up to four more
        // ancestors, so six candidates at most.
        if (!Edition.IsOffline)
            yield break;

        var dir = new DirectoryInfo(BaseDir).Parent;
        for (var i = 0; i < 5 && dir is not null; i++)
        {
            yield return dir.FullName;
            dir = dir.Parent;
        }
    }

    private static string ResolveDataRoot()
    {
        foreach (var candidate in Candidates())
        {
            var alllibs = Path.Combine(candidate, "alllibs");
            if (Directory.Exists(alllibs))
                return candidate;
        }
        return BaseDir;
    }

    private static string ResolveConfigFile()
    {
        foreach (var root in Candidates())
        {
            var file = Path.Combine(root, "alllibs", "config.xml");
            if (File.Exists(file))
                return file;
        }
        foreach (var root in Candidates())
        {
            var file = Path.Combine(root, "config.xml");
            if (File.Exists(file))
                return file;
        }
        return Path.Combine(BaseDir, "config", "config.xml");
    }

    private static string ResolveLocalPackageDir()
    {
        foreach (var root in Candidates())
        {
            var alllibs = Path.Combine(root, "alllibs");
            if (Directory.Exists(alllibs))
                return alllibs;
        }
        return Path.Combine(BaseDir, "alllibs");
    }
}
