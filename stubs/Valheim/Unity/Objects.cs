// Stand-in for Unity's object model: UnityEngine.Object, GameObject, Component, Transform,
// Behaviour and MonoBehaviour. Objects live in one process-wide scene; the host's frames drive
// the MonoBehaviour messages (Awake, Start, Update, Invoke) the way Unity's player loop does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// A small scene model in which each GameObject holds its Transform as component zero, and
    /// s_all and Lifecycle track what is alive. Activating an object or parenting it into an active
    /// tree wakes its behaviours. Cloner builds Instantiate copies by first mapping every original
    /// to a new object, then copying fields through that map. Destroyed objects compare equal to
    /// null through the overridden equality.
    /// </summary>
    public enum FindObjectsSortMode { None }

    public class Object
    {
        internal bool _destroyed;
        internal bool _dontDestroy;

        public virtual string name { get; set; } = "";

        // A destroyed object compares equal to null and tests false, as in Unity.
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            return aLive || bLive ? ReferenceEquals(a, b) : true;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override string ToString() => name;

        /// <summary>
        /// The original must be a GameObject, so passing a component throws an invalid cast,
        /// whereas Unity clones that component's object and returns the copied component.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)(Object)Cloner.Clone((GameObject)(Object)original, parent, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)(Object)Cloner.Clone((GameObject)(Object)original, null, position, rotation);

        /// <summary>
        /// Takes effect at once, whereas Unity destroys objects at the end of the frame;
        /// DestroyImmediate is the same call here.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.DestroyTree();
            }
            else if (obj is Component c && c)
            {
                c.gameObject._components.Remove(c);
                c.OnDestroyed();
            }
            else if (obj)
            {
                obj._destroyed = true;
            }
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go)
            {
                go.transform.root.gameObject._dontDestroy = true;
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return GameObject.s_all.Where(go => go && go.activeInHierarchy)
                .SelectMany(go => go._components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        // Every live object, roots and children, in the order made.
        internal static readonly List<GameObject> s_all = new List<GameObject>();

        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;

        public GameObject(string name = "New Game Object", params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            s_all.Add(this);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)_components[0];

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// No OnEnable or OnDisable is ever sent, here or when enabled changes, whereas Unity sends
        /// both.
        /// </summary>
        public void SetActive(bool value)
        {
            if (value == _activeSelf)
            {
                return;
            }
            _activeSelf = value;
            if (value && activeInHierarchy)
            {
                Lifecycle.AwakeTree(this);
            }
        }

        internal void Attach(Component component)
        {
            component._gameObject = this;
            _components.Add(component);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour)
            {
                Lifecycle.Awake(behaviour);
            }
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => Tree(includeInactive).SelectMany(go => go._components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null && (includeInactive || t.gameObject.activeInHierarchy))
                {
                    return found;
                }
            }
            return default;
        }

        // This object and its descendants, depth first; inactive branches only when asked.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                yield break;
            }
            yield return this;
            foreach (Transform child in transform._children.ToList())
            {
                foreach (GameObject go in child.gameObject.Tree(includeInactive))
                {
                    yield return go;
                }
            }
        }

        internal void DestroyTree()
        {
            if (!this)
            {
                return;
            }
            foreach (GameObject go in Tree(true).ToList())
            {
                foreach (Component c in go._components.ToList())
                {
                    c.OnDestroyed();
                }
                go._destroyed = true;
                s_all.Remove(go);
            }
            transform.parent?._children.Remove(transform);
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        public override string name { get => _gameObject.name; set => _gameObject.name = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual void OnDestroyed()
        {
            _destroyed = true;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;

        public Transform root => _parent == null ? this : _parent.root;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = newParent;
            newParent?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (gameObject.activeInHierarchy)
            {
                Lifecycle.AwakeTree(gameObject);
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        /// <summary>
        /// Matches direct children by exact name only, whereas Unity's Find also follows a path
        /// such as a/b.
        /// </summary>
        public Transform Find(string childName) => _children.FirstOrDefault(c => c.name == childName);

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        internal bool _started;

        private class Invocation
        {
            public string Method;
            public float At;
            public float Repeat;
        }

        private readonly List<Invocation> _invokes = new List<Invocation>();

        public void Invoke(string methodName, float time)
            => _invokes.Add(new Invocation { Method = methodName, At = Time.time + time, Repeat = -1f });

        public void InvokeRepeating(string methodName, float time, float repeatRate)
            => _invokes.Add(new Invocation { Method = methodName, At = Time.time + time, Repeat = repeatRate });

        public void CancelInvoke(string methodName) => _invokes.RemoveAll(i => i.Method == methodName);

        internal void RunInvokes()
        {
            foreach (Invocation invocation in _invokes.ToList())
            {
                if (!this || invocation.At > Time.time || !_invokes.Contains(invocation))
                {
                    continue;
                }
                if (invocation.Repeat > 0f)
                {
                    invocation.At += invocation.Repeat;
                }
                else
                {
                    _invokes.Remove(invocation);
                }
                Lifecycle.Send(this, invocation.Method);
            }
        }

        internal override void OnDestroyed()
        {
            bool wasAwake = _awoken && !_destroyed;
            base.OnDestroyed();
            if (wasAwake)
            {
                Lifecycle.Send(this, "OnDestroy");
            }
        }
    }

    // The player loop: wakes behaviours, then each frame starts, updates and runs their invokes.
    internal static class Lifecycle
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void AwakeTree(GameObject root)
        {
            foreach (GameObject go in root.Tree(false).ToList())
            {
                foreach (MonoBehaviour behaviour in go._components.OfType<MonoBehaviour>().ToList())
                {
                    // A script woken by an earlier one may have deactivated this branch.
                    if (go.activeInHierarchy)
                    {
                        Awake(behaviour);
                    }
                }
            }
        }

        internal static void Awake(MonoBehaviour behaviour)
        {
            if (behaviour._awoken || !behaviour)
            {
                return;
            }
            behaviour._awoken = true;
            s_behaviours.Add(behaviour);
            Send(behaviour, "Awake");
        }

        /// <summary>
        /// Only Start, Update and invokes run; FixedUpdate and LateUpdate are never sent, whereas
        /// Unity's loop sends both.
        /// </summary>
        internal static void RunFrame()
        {
            s_behaviours.RemoveAll(b => !b);
            List<MonoBehaviour> now = s_behaviours.ToList();
            foreach (MonoBehaviour b in now.Where(b => b && b.isActiveAndEnabled && !b._started))
            {
                b._started = true;
                Send(b, "Start");
            }
            foreach (MonoBehaviour b in now.Where(b => b && b._started && b.isActiveAndEnabled))
            {
                Send(b, "Update");
            }
            foreach (MonoBehaviour b in now.Where(b => b))
            {
                b.RunInvokes();
            }
        }

        // Calls a message by name on the most derived class that declares it, private or not.
        internal static void Send(MonoBehaviour target, string method)
        {
            Type type = target.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                {
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                s_methods[(type, method)] = info;
            }
            try
            {
                info?.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                // As in Unity, an exception in one script is logged and the frame goes on.
                HostLog.Add("[Error  : Unity] " + e.InnerException);
            }
        }
    }

    // Instantiate: copies a whole tree, each component made anew with its public fields copied.
    internal static class Cloner
    {
        internal static GameObject Clone(GameObject original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyObjects(original, parent, map);
            foreach (KeyValuePair<object, object> pair in map.ToList())
            {
                if (pair.Key is Component from)
                {
                    CopyFields(from, pair.Value, from.GetType(), map);
                }
            }
            copy.name = original.name + "(Clone)";
            if (position.HasValue)
            {
                copy.transform.position = position.Value;
                copy.transform.rotation = rotation.Value;
            }
            if (copy.activeInHierarchy)
            {
                Lifecycle.AwakeTree(copy);
            }
            return copy;
        }

        private static GameObject CopyObjects(GameObject original, Transform parent, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy._activeSelf = original._activeSelf;
            map[original] = copy;
            map[original.transform] = copy.transform;
            Transform from = original.transform, to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            to._parent = parent;
            parent?._children.Add(to);
            foreach (Component component in original._components.Skip(1))
            {
                Component made = (Component)Activator.CreateInstance(component.GetType(), true);
                copy.Attach(made);
                if (component is Behaviour behaviour)
                {
                    ((Behaviour)made).enabled = behaviour.enabled;
                }
                map[component] = made;
            }
            foreach (Transform child in original.transform._children)
            {
                CopyObjects(child.gameObject, to, map);
            }
            return copy;
        }

        private static void CopyFields(object from, object to, Type type, Dictionary<object, object> map)
        {
            // Only public fields are copied, so a private [SerializeField] field keeps its initial
            // value in the copy, whereas Unity copies it.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!field.IsInitOnly)
                {
                    field.SetValue(to, CopyValue(field.GetValue(from), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null:
                case string _:
                    return value;
                case Delegate _:
                    // Events are not serialised, so a copy starts with no listeners.
                    return null;
                case Object obj:
                    return map.TryGetValue(obj, out object mapped) ? mapped : obj;
                case Array array:
                    Array newArray = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++)
                    {
                        newArray.SetValue(CopyValue(array.GetValue(i), map), i);
                    }
                    return newArray;
                // Dictionaries are copied, though Unity does not serialise them, so a Unity clone
                // keeps whatever its field initialiser made.
                case IDictionary dictionary:
                    IDictionary newDictionary = (IDictionary)Activator.CreateInstance(value.GetType());
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        newDictionary[entry.Key] = CopyValue(entry.Value, map);
                    }
                    return newDictionary;
                case IList list:
                    IList newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        newList.Add(CopyValue(item, map));
                    }
                    return newList;
            }
            Type type = value.GetType();
            if (type.IsValueType || !type.IsDefined(typeof(SerializableAttribute), false))
            {
                return value;
            }
            // A plain [Serializable] class is copied deep, as Unity serialises it into the copy.
            object copy = RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, copy, type, map);
            return copy;
        }
    }
}

// The host's log: plug-in loggers and Unity's error output both write here.
internal static class HostLog
{
    internal static readonly List<string> Lines = new List<string>();

    internal static void Add(string line) => Lines.Add(line);
}
