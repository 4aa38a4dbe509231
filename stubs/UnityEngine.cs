// Stand-in for the engine (UnityEngine): not the real engine. It keeps a plain scene of objects and
// holds what the mod sets (audio playing, overlay alpha, forces) so the host can print it.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61, DontUnloadUnusedAsset = 32 }
    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11 }
    public enum StereoTargetEyeMask { None = 0, Left = 1, Right = 2, Both = 3 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public class Object : Il2CppObjectBase
    {
        private static int _nextId;
        private int _id = System.Threading.Interlocked.Increment(ref _nextId);
        /// <summary>True once Destroy ran; the engine's == then treats the object as null.</summary>
        public bool Destroyed { get; internal set; }
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            // The flag is set and components and children go at once, while Unity destroys at the
            // end of the frame, so here the object already compares equal to null right after the
            // call.
            obj.Destroyed = true;
            obj.OnDestroyed();
        }
        internal virtual void OnDestroyed() { }
        /// <summary>
        /// MemberwiseClone copies references, so a cloned GameObject shares its component list and
        /// Transform with the original and is not added to Live, unlike Unity, which copies the
        /// whole hierarchy into new objects.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();
        /// <summary>
        /// Inactive objects are included here, where Unity's FindObjectsOfType leaves them out by
        /// default.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.Live.SelectMany(g => g.Components).OfType<T>().Concat(GameObject.Live.OfType<T>()).Where(o => !o.Destroyed).ToArray();
        /// <summary>The host's scene reset: drops every live object.</summary>
        public static void DestroyAll() { foreach (var g in GameObject.Live.ToArray()) Destroy(g); }
        internal virtual Object Clone()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = System.Threading.Interlocked.Increment(ref _nextId);
            return copy;
        }
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => _id;
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();
        private bool _active = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) { this.name = name; transform = new Transform(); Attach(transform); Live.Add(this); }
        /// <summary>Every object not yet destroyed, for the host's scene queries.</summary>
        internal static readonly List<GameObject> Live = new();
        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;
        internal IEnumerable<Component> Components => _components;
        private void Attach(Component c) { c.gameObject = this; c.name = name; _components.Add(c); }
        public T AddComponent<T>() where T : Component, new() { var c = new T(); Attach(c); return c; }
        public T GetComponent<T>() where T : class => _components.FirstOrDefault(c => c is T && !c.Destroyed) as T;
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t is not null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class
            => new(transform.SelfAndDescendants().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject._components.Where(c => !c.Destroyed).OfType<T>()).ToArray());
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }
        internal override void OnDestroyed()
        {
            Live.Remove(this);
            foreach (var c in _components.ToArray()) Destroy(c);
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        /// <summary>
        /// Each component keeps its own tag here, while in Unity a component's tag is its
        /// GameObject's tag.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive = false) where T : class
            => gameObject.GetComponentsInChildren<T>(includeInactive);
        /// <summary>
        /// Destroying a Transform destroys its GameObject here, whereas Unity refuses to destroy a
        /// Transform component.
        /// </summary>
        internal override void OnDestroyed() { if (gameObject is not null && ReferenceEquals(gameObject.transform, this)) Destroy(gameObject); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !Destroyed && gameObject is not null && gameObject.activeInHierarchy;
    }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _parent; set => SetParent(value); }
        internal IEnumerable<Transform> Children => _children;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public Transform root => _parent is null ? this : _parent.root;
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }
        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Quaternion inverse = Quaternion.Inverse(rotation); Vector3 s = lossyScale;
                var m = Matrix4x4.TRS(Vector3.zero, inverse, Vector3.one);
                Vector3 Column(Vector3 axis, float scale) => m.MultiplyVector(axis) / scale;
                var c0 = Column(Vector3.right, 1); var c1 = Column(Vector3.up, 1); var c2 = Column(Vector3.forward, 1);
                // Rows scale by 1/s after the inverse rotation.
                c0 = new Vector3(c0.x / s.x, c0.y / s.y, c0.z / s.z); c1 = new Vector3(c1.x / s.x, c1.y / s.y, c1.z / s.z); c2 = new Vector3(c2.x / s.x, c2.y / s.y, c2.z / s.z);
                Vector3 t = -(c0 * position.x + c1 * position.y + c2 * position.z);
                return new Matrix4x4 { Column0 = c0, Column1 = c1, Column2 = c2, Translation = t };
            }
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        /// <summary>
        /// Only this transform's own localScale is applied here, where Unity also applies the scale
        /// of every parent.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(localScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(v.x / localScale.x, v.y / localScale.y, v.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t is not null; t = t._parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
        /// <summary>
        /// Only direct children are matched by exact name, whereas Unity's Find also accepts a path
        /// such as "a/b" through descendants.
        /// </summary>
        public Transform Find(string name) => _children.FirstOrDefault(c => c.gameObject.name == name);
        internal IEnumerable<Transform> SelfAndDescendants() => new[] { this }.Concat(_children.SelectMany(c => c.SelfAndDescendants()));
    }

    public static class Application
    {
        /// <summary>Set by the host to mimic a focus loss.</summary>
        public static bool isFocused { get; set; } = true;
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
    }

    /// <summary>The host advances the clock; the mod only reads it.</summary>
    public static class Time
    {
        public static double realtimeSinceStartupAsDouble { get; set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double fixedTimeAsDouble { get; set; }
        public static float fixedDeltaTime { get; set; } = .02f;
        public static float deltaTime { get; set; } = 1f / 72f;
        public static float unscaledDeltaTime { get; set; } = 1f / 72f;
        public static float timeScale { get; set; } = 1f;
        public static bool inFixedTimeStep { get; set; }
        public static int frameCount { get; set; }
    }

    public static class LayerMask
    {
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        /// <summary>
        /// Layers a Unity project names itself are not listed here, so such a name gives -1.
        /// </summary>
        public static int NameToLayer(string name) => Array.IndexOf(Names, name);
    }
}
