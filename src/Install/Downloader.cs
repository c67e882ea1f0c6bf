/*
 * Resolves a verified package file for one library item, first from disk and then from the
 * network. A file already in the local package folder or the download folder is reused if its MD5
 * matches, or unchecked when the item has no MD5. Otherwise each source from Sources is tried in
 * turn. Each download is written to its own temp file and MD5-checked before it is moved onto the
 * target name, so the target path never holds a partial or unverified download. A failed source
 * moves on to the next one, while a requested cancellation ends the whole call.
 */
using System.Security.Cryptography;
using RuntimeTool.Config;
using RuntimeTool.Models;

namespace RuntimeTool.Install;

/// <summary>
/// 安装包获取与校验：先用 alllibs 中随程序附带的包和此前下载的包，再依次从原始链接和镜像下载。
/// </summary>
/// <param name="mirrors">按文件名存放的镜像，"*" 下为基础地址</param>
public sealed class Downloader(IReadOnlyDictionary<string, IReadOnlyList<MirrorEntry>> mirrors)
{
    /// <summary>
    /// Static, so every Downloader instance and every download share one client and its connection
    /// pool.
    /// </summary>
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Returns the path of a verified package file. Every source failing throws with the last
    /// reason; cancellation always leaves the method.
    /// </summary>
    public async Task<string> EnsurePackageAsync(LibraryItem item, IProgress<double> progress, Action<string> log,
        CancellationToken cancellationToken)
    {
        var fileName = item.FileName;
        // An empty file name leaves nothing to look up on disk or to append to a "*" base address,
        // so the call fails before touching any folder.
        if (fileName.Length == 0)
            throw new InvalidOperationException("没有下载地址");

        // The order matters: packages shipped in LocalPackageDir win over earlier downloads. A
        // file that exists but fails the MD5 check is skipped, not deleted, and the next folder or
        // a download is tried.
        foreach (var (dir, kind) in new[] { (AppPaths.LocalPackageDir, "本地安装包"), (AppPaths.DownloadDir, "已下载的安装包") })
        {
            var local = Path.Combine(dir, fileName);
            if (File.Exists(local) && (item.Md5.Length == 0 || await Md5MatchesAsync(local, item.Md5, cancellationToken)))
            {
                log($"{item.Name} 使用{kind}：{local}");
                return local;
            }
        }

        // File.Create of the temp file inside DownloadAsync needs the folder to exist.
        Directory.CreateDirectory(AppPaths.DownloadDir);
        var target = Path.Combine(AppPaths.DownloadDir, fileName);
        // Each failed source overwrites this, so the final exception names only the last error.
        var reason = "没有可用的下载地址";
        foreach (var (url, md5) in Sources(item, fileName))
        {
            // A fresh GUID per attempt gives each attempt its own temp name, so a half-written
            // body never sits at target and a failed attempt cannot clash with the next one.
            var temp = Path.Combine(AppPaths.DownloadDir, $"{fileName}.{Guid.NewGuid():N}.tmp");
            try
            {
                log($"{item.Name} 开始下载：{url}");
                await DownloadAsync(url, temp, progress, cancellationToken);
                if (md5.Length > 0 && !await Md5MatchesAsync(temp, md5, cancellationToken))
                    throw new InvalidDataException("MD5 校验失败");
                // Moves the file only after it passes the check, and replaces whatever was at
                // target, such as an earlier file that failed the MD5 check above.
                File.Move(temp, target, overwrite: true);
                log($"{item.Name} 下载完成：{target}");
                return target;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // The exception filter lets the exception through once cancellation is requested,
                // so a cancel ends the loop instead of falling over to the next source. Any other
                // error, such as a bad HTTP status or an MD5 mismatch, is recorded and the next
                // source is tried.
                reason = ex.Message;
                log($"{item.Name} 从 {url} 下载失败：{ex.Message}");
            }
            finally
            {
                // Runs on every path. After a successful Move the temp name no longer exists, and
                // File.Delete on a missing file does nothing.
                File.Delete(temp);
            }
        }
        throw new InvalidOperationException($"下载失败：{reason}");
    }

    /// <summary>
    /// The item's link, then mirrors of its file name, then "*" base addresses with the file name
    /// appended. A source without its own md5 is checked against the item's.
    /// </summary>
    private IEnumerable<(string Url, string Md5)> Sources(LibraryItem item, string fileName)
    {
        // The sources are yielded lazily, so mirrors are only enumerated once the earlier sources
        // have failed, because EnsurePackageAsync returns from inside its foreach.
        yield return (item.Url, item.Md5);
        // GetValueOrDefault gives null for a name with no entry, and ?? [] turns that into an
        // empty loop. Whether the name lookup ignores case depends on the comparer of the
        // dictionary passed in.
        foreach (var mirror in mirrors.GetValueOrDefault(fileName) ?? [])
            yield return (mirror.Url, mirror.Md5.Length > 0 ? mirror.Md5 : item.Md5);
        // TrimEnd keeps the joined address from doubling the slash: a base ending in "/base/" plus
        // vc.exe gives ".../base/vc.exe", not ".../base//vc.exe".
        foreach (var mirror in mirrors.GetValueOrDefault("*") ?? [])
            yield return ($"{mirror.Url.TrimEnd('/')}/{fileName}", mirror.Md5.Length > 0 ? mirror.Md5 : item.Md5);
    }

    private static async Task DownloadAsync(string url, string path, IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed in
        // chunks below instead of being buffered whole, and progress can be reported during the
        // transfer.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // Throws with the numeric code, e.g. 服务器返回 404, which the caller logs and keeps as the
        // failure reason.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"服务器返回 {(int)response.StatusCode}");
        var length = response.Content.Headers.ContentLength;
        await using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
        // await using closes the file when the method returns, before the caller hashes or moves
        // it.
        await using var output = File.Create(path);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            received += read;
            // ContentLength is null when the server sends no length, and the lifted comparison
            // null > 0 is false, so no progress is reported then. A length of zero is skipped too,
            // which avoids dividing by zero. Example: 40960 of 81920 bytes reports 50.
            if (length > 0)
                progress.Report(received * 100.0 / length.Value);
        }
    }

    private static async Task<bool> Md5MatchesAsync(string path, string md5, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        var hash = await MD5.HashDataAsync(stream, cancellationToken);
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case to also accept
        // lowercase MD5 strings.
        return string.Equals(Convert.ToHexString(hash), md5, StringComparison.OrdinalIgnoreCase);
    }
}
