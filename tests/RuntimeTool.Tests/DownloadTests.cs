/*
 * Drives InstallQueue.DownloadAllAsync and Downloader against a local HttpListener that serves a
 * few bodies by path and answers 404 for everything else. The dep item is pulled in only through
 * app's Depend. The app item's own URL serves bytes that fail its MD5, and tool falls back to the
 * "*" base. The shipped item resolves to a package expected in the local package folder. The dead
 * item fails with its status in Message, and installed is left alone.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using RuntimeTool.Config;
using RuntimeTool.Install;
using RuntimeTool.Models;

namespace RuntimeTool.Tests;

public sealed class DownloadTests
{
    private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text)));

    [Fact]
    public async Task DownloadAllFollowsDependenciesFallsBackToMirrorsAndIsolatesFailures()
    {
        // A random tag in every served file name stops files left in the download folder by
        // earlier runs from being reused by the on-disk lookup.
        var tag = Guid.NewGuid().ToString("N");
        var files = new Dictionary<string, string>
        {
            [$"/dep-{tag}.msi"] = "dep",
            [$"/bad/app-{tag}.exe"] = "corrupt",
            [$"/mirror/app-{tag}.exe"] = "app",
            [$"/base/tool-{tag}.exe"] = "tool"
        };
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The serving loop runs unobserved in the background while the test awaits the downloads.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Unknown paths get a 404 with an empty body, which Downloader reports with that
                // code.
                if (files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        var host = $"http://127.0.0.1:{port}";

        var dep = new LibraryItem { Id = "R:dep", Name = "Dep", Url = $"{host}/dep-{tag}.msi" };
        // Md5 is the hash of "app", so the body at /bad fails the check. The /missing mirror then
        // returns 404 before /mirror serves the matching body.
        var app = new LibraryItem
        {
            Id = "R:app", Name = "App", Url = $"{host}/bad/app-{tag}.exe", Md5 = Md5("app"), Depend = $"dep-{tag}.msi"
        };
        // Nothing serves tool's own path, so only the "*" base address joined with the file name
        // can supply it.
        var tool = new LibraryItem { Id = "R:tool", Name = "Tool", Url = $"{host}/gone/tool-{tag}.exe" };
        // Nothing serves shipped either, so the test relies on shipped.exe existing in
        // LocalPackageDir, where the disk lookup finds it before any download.
        var shipped = new LibraryItem { Id = "R:shipped", Name = "Shipped", Url = $"{host}/gone/shipped.exe" };
        var dead = new LibraryItem { Id = "R:dead", Name = "Dead", Url = $"{host}/dead-{tag}.exe" };
        var installed = new LibraryItem
        {
            Id = "R:done", Name = "Done", Url = $"{host}/done-{tag}.exe", State = InstallState.Installed
        };
        var mirrors = new Dictionary<string, IReadOnlyList<MirrorEntry>>(StringComparer.OrdinalIgnoreCase)
        {
            [$"app-{tag}.exe"] = [new MirrorEntry($"{host}/missing/app-{tag}.exe", ""), new MirrorEntry($"{host}/mirror/app-{tag}.exe", "")],
            ["*"] = [new MirrorEntry($"{host}/base", "")]
        };
        var queue = new InstallQueue(new Downloader(mirrors));

        // The checked list is in a different order, leaves out dep, and passes a null progress
        // callback.
        var plans = await queue.DownloadAllAsync([dep, app, tool, shipped, dead, installed], [dead, app, installed, tool, shipped], null,
            CancellationToken.None);

        // Plans follow the full list's order, with the unchecked dependency first. Failed and
        // already installed items get no plan.
        Assert.Equal([dep, app, tool, shipped], plans.Select(p => p.Item));
        Assert.Equal(["dep", "app", "tool"], plans.Take(3).Select(p => File.ReadAllText(p.PackagePath)));
        Assert.Equal(Path.Combine(AppPaths.LocalPackageDir, "shipped.exe"), plans[3].PackagePath);
        Assert.Equal(InstallState.Downloaded, app.State);
        Assert.Equal(InstallState.Failed, dead.State);
        Assert.Contains("404", dead.Message);
        Assert.Equal(InstallState.Installed, installed.State);
        // Only the downloaded files are removed. The shipped package stays in the local package
        // folder.
        foreach (var plan in plans.Take(3))
            File.Delete(plan.PackagePath);
    }

    private static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is read back and released for
        // HttpListener to bind.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
