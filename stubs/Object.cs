// Stand-in for the Unity engine (there is no engine here): objects, game objects, components and
// the transform hierarchy, written from what the game's scripts call.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        // A destroyed object compares equal to null, as engine objects do.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        /// <summary>
        /// Compares references only, so a destroyed object does not equal null here, though the
        /// engine's Equals, like its ==, treats a destroyed object as null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Gives the bare name; the engine's ToString appends the object's type in parentheses
        /// after the name.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object obj) => EngineHost.Destroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => EngineHost.Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => EngineHost.Instantiate(original, parent);

        public static T FindFirstObjectByType<T>() where T : Object => EngineHost.Find<T>(false);
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => EngineHost.Find<T>(inactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>(FindObjectsInactive inactive) where T : Object => EngineHost.Find<T>(inactive == FindObjectsInactive.Include);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal bool keepOnLoad;

        public Transform transform { get; }
        /// <summary>
        /// Any string is accepted as a tag; the engine throws when the tag is not one defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.go = this;
            this.components.Add(transform);
            EngineHost.Register(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (was != activeInHierarchy) EngineHost.ActiveChanged(this, !was);
        }

        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            EngineHost.Added(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.components)
                if (c is T t) list.Add(t);
            foreach (var child in go.transform.children)
                Collect(child.gameObject, includeInactive, list);
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set { if (go != null) go.name = value; } }
        public string tag { get => go.tag; set => go.tag = value; }

        public bool CompareTag(string t) => go.CompareTag(t);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                EngineHost.EnabledChanged(this);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, live;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine) => EngineHost.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => EngineHost.StopCoroutine(routine);
        public void StopAllCoroutines() => EngineHost.StopAll(this);
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform parentValue;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform root => parentValue == null ? this : parentValue.root;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p) => SetParent(p, true);

        /// <summary>
        /// worldPositionStays is ignored, as this transform has no position, rotation or scale to
        /// keep; only the parent link and the activation follow, where the engine would recompute
        /// the local transform.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentValue)) return;
            bool was = go.activeInHierarchy;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (was != go.activeInHierarchy) EngineHost.ActiveChanged(go, !was);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // Screen rectangle: a root rect is laid out in the screen, a child in its parent's rect.
        Rect ScreenRect()
        {
            Rect p = parent is RectTransform pr ? pr.ScreenRect() : new Rect(0, 0, Screen.width, Screen.height);
            Vector2 min = p.min + Vector2.Scale(p.size, anchorMin) + offsetMin;
            Vector2 max = p.min + Vector2.Scale(p.size, anchorMax) + offsetMax;
            return new Rect(min.x, min.y, max.x - min.x, max.y - min.y);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = ScreenRect();
            corners[0] = new Vector3(r.xMin, r.yMin);
            corners[1] = new Vector3(r.xMin, r.yMax);
            corners[2] = new Vector3(r.xMax, r.yMax);
            corners[3] = new Vector3(r.xMax, r.yMin);
        }
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class Collider2D : Component
    {
        public bool isTrigger;
    }

    public class Camera : Behaviour { }

    public static class RectTransformUtility
    {
        // There is no camera: world points are screen points, as on an overlay canvas.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
    }
}
