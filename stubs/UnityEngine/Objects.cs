// Stand-in for the Unity engine: objects, game objects, components and behaviours, with Unity's destroyed-equals-null rule.
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        private static int _nextId;
        internal static readonly HashSet<Object> Live = new();
        internal static readonly List<Object> PendingDestroy = new();
        private int _id = Interlocked.Increment(ref _nextId);
        private string _name = string.Empty;
        internal bool Destroyed;

        public Object() { lock (Live) Live.Add(this); }

        public virtual string name { get => _name; set => _name = value ?? string.Empty; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => $"{name} ({GetType().Name})";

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

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            SceneHandle = SceneManagement.SceneManager.ActiveHandle;
            var t = new Transform();
            t.Attach(this);
            Components.Add(t);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string value) => tag == value;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !Destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            Behaviour.WithActivation(this, () => _activeSelf = value);
        }

        public T AddComponent<T>() where T : Component
        {
            var type = typeof(T);
            if (type == typeof(Transform)) return (T)(Component)transform;
            if (type == typeof(RectTransform) || UI.Graphic.NeedsRect(type)) EnsureRectTransform();
            if (type == typeof(RectTransform)) return (T)(Component)transform;
            var component = (T)Activator.CreateInstance(type, true);
            component.Attach(this);
            Components.Add(component);
            (component as Behaviour)?.OnAdded();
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
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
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

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var path = name.TrimStart('/');
            var first = path.Split('/')[0];
            var rest = path.Length > first.Length ? path[(first.Length + 1)..] : null;
            foreach (var go in LiveOfType<GameObject>())
            {
                if (!go.activeInHierarchy) continue;
                if (rest is null && go.name == name) return go;
                if (rest is not null && go.transform.parent is null && go.name == first)
                {
                    var found = go.transform.Find(rest);
                    if (found is not null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
            }
            return null;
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
            Behaviour.WithActivation(this, () => _activeSelf = false);
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            transform.Detach();
            foreach (var c in Components.ToArray())
            {
                if (c is MonoBehaviour { Awoken: true } b) b.Call(MonoBehaviour.Magic.OnDestroy);
                c.MarkDestroyed();
            }
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        internal virtual void Attach(GameObject owner) => _gameObject = owner;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string value) => _gameObject.CompareTag(value);
        public override string name { get => _gameObject?.name ?? base.name; set { if (_gameObject is null) base.name = value; else _gameObject.name = value; } }
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (this is Transform) return;
            if (this is Behaviour b) b.BeforeRemoved();
            if (this is MonoBehaviour { Awoken: true } m) m.Call(MonoBehaviour.Magic.OnDestroy);
            _gameObject?.Components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool Awoken, Started, Enabled;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Sync();
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;

        internal virtual void OnAdded() => Sync();
        internal void BeforeRemoved() { if (Enabled) { Enabled = false; Notify(MonoBehaviour.Magic.OnDisable); } }

        // Brings Awake/OnEnable/OnDisable in line with the current active state, as Unity does.
        internal void Sync()
        {
            if (Destroyed || gameObject is null) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !Awoken) { Awoken = true; Notify(MonoBehaviour.Magic.Awake); }
            bool now = active && _enabled;
            if (now == Enabled) return;
            Enabled = now;
            Notify(now ? MonoBehaviour.Magic.OnEnable : MonoBehaviour.Magic.OnDisable);
        }

        private void Notify(MonoBehaviour.Magic m) => (this as MonoBehaviour)?.Call(m);

        internal static void WithActivation(GameObject root, Action change)
        {
            change();
            foreach (var b in root.GetComponentsInChildren<Behaviour>(true)) b.Sync();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal enum Magic { Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy }
        private static readonly Dictionary<Type, MethodInfo[]> MagicCache = new();

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Coroutine.Start(routine, this);
        public void StopCoroutine(Coroutine routine) => Coroutine.Stop(routine);

        internal void Call(Magic m)
        {
            var method = MagicMethods(GetType())[(int)m];
            if (method is null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal bool Has(Magic m) => MagicMethods(GetType())[(int)m] is not null;

        private static MethodInfo[] MagicMethods(Type type)
        {
            lock (MagicCache)
            {
                if (MagicCache.TryGetValue(type, out var found)) return found;
                var names = Enum.GetNames<Magic>();
                var methods = new MethodInfo[names.Length];
                for (var t = type; t is not null && t != typeof(MonoBehaviour); t = t.BaseType)
                    for (var i = 0; i < names.Length; i++)
                        methods[i] ??= t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                return MagicCache[type] = methods;
            }
        }

        internal static void RunUpdate(Magic m)
        {
            foreach (var b in LiveOfType<MonoBehaviour>())
            {
                if (!IsAlive(b) || !b.isActiveAndEnabled) continue;
                if (!b.Started) { b.Started = true; b.Call(Magic.Start); }
                if (IsAlive(b) && b.isActiveAndEnabled) b.Call(m);
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOfType<T>().ToArray();
    }
}
