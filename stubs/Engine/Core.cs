// Stand-in for the host engine (Unity), not its code: objects, game objects, transforms and behaviours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum RuntimePlatform { LinuxPlayer = 13, WindowsPlayer = 2 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        static int counter;
        readonly int instanceId = System.Threading.Interlocked.Increment(ref counter);
        string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aLive = a, bLive = b;
            if (!aLive || !bLive) return aLive == bLive;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object obj) { if (obj) Engine.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (obj) obj.DestroyNow(); }
        public static void DontDestroyOnLoad(Object obj)
        {
            var go = obj as GameObject ?? (obj as Component)?.gameObject;
            if (go) go.transform.root.gameObject.persistent = true;
        }
        internal virtual void DestroyNow() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => (T)Cloning.Instantiate(original, null, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloning.Instantiate(original, null, position, rotation);
        /// <summary>
        /// Only tracked MonoBehaviours on active objects are found here; Unity also finds other
        /// component types such as Camera or Transform.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Behaviours.OfType<T>()
            .Where(o => o is Component c && c.gameObject.activeInHierarchy).ToArray();

        /// <summary>The copy Instantiate makes of an asset: its serialized fields, with references kept.</summary>
        internal virtual Object CloneAsset() => Cloning.CopyFields(this, (Object)Cloning.Create(GetType()), null);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object here; Unity also sends Awake and OnEnable to a new
        /// ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Cloning.Create(typeof(T));
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform destroys its whole game object here; Unity refuses that with
            // an error.
            if (this is Transform) { owner.DestroyNow(); return; }
            Engine.Detach(this);
            owner.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                Engine.EnabledChanged(this);
            }
        }
        public bool isActiveAndEnabled => enabledValue && owner && owner.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, onEnableCalled;
        internal readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        /// <summary>
        /// Starts even on an inactive object, which Unity refuses with an error, and the returned
        /// Coroutine is not linked to the routine.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) coroutines.Add(routine);
            return new Coroutine();
        }
        public void StopAllCoroutines() => coroutines.Clear();
    }

    public sealed class Coroutine { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        [SerializeField] bool activeSelfValue = true;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            var transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.owner = this;
            components.Add(transform);
            Engine.Register(this);
            foreach (var type in types)
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            bool before = activeInHierarchy;
            activeSelfValue = value;
            if (before != activeInHierarchy) Engine.ActivationChanged(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Cloning.Create(type);
            Attach(component);
            Engine.Added(component);
            return component;
        }
        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) Engine.Track(behaviour);
            // A component that needs another adds it along, as the engine's required components do.
            foreach (var required in RequireComponent.For(component.GetType()))
                if (GetComponent(required) is null) AddComponent(required);
        }

        public T GetComponent<T>() { foreach (var c in components) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                result.AddRange(go.components.OfType<T>());
                foreach (var child in go.transform.children.ToArray()) Walk(child.gameObject);
            }
            Walk(this);
            return result.ToArray();
        }
        /// <summary>
        /// Inactive objects, this one included, are searched too here; Unity's default skips
        /// components on inactive game objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t is not null; t = t.parent)
                foreach (var c in t.gameObject.components) if (c is T found) return found;
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            transform.SetParent(null, false);
            transform.destroyed = true;
            destroyed = true;
            Engine.Unregister(this);
        }
    }

    /// <summary>Components a component type brings along when added.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type type) { this.type = type; }
        public Type type { get; }
        internal static IEnumerable<Type> For(Type type) =>
            type.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>().Select(r => r.type);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentValue;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root => parentValue is null ? this : parentValue.root;
        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, parentValue)) return;
            Vector3 position = this.position; Quaternion rotation = this.rotation; Vector3 scale = lossyScale;
            bool before = gameObject.activeInHierarchy;
            parentValue?.children.Remove(this);
            parentValue = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                this.rotation = rotation;
                this.position = position;
                Vector3 parentScale = newParent is null ? Vector3.one : newParent.lossyScale;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            if (before != gameObject.activeInHierarchy) Engine.ActivationChanged(gameObject);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentValue is null ? local : parentValue.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 lossyScale => parentValue is null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 position
        {
            get => parentValue is null ? localPosition : parentValue.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentValue is null ? value : parentValue.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parentValue is null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue is null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t is not null; t = t.parentValue) if (ReferenceEquals(t, other)) return true;
            return false;
        }
        /// <summary>A child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current is null) return null;
            }
            return current;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100, 100), pivot = new Vector2(.5f, .5f);

        /// <summary>The size: sizeDelta plus the anchors' share of the parent's size.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
                float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * parentSize.x;
                float h = sizeDelta.y + (anchorMax.y - anchorMin.y) * parentSize.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += new Vector2(change.x * (1 - pivot.x), change.y * (1 - pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1 - pivot.x), sizeDelta.y * (1 - pivot.y));
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += new Vector2(change.x * pivot.x, change.y * pivot.y);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 parentSize = parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
            if (axis == Axis.Horizontal) sizeDelta.x = size - (anchorMax.x - anchorMin.x) * parentSize.x;
            else sizeDelta.y = size - (anchorMax.y - anchorMin.y) * parentSize.y;
        }
    }

    public static class Time
    {
        public static float time => Engine.InFixedStep ? Engine.FixedTime : Engine.FrameTime;
        public static float deltaTime => Engine.InFixedStep ? fixedDeltaTime : Engine.FrameDelta;
        public static float unscaledDeltaTime => Engine.FrameDelta;
        public static float fixedTime => Engine.FixedTime;
        /// <summary>
        /// Fixed at 0.02 and read-only here; in Unity it defaults to 0.02 but can be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
    }

    public static class Application
    {
        /// <summary>The game ships for the Windows player; tests may change either value.</summary>
        public static RuntimePlatform platform = RuntimePlatform.WindowsPlayer;
        public static bool isBatchMode;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public static class Resources
    {
        /// <summary>
        /// Only live Materials or tracked MonoBehaviours here; Unity returns every loaded object of
        /// the type, including assets and other component types.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            typeof(Material).IsAssignableFrom(typeof(T)) ? Material.live.Where(m => m).OfType<T>().ToArray() : Engine.Behaviours.OfType<T>().ToArray();
    }

    public enum CameraType { Game = 1, SceneView = 2 }

    public sealed class Camera : Behaviour
    {
        public CameraType cameraType = CameraType.Game;
        /// <summary>
        /// The first enabled camera on an active object here; Unity picks the first enabled one
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault();
        public static Camera[] allCameras => Engine.Objects.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.GetComponents<Camera>()).Where(c => c.enabled).ToArray();
    }

    public sealed class LODGroup : Behaviour { }
}
