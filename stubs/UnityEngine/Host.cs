// Stand-in for the Unity engine: the hook the host program calls to run the engine's frame loop (not a Unity type).
namespace UnityEngine
{
    public static class EngineHost
    {
        public static string PersistentDataPath { set => Application.persistentDataPath = value; }

        // Start of a frame: objects destroyed last frame go, the clocks advance, coroutines resume.
        public static void Frame(float deltaTime)
        {
            Object.FlushDestroyed();
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTimeAsDouble += deltaTime;
            Time.frameCount++;
            Coroutine.Step();
        }

        // End of the update loop: objects destroyed during it go.
        public static void LateFrame() => Object.FlushDestroyed();

        // Right before the (absent) render: objects destroyed so far go, then the before-render callbacks run.
        public static void RaiseBeforeRender()
        {
            Object.FlushDestroyed();
            Application.RaiseBeforeRender();
        }

        public static Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Coroutine.Start(routine);

        public static void LoadScene(string name, int buildIndex)
        {
            Object.FlushDestroyed();
            SceneManagement.SceneManager.Load(name, buildIndex);
        }
    }
}
