// Stand-in for the Unity engine: time, application, logging, coroutines, scenes and layers, driven by the host.
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine
{
    public static class Time
    {
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static float unscaledDeltaTime { get; internal set; }
        // The host's clock stands in for the wall clock, so a replayed run sees the same times.
        public static float realtimeSinceStartup => (float)unscaledTimeAsDouble;
        public static int frameCount { get; internal set; }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11 }

    public static class Application
    {
        // The mod is the standalone headset build; the stand-in reports that platform unless the
        // UNITY_PLATFORM variable names another.
        public static RuntimePlatform platform { get; } =
            Enum.TryParse(Environment.GetEnvironmentVariable("UNITY_PLATFORM"), out RuntimePlatform named) ? named : RuntimePlatform.Android;
        public static string persistentDataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "unity-persistent");
        public static event UnityAction onBeforeRender;
        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();
    }

    public static class LayerMask
    {
        private static readonly string[] BuiltIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        public static int NameToLayer(string name) => Array.IndexOf(BuiltIn, name);
    }

    public sealed class Coroutine
    {
        private static readonly List<Coroutine> Running = new();
        private readonly Stack<System.Collections.IEnumerator> _stack = new();
        private object _wait;
        private bool _done;

        // Like Unity, a new coroutine runs at once up to its first yield.
        internal static Coroutine Start(System.Collections.IEnumerator routine)
        {
            ArgumentNullException.ThrowIfNull(routine);
            var c = new Coroutine();
            c._stack.Push(routine);
            lock (Running) Running.Add(c);
            c.Advance();
            return c;
        }

        // Once a frame: every routine resumes unless it waits for another coroutine still running.
        internal static void Step()
        {
            Coroutine[] snapshot;
            lock (Running) { Running.RemoveAll(c => c._done); snapshot = Running.ToArray(); }
            foreach (var c in snapshot)
                if (!c._done && c._wait is not Coroutine { _done: false }) c.Advance();
        }

        private void Advance()
        {
            while (!_done)
            {
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Console.Error.WriteLine("Coroutine failed: " + e); _done = true; return; }
                if (!moved)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) _done = true;
                    continue;
                }
                _wait = top.Current;
                if (_wait is System.Collections.IEnumerator nested) { _stack.Push(nested); continue; }
                return;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int Handle;
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        internal const int DontDestroyScene = -1;
        internal static int ActiveHandle = 1;
        private static readonly Dictionary<int, Scene> Scenes = new()
        {
            [1] = new Scene { Handle = 1, name = string.Empty, buildIndex = 0 },
            [DontDestroyScene] = new Scene { Handle = DontDestroyScene, name = "DontDestroyOnLoad", buildIndex = -1 },
        };

        public static Scene GetActiveScene() => Scenes[ActiveHandle];

        // A single-mode load: the objects of the old scene go, those kept by DontDestroyOnLoad stay.
        internal static void Load(string name, int buildIndex)
        {
            var old = ActiveHandle;
            foreach (var go in Object.LiveOfType<GameObject>())
                if (go.transform.parent is null && go.SceneHandle == old) go.DestroyNow();
            Scenes.Remove(old);
            ActiveHandle = Scenes.Keys.Max() + 1;
            Scenes[ActiveHandle] = new Scene { Handle = ActiveHandle, name = name, buildIndex = buildIndex };
        }
    }
}
