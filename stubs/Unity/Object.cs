// Stand-in for the game: Unity's object model (objects, game objects, components, transforms),
// cloning with Instantiate and the frame loop that calls the components' messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;
        string objectName;
        public virtual string name { get => objectName ?? ""; set => objectName = value; }
        public int GetInstanceID() => id;
        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => id;
        public override string ToString() => name;

        public static void Destroy(Object o) { if (o) Loop.pendingDestroy.Add(o); }
        public static void DestroyImmediate(Object o) { if (o) o.DestroyNow(); }
        internal virtual void DestroyNow() => destroyed = true;
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            // Marks the root of whatever object is passed; Unity acts only on root objects, or on
            // components of them, and just warns for a child.
            if (go) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            // A component passed here is copied alone with no game object, whereas Unity clones
            // the component's whole game object and returns the matching component; the clone's
            // name also gets no "(Clone)" suffix.
            var clone = original.CloneObject(null);
            (clone as GameObject)?.Activate();
            return (T)clone;
        }
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var clone = (GameObject)original.CloneObject(null);
            clone.transform.SetParent(parent, worldPositionStays);
            clone.Activate();
            return clone;
        }
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = (GameObject)original.CloneObject(null);
            clone.transform.position = position; clone.transform.rotation = rotation;
            clone.Activate();
            return clone;
        }

        /// <summary>Copies the serialized fields (public or [SerializeField]) into a new object of the same type.</summary>
        internal virtual Object CloneObject(Dictionary<Object, Object> map)
        {
            var clone = (Object)Activator.CreateInstance(GetType(), true);
            clone.name = name;
            CopyFields(this, clone, map ?? new Dictionary<Object, Object>());
            return clone;
        }

        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var f in SerializedFields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType)));
            return fieldCache[type] = list.ToArray();
        }

        /// <summary>
        /// Any struct passes here, while Unity serializes only built-in structs and those marked
        /// [Serializable], so fields of other structs are copied in this stub but skipped by Unity.
        /// </summary>
        static bool Serializable(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || t.IsArray && Serializable(t.GetElementType()) || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)
            || t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);

        /// <summary>References to objects of the cloned hierarchy point at their clones; other values are copied by value.</summary>
        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                // A null reference to a serializable class stays null here; Unity's serializer
                // would fill such a field with a new instance.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string: return value;
                case Array a:
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (var i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                    return copy;
                case IList list:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) newList.Add(CopyValue(item, map));
                    return newList;
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            var result = type.IsValueType ? value : Activator.CreateInstance(type, true);
            CopyFields(value, result, map);
            return result;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Only constructs the object; Unity would also call Awake and OnEnable on the new
        /// instance.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Behaviour b) b.Shutdown();
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        internal bool awoken, started, enabledCalled;
        public bool enabled { get => isEnabled; set { isEnabled = value; if (gameObject.activeInHierarchy) Refresh(); } }
        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;

        /// <summary>Awake once the object is active, then OnEnable / OnDisable as it is enabled or disabled.</summary>
        internal void Refresh()
        {
            if (destroyed) return;
            var live = gameObject.activeInHierarchy;
            if (live && !awoken) { awoken = true; Loop.Call(this, "Awake"); }
            if (destroyed) return;
            if (live && isEnabled && !enabledCalled) { enabledCalled = true; Loop.Call(this, "OnEnable"); }
            else if ((!live || !isEnabled) && enabledCalled) { enabledCalled = false; Loop.Call(this, "OnDisable"); }
        }

        internal void Shutdown()
        {
            if (enabledCalled) { enabledCalled = false; Loop.Call(this, "OnDisable"); }
            if (awoken) Loop.Call(this, "OnDestroy");
        }
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool asset, keepOnLoad, activeSelf = true;
        public int layer;
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Loop.objects.Add(this);
        }
        internal static GameObject Asset(string name) { var go = new GameObject(name) { asset = true }; return go; }

        public bool activeInHierarchy => activeSelf && !transform.root.gameObject.asset && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            Activate();
        }
        internal void Activate()
        {
            foreach (var t in transform.GetComponentsInChildren<Transform>(true))
                foreach (var b in t.gameObject.components.OfType<Behaviour>().ToArray()) b.Refresh();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            (c as Behaviour)?.Refresh();
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy && !t.root.gameObject.asset) return;
            list.AddRange(t.gameObject.components.OfType<T>());
            foreach (var child in t.children) Collect(child, includeInactive, list);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) if (c is not Transform) c.DestroyNow();
            destroyed = transform.destroyed = true;
            if (transform.parent) transform.parent.children.Remove(transform);
            Loop.objects.Remove(this);
        }

        internal override Object CloneObject(Dictionary<Object, Object> map)
        {
            map ??= new Dictionary<Object, Object>();
            var clone = CloneTree(this, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Component c && c is not Transform) CopyFields(c, pair.Value, map);
            foreach (var pair in map.ToArray())
                if (pair.Key is Transform t) { var ct = (Transform)pair.Value; ct.localPosition = t.localPosition; ct.localRotation = t.localRotation; ct.localScale = t.localScale; }
            return clone;
        }
        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(source.name) { activeSelf = source.activeSelf, layer = source.layer };
            map[source] = clone; map[source.transform] = clone.transform;
            foreach (var c in source.components.Where(c => c is not Transform))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObject = clone;
                clone.components.Add(copy);
                map[c] = copy;
            }
            foreach (var child in source.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(clone.transform, false);
            return clone;
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Transform root => parent ? parent.root : this;
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var position = this.position; var rotation = this.rotation;
            if (parent) parent.children.Remove(this);
            parent = newParent;
            if (newParent) newParent.children.Add(this);
            // Only world position and rotation are kept; Unity also adjusts localScale so that the
            // world scale stays the same, but this stub leaves it unchanged.
            if (worldPositionStays) { this.position = position; this.rotation = rotation; }
        }
        public Matrix4x4 localToWorldMatrix => (parent ? parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p) => TransformVector(p) + (parent ? parent.TransformPoint(localPosition) : localPosition);
        public Vector3 InverseTransformPoint(Vector3 p) => InverseTransformVector(p - position);
        public Vector3 TransformVector(Vector3 v)
        {
            var local = localRotation * Vector3.Scale(localScale, v);
            return parent ? parent.TransformVector(local) : local;
        }
        public Vector3 InverseTransformVector(Vector3 v)
        {
            var local = Quaternion.Inverse(localRotation) * (parent ? parent.InverseTransformVector(v) : v);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
        /// <summary>
        /// Matches direct children by name only, whereas Unity's Find also follows paths such as
        /// "a/b" down the hierarchy.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
    }

    /// <summary>
    /// The stand-in's frame loop: each frame is one fixed step of FixedUpdate, then Update, LateUpdate and
    /// the cameras' pre-cull, each in DefaultExecutionOrder order, then the deferred destroys.
    /// </summary>
    public static class Loop
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Object> pendingDestroy = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        internal static void Call(Behaviour b, string message)
        {
            var type = b.GetType();
            if (!methods.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static readonly Dictionary<Type, int> orders = new();
        static int Order(Behaviour b)
        {
            var type = b.GetType();
            if (!orders.TryGetValue(type, out var order)) orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }
        static Behaviour[] Live()
        {
            var live = new List<Behaviour>();
            void Collect(Transform t)
            {
                if (!t.gameObject.activeSelf) return;
                foreach (var c in t.gameObject.components) if (c is Behaviour b && b.enabled) live.Add(b);
                foreach (var child in t.children) Collect(child);
            }
            foreach (var o in objects) if (!o.asset && !o.transform.parent) Collect(o.transform);
            return live.OrderBy(Order).ThenBy(b => b.GetInstanceID()).ToArray();
        }

        public static void Frame()
        {
            var live = Live();
            foreach (var b in live) if (b && !b.started) { b.started = true; Call(b, "Start"); }
            Time.fixedTime += Time.fixedDeltaTime;
            Time.time = Time.fixedTime;
            foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var b in live) if (b && b.isActiveAndEnabled) Call(b, message);
            Camera.Render();
            FlushDestroys();
        }

        public static void Run(float seconds)
        {
            for (var n = (int)Math.Round(seconds / Time.fixedDeltaTime); n > 0; n--) Frame();
        }

        internal static void FlushDestroys()
        {
            var pending = pendingDestroy.ToArray();
            pendingDestroy.Clear();
            foreach (var o in pending) if (o) o.DestroyNow();
        }

        /// <summary>A scene change: every live root object but those kept with DontDestroyOnLoad is destroyed.</summary>
        public static void UnloadScene()
        {
            foreach (var o in objects.ToArray())
                if (o && !o.transform.parent && !o.asset && !o.keepOnLoad) o.DestroyNow();
        }
    }
}
