/*
 * Returns true when the ClientPath key under HKLM or HKCU, in either registry view, holds a usable
 * pv version string.
 */
using Microsoft.Win32;

namespace RuntimeTool.Detection;

internal static class WebView2Detector
{
    private const string ClientPath =
        @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

    public static bool IsInstalled()
    {
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
        {
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    using var clientKey = baseKey.OpenSubKey(ClientPath);
                    if (clientKey?.GetValue("pv") is string ver)
                    {
                        var t = ver.Trim();
                        if (t.Length > 0 && t != "0.0.0.0")
                            return true;
                    }
                }
                catch
                {
                }
            }
        }
        return false;
    }
}
