/*
 * Appends timestamped lines to the application log file after creating its folder. The lock stops
 * concurrent writers in this process from interleaving lines, and any failure is swallowed so
 * callers never see it.
 */
using System;
using System.IO;
using RuntimeTool.Config;

namespace RuntimeTool.Infrastructure;

public static class Logger
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            var directory = Path.GetDirectoryName(AppPaths.LogFile);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            lock (Gate)
            {
                File.AppendAllText(AppPaths.LogFile,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // 日志写入失败不影响主流程
        }
    }
}
