// Stand-in for the Unity engine: the hook the host program calls to run the engine's frame loop (not a Unity type).
namespace UnityEngine
{
    public static class EngineHost
    {
        public static string PersistentDataPath { set => Application.persistentDataPath = value; }

        // Start of a frame: advance the clocks, run Update on active behaviours, resume coroutines.
        public static void Frame(float deltaTime)
        {
            Object.FlushDestroyed();
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTimeAsDouble += deltaTime;
            Time.frameCount++;
            MonoBehaviour.RunUpdate(MonoBehaviour.Magic.Update);
            Coroutine.Step(false);
        }

        // After the host's update calls: LateUpdate on active behaviours.
        public static void LateFrame() => MonoBehaviour.RunUpdate(MonoBehaviour.Magic.LateUpdate);

        // Right before the (absent) render: objects destroyed this frame go, then the before-render callbacks and end-of-frame waits run.
        public static void RaiseBeforeRender()
        {
            Object.FlushDestroyed();
            Application.RaiseBeforeRender();
            Coroutine.Step(true);
        }

        public static Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Coroutine.Start(routine, null);
        public static void StopCoroutine(Coroutine routine) => Coroutine.Stop(routine);

        public static void LoadScene(string name, int buildIndex)
        {
            Object.FlushDestroyed();
            SceneManagement.SceneManager.Load(name, buildIndex);
        }
    }
}
