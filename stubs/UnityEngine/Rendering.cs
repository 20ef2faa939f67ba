// Stand-in for Unity: meshes, renderers, textures, cameras, lights, lightmaps and the other scene
// components the program uses. Nothing is drawn; each keeps the state the engine would keep.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the state that Unity's rendering and scene components hold, without drawing anything.
    /// Code can set meshes, lightmaps, probes, command buffers and particle counts, then read the
    /// results back.
    /// </summary>
    public class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        /// <summary>
        /// Unlike vertices, which is copied as in Unity, these properties hand out and keep the
        /// caller's own array; Unity copies on every get and set. Setting triangles here also skips
        /// Unity's check that each index is below the vertex count.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector2[] uv2 { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Color32[] colors32 { get; set; } = new Color32[0];
        public int vertexCount => _vertices.Length;

        public void Clear()
        {
            _vertices = new Vector3[0];
            triangles = new int[0];
            uv = uv2 = new Vector2[0];
            normals = new Vector3[0];
            tangents = new Vector4[0];
            colors32 = new Color32[0];
        }

        /// <summary>Joins the meshes into this one, each moved by its instance's transform.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes = true)
        {
            // The mergeSubMeshes argument is ignored, since a mesh here has no submeshes; the
            // triangles of every instance go into one list.
            var verts = new List<Vector3>();
            var tris = new List<int>();
            var uvs = new List<Vector2>();
            var uvs2 = new List<Vector2>();
            var norms = new List<Vector3>();
            var tans = new List<Vector4>();
            var cols = new List<Color32>();
            foreach (CombineInstance ci in combine)
            {
                Mesh m = ci.mesh;
                tris.AddRange(m.triangles.Select(t => t + verts.Count));
                verts.AddRange(m._vertices.Select(v => ci.transform.MultiplyPoint(v)));
                uvs.AddRange(PerVertex(m, m.uv));
                uvs2.AddRange(PerVertex(m, m.uv2));
                norms.AddRange(PerVertex(m, m.normals).Select(ci.transform.MultiplyVector));
                tans.AddRange(PerVertex(m, m.tangents).Select(t =>
                {
                    Vector3 d = ci.transform.MultiplyVector(new Vector3(t.x, t.y, t.z));
                    return new Vector4(d.x, d.y, d.z, t.w);
                }));
                cols.AddRange(PerVertex(m, m.colors32));
            }
            Clear();
            _vertices = verts.ToArray();
            triangles = tris.ToArray();
            uv = uvs.ToArray();
            uv2 = uvs2.ToArray();
            normals = norms.ToArray();
            tangents = tans.ToArray();
            colors32 = cols.ToArray();
        }

        /// <summary>The channel as given, or zeros where the mesh has none for its vertices.</summary>
        static T[] PerVertex<T>(Mesh m, T[] channel) => channel.Length == m.vertexCount ? channel : new T[m.vertexCount];
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public Matrix4x4 transform;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public int lightmapIndex = -1;
        public Vector4 lightmapScaleOffset = new Vector4(1, 1, 0, 0);
        public int realtimeLightmapIndex = -1;
        public Vector4 realtimeLightmapScaleOffset = new Vector4(1, 1, 0, 0);
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
    }

    public class MeshRenderer : Renderer { }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public void SetTexture(string name, Texture value) => textures[name] = value;

        public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        internal byte[] rgba;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            rgba = new byte[width * height * 4];
        }

        internal static Texture2D Decode(byte[] data)
        {
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                return new Texture2D(img.Width, img.Height) { rgba = img.Data };
            }
            catch (Exception)
            {
                // The engine hands back a small placeholder for data it can't decode.
                return new Texture2D(8, 8);
            }
        }

        public byte[] EncodeToPNG()
        {
            var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }

    public enum RenderTextureFormat { ARGB32 }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth buffer and format arguments are ignored, and each call makes a new texture,
        /// whereas Unity hands out a matching one from its pool of temporaries.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            new RenderTexture { width = width, height = height };

        /// <summary>
        /// Unity returns the texture to that pool for reuse; here it is destroyed.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot are dropped, so the sprite keeps only its texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class Camera : Behaviour
    {
        readonly List<(CameraEvent evt, CommandBuffer buffer)> buffers = new List<(CameraEvent, CommandBuffer)>();

        public float farClipPlane = 1000f;
        public float fieldOfView = 60f;
        public RenderTexture targetTexture;

        /// <summary>The first enabled camera on an active object tagged MainCamera.</summary>
        public static Camera main => PlayerLoop.FindAll<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera");

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            float halfH = p.z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float halfW = halfH * pixelWidth / pixelHeight;
            var local = new Vector3((p.x / pixelWidth * 2 - 1) * halfW, (p.y / pixelHeight * 2 - 1) * halfH, p.z);
            return transform.position + transform.rotation * local;
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Remove((evt, buffer));

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.Where(b => b.evt == evt).Select(b => b.buffer).ToArray();
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 720;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            // Here the new size shows at once and the fullscreen argument is ignored; Unity
            // applies a resolution change only after the current frame has finished.
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class QualitySettings
    {
        static int level = 2;

        public static int GetQualityLevel() => level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true) => level = index;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }

    public enum LightmapBakeType { Mixed = 1, Baked = 2, Realtime = 4 }

    public enum MixedLightingMode { IndirectOnly = 0, Subtractive = 1, Shadowmask = 2 }

    public struct LightBakingOutput
    {
        public int probeOcclusionLightIndex;
        public int occlusionMaskChannel;
        public LightmapBakeType lightmapBakeType;
        public MixedLightingMode mixedLightingMode;
        public bool isBaked;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public float spotAngle = 30f;
        public LightBakingOutput bakingOutput;
    }

    public enum LightmapsMode { NonDirectional = 0, CombinedDirectional = 1 }

    public class LightmapData
    {
        public Texture2D lightmapColor;
        public Texture2D shadowMask;
    }

    /// <summary>Built by the engine from a scene's baked probes; here the host makes one.</summary>
    public class LightProbes : Object
    {
        public SphericalHarmonicsL2[] bakedProbes;
    }

    public static class LightmapSettings
    {
        static LightmapData[] _lightmaps = new LightmapData[0];

        /// <summary>As in the engine, reads and writes copy the slots.</summary>
        public static LightmapData[] lightmaps
        {
            get => _lightmaps.Select(Copy).ToArray();
            set => _lightmaps = value == null ? new LightmapData[0] : value.Select(Copy).ToArray();
        }

        static LightmapData Copy(LightmapData d) => new LightmapData { lightmapColor = d?.lightmapColor, shadowMask = d?.shadowMask };

        public static LightmapsMode lightmapsMode;
        public static LightProbes lightProbes;
    }

    public static class RenderSettings
    {
        public static SphericalHarmonicsL2 ambientProbe;
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];

        public LOD[] GetLODs() => (LOD[])lods.Clone();

        public void SetLODs(LOD[] value) => lods = (LOD[])value.Clone();
    }

    public class Terrain : Behaviour
    {
        public int lightmapIndex = -1;
        public Vector4 lightmapScaleOffset = new Vector4(1, 1, 0, 0);
        /// <summary>Nothing is drawn here, so there is nothing to refresh.</summary>
        public void Flush() { }
    }

    /// <summary>Plays until stopped; its particles are those emitted and not cleared.</summary>
    public class ParticleSystem : Component
    {
        bool playing = true;
        bool trailsEnabled;

        public int particleCount { get; private set; }
        public TrailModule trails => new TrailModule(this);

        public struct TrailModule
        {
            readonly ParticleSystem ps;

            internal TrailModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { get => ps.trailsEnabled; set => ps.trailsEnabled = value; }
        }

        /// <summary>
        /// Here the count only grows until Clear is called; Unity caps emission at the system's
        /// maximum particle count and removes particles as their lifetimes end.
        /// </summary>
        public void Emit(int count) => particleCount += count;

        public void Stop() => playing = false;

        public void Clear() => particleCount = 0;

        public bool IsAlive() => playing || particleCount > 0;
    }

    public class TrailRenderer : Renderer
    {
        readonly List<Vector3> points = new List<Vector3>();

        public int positionCount => points.Count;

        /// <summary>
        /// Points stay until Clear is called, whereas a Unity trail drops them as they age past its
        /// time.
        /// </summary>
        public void AddPosition(Vector3 position) => points.Add(position);

        public void Clear() => points.Clear();
    }

    public class Animator : Behaviour { }

    public class AnimationCurve { }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class CharacterController : Collider { }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeForwardOpaque = 3 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    public class CommandBuffer
    {
        public string name = "";
        public readonly List<(Mesh mesh, Matrix4x4 matrix, Material material)> draws = new List<(Mesh, Matrix4x4, Material)>();

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) => draws.Add((mesh, matrix, material));

        public void Clear() => draws.Clear();
    }

    [System.Runtime.CompilerServices.InlineArray(27)]
    struct Coefficients
    {
        float first;
    }

    /// <summary>Nine coefficients for each of the red, green and blue channels.</summary>
    public struct SphericalHarmonicsL2
    {
        Coefficients c;

        public float this[int rgb, int coefficient]
        {
            get => c[rgb * 9 + coefficient];
            set => c[rgb * 9 + coefficient] = value;
        }
    }
}
