/*
 * Runs CheckTargets three times on the same items, so each call shows what happens to the previous
 * selection. With no names, only the recommended item that is not installed is picked. Names match
 * Id or Name ignoring case and replace the selection. An unknown name is returned and leaves the
 * previous selection unchanged.
 */
using RuntimeTool.Models;

namespace RuntimeTool.Tests;

public sealed class ProgramTests
{
    [Fact]
    public void CheckTargetsTakesNamedItemsOrMissingRecommendedOnes()
    {
        var missing = new LibraryItem { Id = "Runtime:VC", Name = "VC x64", Recommend = true, State = InstallState.NotInstalled };
        var installed = new LibraryItem { Id = "Runtime:NET", Name = ".NET", Recommend = true, State = InstallState.Installed };
        var optional = new LibraryItem { Id = "Runtime:XNA", Name = "XNA", State = InstallState.NotInstalled };
        LibraryItem[] items = [missing, installed, optional];

        Assert.Null(Program.CheckTargets(items, []));
        Assert.Equal([true, false, false], items.Select(i => i.IsChecked));

        Assert.Null(Program.CheckTargets(items, ["runtime:xna", "vc X64"]));
        Assert.Equal([true, false, true], items.Select(i => i.IsChecked));

        Assert.Equal("nosuch", Program.CheckTargets(items, [".net", "nosuch"]));
        Assert.Equal([true, false, true], items.Select(i => i.IsChecked));
    }
}
