// Stand-in for the engine's components (UnityEngine): not the real engine. Cameras, bodies, joints,
// renderers and audio hold what the mod sets; nothing is rendered, simulated or heard.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye { Left, Right, Mono }
        /// <summary>Cameras the host registers as rendering.</summary>
        public static readonly List<Camera> Registered = new();
        public static Camera main => Registered.FirstOrDefault(c => c.isActiveAndEnabled && c.tag == "MainCamera");
        public static Il2CppReferenceArray<Camera> allCameras => new(Registered.Where(c => c.isActiveAndEnabled).ToArray());
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = .01f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 90f;
        public bool stereoEnabled { get; set; } = true;
        public StereoTargetEyeMask stereoTargetEye { get; set; } = StereoTargetEyeMask.Both;
        /// <summary>A plain pinhole: viewport (0..1, 0..1) at distance z along the camera's forward axis.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 viewport, MonoOrStereoscopicEye eye = MonoOrStereoscopicEye.Mono)
        {
            float halfHeight = viewport.z * MathF.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
            // The horizontal offset uses the same half height as the vertical one, as if the
            // aspect ratio were 1, and the eye argument is ignored; Unity scales x by the camera's
            // aspect and can answer for one stereo eye.
            var local = new Vector3((viewport.x * 2f - 1f) * halfHeight, (viewport.y * 2f - 1f) * halfHeight, viewport.z);
            return transform.TransformPoint(local);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// The transform position is returned as is; Unity adds the body's centre-of-mass offset.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
        /// <summary>Forces and torques applied since the host last cleared them.</summary>
        public Vector3 AppliedForce, AppliedTorque;
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            AppliedForce += force;
            // Velocity changes at once, even on a kinematic body, while Unity applies forces at
            // the next physics step and ignores them on kinematic bodies. For example, in Force
            // mode with fixedDeltaTime 0.02 and mass 2, a force of 10 adds 0.1.
            velocity += mode switch
            {
                ForceMode.VelocityChange => force,
                ForceMode.Impulse => force / mass,
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                _ => force * (Time.fixedDeltaTime / mass),
            };
        }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            AppliedTorque += torque;
            // Angular velocity also changes at once and is divided by mass, where Unity divides by
            // the inertia tensor.
            angularVelocity += mode is ForceMode.VelocityChange or ForceMode.Acceleration ? torque * (mode == ForceMode.Acceleration ? Time.fixedDeltaTime : 1f)
                : torque * (mode == ForceMode.Impulse ? 1f / mass : Time.fixedDeltaTime / mass);
        }
        public void WakeUp() { }
    }

    public class PhysicMaterial : Object
    {
        public PhysicMaterial() { }
        public PhysicMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = .6f;
        public float staticFriction { get; set; } = .6f;
        public float bounciness { get; set; }
        public PhysicMaterialCombine frictionCombine { get; set; }
        public PhysicMaterialCombine bounceCombine { get; set; }
    }
    public enum PhysicMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public PhysicMaterial material { get => sharedMaterial; set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => new(transform.position, new Vector3(2 * Radius, 2 * Radius, 2 * Radius));
        /// <summary>Spheres of this radius around the transform; enough for overlap and nearest-point queries.</summary>
        public float Radius { get; set; } = .1f;
        public Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 offset = position - transform.position;
            return offset.sqrMagnitude <= Radius * Radius ? position : transform.position + offset.normalized * Radius;
        }
    }
    public class BoxCollider : Collider { }
    public class MeshCollider : Collider { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }

    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Collider thisCollider { get; set; }
        public Collider otherCollider { get; set; }
    }

    public class Collision : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public ContactPoint[] Contacts { get; set; } = Array.Empty<ContactPoint>();
        public Vector3 relativeVelocity { get; set; }
        public Vector3 impulse { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public int contactCount => Contacts.Length;
        public ContactPoint GetContact(int index) => Contacts[index];
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
        public Rigidbody rigidbody => collider?.attachedRigidbody;
    }

    /// <summary>
    /// Queries answer from the colliders the host registers. A ray hits a horizontal floor collider
    /// (its transform's height) when it points down past it, and a sphere overlaps colliders whose
    /// sphere it touches.
    /// </summary>
    public static class Physics
    {
        public static readonly List<Collider> Colliders = new();
        public static Vector3 gravity { get; set; } = new(0, -9.81f, 0);
        private static IEnumerable<Collider> Live(int mask) => Colliders.Where(c => c != null && c.enabled && (mask & (1 << c.gameObject.layer)) != 0);
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results, int layerMask = -1,
            QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            foreach (var c in Live(layerMask))
            {
                if (count >= results.Length) break;
                // The query argument is ignored, so triggers always count; Unity applies
                // QueryTriggerInteraction.
                if ((c.transform.position - position).sqrMagnitude <= (radius + c.Radius) * (radius + c.Radius)) results[count++] = c;
            }
            return count;
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            Vector3 d = direction.normalized;
            // A ray that does not point downward gets no hits at all; Unity tests rays in every
            // direction. For example, a ray from height 2 pointing straight down meets a collider
            // at height 0 at a distance of (0 - 2) / -1 = 2.
            if (d.y >= -1e-4f) return 0;
            foreach (var c in Live(layerMask).OrderByDescending(c => c.transform.position.y))
            {
                if (count >= results.Length) break;
                float distance = (c.transform.position.y - origin.y) / d.y;
                if (distance < 0f || distance > maxDistance) continue;
                results[count++] = new RaycastHit { point = origin + d * distance, normal = Vector3.up, distance = distance, collider = c };
            }
            return count;
        }
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * .5f; }
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public bool Contains(Vector3 p) => p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
    }

    /// <summary>Only the affine part is kept: rotation times scale, then translation.</summary>
    public struct Matrix4x4
    {
        internal Vector3 Column0, Column1, Column2, Translation;
        public static Matrix4x4 TRS(Vector3 t, Quaternion r, Vector3 s)
            => new() { Column0 = r * new Vector3(s.x, 0, 0), Column1 = r * new Vector3(0, s.y, 0), Column2 = r * new Vector3(0, 0, s.z), Translation = t };
        public Vector3 MultiplyPoint3x4(Vector3 p) => Column0 * p.x + Column1 * p.y + Column2 * p.z + Translation;
        public Vector3 MultiplyVector(Vector3 v) => Column0 * v.x + Column1 * v.y + Column2 * v.z;
    }

    public struct SoftJointLimit { public float limit { get; set; } }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
        public bool useAcceleration { get; set; }
    }
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool enableCollision { get; set; }
        public float breakForce { get; set; } = float.PositiveInfinity;
    }
    public class ConfigurableJoint : Joint
    {
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public Vector3 targetPosition { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGBA32 = 4, ARGB32 = 5 }
    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }
    public class Texture2D : Texture
    {
        private static Texture2D _white;
        public Color32[] Pixels { get; private set; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; Pixels = new Color32[width * height]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }
        public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4) { name = "white" };
        public void SetPixels32(Il2CppStructArray<Color32> colors) => SetPixels32(colors.Items);
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public class Shader : Object
    {
        /// <summary>Shaders the host's game provides; Find answers from this list.</summary>
        public static readonly List<string> Available = new() { "Unlit/Transparent", "Unlit/Color", "Sprites/Default", "Universal Render Pipeline/Unlit" };
        public bool isSupported { get; set; } = true;
        public static Shader Find(string name) => Available.Contains(name) ? new Shader { name = name } : null;
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new();
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        /// <summary>
        /// Values stored with SetInt, SetFloat or SetColor are not copied; Unity's copy constructor
        /// takes all of the source's properties.
        /// </summary>
        public Material(Material source) { shader = source.shader; color = source.color; mainTexture = source.mainTexture; renderQueue = source.renderQueue; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;
        /// <summary>
        /// This always returns true; Unity returns true only if the shader declares the property.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetInt(string name, int value) => _properties[name] = value;
        public void SetFloat(string name, float value) => _properties[name] = value;
        public void SetColor(string name, Color value) => _properties[name] = value;
        public object Get(string name) => _properties.TryGetValue(name, out var v) ? v : null;
    }

    public class Mesh : Object
    {
        public Il2CppStructArray<Vector3> vertices { get; set; } = new(0);
        public Il2CppStructArray<Vector2> uv { get; set; } = new(0);
        public Il2CppStructArray<Color> colors { get; set; } = new(0);
        public Il2CppStructArray<Color32> colors32 { get; set; } = new(0);
        public Il2CppStructArray<int> triangles { get; set; } = new(0);
        public int vertexCount => vertices.Length;
        public void MarkDynamic() { }
        public void RecalculateBounds() { }
    }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The getter returns the shared mesh itself; Unity hands back a per-filter copy the first
        /// time the getter is used.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// The getter returns the shared material itself; Unity instantiates a per-renderer copy
        /// the first time the getter is used.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public int sortingOrder { get; set; }
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
    }
    public class MeshRenderer : Renderer { }

    public class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public float[] Data { get; private set; } = Array.Empty<float>();
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, Data = new float[lengthSamples * channels] };
        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (offsetSamples < 0 || offsetSamples >= Data.Length) return false;
            Array.Copy(data.Items, 0, Data, offsetSamples, Math.Min(data.Length, Data.Length - offsetSamples));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Every clip started on any source, for the host to print.</summary>
        public static readonly List<string> Log = new();
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassEffects { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        private double _endsAt;
        /// <summary>A clip that does not loop stops by itself once it has played through.</summary>
        public bool isPlaying { get => _playing && (loop || Time.realtimeSinceStartupAsDouble < _endsAt); set => _playing = value; }
        private bool _playing;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public void Play() { isPlaying = clip is not null; _endsAt = Time.realtimeSinceStartupAsDouble + (clip?.length ?? 0f) / Math.Max(.01f, pitch); if (isPlaying) Log.Add($"{clip.name} at {volume:F2}{(loop ? " (loop)" : "")}"); }
        public void PlayOneShot(AudioClip shot, float volumeScale = 1f) { if (shot is not null) Log.Add($"{shot.name} one-shot at {volume * volumeScale:F2}"); }
        public void Stop() => isPlaying = false;
        public void Pause() => isPlaying = false;
        public void UnPause() => isPlaying = clip is not null;
    }
    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }
    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off, BlendProbes = 1 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; set; }
        public bool isLoaded { get; set; }
        public string name { get; set; }
    }
    public static class SceneManager
    {
        /// <summary>The host sets the active scene when it loads a level.</summary>
        public static Scene Active { get; set; }
        public static Scene GetActiveScene() => Active;
    }
}
