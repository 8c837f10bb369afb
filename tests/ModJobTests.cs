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
}
