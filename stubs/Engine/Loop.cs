// Stand-in for the host engine (Unity), not its code: the player loop, behaviour messages and cloning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>The loop the host drives: one Step per frame.</summary>
    public static class Engine
    {
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static MonoBehaviour[] ordered;
        static double frameTime, fixedTime;

        /// <summary>Exceptions that behaviour messages threw; the loop logs them and goes on, as the engine does.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        public static float FrameTime => (float)frameTime;
        public static float FixedTime => (float)fixedTime;
        public static float FrameDelta { get; private set; }
        public static bool InFixedStep { get; private set; }

        public static IEnumerable<GameObject> Objects => objects.Where(o => o).ToArray();
        internal static IEnumerable<MonoBehaviour> Behaviours => behaviours.Where(b => b).ToArray();

        internal static void Register(GameObject go) => objects.Add(go);
        internal static void Unregister(GameObject go) => objects.Remove(go);
        internal static void Track(MonoBehaviour behaviour) { behaviours.Add(behaviour); ordered = null; }

        internal static void Added(Component component)
        {
            if (component is MonoBehaviour behaviour && behaviour.gameObject.activeInHierarchy) Wake(behaviour);
        }

        static void Wake(MonoBehaviour behaviour)
        {
            if (!behaviour.awoken) { behaviour.awoken = true; Send(behaviour, "Awake"); }
            if (behaviour && behaviour.isActiveAndEnabled && !behaviour.onEnableCalled)
            {
                behaviour.onEnableCalled = true;
                Send(behaviour, "OnEnable");
            }
        }

        static void Sleep(MonoBehaviour behaviour)
        {
            if (!behaviour.onEnableCalled) return;
            behaviour.onEnableCalled = false;
            Send(behaviour, "OnDisable");
        }

        internal static void ActivationChanged(GameObject go)
        {
            bool active = go.activeInHierarchy;
            void Walk(GameObject current)
            {
                if (active && !current.activeSelf) return;
                foreach (var behaviour in current.components.OfType<MonoBehaviour>().ToArray())
                {
                    if (active) Wake(behaviour);
                    else { Sleep(behaviour); behaviour.coroutines.Clear(); }
                }
                foreach (var child in current.transform.children.ToArray()) Walk(child.gameObject);
            }
            Walk(go);
        }

        internal static void EnabledChanged(Behaviour component)
        {
            if (!(component is MonoBehaviour behaviour) || !behaviour.gameObject.activeInHierarchy) return;
            if (behaviour.enabled) Wake(behaviour); else Sleep(behaviour);
        }

        internal static void Detach(Component component)
        {
            if (!(component is MonoBehaviour behaviour)) return;
            Sleep(behaviour);
            if (behaviour.awoken) Send(behaviour, "OnDestroy");
            behaviour.coroutines.Clear();
            behaviours.Remove(behaviour);
            ordered = null;
        }

        internal static void QueueDestroy(Object obj) { if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj); }

        static MethodInfo Find(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out var method)) return method;
            for (var t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, message)] = method;
        }

        static void Send(MonoBehaviour behaviour, string message)
        {
            var method = Find(behaviour.GetType(), message);
            if (method == null) return;
            try
            {
                var result = method.Invoke(behaviour, null);
                if (result is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }

        static void Report(Exception e)
        {
            Errors.Add(e);
            Console.Error.WriteLine("Exception: " + e);
        }

        static int Order(Type type)
        {
            if (!orders.TryGetValue(type, out int order))
                orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            return order;
        }

        static MonoBehaviour[] Ordered() => ordered ??= behaviours.OrderBy(b => Order(b.GetType())).ToArray();

        static void Broadcast(string message)
        {
            foreach (var behaviour in Ordered())
                if (behaviour && behaviour.started && behaviour.isActiveAndEnabled) Send(behaviour, message);
        }

        static void RunStarts()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (var behaviour in Ordered())
                {
                    if (!behaviour || behaviour.started || !behaviour.awoken || !behaviour.isActiveAndEnabled) continue;
                    behaviour.started = any = true;
                    Send(behaviour, "Start");
                }
            }
        }

        /// <summary>One frame: the fixed steps it covers, Start, Update, coroutines, LateUpdate, UI meshes, destroys.</summary>
        public static void Step(float deltaTime)
        {
            FrameDelta = deltaTime;
            RunStarts();
            double target = frameTime + deltaTime;
            // Runs every fixed step the frame covers, with no upper limit; Unity caps the catch-up
            // with Time.maximumDeltaTime.
            while (fixedTime + Time.fixedDeltaTime <= target + 1e-6)
            {
                fixedTime += Time.fixedDeltaTime;
                InFixedStep = true;
                try { Broadcast("FixedUpdate"); }
                finally { InFixedStep = false; }
                RunStarts();
            }
            frameTime = target;
            RunStarts();
            Broadcast("Update");
            foreach (var behaviour in Ordered())
            {
                if (!behaviour || !behaviour.gameObject.activeInHierarchy) continue;
                // Yielded values are ignored and each routine resumes once a frame, so a yielded
                // wait instruction delays nothing here, whereas Unity waits on it.
                foreach (var routine in behaviour.coroutines.ToArray())
                {
                    bool more;
                    try { more = routine.MoveNext(); } catch (Exception e) { Report(e); more = false; }
                    if (!more) behaviour.coroutines.Remove(routine);
                }
            }
            Broadcast("LateUpdate");
            UnityEngine.UI.Graphic.RebuildDirty();
            FlushDestroys();
        }

        /// <summary>Frames of the given length until the time has passed.</summary>
        public static void Run(float seconds, float frame = 0.02f)
        {
            for (double end = frameTime + seconds - 1e-6; frameTime < end;) Step(frame);
        }

        public static void FlushDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                var batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var obj in batch) if (obj) obj.DestroyNow();
            }
        }

        /// <summary>Destroys every scene object that was not kept across loads (prefabs and DontDestroyOnLoad stay).</summary>
        public static void ClearScene()
        {
            foreach (var go in objects.ToArray())
                if (go && go.transform.parent is null && !go.persistent) go.DestroyNow();
            pendingDestroy.Clear();
        }
    }

    /// <summary>Instantiate's copy: a whole hierarchy with its components' serialized fields.</summary>
    internal static class Cloning
    {
        internal static object Create(Type type) => Activator.CreateInstance(type, true);

        internal static Object Instantiate(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (original is GameObject go) return Hierarchy(go, go.name + "(Clone)", parent, position, rotation);
            // Any other object, a Component included, is copied alone here, and without its name,
            // since CopyFields stops before Object's own fields; Unity copies a component's whole
            // game object and names a clone after its original plus "(Clone)".
            return original.CloneAsset();
        }

        internal static GameObject Hierarchy(GameObject source, string name, Transform parent, Vector3? position = null, Quaternion? rotation = null)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject Copy(GameObject original, Transform under)
            {
                var copy = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
                copy.SetActive(false);
                copy.layer = original.layer;
                copy.hideFlags = original.hideFlags;
                if (under is not null) copy.transform.SetParent(under, false);
                map[original] = copy;
                map[original.transform] = copy.transform;
                pairs.Add((original.transform, copy.transform));
                foreach (var component in original.components.Skip(1))
                {
                    var made = (Component)Create(component.GetType());
                    made.owner = copy;
                    copy.components.Add(made);
                    if (made is MonoBehaviour behaviour) Engine.Track(behaviour);
                    map[component] = made;
                    pairs.Add((component, made));
                }
                foreach (var child in original.transform.children.ToArray()) Copy(child.gameObject, copy.transform);
                if (under is not null) copy.SetActive(original.activeSelf);
                return copy;
            }
            var root = Copy(source, null);
            root.name = name;
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            if (parent is not null) root.transform.SetParent(parent, false);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            root.SetActive(source.activeSelf);
            return root;
        }

        static bool Serialized(FieldInfo field) =>
            !field.IsStatic && !field.IsInitOnly && !typeof(Delegate).IsAssignableFrom(field.FieldType) &&
            !field.IsDefined(typeof(NonSerializedAttribute)) &&
            (field.IsPublic || field.IsDefined(typeof(SerializeField)));

        internal static Object CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(field)) field.SetValue(to, Remap(field.GetValue(from), map));
            return to;
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object obj: return map != null && map.TryGetValue(obj, out var copy) ? copy : obj;
                case string _: return value;
                case Array array:
                    var result = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) result.SetValue(Remap(array.GetValue(i), map), i);
                    return result;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var copied = (IList)Create(value.GetType());
                    foreach (var item in list) copied.Add(Remap(item, map));
                    return copied;
            }
            var type = value.GetType();
            // Other reference values stay shared between original and copy here; Unity gives a
            // clone its own copies of serializable plain classes and does not carry dictionaries
            // over.
            if (!type.IsValueType || type.IsPrimitive || type.IsEnum) return value;
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (Serialized(field) && !field.FieldType.IsPrimitive) field.SetValue(value, Remap(field.GetValue(value), map));
            return value;
        }
    }
}
