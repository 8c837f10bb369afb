namespace TeldeTec.Tests;

public class ModJobTests
{
    [Fact]
    public void Start_up_announces_the_os_and_builds_the_menu_watch_and_hub()
    {
        var output = ModHost.Play("""
            menu
            look
            wait 1.2
            touch High Contrast Watch Glass
            wait 1
            show
            """);

        Assert.Contains("now running on QuavaDorOS", output);
        Assert.Contains("QuavaDor // Avatar Browser", output);
        Assert.Contains("watch woke after a one-second wrist gaze", output);
        Assert.Contains("MOD APPS", output);
    }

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
