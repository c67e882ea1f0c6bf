/*
 * Runs the console flow. It prints the edition, then loads the configuration, where a load failure
 * prints its message and exits with 1. Next it detects every item with a counter that rewrites one
 * line, and prints the list. Unless the first argument is install, it stops there with 0.
 * Otherwise CheckTargets selects items from the remaining arguments, an unknown name exits with 2,
 * and InstallQueue downloads the checked items and then installs the resulting plans. Ctrl+C
 * cancels a shared token instead of killing the process, so the list is printed again and the exit
 * code still reflects the outcome.
 */
using RuntimeTool.Config;
using RuntimeTool.Detection;
using RuntimeTool.Infrastructure;
using RuntimeTool.Install;
using RuntimeTool.Models;

namespace RuntimeTool;

/// <summary>
/// 控制台入口：无参数时检测并列出运行库；<c>install [名称...]</c> 下载并安装选中的运行库。
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        Console.WriteLine($"{Edition.DisplayName} {Edition.Version}");
        ConfigLoadResult config;
        try
        {
            config = ConfigLoader.Load();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
        if (config.HomeLink.Length > 0)
            Console.WriteLine($"主页：{config.HomeLink}");

        var items = config.Items;
        using var cancellation = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive. The token reaches each awaited step, and an
        // OperationCanceledException from them is caught below.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cancellation.Cancel();
        };

        try
        {
            // The leading \r returns to the start of the line, so each count, e.g. 检测中 3/7,
            // overwrites the previous one.
            await new DetectionService().DetectAllAsync(items,
                new SyncProgress<int>(done => Console.Write($"\r检测中 {done}/{items.Count}")), cancellation.Token);
            PrintList(items);
            // The first argument is compared ignoring case, so INSTALL works too. Any other first
            // argument only lists the items and exits with 0.
            if (args.Length == 0 || !string.Equals(args[0], "install", StringComparison.OrdinalIgnoreCase))
                return 0;

            // args[1..] is empty for a bare install, which CheckTargets turns into every
            // recommended item that is not installed.
            var unknown = CheckTargets(items, args[1..]);
            if (unknown is not null)
            {
                Console.Error.WriteLine($"未找到运行库：{unknown}");
                return 2;
            }
            var queue = new InstallQueue(new Downloader(config.Mirrors));
            // The full list goes in beside the checked subset. DownloadTests shows an unchecked
            // item named by a checked item's Depend being fetched as well.
            var plans = await queue.DownloadAllAsync(items, items.Where(i => i.IsChecked).ToList(),
                (done, total, name) => Console.WriteLine($"下载 {done}/{total} {name}"), cancellation.Token);
            // Starts only after every download has finished. Items whose download failed get no
            // plan, so they are not installed.
            await queue.InstallAllAsync(plans,
                (done, total, name) => Console.WriteLine($"安装 {done}/{total} {name}"), cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("已取消");
        }

        PrintList(items);
        // Returns 1 when any item ended Failed or Ctrl+C was pressed, even though the cancellation
        // exception was caught, and 0 otherwise.
        return items.Any(i => i.State == InstallState.Failed) || cancellation.IsCancellationRequested ? 1 : 0;
    }

    /// <summary>
    /// Checks the items named by Id or Name (ignoring case), or with no names every recommended
    /// item that is not installed. Returns the first unknown name, checking nothing, when one
    /// matches no item.
    /// </summary>
    public static string? CheckTargets(IReadOnlyList<LibraryItem> items, IReadOnlyList<string> names)
    {
        bool Named(LibraryItem item, string name)
            => string.Equals(item.Id, name, StringComparison.OrdinalIgnoreCase)
               || string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase);

        // Validates every name before any IsChecked changes. Example: [".net", "nosuch"] returns
        // "nosuch" and leaves the earlier selection as it was.
        var unknown = names.FirstOrDefault(name => !items.Any(item => Named(item, name)));
        if (unknown is not null)
            return unknown;
        foreach (var item in items)
        {
            // Every item is reassigned, so an item that was checked before but is not named now
            // becomes unchecked. With no names, an item that is recommended and in any state other
            // than Installed is checked.
            item.IsChecked = names.Count == 0
                ? item.Recommend && item.State != InstallState.Installed
                : names.Any(name => Named(item, name));
        }
        return null;
    }

    private static void PrintList(IReadOnlyList<LibraryItem> items)
    {
        Console.WriteLine();
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var state = StateText(item.State);
            // The ,2 alignment right-aligns the number to width two, so the columns stay level up
            // to 99 items.
            var line = $"{i + 1,2}. [{(item.IsChecked ? "√" : " ")}] {item.Name}";
            if (item.SizeText.Length > 0)
                line += $"（{item.SizeText}）";
            line += $"  {state}";
            if (item.Recommend)
                line += "  推荐";
            // Skips the message when it only repeats the state text.
            if (item.Message.Length > 0 && item.Message != state)
                line += $"  {item.Message}";
            Console.WriteLine(line);
            if (item.Description.Length > 0)
                Console.WriteLine($"        {item.Description}");
        }
        Console.WriteLine();
    }

    /// <summary>
    /// Any state not listed prints as 未检测.
    /// </summary>
    private static string StateText(InstallState state) => state switch
    {
        InstallState.NotInstalled => "未安装",
        InstallState.Installed => "已安装",
        InstallState.Waiting => "等待中",
        InstallState.Downloading => "下载中",
        InstallState.Downloaded => "已下载",
        InstallState.Installing => "安装中",
        InstallState.Succeeded => "已完成",
        InstallState.Failed => "失败",
        _ => "未检测"
    };

    /// <summary>Reports on the caller's thread, so progress lines print in order.</summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
