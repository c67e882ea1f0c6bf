/*
 * Checks whether a .NET Framework version written like "v4.8" is installed by reading setup keys
 * under HKLM.
 */
using Microsoft.Win32;

namespace RuntimeTool.Detection;

internal static class DotNetDetector
{
    private const string Ndp = @"SOFTWARE\Microsoft\NET Framework Setup\NDP";

    public static bool IsInstalled(string version)
    {
        var v = version.Trim().ToLowerInvariant();
        if (v.Length == 0)
            return false;
        // v2 and v3 have their own subkey, and 4.0 passes with either the Client or the Full
        // profile.
        if (v.StartsWith("v2") || v.StartsWith("v3"))
            return ReadDword($@"{Ndp}\{v}", "Install") == 1;
        if (v.StartsWith("v4.0"))
            return ReadDword($@"{Ndp}\v4\Client", "Install") == 1 || ReadDword($@"{Ndp}\v4\Full", "Install") == 1;
        // Newer versions compare the Full Release value to a minimum: "v4.7" passes with 461808
        // but not with 460000, and unlisted strings return false.
        var minRelease = v switch
        {
            "v4.5.2" => 379893,
            "v4.6.2" => 394802,
            "v4.7" => 460798,
            "v4.8" => 528040,
            "v4.8.1" => 533320,
            _ => -1
        };
        if (minRelease < 0)
            return false;
        var release = ReadDword($@"{Ndp}\v4\Full", "Release");
        return release >= minRelease;
    }

    private static int ReadDword(string path, string name)
    {
        // Tries the 64-bit view and then the 32-bit view, swallowing errors; -1 means not found
        // and fails every check.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var subKey = baseKey.OpenSubKey(path);
                if (subKey?.GetValue(name) is int value)
                    return value;
            }
            catch
            {
            }
        }
        return -1;
    }
}
