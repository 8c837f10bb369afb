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
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup => (float)unscaledTimeAsDouble;
        public static int frameCount { get; internal set; }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, Android = 11 }

    public static class Application
    {
        // The mod is the standalone headset build; the stand-in always reports that platform.
        public static RuntimePlatform platform => RuntimePlatform.Android;
        public static string persistentDataPath { get; internal set; } = Path.Combine(Path.GetTempPath(), "unity-persistent");
        public static event UnityAction onBeforeRender;
        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Exception] " + exception);
    }

    public static class LayerMask
    {
        private static readonly string[] BuiltIn = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        public static int NameToLayer(string name) => Array.IndexOf(BuiltIn, name);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : System.Collections.IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _seconds;
        private double _until = -1;
        public WaitForSecondsRealtime(float seconds) => _seconds = seconds;
        public override bool keepWaiting
        {
            get
            {
                if (_until < 0) _until = Time.unscaledTimeAsDouble + _seconds;
                return Time.unscaledTimeAsDouble < _until;
            }
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) => _predicate = predicate;
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) => _predicate = predicate;
        public override bool keepWaiting => _predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> Running = new();
        private readonly Stack<System.Collections.IEnumerator> _stack = new();
        private readonly MonoBehaviour _owner;
        private object _wait;
        private float _resumeAt;
        internal bool Done;

        private Coroutine(System.Collections.IEnumerator routine, MonoBehaviour owner)
        {
            _stack.Push(routine);
            _owner = owner;
        }

        // Like Unity, a new coroutine runs at once up to its first yield.
        internal static Coroutine Start(System.Collections.IEnumerator routine, MonoBehaviour owner)
        {
            if (routine is null) throw new ArgumentNullException(nameof(routine));
            var c = new Coroutine(routine, owner);
            lock (Running) Running.Add(c);
            c.Advance();
            return c;
        }

        internal static void Stop(Coroutine c) { if (c is not null) c.Done = true; }

        internal static void Step(bool endOfFrame)
        {
            Coroutine[] snapshot;
            lock (Running) { Running.RemoveAll(c => c.Done); snapshot = Running.ToArray(); }
            foreach (var c in snapshot)
            {
                if (c.Done) continue;
                if (c._owner is not null && !c._owner.isActiveAndEnabled) { c.Done = true; continue; }
                if (c.Ready(endOfFrame)) c.Advance();
            }
        }

        private bool Ready(bool endOfFrame) => _wait switch
        {
            WaitForEndOfFrame => endOfFrame,
            _ when endOfFrame => false,
            WaitForSeconds => Time.time >= _resumeAt,
            Coroutine other => other.Done,
            _ => true
        };

        private void Advance()
        {
            while (!Done)
            {
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Done = true; return; }
                if (!moved)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) Done = true;
                    continue;
                }
                _wait = top.Current;
                if (_wait is System.Collections.IEnumerator nested) { _stack.Push(nested); continue; }
                if (_wait is WaitForSeconds w) _resumeAt = Time.time + w.Seconds;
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
