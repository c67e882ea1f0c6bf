/*
 * Prepares and runs installs in two phases that callers invoke in order. DownloadAllAsync expands
 * the chosen targets with their dependencies, fetches a package through the Downloader for each
 * item not yet installed, and returns plans. InstallAllAsync then runs those plans one at a time
 * through InstallerRunner and re-checks each result with DetectionService. Each LibraryItem's
 * State, Message, Progress and IsChecked are updated as it moves through these steps. Cancellation
 * is rethrown out of both phases; any other failure only marks the item that caused it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RuntimeTool.Detection;
using RuntimeTool.Infrastructure;
using RuntimeTool.Models;

namespace RuntimeTool.Install;

public sealed record InstallPlan(LibraryItem Item, string PackagePath);

/// <summary>
/// 下载与安装队列：先下载、再串行安装。静默安装体积数百 MB、耗时分钟级，
/// 并发会争抢磁盘和后台服务，因此固定串行，不开放并发配置。
/// </summary>
/// <param name="downloader">安装包获取与校验</param>
/// <param name="log">可选的日志输出，默认写入运行日志文件</param>
public sealed class InstallQueue(Downloader downloader, Action<string>? log = null)
{
    private readonly Action<string> _log = log ?? Logger.Write;
    private readonly InstallerRunner _runner = new();
    private readonly DetectionService _detection = new();

    /// <summary>下载阶段：不做系统修改，失败隔离到单项。</summary>
    public async Task<IReadOnlyList<InstallPlan>> DownloadAllAsync(
        IReadOnlyList<LibraryItem> all,
        IReadOnlyList<LibraryItem> targets,
        Action<int, int, string>? progress,
        CancellationToken cancellationToken)
    {
        // Dependencies come before the items that need them and each Id appears once, so
        // installing the plans in order also installs each Depend first.
        var chain = ExpandDependencies(all, targets);
        var plans = new List<InstallPlan>();
        var total = chain.Count;
        var done = 0;
        var failed = 0;
        _log($"下载阶段开始，共 {total} 个安装包待准备");
        foreach (var item in chain)
        {
            cancellationToken.ThrowIfCancellationRequested();
            done++;
            // Items already installed, or installed earlier in this session, get no plan but still
            // advance the counter, so progress still reaches total.
            if (item.State is InstallState.Installed or InstallState.Succeeded)
            {
                progress?.Invoke(done, total, item.Name);
                continue;
            }
            try
            {
                item.Message = "";
                item.State = InstallState.Downloading;
                progress?.Invoke(done, total, item.Name);
                // Per-item download progress goes to item.Progress; Progress<T> posts its
                // callbacks to the synchronization context captured at this point.
                var itemProgress = new Progress<double>(value => item.Progress = value);
                var package = await downloader.EnsurePackageAsync(item, itemProgress, _log, cancellationToken);
                item.State = InstallState.Downloaded;
                item.Message = "安装包已就绪";
                plans.Add(new InstallPlan(item, package));
            }
            catch (OperationCanceledException)
            {
                // The current item is marked and the exception rethrown, which stops the whole
                // phase; items not yet reached keep their earlier state.
                item.State = InstallState.Failed;
                item.Message = "已取消";
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure marks only this item, which is left out of the returned plans,
                // and the loop continues.
                failed++;
                item.State = InstallState.Failed;
                item.Message = ex.Message;
                _log($"{item.Name} 下载失败：{ex.Message}");
            }
        }
        _log($"下载阶段结束，可安装 {plans.Count} 个，失败 {failed} 个");
        return plans;
    }

    /// <summary>
    /// 串行安装阶段。
    /// </summary>
    public async Task<IReadOnlyList<LibraryItem>> InstallAllAsync(
        IReadOnlyList<InstallPlan> plans,
        Action<int, int, string>? progress,
        CancellationToken cancellationToken)
    {
        // Only items whose install failed are returned; InstallOneAsync has already absorbed every
        // exception except cancellation.
        var failed = new List<LibraryItem>();
        var total = plans.Count;
        var done = 0;
        _log($"安装阶段开始，共 {total} 个安装包");
        foreach (var plan in plans)
        {
            cancellationToken.ThrowIfCancellationRequested();
            done++;
            progress?.Invoke(done, total, plan.Item.Name);
            if (!await InstallOneAsync(plan.Item, plan.PackagePath, cancellationToken))
                failed.Add(plan.Item);
        }
        _log($"安装阶段结束，成功 {total - failed.Count} 个，失败 {failed.Count} 个");
        return failed;
    }

    /// <summary>
    /// Returns false only when the installer reports failure or throws. If the installer succeeds
    /// but detection then fails, it still returns true but sets Succeeded rather than Installed,
    /// with a restart hint. Both success paths clear IsChecked.
    /// </summary>
    private async Task<bool> InstallOneAsync(LibraryItem item, string package, CancellationToken cancellationToken)
    {
        try
        {
            item.Message = "";
            item.State = InstallState.Installing;
            _log($"开始安装 {item.Name}，参数：{item.SilentArgs}");
            var result = await _runner.RunAsync(package, item.SilentArgs, cancellationToken);
            if (!result.Success)
            {
                item.Message = result.Message;
                item.State = InstallState.Failed;
                _log($"{item.Name} 安装失败：{result.Message}");
                return false;
            }
            // Pauses briefly before the check. IsInstalledAsync builds a fresh context, so the
            // check sees uninstall entries written by the installer.
            await Task.Delay(1500, cancellationToken);
            if (!await _detection.IsInstalledAsync(item, cancellationToken))
            {
                item.Message = "安装程序已返回成功，但未检测到安装结果，可能需要重启后再检测。";
                item.State = InstallState.Succeeded;
                _log($"{item.Name} 安装完成但未检测到结果");
            }
            else
            {
                item.State = InstallState.Installed;
                item.Message = "已安装";
                _log($"{item.Name} 安装成功");
            }
            item.IsChecked = false;
            return true;
        }
        catch (OperationCanceledException)
        {
            item.State = InstallState.Failed;
            item.Message = "已取消";
            throw;
        }
        catch (Exception ex)
        {
            item.Message = ex.Message;
            item.State = InstallState.Failed;
            _log($"{item.Name} 安装异常：{ex}");
            return false;
        }
    }

    /// <summary>
    /// Depth-first walk that adds each item after its dependency and tracks visits by Id, ignoring
    /// case. Example: for targets [B, A] where B depends on A, Visit(B) calls Visit(A), giving [A,
    /// B], and the later Visit(A) returns at once. The visited set also ends cycles and
    /// self-references.
    /// </summary>
    private static List<LibraryItem> ExpandDependencies(IReadOnlyList<LibraryItem> all, IReadOnlyList<LibraryItem> targets)
    {
        var ordered = new List<LibraryItem>();
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Visit(LibraryItem item)
        {
            if (!visited.Add(item.Id))
                return;
            var dependency = ResolveDependency(item, all);
            if (dependency is not null)
                Visit(dependency);
            ordered.Add(item);
        }

        foreach (var target in targets)
            Visit(target);
        return ordered;
    }

    /// <summary>
    /// Depend is first matched against FileName exactly, ignoring case. Otherwise the first item
    /// whose Name contains Depend with every '.exe' removed is used, so 'foo.exe' matches a Name
    /// containing 'Foo'. When nothing matches, null is returned and the item is planned without a
    /// dependency.
    /// </summary>
    private static LibraryItem? ResolveDependency(LibraryItem item, IReadOnlyList<LibraryItem> all)
    {
        var depend = item.Depend.Trim();
        if (depend.Length == 0)
            return null;
        return all.FirstOrDefault(x => string.Equals(x.FileName, depend, StringComparison.OrdinalIgnoreCase))
               ?? all.FirstOrDefault(x => x.Name.Contains(depend.Replace(".exe", "", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase));
    }
}
