// Stand-in for the Unity engine: the transform hierarchy with real local/world maths, and rect transforms.
namespace UnityEngine
{
    public class Transform : Component, System.Collections.IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t._parent is not null) t = t._parent; return t; } }
        public int childCount => Children.Count;
        /// <summary>
        /// An out-of-range index throws the list's ArgumentOutOfRangeException, where Unity throws
        /// a UnityException.
        /// </summary>
        public Transform GetChild(int index) => Children[index];

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = (_parent is null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => _parent is null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent is null ? local : _parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent is not null) p = _parent.InverseTransformPoint(p);
            return Divide(Quaternion.Inverse(_localRotation) * (p - _localPosition), _localScale);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformVector(Vector3 v)
        {
            if (_parent is not null) v = _parent.InverseTransformVector(v);
            return Divide(Quaternion.Inverse(_localRotation) * v, _localScale);
        }

        private static Vector3 Divide(Vector3 v, Vector3 s) =>
            new(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, _parent)) return;
            for (var t = newParent; t is not null; t = t._parent)
                if (ReferenceEquals(t, this)) throw new InvalidOperationException("A transform cannot be parented to its own child.");
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            var scene = root.gameObject.SceneHandle;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            if (newParent is null) gameObject.SceneHandle = scene;
            if (!worldPositionStays) return;
            position = p;
            rotation = r;
            var ps = newParent is null ? Vector3.one : newParent.lossyScale;
            _localScale = Divide(s, ps);
        }

        internal void Detach()
        {
            _parent?.Children.Remove(this);
            _parent = null;
        }

        internal void TakeOver(Transform old)
        {
            old.CopyPoseTo(this);
            _parent = old._parent;
            if (_parent is not null) _parent.Children[_parent.Children.IndexOf(old)] = this;
            Children.AddRange(old.Children);
            foreach (var child in Children) child._parent = this;
            old.Children.Clear();
            old._parent = null;
        }

        internal virtual void CopyPoseTo(Transform other)
        {
            other._localPosition = _localPosition;
            other._localRotation = _localRotation;
            other._localScale = _localScale;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t is not null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>
        /// With no parent this returns without change, whereas Unity moves a root transform to the
        /// end of its scene's root order.
        /// </summary>
        public void SetAsLastSibling()
        {
            if (_parent is null) return;
            _parent.Children.Remove(this);
            _parent.Children.Add(this);
        }

        /// <summary>
        /// Iterates a copy of the child list, so changes made during the loop are not seen, whereas
        /// Unity's enumerator reads children live by index.
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        private Vector2 _anchorMin = new(0.5f, 0.5f), _anchorMax = new(0.5f, 0.5f), _pivot = new(0.5f, 0.5f);
        private Vector2 _sizeDelta = new(100, 100);

        public Vector2 sizeDelta { get => _sizeDelta; set => KeepAnchored(() => _sizeDelta = value); }
        public Vector2 anchorMin { get => _anchorMin; set => KeepAnchored(() => _anchorMin = value); }
        public Vector2 anchorMax { get => _anchorMax; set => KeepAnchored(() => _anchorMax = value); }
        public Vector2 pivot { get => _pivot; set => KeepAnchored(() => _pivot = value); }

        // The pivot's offset from the anchor reference point, which sits between the anchors in the parent rect.
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y) - AnchorReference();
            set { var r = AnchorReference(); localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
        }

        public Rect rect
        {
            get
            {
                var size = Size;
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 ParentSize => parent is RectTransform p ? p.Size : Vector2.zero;
        private Vector2 Size
        {
            get
            {
                var ps = ParentSize;
                return new(_sizeDelta.x + (_anchorMax.x - _anchorMin.x) * ps.x, _sizeDelta.y + (_anchorMax.y - _anchorMin.y) * ps.y);
            }
        }

        private Vector2 AnchorReference()
        {
            if (parent is not RectTransform p) return Vector2.zero;
            var pr = p.rect;
            // Unity places the reference at the anchors, shifted by this rect's pivot when anchors are stretched.
            float ax = _anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x, ay = _anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y;
            return new(pr.x + ax * pr.width, pr.y + ay * pr.height);
        }

        private void KeepAnchored(Action change)
        {
            var anchored = anchoredPosition;
            change();
            anchoredPosition = anchored;
        }

        internal override void CopyPoseTo(Transform other)
        {
            base.CopyPoseTo(other);
            if (other is RectTransform r)
            {
                r._anchorMin = _anchorMin; r._anchorMax = _anchorMax; r._pivot = _pivot; r._sizeDelta = _sizeDelta;
            }
        }
    }
}
