// Stand-in for Unity's object model: objects, game objects, components, transforms, the frame loop,
// coroutines, Instantiate and Destroy. Engine.Frame runs one frame; Engine.UnloadScene ends a scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model in one process. Objects, game objects and components are
    /// registered in static lists, and Engine.Frame runs their messages and coroutines. Destroys
    /// are deferred until their time, and Instantiate copies a tree and remaps references inside
    /// it. This stub runs only Awake, Start, Update, LateUpdate and OnDestroy.
    /// </summary>
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum Space { World, Self }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object
    {
        private static int _nextId;
        internal int id = ++_nextId;
        internal bool destroyed;
        private string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o is null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        internal Object CloneRaw() { var c = (Object)MemberwiseClone(); c.id = ++_nextId; return c; }

        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t) { if (o is not null && !o.destroyed) Engine.Pending.Add((o, Time.time + t)); }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject g = o as GameObject ?? (o as Component)?.gameObject;
            // Unity ignores DontDestroyOnLoad on a child object and logs a warning. Here the
            // child's root is kept instead.
            if (g != null) g.transform.root.gameObject.keep = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject g)
                return (T)(Object)Engine.CloneTree(g, null, g.transform.position, g.transform.rotation, true);
            // Instantiating a component in Unity clones its whole game object and returns the
            // copied component. Here only the component itself is copied, attached to no game
            // object.
            var c = (T)original.CloneRaw();
            if (c is ScriptableObject so) ScriptableObject.All.Add(so);
            c.name = original.name + "(Clone)";
            return c;
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // worldPositionStays is ignored: the copy always keeps the original's local position
            // under the new parent, whereas Unity keeps its world position when the flag is true.
            // A non-GameObject original throws here.
            var g = original as GameObject;
            return (T)(Object)Engine.CloneTree(g, parent, g.transform.localPosition, g.transform.localRotation, false);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
            => (T)(Object)Engine.CloneTree(original as GameObject, parent, position, rotation, true);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Find<T>(false).ToArray();
    }

    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> All = new();
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var t = (T)Activator.CreateInstance(typeof(T), true);
            All.Add(t);
            return t;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Find<T>(true).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> comps = new();
        internal bool keep;
        private bool _active = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            All.Add(this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => !destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            // No OnEnable or OnDisable is ever called, unlike Unity. Turning an object on only
            // runs Awake on components not yet awoken.
            if (value && activeInHierarchy) Engine.WakeTree(this);
        }

        internal void SetActiveQuiet(bool value) => _active = value;
        internal void Attach(Component c) { c.go = this; comps.Add(c); Engine.Register(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (activeInHierarchy) Engine.Awake(c);
            return c;
        }

        public T GetComponent<T>() => comps.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type t) => t == null ? null : comps.FirstOrDefault(t.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }
        private static void Collect<T>(GameObject g, bool inactive, List<T> into)
        {
            into.AddRange(g.comps.OfType<T>());
            foreach (Transform c in g.transform.children)
                if (inactive || c.gameObject.activeSelf) Collect(c.gameObject, inactive, into);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.transform;
        public override string name { get => go?.name; set { if (go != null) go.name = value; } }
        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type t) => go.GetComponent(t);
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        // After Instantiate copied this component: give the copy its own collections.
        internal virtual void Cloned() { }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        internal bool awoken, started;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Run(new Coroutine { routine = routine, owner = this });
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal object wait;
        internal bool done;
    }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds, until;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public class Transform : Component
    {
        private Vector3 _lp, _ls = Vector3.one;
        private Quaternion _lr = Quaternion.identity;
        private Transform _parent;
        internal List<Transform> children = new();

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = wp; rotation = wr;
            Vector3 ps = p != null ? p.lossyScale : Vector3.one;
            _ls = new Vector3(ws.x / ps.x, ws.y / ps.y, ws.z / ps.z);
        }

        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = _lp + _lr * Vector3.Scale(_ls, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (_parent != null) p = _parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(_lr) * (p - _lp);
            return new Vector3(v.x / _ls.x, v.y / _ls.y, v.z / _ls.z);
        }
        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.World) rotation = Quaternion.Euler(eulers) * rotation;
            else _lr = _lr * Quaternion.Euler(eulers);
        }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }
        /// <summary>
        /// Only direct children with the exact name are found, whereas Unity's Find also takes a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        internal void CopyLocal(Transform s) { _lp = s._lp; _lr = s._lr; _ls = s._ls; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, anchoredPosition, sizeDelta;
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
    }

    /// <summary>The frame loop. Not part of Unity: the host's part calls Frame to run one frame.</summary>
    public static class Engine
    {
        internal static readonly List<Behaviour> Behaviours = new();
        internal static readonly List<Coroutine> Routines = new();
        internal static readonly List<(Object obj, float at)> Pending = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        internal static void Register(Component c)
        {
            if (c is Behaviour b) Behaviours.Add(b);
            if (c is Collider col) Collider.All.Add(col);
        }

        /// <summary>Runs one frame of dt seconds: Start, Update, coroutines, LateUpdate, then due destroys.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            // FixedUpdate, OnEnable and the other Unity messages besides Awake, Start, Update,
            // LateUpdate and OnDestroy are never called here.
            var live = Behaviours.Where(b => b.awoken).OrderBy(Order).ToList();
            foreach (Behaviour b in live)
                if (!b.started && Runs(b)) { b.started = true; Call(b, "Start"); }
            foreach (Behaviour b in live) if (b.started && Runs(b)) Call(b, "Update");
            foreach (Coroutine c in Routines.ToList()) Step(c);
            Routines.RemoveAll(c => c.done);
            foreach (Behaviour b in live) if (b.started && Runs(b)) Call(b, "LateUpdate");
            foreach (var p in Pending.Where(p => p.at <= Time.time + 1e-5f).ToList())
            {
                Pending.Remove(p);
                DestroyNow(p.obj);
            }
        }

        /// <summary>Runs frames for the given seconds of game time.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (int i = 0, n = (int)Math.Round(seconds / dt); i < n; i++) Frame(dt);
        }

        /// <summary>Ends the scene: every object not kept with DontDestroyOnLoad is destroyed.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject g in GameObject.All.Where(g => g.transform.parent == null && !g.keep).ToList()) DestroyNow(g);
            Pending.RemoveAll(p => p.obj.destroyed);
        }

        private static readonly Dictionary<Type, int> Orders = new();
        private static int Order(Behaviour b)
        {
            if (!Orders.TryGetValue(b.GetType(), out int o))
                Orders[b.GetType()] = o = b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return o;
        }
        private static bool Runs(Behaviour b) => !b.destroyed && b.enabled && b.go.activeInHierarchy;

        internal static void Call(Component c, string method)
        {
            var key = (c.GetType(), method);
            if (!Methods.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = c.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            if (m == null) return;
            try
            {
                object r = m.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  :     Unity] {c.GetType().Name}.{method}: {e.InnerException}"); }
        }

        internal static void Awake(Component c)
        {
            if (c is Behaviour b && !b.awoken) { b.awoken = true; Call(b, "Awake"); }
        }

        internal static void WakeTree(GameObject g)
        {
            if (!g.activeSelf) return;
            foreach (Component c in g.comps.ToList()) Awake(c);
            foreach (Transform t in g.transform.children.ToList()) WakeTree(t.gameObject);
        }

        internal static Coroutine Run(Coroutine c)
        {
            Routines.Add(c);
            Advance(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            if (c.done) return;
            // Only destroying the owner stops a coroutine here. Unity also stops a coroutine when
            // the owner's game object is deactivated.
            if (c.owner == null) { c.done = true; return; }
            switch (c.wait)
            {
                case AsyncOperation op when !op.isDone: return;
                case Coroutine inner when !inner.done: return;
                case WaitForSeconds w when Time.time < w.until: return;
            }
            Advance(c);
        }

        private static void Advance(Coroutine c)
        {
            try
            {
                if (!c.routine.MoveNext()) { c.done = true; return; }
            }
            catch (Exception e) { Console.WriteLine($"[Error  :     Unity] coroutine: {e}"); c.done = true; return; }
            c.wait = c.routine.Current;
            if (c.wait is WaitForSeconds w) w.until = Time.time + w.seconds;
            if (c.wait is IEnumerator nested) c.wait = c.owner.StartCoroutine(nested);
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject g)
            {
                foreach (Transform t in g.transform.children.ToList()) DestroyNow(t.gameObject);
                foreach (Component c in g.comps.ToList()) if (c is not Transform) DestroyNow(c);
                g.transform.parent?.children.Remove(g.transform);
                g.transform.destroyed = true;
                GameObject.All.Remove(g);
            }
            else if (o is Component c)
            {
                // Unity refuses to destroy a Transform and logs an error. Here the whole game
                // object is destroyed instead.
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                if (c is Behaviour b && b.awoken) Call(b, "OnDestroy");
                c.go.comps.Remove(c);
                if (c is Behaviour b2) Behaviours.Remove(b2);
                if (c is Collider col) Collider.All.Remove(col);
            }
            else if (o is ScriptableObject so) ScriptableObject.All.Remove(so);
            o.destroyed = true;
        }

        internal static IEnumerable<T> Find<T>(bool all) where T : Object
        {
            foreach (GameObject g in GameObject.All.ToList())
            {
                if (!all && !g.activeInHierarchy) continue;
                if (g is T tg) yield return tg;
                foreach (Component c in g.comps.ToList()) if (c is T t) yield return t;
            }
            foreach (ScriptableObject s in ScriptableObject.All.ToList()) if (s is T t) yield return t;
        }

        // Instantiate: copy the tree and its components, then point references into the original
        // tree at the copy.
        internal static GameObject CloneTree(GameObject src, Transform parent, Vector3 pos, Quaternion rot, bool world)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = Copy(src, parent, map);
            root.name = src.name + "(Clone)";
            if (world) { root.transform.position = pos; root.transform.rotation = rot; }
            else { root.transform.localPosition = pos; root.transform.localRotation = rot; }
            foreach (Object o in map.Values)
                if (o is Component c && c is not Transform) Remap(c, map);
            if (root.activeInHierarchy) WakeTree(root);
            return root;
        }

        private static GameObject Copy(GameObject s, Transform parent, Dictionary<Object, Object> map)
        {
            var d = s.transform is RectTransform ? new GameObject(s.name, typeof(RectTransform)) : new GameObject(s.name);
            d.SetActiveQuiet(s.activeSelf);
            d.layer = s.layer; d.tag = s.tag; d.hideFlags = s.hideFlags;
            d.transform.SetParent(parent, false);
            d.transform.CopyLocal(s.transform);
            map[s] = d; map[s.transform] = d.transform;
            foreach (Component c in s.comps)
            {
                if (c is Transform) continue;
                // MemberwiseClone shares every reference-type field with the original, so lists
                // and other collections stay shared unless Cloned replaces them. Unity's
                // Instantiate gives serialized fields their own copies.
                var n = (Component)c.CloneRaw();
                n.destroyed = false;
                if (n is Behaviour b) { b.awoken = false; b.started = false; }
                n.Cloned();
                d.Attach(n);
                map[c] = n;
            }
            foreach (Transform t in s.transform.children) Copy(t.gameObject, d.transform, map);
            return d;
        }

        private static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out Object n)) f.SetValue(c, n);
                    else if (v is Array a && typeof(Object).IsAssignableFrom(a.GetType().GetElementType()))
                    {
                        var copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object m)) copy.SetValue(m, i);
                        f.SetValue(c, copy);
                    }
                }
        }
    }
}
