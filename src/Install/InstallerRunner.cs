/*
 * Runs one installer package and turns its exit code into an InstallResult. RunAsync requires the
 * file to exist and picks a path by extension. .msi files go to msiexec with /i, and every other
 * file is started through ShellExecuteExW with the "open" verb and then polled until it exits.
 * Both paths pass the exit code to BuildResult, so they share one mapping from exit code to
 * success and message.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace RuntimeTool.Install;

/// <summary>
/// 执行单个安装程序：MSI 经 msiexec 执行，其余经 ShellExecuteEx 启动，回收退出码。
/// </summary>
public sealed class InstallerRunner
{
    private const uint SeeMaskNoCloseProcess = 0x00000040;
    private const int SwShowNormal = 1;

    public Task<InstallResult> RunAsync(string filePath, string arguments, CancellationToken cancellationToken)
    {
        if (!File.Exists(filePath))
            throw new FileNotFoundException("安装包不存在", filePath);

        // Only the .msi extension, in any letter case, is run through msiexec; every other
        // extension is launched through the shell.
        return string.Equals(Path.GetExtension(filePath), ".msi", StringComparison.OrdinalIgnoreCase)
            ? RunMsiAsync(filePath, arguments, cancellationToken)
            : RunExecutableAsync(filePath, arguments, cancellationToken);
    }

    private static async Task<InstallResult> RunMsiAsync(string filePath, string arguments, CancellationToken cancellationToken)
    {
        // Supplied arguments replace the default '/passive /norestart' rather than being added to
        // it; the package path is quoted so paths with spaces survive.
        var fullArguments = $"/i \"{filePath}\" ";
        fullArguments += string.IsNullOrWhiteSpace(arguments) ? "/passive /norestart" : arguments;

        var startInfo = new ProcessStartInfo("msiexec.exe", fullArguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Cancelling ends only the wait; nothing here stops the msiexec process.
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("无法启动 msiexec.exe");
        await process.WaitForExitAsync(cancellationToken);
        return BuildResult(process.ExitCode, "msiexec ");
    }

    private static InstallResult BuildResult(int exitCode, string source)
    {
        // Exit codes 0, 1641 and 3010 count as success. Any other code, including a negative one,
        // is a failure whose message carries the raw code.
        var success = exitCode is 0 or 1641 or 3010;
        var message = exitCode switch
        {
            0 => $"{source}退出码 0",
            3010 => $"{source}退出码 3010（安装成功，需重启系统后生效）",
            1641 => $"{source}退出码 1641（安装成功，已发起重启）",
            _ => $"{source}退出码 {exitCode}"
        };
        return new InstallResult(success, exitCode, message);
    }

    private static Task<InstallResult> RunExecutableAsync(string filePath, string arguments, CancellationToken cancellationToken)
    {
        // The polling loop blocks its thread, so it runs on the thread pool.
        return Task.Run(() => RunExecutable(filePath, arguments, cancellationToken), cancellationToken);
    }

    private static InstallResult RunExecutable(string filePath, string arguments, CancellationToken cancellationToken)
    {
        // The 'open' verb with the no-close mask makes the shell return a process handle in
        // hProcess, and this method must close it.
        var info = new ShellExecuteInfo
        {
            cbSize = Marshal.SizeOf<ShellExecuteInfo>(),
            fMask = SeeMaskNoCloseProcess,
            lpVerb = "open",
            lpFile = filePath,
            lpParameters = arguments,
            lpDirectory = Path.GetDirectoryName(filePath),
            nShow = SwShowNormal
        };

        if (!ShellExecuteExW(ref info))
        {
            var error = Marshal.GetLastWin32Error();
            // Error 1223 gets its own message, while other codes use the system text; both are
            // thrown as Win32Exception.
            var message = error == 1223 ? "用户取消了权限确认" : new Win32Exception(error).Message;
            throw new Win32Exception(error, message);
        }

        // Without a process handle there is nothing to wait on, so success with exit code 0 is
        // reported immediately.
        if (info.hProcess == IntPtr.Zero)
            return new InstallResult(true, 0, "安装程序已启动");

        try
        {
            // 单个安装程序最长 60 分钟，超时不结束进程。
            const uint pollMilliseconds = 500;
            const int timeoutMilliseconds = 60 * 60 * 1000;
            var waited = 0;
            // Each pass waits up to 500 ms, and a return of 0 from WaitForSingleObject means the
            // process has ended. waited grows by 500 until it passes 3,600,000, which is 7,201
            // passes, or a little over 60 minutes. Cancellation is seen only between passes, so it
            // can lag by up to 500 ms and leaves the installer running.
            do
            {
                if (WaitForSingleObject(info.hProcess, pollMilliseconds) == 0)
                {
                    GetExitCodeProcess(info.hProcess, out var exitCode);
                    return BuildResult(exitCode, "安装程序");
                }
                cancellationToken.ThrowIfCancellationRequested();
                waited += (int)pollMilliseconds;
            } while (waited <= timeoutMilliseconds);

            throw new TimeoutException("安装程序运行超过 60 分钟");
        }
        finally
        {
            // Runs on every exit path, including timeout and cancellation, so the handle is never
            // leaked.
            CloseHandle(info.hProcess);
        }
    }

    /// <summary>
    /// Field order and types follow the native SHELLEXECUTEINFOW layout. cbSize comes from
    /// Marshal.SizeOf so the shell can check the size, and reordering the fields would break the
    /// call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShellExecuteInfo
    {
        public int cbSize;
        public uint fMask;
        public IntPtr hwnd;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpVerb;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpFile;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpParameters;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpDirectory;
        public int nShow;
        public IntPtr hInstApp;
        public IntPtr lpIDList;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIcon;
        public IntPtr hProcess;
    }

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error read this call's failure code.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ShellExecuteExW(ref ShellExecuteInfo info);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(IntPtr process, out int exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
