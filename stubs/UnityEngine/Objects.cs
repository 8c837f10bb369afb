// Stand-in for the Unity engine: objects, game objects, components and behaviours, with Unity's destroyed-equals-null rule.
namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        private static int _nextId;
        internal static readonly HashSet<Object> Live = new();
        internal static readonly List<Object> PendingDestroy = new();
        /// <summary>
        /// Ids here count up from 1 for every object created; Unity gives objects created at
        /// runtime negative instance ids.
        /// </summary>
        private int _id = Interlocked.Increment(ref _nextId);
        private string _name = string.Empty;
        internal bool Destroyed;

        public Object() { lock (Live) Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? string.Empty; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        internal static bool IsAlive(Object o) => o is not null && !o.Destroyed;
        public static implicit operator bool(Object o) => IsAlive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = IsAlive(a), aliveB = IsAlive(b);
            if (!aliveA || !aliveB) return aliveA == aliveB;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !IsAlive(this);
        public override int GetHashCode() => _id;

        // Like Unity, destruction happens at the end of the frame.
        public static void Destroy(Object o)
        {
            if (IsAlive(o) && !PendingDestroy.Contains(o)) PendingDestroy.Add(o);
        }

        internal static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var o in batch) if (IsAlive(o)) o.DestroyNow();
            }
        }

        internal virtual void DestroyNow() => MarkDestroyed();
        internal void MarkDestroyed()
        {
            Destroyed = true;
            lock (Live) Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // As in Unity, only root objects are kept.
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A non-root object is left in its scene without any message here; Unity also leaves
            // it, but logs a warning that DontDestroyOnLoad only works for root objects.
            if (IsAlive(go) && go.transform.parent is null) go.SceneHandle = SceneManagement.SceneManager.DontDestroyScene;
        }

        internal static IEnumerable<T> LiveOfType<T>()
        {
            lock (Live) return Live.OfType<T>().Where(o => IsAlive(o as Object)).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal int SceneHandle;
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            SceneHandle = SceneManagement.SceneManager.ActiveHandle;
            var t = new Transform();
            t.Attach(this);
            Components.Add(t);
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag and compared as plain text; Unity throws when a tag that
        /// is not defined in the project's tag list is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string value) => tag == value;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !Destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            var type = typeof(T);
            if (type == typeof(Transform)) return (T)(Component)transform;
            if (type == typeof(RectTransform) || UI.Graphic.NeedsRect(type)) EnsureRectTransform();
            if (type == typeof(RectTransform)) return (T)(Component)transform;
            var component = (T)Activator.CreateInstance(type, true);
            component.Attach(this);
            Components.Add(component);
            return component;
        }

        private void EnsureRectTransform()
        {
            if (transform is RectTransform) return;
            var old = transform;
            var rect = new RectTransform();
            rect.Attach(this);
            rect.TakeOver(old);
            Components[0] = rect;
            old.MarkDestroyed();
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault(c => IsAlive(c as Object));
        public T[] GetComponents<T>() => Components.OfType<T>().Where(c => IsAlive(c as Object)).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.GetComponents<T>());
            foreach (var child in go.transform.Children.ToArray()) Collect(child.gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found is not null) return found;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                // Unity gives planes and quads a mesh collider; a flat box is the same surface.
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0); break;
                case PrimitiveType.Plane: go.AddComponent<BoxCollider>().size = new Vector3(10, 0, 10); break;
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            transform.Detach();
            foreach (var c in Components) c.MarkDestroyed();
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        internal void Attach(GameObject owner) => _gameObject = owner;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name ?? base.name; set { if (_gameObject is null) base.name = value; else _gameObject.name = value; } }
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            // Destroying a Transform is ignored silently here; Unity refuses it as well but logs
            // an error, since a transform only goes away with its game object.
            if (Destroyed || this is Transform) return;
            _gameObject?.Components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    // No behaviour in the code defines Unity's message methods, so none are called.
    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOfType<T>().ToArray();
    }
}
