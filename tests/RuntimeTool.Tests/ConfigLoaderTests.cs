/*
 * Checks ConfigLoader.Load against the configuration files in the test's working directory. It
 * covers the home link, item ids in order, each field read for the first item, and the mirror
 * table. The VC.EXE lookup expects entries for the file name vc.exe to be found regardless of
 * case. A name with no mirrors must be absent from the table rather than mapped to an empty list.
 */
using RuntimeTool.Config;

namespace RuntimeTool.Tests;

public sealed class ConfigLoaderTests
{
    [Fact]
    public void LoadReadsItemsMirrorsAndHomeLink()
    {
        var config = ConfigLoader.Load();

        Assert.Equal("https://home.example/", config.HomeLink);
        Assert.Equal(["Runtime:VC", "Runtime:VC#2"], config.Items.Select(i => i.Id));

        var vc = config.Items[0];
        Assert.Equal("vc.exe", vc.FileName);
        Assert.True(vc.Recommend);
        Assert.Equal("dx.msi", vc.Depend);
        Assert.Equal("/q /norestart", vc.SilentArgs);
        // UninstallName stays one string with | between its alternatives. WindowsStandInTests
        // shows detection matching on any one of those parts.
        Assert.Equal("Visual C++|VC Redist", vc.UninstallName);
        Assert.Equal("v4.8", vc.DotNetVersion);
        Assert.Equal(["{11111111-2222-3333-4444-555555555555}", "G2_is1"], vc.Guids);
        Assert.Equal(["{C1}"], vc.Clsids);
        Assert.False(config.Items[1].Recommend);

        // mirrors.txt comes first, so its md5 beats the Mirror element of the same URL.
        Assert.Equal(
            [new MirrorEntry("http://mirror/vc.exe", "fromtxt"), new MirrorEntry("http://old/vc.exe", ""),
             new MirrorEntry("http://mirror/vc-element.exe", "")],
            config.Mirrors["VC.EXE"]);
        Assert.Equal([new MirrorEntry("http://mirror/base/", "")], config.Mirrors["*"]);
        Assert.False(config.Mirrors.ContainsKey("none.exe"));
    }
}
