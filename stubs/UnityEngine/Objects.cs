// Stand-in for the Unity engine's object model (UnityEngine): Object, GameObject, Component, Transform,
// MonoBehaviour with its messages and coroutines, Instantiate/Destroy and Resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => id;
        public override string ToString() => name;

        public static implicit operator bool(Object value) => !ReferenceEquals(value, null) && !value.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => id;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Engine.Clone(original, position, rotation);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => Engine.Clone(original, null, null, parent);

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object target) { if (target) Engine.QueueDestroy(target); }
        public static void DestroyImmediate(Object target) { if (target) Engine.DestroyNow(target); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        public int layer;
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Engine.Attach(this, transform);
            Engine.Register(this);
            foreach (Type type in components.Where(t => t != typeof(RectTransform) && t != typeof(Transform))) AddComponent(type);
        }

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            // Deactivating sends no OnDisable here. Wake also skips components it has already
            // awakened, so reactivating runs no second OnEnable. Unity sends OnDisable and
            // OnEnable on every change.
            if (value) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Engine.Attach(this, component);
            if (activeInHierarchy) Engine.Wake(this);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => Engine.Hierarchy(this).Where(go => includeInactive || go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (Transform current = transform; current != null; current = current.parent)
            {
                T found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Transform : Component
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentValue; set => SetParent(value); }

        /// <summary>World position; a child keeps its offset from its parent (rotation and scale are not composed).</summary>
        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.position + localPosition;
            set => localPosition = parentValue == null ? value : value - parentValue.position;
        }
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
            if (gameObject.activeInHierarchy) Engine.Wake(gameObject);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, anchoredPosition, sizeDelta;
        /// <summary>
        /// The size comes from sizeDelta alone. In Unity it also adds the parent's size times
        /// (anchorMax - anchorMin), so the two agree only when the anchors coincide.
        /// </summary>
        public Rect rect => new Rect(sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field, so changing it sends nothing. Unity's enabled property sends
        /// OnEnable or OnDisable when it changes.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal float WaitUntil;
        internal bool Finished;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>
        /// Only GameObjects and components from the live scene list are found. Unity's version also
        /// returns loaded assets and other objects outside the scene.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Engine.AllGameObjects().SelectMany(go => go.components.OfType<T>().Concat(go is T self ? new[] { self } : Array.Empty<T>())).ToArray();
    }

    /// <summary>
    /// The engine's player loop. Unity has no public call for it; the host steps frames with
    /// <see cref="Step"/>.
    /// </summary>
    public static class Engine
    {
        private static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly HashSet<Component> awakened = new HashSet<Component>();
        private static readonly HashSet<Component> started = new HashSet<Component>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static IEnumerable<GameObject> AllGameObjects() => gameObjects.Where(go => !go.destroyed).ToArray();
        /// <summary>Host-facing: the objects at the top of the scene.</summary>
        public static GameObject[] AllRootObjects() => gameObjects.Where(go => !go.destroyed && go.transform.parent == null).ToArray();
        internal static void Register(GameObject go) => gameObjects.Add(go);

        internal static void Attach(GameObject go, Component component)
        {
            component.gameObject = go;
            go.components.Add(component);
        }

        internal static IEnumerable<GameObject> Hierarchy(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.transform.children.ToArray())
                foreach (GameObject go in Hierarchy(child.gameObject)) yield return go;
        }

        /// <summary>Runs Awake and OnEnable for every component that has just become active in the hierarchy.</summary>
        internal static void Wake(GameObject root)
        {
            foreach (GameObject go in Hierarchy(root).ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component component in go.components.ToArray())
                {
                    if (component.destroyed || !awakened.Add(component)) continue;
                    Send(component, "Awake");
                    if (!component.destroyed && (!(component is Behaviour b) || b.enabled)) Send(component, "OnEnable");
                }
            }
        }

        internal static void Send(Component component, string message)
        {
            MethodInfo method = Message(component.GetType(), message);
            if (method == null) return;
            // A message that throws is rethrown, wrapped, and ends the frame, whereas Unity logs
            // the exception and goes on to the next call. A message that returns IEnumerator, such
            // as a coroutine Start, only creates the iterator here, so its body never runs. Unity
            // starts such a method as a coroutine.
            try { method.Invoke(component, null); }
            catch (TargetInvocationException e) { throw new Exception(component.GetType().Name + "." + message + " failed: " + e.InnerException?.Message, e.InnerException); }
        }

        private static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type current = type; current != null && found == null; current = current.BaseType)
                found = current.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = found;
        }

        internal static T Clone<T>(T original, Vector3? position, Quaternion? rotation, Transform parent = null) where T : Object
        {
            if (!original) throw new ArgumentException("The object to instantiate is null.");
            if (original is Component component)
            {
                GameObject copy = Clone(component.gameObject, position, rotation, parent);
                int index = component.gameObject.components.IndexOf(component);
                return (T)(Object)copy.components[index];
            }
            // Objects that are neither GameObjects nor components come back as the same instance,
            // while Unity's Instantiate returns a new copy of them.
            if (!(original is GameObject source)) return (T)original;
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject root = null;
            foreach (GameObject from in Hierarchy(source))
            {
                GameObject to = new GameObject(from == source ? from.name + "(Clone)" : from.name, from.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
                to.SetActiveSilently(false);
                to.layer = from.layer;
                map[from] = to;
                map[from.transform] = to.transform;
                pairs.Add((from.transform, to.transform));
                if (root == null) root = to;
                else to.transform.SetParentSilently(((GameObject)map[from.transform.parent.gameObject]).transform);
                foreach (Component part in from.components.Where(c => !(c is Transform)))
                {
                    var made = (Component)Activator.CreateInstance(part.GetType(), true);
                    Attach(to, made);
                    map[part] = made;
                    pairs.Add((part, made));
                }
            }
            foreach ((Component from, Component to) in pairs) CopyFields(from, to, map);
            foreach (GameObject from in Hierarchy(source)) ((GameObject)map[from]).SetActiveSilently(from.activeSelf);
            if (parent != null) root.transform.SetParentSilently(parent);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            if (root.activeInHierarchy) Wake(root);
            return (T)(Object)root;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Transform fromTransform)
            {
                var toTransform = (Transform)to;
                toTransform.localPosition = fromTransform.localPosition;
                toTransform.rotation = fromTransform.rotation;
                toTransform.localScale = fromTransform.localScale;
                if (from is RectTransform a && to is RectTransform b) { b.anchorMin = a.anchorMin; b.anchorMax = a.anchorMax; b.anchoredPosition = a.anchoredPosition; b.sizeDelta = a.sizeDelta; }
                return;
            }
            // As in Unity, public and [SerializeField] fields are copied; other fields keep the new
            // instance's initial values.
            for (Type type = from.GetType(); type != null && type != typeof(Component); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute), false) || field.IsInitOnly || (!field.IsPublic && !field.IsDefined(typeof(SerializeField), true))) continue;
                    // Values that are not engine objects, or arrays or lists of them, are copied
                    // by reference. A class instance, collection or dictionary is therefore shared
                    // with the original. Unity serializes such values instead: the copy gets its
                    // own instances, and types it cannot serialize, such as dictionaries, keep
                    // their initial values.
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object unityObject) return map.TryGetValue(unityObject, out Object mapped) ? mapped : value;
            if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }

        private static void SetActiveSilently(this GameObject go, bool value) => go.activeSelfValue = value;

        private static void SetParentSilently(this Transform transform, Transform parent)
        {
            transform.parentValue = parent;
            parent.children.Add(transform);
        }

        internal static void QueueDestroy(Object target) { if (!destroyQueue.Contains(target)) destroyQueue.Add(target); }

        internal static void DestroyNow(Object target)
        {
            if (!target) return;
            if (target is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component component in go.components.ToArray()) if (!(component is Transform)) DestroyNow(component);
                go.transform.parent?.children.Remove(go.transform);
                go.transform.destroyed = true;
                go.destroyed = true;
                gameObjects.Remove(go);
                return;
            }
            if (target is Component part)
            {
                if (part is Transform) { DestroyNow(part.gameObject); return; }
                if (awakened.Remove(part)) Send(part, "OnDestroy");
                started.Remove(part);
                part.gameObject.components.Remove(part);
                part.destroyed = true;
                coroutines.RemoveAll(c => c.Owner == part);
                return;
            }
            target.destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { Owner = owner, Routine = routine };
            Advance(coroutine);
            if (!coroutine.Finished) coroutines.Add(coroutine);
            return coroutine;
        }

        private static void Advance(Coroutine coroutine)
        {
            if (!coroutine.Routine.MoveNext()) { coroutine.Finished = true; return; }
            // Any yielded value other than WaitForSeconds resumes on the next frame. A yielded
            // Coroutine or IEnumerator is not waited on, whereas Unity waits until it finishes.
            coroutine.WaitUntil = coroutine.Routine.Current is WaitForSeconds wait ? Time.time + wait.Seconds : Time.time;
        }

        /// <summary>Runs one frame: Start, FixedUpdate and Update on active behaviours, coroutines, then end-of-frame destruction.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.frameCount++;
            Behaviour[] live = Live();
            foreach (Behaviour behaviour in live)
                if (Runs(behaviour) && started.Add(behaviour)) Send(behaviour, "Start");
            // FixedUpdate runs exactly once per step, whatever deltaTime is. Unity runs it as many
            // times as fixedDeltaTime fits into the elapsed time, which may be zero.
            foreach (Behaviour behaviour in live) if (Runs(behaviour)) Send(behaviour, "FixedUpdate");
            foreach (Behaviour behaviour in live) if (Runs(behaviour)) Send(behaviour, "Update");
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutine.Owner || !coroutine.Owner.gameObject.activeInHierarchy) { coroutines.Remove(coroutine); continue; }
                if (Time.time < coroutine.WaitUntil) continue;
                Advance(coroutine);
                if (coroutine.Finished) coroutines.Remove(coroutine);
            }
            foreach (Behaviour behaviour in live) if (Runs(behaviour)) Send(behaviour, "LateUpdate");
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object target in batch) DestroyNow(target);
            }
            Input.EndFrame();
        }

        private static Behaviour[] Live() => gameObjects.Where(go => go.activeInHierarchy).SelectMany(go => go.components.OfType<Behaviour>()).ToArray();
        private static bool Runs(Behaviour behaviour) => !behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy && awakened.Contains(behaviour);
    }
}
