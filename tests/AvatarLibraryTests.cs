/*
 * Checks in one case how AvatarLibrary merges installed and online avatars, filters by a query and
 * orders by a recent list, then which merged entries count as downloadable.
 */
using TeldeTec.Avatars;

namespace TeldeTec.Tests;

public class AvatarLibraryTests
{
    [Fact]
    public void MergeDropsOnlineTwinsFiltersInstalledAndPutsRecentFirst()
    {
        var installed = new[]
        {
            new AvatarEntry(1, "Pack.Alpha", "Alpha Knight", "Knights", "Ana", null, null, true),
            new AvatarEntry(1, "Pack.Beta", "Beta Knight", "Knights", "Ana", null, null, true),
            new AvatarEntry(2, "Other.Robot", "Robot", "Robots", "Bo", null, null, true)
        };
        var online = new[]
        {
            new AvatarEntry(1, string.Empty, "Knights", "Knights", "Ana", null, null, false),
            new AvatarEntry(3, string.Empty, "Night Owl", "Night Owl", "Cy", null, null, false)
        };

        // Online Knights shares the value 1 with installed entries and is dropped; knight removes
        // only installed Robot; pack.beta matches Pack.Beta regardless of case.
        var merged = AvatarLibrary.Merge(installed, online, "knight", ["pack.beta"]);

        Assert.Equal(["Beta Knight", "Alpha Knight", "Night Owl"], merged.Select(entry => entry.AvatarName));
        Assert.Equal(["Night Owl"], AvatarLibrary.Downloadable(merged).Select(entry => entry.AvatarName));
    }
}
