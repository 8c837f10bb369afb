/*
 * Drives the tablet's world apps through ModHost scripts and checks both the printed log and the
 * saved state file. Shared script pieces are concatenated in order: Hub wakes the watch and opens
 * the tablet, LocalLink and Place aim the right hand and fire the trigger to drop portals, and
 * WalkIn moves the head through the yaw-0 portal. Some tests install a level pack into a fresh
 * data folder, point the level service at a silent local socket, or feed networked lobby, peer and
 * message commands. At reads the last reported position of a named object from the output.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TeldeTec.Tests;

/// <summary>The tablet's world jobs played through the host: map, compass, portals and Fusion.</summary>
public class WorldJobTests
{
    /// <summary>
    /// Looking away first and then looking for 80 steps gets past the wake threshold that
    /// WatchJobTests puts between step 60 and step 80, before the glass is touched.
    /// </summary>
    private const string Hub = "lookaway\nstep 2\nlook\nstep 80\ntouch High Contrast Watch Glass\nstep 72\n";

    // Aims the free hand (yaw in degrees) and pulls the trigger: nothing is hit, so the portal
    // floats ahead of the hand. Yaw 0 puts it near (0.22, 1.40, 4.24), yaw 90 near (4.19, 1.40, 0.27).
    private static string Place(int yaw) => $"hand R 0.2 1.4 0.3 {yaw} 0 0\nstep 3\ntrigger R 1\nstep 3\ntrigger R 0\nstep 3\n";

    /// <summary>
    /// Places the entrance at yaw 0 and then the exit at yaw 90, so the pair sits about 4.2 m ahead
    /// and 4.2 m to the right of the hand.
    /// </summary>
    private static readonly string LocalLink = "touch PORTALS\nstep 72\ntouch LOCAL LINK\nstep 20\n" + Place(0) + Place(90);

    // The head walks through the portal placed at yaw 0, from its front.
    private const string WalkIn = "head 0.2 1.4 3.9 0 0\nstep 3\nhead 0.2 1.4 4.5 0 0\nstep 3\n";

    // From the hub to a search for "QUARRY" in the Portals app's map library.
    private static readonly string LevelSearch = Hub + "touch PORTALS\nstep 72\ntouch MAPS\nstep 72\ntouch SEARCH MAPS\nstep 72\n" + TabletScript.Type("QUARRY") + "touch SEARCH\n";

    // A data folder with the Quarry Yard level pack installed.
    private static string WithQuarryYard()
    {
        // Each call gets its own data folder, so the pack and any saved state are not shared
        // between tests.
        var data = ModHost.NewData();
        var pack = Directory.CreateDirectory(Path.Combine(data, "persistent", "Mods", "Mossgrave.QuarryYard")).FullName;
        // Only the pack's pallet.json is copied, into persistent/Mods under the pack's folder
        // name, and that is enough for the host to list the level as installed.
        File.Copy(Path.Combine(ModHost.Root, "stubs", "Catalogue", "packs", "quarry-yard", "Mossgrave.QuarryYard", "pallet.json"), Path.Combine(pack, "pallet.json"));
        return data;
    }

    private static Vector3 At(string output, string name)
    {
        // The last match ([^1]) is used, so a later find overrides earlier ones. Multiline lets ^
        // anchor at each log line, and the name goes into the pattern unescaped.
        var m = Regex.Matches(output, $@"^  {name}  at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)", RegexOptions.Multiline)[^1];
        // Invariant culture keeps the '.' decimal separator working on machines whose locale uses
        // a comma.
        float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        return new Vector3(F(1), F(2), F(3));
    }

    private record struct Vector3(float X, float Y, float Z);

    [Fact]
    public void The_mini_map_shows_peers_by_level_range_orientation_and_portal_markers()
    {
        // One peer is placed at (3, 0, 4) and the other at (0, 3, -5), so both are 5 m away across
        // the ground and only the second is raised by 3 m, which gives the expected "2 SQUAD • 1
        // ABOVE".
        var shows = ModHost.Play($"""
            fusion host
            fusion peer add 1 Alice 3 0 4
            fusion peer add 2 Bob 0 3 -5
            {Hub}{LocalLink}
            touch HOME
            step 72
            touch MINI MAP
            step 72
            show
            touch +
            touch TRACK UP
            step 10
            show
            """).Split("> show");

        Assert.Contains(": 2 SQUAD • 1 ABOVE", shows[1]);
        Assert.Equal(2, Regex.Matches(shows[1], "Text - ◉: ◉").Count);
        Assert.Contains(": 30 M", shows[1]);
        // Touching + takes the range from 30 M to 40 M, and after TRACK UP the button offers the
        // other mode, NORTH UP.
        Assert.Contains(": 40 M", shows[2]);
        Assert.Contains("TRACK UP: NORTH UP", shows[2]);
    }

    [Fact]
    public void The_compass_keeps_a_north_set_for_one_level_only()
    {
        var data = WithQuarryYard();
        // With the head at yaw 90, SET NORTH makes that yaw read as 000°. The new level has no
        // calibration of its own, so the same yaw reads as 090° (E) against world north.
        var shows = ModHost.Play($"""
            {Hub}touch COMPASS
            step 72
            head 0 1.65 0 90 0
            touch SET NORTH
            step 5
            show
            level Mossgrave.QuarryYard.Level.QuarryYard
            step 72
            show
            """, data).Split("> show");

        Assert.Contains(": N  •  000°", shows[1]);
        Assert.Contains(": CALIBRATED FOR THIS LEVEL", shows[1]);
        Assert.Contains(": E  •  090°", shows[2]);
        Assert.Contains("WORLD NORTH: WORLD NORTH", shows[2]);
        using var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "UserData", "QuavaDor", "state.json")));
        // The calibration is stored under the scene it was set in, "Start", with the 90° yaw at
        // which north was set.
        var calibration = state.RootElement.GetProperty("Preferences").GetProperty("CompassCalibrations")[0];
        Assert.Equal("Start", calibration.GetProperty("SceneKey").GetString());
        Assert.Equal(90f, calibration.GetProperty("NorthYawDegrees").GetSingle(), 1f);
    }

    [Fact]
    public void Walking_through_a_local_portal_pair_arrives_standing_at_the_exit()
    {
        // The first find records the exit before the head walks in, and the second records where
        // the head ended up, so the two positions can be compared.
        var output = ModHost.Play($"{Hub}{LocalLink}find Exit\n{WalkIn}find Head\ntouch REMOVE PORTAL\nstep 72\nshow");

        Assert.Contains("QuavaDor two-way Local Link opened.", output);
        var (exit, head) = (At(output, "Exit"), At(output, "Head"));
        // Only X and Z are compared, within 0.6 m. The height is checked on its own next and must
        // stay at 1.4 m, the height the head walked at.
        Assert.True(MathF.Abs(head.X - exit.X) < 0.6f && MathF.Abs(head.Z - exit.Z) < 0.6f, $"head {head}, exit {exit}");
        Assert.Equal(1.4f, head.Y, 0.01f);
        Assert.Contains(": LOCAL LINK: place entrance, then exit", output.Split("> show")[1]);
    }

    [Fact]
    public void A_world_gate_to_a_downloaded_level_loads_it_when_walked_through()
    {
        // catalogue: true serves the stub level catalogue. The waits give the search and then the
        // download time to finish before the gate is opened, placed at yaw 0 and walked through.
        var output = ModHost.Play($"""
            {LevelSearch}wait 2
            touch DOWNLOAD MAP
            wait 3
            touch OPEN PORTAL
            step 20
            {Place(0)}{WalkIn}step 72
            """, catalogue: true);

        Assert.Contains("QuavaDor World Gate opened", output);
        Assert.Contains("[Host] level 'Quarry Yard' loaded", output);
    }

    [Fact]
    public void Clearing_the_level_search_before_its_reply_keeps_the_installed_levels()
    {
        // A catalogue that takes the connection and never answers, until it is stopped.
        var slow = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS choose a free port. The listener accepts connections but never
        // answers, so the search stays pending until Stop is called.
        slow.Start();
        // The first search is still outstanding when the query is cleared and an empty search is
        // started. The listener is stopped when the "> wait 1" echo appears, so the pending
        // request ends during that wait.
        var output = ModHost.Play($"""
            {LevelSearch}step 72
            touch SEARCH MAPS
            step 72
            touch CLEAR
            touch SEARCH
            step 10
            wait 1
            show
            """, WithQuarryYard(), environment: new Dictionary<string, string> { ["QUAVADOR_SERVICE_URL"] = $"https://127.0.0.1:{((IPEndPoint)slow.LocalEndpoint).Port}/v1" },
            onLine: line => { if (line == "> wait 1") slow.Stop(); });

        // Index 1 holds only the output after the show, so a failure message from the dropped
        // connection, or a missing installed level, would show up here.
        var shown = output.Split("> show")[1];
        Assert.DoesNotContain("Level search failed", shown);
        Assert.Contains(": Quarry Yard", shown);
    }

    [Fact]
    public void A_portal_to_another_fusion_server_switches_the_lobby()
    {
        // Walking through the portal made from the browsed lobby has to both join that lobby and
        // confirm the connection, as the three asserts below check.
        var output = ModHost.Play($"""
            fusion lobby ABC123 "Quarry Crew" Mira
            fusion host
            {Hub}touch FUSION
            step 72
            touch BROWSE
            step 72
            touch Quarry Crew
            step 72
            touch PORTAL
            step 20
            {Place(0)}{WalkIn}step 3
            """);

        Assert.Contains("QuavaDor Fusion server join portal opened.", output);
        Assert.Contains("joined 'Quarry Crew' (code ABC123)", output);
        Assert.Contains("portal confirmed the destination Fusion lobby is connected", output);
    }

    [Fact]
    public void The_fusion_app_joins_by_code_first_quick_joins_lists_players_opens_the_full_menu_and_disconnects()
    {
        // The first join uses a typed code. Later, "K 1" is typed, which is not a valid code, and
        // the screen must show the code error on the public lobby search. Quick join and the
        // player list then run against the populated lobby.
        var output = ModHost.Play($"""
            fusion lobby ABC123 "Quarry Crew" Mira "Quarry Yard" Mossgrave.QuarryYard.Level.QuarryYard Ann Ben
            fusion lobby EMPTY1 "Empty Room" Kai
            {Hub}touch FUSION
            step 72
            touch JOIN CODE
            step 72
            {TabletScript.Type("EMPTY1")}touch SEARCH
            step 10
            {Hub}touch FUSION
            step 72
            touch DISCONNECT
            step 72
            touch JOIN CODE
            step 72
            touch CLEAR
            touch K
            touch SPACE
            touch 1
            touch SEARCH
            step 144
            show
            touch BACK
            step 72
            touch QUICK JOIN
            step 10
            {Hub}touch FUSION
            step 72
            touch PLAYERS
            step 72
            show
            touch BACK
            step 72
            touch FULL FUSION
            step 10
            {Hub}touch FUSION
            step 72
            touch DISCONNECT
            step 72
            """, WithQuarryYard());

        Assert.Contains("joined 'Empty Room' (code EMPTY1)", output);
        Assert.Contains("Searching public Fusion lobbies…: Enter a valid Fusion code", output);
        Assert.Contains("joined 'Quarry Crew' (code ABC123)", output);
        // The lobby line gives a host name and two extra player names; the test expects four in
        // total.
        Assert.Contains(": Quarry Crew  •  4 players", output);
        Assert.Contains(": Ann / DEFAULT", output);
        Assert.Contains("opened Fusion's native full menu", output);
        Assert.Contains("left 'Quarry Crew': Disconnected from QuavaDorOS", output);
    }

    [Fact]
    public void The_host_shares_its_portal_with_late_joiners_and_a_client_follows_the_hosts_portal()
    {
        // The host sets up the portal pair first. A peer then joins and sends a portal message, so
        // any later publication reaches that late joiner.
        var host = ModHost.Play($"fusion host\n{Hub}{LocalLink}fusion peer add 1 Ann 1 0 1\nfusion message 1 QuavaDorPortalMessage Aw==\nstep 3");

        var published = Regex.Matches(host, @"QuavaDorPortalMessage Reliable to all clients: \d+ bytes \[1\] (.*)");
        Assert.Equal(2, published.Count);
        // The second publication must carry the entrance at the hand's X of 0.2, which Place(0)
        // set.
        Assert.Contains("\"Entrance\":{\"Position\":{\"X\":0.2", published[1].Groups[1].Value);

        // The host's portal reaches the client: the entrance faces -z at (0, 1.5, 3), the exit +z at (8, 1.5, 0).
        var state = Encoding.UTF8.GetBytes("""
            {"Generation":1,"Kind":0,"SourceScene":"Start","Entrance":{"Position":{"X":0,"Y":1.5,"Z":3},"Rotation":{"X":0,"Y":1,"Z":0,"W":0}},
            "Exit":{"Position":{"X":8,"Y":1.5,"Z":0},"Rotation":{"X":0,"Y":0,"Z":0,"W":1}},"DestinationLevelBarcode":"",
            "DestinationLoadingScreenBarcode":"","DestinationTitle":"Local Link","Diameter":2.5}
            """);
        // The client receives the host's portal as the JSON state with byte 1 in front, then walks
        // from z 2.6 to 3.4 through the entrance at z 3. It must land at (8, 1.6, 0.75), the same
        // result that PortalMath.MapBetween gives in WorldRuleTests.
        var client = ModHost.Play($"""
            fusion lobby ABC123 "Quarry Crew" Mira
            fusion join ABC123
            step 3
            fusion message 0 QuavaDorPortalMessage {Convert.ToBase64String([1, .. state])}
            step 3
            head 0 1.6 2.6 0 0
            step 3
            head 0 1.6 3.4 0 0
            step 3
            find Head
            fusion message 0 QuavaDorPortalMessage AgIAAAA=
            step 72
            find Entrance
            """);

        Assert.Contains("QuavaDorPortalMessage Reliable to the server (player 0): 1 bytes [3]", client);
        Assert.Equal(new Vector3(8f, 1.6f, 0.75f), At(client, "Head"));
        // After the second message from the server, find no longer reports an Entrance.
        Assert.DoesNotContain("  Entrance  at", client.Split("> find Entrance")[1]);
    }
}
