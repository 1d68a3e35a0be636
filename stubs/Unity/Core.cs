// Stand-in for the Unity engine's object model: Object, GameObject, Component, Behaviour,
// MonoBehaviour and Transform, with the engine rules the plugin leans on (destroyed objects
// compare equal to null, Destroy at the end of the frame, Instantiate copies, Awake/OnEnable at once).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int _nextId;
        internal int _id = ++_nextId;
        internal bool _destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj) { if (obj != null) EngineLoop.Pending.Add(obj); }
        public static void DestroyImmediate(Object obj) { if (obj != null) EngineLoop.DestroyNow(obj); }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null, false);
            Transform t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (T)(Object)EngineLoop.CopyAsset(original);
            var map = new Dictionary<Object, Object>();
            GameObject copy = EngineLoop.Clone(source, map);
            foreach (var pair in map.ToArray()) if (pair.Key is Component c) EngineLoop.CopyFields(c, (Component)pair.Value, map);
            copy.name = source.name + "(Clone)";
            copy.transform.SetParent(parent, worldPositionStays);
            EngineLoop.Wake(copy);
            return (T)map[original];
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);

        /// <summary>
        /// The sort mode is ignored in this stub, so results always come in creation order, whereas
        /// Unity sorts them by instance ID when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in EngineLoop.Live.ToArray())
            {
                if (go._destroyed || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go._components) if (c is T t && !c._destroyed) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new();
        internal bool _activeSelf = true;
        public int layer;


        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            EngineLoop.Live.Add(this);
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, bool bare) { this.name = name; EngineLoop.Live.Add(this); }

        internal void Attach(Component c) { c.gameObject = this; _components.Add(c); }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform._parent == null || transform._parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = EngineLoop.Running(this);
            _activeSelf = value;
            EngineLoop.Switched(this, before);
        }

        /// <summary>
        /// This stub also returns inactive objects and matches only the bare name, while Unity's
        /// GameObject.Find returns only active objects and accepts a slash-separated hierarchy
        /// path.
        /// </summary>
        public static GameObject Find(string name) => EngineLoop.Live.FirstOrDefault(g => g.name == name && !g._destroyed);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) EngineLoop.Awaken(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => !c._destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> result)
        {
            if (go._destroyed || (!includeInactive && !go.activeInHierarchy)) return;
            result.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform._children.ToArray()) Collect(child.gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                var before = EngineLoop.Running(gameObject);
                _enabled = value;
                EngineLoop.Switched(gameObject, before);
            }
        }

        public bool isActiveAndEnabled => !_destroyed && _enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();


        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == _parent) return;
            Vector3 world = position;
            var before = EngineLoop.Running(gameObject);
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            // Only world position is kept here, and a RectTransform keeps none. Unity keeps world
            // rotation and scale as well when worldPositionStays is true.
            if (worldPositionStays && !(this is RectTransform)) position = world;
            EngineLoop.Switched(gameObject, before);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == other) return true;
            return false;
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/')) { t = t._children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }

        /// <summary>
        /// A root gives 0 here, and SetSiblingIndex on a root does nothing, whereas Unity reports
        /// and reorders a root's place among the scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent != null ? _parent._children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Clamp(index, 0, _parent._children.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public virtual Vector3 position
        {
            // World position here comes from parent position and rotation only, with localScale
            // ignored. In Unity a parent's scale also scales a child's offset, so a child at local
            // (1,0,0) under a parent scaled by 2 sits 2 units away there but 1 unit away here.
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public virtual Vector3 InverseTransformPoint(Vector3 point) => Inverse(rotation) * (point - position);

        private static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
    }

    /// <summary>
    /// What the game's player loop does: the live objects, Update once a frame, the end-of-frame
    /// destroys, and the Awake/OnEnable/OnDisable/OnDestroy messages.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Live = new();
        internal static readonly List<Object> Pending = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();


        /// <summary>
        /// Each frame this stub sends only Update, never Start, LateUpdate or FixedUpdate, all of
        /// which Unity's player loop calls on active, enabled behaviours.
        /// </summary>
        public static void RunFrame()
        {
            Time.Advance();
            Input.BeginFrame();
            foreach (GameObject go in Live.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go._components.ToArray())
                    if (c is MonoBehaviour mb && mb.isActiveAndEnabled) Send(mb, "Update");
            }
            foreach (Object o in Pending.ToArray()) DestroyNow(o);
            Pending.Clear();
            Input.EndFrame();
        }

        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine("[Error  :Unity] " + message + " of " + type.Name + " threw: " + e.InnerException); }
        }

        internal static void Awaken(Component c)
        {
            if (c is MonoBehaviour mb && !mb._awoken)
            {
                mb._awoken = true;
                Send(mb, "Awake");
                if (mb.isActiveAndEnabled) Send(mb, "OnEnable");
            }
        }

        internal static void Wake(GameObject root)
        {
            if (!root.activeInHierarchy) return;
            foreach (Component c in root.GetComponentsInChildren<Component>(false)) Awaken(c);
        }

        /// <summary>The behaviours of the hierarchy that are running now.</summary>
        internal static HashSet<MonoBehaviour> Running(GameObject root) =>
            new(root.GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.isActiveAndEnabled));

        internal static void Switched(GameObject root, HashSet<MonoBehaviour> before)
        {
            foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                bool now = b.isActiveAndEnabled;
                if (!b._awoken) { if (now) Awaken(b); continue; }
                if (now && !before.Contains(b)) Send(b, "OnEnable");
                else if (!now && before.Contains(b)) Send(b, "OnDisable");
            }
        }

        public static void DestroyNow(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform._children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go._components.ToArray()) Drop(c);
                go.transform._parent?._children.Remove(go.transform);
                go._destroyed = true;
                Live.Remove(go);
            }
            else if (o is Component c && !(c is Transform)) { Drop(c); c.gameObject._components.Remove(c); }
            else o._destroyed = true;
        }

        private static void Drop(Component c)
        {
            if (c._destroyed) return;
            if (c is MonoBehaviour mb && mb._awoken)
            {
                if (mb.isActiveAndEnabled) Send(mb, "OnDisable");
                Send(mb, "OnDestroy");
            }
            c._destroyed = true;
        }

        internal static Object CopyAsset(Object original)
        {
            var copy = (Object)original.GetType().GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
            copy._id = new Object()._id;
            return copy;
        }

        internal static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, true) { layer = source.layer };
            copy._activeSelf = source._activeSelf;
            map[source] = copy;
            foreach (Component c in source._components.Where(c => !c._destroyed))
            {
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(nc);
                map[c] = nc;
            }
            foreach (Transform child in source.transform._children.ToArray())
            {
                GameObject childCopy = Clone(child.gameObject, map);
                childCopy.transform._parent = copy.transform;
                copy.transform._children.Add(childCopy.transform);
            }
            return copy;
        }

        /// <summary>
        /// Every instance field from the component's type down to Object is copied, including
        /// private and non-serialized ones, whereas Unity's Instantiate copies only serialized
        /// fields and leaves the others at their constructor values.
        /// </summary>
        internal static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Object) && t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.DeclaringType == typeof(Transform) && (f.Name == "_parent" || f.Name == "_children")) continue;
                    if (f.DeclaringType == typeof(MonoBehaviour)) continue;
                    if (f.IsInitOnly) { CopyInto(f.GetValue(from), f.GetValue(to), map); continue; }
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        private static void CopyInto(object from, object to, Dictionary<Object, Object> map)
        {
            if (from is IList src && to is IList dst && !(from is Array))
            {
                dst.Clear();
                foreach (object item in src) dst.Add(Remap(item, map));
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o: return map.TryGetValue(o, out Object mapped) ? mapped : o;
                // The copy gets a new, empty event with no listeners, whereas Unity's Instantiate
                // carries over persistent listeners set up in the Inspector.
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType());
                case Array a:
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType:
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(Remap(item, map));
                    return copy;
                default: return value;
            }
        }
    }
}
