// Stand-in for the host engine (Unity), not its code: rendering values kept so they can be read back; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum BlendMode { One = 1, SrcAlpha = 5 }
    public enum CullMode { Off = 0 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public sealed class Shader : Object
    {
        public readonly struct Property
        {
            public readonly string name;
            public readonly ShaderPropertyType type;
            public readonly string[] attributes;
            public Property(string name, ShaderPropertyType type, params string[] attributes) { this.name = name; this.type = type; this.attributes = attributes; }
        }
        readonly Property[] properties;
        /// <summary>A shader and the properties it declares; the game's assets make theirs.</summary>
        public Shader(string name, params Property[] properties) { this.name = name; this.properties = properties; }
        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int index) => properties[index].name;
        public ShaderPropertyType GetPropertyType(int index) => properties[index].type;
        public string[] GetPropertyAttributes(int index) => properties[index].attributes;
        internal bool Declares(string property) => properties.Any(p => p.name == property);
    }

    public sealed class Material : Object
    {
        internal static readonly List<Material> live = new List<Material>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; live.Add(this); }
        public Material(Material source) : this(source.shader)
        {
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var pair in source.values) values[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
            foreach (var pair in source.tags) tags[pair.Key] = pair.Value;
        }
        internal override void DestroyNow() { base.DestroyNow(); live.Remove(this); }
        internal override Object CloneAsset() => new Material(this);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string property) => shader && shader.Declares(property);
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture GetTexture(string property) => values.TryGetValue(property, out var v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        static Texture2D white;
        public Texture2D(int width, int height) { Resize(width, height); }
        /// <summary>
        /// The format and mip-chain flag are dropped, as is the linear flag in the next overload:
        /// every texture here keeps one float Color per pixel with no mip levels, where Unity
        /// stores the texture in the format asked for.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height) { }
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return white;
            }
        }
        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int row = 0; row < blockHeight; row++)
                for (int column = 0; column < blockWidth; column++)
                    SetPixel(x + column, y + row, colors[row * blockWidth + column]);
        }
        /// <summary>
        /// Apply does nothing here, in both overloads. In Unity it sends the pixel changes to the
        /// GPU, and with makeNoLongerReadable true it frees the CPU copy so later pixel reads fail;
        /// here the pixels always stay readable.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (or other image) into the texture; false on bad data.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data)
        {
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image == null) return false;
            texture.Resize(image.Width, image.Height);
            var colors = new Color[image.Width * image.Height];
            // Image rows run top down; texture rows run bottom up.
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    colors[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            texture.SetPixels(colors);
            return true;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;
        /// <summary>
        /// Each call makes a fresh texture with no pool, and depth is ignored. Unity's GetTemporary
        /// hands out pooled render textures that later calls may reuse.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth) => new RenderTexture { width = width, height = height };
        /// <summary>
        /// Destroys the texture at once, where Unity returns it to the pool for a later
        /// GetTemporary.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture texture) => DestroyImmediate(texture);
    }

    public static class Graphics
    {
        /// <summary>
        /// Only sets the active render texture, as Unity's Blit also does. No pixels are copied
        /// from source, since render textures here hold no pixels at all.
        /// </summary>
        public static void Blit(Texture source, RenderTexture destination) => RenderTexture.active = destination;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot argument is dropped and the sprite keeps only texture and rect, where Unity's
        /// Sprite stores the pivot too.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        Color[] colorArray = new Color[0];
        int[] triangleArray = new int[0];
        BoneWeight[] weightArray = new BoneWeight[0];
        Matrix4x4[] bindposeArray = new Matrix4x4[0];
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])colorArray.Clone(); set => colorArray = (Color[])value.Clone(); }
        /// <summary>
        /// Any index array is taken as given here. Unity's setter rejects triangles that name
        /// vertices past the vertex count.
        /// </summary>
        public int[] triangles { get => (int[])triangleArray.Clone(); set => triangleArray = (int[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weightArray.Clone(); set => weightArray = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])bindposeArray.Clone(); set => bindposeArray = (Matrix4x4[])value.Clone(); }
        public Bounds bounds { get; private set; }
        public void Clear()
        {
            vertexArray = normalArray = new Vector3[0]; uvArray = new Vector2[0]; colorArray = new Color[0];
            triangleArray = new int[0]; weightArray = new BoneWeight[0];
        }
        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (var v in vertexArray)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        internal override Object CloneAsset() => new Mesh
        {
            name = name, vertexArray = vertexArray, normalArray = normalArray, uvArray = uvArray, colorArray = colorArray,
            triangleArray = triangleArray, weightArray = weightArray, bindposeArray = bindposeArray, bounds = bounds
        };
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetTexture(string property, Texture value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetColor(string property, Color value) => values[property] = value;
        public Texture GetTexture(string property) => values.TryGetValue(property, out var v) ? v as Texture : null;
        public void Clear() => values.Clear();
    }

    public class Renderer : Component
    {
        Dictionary<string, object> block;
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public bool forceRenderingOff;
        /// <summary>Copies this renderer's property overrides into the block.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Clear();
            if (block != null) foreach (var pair in block) properties.values[pair.Key] = pair.Value;
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            block = properties == null ? null : new Dictionary<string, object>(properties.values);
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component { public Mesh sharedMesh; }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public bool updateWhenOffscreen;
        /// <summary>A snapshot of the mesh; the stand-in does no skinning, so it is the shared mesh's geometry.</summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (!sharedMesh) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.triangles = sharedMesh.triangles;
            mesh.RecalculateBounds();
        }
    }

    public sealed class LineRenderer : Renderer
    {
        [SerializeField] Vector3[] points = new Vector3[2];
        public bool useWorldSpace = true;
        public float startWidth = 1, endWidth = 1, widthMultiplier = 1;
        public AnimationCurve widthCurve;
        public Color startColor = Color.white, endColor = Color.white;
        public int numCapVertices, numCornerVertices;
        public int positionCount
        {
            get => points.Length;
            set { var resized = new Vector3[value]; Array.Copy(points, resized, Math.Min(value, points.Length)); points = resized; }
        }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
    }

    public sealed class TrailRenderer : Renderer
    {
        public float time = 5, startWidth = 1, endWidth = 1, widthMultiplier = 1, minVertexDistance = 0.1f;
        public AnimationCurve widthCurve;
        public Color startColor = Color.white, endColor = Color.white;
        public bool emitting = true;
        public int numCornerVertices;
        /// <summary>
        /// Does nothing, because no trail points are recorded as the object moves. Unity's Clear
        /// removes all points of the current trail.
        /// </summary>
        public void Clear() { }
    }

    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemRenderMode { Billboard, Stretch }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale = 2, velocityScale;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = curveMultiplier = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
        public struct EmitParams
        {
            public Vector3 position, velocity;
            public Color32 startColor;
            public float startSize, startLifetime;
        }
        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public bool loop { get => system.loop; set => system.loop = value; }
            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpace; set => system.simulationSpace = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
            public MinMaxCurve startSpeed { get => system.startSpeed; set => system.startSpeed = value; }
            public MinMaxCurve startLifetime { get => system.startLifetime; set => system.startLifetime = value; }
            public MinMaxCurve startSize { get => system.startSize; set => system.startSize = value; }
            public float startSizeMultiplier { get => system.startSize.curveMultiplier; set => system.startSize.curveMultiplier = value; }
            public MinMaxCurve startRotation { get => system.startRotation; set => system.startRotation = value; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.shapeEnabled; set => system.shapeEnabled = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.colorOverLifetimeEnabled; set => system.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => system.colorCurve; set => system.colorCurve = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal SizeOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.sizeOverLifetimeEnabled; set => system.sizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => system.sizeCurve; set => system.sizeCurve = value; }
        }
        public struct ColorBySpeedModule
        {
            readonly ParticleSystem system;
            internal ColorBySpeedModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.colorBySpeedEnabled; set => system.colorBySpeedEnabled = value; }
        }

        [SerializeField] bool loop = true, playOnAwake = true, emissionEnabled = true, shapeEnabled = true;
        [SerializeField] bool colorOverLifetimeEnabled, sizeOverLifetimeEnabled, colorBySpeedEnabled;
        [SerializeField] ParticleSystemSimulationSpace simulationSpace;
        [SerializeField] int maxParticles = 1000;
        [SerializeField] MinMaxCurve startSpeed = 5, startLifetime = 5, startSize = 1, startRotation = 0, sizeCurve = 1;
        [SerializeField] MinMaxGradient startColor = Color.white, colorCurve = Color.white;
        readonly List<float> particles = new List<float>();

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        /// <summary>Live particles: those emitted whose lifetime has not run out.</summary>
        public int particleCount { get { particles.RemoveAll(end => end <= Time.time); return particles.Count; } }
        /// <summary>
        /// Play does nothing and nothing is emitted over time: the emission, shape and other
        /// modules only hold values, so particles appear here only through Emit.
        /// </summary>
        public void Play() { }
        public void Clear() => particles.Clear();
        public void Emit(EmitParams emitParams, int count)
        {
            // Of the emit parameters, only startLifetime is read. Left unset, it is 0, so each
            // particle ends at the current time and is dropped by the next particleCount read.
            // Unity instead falls back on the system's own start values for fields that are not
            // set.
            for (int i = 0; i < count && particleCount < maxParticles; i++) particles.Add(Time.time + emitParams.startLifetime);
        }
    }
}
