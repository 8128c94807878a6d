// Stand-in for the Unity engine (there is no engine here): the player loop, component lifecycle,
// coroutines, deferred destruction, instantiation and scene loading. EngineHost is stand-in only:
// the host program registers scenes and runs the frames through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly List<Coroutine> waiters = new List<Coroutine>();
        internal bool done;
        internal int waitFrame;
    }

    public static class EngineHost
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingWake = new List<MonoBehaviour>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly List<Coroutine> nextFrame = new List<Coroutine>();
        static readonly List<Coroutine> endOfFrame = new List<Coroutine>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static int deferDepth;
        static string pendingScene;

        public static string ActiveScene { get; private set; } = "";
        public static bool QuitRequested { get; internal set; }

        /// <summary>Live game objects in creation order.</summary>
        public static IReadOnlyList<GameObject> Objects => objects;

        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        /// <summary>
        /// Runs one frame: a pending scene load, Start, Update, the coroutines waiting for the next
        /// frame, then the end of the frame (destruction and WaitForEndOfFrame).
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;

            if (pendingScene != null) LoadPendingScene();

            foreach (var mb in behaviours.ToArray())
                if (Runs(mb) && !mb.started)
                {
                    mb.started = true;
                    Call(mb, "Start");
                }

            // Only Start and Update are sent each frame; LateUpdate and FixedUpdate, which the
            // engine also calls on every enabled script, never run here.
            foreach (var mb in behaviours.ToArray())
                if (Runs(mb) && mb.started) Call(mb, "Update");

            var resume = nextFrame.Where(c => c.waitFrame < Time.frameCount).ToArray();
            nextFrame.RemoveAll(c => c.waitFrame < Time.frameCount);
            foreach (var co in resume) Advance(co);

            FlushDestroy();
            var eof = endOfFrame.ToArray();
            endOfFrame.Clear();
            foreach (var co in eof) Advance(co);
            FlushDestroy();
            Input.EndFrame();
        }

        /// <summary>Destroys every object and clears the engine's state, as a fresh start of the program.</summary>
        public static void Reset()
        {
            foreach (var go in objects.ToArray())
                if (go.transform.parent == null) DestroyNow(go);
            objects.Clear();
            behaviours.Clear();
            pendingWake.Clear();
            pendingDestroy.Clear();
            nextFrame.Clear();
            endOfFrame.Clear();
            deferDepth = 0;
            pendingScene = null;
            ActiveScene = "";
            QuitRequested = false;
            Time.Reset();
            Input.Reset();
            PlayerPrefs.Forget();
            RenderTexture.active = null;
        }

        /// <summary>A collider enters the trigger on target, as the physics engine would report it.</summary>
        public static void TriggerEnter(GameObject target, Collider other)
        {
            foreach (var mb in target.components.OfType<MonoBehaviour>().ToArray())
                if (mb.live) Call(mb, "OnTriggerEnter", other);
        }

        internal static void RequestScene(string name)
        {
            if (name == null || !scenes.ContainsKey(name))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings.");
                return;
            }
            pendingScene = name;
        }

        static void LoadPendingScene()
        {
            string name = pendingScene;
            pendingScene = null;
            foreach (var go in objects.ToArray())
                if (!go.destroyed && go.transform.parent == null && !go.keepOnLoad) DestroyNow(go);

            ActiveScene = name;
            deferDepth++;
            try { scenes[name](); }
            catch (Exception e) { Debug.LogException(e); }
            finally { EndDefer(); }
        }

        // ---------------- Lifecycle ----------------

        static bool Runs(MonoBehaviour mb) => !mb.destroyed && mb.live;

        internal static void Register(GameObject go) => objects.Add(go);

        internal static void Added(Component c)
        {
            if (c is not MonoBehaviour mb) return;
            behaviours.Add(mb);
            CreateSerializedFields(mb);
            if (deferDepth > 0) pendingWake.Add(mb);
            else Wake(mb);
        }

        // The engine's serializer never leaves a serialized event or [Serializable] class field null.
        static void CreateSerializedFields(MonoBehaviour mb)
        {
            foreach (var f in SerializedFields(mb.GetType()))
            {
                var t = f.FieldType;
                bool make = typeof(UnityEventBase).IsAssignableFrom(t)
                    || (t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Object).IsAssignableFrom(t) && t != typeof(string) && !t.IsArray && !t.IsGenericType);
                if (make && f.GetValue(mb) == null && t.GetConstructor(Type.EmptyTypes) != null)
                    f.SetValue(mb, Activator.CreateInstance(t));
            }
        }

        static void Wake(MonoBehaviour mb)
        {
            if (mb.destroyed || !mb.gameObject.activeInHierarchy) return;
            if (!mb.awoken)
            {
                mb.awoken = true;
                Call(mb, "Awake");
            }
            if (mb.enabledValue && !mb.live && !mb.destroyed && mb.gameObject.activeInHierarchy)
            {
                mb.live = true;
                Call(mb, "OnEnable");
            }
        }

        static void Sleep(MonoBehaviour mb, bool stopCoroutines)
        {
            if (mb.live)
            {
                mb.live = false;
                Call(mb, "OnDisable");
            }
            if (stopCoroutines) StopAll(mb);
        }

        static void EndDefer()
        {
            if (--deferDepth > 0) return;
            var list = pendingWake.ToArray();
            pendingWake.Clear();
            foreach (var mb in list) Wake(mb);
        }

        internal static void ActiveChanged(GameObject root, bool nowActive)
        {
            var affected = new List<GameObject>();
            void Walk(GameObject g)
            {
                affected.Add(g);
                foreach (var child in g.transform.children)
                    if (child.gameObject.activeSelfValue) Walk(child.gameObject);
            }
            Walk(root);

            foreach (var g in affected)
                foreach (var mb in g.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (!nowActive) Sleep(mb, true);
                    else if (deferDepth > 0) pendingWake.Add(mb);
                    else Wake(mb);
                }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b is not MonoBehaviour mb || b.gameObject == null || !b.gameObject.activeInHierarchy) return;
            if (!mb.enabledValue) Sleep(mb, false);
            else if (deferDepth > 0) pendingWake.Add(mb);
            else Wake(mb);
        }

        static void Call(MonoBehaviour mb, string message, params object[] args)
        {
            var m = FindMethod(mb.GetType(), message);
            if (m == null || m.GetParameters().Length != args.Length) return;
            try { m.Invoke(mb, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var found)) return found;
            MethodInfo m = null;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name);
            methods[(type, name)] = m;
            return m;
        }

        // ---------------- Destruction ----------------

        internal static void Destroy(Object obj)
        {
            if (obj == null || pendingDestroy.Contains(obj)) return;
            pendingDestroy.Add(obj);
        }

        static void FlushDestroy()
        {
            var list = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (var obj in list) DestroyNow(obj);
        }

        static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                var tree = new List<GameObject>();
                void Walk(GameObject g) { tree.Add(g); foreach (var c in g.transform.children.ToArray()) Walk(c.gameObject); }
                Walk(go);
                foreach (var g in tree)
                    foreach (var mb in g.components.OfType<MonoBehaviour>().ToArray()) Sleep(mb, true);
                foreach (var g in tree)
                {
                    foreach (var c in g.components.ToArray()) DestroyComponent(c);
                    g.destroyed = true;
                    objects.Remove(g);
                }
                go.transform.parentValue?.children.Remove(go.transform);
                go.transform.parentValue = null;
                return;
            }
            if (obj is Component comp)
            {
                if (comp is MonoBehaviour mb) Sleep(mb, true);
                DestroyComponent(comp);
                comp.gameObject?.components.Remove(comp);
                return;
            }
            obj.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.awoken) Call(mb, "OnDestroy");
                behaviours.Remove(mb);
            }
            c.destroyed = true;
        }

        // ---------------- Coroutines ----------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            owner.coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co == null || co.done) return;
            co.done = true;
            co.owner.coroutines.Remove(co);
            nextFrame.Remove(co);
            endOfFrame.Remove(co);
        }

        internal static void StopAll(MonoBehaviour mb)
        {
            foreach (var co in mb.coroutines.ToArray()) StopCoroutine(co);
        }

        // Runs a coroutine up to its next yield. A yielded IEnumerator runs nested at once; a
        // coroutine stopped while it runs is never resumed, nor are its parent enumerators.
        static void Advance(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish(co);
                    return;
                }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator inner:
                        co.stack.Push(inner);
                        continue;
                    case WaitForEndOfFrame _:
                        endOfFrame.Add(co);
                        return;
                    case Coroutine other when !other.done:
                        other.waiters.Add(co);
                        return;
                    case Coroutine _:
                        continue;
                    default:
                        co.waitFrame = Time.frameCount;
                        nextFrame.Add(co);
                        return;
                }
            }
        }

        static void Finish(Coroutine co)
        {
            co.done = true;
            co.owner.coroutines.Remove(co);
            foreach (var w in co.waiters.ToArray()) Advance(w);
            co.waiters.Clear();
        }

        // ---------------- Find and Instantiate ----------------

        internal static T Find<T>(bool includeInactive) where T : Object
        {
            foreach (var go in objects.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) return g;
                foreach (var c in go.components)
                    if (c is T t) return t;
            }
            return null;
        }

        /// <summary>
        /// Copies the whole game object with its children and components; references inside the copy
        /// point at the copies, and the copy's events start empty.
        /// </summary>
        internal static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("The Object you want to instantiate is null.");

            deferDepth++;
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject copy;
            try
            {
                copy = CloneTree(source, map, pairs);
                copy.name = source.name + "(Clone)";
                foreach (var (from, to) in pairs) CopyFields(from, to, map);
                copy.transform.SetParent(parent, false);
            }
            finally { EndDefer(); }
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = source.transform is RectTransform ? new GameObject(source.name, typeof(RectTransform)) : new GameObject(source.name);
            go.activeSelfValue = source.activeSelfValue;
            go.tag = source.tag;
            map[source] = go;
            map[source.transform] = go.transform;
            pairs.Add((source.transform, go.transform));
            foreach (var c in source.components)
            {
                if (c is Transform) continue;
                var nc = go.AddComponent(c.GetType());
                map[c] = nc;
                pairs.Add((c, nc));
            }
            foreach (var child in source.transform.children)
                CloneTree(child.gameObject, map, pairs).transform.SetParent(go.transform, false);
            return go;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).enabledValue = b.enabledValue;
            foreach (var f in SerializedFields(from.GetType()))
                if (!typeof(UnityEventBase).IsAssignableFrom(f.FieldType))
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        // Fields the engine serializes: public or [SerializeField], not static, readonly or [NonSerialized].
        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)))
                        yield return f;
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
                case IList list when v.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var item in list) copy.Add(CopyValue(item, map));
                    return copy;
            }
            var type = v.GetType();
            if (type.IsValueType || !type.IsDefined(typeof(SerializableAttribute), false)) return v;
            var clone = RuntimeHelpers.GetUninitializedObject(type);
            foreach (var f in SerializedFields(type))
                f.SetValue(clone, CopyValue(f.GetValue(v), map));
            return clone;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        /// <summary>The switch happens at the start of the next frame; an unknown name is logged and ignored.</summary>
        public static void LoadScene(string sceneName) => EngineHost.RequestScene(sceneName);

        public static Scene GetActiveScene() => new Scene { name = EngineHost.ActiveScene };
    }
}
