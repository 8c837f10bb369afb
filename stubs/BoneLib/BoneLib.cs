// Stand-in for BoneLib's helpers: the local player's rig parts read from the game stand-in and
// spawning a crate by barcode.
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager => RigManager.Local;
        public static ControllerRig ControllerRig => RigManager?.controllerRig;
        public static Transform Head => ControllerRig?.m_head;
        public static BaseController LeftController => ControllerRig?.leftController;
        public static BaseController RightController => ControllerRig?.rightController;
        public static Hand LeftHand => RigManager?.physicsRig?.leftHand;
        public static Hand RightHand => RigManager?.physicsRig?.rightHand;
        public static Il2CppSLZ.VRMK.Avatar Avatar => RigManager?.avatar;
        public static UIRig UIRig => RigManager?.uiRig;
    }

    public static class HelperMethods
    {
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy,
            Action<GameObject> spawnAction, Action<GameObject> despawnAction)
        {
            var spawnable = new Spawnable { crateRef = new SpawnableCrateReference(barcode) };
            if (!spawnable.IsValid()) throw new ArgumentException("No spawnable crate has the barcode " + barcode + ".");
            AssetSpawner.Spawn(spawnable, position, rotation, scale,
                poolee => spawnAction?.Invoke(poolee?.gameObject),
                poolee => despawnAction?.Invoke(poolee?.gameObject));
        }
    }
}

// Namespaces the mod names in usings without taking a type from them.
namespace BoneLib.Notifications { internal static class Namespace { } }
namespace BoneLib.BoneMenu.UI { internal static class Namespace { } }
namespace BoneLib.Marrow { internal static class Namespace { } }
