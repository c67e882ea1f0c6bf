/*
 * Exercises DetectionService and InstallQueue.InstallAllAsync over the registry file that
 * RUNTIMETOOL_REGISTRY names. That file is a fresh temp file per test instance, and xUnit creates
 * one instance per test; Dispose deletes it. The detection test writes .reg text with one matching
 * case per item, checks the resulting states, and then appends a key to show that each detection
 * rereads the file. The install test runs package files from the stubs folder in the build output
 * and checks state, IsChecked and Message for every outcome.
 */
using System.Runtime.InteropServices;
using RuntimeTool.Config;
using RuntimeTool.Detection;
using RuntimeTool.Install;
using RuntimeTool.Models;

namespace RuntimeTool.Tests;

/// <summary>Detection and installing over the registry file that RUNTIMETOOL_REGISTRY names.</summary>
public sealed class WindowsStandInTests : IDisposable
{
    /// <summary>
    /// Full path including the hive, for use in section headers. WebView2 has no hive, so the tests
    /// can place it under either root key.
    /// </summary>
    private const string Uninstall = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string WebView2 = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
    /// <summary>
    /// Path.GetTempFileName creates an empty file, so until a test writes to it the variable names
    /// an existing but empty registry.
    /// </summary>
    private readonly string _registry = Path.GetTempFileName();

    public WindowsStandInTests()
    {
        // Installers started through the native stand-in see only the native environment.
        Environment.SetEnvironmentVariable("RUNTIMETOOL_REGISTRY", _registry);
        SetNativeEnvironment("RUNTIMETOOL_REGISTRY", _registry, 1);
    }

    public void Dispose() => File.Delete(_registry);

    /// <summary>
    /// The binding loads libc.so.6, so these tests need a system that provides that library.
    /// </summary>
    [DllImport("libc.so.6", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironment(string name, string value, int overwrite);

    [Fact]
    public async Task DetectAllMatchesClsidDotNetWebView2GuidAndDisplayName()
    {
        // Inside this interpolated raw string, {"{"} and {"}"} produce literal braces around each
        // GUID, since a single brace would start an interpolation.
        File.WriteAllText(_registry, $"""
            Windows Registry Editor Version 5.00

            [HKEY_LOCAL_MACHINE\SOFTWARE\Classes\CLSID\{"{"}88D969C0-F192-11D4-A65F-0040963251E5{"}"}]
            @="MSXML"

            [HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full]
            "Release"=dword:00080ea8

            [HKEY_LOCAL_MACHINE\{WebView2}]
            "pv"="0.0.0.0"

            [{Uninstall}\{"{"}6A1B0E3C-2F4D-4B8A-9C1E-7D5F3A2B1C40{"}"}_is1]
            "DisplayName"="Some Game Tool"

            [{Uninstall}\DirectX]
            "DisplayName"="Microsoft DirectX Runtime (June 2010)"
            """);
        // The CLSID is lowercase and has no braces, while the file has it uppercase and braced, so
        // the expected Installed shows the match ignores both.
        var clsid = new LibraryItem { Clsids = ["88d969c0-f192-11d4-a65f-0040963251e5"] };
        // net48 and net481 read the same Release value but expect different states: the value
        // satisfies v4.8 and not v4.8.1.
        var net48 = new LibraryItem { DotNetVersion = "v4.8" };
        var net481 = new LibraryItem { DotNetVersion = "v4.8.1" };
        var webView2 = new LibraryItem { UninstallName = "Microsoft Edge WebView2 Runtime" };
        // The key in the file adds _is1 after the braced GUID, and the item is still expected to
        // count as installed.
        var guid = new LibraryItem { Guids = ["{6A1B0E3C-2F4D-4B8A-9C1E-7D5F3A2B1C40}"] };
        // Only the second |-separated part occurs inside the file's DisplayName, and that is
        // enough for Installed.
        var display = new LibraryItem { UninstallName = "DirectX 9.0c|DirectX Runtime" };
        var none = new LibraryItem { UninstallName = "OpenAL", Guids = ["{00000000-0000-0000-0000-000000000000}"] };
        LibraryItem[] items = [clsid, net48, net481, webView2, guid, display, none];

        await new DetectionService().DetectAllAsync(items);
        Assert.Equal(
            [InstallState.Installed, InstallState.Installed, InstallState.NotInstalled, InstallState.NotInstalled,
             InstallState.Installed, InstallState.Installed, InstallState.NotInstalled],
            items.Select(i => i.State));

        // What is appended later is seen by the next detection.
        File.AppendAllText(_registry, $"\n[HKEY_CURRENT_USER\\{WebView2}]\n\"pv\"=\"120.0.2210.91\"\n");
        // A new service runs over the same items, and since OpenBaseKey rereads the file, the
        // appended key is seen.
        await new DetectionService().DetectAllAsync(items);
        Assert.Equal(InstallState.Installed, webView2.State);
    }

    [Fact]
    public async Task InstallAllRunsMsiAndExeInstallersAndReportsEachOutcome()
    {
        // The stubs folder goes first on PATH, using the Unix ':' separator, so commands looked up
        // on PATH resolve there before system ones.
        var stubs = Path.Combine(AppContext.BaseDirectory, "stubs");
        Environment.SetEnvironmentVariable("PATH", $"{stubs}:{Environment.GetEnvironmentVariable("PATH")}");
        var msi = new LibraryItem { Name = "XNA", UninstallName = "XNA Framework Redistributable 4.0", IsChecked = true };
        var exe = new LibraryItem { Name = "VC x64", Guids = ["8F3C2A51-6D7E-4B90-A1C2-3E4F5A6B7C64"], IsChecked = true };
        var failing = new LibraryItem { Name = "PhysX", UninstallName = "NVIDIA PhysX", IsChecked = true };
        var silent = new LibraryItem { Name = "DirectX", UninstallName = "DirectX 9.0c", IsChecked = true };
        var queue = new InstallQueue(new Downloader(new Dictionary<string, IReadOnlyList<MirrorEntry>>()));

        // msi and exe end Installed because detection finds them after installing. silent's
        // installer succeeds but leaves nothing detectable, so it ends Succeeded with a note.
        // failing's exit code 5 makes it Failed.
        var failed = await queue.InstallAllAsync(
            [new InstallPlan(msi, Path.Combine(stubs, "xnafx40_redist.msi")), new InstallPlan(exe, Path.Combine(stubs, "vc_redist.x64.exe")),
             new InstallPlan(failing, Path.Combine(stubs, "physx.exe")), new InstallPlan(silent, Path.Combine(stubs, "dxwebsetup.exe"))],
            null, CancellationToken.None);

        Assert.Equal([failing], failed);
        Assert.Equal(
            [InstallState.Installed, InstallState.Installed, InstallState.Failed, InstallState.Succeeded],
            new[] { msi, exe, failing, silent }.Select(i => i.State));
        // Installed and succeeded items are unchecked, while the failed one stays checked,
        // matching the list InstallAllAsync returns.
        Assert.Equal([false, false, true, false], new[] { msi, exe, failing, silent }.Select(i => i.IsChecked));
        Assert.Contains("退出码 5", failing.Message);
        Assert.Contains("未检测到安装结果", silent.Message);
    }
}
