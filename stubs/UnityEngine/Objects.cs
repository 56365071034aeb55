// Stand-in for the engine's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's object model: every constructed Object is kept in a static list until
    /// destroyed, and destroyed objects compare equal to null and convert to false. Instantiate
    /// rebuilds a GameObject hierarchy with fresh component instances, then copies their serialized
    /// fields, redirecting references that point inside the copied hierarchy to their copies.
    /// Activation, enabling, destruction and coroutines are passed on to EngineLoop.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int nextId;
        internal static readonly List<Object> Live = new();
        [NonSerialized] private readonly int instanceId = ++nextId;
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName = string.Empty;
        public HideFlags hideFlags;

        public Object() { Live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value ?? string.Empty; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name;

        public static implicit operator bool(Object value) => !ReferenceEquals(value, null) && !value.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => instanceId;

        public static T Instantiate<T>(T original) where T : Object => Cloning.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloning.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Cloning.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Cloning.Clone(original, null, false, new Pose(position, rotation));

        public static void Destroy(Object target, float delay = 0) { if (target) EngineLoop.ScheduleDestroy(target, delay); }
        public static void DestroyImmediate(Object target) { if (target) EngineLoop.DestroyNow(target); }
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.sceneHandle = SceneManager.DontDestroyScene;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live.OfType<T>().Where(item => item && InLiveScene(item)).ToArray();

        private static bool InLiveScene(Object item)
        {
            GameObject go = item as GameObject ?? (item as Component)?.gameObject;
            return go != null && !go.IsAsset && go.activeInHierarchy
                && (item is not Behaviour behaviour || behaviour.enabled);
        }

        internal virtual void MarkDestroyed() { destroyed = true; Live.Remove(this); }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This stub only constructs the instance, unlike Unity, where CreateInstance also calls
        /// Awake and OnEnable on the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new();
        [NonSerialized] internal bool asset;
        [NonSerialized] internal int sceneHandle = SceneManager.ActiveHandle;
        [NonSerialized] private bool active = true;
        [NonSerialized] private Transform ownTransform;
        public int layer;
        /// <summary>
        /// Any string can be assigned as a tag in this stub, unlike Unity, which throws when the
        /// tag is not defined in the tag manager.
        /// </summary>
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            bool rect = types.Contains(typeof(RectTransform));
            ownTransform = rect ? new RectTransform() : new Transform();
            Attach(ownTransform);
            foreach (Type type in types) if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            ownTransform = rect ? new RectTransform() : new Transform();
            Attach(ownTransform);
        }

        public Transform transform => ownTransform;
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (ownTransform.parent == null || ownTransform.parent.gameObject.activeInHierarchy);
        internal bool IsAsset => transform.root.gameObject.asset;
        internal bool InScene => !destroyed && !IsAsset;
        public Scene scene => new(IsAsset ? 0 : transform.root.gameObject.sceneHandle);

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) EngineLoop.ActiveChanged(this, activeInHierarchy);
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            component.OnAdded();
            if (InScene && activeInHierarchy) EngineLoop.Awaken(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(item => (item as Object));
        public Component GetComponent(Type type) => components.FirstOrDefault(item => item && type.IsInstanceOfType(item));
        public T[] GetComponents<T>() => components.OfType<T>().Where(item => (item as Object)).ToArray();
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.GetComponents<T>());
            foreach (Transform child in node.children.ToArray()) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform node = transform; node; node = node.parent)
            {
                T found = node.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void MarkDestroyed()
        {
            base.MarkDestroyed();
            foreach (Component component in components) component.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner ? owner.name : base.name; set { if (owner) owner.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        /// <summary>Engine-side set-up when the component joins a GameObject (required companions).</summary>
        internal virtual void OnAdded() { }
    }

    public class Behaviour : Component
    {
        [NonSerialized] internal bool awoken, started;
        private bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (awoken && owner && owner.InScene && owner.activeInHierarchy)
                    EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
                EnabledChanged();
            }
        }
        public bool isActiveAndEnabled => isEnabled && owner && owner.activeInHierarchy && !destroyed;
        internal virtual void EnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.stopped = true; }
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> frames = new();
        internal MonoBehaviour owner;
        internal object waiting;
        internal bool stopped, done;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float seconds;
        private float until = -1;
        public WaitForSecondsRealtime(float time) { seconds = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + seconds;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1;
                return false;
            }
        }
    }

    /// <summary>Copies an object hierarchy the way the engine's serializer would.</summary>
    internal static class Cloning
    {
        internal static T Clone<T>(T original, Transform parent, bool worldPositionStays, Pose? pose) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is not GameObject && original is not Component)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject clone = Shell(source, map);
            clone.name = source.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
                if (pair.Key is Component from) CopyFields(from, pair.Value, map);
            Transform root = clone.transform;
            if (pose.HasValue) { root.localPosition = pose.Value.position; root.localRotation = pose.Value.rotation; }
            if (parent) root.SetParent(parent, worldPositionStays);
            if (clone.InScene && clone.activeInHierarchy) EngineLoop.ActiveChanged(clone, true);
            return (T)map[original];
        }

        private static GameObject Shell(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name, source.transform is RectTransform)
            { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            map[source] = copy;
            map[source.transform] = copy.transform;
            if (!source.activeSelf) copy.SetActive(false);
            foreach (Component component in source.components)
            {
                if (component is Transform || !component) continue;
                var added = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(added);
                map[component] = added;
            }
            foreach (Transform child in source.transform.children)
                Shell(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                bool engine = type.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || field.IsInitOnly || field.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute)) && !engine) continue;
                    if (!engine && !field.IsPublic && !field.IsDefined(typeof(SerializeField))) continue;
                    field.SetValue(to, Map(field.GetValue(from), map));
                }
            }
        }

        private static object Map(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object item: return map.TryGetValue(item, out Object mapped) ? mapped : item;
                case Array array:
                    var copy = (Array)array.Clone();
                    if (!array.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(Map(copy.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var result = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object element in list) result.Add(Map(element, map));
                    return result;
                default: return value;
            }
        }
    }
}
