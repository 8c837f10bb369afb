// Example host: does the mod loader's and the game's part. It loads the mods registered with
// MelonInfo from its folder, makes the world and the player rig, runs the mods' lifecycle and
// frames on a main thread that behaves like Unity's, and turns typed commands into what a player
// does (BoneMenu, head and hand poses, touches, grabs, levels, multiplayer).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using LabFusion;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

// Posted continuations run on the main thread during the next frame, as under Unity.
sealed class FrameContext : SynchronizationContext
{
    private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _posted = new();
    private readonly int _thread = Environment.CurrentManagedThreadId;

    public override void Post(SendOrPostCallback d, object state) => _posted.Enqueue((d, state));
    public override SynchronizationContext CreateCopy() => this;

    public override void Send(SendOrPostCallback d, object state)
    {
        if (Environment.CurrentManagedThreadId == _thread) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Post(_ => { try { d(state); } finally { done.Set(); } }, null);
        done.Wait();
    }

    public void RunPending()
    {
        for (int count = _posted.Count; count > 0 && _posted.TryDequeue(out var item); count--)
            Host.Guard("continuation", () => item.Callback(item.State));
    }
}

static class Host
{
    private const float FrameSeconds = 1f / 72f;
    private static readonly FrameContext Context = new();
    private static readonly List<MelonBase> Melons = new();
    private static bool _looking;
    private static Transform _held;

    private static int Main(string[] args)
    {
        string data = Option(args, "--data") ?? Path.Combine(Path.GetTempPath(), "quavador-host");
        string script = Option(args, "--script");
        SynchronizationContext.SetSynchronizationContext(Context);
        EngineHost.PersistentDataPath = Directory.CreateDirectory(Path.Combine(data, "persistent")).FullName;
        // Mod settings go under the folder given by --data, not under the game folder's UserData
        // as with MelonLoader.
        MelonEnvironment.UserDataDirectory = Directory.CreateDirectory(Path.Combine(data, "UserData")).FullName;
        SceneStreamer.LevelLoaded += SceneLoaded;

        // The loader: every assembly in its folder that carries a MelonInfo registration.
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Order(StringComparer.OrdinalIgnoreCase))
        {
            Assembly assembly;
            try { assembly = Assembly.LoadFrom(file); }
            catch (Exception error) when (error is BadImageFormatException or FileNotFoundException or FileLoadException) { continue; }
            // Unlike MelonLoader, which reads the Mods folder under the game, this loads every
            // assembly beside the host in file-name order. It silently passes over any assembly
            // without a MelonInfo registration.
            if (assembly.GetCustomAttribute<MelonInfoAttribute>() == null) continue;
            var melon = MelonBase.Load(assembly);
            Melons.Add(melon);
            Console.WriteLine($"[Host] loaded {melon.Info.Name} {melon.Info.Version} ({melon.GetType().FullName})");
        }

        // The game's boot: the first scene and the player, the mods' start, then the warehouse.
        EngineHost.LoadScene("Start", 0);
        RigManager.Create();
        // Only OnInitializeMelon runs at start, and OnLateInitializeMelon, which MelonLoader calls
        // after it, is never called.
        foreach (var melon in Melons) Guard(melon.Info.Name, melon.OnInitializeMelon);
        AssetWarehouse.Initialize(Path.Combine(Application.persistentDataPath, "Mods"));
        SceneLoaded(0, "Start");

        var sources = new List<TextReader>();
        if (script != null) sources.Add(new StreamReader(script));
        if (script == null || !args.Contains("--exit")) sources.Add(Console.In);
        foreach (var source in sources)
            for (string line; (line = source.ReadLine()) != null;)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                Console.WriteLine("> " + line);
                if (line == "quit") return Quit();
                try { Run(Words(line)); }
                catch (Exception error) { Console.WriteLine("! " + error.Message); }
            }
        return Quit();
    }

    private static int Quit()
    {
        // Teardown calls only OnDeinitializeMelon, so OnApplicationQuit, which MelonLoader raises
        // on quitting, is never called.
        foreach (var melon in Melons) Guard(melon.Info.Name, melon.OnDeinitializeMelon);
        // What the mods' teardown left in the world.
        EngineHost.LateFrame();
        foreach (var root in Resources.FindObjectsOfTypeAll<GameObject>().Where(go => go.transform.parent == null && go.name.StartsWith("[QuavaDor]")))
            Console.WriteLine("[Host] left after exit: " + root.name);
        return 0;
    }

    private static string Option(string[] args, string name) => Array.IndexOf(args, name) is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : null;

    internal static void Guard(string what, Action action)
    {
        try { action(); }
        catch (Exception error) { Console.WriteLine($"[Host] {what} threw: {error}"); }
    }

    private static void SceneLoaded(int buildIndex, string name)
    {
        Console.WriteLine($"[Host] level '{name}' loaded");
        // Only OnSceneWasLoaded is raised, and MelonLoader's OnSceneWasInitialized and
        // OnSceneWasUnloaded never are.
        foreach (var melon in Melons) Guard(melon.Info.Name, () => melon.OnSceneWasLoaded(buildIndex, name));
    }

    // One frame of the player loop: the engine's frame (clocks, coroutines), posted
    // continuations, the mods' updates, the late updates, then the before-render callbacks.
    private static void Frame()
    {
        if (_looking && Watch() is { } watch) Aim(Player.Head, watch.position);
        EngineHost.Frame(FrameSeconds);
        Context.RunPending();
        // The frame has no fixed step and no GUI pass, so the mods' OnFixedUpdate and OnGUI are
        // never called, unlike under MelonLoader and Unity.
        foreach (var melon in Melons) Guard(melon.Info.Name, melon.OnUpdate);
        EngineHost.LateFrame();
        foreach (var melon in Melons) Guard(melon.Info.Name, melon.OnLateUpdate);
        EngineHost.RaiseBeforeRender();
    }

    private static void Frames(int count) { for (int i = 0; i < count; i++) Frame(); }

    private static void Wait(double seconds)
    {
        var clock = Stopwatch.StartNew();
        for (int frame = 1; clock.Elapsed.TotalSeconds < seconds; frame++)
        {
            Frame();
            var ahead = TimeSpan.FromSeconds(frame * FrameSeconds) - clock.Elapsed;
            if (ahead > TimeSpan.Zero) Thread.Sleep(ahead);
        }
    }

    /// <summary>
    /// Player actions come from typed commands that pose the rig directly, where in the game they
    /// come from the headset and controllers.
    /// </summary>
    private static void Run(string[] w)
    {
        string rest = w.Length > 1 ? string.Join(' ', w.Skip(1)) : string.Empty;
        switch (w[0])
        {
            case "menu": ShowMenu(); break;
            case "pick": ElementAt(w[1]).OnElementSelected(); ShowMenu(); break;
            case "back": Menu.OpenPage(Menu.CurrentPage.Parent ?? Page.Root); ShowMenu(); break;
            case "set" or "type": Set(ElementAt(w[1]), string.Join(' ', w.Skip(2))); ShowMenu(); break;
            case "look": _looking = true; break;
            case "lookaway": _looking = false; Aim(Player.Head, Player.Head.position + Flat(Player.Head.forward)); break;
            case "touch": Touch(Find(rest)); break;
            case "pinch": Pinch(w.Length > 1 ? Find(rest) : null); break;
            case "grab": Grab(Find(rest)); break;
            case "release": Release(); break;
            case "chest": ToChest(); break;
            case "point": Aim(FreeHand().transform, Find(rest).position, FreeHand()); break;
            case "trigger": (Left(w[1]) ? Player.LeftController : Player.RightController).Trigger = Math.Clamp(float.Parse(w[2]), 0f, 1f); break;
            case "head": _looking = false; Player.RigManager.PoseHead(Vec(w, 1), Rot(w, 4)); break;
            case "hand": Player.RigManager.PoseHand(Left(w[1]), Vec(w, 2), Rot(w, 5)); break;
            case "level": SceneStreamer.Load(new Barcode(rest)); break;
            case "fusion": Fusion(w); break;
            case "step": Frames(w.Length > 1 ? int.Parse(w[1]) : 1); break;
            case "wait": Wait(double.Parse(w[1])); break;
            case "show": Show(); break;
            case "find": FindAll(rest); break;
            default: Console.WriteLine("? commands: menu pick back set type look lookaway touch pinch grab release chest point trigger head hand level fusion step wait show find quit"); break;
        }
    }

    // Words split at spaces; double quotes keep a phrase together.
    private static string[] Words(string line) =>
        Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();

    private static bool Left(string side) => side.StartsWith("l", StringComparison.OrdinalIgnoreCase);
    private static Vector3 Vec(string[] w, int at) => new(float.Parse(w[at]), float.Parse(w[at + 1]), float.Parse(w[at + 2]));
    private static float Num(string[] w, int at) => w.Length > at ? float.Parse(w[at]) : 0f;
    private static Quaternion Rot(string[] w, int at) => Quaternion.Euler(Num(w, at + 1), Num(w, at), Num(w, at + 2));
    private static Vector3 Flat(Vector3 v) => Vector3.ProjectOnPlane(v, Vector3.up).sqrMagnitude > 1e-6f ? Vector3.ProjectOnPlane(v, Vector3.up).normalized : Vector3.forward;
    private static string Plain(string text) => Regex.Replace(text ?? string.Empty, "<[^>]*>", string.Empty).Replace("\n", " / ").Trim();

    // BoneMenu, as the in-game panel shows and operates it.
    private static void ShowMenu()
    {
        var page = Menu.CurrentPage;
        Console.WriteLine($"  [{Plain(page.Name)}]");
        for (int i = 0; i < page.Elements.Count; i++)
        {
            var e = page.Elements[i];
            string value = e switch
            {
                PageLinkElement => " >",
                BoolElement b => $" = {(b.Value ? "on" : "off")}",
                FloatElement f => $" = {f.Value:0.###}",
                IntElement n => $" = {n.Value}",
                EnumElement en => $" = {en.Value}",
                StringElement s => $" = \"{s.Value}\"",
                _ => string.Empty
            };
            Console.WriteLine($"  {i + 1,2}. {Plain(e.ElementName)}{value}");
        }
    }

    private static Element ElementAt(string number)
    {
        int index = int.Parse(number) - 1;
        var elements = Menu.CurrentPage.Elements;
        return index >= 0 && index < elements.Count ? elements[index] : throw new ArgumentException($"No element {number} on this page.");
    }

    private static void Set(Element element, string value)
    {
        switch (element)
        {
            case BoolElement b: if (bool.Parse(value) != b.Value) b.OnElementSelected(); break;
            case FloatElement f: f.Value = float.Parse(value); break;
            case IntElement n: n.Value = int.Parse(value); break;
            case EnumElement en:
                for (int i = 0; i < 64 && !string.Equals(en.Value.ToString(), value, StringComparison.OrdinalIgnoreCase); i++) en.GetNext();
                break;
            case StringElement s: s.Value = value; s.OnElementSelected(); break;
            default: throw new ArgumentException("That element takes no value; use pick.");
        }
    }

    // The wrist UI: the mod's root objects and what their active texts say.
    private static IEnumerable<GameObject> WristRoots() => Resources.FindObjectsOfTypeAll<GameObject>()
        .Where(go => go.transform.parent == null && go.activeInHierarchy && go.name.StartsWith("[QuavaDor]"))
        .OrderBy(go => go.GetInstanceID());

    private static Transform Watch() => WristRoots().FirstOrDefault(go => go.name.Contains("Watch"))?.transform;

    private static void Show()
    {
        foreach (var root in WristRoots())
        {
            var texts = root.GetComponentsInChildren<TMP_Text>(false).Where(t => t.enabled && Plain(t.text).Length > 0).ToList();
            if (texts.Count == 0) continue;
            Console.WriteLine($"  {root.name}");
            foreach (var text in texts) Console.WriteLine($"    {Plain(text.name)}: {Plain(text.text)}");
        }
    }

    private static IEnumerable<(GameObject Go, string Text)> Active() => Resources.FindObjectsOfTypeAll<GameObject>()
        .Where(go => go.activeInHierarchy).OrderBy(go => go.GetInstanceID())
        .Select(go => (go, Plain(go.GetComponent<TMP_Text>()?.text)));

    private static void FindAll(string needle)
    {
        foreach (var (go, text) in Active().Where(a => a.Go.name.Contains(needle, StringComparison.OrdinalIgnoreCase) || a.Text.Contains(needle, StringComparison.OrdinalIgnoreCase)))
            Console.WriteLine($"  {Plain(go.name)}{(text.Length > 0 ? $": {text}" : string.Empty)}  at ({go.transform.position.x:0.00}, {go.transform.position.y:0.00}, {go.transform.position.z:0.00})");
    }

    // A named active object, preferring the wrist UI: exact name, then a text that reads the name,
    // then the shortest name that contains it, then a text that contains it. "NAME #N" takes the
    // Nth of several such matches.
    private static Transform Find(string name)
    {
        int nth = 0;
        if (Regex.Match(name, @"^(.+) #(\d+)$") is { Success: true } numbered) (name, nth) = (numbered.Groups[1].Value, int.Parse(numbered.Groups[2].Value) - 1);
        var wrist = WristRoots().SelectMany(root => root.GetComponentsInChildren<Transform>(false)).Select(t => (t.gameObject, Plain(t.GetComponent<TMP_Text>()?.text))).ToList();
        foreach (var pool in new[] { wrist, Active().ToList() })
        {
            var found = pool.Where(a => a.Item1.name.Equals(name, StringComparison.OrdinalIgnoreCase)).ElementAtOrDefault(nth).Item1
                ?? pool.Where(a => a.Item2.Equals(name, StringComparison.OrdinalIgnoreCase)).ElementAtOrDefault(nth).Item1
                ?? pool.Where(a => a.Item1.name.Contains(name, StringComparison.OrdinalIgnoreCase)).OrderBy(a => a.Item1.name.Length).ElementAtOrDefault(nth).Item1
                ?? pool.Where(a => a.Item2.Contains(name, StringComparison.OrdinalIgnoreCase)).ElementAtOrDefault(nth).Item1;
            if (found != null) return found.transform;
        }
        throw new ArgumentException($"No active object named '{name}'.");
    }

    // The hand that does the touching: the one not wearing the watch.
    private static Hand FreeHand() => Watch()?.name.Contains("Right") == true ? Player.LeftHand : Player.RightHand;

    private static void Aim(Transform t, Vector3 target, Hand hand = null)
    {
        var direction = target - t.position;
        if (direction.sqrMagnitude < 1e-8f) return;
        var rotation = Quaternion.LookRotation(direction, Mathf.Abs(direction.normalized.y) > 0.99f ? Vector3.forward : Vector3.up);
        if (hand != null) Player.RigManager.PoseHand(hand.handedness == Handedness.LEFT, t.position, rotation);
        else Player.RigManager.PoseHead(t.position, rotation);
    }

    // The index fingertip in the hand's own frame: the end of the finger's last bone, or a short
    // reach ahead of the controller when the avatar has no finger bones.
    private static Vector3 TipOffset(Hand hand)
    {
        bool left = hand.handedness == Handedness.LEFT;
        var animator = Player.Avatar?.GetComponent<Animator>();
        var middle = animator?.GetBoneTransform(left ? HumanBodyBones.LeftIndexIntermediate : HumanBodyBones.RightIndexIntermediate);
        var distal = animator?.GetBoneTransform(left ? HumanBodyBones.LeftIndexDistal : HumanBodyBones.RightIndexDistal);
        if (middle == null || distal == null) return new Vector3(0f, 0f, 0.075f);
        return hand.transform.InverseTransformPoint(distal.position + (distal.position - middle.position) * 0.65f);
    }

    // Poses the hand so its fingertip is at the point, the finger pointing along the direction.
    private static void PlaceTip(Hand hand, Vector3 point, Vector3 direction)
    {
        var rotation = Quaternion.LookRotation(direction, Mathf.Abs(direction.normalized.y) > 0.99f ? Vector3.forward : Vector3.up);
        var offset = TipOffset(hand);
        Player.RigManager.PoseHand(hand.handedness == Handedness.LEFT, point - rotation * offset, rotation);
    }

    // The fingertip comes from the viewer's side: it hovers, moves in through the target in small
    // steps, one frame each, rests on it and draws back.
    private static Hand Reach(Transform target, int rest)
    {
        var hand = FreeHand();
        var point = target.position;
        var outward = (Player.Head.position - point).normalized;
        for (int i = 0; i < 10; i++) { PlaceTip(hand, point + outward * 0.08f, -outward); Frame(); }
        for (float d = 0.08f; d >= -0.004f; d -= 0.005f) { PlaceTip(hand, point + outward * d, -outward); Frame(); }
        PlaceTip(hand, point, -outward);
        Frames(rest);
        return hand;
    }

    private static void Touch(Transform target)
    {
        var hand = FreeHand();
        var (position, rotation) = (hand.transform.position, hand.transform.rotation);
        var outward = (Player.Head.position - target.position).normalized;
        Reach(target, 3);
        PlaceTip(hand, target.position + outward * 0.1f, -outward);
        Frames(3);
        Player.RigManager.PoseHand(hand.handedness == Handedness.LEFT, position, rotation);
        Frame();
    }

    // Pinching closes the thumb onto the index tip; at a named object the tip goes there first.
    private static void Pinch(Transform target)
    {
        var hand = target != null ? Reach(target, 1) : FreeHand();
        Player.RigManager.SetPinch(hand.handedness == Handedness.LEFT, 1f);
        _held = target;
        Frames(2);
    }

    // Gripping closes the hand on the object; an item with a grip is held by the game's hand.
    private static void Grab(Transform target)
    {
        var hand = Reach(target, 1);
        hand.Controller.Grip = 1f;
        if (target.GetComponentInParent<Poolee>(true) != null || target.gameObject.GetComponentInChildren<Grip>(true) != null) hand.AttachObject(target.gameObject);
        _held = target;
        Frames(2);
    }

    private static void Release()
    {
        foreach (var hand in new[] { Player.LeftHand, Player.RightHand })
        {
            hand.Controller.Grip = 0f;
            Player.RigManager.SetPinch(hand.handedness == Handedness.LEFT, 0f);
            hand.DetachObject();
        }
        _held = null;
        Frames(2);
    }

    // Pulls the held object (or the free hand) to the wearer's chest over a third of a second.
    private static void ToChest()
    {
        var hand = FreeHand();
        var chest = Player.Avatar != null ? Player.Avatar.artChest.position + Flat(Player.Head.forward) * 0.12f : Player.Head.position - Vector3.up * 0.35f;
        for (int i = 24; i > 0; i--)
        {
            var from = _held != null ? _held.position : hand.palmPositionTransform.position;
            Player.RigManager.PoseHand(hand.handedness == Handedness.LEFT, hand.transform.position + (chest - from) / i, hand.transform.rotation);
            Frame();
        }
    }

    private static void Fusion(string[] w)
    {
        switch (w[1])
        {
            case "host": Console.WriteLine("  code " + FusionSession.StartHost(w.Length > 2 ? string.Join(' ', w.Skip(2)) : null).LobbyCode); break;
            case "join": Console.WriteLine(FusionSession.Join(w[2]) ? "  joined" : "  not joined"); break;
            case "lobby":
                FusionSession.AddLobby(w[2], w[3], w.ElementAtOrDefault(4) ?? "Host", w.ElementAtOrDefault(5) ?? string.Empty, w.ElementAtOrDefault(6) ?? string.Empty, 8, LabFusion.Network.ServerPrivacy.PUBLIC, w.Skip(7).ToArray());
                break;
            case "peer" when w[2] == "add": FusionSession.AddPeer(byte.Parse(w[3]), w[4], Vec(w, 5), w.ElementAtOrDefault(8)); break;
            case "peer" when w[2] == "remove": FusionSession.RemovePeer(byte.Parse(w[3])); break;
            case "end": FusionSession.End(); break;
            case "message": Console.WriteLine(FusionSession.ReceiveFromPeer(byte.Parse(w[2]), w[3], Convert.FromBase64String(w[4])) ? "  delivered" : "  not delivered"); break;
            default: Console.WriteLine("? fusion host [NAME] | join CODE | lobby CODE NAME [HOST] [LEVEL] [BARCODE] [PLAYERS...] | peer add ID NAME X Y Z [BARCODE] | peer remove ID | message ID HANDLER BASE64 | end"); break;
        }
    }
}
