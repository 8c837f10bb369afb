// Part of the multiplayer library stand-in: the places it reaches into the game stand-in (the
// local rig and its avatar, peers' rigs, crates in the warehouse, the current level, the popup
// menu's preferences panel, spawning).
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace LabFusion
{
    internal static class GameAccess
    {
        private const float StandingHeadHeight = 1.65f;

        public static (RigManager Rig, Transform Head) LocalRig() => (RigManager.Local, RigManager.Local?.controllerRig?.m_head);

        public static string LocalAvatarBarcode() => RigManager.Local?.AvatarCrate?.Barcode.ID;

        public static float LocalAvatarHeight() => RigManager.Local?.avatar?.height ?? 0f;

        public static void SwapLocalAvatar(string barcode, Action<bool> done)
        {
            var rig = RigManager.Local ?? throw new InvalidOperationException("There is no local rig.");
            rig.SwapAvatarCrate(new Barcode(barcode), false, done);
        }

        // A peer's rig: a root where the peer stands, a head above it and the avatar it wears.
        public static (GameObject Root, RigManager Rig, Transform Head) CreatePeerRig(string name)
        {
            var root = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(root);
            var rig = root.AddComponent<RigManager>();
            rig.controllerRig = new GameObject("ControllerRig").AddComponent<ControllerRig>();
            rig.controllerRig.transform.SetParent(root.transform, false);
            rig.controllerRig.m_head = new GameObject("Head").transform;
            rig.controllerRig.m_head.SetParent(rig.controllerRig.transform, false);
            rig.physicsRig = new GameObject("PhysicsRig").AddComponent<PhysicsRig>();
            rig.physicsRig.transform.SetParent(root.transform, false);
            return (root, rig, rig.controllerRig.m_head);
        }

        public static void PosePeerRig(RigManager rig, Vector3 feet, float headingDegrees)
        {
            var rotation = Quaternion.Euler(0f, headingDegrees, 0f);
            rig.transform.SetPositionAndRotation(feet, rotation);
            rig.PoseHead(feet + Vector3.up * StandingHeadHeight, rotation);
        }

        public static bool ApplyPeerAvatar(RigManager rig, string barcode)
        {
            if (!HasCrate(barcode))
                return false;
            rig.SwapAvatarCrate(new Barcode(barcode));
            return true;
        }

        public static bool HasCrate(string barcode) => !string.IsNullOrWhiteSpace(barcode) && AssetWarehouse.Instance.GetCrate(new Barcode(barcode)) != null;

        public static string CrateTitle(string barcode) =>
            string.IsNullOrWhiteSpace(barcode) ? null : AssetWarehouse.Instance.GetCrate(new Barcode(barcode))?.Title;

        public static void OnLevelLoaded(Action loaded) => SceneStreamer.LevelLoaded += (_, _) => loaded();

        public static (string Barcode, string Title) CurrentLevel() => (SceneStreamer.CurrentLevel?.Barcode.ID, SceneStreamer.CurrentLevel?.Title);

        public static PanelView PreferencesPanel() => UIRig.Instance?.popUpMenu?.preferencesPanelView;

        public static string SpawnableBarcode(Il2CppSLZ.Marrow.Data.Spawnable spawnable) => spawnable?.crateRef?.Barcode?.ID;

        // The crate's object is placed on a later frame, as a streamed load would.
        public static bool Spawn(Il2CppSLZ.Marrow.Data.Spawnable spawnable, Vector3 position, Quaternion rotation, Action<GameObject> spawned)
        {
            if (spawnable?.IsValid() != true)
                return false;
            AssetSpawner.Spawn(spawnable, position, rotation, Vector3.one, poolee => spawned(poolee.gameObject));
            return true;
        }

        public static void Despawn(GameObject spawned)
        {
            var poolee = spawned.GetComponent<Poolee>();
            if (poolee != null)
                poolee.Despawn();
            else
                UnityEngine.Object.Destroy(spawned);
        }
    }
}
