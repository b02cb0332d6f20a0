// Stands in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public class Object
    {
        private static int _lastId;
        private int _id = ++_lastId;
        internal bool destroyed;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;

        /// <summary>Destroyed objects compare equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool deadA = Dead(a), deadB = Dead(b);
            if (deadA || deadB) return deadA && deadB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>
        /// Compares references only, so a destroyed object is not Equal to null here, while Unity's
        /// Equals follows the == rules and treats it as null.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;
        public override string ToString() => (name ?? "") + " (" + GetType().FullName + ")";

        /// <summary>A copy of this object for Instantiate; containers it owns are copied too.</summary>
        internal virtual Object Copy()
        {
            Object copy = (Object)MemberwiseClone();
            copy._id = ++_lastId;
            return copy;
        }

        /// <summary>Takes the object away at once (Unity waits for the end of the frame; nothing here needs that).</summary>
        public static void Destroy(Object obj)
        {
            if (!Dead(obj)) obj.Kill();
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        /// <summary>
        /// Empty here, whereas Unity marks the object so it survives loading another scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void Kill() { destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.Copy();
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            GameObject clone = GameObject.CopyTree(source, map);
            clone.name = source.name + "(Clone)";
            foreach (Object copy in map.Values)
                if (copy is Component component) component.Remap(map);
            if (parent != null) clone.transform.SetParent(parent, instantiateInWorldSpace);
            clone.Wake();
            return (T)map[original];
        }
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public int layer;
        public Transform transform { get; private set; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        /// <summary>stand-in only: a GameObject with components, as a scene file would give.</summary>
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        /// <summary>The first active object with this name.</summary>
        public static GameObject Find(string name)
        {
            // Compares the whole name only, while Unity's Find also accepts a path with slashes
            // through the hierarchy.
            foreach (GameObject found in Engine.Roots)
                if (!found.destroyed && found.activeInHierarchy && found.name == name) return found;
            return null;
        }

        public bool activeSelf => _active;

        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activation only wakes behaviours not yet awoken; unlike Unity, no OnEnable or OnDisable
        /// is sent on either change.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value) Wake();
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            Engine.Register(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour) behaviour.Wake();
            return component;
        }

        /// <summary>Calls Awake on every behaviour below that is active and has not woken yet.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in components.ToArray())
                if (component is MonoBehaviour behaviour && !behaviour.destroyed) behaviour.Wake();
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Wake();
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
                if (type.IsInstanceOfType(component)) return component;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component component in components)
                if (component.GetType().Name == type) return component;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component component in components)
                if (component is T match) found.Add(match);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        /// <summary>Depth first, in tree order, this object first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component component in components)
                if (component is T match) found.Add(match);
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.Collect(found, includeInactive);
        }

        /// <summary>
        /// Parents are searched whether or not they are active, whereas Unity's form without
        /// includeInactive returns only components on active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void Remove(Component component)
        {
            components.Remove(component);
        }

        internal override void Kill()
        {
            if (destroyed) return;
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.Kill();
            foreach (Component component in components.ToArray())
                if (!(component is Transform)) component.Kill();
            transform.SetParent(null, true);
            transform.destroyed = true;
            base.Kill();
        }

        /// <summary>A copy of this tree for Instantiate: objects, then components, each source mapped to its copy.</summary>
        internal static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, _active = source._active };
            copy.hideFlags = source.hideFlags;
            map[source] = copy;
            map[source.transform] = copy.transform;
            Transform t = copy.transform;
            t.localPosition = source.transform.localPosition;
            t.localRotation = source.transform.localRotation;
            t.localScale = source.transform.localScale;
            foreach (Component component in source.components)
            {
                if (component is Transform) continue;
                var clone = (Component)component.Copy();
                clone.Cloned();
                copy.Attach(clone);
                map[component] = clone;
            }
            for (int i = 0; i < source.transform.childCount; i++)
                CopyTree(source.transform.GetChild(i).gameObject, map).transform.SetParent(t, false);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set { if (gameObject != null) gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        /// <summary>Called on a fresh copy made by Instantiate, before references are remapped.</summary>
        internal virtual void Cloned() { }

        /// <summary>Points references into the copied tree at their copies: fields, arrays and lists.</summary>
        internal virtual void Remap(Dictionary<Object, Object> map)
        {
            for (Type type = GetType(); type != typeof(Component); type = type.BaseType)
            {
                // Every instance field is walked, private and unserialized ones too, and
                // MemberwiseClone has already copied them all, while Unity copies and remaps only
                // serialized fields and leaves the others at their defaults.
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(this);
                    if (value is Object o)
                    {
                        if (map.TryGetValue(o, out Object mapped)) field.SetValue(this, mapped);
                    }
                    else if (value is Array array && typeof(Object).IsAssignableFrom(field.FieldType.GetElementType()))
                    {
                        var copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy.GetValue(i) is Object item && map.TryGetValue(item, out Object mapped)) copy.SetValue(mapped, i);
                        field.SetValue(this, copy);
                    }
                    else if (value is IList list && field.FieldType.IsGenericType
                             && typeof(Object).IsAssignableFrom(field.FieldType.GetGenericArguments()[0]))
                    {
                        var copy = (IList)Activator.CreateInstance(field.FieldType);
                        foreach (object item in list)
                            copy.Add(item is Object o2 && map.TryGetValue(o2, out Object mapped) ? mapped : item);
                        field.SetValue(this, copy);
                    }
                }
            }
        }

        internal override void Kill()
        {
            if (destroyed) return;
            gameObject?.Remove(this);
            Engine.Unregister(this);
            base.Kill();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag here: turning it on or off calls no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>Unity calls Awake, Start, FixedUpdate, Update, LateUpdate, OnGUI and OnDestroy by name.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            Engine.Call(this, "Awake");
        }

        internal override void Cloned()
        {
            awoken = false;
            started = false;
        }

        internal override void Kill()
        {
            if (destroyed) return;
            bool wasAwake = awoken;
            base.Kill();
            if (wasAwake) Engine.Call(this, "OnDestroy");
        }
    }
}
