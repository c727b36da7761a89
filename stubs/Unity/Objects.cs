/*
 * Stand-in for Unity's object model: Object with the engine's null rules, GameObject, Component,
 * Behaviour and MonoBehaviour, Instantiate (a deep copy of a GameObject tree) and Destroy. Message
 * methods (Awake, OnEnable, OnDisable, OnDestroy) are found by reflection as the engine does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";

        internal bool destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public override string ToString() => $"{name} ({GetType().FullName})";

        // A destroyed object compares equal to null and tests false, as in the engine.
        private static bool IsNull(Object value) => ReferenceEquals(value, null) || value.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object value) => !IsNull(value);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);

        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            T copy = (T)Copier.Copy(original);
            GameObject root = copy is Component component ? component.gameObject : copy as GameObject;
            if (root != null && parent != null)
            {
                root.transform.SetParent(parent, worldPositionStays);
            }
            root?.Wake();
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Copier.Copy(original);
            GameObject root = copy is Component component ? component.gameObject : copy as GameObject;
            if (root != null)
            {
                root.transform.position = position;
                root.transform.rotation = rotation;
                root.Wake();
            }
            return copy;
        }

        // The engine defers this to the end of the frame; here it takes effect at once.
        public static void Destroy(Object target)
        {
            if (IsNull(target))
            {
                return;
            }
            switch (target)
            {
                case GameObject gameObject:
                    gameObject.DestroyTree();
                    break;
                case Transform transform:
                    // Unity refuses this too, but it only logs an error and carries on. Here the
                    // call throws, so a caller that passes a Transform stops at this line.
                    throw new InvalidOperationException("Can't remove a Transform; destroy its GameObject instead.");
                case Component component:
                    component.gameObject.RemoveComponent(component);
                    component.DestroyComponent();
                    break;
                default:
                    target.destroyed = true;
                    break;
            }
        }

        public static void DestroyImmediate(Object target) => Destroy(target);

        // There is only one scene here, so nothing is unloaded.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>Deep copy of a GameObject tree, remapping references that point inside it.</summary>
        private sealed class Copier
        {
            private readonly Dictionary<object, object> _map = new Dictionary<object, object>(ReferenceComparer.Instance);

            public static Object Copy(Object original)
            {
                GameObject root = original is Component component ? component.gameObject : original as GameObject;
                if (root == null)
                {
                    // A plain asset (mesh, material, texture): its own lists and arrays are copied.
                    Object clone = (Object)FormatterServices.GetUninitializedObject(original.GetType());
                    CopyFields(original, clone, new Copier().Remap);
                    return clone;
                }
                var copier = new Copier();
                copier.Reserve(root);
                foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(copier._map))
                {
                    CopyFields(pair.Key, pair.Value, copier.Remap);
                }
                GameObject rootCopy = (GameObject)copier._map[root];
                rootCopy.transform.parentTransform = null;
                rootCopy.name = root.name + "(Clone)";
                foreach (object copied in copier._map.Values)
                {
                    if (copied is GameObject copiedObject)
                    {
                        GameObject.Track(copiedObject);
                    }
                }
                foreach (Component copied in rootCopy.GetComponentsInChildren<Component>(true))
                {
                    copied.awoken = false;
                    copied.Register();
                }
                return (Object)copier._map[original];
            }

            // Makes an empty copy of every GameObject and component in the tree, so that fields can
            // then be pointed at the copies.
            private void Reserve(GameObject gameObject)
            {
                _map[gameObject] = FormatterServices.GetUninitializedObject(gameObject.GetType());
                foreach (Component component in gameObject.components)
                {
                    _map[component] = FormatterServices.GetUninitializedObject(component.GetType());
                }
                foreach (Transform child in gameObject.transform.children)
                {
                    Reserve(child.gameObject);
                }
            }

            private object Remap(object value)
            {
                if (value == null || value is string || value.GetType().IsValueType || value is Delegate)
                {
                    return value;
                }
                if (_map.TryGetValue(value, out object mapped))
                {
                    return mapped;
                }
                if (value is Object)
                {
                    return value;
                }
                if (value is Array array)
                {
                    Array arrayCopy = (Array)array.Clone();
                    _map[value] = arrayCopy;
                    for (int i = 0; i < arrayCopy.Length; i++)
                    {
                        arrayCopy.SetValue(Remap(array.GetValue(i)), i);
                    }
                    return arrayCopy;
                }
                Type type = value.GetType();
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    IList list = (IList)Activator.CreateInstance(type);
                    _map[value] = list;
                    foreach (object item in (IList)value)
                    {
                        list.Add(Remap(item));
                    }
                    return list;
                }
                if (type.IsSerializable && type.IsClass)
                {
                    // Serialised plain classes are copied by value, as the engine serialises them inline.
                    object copy = FormatterServices.GetUninitializedObject(type);
                    _map[value] = copy;
                    CopyFields(value, copy, Remap);
                    return copy;
                }
                // Any other reference type, such as a dictionary, is shared by the original and
                // the copy. Unity doesn't serialise dictionaries, so a copy made there gets a
                // fresh one from the field initialiser, or null.
                return value;
            }

            private static void CopyFields(object source, object target, Func<object, object> remap)
            {
                for (Type type = source.GetType(); type != null && type != typeof(object); type = type.BaseType)
                {
                    // Every instance field of every class in the chain is copied, private and
                    // non-serialised ones included, into objects whose constructors and field
                    // initialisers never ran. Unity's Instantiate carries over only serialised
                    // fields and leaves the rest as the copy's own initialisers set them. So state
                    // kept in plain private fields survives a copy here but not in the game.
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        field.SetValue(target, remap(field.GetValue(source)));
                    }
                }
            }
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public new bool Equals(object a, object b) => ReferenceEquals(a, b);

            public int GetHashCode(object value) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
        }
    }

    public sealed class GameObject : Object
    {
        // Every GameObject made, so that the scene's roots can be walked (Physics.Raycast does).
        private static readonly List<GameObject> All = new List<GameObject>();

        internal List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            bool rect = Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Attach(rect ? new RectTransform() : new Transform());
            foreach (Type type in components)
            {
                if (type != typeof(Transform) && type != typeof(RectTransform))
                {
                    AddComponent(type);
                }
            }
        }

        internal static List<GameObject> Roots()
        {
            All.RemoveAll(gameObject => gameObject.destroyed);
            return All.FindAll(gameObject => gameObject.transform.parent == null);
        }

        // Copies made by Instantiate are in the scene too.
        internal static void Track(GameObject copy) => All.Add(copy);

        public Transform transform { get; private set; }

        public int layer { get; set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == _activeSelf)
            {
                return;
            }
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (!wasActive && activeInHierarchy)
            {
                Wake();
            }
            else if (wasActive && !activeInHierarchy)
            {
                Notify(this, "OnDisable");
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(RectTransform) && !(transform is RectTransform))
            {
                // The engine swaps the Transform for a RectTransform, keeping its place and children.
                Transform old = transform;
                var rect = new RectTransform();
                components.Remove(old);
                Attach(rect);
                components.Remove(rect);
                components.Insert(0, rect);
                rect.TakePlaceOf(old);
                old.destroyed = true;
                return rect;
            }
            // A plain Transform type comes down this path too. It is attached as a second
            // Transform and becomes the object's transform. Unity refuses to add a Transform and
            // returns null.
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            component.Register();
            if (activeInHierarchy)
            {
                component.Wake();
            }
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is Transform attached)
            {
                transform = attached;
            }
        }

        internal void RemoveComponent(Component component) => components.Remove(component);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component component in components)
            {
                if (type.IsInstanceOfType(component))
                {
                    return component;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result);
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
            {
                return;
            }
            found.AddRange(gameObject.GetComponents<T>());
            foreach (Transform child in gameObject.transform.children)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                if (current.gameObject.activeInHierarchy && current.gameObject.GetComponent(typeof(T)) is T found)
                {
                    return found;
                }
            }
            return default;
        }

        // Awake (once) and OnEnable for every component in the active part of the tree.
        internal void Wake()
        {
            if (!activeInHierarchy)
            {
                return;
            }
            foreach (Component component in components.ToArray())
            {
                component.Wake();
            }
            foreach (Transform child in transform.children.ToArray())
            {
                if (child.gameObject._activeSelf)
                {
                    child.gameObject.Wake();
                }
            }
        }

        private static void Notify(GameObject gameObject, string message)
        {
            foreach (Component component in gameObject.components.ToArray())
            {
                if (component is Behaviour behaviour && behaviour.enabled)
                {
                    Messages.Send(component, message);
                }
            }
            foreach (Transform child in gameObject.transform.children.ToArray())
            {
                if (child.gameObject._activeSelf)
                {
                    Notify(child.gameObject, message);
                }
            }
        }

        internal void DestroyTree()
        {
            if (destroyed)
            {
                return;
            }
            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
            foreach (Component component in components.ToArray())
            {
                component.DestroyComponent();
            }
            transform.parent?.children.Remove(transform);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => gameObject.GetComponentsInChildren(includeInactive, result);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal virtual void Register()
        {
        }

        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Messages.Send(this, "Awake");
            }
            if (this is Behaviour behaviour && behaviour.enabled && !destroyed)
            {
                Messages.Send(this, "OnEnable");
            }
        }

        internal void DestroyComponent()
        {
            if (destroyed)
            {
                return;
            }
            if (this is Behaviour behaviour && behaviour.enabled && awoken && gameObject.activeInHierarchy)
            {
                Messages.Send(this, "OnDisable");
            }
            if (awoken)
            {
                Messages.Send(this, "OnDestroy");
            }
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (value == _enabled)
                {
                    return;
                }
                _enabled = value;
                if (awoken && gameObject.activeInHierarchy)
                {
                    Messages.Send(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        internal override void Register()
        {
            started = false;
            Engine.behaviours.Add(this);
        }
    }

    /// <summary>Calls the engine's message methods (Awake, Update...) by name, public or not.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        public static void Send(object target, string message)
        {
            Type type = target.GetType();
            if (!Cache.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type current = type; current != null && method == null; current = current.BaseType)
                {
                    method = current.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Cache[(type, message)] = method;
            }
            if (method == null)
            {
                return;
            }
            try
            {
                // A Start or other message declared to return IEnumerator is only called here,
                // which creates the enumerator without running its body. Unity runs such a Start
                // as a coroutine.
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // The engine logs an exception from a message and carries on with the next object.
                System.Console.Error.WriteLine(e.InnerException);
            }
        }
    }
}
