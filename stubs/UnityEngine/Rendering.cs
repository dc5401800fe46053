// Stand-in of the Unity engine (not Unity): textures, materials, meshes and the things that
// draw them. Texture pixels, material properties and mesh arrays are kept for real; cameras,
// lights and renderers draw nothing and only hold what is set on them.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get { return wrapModeU; } set { wrapModeU = wrapModeV = value; } }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        internal Color[] pixels;
        public TextureFormat format { get; private set; }
        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the texture was imported or
        /// created as readable.
        /// </summary>
        public bool isReadable { get { return true; } }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height); format = textureFormat;
            pixels = new Color[this.width * this.height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color(0.804f, 0.804f, 0.804f, 1f);
        }

        static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c; return t; }
        public static Texture2D whiteTexture { get; } = Filled(Color.white);
        public static Texture2D blackTexture { get; } = Filled(new Color(0f, 0f, 0f, 0f));

        int Index(int x, int y)
        {
            x = wrapModeU == TextureWrapMode.Repeat ? ((x % width) + width) % width : Math.Clamp(x, 0, width - 1);
            y = wrapModeV == TextureWrapMode.Repeat ? ((y % height) + height) % height : Math.Clamp(y, 0, height - 1);
            return y * width + x;
        }

        public Color GetPixel(int x, int y) { return pixels[Index(x, y)]; }
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = Clamp(color);
        }
        public void SetPixels(Color[] colors)
        {
            if (colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels: array too small");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Clamp(colors[i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32() { return pixels.Select(c => (Color32)c).ToArray(); }
        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length < pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: array too small");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = colors[i];
        }
        /// <summary>
        /// Both Apply overloads do nothing here, because the pixels live only in memory; in Unity,
        /// Apply uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }

        /// Reads from the active render texture, which holds no drawn pixels here: the area turns black.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, Color.black);
        }

        /// The pixels as RGBA bytes, bottom row first.
        public Memory<T> GetRawTextureData<T>() where T : struct
        {
            var b = new byte[pixels.Length * 4];
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = pixels[i];
                b[i * 4] = c.r; b[i * 4 + 1] = c.g; b[i * 4 + 2] = c.b; b[i * 4 + 3] = c.a;
            }
            return new Memory<T>((T[])(object)b);
        }

        internal void Replace(int w, int h, Color[] px) { width = w; height = h; pixels = px; }
        // Only 8-bit formats are kept, so a colour is stored as its texture would hold it.
        static Color Clamp(Color c) { return (Color)(Color32)c; }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return new RenderTexture(width, height, depthBuffer); }
        public static void ReleaseTemporary(RenderTexture temp) { }
        public void Release() { }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader in this stub, unlike Unity, which returns null when no
        /// shader has that name.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
        public bool isSupported { get { return true; } }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly Dictionary<string, Vector2> scales = new Dictionary<string, Vector2>();
        readonly Dictionary<string, Vector2> offsets = new Dictionary<string, Vector2>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; colors["_Color"] = Color.white; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            floats = new Dictionary<string, float>(source.floats); colors = new Dictionary<string, Color>(source.colors);
            textures = new Dictionary<string, Texture>(source.textures); keywords = new HashSet<string>(source.keywords);
            scales = new Dictionary<string, Vector2>(source.scales); offsets = new Dictionary<string, Vector2>(source.offsets);
        }
        internal override Object ShallowCopy() { return new Material(this); }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public Vector2 mainTextureScale
        {
            get { return scales.TryGetValue("_MainTex", out var v) ? v : Vector2.one; }
            set { scales["_MainTex"] = value; }
        }
        public Vector2 mainTextureOffset
        {
            get { return offsets.TryGetValue("_MainTex", out var v) ? v : Vector2.zero; }
            set { offsets["_MainTex"] = value; }
        }

        /// <summary>
        /// Unity answers this from the shader's declared properties. This stub answers from what
        /// has been set on the material, and it always reports _MainTex.
        /// </summary>
        public bool HasProperty(string name) { return floats.ContainsKey(name) || colors.ContainsKey(name) || textures.ContainsKey(name) || name == "_MainTex"; }
        public void SetFloat(string name, float value) { floats[name] = value; }
        public float GetFloat(string name) { return floats.TryGetValue(name, out var v) ? v : 0f; }
        public void SetInt(string name, int value) { floats[name] = value; }
        public void SetColor(string name, Color value) { colors[name] = value; }
        public Color GetColor(string name) { return colors.TryGetValue(name, out var v) ? v : new Color(0f, 0f, 0f, 0f); }
        public void SetTexture(string name, Texture value) { textures[name] = value; }
        public Texture GetTexture(string name) { return textures.TryGetValue(name, out var v) ? v : null; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) { return keywords.Contains(keyword); }
        /// <summary>
        /// The tag is dropped in this stub and never stored, unlike Unity, which keeps it on the
        /// material.
        /// </summary>
        public void SetOverrideTag(string tag, string val) { }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        public Vector3[] vertices { get { return (Vector3[])verts.Clone(); } set { verts = (Vector3[])value.Clone(); } }
        public int[] triangles { get { return (int[])tris.Clone(); } set { tris = (int[])value.Clone(); } }
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Color[] colors { get; set; } = new Color[0];
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable { get { return true; } }
        public int blendShapeCount { get { return 0; } }
        public string GetBlendShapeName(int shapeIndex) { throw new ArgumentOutOfRangeException(nameof(shapeIndex)); }

        public void Clear() { verts = new Vector3[0]; tris = new int[0]; uv = new Vector2[0]; normals = new Vector3[0]; colors = new Color[0]; }
        public void SetVertices(List<Vector3> inVertices) { verts = inVertices.ToArray(); }
        /// <summary>
        /// Both SetTriangles overloads ignore submesh and replace the whole index list, whereas
        /// Unity keeps a separate index list for each submesh.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) { tris = inTriangles.ToArray(); }
        public void SetTriangles(int[] inTriangles, int submesh) { tris = (int[])inTriangles.Clone(); }
        /// <summary>
        /// Only channel 0 is kept in this stub; Unity also stores the higher UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        public void SetColors(List<Color> inColors) { colors = inColors.ToArray(); }

        /// Each vertex normal: the normalised sum of the faces that use it.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                var f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        /// Joins the meshes into this one, each moved by its matrix.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var t = new List<int>(); var u = new List<Vector2>(); var c = new List<Color>();
            foreach (var ci in combine)
            {
                if (ci.mesh == null) continue;
                int b = v.Count;
                v.AddRange(ci.mesh.verts.Select(p => useMatrices ? ci.transform.MultiplyPoint3x4(p) : p));
                t.AddRange(ci.mesh.tris.Select(i => i + b));
                u.AddRange(ci.mesh.uv.Length == ci.mesh.verts.Length ? ci.mesh.uv : new Vector2[ci.mesh.verts.Length]);
                c.AddRange(ci.mesh.colors.Length == ci.mesh.verts.Length ? ci.mesh.colors : Enumerable.Repeat(Color.white, ci.mesh.verts.Length));
            }
            verts = v.ToArray(); tris = t.ToArray(); uv = u.ToArray(); colors = c.ToArray();
            RecalculateBounds();
        }

        /// The engine's built-in shapes, in their plainest form: a unit box, or a unit square.
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            if (type == PrimitiveType.Quad || type == PrimitiveType.Plane)
            {
                float s = type == PrimitiveType.Plane ? 5f : 0.5f;
                m.verts = type == PrimitiveType.Plane
                    ? new[] { new Vector3(-s, 0, -s), new Vector3(s, 0, -s), new Vector3(-s, 0, s), new Vector3(s, 0, s) }
                    : new[] { new Vector3(-s, -s, 0), new Vector3(s, -s, 0), new Vector3(-s, s, 0), new Vector3(s, s, 0) };
                m.tris = new[] { 0, 2, 1, 2, 3, 1 };
                m.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            }
            else
            {
                var v = new List<Vector3>();
                // Every type other than Quad or Plane gets this 8-corner box, with shared corners
                // and averaged normals. Unity's cube has 24 vertices, so each face has its own
                // flat normals.
                for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                m.verts = v.ToArray();
                m.tris = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
                m.uv = new Vector2[8];
            }
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) { colors[name] = value; }
    }

    public static class StaticBatchingUtility
    {
        /// <summary>
        /// Both overloads do nothing here, unlike Unity, which merges the given objects into static
        /// batches.
        /// </summary>
        public static void Combine(GameObject[] gos, GameObject staticBatchRoot) { }
        public static void Combine(GameObject staticBatchRoot) { }
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public Matrix4x4 transform;
    }

    public class MeshFilter : Component
    {
        Mesh instance;
        public Mesh sharedMesh { get; set; }
        public Mesh mesh
        {
            get { if (instance == null && sharedMesh != null) { instance = Instantiate(sharedMesh); sharedMesh = instance; } return sharedMesh; }
            set { sharedMesh = value; instance = value; }
        }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool instanced;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        internal MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties; }

        public Material sharedMaterial { get { return mats.Length > 0 ? mats[0] : null; } set { mats = new[] { value }; instanced = false; } }
        public Material[] sharedMaterials { get { return (Material[])mats.Clone(); } set { mats = (Material[])value.Clone(); instanced = false; } }
        /// This renderer's own copies of its materials, made on first use.
        public Material material { get { Own(); return sharedMaterial; } set { sharedMaterial = value; instanced = true; } }
        public Material[] materials { get { Own(); return sharedMaterials; } set { sharedMaterials = value; instanced = true; } }
        void Own()
        {
            if (instanced) return;
            mats = mats.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
            instanced = true;
        }

        /// The world box of the mesh beside it.
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                Mesh m = mf != null ? mf.sharedMesh : (this as SkinnedMeshRenderer)?.sharedMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                var lb = m.bounds;
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) * 2 - 1, ((i >> 1) & 1) * 2 - 1, ((i >> 2) & 1) * 2 - 1))));
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public void SetBlendShapeWeight(int index, float value) { }
        /// The mesh as it stands, with no bones to pose it.
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices; mesh.triangles = sharedMesh.triangles; mesh.uv = sharedMesh.uv;
            mesh.RecalculateBounds();
        }
    }
    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get { return points.Length; } set { Array.Resize(ref points, value); } }
        public Color startColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public void SetPosition(int index, Vector3 position) { points[index] = position; }
    }

    public class TextMesh : Component
    {
        public string text { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
    }
    public enum TextAlignment { Left, Center, Right }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }
    public class BoxCollider : Collider { }
    public class SphereCollider : Collider { }
    public class CapsuleCollider : Collider { }
    public class MeshCollider : Collider { }

    public class LODGroup : Component
    {
        public bool enabled { get; set; } = true;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        static Camera mainCache;
        /// The first enabled camera tagged MainCamera, kept until it stops being one.
        public static Camera main
        {
            get
            {
                if (mainCache != null && mainCache.isActiveAndEnabled && mainCache.gameObject.CompareTag("MainCamera")) return mainCache;
                return mainCache = FindObjectsOfType<Camera>().FirstOrDefault(c => c.gameObject.CompareTag("MainCamera"));
            }
        }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public RenderTexture targetTexture { get; set; }
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        /// <summary>
        /// In this stub the aspect is taken from the whole screen and is read-only. Unity's aspect
        /// can be set and, by default, follows the camera's rect and target texture.
        /// </summary>
        public float aspect { get { return (float)Screen.width / Screen.height; } }

        /// <summary>
        /// Draws nothing in this stub, unlike Unity, which renders the camera's view into its
        /// target.
        /// </summary>
        public void Render() { }

        public Ray ViewportPointToRay(Vector3 pos)
        {
            var p = ScreenToWorldPoint(new Vector3(pos.x * Screen.width, pos.y * Screen.height, 1f));
            return new Ray(transform.position, p - transform.position);
        }

        /// The screen pixel (x right, y up) and the depth in front of the camera of a point.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var p = transform.InverseTransformPoint(position);
            float f = 0.5f * Screen.height / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
            return new Vector3(Screen.width * 0.5f + p.x * f / z, Screen.height * 0.5f + p.y * f / z, p.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float f = 0.5f * Screen.height / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((position.x - Screen.width * 0.5f) * position.z / f, (position.y - Screen.height * 0.5f) * position.z / f, position.z);
            return transform.TransformPoint(local);
        }
    }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
        public int cullingMask { get; set; } = -1;
    }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static Color fogColor { get; set; }
        public static Color ambientLight { get; set; }
        public static float fogDensity { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static bool fog { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Material skybox { get; set; }
    }

    public static class QualitySettings
    {
        public static int pixelLightCount { get; set; } = 4;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// No colliders are hit here.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3 }
    public enum IndexFormat { UInt16, UInt32 }
}
