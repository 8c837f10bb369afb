/*
 * Drives the whole mod through scripted sessions, each made of touches, steps, BoneMenu picks and
 * show commands, and asserts on the text transcript that ModHost.Play returns. Every test's script
 * is appended to a shared preamble that ends on the Mod Apps screen, so each test starts from
 * there. By default the session gets the environment variable QUAVADOR_SDK_CLIENT=1; only the
 * manager test runs without it. Assertions read either the whole transcript or, through LastShow,
 * only the last screen printed, so they can check an end state without being confused by earlier
 * screens.
 */
namespace TeldeTec.Tests;

// The Mod Apps app and the SDK as another mod uses it: the Lantern test mod (SdkClientMod)
// registers its wrist app and a BoneMenu page "Lantern Tools" (element 2 of BoneMenu's root) whose
// entries 7-11 ask the SDK to notify, open the app, read runtime info, publish and dispose.
public class AppsJobTests
{
    /// <summary>
    /// Preamble for every session: look, advance 90 steps, tap the watch glass, wait 72 steps, then
    /// open MOD APPS and wait again.
    /// </summary>
    private const string ModApps = """
        look
        step 90
        touch High Contrast Watch Glass
        step 72
        touch MOD APPS
        step 72
        """;

    /// <summary>
    /// Joins the preamble and the test's script with a newline; with client false the environment
    /// argument is null rather than an empty map.
    /// </summary>
    private static string Play(string script, bool client = true) => ModHost.Play(ModApps + "\n" + script,
        environment: client ? new Dictionary<string, string> { ["QUAVADOR_SDK_CLIENT"] = "1" } : null);

    /// <summary>
    /// Slices from the last "&gt; show" to the end, so a transcript with no show command would give
    /// a start index of -1 and the range would throw.
    /// </summary>
    private static string LastShow(string output) => output[output.LastIndexOf("> show")..];

    [Fact]
    public void Mod_apps_lists_sdk_bonemenu_and_loaded_mods_pages_and_searches()
    {
        // Pages the app list with >, walks the category tabs, then types L, A, N and confirms with
        // SEARCH before the final show.
        var output = Play("""
            show
            touch >
            step 3
            show
            touch COMMUNITY
            touch MANAGERS
            touch BONEMENU
            touch LOADED
            step 3
            show
            touch ALL APPS
            touch SEARCH
            step 72
            touch L
            touch A
            touch N
            touch SEARCH
            step 72
            show
            """);

        Assert.Contains("Text -: Lantern\n    Text -: By Test Author • v1.2.0", output);
        Assert.Contains("Text -: Lantern Tools\n    Text -: BoneMenu app • open controls", output);
        Assert.Contains("1 / 1: 2 / 2", output);
        Assert.Contains("Text -: OPEN FULL BONEMENU", output);
        Assert.Contains("LOADED MODS", output);
        Assert.Contains("Thunderstore Mod Assistant\n    Text -: Loaded • v1.0.0 • no wrist controls", output);
        // The absence check reads only the search result screen, so names printed on earlier
        // screens do not count against it.
        var found = LastShow(output);
        Assert.Contains("Text -: Lantern Tools", found);
        Assert.DoesNotContain("ModIo Mod Networker", found);
    }

    [Fact]
    public void Legacy_bonemenu_controls_work_from_the_wrist_and_the_full_bonemenu_opens()
    {
        var output = Play("""
            touch Lantern Tools
            step 72
            touch Legacy glow
            touch +
            touch Legacy beam
            touch >
            touch Legacy label
            step 72
            touch H
            touch I
            touch SEARCH
            step 72
            touch Legacy extras
            step 72
            touch Legacy flash
            touch BACK
            step 72
            touch BACK
            step 72
            touch >
            touch OPEN FULL BONEMENU
            step 3
            menu
            """);

        Assert.Contains("[Lantern] legacy bool True", output);
        Assert.Contains("[Lantern] legacy int 4", output);
        Assert.Contains("[Lantern] legacy enum Wide", output);
        Assert.Contains("[Lantern] legacy string hi", output);
        Assert.Contains("[Lantern] legacy function", output);
        Assert.Contains("opened a custom mod manager in BoneMenu's supported visual host", output);
        // The menu command, issued right after OPEN FULL BONEMENU, must print the BoneMenu root.
        Assert.Contains("> menu\n  [BoneMenu]", output);
    }

    [Fact]
    public void Mod_managers_are_listed_and_their_controls_work_from_the_wrist()
    {
        // Runs with client false, so QUAVADOR_SDK_CLIENT is not set for this session.
        var output = Play("""
            touch COMMUNITY
            touch MANAGERS
            step 3
            show
            touch Thunderstore Mod Assistant
            step 72
            touch Ledge Grabber
            touch Rope Bridges
            step 3
            show
            touch BACK
            step 72
            touch ModIo Mod Networker
            step 72
            touch REFRESH MOD.IO
            touch Mods listed
            touch +
            step 3
            show
            """, client: false);

        Assert.Contains("MOD MANAGERS", output);
        Assert.Contains("Text -: ModIo Mod Networker", output);
        Assert.Contains("[Thunderstore] installed Ledge Grabber 1.2.0 by Pell", output);
        // This recovered error line must appear somewhere in the managers flow for the test to
        // pass.
        Assert.Contains("ERROR: QuavaDorOS codemods-control recovered", output);
        Assert.Contains("Text -: Ledge Grabber\n    Text -: Installed 1.2.0\n    Text -: Quiet Footsteps\n    Text -: By Mossgrave", output);
        Assert.Contains("[Networker] trending request for 100 mods (en) queued", output);
        // The Networker's count line must follow the + press directly, and the last screen must
        // then show 110 under Mods listed.
        Assert.Contains("> touch +\n[Networker] 0 subscriptions, 0 mods listed", output);
        Assert.Contains("Text -: Mods listed\n    Text -: 110", LastShow(output));
    }

    [Fact]
    public void An_sdk_app_appears_its_controls_work_and_dispose_removes_it()
    {
        var output = Play("""
            touch Lantern
            step 72
            touch PING
            touch GLOW
            touch +
            touch MODE
            touch >
            touch MORE LIGHTS
            step 72
            touch +
            touch NAME
            step 72
            touch A
            touch B
            touch SEARCH
            step 72
            show
            touch BACK
            step 72
            touch BACK
            step 72
            pick 2
            pick 11
            step 120
            show
            """);

        Assert.Contains("[Lantern] button pressed", output);
        Assert.Contains("[Lantern] toggle True", output);
        Assert.Contains("[Lantern] slider 6", output);
        Assert.Contains("[Lantern] choice 1", output);
        // Each line matches one control: PING, GLOW, + on the slider, MODE, the colour entry under
        // MORE LIGHTS, and NAME typed as A, B and confirmed with SEARCH.
        Assert.Contains("[Lantern] colour #ADB8C2FF", output);
        Assert.Contains("[Lantern] text ab", output);
        Assert.Contains("Text -: 6 lit", output);
        // After pick 11 the catalogue refresh must report no native apps and the final screen must
        // lack Lantern's author line.
        Assert.Contains("catalog refreshed: 0 native", output);
        Assert.DoesNotContain("By Test Author", LastShow(output));
    }

    [Fact]
    public void A_notification_reaches_the_notification_centre()
    {
        // Leaves Mod Apps with BACK, asks for a notification through pick 7, allows two steps,
        // then taps the 1 MOD APP READY entry so the final screen holds the notification.
        var output = Play("""
            touch BACK
            step 72
            pick 2
            pick 7
            step 2
            touch 1 MOD APP READY
            step 72
            show
            """);

        Assert.Contains("QuavaDor app notification [Success] from lantern.tools.", output);
        Assert.Contains("lantern.tools: Lantern lit", LastShow(output));
    }

    [Fact]
    public void An_app_opens_on_request()
    {
        var output = Play("""
            touch BACK
            step 72
            pick 2
            pick 8
            step 3
            show
            """);

        // Pick 8 must land on the Mod Apps screen titled Lantern, showing its PING control.
        Assert.Contains("Text - MOD APPS: Lantern", LastShow(output));
        Assert.Contains("Text -: PING", LastShow(output));
    }

    [Fact]
    public void Runtime_info_follows_the_host_and_fusion()
    {
        var output = Play("""
            pick 2
            fusion host
            pick 9
            """);

        // Contains checks do not fix an order: the transcript must hold a change report with
        // Fusion disconnected, the pick 9 read after fusion host showing it connected, and a
        // change with Available False.
        Assert.Contains("[Lantern] runtime changed: QuavaDorRuntimeInfo { Available = True, IsQuest = True, IsFusionConnected = False, Theme = Cyan, ApiVersion = 2 }", output);
        Assert.Contains("[Lantern] runtime: QuavaDorRuntimeInfo { Available = True, IsQuest = True, IsFusionConnected = True", output);
        Assert.Contains("[Lantern] runtime changed: QuavaDorRuntimeInfo { Available = False", output);
    }

    [Fact]
    public void A_published_app_shows_in_the_community_catalogue()
    {
        var output = Play("""
            pick 2
            pick 10
            touch COMMUNITY
            step 3
            show
            """);

        // After pick 10 the COMMUNITY tab must list Lantern with its Utility category and summary.
        Assert.Contains("Text -: Lantern\n    Text -: Utility • Lights for every level", LastShow(output));
    }
}
