// Stands in for the mod-manager mod that lists code mods from a package index and installs them:
// a small index beside it (packages/index.json) lists the sample code mods, each with its package
// file there; installing copies the file into the code-mods folder and records the installed
// version beside it.
using System.Text.Json.Nodes;
using BoneLib.BoneMenu;
using MelonLoader;
using MelonLoader.Utils;

[assembly: MelonInfo(typeof(ThunderstoreModAssistant.AssistantMod), "Thunderstore Mod Assistant", "1.0.0", "stand-in")]

namespace ThunderstoreModAssistant
{
    public sealed class AssistantMod : MelonMod
    {
        public override void OnInitializeMelon()
        {
            Page.Root.CreatePage("Thunderstore Mod Assistant", new UnityEngine.Color(0.3f, 0.8f, 1f));
            var packages = Path.Combine(AppContext.BaseDirectory, "packages");
            foreach (var mod in JsonNode.Parse(File.ReadAllText(Path.Combine(packages, "index.json")))["mods"].AsArray())
                ThunderstoreParser.codeMods[(string)mod["name"]] = new CodeModInfo(
                    (string)mod["name"], (string)mod["author"], (string)mod["version"], Path.Combine(packages, (string)mod["package"]));
        }
    }

    public sealed class CodeModInfo
    {
        public string name;
        public string author;
        public string version;
        public string packageFile;

        public CodeModInfo(string name, string author, string version, string packageFile)
        {
            this.name = name;
            this.author = author;
            this.version = version;
            this.packageFile = packageFile;
        }

        internal string InstalledPath => Path.Combine(ThunderstoreParser.ModsDirectory ?? string.Empty, name + ".dll");

        public bool IsInstalled() => ThunderstoreParser.ModsDirectory != null && File.Exists(InstalledPath);

        public bool HasUpdate() =>
            IsInstalled()
            && Version.TryParse(version, out var listed)
            && (!Version.TryParse(ReadInstalledVersion(), out var installed) || installed < listed);

        internal string ReadInstalledVersion() =>
            File.Exists(InstalledPath + ".version") ? File.ReadAllText(InstalledPath + ".version").Trim() : null;
    }

    public static class ThunderstoreParser
    {
        private static string _modsDirectory;

        // The folder the loader reads code mods from: beside the user-data folder unless the host sets one.
        public static string ModsDirectory
        {
            get => _modsDirectory ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(MelonEnvironment.UserDataDirectory)) ?? string.Empty, "Mods");
            set => _modsDirectory = value;
        }
        // Keyed by name; its entries enumerate as DictionaryEntry, as the caller reads them.
        public static System.Collections.Specialized.OrderedDictionary codeMods = new(StringComparer.OrdinalIgnoreCase);
    }
}

namespace ThunderstoreModAssistant.Install
{
    public static class InstallManager
    {
        public static void InstallMod(CodeModInfo info, bool overwrite)
        {
            ArgumentNullException.ThrowIfNull(info);
            if (ThunderstoreParser.ModsDirectory == null)
                throw new InvalidOperationException("No code-mods folder is set.");
            if (info.IsInstalled() && !overwrite && !info.HasUpdate())
            {
                Console.WriteLine($"[Thunderstore] {info.name} {info.ReadInstalledVersion()} is already installed");
                return;
            }
            if (!File.Exists(info.packageFile))
                throw new FileNotFoundException($"The package for {info.name} is missing.", info.packageFile);
            Directory.CreateDirectory(ThunderstoreParser.ModsDirectory);
            File.Copy(info.packageFile, info.InstalledPath, true);
            File.WriteAllText(info.InstalledPath + ".version", info.version ?? string.Empty);
            Console.WriteLine($"[Thunderstore] installed {info.name} {info.version} by {info.author}; it loads on the next start");
        }
    }
}
