namespace TeldeTec.Tests;

public class ModJobTests
{
    [Fact]
    public void A_searched_pack_downloads_from_the_catalogue_and_its_avatar_equips()
    {
        var output = ModHost.Play("""
            look
            wait 1.2
            touch High Contrast Watch Glass
            wait 1
            touch AVATARS
            wait 1
            touch SEARCH
            wait 1
            touch T
            touch I
            touch N
            touch SEARCH
            wait 2
            touch DOWNLOAD
            wait 3
            touch EQUIP
            wait 1
            show
            """, catalogue: true);

        Assert.Contains("bound to 2 runtime crates", output);
        Assert.Contains("EQUIPPED SQUIRE", output);
    }
}
