// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// their life cycle (Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy),
// Instantiate with serialized-field copying, Destroy, and the frame loop the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model for a host that drives frames through EngineLoop.RunFrame.
    /// Objects register in a shared live list, and Destroy queues work that FlushDestroyed performs
    /// at the end of a frame. Lifecycle sends messages by reflection as components wake, enable,
    /// disable and die. Instantiate goes through Cloner, which copies a hierarchy and its
    /// serialized fields and points references inside it at the copies.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public readonly Type m_Type0; public RequireComponent(Type type) { m_Type0 = type; } }

    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        static int nextId;
        readonly int instanceId = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public HideFlags hideFlags;

        public Object() { live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public override string ToString() => name + " (" + GetType().Name + ")";
        /// <summary>
        /// Unity's Equals treats a destroyed object as equal to null, as its == does, while this
        /// stub compares references only.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => instanceId;

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float delay)
        {
            if (IsNull(obj)) return;
            EngineLoop.pendingDestroy.Add((obj, Time.time + delay));
        }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // Unity applies this only to root GameObjects or components on them, and it warns when
            // given a child; this stub moves the child's root into the DontDestroyOnLoad scene
            // instead.
            if (go != null) go.transform.root.gameObject.scene = SceneManager.DontDestroyOnLoadScene;
        }

        internal virtual void DestroyNow() { destroyed = true; live.Remove(this); }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        /// <summary>Active objects only: components in active objects that are enabled, and active GameObjects.</summary>
        public static Object[] FindObjectsOfType(Type type) => live.Where(o => !o.destroyed && type.IsInstanceOfType(o) && o.IsFindable).ToArray();
        internal virtual bool IsFindable => false;

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, null, null, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, position, rotation);

        /// <summary>Copies this object's own state for Instantiate; GameObjects and components go through Cloner.</summary>
        internal virtual Object CloneAsset() { var copy = (Object)MemberwiseClone(); copy.name = name + "(Clone)"; live.Add(copy); return copy; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform transformComponent;
        bool active = true;
        public int layer;
        public string tag = "Untagged";
        Scene ownScene;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            ownScene = SceneManager.GetActiveScene();
            bool rect = components.Contains(typeof(RectTransform));
            transformComponent = rect ? new RectTransform() : new Transform();
            transformComponent.Attach(this);
            this.components.Add(transformComponent);
            foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }
        /// <summary>Builds an empty object for Instantiate: no components yet, and not in any scene list until placed.</summary>
        internal GameObject(string name, bool forClone) { this.name = name; }

        public Transform transform => transformComponent;
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transformComponent.parent == null || transformComponent.parent.gameObject.activeInHierarchy);
        public Scene scene { get => transformComponent.parent == null ? ownScene : transformComponent.root.gameObject.scene; internal set => ownScene = value; }
        internal override bool IsFindable => activeInHierarchy;
        public bool CompareTag(string value) => tag == value;

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool before = activeInHierarchy;
            active = value;
            bool after = activeInHierarchy;
            if (before != after) Lifecycle.ActivationChanged(this, after);
        }

        internal void SetActiveSilently(bool value) { active = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && !(transformComponent is RectTransform))
            {
                var rect = new RectTransform();
                rect.Attach(this);
                rect.TakeOver(transformComponent);
                components[components.IndexOf(transformComponent)] = rect;
                transformComponent.destroyed = true; live.Remove(transformComponent);
                transformComponent = rect;
                return rect;
            }
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            if (activeInHierarchy) Lifecycle.Wake(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (!c.destroyed && c is T t) found.Add(t);
            foreach (Transform child in go.transformComponent.children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }
        /// <summary>
        /// Unity's overload without includeInactive returns only components on active GameObjects,
        /// but this stub returns the first match up the parents whether they are active or not.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transformComponent; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// Unity also accepts a path with '/' to find a child by its place in the hierarchy, while
        /// this stub compares the whole string with each object's name.
        /// </summary>
        public static GameObject Find(string name) => live.OfType<GameObject>().FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == name);

        internal bool destroying;
        internal override void DestroyNow()
        {
            if (destroyed || destroying) return;
            destroying = true;
            if (activeInHierarchy) Lifecycle.ActivationChanged(this, false, true);
            foreach (Transform child in transformComponent.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) c.DestroyNow();
            if (transformComponent.parent != null) transformComponent.parent.children.Remove(transformComponent);
            base.DestroyNow();
        }
        internal override Object CloneAsset() => throw new InvalidOperationException();
    }

    public class Component : Object
    {
        GameObject owner;
        internal void Attach(GameObject go) { owner = go; }
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner == null ? base.name : owner.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string value) => owner.tag == value;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        internal override bool IsFindable => owner != null && owner.activeInHierarchy && (!(this is Behaviour b) || b.enabled);

        /// <summary>Runs first when the component is destroyed; the game's updatables mark themselves here.</summary>
        internal virtual void BeforeDestroy() { }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            BeforeDestroy();
            // Unity refuses to destroy a Transform on its own and logs an error, but this stub
            // destroys the whole GameObject instead.
            if (this is Transform && owner != null && !owner.destroyed && !owner.destroying) { owner.DestroyNow(); return; }
            if (Lifecycle.IsAwake(this) && owner != null && owner.activeInHierarchy && this is Behaviour b && b.enabled) Lifecycle.Send(this, "OnDisable");
            if (Lifecycle.IsAwake(this)) Lifecycle.Send(this, "OnDestroy");
            owner?.components.Remove(this);
            Lifecycle.Forget(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject != null && gameObject.activeInHierarchy && Lifecycle.IsAwake(this))
                    Lifecycle.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => isEnabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
        public void Invoke(string methodName, float time) => StartCoroutine(Delayed(methodName, time));
        IEnumerator Delayed(string methodName, float time) { yield return new WaitForSeconds(time); Lifecycle.Send(this, methodName); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner; readonly IEnumerator routine; internal bool done; float resumeAt;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
        internal void Step()
        {
            if (done || Time.time < resumeAt) return;
            // Unity stops coroutines when the GameObject is deactivated but not when the behaviour
            // is only disabled, while this stub ends the coroutine in both cases.
            if (owner == null || !owner.isActiveAndEnabled) { done = true; return; }
            if (!routine.MoveNext()) { done = true; return; }
            // Unity makes a coroutine that yields another Coroutine wait until that one finishes,
            // but this stub waits only on WaitForSeconds and resumes one frame later for any other
            // yielded value.
            if (routine.Current is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
        }
    }

    /// <summary>Sends Unity's messages to components, by name, private ones included, and tracks who is awake and started.</summary>
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly HashSet<Component> awake = new HashSet<Component>();
        internal static readonly List<MonoBehaviour> unstarted = new List<MonoBehaviour>();

        internal static bool IsAwake(Component c) => awake.Contains(c);
        internal static void Forget(Component c) { awake.Remove(c); if (c is MonoBehaviour m) unstarted.Remove(m); }

        internal static bool Send(Component target, string message)
        {
            MethodInfo method = Find(target.GetType(), message);
            if (method == null) return false;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return true;
        }
        internal static MethodInfo Find(Type type, string message)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                    found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = found;
                return found;
            }
        }

        /// <summary>Awake, then OnEnable when enabled; the component's object is active in the hierarchy.</summary>
        internal static void Wake(Component c)
        {
            if (awake.Add(c))
            {
                if (c is MonoBehaviour m) unstarted.Add(m);
                Send(c, "Awake");
            }
            if (!c.destroyed && c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
        }

        internal static void ActivationChanged(GameObject go, bool nowActive, bool destroying = false)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (c.destroyed) continue;
                if (nowActive) Wake(c);
                else if (awake.Contains(c) && c is Behaviour b && b.enabled) Send(c, "OnDisable");
            }
            foreach (Transform child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) ActivationChanged(child.gameObject, nowActive, destroying);
        }
    }

    /// <summary>
    /// The host's frame loop: Start for new behaviours, Update, coroutines, LateUpdate, then the
    /// destructions that Destroy queued. Time advances by the frame's delta.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<(Object target, float at)> pendingDestroy = new List<(Object, float)>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            RunStarts();
            foreach (MonoBehaviour m in Active()) if (m.isActiveAndEnabled) Lifecycle.Send(m, "Update");
            foreach (Coroutine c in coroutines.ToArray()) c.Step();
            coroutines.RemoveAll(c => c.done);
            foreach (MonoBehaviour m in Active()) if (m.isActiveAndEnabled) Lifecycle.Send(m, "LateUpdate");
            FlushDestroyed();
        }

        internal static void RunStarts()
        {
            foreach (MonoBehaviour m in Lifecycle.unstarted.ToArray())
            {
                if (m.destroyed || !m.isActiveAndEnabled) continue;
                Lifecycle.unstarted.Remove(m);
                Lifecycle.Send(m, "Start");
            }
        }

        static MonoBehaviour[] Active() => Object.live.OfType<MonoBehaviour>().Where(m => !m.destroyed && Lifecycle.IsAwake(m)).ToArray();

        /// <summary>Carries out every Destroy whose delay has passed.</summary>
        public static void FlushDestroyed()
        {
            var due = pendingDestroy.Where(p => p.at <= Time.time).ToList();
            pendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var (target, _) in due) if (!target.destroyed) target.DestroyNow();
        }
    }

    /// <summary>Instantiate: clones a hierarchy with its components and serialized fields, pointing references inside it at the clones.</summary>
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, Vector3? position, Quaternion? rotation, bool worldPositionStays = false)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return original.CloneAsset();

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = Build(source, map);
            root.name = source.name + "(Clone)";
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from) CopyFields(from, (Component)pair.Value, map);
            root.scene = SceneManager.GetActiveScene();
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            if (root.activeInHierarchy) Lifecycle.ActivationChanged(root, true);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject Build(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, true) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            copy.SetActiveSilently(source.activeSelf);
            map[source] = copy;
            foreach (Component c in source.components)
            {
                if (c.destroyed) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.Attach(copy);
                copy.components.Add(clone);
                if (c is Transform t) copy.transformComponent = (Transform)clone;
                map[c] = clone;
            }
            foreach (Transform child in source.transform.children)
            {
                GameObject childCopy = Build(child.gameObject, map);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] SerializedFields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var fields = new List<FieldInfo>();
                bool engine = !typeof(MonoBehaviour).IsAssignableFrom(type);
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsInitOnly && !f.IsNotSerialized && (engine || f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NoCloneAttribute)))
                            fields.Add(f);
                return fieldCache[type] = fields.ToArray();
            }
        }

        static void CopyFields(Component from, Component to, Dictionary<object, object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
            foreach (FieldInfo f in SerializedFields(from.GetType()))
            {
                object value = f.GetValue(from);
                if (Copyable(f.FieldType, value)) f.SetValue(to, CopyValue(value, map));
            }
        }

        static bool Copyable(Type type, object value)
        {
            if (value == null) return true;
            if (type.IsValueType || type == typeof(string) || typeof(Object).IsAssignableFrom(type) || value is Object) return true;
            if (type.IsArray) return true;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return true;
            return type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(type);
        }

        static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                // Unity's serializer never leaves a field of a [Serializable] class null and gives
                // the clone a new instance, while this stub copies the null.
                case null: return null;
                case Object o: return map.TryGetValue(o, out object mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    {
                        var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map), i);
                        return copy;
                    }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list) copy.Add(CopyValue(item, map));
                        return copy;
                    }
            }
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum) return value;
            if (!type.IsDefined(typeof(SerializableAttribute), false)) return value;
            object clone = type.IsValueType ? value : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized) f.SetValue(clone, CopyValue(f.GetValue(value), map));
            return clone;
        }
    }

    /// <summary>Marks engine bookkeeping fields that Instantiate rebuilds rather than copies.</summary>
    [AttributeUsage(AttributeTargets.Field)] internal sealed class NoCloneAttribute : Attribute { }
}
