using System.Text.Json.Nodes;
using TeldeTec.Compatibility;
using TeldeTec.Interaction;

namespace TeldeTec.Tests;

/// <summary>The mod's start, background work, scene change and exit, and its BoneMenu pages, played through the host.</summary>
public class StartJobTests
{
    private const string Paladin = "Ferrow.TinKnights.Avatar.Paladin";
    private const string Wake = "look\nwait 1.2\ntouch High Contrast Watch Glass\nwait 1\n";
    /// <summary>
    /// Two right-trigger presses, each held for 3 steps, with the head pose set between them.
    /// </summary>
    private const string PlaceLocalLink = "touch PORTALS\nwait 1\ntouch LOCAL LINK\nwait 0.5\ntrigger R 1\nstep 3\ntrigger R 0\nstep 10\n" +
                                          "head 0 1.65 0 90 0\ntrigger R 1\nstep 3\ntrigger R 0\nstep 10\n";

    /// <summary>
    /// A data folder where an earlier session installed the catalogue's Tin Knights avatars (and the Quarry Yard level)
    /// and saved this state ("PACK" standing for the pack's folder), in the given user-data folder.
    /// </summary>
    private static (string Data, string Pack) Installed(string stateJson = "{}", string folder = "QuavaDor")
    {
        var data = ModHost.NewData();
        var mods = Path.Combine(data, "persistent", "Mods");
        foreach (var pack in new[] { "tin-knights/Ferrow.TinKnights", "quarry-yard/Mossgrave.QuarryYard" })
            File.Copy(Path.Combine(ModHost.Root, "stubs", "Catalogue", "packs", pack, "pallet.json"),
                Path.Combine(Directory.CreateDirectory(Path.Combine(mods, Path.GetFileName(pack))).FullName, "pallet.json"));
        var tinKnights = Path.Combine(mods, "Ferrow.TinKnights");
        // The placeholder becomes the path as a JSON string, so backslashes and quotes in the path
        // stay valid JSON.
        JsonNode Json(string text) => JsonNode.Parse(text.Replace("\"PACK\"", JsonValue.Create(tinKnights).ToJsonString()))!;
        var state = Json(stateJson).AsObject();
        // ??= keeps the caller's InstalledMods, even an empty object, and only adds the Tin
        // Knights record when the key is absent.
        state["InstalledMods"] ??= Json("""{ "101": { "ModId": 101, "FileId": 1011, "Name": "Tin Knights", "InstalledDirectories": [ "PACK" ] } }""");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(data, "UserData", folder)).FullName, "state.json"), state.ToJsonString());
        return (data, tinKnights);
    }

    private static JsonNode State(string data) => JsonNode.Parse(File.ReadAllText(Path.Combine(data, "UserData", "QuavaDor", "state.json")))!;

    /// <summary>What the run printed from the last time it ran this command until it quit.</summary>
    private static string After(string output, string command) =>
        output[output.LastIndexOf("> " + command, StringComparison.Ordinal)..output.LastIndexOf("> quit", StringComparison.Ordinal)];

    [Fact]
    public void Start_up_takes_over_the_legacy_folder_writes_the_key_placeholder_and_builds_the_watch_and_menu()
    {
        // The state sits in the legacy TeldeTec folder with a non-default preference, which must
        // arrive in the QuavaDor folder.
        var (data, _) = Installed("""{ "Preferences": { "UseLeftWrist": false } }""", folder: "TeldeTec");

        var output = ModHost.Play("step 5\nfind Circular Watch\nmenu\npick 2", data);

        Assert.Contains("now running on QuavaDorOS", output);
        Assert.False(State(data)["Preferences"]!["UseLeftWrist"]!.GetValue<bool>());
        Assert.Contains("[QuavaDor] Right Circular Watch", output);
        Assert.Contains("1. ▸ Open Avatar Browser", output);
        // With no key saved, start-up writes a placeholder key file.
        Assert.StartsWith("PASTE_YOUR", File.ReadAllText(Path.Combine(data, "UserData", "QuavaDor", "modio-api-key.txt")));
    }

    [Fact]
    public void On_another_platform_the_mod_only_logs_why_and_creates_nothing()
    {
        var data = ModHost.NewData();

        // Reporting a Windows player platform makes this run behave as a non-Quest device.
        var output = ModHost.Play("step 5\nmenu\nfind QuavaDor", data, environment: new Dictionary<string, string> { ["UNITY_PLATFORM"] = "WindowsPlayer" });

        Assert.Contains("This is the standalone Quest build of QuavaDor", output);
        Assert.DoesNotContain("now running on QuavaDorOS", output);
        // Nothing named with the mod's prefix may be listed once the menu is shown.
        Assert.DoesNotContain("[QuavaDor]", After(output, "menu"));
        Assert.False(Directory.Exists(Path.Combine(data, "UserData", "QuavaDor")));
    }

    [Fact]
    public void Deletions_queued_last_session_are_finished_at_start()
    {
        // The queued deletion covers the last equipped avatar, so start must clear the barcode
        // instead of restoring it.
        var (data, pack) = Installed($$"""
            { "InstalledMods": {}, "LastEquippedAvatarBarcode": "{{Paladin}}", "PendingDeletions": [ {
              "Mod": { "ModId": 101, "Name": "Tin Knights" }, "Directories": [ "PACK" ],
              "AvatarBarcodes": [ "{{Paladin}}" ] } ] }
            """);

        var output = ModHost.Play("step 250", data);

        Assert.Contains("Finished 1 queued avatar-pack deletion before Asset Warehouse startup.", output);
        Assert.DoesNotContain("Restoring the last equipped avatar", output);
        Assert.False(Directory.Exists(pack));
        // Trash folders end with the pack's folder name and can sit at any depth.
        Assert.Single(Directory.GetDirectories(Path.Combine(data, "persistent", ".quavador-trash"), "*-Ferrow.TinKnights", SearchOption.AllDirectories));
        var state = State(data);
        Assert.Empty(state["PendingDeletions"]!.AsArray());
        Assert.Equal(101, state["TrashHistory"]![0]!["Mod"]!["ModId"]!.GetValue<long>());
        Assert.Equal("", state["LastEquippedAvatarBarcode"]!.GetValue<string>());
    }

    [Fact]
    public void A_pack_without_sharing_data_gets_its_sidecar_manifest_written_in_the_background()
    {
        var (data, _) = Installed();

        // The tracked record has no Sharing data, so the background repair writes the sidecar
        // manifest.
        var output = ModHost.Play("wait 2", data, catalogue: true);

        Assert.Contains("Repaired Fusion sharing registration for 1 QuavaDor download.", output);
        Assert.True(File.Exists(Path.Combine(data, "persistent", "Mods", "Ferrow.TinKnights.manifest")));
        Assert.Equal(3, State(data)["InstalledMods"]!["101"]!["Sharing"]!["RegistrationVersion"]!.GetValue<int>());
    }

    [Fact]
    public void The_last_equipped_avatar_is_worn_again_after_a_restart()
    {
        var (data, _) = Installed($$"""{ "LastEquippedAvatarBarcode": "{{Paladin}}" }""");

        var output = ModHost.Play("step 250\nlook\nstep 90\nshow", data);

        Assert.Contains("Restoring the last equipped avatar: Paladin", output);
        Assert.Contains("READY: EQUIPPED PALADIN", output);
    }

    [Fact]
    public void In_a_Fusion_lobby_the_equipped_avatar_is_announced_and_the_watch_says_so()
    {
        var (data, _) = Installed($$"""{ "LastEquippedAvatarBarcode": "{{Paladin}}" }""");

        // The announcement needs a Fusion lobby, and the watch then adds SHARE to its status.
        var output = ModHost.Play("fusion host Test\nwait 2\nstep 220\nwait 1.2\nlook\nstep 90\nshow", data, catalogue: true);

        Assert.Contains("announced the registered avatar through Fusion's official sender", output);
        Assert.Contains("READY: EQUIPPED PALADIN - SHARE", output);
    }

    [Fact]
    public void A_level_load_removes_the_portal_reanchors_the_watch_and_announces_again_at_once()
    {
        var (data, _) = Installed($$"""{ "LastEquippedAvatarBarcode": "{{Paladin}}" }""");

        // The portal is placed before the level load so its removal can be seen afterwards.
        var output = ModHost.Play("fusion host Test\n" + Wake + PlaceLocalLink + "wait 1.5\nfind Shared Portal\n" +
                                  "level Mossgrave.QuarryYard.Level.QuarryYard\nstep 10\nfind Shared Portal", data, catalogue: true);

        Assert.Contains("announced the registered avatar", output);
        Assert.Contains("[QuavaDor] Shared Portal Link", output);
        var afterLevel = After(output, "level");
        Assert.DoesNotContain("[QuavaDor] Shared Portal Link", afterLevel);
        Assert.Contains("watch surface anchored", afterLevel);
        // The announcement goes out again right after the load instead of waiting for the growing
        // gaps.
        Assert.Contains("avatar sent to 0 peers: " + Paladin, afterLevel);
    }

    [Fact]
    public void Quitting_removes_everything_the_mod_put_in_the_world()
    {
        var output = ModHost.Play("fusion host Test\n" + Wake + PlaceLocalLink + "find Shared Portal");

        Assert.Contains("[QuavaDor] Shared Portal Link", output);
        var exit = output[output.LastIndexOf("> quit", StringComparison.Ordinal)..];
        // Anything thrown or left in the world during exit shows up after the quit command.
        Assert.DoesNotContain("threw", exit);
        Assert.DoesNotContain("left after exit", exit);
    }

    [Fact]
    public void The_menu_button_opens_the_avatar_browser()
    {
        var output = ModHost.Play("menu\npick 2\npick 1\nstep 72\nshow");

        Assert.Contains("[QuavaDor] Wrist Avatar Browser", After(output, "show"));
        Assert.Contains("Select an avatar", After(output, "show"));
    }

    [Fact]
    public void The_downloads_page_shows_a_transfer_in_progress_and_cancels_it()
    {
        var data = ModHost.NewData();

        var output = ModHost.Play("menu\npick 2\npick 2\n" + Wake +
                                  "touch AVATARS\nwait 1\ntouch SEARCH\nwait 1\ntouch H\ntouch U\ntouch S\ntouch K\ntouch SEARCH\nwait 2\ntouch DOWNLOAD\nwait 0.6\n" +
                                  "menu\npick 4\nwait 0.5\nmenu", data, catalogue: true);

        var progress = After(output, "wait 0.6");
        // The percentage depends on timing, so it is matched by pattern.
        Assert.Matches(@"Hollow Husks\s+Downloading · \d+%", progress);
        Assert.Contains("4. ▹ Cancel transfer", progress);
        // The last menu shown comes after picking 4, which cancelled the transfer.
        var cancelled = After(output, "menu");
        Assert.Matches(@"Hollow Husks\s+Cancelled · \d+%", cancelled);
        Assert.DoesNotContain("Cancel transfer", cancelled);
        // A cancelled download leaves no pack folder behind.
        Assert.False(Directory.Exists(Path.Combine(data, "persistent", "Mods", "Pell.HollowHusks")));
    }

    [Fact]
    public void Settings_are_applied_to_the_wrist_and_saved()
    {
        var data = ModHost.NewData();

        var output = ModHost.Play("step 5\nmenu\npick 2\npick 3\nset 3 false\nstep 5\nfind Circular Watch\n" +
                                  "set 1 false\nset 2 false\nset 4 1.2\nset 5 0.05\nset 6 0.01\nset 7 -0.02\nset 8 true\nset 9 false\nset 10 1.3\n" +
                                  "set 1 true\nstep 5\npick 11\nstep 5\nwait 0.3", data);

        Assert.Contains("[QuavaDor] Right Circular Watch", output);
        Assert.Contains("watch surface anchored", After(output, "pick 11"));
        var saved = State(data)["Preferences"]!;
        // Settings 1 to 10 map in order to these names; WatchEnabled is true because setting 1 was
        // turned back on.
        Assert.Equal("true,false,false,1.2,0.05,0.01,-0.02,true,false,1.3", string.Join(",",
            new[] { "WatchEnabled", "RaiseToOpen", "UseLeftWrist", "WatchScale", "OutwardOffset", "FingerOffset", "WatchForearmOffset",
                    "ReducedMotion", "HapticsEnabled", "EquipZoneScale" }.Select(name => saved[name]!.ToJsonString())));
    }

    [Fact]
    public void The_setup_page_saves_a_personal_key_and_shows_why_another_is_refused()
    {
        var data = ModHost.NewData();
        var key = Path.Combine(data, "UserData", "QuavaDor", "modio-api-key.txt");

        var output = ModHost.Play("menu\npick 2\npick 4\ntype 4 not-a-key\nwait 0.3\nmenu\ntype 4 0123456789abcdef0123456789ABCDEF\nwait 0.4\nmenu", data);

        Assert.Contains("The mod.io API key must contain exactly 32", After(output, "wait 0.3"));
        Assert.Contains("API key saved", After(output, "menu"));
        // Trimmed so a trailing newline in the saved file does not fail the comparison.
        Assert.Equal("0123456789abcdef0123456789ABCDEF", File.ReadAllText(key).Trim());
    }

    [Theory]
    [InlineData(true, true, Paladin, AvatarRestoreDecision.NativeSaveOwnsSelection)]
    [InlineData(false, false, Paladin, AvatarRestoreDecision.WaitForNativeSave)]
    [InlineData(false, true, Paladin, AvatarRestoreDecision.RestorePrivateFallback)]
    [InlineData(false, true, " ", AvatarRestoreDecision.NoRestore)]
    public void The_saved_avatar_is_restored_only_when_the_game_wears_none_of_its_own(bool gameSave, bool waited, string saved, AvatarRestoreDecision expected) =>
        Assert.Equal(expected, AvatarRestorePolicy.Decide(gameSave, waited, saved));

    [Fact]
    public void The_lobby_announcement_repeats_at_growing_gaps_and_then_stops()
    {
        var gaps = new List<double>();
        // Send counts start at 1 and the loop stops once no further delay is given.
        for (var sends = 1; FusionAvatarAnnouncementPlan.TryGetDelayAfterSuccessfulSend(sends, out var gap); sends++) gaps.Add(gap);

        // Gaps after the first, second and third sends; a fourth send schedules none.
        Assert.Equal([8d, 24d, 60d], gaps);
    }
}
