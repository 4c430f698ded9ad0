// Stand-in for UnityEngine's Transform and RectTransform: a hierarchy with Find by path and a
// 2-D geometry (anchors, pivot, sizeDelta, anchoredPosition, scale) that computes world points
// and corners the way the engine lays out UI rects. No rotation.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// The stub returns the local rotation even under a rotated parent, while Unity's rotation
        /// is the world rotation combined with every parent's.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public Vector3 localEulerAngles { get; set; }
        public Vector3 eulerAngles { get => localEulerAngles; set => localEulerAngles = value; }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (!(t._parent is null)) t = t._parent; return t; } }
        public int childCount => Children.Count;
        public Transform GetChild(int i) => Children[i];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, _parent)) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 world = position;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) position = world;
            bool now = gameObject.activeInHierarchy;
            if (was != now) ActivationChanged(now);
        }

        internal void MoveTo(Transform other)
        {
            other._parent = _parent;
            if (!(_parent is null)) _parent.Children[_parent.Children.IndexOf(this)] = other;
            other.Children.AddRange(Children);
            foreach (var c in Children) c._parent = other;
            other._localPosition = _localPosition;
            other.localScale = localScale;
        }

        internal void ActivationChanged(bool on)
        {
            foreach (var c in gameObject.Components.OfType<MonoBehaviour>()) c.Activated(on);
            foreach (var child in Children.ToArray()) if (child.gameObject.activeSelf) child.ActivationChanged(on);
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (t is null) return null;
            }
            return t;
        }
        public Transform FindChild(string name) => Find(name);
        public bool IsChildOf(Transform p) { for (var t = this; !(t is null); t = t._parent) if (ReferenceEquals(t, p)) return true; return false; }

        public int GetSiblingIndex() => _parent?.Children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int i)
        {
            if (_parent is null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Mathf.Clamp(i, 0, _parent.Children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        /// <summary>
        /// Only the position and scale of the parent chain map a local point here, while Unity also
        /// applies rotation, so the results match only when no transform in the chain is rotated.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, d = p - position;
            return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }
        /// <summary>
        /// The stub always points along world z, while Unity's forward turns with the transform's
        /// rotation.
        /// </summary>
        public Vector3 forward => Vector3.forward;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        /// <summary>
        /// LookAt and Rotate leave the rotation unchanged in this stub, while Unity turns the
        /// transform.
        /// </summary>
        public void LookAt(Vector3 target) { }
        public void Rotate(float x, float y, float z) { }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition { get; set; }
        private float _z;

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        private Vector2 AnchorRefMin { get { var r = ParentRect; return new Vector2(r.x + r.width * anchorMin.x, r.y + r.height * anchorMin.y); } }
        private Vector2 AnchorRefMax { get { var r = ParentRect; return new Vector2(r.x + r.width * anchorMax.x, r.y + r.height * anchorMax.y); } }

        public Rect rect
        {
            get
            {
                Vector2 size = AnchorRefMax - AnchorRefMin + sizeDelta;
                return new Rect(-size.x * pivot.x, -size.y * pivot.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 a = AnchorRefMin, b = AnchorRefMax;
                return new Vector3(a.x + (b.x - a.x) * pivot.x + anchoredPosition.x, a.y + (b.y - a.y) * pivot.y + anchoredPosition.y, _z);
            }
            set
            {
                Vector2 a = AnchorRefMin, b = AnchorRefMax;
                anchoredPosition = new Vector2(value.x - a.x - (b.x - a.x) * pivot.x, value.y - a.y - (b.y - a.y) * pivot.y);
                _z = value.z;
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }

        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var s = sizeDelta;
            float parentSpan = axis == Axis.Horizontal ? AnchorRefMax.x - AnchorRefMin.x : AnchorRefMax.y - AnchorRefMin.y;
            if (axis == Axis.Horizontal) s.x = size - parentSpan; else s.y = size - parentSpan;
            sizeDelta = s;
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
        }
    }
}
