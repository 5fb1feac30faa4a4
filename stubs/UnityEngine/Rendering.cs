// Stand-in for Unity's rendering, particles and audio-visual classes. Nothing is drawn: these hold
// the values the mod sets and reads back (materials, meshes, textures, bounds), and particle
// systems only know whether they play.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, object> globals = new Dictionary<string, object>();
        private static readonly List<string> propertyNames = new List<string>();

        public static Shader Find(string name)
        {
            // Any name gives a shader in this stub, made and cached on first request, unlike
            // Unity, where Find returns null for a shader it does not know.
            if (!shaders.TryGetValue(name, out Shader s)) shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!propertyNames.Contains(name)) propertyNames.Add(name);
            return propertyNames.IndexOf(name);
        }
        internal static string IdToName(int id) => propertyNames[id];
        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        /// <summary>
        /// Ids here are positions in propertyNames, so an id that PropertyToID never returned
        /// throws when it is turned back into a name, unlike Unity, which accepts any int id.
        /// </summary>
        public static void SetGlobalFloat(int id, float value) => globals[IdToName(id)] = value;
        public static float GetGlobalFloat(string name) => globals.TryGetValue(name, out object v) && v is float f ? f : 0;
        public static void SetGlobalTexture(string name, Texture value) => globals[name] = value;
        public static void SetGlobalTexture(int id, Texture value) => globals[IdToName(id)] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;
        public static void SetGlobalColor(string name, Color value) => globals[name] = value;
    }

    /// <summary>Named values, as a material or a property block holds them.</summary>
    public class PropertySet
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal T Get<T>(string name, T fallback) => values.TryGetValue(name, out object v) && v is T t ? t : fallback;
    }

    public class Material : Object
    {
        public Shader shader;
        [SerializeField] internal Dictionary<string, object> values = new Dictionary<string, object>();
        public int renderQueue = -1;
        public string[] shaderKeywords = new string[0];

        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// Unlike Unity, this copy leaves shaderKeywords empty, so keywords enabled on source are
        /// lost.
        /// </summary>
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            values = new Dictionary<string, object>(source.values);
            renderQueue = source.renderQueue;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// True only once a value has been set on this material, unlike Unity, which asks whether
        /// the shader declares the property.
        /// </summary>
        public bool HasProperty(string name) => values.ContainsKey(name);
        public bool HasProperty(int id) => HasProperty(Shader.IdToName(id));
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetColor(int id, Color value) => SetColor(Shader.IdToName(id), value);
        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.IdToName(id));
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int id, float value) => SetFloat(Shader.IdToName(id), value);
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0;
        public float GetFloat(int id) => GetFloat(Shader.IdToName(id));
        public void SetInt(string name, int value) => values[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetVector(int id, Vector4 value) => SetVector(Shader.IdToName(id), value);
        public Vector4 GetVector(string name) => values.TryGetValue(name, out object v) && v is Vector4 f ? f : default;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTexture(int id, Texture value) => SetTexture(Shader.IdToName(id), value);
        public Texture GetTexture(string name) => values.TryGetValue(name, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) { if (!shaderKeywords.Contains(keyword)) shaderKeywords = shaderKeywords.Append(keyword).ToArray(); }
        public void DisableKeyword(string keyword) => shaderKeywords = shaderKeywords.Where(k => k != keyword).ToArray();
        public bool IsKeywordEnabled(string keyword) => shaderKeywords.Contains(keyword);
        public void CopyPropertiesFromMaterial(Material m) => values = new Dictionary<string, object>(m.values);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetColor(int id, Color value) => SetColor(Shader.IdToName(id), value);
        public Color GetColor(string name) => values.TryGetValue(name, out object v) && v is Color c ? c : default;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetFloat(int id, float value) => SetFloat(Shader.IdToName(id), value);
        public float GetFloat(string name) => values.TryGetValue(name, out object v) && v is float f ? f : 0;
        public float GetFloat(int id) => GetFloat(Shader.IdToName(id));
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetVector(int id, Vector4 value) => SetVector(Shader.IdToName(id), value);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTexture(int id, Texture value) => SetTexture(Shader.IdToName(id), value);
        public void Clear() => values.Clear();
        public bool isEmpty => values.Count == 0;
    }

    public class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        public int[] triangles = new int[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Color[] colors = new Color[0];
        public bool isReadable = true;
        public Bounds bounds;

        public Vector3[] vertices
        {
            get => (Vector3[])verts.Clone();
            set { verts = (Vector3[])value.Clone(); RecalculateBounds(); }
        }
        public int vertexCount => verts.Length;

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Each normal here is the vertex position normalized, unlike Unity, which computes normals
        /// from the triangles around each vertex.
        /// </summary>
        public void RecalculateNormals() => normals = verts.Select(v => v.normalized).ToArray();
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        /// <summary>
        /// The submesh index is ignored: the whole triangle array is replaced, unlike Unity, which
        /// sets only that submesh.
        /// </summary>
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        internal Mesh Copy()
        {
            return new Mesh { name = name, verts = verts, triangles = (int[])triangles.Clone(), normals = (Vector3[])normals.Clone(), uv = (Vector2[])uv.Clone(), isReadable = isReadable, bounds = bounds };
        }

        /// <summary>An axis-aligned box: the blank placeholder shape.</summary>
        public static Mesh Box(Vector3 size) => Box(size, Vector3.zero);

        public static Mesh Box(Vector3 size, Vector3 center)
        {
            var mesh = new Mesh { name = "Box" };
            Vector3 e = size / 2;
            var v = new List<Vector3>();
            for (int i = 0; i < 8; i++) v.Add(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z));
            mesh.vertices = v.ToArray();
            mesh.normals = v.Select(p => p.normalized).ToArray();
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            return mesh;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        private bool ownMesh;

        /// <summary>Like Unity, the first read gives this filter its own copy of the shared mesh.</summary>
        public Mesh mesh
        {
            get
            {
                if (sharedMesh != null && !ownMesh)
                {
                    sharedMesh = sharedMesh.Copy();
                    ownMesh = true;
                }
                return sharedMesh;
            }
            set { sharedMesh = value; ownMesh = true; }
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        private bool ownMaterials;
        private MaterialPropertyBlock block = new MaterialPropertyBlock();
        public int sortingOrder;
        public bool receiveShadows = true;
        public ShadowCastingMode shadowCastingMode;
        /// <summary>
        /// This stub only checks enabled and the object being active, unlike Unity, where isVisible
        /// means some camera sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; sharedMaterials[0] = value; }
        }

        /// <summary>Like Unity, reading gives this renderer its own copies of the materials.</summary>
        public Material[] materials
        {
            get
            {
                if (!ownMaterials)
                {
                    sharedMaterials = sharedMaterials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    ownMaterials = true;
                }
                return sharedMaterials;
            }
            set { sharedMaterials = value; ownMaterials = true; }
        }
        public Material material
        {
            get { if (sharedMaterials.Length == 0) sharedMaterials = new[] { new Material(Shader.Find("Standard")) }; return materials[0]; }
            set { materials = new[] { value }; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            if (properties != null) foreach (var pair in properties.values) block.values[pair.Key] = pair.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            foreach (var pair in block.values) dest.values[pair.Key] = pair.Value;
        }
        public bool HasPropertyBlock() => !block.isEmpty;

        /// <summary>World bounds of the mesh beside it, or a point at the object when it has none.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null || mesh.vertexCount == 0) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                var result = new Bounds(transform.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    result.Encapsulate(transform.TransformPoint(corner));
                }
                return result;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh; }
    public class SpriteRenderer : Renderer { public Sprite sprite; public Color color = Color.white; }
    public class LineRenderer : Renderer
    {
        public int positionCount;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public bool useWorldSpace = true;
        private Vector3[] points = new Vector3[0];
        public void SetPosition(int index, Vector3 p) { if (index >= points.Length) Array.Resize(ref points, Math.Max(positionCount, index + 1)); points[index] = p; }
        public void SetPositions(Vector3[] p) { points = (Vector3[])p.Clone(); positionCount = p.Length; }
    }
    public class TrailRenderer : Renderer { public float time; public bool emitting = true; }
    public class ParticleSystemRenderer : Renderer
    {
        public Mesh mesh;
        public ParticleSystemRenderMode renderMode;
        public Material trailMaterial;
    }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class TextMesh : Component
    {
        public string text = "";
        public Color color = Color.white;
        public float characterSize = 1;
        public int fontSize;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public virtual bool isReadable => false;
    }

    public class Texture2D : Texture
    {
        [SerializeField] internal Color[] pixels;
        [SerializeField] internal bool readable = true;
        public TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            pixels = Enumerable.Repeat(new Color(0, 0, 0, 0), width * height).ToArray();
        }

        public override bool isReadable => readable;
        private void CheckReadable() { if (!readable) throw new UnityException("Texture '" + name + "' is not readable."); }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, whatever wrapMode says, unlike Unity,
        /// which clamps or repeats them by wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { CheckReadable(); return pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)]; }
        public void SetPixel(int x, int y, Color c) { CheckReadable(); if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color[] GetPixels() { CheckReadable(); return (Color[])pixels.Clone(); }
        public void SetPixels(Color[] colors) { CheckReadable(); pixels = (Color[])colors.Clone(); }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }
        public void LoadRawTextureData(byte[] data)
        {
            // Every four bytes are read as alpha, red, green, blue, whatever format the texture
            // has, unlike Unity, which decodes by format.
            for (int i = 0; i < pixels.Length && i * 4 + 3 < data.Length; i++)
            {
                pixels[i] = new Color32(data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3], data[i * 4]);
            }
        }

        /// <summary>Copies from the active render texture, which holds what was blitted into it.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active render texture this stub writes black, unlike Unity, which then reads
            // from the screen.
            CheckReadable();
            Texture2D from = RenderTexture.active?.contents;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, from != null ? from.pixels[Math.Min(from.height - 1, (int)source.y + y) * from.width + Math.Min(from.width - 1, (int)source.x + x)] : Color.black);
        }
    }

    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Default = 7, ARGBFloat = 11, RFloat = 14, RGFloat = 12, R8 = 16 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit, Forward, DeferredLighting, DeferredShading }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public RenderTextureFormat format;
        public int depth;
        public bool enableRandomWrite;
        internal Texture2D contents;

        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public RenderTexture(RenderTexture other) : this(other.width, other.height, other.depth, other.format) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { this.format = format; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            return new RenderTexture(width, height, depthBuffer, format);
        }
        public static void ReleaseTemporary(RenderTexture temp) { }
        public bool Create() => true;
        public void Release() { }
    }

    public static class Graphics
    {
        /// <summary>A plain copy: what a blit of a readable texture leaves in the destination.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            if (source is Texture2D t)
            {
                dest.contents = new Texture2D(t.width, t.height) { pixels = (Color[])t.pixels.Clone() };
            }
            else if (source is RenderTexture r)
            {
                dest.contents = r.contents;
            }
        }
        /// <summary>
        /// The material is ignored and a plain copy is made, unlike Unity, which runs the
        /// material's shader over the source.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public float pixelsPerUnit = 100;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
        }
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2 }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Without a camera tagged MainCamera this stub falls back to any camera, unlike Unity,
        /// which returns null.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera")) ?? FindObjectsOfType<Camera>().FirstOrDefault();
        public static Camera current;
        public static Action<Camera> onPreCull;
        public static Action<Camera> onPreRender;
        public static Action<Camera> onPostRender;

        public float fieldOfView = 60;
        public float nearClipPlane = 0.3f, farClipPlane = 1000;
        public bool orthographic;
        public float orthographicSize = 5;
        public RenderTexture targetTexture;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = Color.black;
        public float depth;
        public DepthTextureMode depthTextureMode;
        public bool allowHDR = true, allowMSAA = true;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        public int pixelWidth = 1920, pixelHeight = 1080;
        private readonly List<CommandBuffer> buffers = new List<CommandBuffer>();

        public float aspect => (float)pixelWidth / pixelHeight;

        public void CopyFrom(Camera other)
        {
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            orthographic = other.orthographic;
            orthographicSize = other.orthographicSize;
            cullingMask = other.cullingMask;
            pixelWidth = other.pixelWidth;
            pixelHeight = other.pixelHeight;
        }

        /// <summary>Perspective projection of a world point: x and y in 0..1, z the depth along the view.</summary>
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            Vector3 local = transform.InverseTransformPoint(p);
            if (orthographic) return new Vector3(local.x / (orthographicSize * 2 * aspect) + 0.5f, local.y / (orthographicSize * 2) + 0.5f, local.z);
            float tan = (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            float z = Math.Abs(local.z) < 1E-06f ? 1E-06f : local.z;
            return new Vector3(local.x / (z * tan * aspect) * 0.5f + 0.5f, local.y / (z * tan) * 0.5f + 0.5f, local.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = WorldToViewportPoint(p);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        /// <summary>
        /// The point is ignored: every ray starts at the camera and runs along its forward axis,
        /// unlike Unity, which casts through that viewport point.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 p) => new Ray(transform.position, transform.forward);
        public void Render() { }
        public void RenderWithShader(Shader shader, string replacementTag) { }
        public void SetReplacementShader(Shader shader, string replacementTag) { }
        public void ResetReplacementShader() { }
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add(buffer);
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Remove(buffer);
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public float intensity = 1;
        public float range = 10;
        public Color color = Color.white;
        public LightType type = LightType.Point;
        public LightShadows shadows;
    }

    public static class QualitySettings
    {
        public static float lodBias = 1;
        public static int antiAliasing;
        public static int pixelLightCount = 4;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Gizmos
    {
        public static Color color;
        public static Matrix4x4 matrix;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public enum GradientMode { Blend, Fixed }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public GradientMode mode;

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        /// <summary>
        /// The mode is ignored, so Fixed blends like Blend here, unlike Unity, where Fixed steps
        /// from one key's colour to the next.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color c = Interpolate(colorKeys.Select(k => (k.time, k.color)).ToArray(), time);
            float a = Interpolate(alphaKeys.Select(k => (k.time, new Color(k.alpha, 0, 0))).ToArray(), time).r;
            return new Color(c.r, c.g, c.b, a);
        }

        private static Color Interpolate((float time, Color value)[] keys, float t)
        {
            if (keys.Length == 0) return Color.white;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (t <= keys[i].time) return Color.Lerp(keys[i - 1].value, keys[i].value, (t - keys[i - 1].time) / (keys[i].time - keys[i - 1].time));
            }
            return keys[keys.Length - 1].value;
        }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>Evaluated with straight lines between keys.</summary>
    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        /// <summary>
        /// Unlike Unity, which gives both keys flat tangents for a smooth start and end, this makes
        /// a straight line, the same as Linear.
        /// </summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => Linear(timeStart, valueStart, timeEnd, valueEnd);
        public int length => keys.Length;
        public Keyframe this[int i] => keys[i];
        public int AddKey(float time, float value)
        {
            keys = keys.Append(new Keyframe(time, value)).OrderBy(k => k.time).ToArray();
            // A key at a time already present is still added here, and the index of the first key
            // at that time is returned, unlike Unity, which adds nothing and returns -1.
            return Array.FindIndex(keys, k => k.time == time);
        }
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (t <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, (t - keys[i - 1].time) / (keys[i].time - keys[i - 1].time));
            }
            return keys[keys.Length - 1].value;
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeGBuffer = 4, AfterGBuffer, BeforeLighting, AfterLighting, BeforeForwardOpaque = 12, AfterForwardOpaque, BeforeImageEffects = 18, AfterImageEffects, AfterEverything }
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2, Depth = 3, GBuffer0 = 10, GBuffer1 = 11, GBuffer2 = 12, GBuffer3 = 13 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public struct RenderTargetIdentifier
    {
        public object target;
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType t) => new RenderTargetIdentifier { target = t };
        public static implicit operator RenderTargetIdentifier(int id) => new RenderTargetIdentifier { target = id };
        public static implicit operator RenderTargetIdentifier(Texture t) => new RenderTargetIdentifier { target = t };
    }

    /// <summary>Records commands for a camera; nothing executes them.</summary>
    public class CommandBuffer
    {
        public string name = "";
        /// <summary>
        /// This is a count of recorded commands, not a size in bytes as in Unity.
        /// </summary>
        public int sizeInBytes => commands.Count;
        private readonly List<string> commands = new List<string>();
        public void Clear() => commands.Clear();
        public void GetTemporaryRT(int nameID, int width, int height) => commands.Add("GetTemporaryRT");
        public void ReleaseTemporaryRT(int nameID) => commands.Add("ReleaseTemporaryRT");
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => commands.Add("Blit");
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat) => commands.Add("Blit");
        public void SetRenderTarget(RenderTargetIdentifier rt) => commands.Add("SetRenderTarget");
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) => commands.Add("SetRenderTarget");
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) => commands.Add("SetGlobalTexture");
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => commands.Add("DrawMesh");
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) => commands.Add("DrawMesh");
    }
}
