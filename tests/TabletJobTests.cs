using System.Diagnostics;
using System.Text.Json.Nodes;

namespace TeldeTec.Tests;

/// <summary>Script pieces a player repeats: open the hub, search from the wrist keyboard, download.</summary>
public static class TabletScript
{
    /// <summary>
    /// Looking at the watch and touching its glass opens the hub; the steps give each page time to
    /// appear.
    /// </summary>
    public const string Hub = "look\nstep 80\ntouch High Contrast Watch Glass\nstep 72\n";
    public const string Avatars = Hub + "touch AVATARS\nstep 72\n";

    /// <summary>
    /// Each character becomes its own key touch on the wrist keyboard.
    /// </summary>
    public static string Type(string text) => string.Concat(text.Select(key => $"touch {key}\n"));

    /// <summary>
    /// CLEAR empties the field first so an earlier search does not prefix the new text.
    /// </summary>
    public static string Search(string text) => "\ntouch SEARCH\nstep 72\ntouch CLEAR\n" + Type(text) + "touch SEARCH\nwait 2\n";

    /// <summary>
    /// The wait lets the download run; callers pass a longer one when the pack needs more time.
    /// </summary>
    public static string Fetch(string text, double seconds = 1) => Search(text) + $"touch DOWNLOAD\nwait {seconds}\n";

    public static string Mods(string data) => Path.Combine(data, "persistent", "Mods");

    public static JsonNode State(string data) => JsonNode.Parse(File.ReadAllText(Path.Combine(data, "UserData", "QuavaDor", "state.json")))!;
}

public class TabletJobTests
{
    [Fact]
    public void The_hub_home_shows_six_apps_and_leads_to_downloads_settings_notifications_and_close()
    {
        var pages = ModHost.Play(TabletScript.Hub + """
            show
            touch SYSTEM READY
            step 72
            show
            touch HOME
            step 72
            touch Button - DL
            step 72
            show
            touch BACK
            step 72
            touch Button - SET
            step 72
            show
            touch BACK
            step 72
            touch Button - X
            step 72
            show
            """).Split("> show");

        // pages[0] is the output before the first show, so the home page is pages[1].
        foreach (var tile in new[] { "AVATARS", "FUSION", "MOD APPS", "MINI MAP", "COMPASS", "PORTALS", "SYSTEM READY" })
            Assert.Contains($"Text - {tile}: {tile}", pages[1]);
        Assert.Contains("NOTIFICATIONS", pages[2]);
        Assert.Contains("0 active downloads", pages[2]);
        Assert.Contains("No downloads yet", pages[3]);
        Assert.Contains("SETTINGS", pages[4]);
        Assert.DoesNotContain("Wrist Avatar Browser", pages[5]);
    }

    [Fact]
    public void Installed_avatars_browse_all_or_by_pack_and_page()
    {
        var data = ModHost.NewData();
        // The first run downloads two packs; the second run only reads them from disk.
        ModHost.Play(TabletScript.Avatars + TabletScript.Fetch("TIN") + TabletScript.Fetch("LAN"), data, catalogue: true);
        var pages = ModHost.Play(TabletScript.Avatars + """
            show
            touch >
            step 20
            show
            touch ALL
            step 72
            show
            touch Tin Knights
            step 72
            show
            """, data).Split("> show");

        Assert.Contains("0 / 0: 1 / 4", pages[1]);
        Assert.Contains("0 / 0: 2 / 4", pages[2]);
        Assert.Contains("GROUPS", pages[3]);
        Assert.Contains(": Lantern Folk", pages[3]);
        Assert.Contains(": 2 AVATARS", pages[3]);
        Assert.Contains("2 packs", pages[3]);
        Assert.Contains("Avatar pack opened (2 installed avatars)", pages[3]);
        Assert.Contains("0 / 0: 1 / 2", pages[4]);
        Assert.Contains(": Tin Knights", pages[4]);
    }

    [Fact]
    public void The_wrist_keyboard_search_lists_local_matches_and_online_results()
    {
        var pages = ModHost.Play(TabletScript.Avatars + TabletScript.Fetch("TIN") + "\ntouch SEARCH\nstep 72\n" + TabletScript.Type("KNIGHT") + """
            show
            touch SEARCH
            wait 2
            show
            touch ALL
            step 72
            show
            """, catalogue: true).Split("> show");

        Assert.Contains("Text - X: X", pages[1]);
        Assert.Contains("Type an avatar name: knight", pages[1]);
        Assert.Contains("Select an avatar: Squire", pages[2]);
        // Which result is selected is not fixed, so only the total of 3 is checked.
        Assert.Matches(@"0 / 0: \d / 3", pages[2]);
        Assert.Contains("Text - ALL: ALL RESULTS", pages[2]);
        Assert.Contains("Select an avatar: Copper Riders", pages[3]);
        Assert.Contains("Text - ALL: DOWNLOADS", pages[3]);
        Assert.Contains("Available on mod.io", pages[3]);
    }

    [Fact]
    public void An_installed_pack_whose_avatars_did_not_load_is_rescanned()
    {
        var data = ModHost.NewData();
        ModHost.Play(TabletScript.Avatars + TabletScript.Fetch("TIN"), data, catalogue: true);
        var pallet = Path.Combine(TabletScript.Mods(data), "Ferrow.TinKnights", "pallet.json");
        // Without its pallet the pack cannot load; the handler puts it back once the timeout is
        // logged, so RESCAN then finds it.
        File.Move(pallet, pallet + ".aside");

        var output = ModHost.Play(TabletScript.Avatars + TabletScript.Search("TIN") + """
            touch PREPARING
            step 900
            show
            wait 1
            touch RESCAN
            step 30
            show
            """, data, catalogue: true, onLine: line =>
        {
            if (line.Contains("timed out before a runtime crate")) File.Move(pallet + ".aside", pallet);
        });

        // Splitting at RESCAN separates the failed load from the rescan.
        var pages = output.Split("> touch RESCAN");
        Assert.Contains("Installed pack was not loaded. Touch RESCAN.", pages[0]);
        Assert.DoesNotContain("bound to 2 runtime crates", pages[0]);
        Assert.Contains("bound to 2 runtime crates", pages[1]);
        Assert.Contains("EQUIP: EQUIP", pages[1]);
    }

    [Fact]
    public void A_pack_is_deleted_after_confirming_and_a_locked_one_is_queued_for_the_next_start()
    {
        var data = ModHost.NewData();
        ModHost.Play(TabletScript.Avatars + TabletScript.Fetch("TIN") + TabletScript.Fetch("LAN"), data, catalogue: true);
        var locked = Path.Combine(TabletScript.Mods(data), "Ferrow.TinKnights");
        // The immutable flag makes the Tin Knights folder undeletable, so its deletion is queued;
        // finally clears it so the folder can be removed later.
        Chattr("+i", locked);
        string output;
        try
        {
            output = ModHost.Play(TabletScript.Avatars + """
                touch ALL
                step 72
                touch PACK #2
                step 72
                touch DELETE PACK
                step 72
                show
                touch DELETE PACK
                wait 1
                touch PACK
                step 72
                touch DELETE PACK
                step 72
                touch DELETE PACK
                wait 1
                show
                """, data);
        }
        finally { Chattr("-i", locked); }

        Assert.Contains("DELETE PACK?", output);
        Assert.Contains("Tin Knights / 2 avatars will be removed", output);
        Assert.Contains("Locked avatar pack was hidden and queued for deletion during the next startup", output);
        Assert.Contains("Avatar pack deletion completed", output);
        Assert.Contains("No installed avatar packs found", output.Split("> show").Last());
        Assert.False(Directory.Exists(Path.Combine(TabletScript.Mods(data), "Mossgrave.LanternFolk")));
        // The locked Tin Knights pack, mod 101, is the one left queued.
        Assert.Equal(101, (long)TabletScript.State(data)["PendingDeletions"]![0]!["Mod"]!["ModId"]!);
    }

    [Fact]
    public void Tablet_settings_change_and_are_saved()
    {
        var data = ModHost.NewData();
        var output = ModHost.Play(TabletScript.Hub + """
            touch Button - SET
            step 72
            touch CHANGE
            touch Button - CHANGE #2
            step 30
            touch THEME
            touch SWITCH
            touch SIDE
            touch +
            touch TOGGLE
            touch PLACE
            step 72
            touch "HAND  >"
            step 10
            show
            touch BACK
            step 72
            show
            menu
            pick 2
            pick 1
            step 72
            show
            """, data);

        var pages = output.Split("> show");
        Assert.Contains("1 CM TOWARD HAND", pages[1]);
        foreach (var label in new[] { "Starting view: Groups", "Library order: Name", "Theme: Graphite / Arkham", "Clock: 12 hour", "Wrist: Right", "UI scale: 1.1x", "Reduced motion: On" })
            Assert.Contains(label, pages[2]);
        Assert.Contains("[QuavaDor] Right Circular Watch", pages[2]);
        // The clock shows the current time, so only its 12-hour shape is matched.
        Assert.Matches(@"Watch Text - 00:00: \d?\d:\d\d\r?\n", pages[2]);
        Assert.Contains("GROUPS", pages[3]);
        var preferences = TabletScript.State(data)["Preferences"]!;
        Assert.False((bool)preferences["UseLeftWrist"]!);
        Assert.False((bool)preferences["Use24HourClock"]!);
        Assert.True((bool)preferences["ReducedMotion"]!);
        Assert.Equal(1.1, (double)preferences["WatchScale"]!, 3);
        // Moving 1 cm toward the hand gives a forearm offset of 0.01 m.
        Assert.Equal(0.01, (double)preferences["WatchForearmOffset"]!, 3);
    }

    private static void Chattr(string flag, string path) => Process.Start("chattr", [flag, path])!.WaitForExit();
}

public class TabletDownloadJobTests
{
    [Fact]
    public void An_online_result_downloads_with_progress_and_is_focused_for_equip()
    {
        var output = ModHost.Play(TabletScript.Avatars + TabletScript.Search("HUSK") + """
            touch DOWNLOAD
            wait 0.9
            show
            wait 2
            show
            """, catalogue: true);
        var pages = output.Split("> show");

        Assert.Contains("DOWNLOADING", pages[1]);
        Assert.Matches(@"READY: DOWNLOAD \d+%\r?\n", pages[1]);
        // Exactly one completion message, so the install does not run twice.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "download and safe installation completed"));
        Assert.Contains("bound to 2 runtime crates", pages[1]);
        Assert.Contains("Select an avatar: Husk", pages[2]);
        Assert.Contains("EQUIP: EQUIP", pages[2]);
    }

    [Fact]
    public void The_preview_is_a_hologram_of_the_avatar_with_its_height()
    {
        var output = ModHost.Play(TabletScript.Avatars + TabletScript.Fetch("HUSK", 2.5) + "show\nfind Preview", catalogue: true);

        Assert.Contains("Avatar height 2.10 m", output);
        Assert.Contains("[QuavaDor] Grabbable Avatar Preview", output);
        Assert.Contains("Preview Mesh - Husk", output);
    }

    [Fact]
    public void Avatars_equip_by_button_or_by_pulling_the_hologram_to_the_chest_and_broken_rigs_are_refused()
    {
        var data = ModHost.NewData();
        var pages = ModHost.Play(TabletScript.Avatars + TabletScript.Fetch("TIN") + """
            touch EQUIP
            step 30
            show
            touch <
            step 72
            grab [QuavaDor] Grabbable Avatar Preview
            chest
            release
            step 30
            show
            """ + TabletScript.Fetch("HUSK", 2.5) + """
            touch >
            step 72
            touch BROKEN
            step 30
            show
            """, data, catalogue: true).Split("> show");

        Assert.Contains("READY: EQUIPPED SQUIRE", pages[1]);
        Assert.Contains("READY: EQUIPPED PALADIN", pages[2]);
        Assert.Contains("A malformed avatar was blocked before BONELAB ArtRig", pages[2]);
        Assert.Contains("BROKEN AVATAR - CANNOT EQUIP", pages[3]);
        Assert.DoesNotContain("EQUIPPED SHELL", pages[3]);
        // The refused broken avatar leaves Paladin as the saved barcode.
        Assert.Equal("Ferrow.TinKnights.Avatar.Paladin", (string)TabletScript.State(data)["LastEquippedAvatarBarcode"]!);
    }

    [Fact]
    public void The_downloads_page_and_notification_centre_follow_and_cancel_an_active_download()
    {
        var data = ModHost.NewData();
        var pages = ModHost.Play(TabletScript.Avatars + TabletScript.Search("HUSK") + """
            touch DOWNLOAD
            touch BACK
            step 40
            touch BACK
            step 40
            show
            touch 1 ACTIVE DOWNLOAD
            step 40
            show
            touch DOWNLOADS
            step 40
            show
            touch CANCEL ACTIVE
            wait 0.5
            show
            """, data, catalogue: true).Split("> show");

        Assert.Contains("1 ACTIVE DOWNLOAD", pages[1]);
        Assert.Contains("1 active download", pages[2]);
        Assert.Contains("Hollow Husks", pages[3]);
        Assert.Contains("CANCELLED", pages[4]);
        Assert.Contains("READY: CANCELLED", pages[4]);
        // The cancelled download leaves no pack folder.
        Assert.False(Directory.Exists(Path.Combine(TabletScript.Mods(data), "Pell.HollowHusks")));
    }
}
