// Stands in for the multiplayer library's world side: its page in the game's menu, the level
// loading flags, networked spawning of crates with its callback, and its reference to a crate.
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Utilities;
using UnityEngine;

namespace LabFusion.Menu
{
    public static class MenuCreator
    {
        // The preferences panel's pages up to 11 are the game's and BoneMenu's; this one follows them.
        private const int PageIndex = 12;
        private static GameObject _menu;

        public static int MenuPageIndex => Ensure() ? PageIndex : -1;

        public static GameObject MenuGameObject => Ensure() ? _menu : null;

        // The page is added to the game's preferences panel once that panel exists.
        private static bool Ensure()
        {
            if (_menu != null)
                return true;
            var panel = GameAccess.PreferencesPanel();
            if (panel == null)
                return false;
            _menu = new GameObject("Fusion Menu");
            _menu.transform.SetParent(panel.transform, false);
            _menu.SetActive(false);
            return true;
        }

        private static void OnMenuButtonClicked()
        {
            if (!Ensure())
                return;
            GameAccess.PreferencesPanel().PAGESELECT(PageIndex);
            _menu.SetActive(true);
            FusionLogger.Log("menu opened");
        }
    }
}

namespace LabFusion.Scene
{
    public static class NetworkSceneManager
    {
        // Set while a client waits outside the host's level.
        public static bool Purgatory { get; set; }
    }
}

namespace LabFusion.Marrow.Patching
{
    public static class SceneStreamerPatches
    {
        // While set, a level load is not routed through the session.
        public static bool IgnorePatches { get; set; }
    }
}

namespace LabFusion.Marrow
{
    public static class FusionSpawnableReferences
    {
        public static Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference LaserCursorReference { get; set; } =
            new("FusionContent.Spawnable.LaserCursor");
    }
}

namespace LabFusion.Entities
{
    public enum EntitySource { Mod }

    public sealed class NetworkEntity
    {
        internal NetworkEntity(ushort id) => ID = id;
        public ushort ID { get; }
    }
}

namespace LabFusion.RPC
{
    public static class NetworkAssetSpawner
    {
        private static readonly Dictionary<ushort, GameObject> Spawned = new();
        private static ushort _nextId = 1;

        public sealed class SpawnRequestInfo
        {
            public Il2CppSLZ.Marrow.Data.Spawnable Spawnable { get; set; }
            public Vector3 Position { get; set; }
            public Quaternion Rotation { get; set; }
            public bool SpawnEffect { get; set; }
            public EntitySource SpawnSource { get; set; }
            public Action<SpawnCallbackInfo> SpawnCallback { get; set; }
        }

        public sealed class DespawnRequestInfo
        {
            public ushort EntityID { get; set; }
            public bool DespawnEffect { get; set; }
        }

        public readonly record struct SpawnCallbackInfo(NetworkEntity Entity, GameObject Spawned);

        /// <summary>
        /// Throws on clients in this stub, whereas LabFusion lets a client call Spawn and sends it
        /// to the server as a spawn request.
        /// </summary>
        public static void Spawn(SpawnRequestInfo info)
        {
            if (!NetworkInfo.IsHost)
                throw new InvalidOperationException("Only the host spawns networked crates.");
            var barcode = GameAccess.SpawnableBarcode(info.Spawnable);
            bool started = GameAccess.Spawn(info.Spawnable, info.Position, info.Rotation, spawned =>
            {
                var entity = new NetworkEntity(_nextId++);
                Spawned[entity.ID] = spawned;
                FusionLogger.Log($"spawned {barcode} as entity {entity.ID} at {info.Position}{(info.SpawnEffect ? " with effect" : string.Empty)} ({info.SpawnSource})");
                info.SpawnCallback?.Invoke(new SpawnCallbackInfo(entity, spawned));
            });
            if (!started)
                FusionLogger.Log($"spawn of {barcode} failed: crate not installed");
        }

        public static void Despawn(DespawnRequestInfo info)
        {
            if (!Spawned.Remove(info.EntityID, out var spawned))
                throw new KeyNotFoundException($"No entity {info.EntityID} is spawned.");
            if (spawned != null)
                GameAccess.Despawn(spawned);
            FusionLogger.Log($"despawned entity {info.EntityID}{(info.DespawnEffect ? " with effect" : string.Empty)}");
        }
    }
}
