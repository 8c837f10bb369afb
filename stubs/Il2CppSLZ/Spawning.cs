// Stand-in for the game's spawning and level streaming (Il2CppSLZ.Marrow.Data, .Pool,
// .SceneStreaming): spawnables made from a crate at a pose, pooled objects that despawn, and
// level loads that tell the engine host a scene was loaded.
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Data
{
    public class Spawnable
    {
        public SpawnableCrateReference crateRef;
        public bool IsValid() => crateRef?.Crate != null;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        public SpawnableCrate SpawnableCrate { get; internal set; }
        internal Action<Poolee> Despawned;

        public void Despawn()
        {
            Despawned?.Invoke(this);
            Destroy(gameObject);
        }
    }

    public static class AssetSpawner
    {
        // Loads the crate's object and places a new copy at the pose; the callback gets its Poolee.
        public static void Spawn(Data.Spawnable spawnable, Vector3 position, Quaternion rotation, Vector3 scale,
            Action<Poolee> spawned, Action<Poolee> despawned = null)
        {
            var crate = spawnable?.crateRef?.Crate ?? throw new ArgumentException("The spawnable has no crate.");
            crate.LoadAsset((Il2CppSystem.Action<GameObject>)(Action<GameObject>)(_ =>
            {
                var copy = crate.MainAsset.MakeCopy();
                copy.transform.SetPositionAndRotation(position, rotation);
                copy.transform.localScale = scale;
                copy.SetActive(true);
                var poolee = copy.AddComponent<Poolee>();
                poolee.SpawnableCrate = crate;
                poolee.Despawned = despawned;
                spawned?.Invoke(poolee);
            }));
        }
    }
}

namespace Il2CppSLZ.Marrow.SceneStreaming
{
    public static class SceneStreamer
    {
        public static LevelCrate CurrentLevel { get; private set; }

        // Raised after the scene is loaded with its build index and name; the host answers with
        // the mods' scene-loaded call.
        public static event Action<int, string> LevelLoaded;

        public static void Load(Barcode levelBarcode, Barcode loadingBarcode = null)
        {
            var warehouse = AssetWarehouse.Instance;
            if (!warehouse.TryGetCrate(levelBarcode, out LevelCrate level))
                throw new ArgumentException("No level crate has the barcode " + levelBarcode + ".");
            CurrentLevel = level;
            string scene = level.Title.Length > 0 ? level.Title : level.Barcode.ID;
            int buildIndex = warehouse.GetCrates<LevelCrate>().IndexOf(level);
            EngineHost.LoadScene(scene, buildIndex);
            LevelLoaded?.Invoke(buildIndex, scene);
        }
    }
}
