// Stand-in for the MelonLoader mod loader: the mod base class with its lifecycle calls, the
// console logger, the assembly registration attributes, the list of loaded mods, the user-data
// folder and coroutines run by the engine host.
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author; DownloadLink = downloadLink;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonBase
    {
        public static List<MelonBase> RegisteredMelons { get; } = new();
        public MelonInfoAttribute Info { get; private set; }
        private MelonLogger.Instance _logger;
        public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(Info?.Name ?? GetType().Name);

        // Finds the assembly's MelonInfo registration, creates its mod class and adds it to the
        // loaded list, as the loader does at start.
        public static MelonBase Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo registration.");
            var melon = (MelonBase)Activator.CreateInstance(info.SystemType, true);
            melon.Info = info;
            RegisteredMelons.Add(melon);
            return melon;
        }

        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnDeinitializeMelon() { }
    }

    public abstract class MelonMod : MelonBase { }

    public static class MelonLogger
    {
        private static readonly object Gate = new();

        /// <summary>
        /// Writes only to the console, whereas MelonLoader also writes each logged line to its log
        /// file.
        /// </summary>
        private static void Write(string section, string level, string text, ConsoleColor color)
        {
            lock (Gate)
            {
                var previous = Console.ForegroundColor;
                Console.ForegroundColor = color;
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{section}] {level}{text}");
                Console.ForegroundColor = previous;
            }
        }

        public class Instance
        {
            public Instance(string name) { Name = name; }
            public string Name { get; }
            public void Msg(string text) => Write(Name, "", text, ConsoleColor.Gray);
            public void Warning(string text) => Write(Name, "WARNING: ", text, ConsoleColor.Yellow);
            public void Error(string text) => Write(Name, "ERROR: ", text, ConsoleColor.Red);
        }
    }

    public static class MelonCoroutines
    {
        public static object Start(IEnumerator routine) => EngineHost.StartCoroutine(routine);
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // Set by the host before the mod starts.
        public static string UserDataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
