// Stand-in for Unity's object model: Object (with Unity's "destroyed equals null"), GameObject with
// its components, Component, Behaviour, MonoBehaviour, Transform and RectTransform (anchors, pivot,
// sizeDelta, offsets, rect and world corners computed as the engine does for UI).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string ownName;

        public virtual string name { get => ownName; set => ownName = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.keepOnLoad = true;
        }

        // As in Unity, the object goes after the current frame's update, not during the call.
        private static readonly List<Object> pendingDestroy = new List<Object>();

        public static void Destroy(Object o)
        {
            if (!ReferenceEquals(o, null)) pendingDestroy.Add(o);
        }

        // The host calls this at the end of each frame.
        public static void DestroyPending()
        {
            Object[] due = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (Object o in due)
            {
                // A Transform given to Destroy takes down its whole object and children here,
                // while Unity refuses to destroy a Transform and logs an error instead.
                if (o is Component c && !(o is Transform)) { c.gameObject.RemoveComponent(c); c.destroyed = true; continue; }
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                go?.DestroyTree();
            }
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = original.CloneTree();
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            return copy;
        }

        /// <summary>
        /// This makes only a shallow copy of the object itself. A copied component still points at
        /// the original's GameObject and is not in its component list, whereas Unity's Instantiate
        /// of a component clones its whole GameObject.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.MemberwiseClone();

        /// <summary>
        /// Only components are searched, so asking for GameObject returns nothing, unlike Unity,
        /// which returns the active GameObjects too.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (GameObject go in GameObject.All.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.Components) if (c is T t && !c.destroyed) list.Add(t);
            return list.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        // Every live object, for the host.
        public static GameObject[] AllObjects => All.ToArray();
        private readonly List<Component> components = new List<Component>();
        private bool active = true;
        internal bool keepOnLoad;

        // Leaving a scene: every root object not kept with DontDestroyOnLoad goes.
        public static void UnloadScene()
        {
            foreach (GameObject go in All.ToArray())
                if (go.transform.parent == null && !go.keepOnLoad) go.DestroyTree();
        }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            bool rect = Array.IndexOf(types, typeof(RectTransform)) >= 0;
            components.Add(rect ? new RectTransform() : new Transform());
            components[0].go = this;
            foreach (Type t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            All.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public void SetActive(bool value) => active = value;

        public Component AddComponent(Type t)
        {
            // A UI component turns the plain Transform into a RectTransform, as Unity does.
            if (typeof(INeedsRect).IsAssignableFrom(t) && !(components[0] is RectTransform)) SwapToRect();
            Component c = (Component)Activator.CreateInstance(t, true);
            c.go = this;
            components.Add(c);
            c.OnAdded();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        private void SwapToRect()
        {
            Transform old = (Transform)components[0];
            RectTransform rt = new RectTransform { go = this };
            components[0] = rt;
            old.MoveTo(rt);
        }

        internal void RemoveComponent(Component c) => components.Remove(c);

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components) if (c is T t && !c.destroyed) return t;
            return null;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() where T : class
        {
            var list = new List<T>();
            foreach (Component c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list) where T : class
        {
            if (!includeInactive && !go.activeSelf) return;
            foreach (Component c in go.components) if (c is T t && !c.destroyed) list.Add(t);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, list);
        }

        /// <summary>
        /// Inactive objects on the way up are searched too, while Unity's GetComponentInParent
        /// skips them unless told to include inactive ones.
        /// </summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        internal IEnumerable<Component> Components => components;

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null, false);
            destroyed = true;
            foreach (Component c in components) { c.destroyed = true; c.OnDestroyed(); }
            All.Remove(this);
        }

        internal GameObject CloneTree()
        {
            var copy = new GameObject(name);
            copy.active = active;
            copy.layer = layer;
            if (transform is RectTransform) copy.SwapToRect();
            transform.CopyLayoutTo(copy.transform);
            foreach (Component c in components)
            {
                if (c is Transform) continue;
                // Each component is copied field by field, so references it holds to objects
                // inside the cloned tree still point at the originals. Unity remaps such
                // references to the new copies.
                Component k = c.CloneFor(copy);
                copy.components.Add(k);
            }
            foreach (Transform child in transform.children)
                child.gameObject.CloneTree().transform.SetParent(copy.transform, false);
            return copy;
        }
    }

    // Components that live on a RectTransform (canvas, UI graphics and controls).
    internal interface INeedsRect { }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public string tag => go.tag;
        public T GetComponent<T>() where T : class => go.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() where T : class => go.GetComponentInParent<T>();

        internal virtual void OnAdded() { }
        internal virtual void OnDestroyed() { }

        internal virtual Component CloneFor(GameObject owner)
        {
            Component c = (Component)MemberwiseClone();
            c.go = owner;
            return c;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentT;
        private Vector3 localPos;

        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform GetChild(int i) => children[i];
        public System.Collections.IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            // Only the world position is kept, and never for a RectTransform. Unity's
            // worldPositionStays keeps world rotation and scale as well, and applies to
            // RectTransforms too.
            if (worldPositionStays && !(this is RectTransform)) position = world;
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        public bool IsChildOf(Transform t)
        {
            for (Transform x = this; x != null; x = x.parentT) if (x == t) return true;
            return false;
        }

        public void SetSiblingIndex(int i)
        {
            // A root object is never moved, and GetSiblingIndex gives 0 for any root. In Unity
            // both work on the order of the scene's root objects.
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(Math.Min(i, parentT.children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);

        /// <summary>
        /// Only direct children whose name matches in full are found, while Unity's Find also
        /// follows a path such as a/b down through descendants.
        /// </summary>
        public Transform Find(string n)
        {
            foreach (Transform c in children) if (c.name == n) return c;
            return null;
        }

        internal void MoveTo(Transform other)
        {
            other.localPos = localPos;
            other.localRotation = localRotation;
            other.localScale = localScale;
            Transform p = parentT;
            int index = GetSiblingIndex();
            foreach (Transform c in children) { c.parentT = other; other.children.Add(c); }
            children.Clear();
            if (p != null) { p.children[index] = other; other.parentT = p; }
        }

        internal virtual void CopyLayoutTo(Transform t)
        {
            t.localPos = localPos;
            t.localRotation = localRotation;
            t.localScale = localScale;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        private RectTransform ParentRect => parent as RectTransform;

        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                RectTransform p = ParentRect;
                if (p != null)
                {
                    Vector2 ps = p.rect.size;
                    size = new Vector2(ps.x * (anchorMax.x - anchorMin.x), ps.y * (anchorMax.y - anchorMin.y)) + sizeDelta;
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Under a RectTransform the local position follows from the anchors, as Unity lays it out.
        public override Vector3 localPosition
        {
            get
            {
                RectTransform p = ParentRect;
                if (p == null) return base.localPosition;
                Rect pr = p.rect;
                UI.VerticalLayoutGroup group = p.gameObject.GetComponent<UI.VerticalLayoutGroup>();
                // Unity's layout groups write child positions when layout is rebuilt, while here
                // the group's Place is asked again on every read.
                if (group != null && group.enabled) return group.Place(this, pr);
                Vector2 anchorRef = new Vector2(
                    pr.xMin + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    pr.yMin + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
                Vector2 lp = anchorRef + anchoredPosition;
                return new Vector3(lp.x, lp.y, base.localPosition.z);
            }
            set
            {
                RectTransform p = ParentRect;
                if (p == null) { base.localPosition = value; return; }
                anchoredPosition = anchoredPosition + ((Vector2)value - (Vector2)localPosition);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal override void CopyLayoutTo(Transform t)
        {
            base.CopyLayoutTo(t);
            if (!(t is RectTransform r)) return;
            r.anchorMin = anchorMin;
            r.anchorMax = anchorMax;
            r.pivot = pivot;
            r.sizeDelta = sizeDelta;
            r.anchoredPosition = anchoredPosition;
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        /// <summary>
        /// The camera is ignored and the screen point is compared with the raw world corners, which
        /// matches only where world units are pixels, as on a root overlay canvas. Unity projects
        /// the corners through the camera.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rt, Vector2 point, Camera cam)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return Rect.MinMaxRect(Math.Min(c[0].x, c[2].x), Math.Min(c[0].y, c[2].y), Math.Max(c[0].x, c[2].x), Math.Max(c[0].y, c[2].y)).Contains(point);
        }
    }
}
