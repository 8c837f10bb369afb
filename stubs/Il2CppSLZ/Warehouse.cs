// Stand-in for the game's asset warehouse (Il2CppSLZ.Marrow.Warehouse): reads the pallet
// manifests installed under the mods folder and lists their avatar, level and spawnable crates by
// barcode. A manifest is "pallet.json" or "*.pallet.json" at the top of a pack folder:
//   { "root": { "ref": "1" }, "objects": {
//       "1": { "barcode": "...", "title": "...", "author": "...", "version": "...", "description": "...",
//              "crates": [ { "ref": "2" } ] },
//       "2": { "barcode": "...", "title": "...", "description": "...", "isa": { "type": "crate-avatar#0" },
//              "height": 1.8 } } }
// A crate's kind is read from its "isa" type (or its reference's "type"): one naming "avatar",
// "level" or "spawnable". Loading a crate's asset builds its object from these data. The game's
// own content is a built-in pallet with no manifest file, holding its blank avatar.
using System.Text.Json.Nodes;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public sealed class Barcode : IEquatable<Barcode>
    {
        public Barcode(string id) { ID = id?.Trim() ?? string.Empty; }
        public string ID { get; }
        public bool Equals(Barcode other) => other is not null && string.Equals(ID, other.ID, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => Equals(obj as Barcode);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(ID);
        public override string ToString() => ID;
        public static bool IsValid(Barcode barcode) => barcode != null && barcode.ID.Length > 0;
    }

    public abstract class Scannable
    {
        public Barcode Barcode { get; internal set; }
        public string Title { get; internal set; }
        public string Description { get; internal set; }
        public T TryCast<T>() where T : class => this as T;
    }

    public sealed class Pallet : Scannable
    {
        public string Author { get; internal set; }
        public string Version { get; internal set; }
        public List<Crate> Crates { get; } = new();
    }

    public sealed class PalletManifest
    {
        public Pallet Pallet { get; internal set; }
        public string PalletPath { get; internal set; }
    }

    public abstract class Crate : Scannable
    {
        internal JsonObject Data { get; set; }
        public Pallet Pallet { get; internal set; }
        public List<string> Tags { get; } = new();
        public MarrowAssetT<Mesh> PreviewMesh { get; internal set; }
    }

    public abstract class GameObjectCrate : Crate
    {
        public MarrowAssetT<GameObject> MainAsset { get; internal set; }
        public void LoadAsset(Il2CppSystem.Action<GameObject> loaded) => MainAsset.LoadAsset(loaded);
    }

    public sealed class AvatarCrate : GameObjectCrate { }
    public sealed class SpawnableCrate : GameObjectCrate { }
    public sealed class LevelCrate : Crate { }

    // An asset made on first load and kept; the callback runs on a later frame, as a streamed
    // load would.
    public class MarrowAssetT<T> where T : UnityEngine.Object
    {
        private readonly Func<T> _build;
        private T _asset;

        internal MarrowAssetT(Func<T> build) => _build = build;
        public T Asset => _asset;
        internal T MakeCopy() => _build();

        public void LoadAsset(Il2CppSystem.Action<T> loaded)
        {
            EngineHost.StartCoroutine(Deliver(loaded));
        }

        private System.Collections.IEnumerator Deliver(Il2CppSystem.Action<T> loaded)
        {
            yield return null;
            if (_asset == null) _asset = _build();
            loaded?.Invoke(_asset);
        }
    }

    public class CrateReference
    {
        public CrateReference(string barcode) : this(new Barcode(barcode)) { }
        public CrateReference(Barcode barcode) => Barcode = barcode;
        public Barcode Barcode { get; }
        public Crate Crate => AssetWarehouse.Instance.GetCrate(Barcode);
    }

    public class CrateReferenceT<T> : CrateReference where T : Crate
    {
        public CrateReferenceT(string barcode) : base(barcode) { }
        public CrateReferenceT(Barcode barcode) : base(barcode) { }
        public new T Crate => base.Crate as T;
    }

    public sealed class AvatarCrateReference : CrateReferenceT<AvatarCrate>
    {
        public AvatarCrateReference(string barcode) : base(barcode) { }
        public AvatarCrateReference(Barcode barcode) : base(barcode) { }
    }

    public sealed class SpawnableCrateReference : CrateReferenceT<SpawnableCrate>
    {
        public SpawnableCrateReference(string barcode) : base(barcode) { }
        public SpawnableCrateReference(Barcode barcode) : base(barcode) { }
    }

    public sealed class LevelCrateReference : CrateReferenceT<LevelCrate>
    {
        public LevelCrateReference(string barcode) : base(barcode) { }
        public LevelCrateReference(Barcode barcode) : base(barcode) { }
    }

    public sealed class AssetWarehouse
    {
        private readonly List<PalletManifest> _manifests = new();
        private readonly Dictionary<Barcode, Crate> _crates = new();

        private AssetWarehouse() { }

        public static AssetWarehouse Instance { get; } = new();
        public static bool ready { get; private set; }
        public string ModsDirectory { get; private set; }

        // The host starts the warehouse once the mods are initialized: every pack folder under
        // the mods folder is read.
        public static AssetWarehouse Initialize(string modsDirectory = null)
        {
            Instance.ModsDirectory = modsDirectory ?? Path.Combine(Application.persistentDataPath, "Mods");
            if (!Instance.TryGetPallet(new Barcode(BuiltInPallet), out _)) Instance.AddBuiltIn();
            Instance.ReloadPallets();
            ready = true;
            return Instance;
        }

        private const string BuiltInPallet = "Game.Content";

        private void AddBuiltIn()
        {
            var pallet = new Pallet { Barcode = new Barcode(BuiltInPallet), Title = "Game Content", Author = "Game", Version = "1.0.0", Description = string.Empty };
            var blank = new AvatarCrate
            {
                Barcode = new Barcode("c3534c5a-94b2-40a4-912a-24a8506f6c79"), Title = "PolyBlank", Description = "The game's blank avatar.",
                Pallet = pallet, Data = new JsonObject { ["height"] = 1.75 }
            };
            CrateAssets.Attach(blank);
            pallet.Crates.Add(blank);
            _manifests.Add(new PalletManifest { Pallet = pallet });
            _crates[blank.Barcode] = blank;
        }

        public List<PalletManifest> GetPalletManifests() => new(_manifests);
        public List<T> GetCrates<T>() where T : Crate => _crates.Values.OfType<T>().ToList();
        public Crate GetCrate(Barcode barcode) => barcode != null && _crates.TryGetValue(barcode, out var crate) ? crate : null;

        public bool TryGetCrate<T>(Barcode barcode, out T crate) where T : Crate
        {
            crate = GetCrate(barcode) as T;
            return crate != null;
        }

        public bool TryGetPallet(Barcode barcode, out Pallet pallet)
        {
            pallet = _manifests.FirstOrDefault(manifest => manifest.Pallet.Barcode.Equals(barcode))?.Pallet;
            return pallet != null;
        }

        // Drops pallets whose manifest file is gone and (re)reads every pack folder's manifests.
        public void ReloadPallets()
        {
            foreach (var gone in _manifests.Where(manifest => manifest.PalletPath != null && !File.Exists(manifest.PalletPath)).ToArray())
                UnloadPallet(gone.Pallet.Barcode);
            if (ModsDirectory == null || !Directory.Exists(ModsDirectory)) return;
            foreach (string folder in Directory.EnumerateDirectories(ModsDirectory).Where(folder => !Path.GetFileName(folder).StartsWith('.')))
                LoadPalletsFromFolder(folder);
        }

        // Reads the manifests at the top of one pack folder; a pallet read again replaces its
        // older copy. Returns the pallets read.
        public List<Pallet> LoadPalletsFromFolder(string folder)
        {
            var loaded = new List<Pallet>();
            if (!Directory.Exists(folder)) return loaded;
            foreach (string path in Directory.EnumerateFiles(folder, "*.json", SearchOption.TopDirectoryOnly))
            {
                string name = Path.GetFileName(path);
                if (!name.Equals("pallet.json", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".pallet.json", StringComparison.OrdinalIgnoreCase)) continue;
                Pallet pallet;
                try { pallet = ReadPallet(path); }
                catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or InvalidDataException or InvalidOperationException)
                {
                    Console.WriteLine($"[AssetWarehouse] Skipped {path}: {exception.Message}");
                    continue;
                }
                UnloadPallet(pallet.Barcode);
                _manifests.Add(new PalletManifest { Pallet = pallet, PalletPath = Path.GetFullPath(path) });
                foreach (var crate in pallet.Crates) _crates[crate.Barcode] = crate;
                loaded.Add(pallet);
            }
            return loaded;
        }

        public bool UnloadPallet(Barcode barcode)
        {
            var manifest = _manifests.FirstOrDefault(candidate => candidate.Pallet.Barcode.Equals(barcode));
            if (manifest == null) return false;
            _manifests.Remove(manifest);
            foreach (var crate in manifest.Pallet.Crates)
                if (_crates.TryGetValue(crate.Barcode, out var current) && ReferenceEquals(current, crate)) _crates.Remove(crate.Barcode);
            return true;
        }

        private static Pallet ReadPallet(string path)
        {
            var root = JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? throw new InvalidDataException("The manifest is empty.");
            var objects = root["objects"]?.AsObject() ?? throw new InvalidDataException("The manifest has no objects.");
            var palletData = objects[root["root"]?["ref"]?.GetValue<string>() ?? "1"]?.AsObject() ?? throw new InvalidDataException("The pallet root is missing.");
            var pallet = new Pallet
            {
                Barcode = new Barcode(Text(palletData, "barcode")),
                Title = Text(palletData, "title"),
                Author = Text(palletData, "author"),
                Version = Text(palletData, "version"),
                Description = Text(palletData, "description")
            };
            if (!Barcode.IsValid(pallet.Barcode)) throw new InvalidDataException("The pallet barcode is missing.");
            foreach (var reference in palletData["crates"]?.AsArray() ?? new JsonArray())
            {
                var data = objects[reference?["ref"]?.GetValue<string>() ?? string.Empty]?.AsObject();
                if (data == null) continue;
                string kind = (data["isa"]?["type"]?.GetValue<string>() ?? reference["type"]?.GetValue<string>() ?? string.Empty).ToLowerInvariant();
                Crate crate = kind.Contains("avatar") ? new AvatarCrate() : kind.Contains("level") ? new LevelCrate() : kind.Contains("spawnable") ? new SpawnableCrate() : null;
                if (crate == null) continue;
                crate.Barcode = new Barcode(Text(data, "barcode"));
                if (!Barcode.IsValid(crate.Barcode)) continue;
                crate.Title = Text(data, "title");
                crate.Description = Text(data, "description");
                crate.Pallet = pallet;
                crate.Data = data;
                foreach (var tag in data["tags"]?.AsArray() ?? new JsonArray()) crate.Tags.Add(tag?.GetValue<string>() ?? string.Empty);
                CrateAssets.Attach(crate);
                pallet.Crates.Add(crate);
            }
            return pallet;
        }

        private static string Text(JsonObject data, string name) => data[name] is JsonValue value && value.TryGetValue(out string text) ? text : string.Empty;
    }
}
