// Stand-in for the Unity engine's rendering data (UnityEngine.CoreModule): meshes, shaders,
// materials, textures and renderers hold what is set on them, as data. No pixel is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum AmbientMode { Skybox, Trilight, Flat = 3, Custom }

    /// <summary>Only the constant (l0) band is kept, in the interop's field names.</summary>
    public struct SphericalHarmonicsL2
    {
        public float shr0, shg0, shb0;
    }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] vertexData = Array.Empty<Vector3>(), normalData = Array.Empty<Vector3>();
        private Vector2[] uvData = Array.Empty<Vector2>();
        private Vector4[] tangentData = Array.Empty<Vector4>();
        private Color[] colorData = Array.Empty<Color>();
        private BoneWeight[] weightData = Array.Empty<BoneWeight>();
        private Matrix4x4[] bindposeData = Array.Empty<Matrix4x4>();
        private List<int[]> submeshes = new() { Array.Empty<int>() };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => vertexData.Length;
        public Il2CppStructArray<Vector3> vertices { get => vertexData; set => vertexData = value.ToArray(); }
        public Il2CppStructArray<Vector3> normals { get => normalData; set => normalData = value.ToArray(); }
        public Il2CppStructArray<Vector2> uv { get => uvData; set => uvData = value.ToArray(); }
        public Il2CppStructArray<Vector4> tangents { get => tangentData; set => tangentData = value.ToArray(); }
        public Il2CppStructArray<Color> colors { get => colorData; set => colorData = value.ToArray(); }
        public Il2CppStructArray<BoneWeight> boneWeights { get => weightData; set => weightData = value.ToArray(); }
        public Il2CppStructArray<Matrix4x4> bindposes { get => bindposeData; set => bindposeData = value.ToArray(); }

        public int subMeshCount
        {
            get => submeshes.Count;
            set { while (submeshes.Count < value) submeshes.Add(Array.Empty<int>()); if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value); }
        }

        /// <summary>Refuses indices outside the vertex range, or past 65535 on a 16-bit mesh, as Unity does.</summary>
        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= submeshes.Count) throw new IndexOutOfRangeException("Failed setting triangles. Submesh index is out of bounds.");
            int[] indices = triangles.ToArray();
            if (indices.Length % 3 != 0) throw new ArgumentException("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
            int limit = indexFormat == IndexFormat.UInt16 ? Math.Min(vertexData.Length, 65536) : vertexData.Length;
            if (indices.Any(i => i < 0 || i >= limit)) throw new ArgumentException("Failed setting triangles. Some indices are referencing out of bounds vertices.");
            submeshes[submesh] = indices;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => submeshes[submesh].ToArray();

        public void RecalculateBounds()
        {
            if (vertexData.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertexData[0], Vector3.zero);
            foreach (var v in vertexData) b.Encapsulate(v);
            bounds = b;
        }

        /// <summary>Area-weighted face normals summed per vertex.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[vertexData.Length];
            foreach (var t in submeshes)
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    var n = Vector3.Cross(vertexData[t[i + 1]] - vertexData[t[i]], vertexData[t[i + 2]] - vertexData[t[i]]);
                    sums[t[i]] += n; sums[t[i + 1]] += n; sums[t[i + 2]] += n;
                }
            normalData = sums.Select(n => n.normalized).ToArray();
        }

        internal override Object Clone() => new Mesh
        {
            indexFormat = indexFormat, bounds = bounds, vertexData = vertexData, normalData = normalData, uvData = uvData,
            tangentData = tangentData, colorData = colorData, weightData = weightData, bindposeData = bindposeData,
            submeshes = submeshes.Select(t => t.ToArray()).ToList()
        };
    }

    public sealed class Shader : Object
    {
        private readonly (string Name, ShaderPropertyType Type)[] properties;
        internal readonly string[] Passes;

        internal Shader(string name, IEnumerable<(string, ShaderPropertyType)> properties, IEnumerable<string> passes)
        {
            this.name = name;
            this.properties = properties.ToArray();
            Passes = passes.ToArray();
        }

        /// <summary>
        /// Fixed to true, where Unity reports whether the shader can run on the current graphics
        /// device.
        /// </summary>
        public bool isSupported => true;
        public int GetPropertyCount() => properties.Length;
        public string GetPropertyName(int index) => properties[index].Name;
        public ShaderPropertyType GetPropertyType(int index) => properties[index].Type;
        internal bool Has(string property) => properties.Any(p => p.Name == property);

        private static readonly Dictionary<string, Shader> builtIn = new();

        /// <summary>The engine's Standard shader and the game's own character shader.</summary>
        public static Shader Find(string name)
        {
            if (builtIn.TryGetValue(name, out var known) && known) return known;
            // Only the two names below resolve and any other name gives null; Unity's Shader.Find
            // returns any shader included in the build.
            var shader = name switch
            {
                "Standard" => new Shader(name, Props(
                    "_Color:Color _MainTex:Texture _Cutoff:Range _Glossiness:Range _GlossMapScale:Range _SmoothnessTextureChannel:Float " +
                    "_Metallic:Range _MetallicGlossMap:Texture _SpecularHighlights:Float _GlossyReflections:Float _BumpScale:Float " +
                    "_BumpMap:Texture _Parallax:Range _ParallaxMap:Texture _OcclusionStrength:Range _OcclusionMap:Texture " +
                    "_EmissionColor:Color _EmissionMap:Texture _DetailMask:Texture _DetailAlbedoMap:Texture _DetailNormalMapScale:Float " +
                    "_DetailNormalMap:Texture _UVSec:Float _Mode:Float _SrcBlend:Float _DstBlend:Float _ZWrite:Float"),
                    new[] { "FORWARD", "FORWARD_DELTA", "SHADOWCASTER", "DEFERRED", "META" }),
                "GTFO/Standard" => new Shader(name, Props(
                    "_Color:Color _MainTex:Texture _Cutoff:Range _Glossiness:Range _GlossMapScale:Range _Metallic:Range " +
                    "_MetallicGlossMap:Texture _BumpMap:Texture _EmissionColor:Color _EmissionMap:Texture _EnableFPSRendering:Float " +
                    "_Cull:Float _SrcBlend:Float _DstBlend:Float _ZWrite:Float"),
                    new[] { "DEFERRED", "FORWARD", "SHADOWCASTER" }),
                _ => null
            };
            if (shader != null) { shader.hideFlags = HideFlags.HideAndDontSave; builtIn[name] = shader; }
            return shader;
        }

        internal static IEnumerable<(string, ShaderPropertyType)> Props(string list) =>
            list.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(':'))
                .Select(p => (p[0], Enum.Parse<ShaderPropertyType>(p[1])));
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, float> floats = new();
        private readonly Dictionary<string, Color> colors = new();
        private readonly Dictionary<string, Texture> textures = new();
        private readonly Dictionary<string, Vector2> scales = new(), offsets = new();
        private readonly Dictionary<string, string> tags = new();
        private readonly List<string> keywords = new();
        private int queue = -1;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue;
            foreach (var p in source.floats) floats[p.Key] = p.Value;
            foreach (var p in source.colors) colors[p.Key] = p.Value;
            foreach (var p in source.textures) textures[p.Key] = p.Value;
            foreach (var p in source.scales) scales[p.Key] = p.Value;
            foreach (var p in source.offsets) offsets[p.Key] = p.Value;
            foreach (var p in source.tags) tags[p.Key] = p.Value;
            keywords.AddRange(source.keywords);
        }

        public Shader shader { get; set; }
        public bool HasProperty(string property) => shader && shader.Has(property);
        public int FindPass(string pass) => shader ? Array.FindIndex(shader.Passes, p => string.Equals(p, pass, StringComparison.OrdinalIgnoreCase)) : -1;

        public void SetFloat(string property, float value) => floats[property] = value;
        public void SetInt(string property, int value) => floats[property] = value;
        /// <summary>
        /// Unset properties read as 0, white, null, unit scale or zero offset here, not as the
        /// default values the shader declares, which is what Unity returns.
        /// </summary>
        public float GetFloat(string property) => floats.TryGetValue(property, out var v) ? v : 0f;
        public void SetColor(string property, Color value) => colors[property] = value;
        public Color GetColor(string property) => colors.TryGetValue(property, out var v) ? v : Color.white;
        public void SetTexture(string property, Texture value) => textures[property] = value;
        public Texture GetTexture(string property) => textures.TryGetValue(property, out var v) ? v : null;
        public void SetTextureScale(string property, Vector2 value) => scales[property] = value;
        public Vector2 GetTextureScale(string property) => scales.TryGetValue(property, out var v) ? v : new Vector2(1, 1);
        public void SetTextureOffset(string property, Vector2 value) => offsets[property] = value;
        public Vector2 GetTextureOffset(string property) => offsets.TryGetValue(property, out var v) ? v : new Vector2(0, 0);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }
        /// <summary>
        /// An unset queue always reads as Geometry (2000) here, where Unity returns the queue
        /// declared by the material's shader.
        /// </summary>
        public int renderQueue { get => queue >= 0 ? queue : (int)RenderQueue.Geometry; set => queue = value; }

        public void EnableKeyword(string keyword) { if (!keywords.Contains(keyword)) keywords.Add(keyword); }
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public string[] shaderKeywords => keywords.ToArray();
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            // The format, mip chain and linear flag are dropped and no pixel data is stored,
            // whereas Unity keeps all of them on the texture.
            this.width = width; this.height = height;
        }
    }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Transform probeAnchor { get; set; }
        public Il2CppReferenceArray<Material> sharedMaterials { get => materials; set => materials = value.ToArray(); }
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set => materials = new[] { value }; }
        /// <summary>Would the renderer be drawn: enabled, not forced off, in an active object.</summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        public Bounds bounds => WorldBounds(LocalBounds, BoundsSpace);
        private protected virtual Bounds LocalBounds => default;
        private protected virtual Transform BoundsSpace => transform;

        private static Bounds WorldBounds(Bounds local, Transform space)
        {
            var world = space.localToWorldMatrix;
            var b = new Bounds(world.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
                b.Encapsulate(world.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
            return b;
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private Transform[] boneList = Array.Empty<Transform>();
        public Mesh sharedMesh { get; set; }
        public Il2CppReferenceArray<Transform> bones { get => boneList; set => boneList = value.ToArray(); }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        private protected override Bounds LocalBounds => localBounds;
        private protected override Transform BoundsSpace => rootBone != null ? rootBone : transform;
    }

    public sealed class MeshRenderer : Renderer
    {
        private protected override Bounds LocalBounds { get { var filter = GetComponent<MeshFilter>(); return filter && filter.sharedMesh ? filter.sharedMesh.bounds : default; } }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class LightProbes : Object
    {
        public int count { get; internal set; }

        /// <summary>With no baked probes in the scene, Unity answers the ambient probe.</summary>
        public static void GetInterpolatedProbe(Vector3 position, Renderer renderer, out SphericalHarmonicsL2 probe)
        {
            // The position, the renderer and RenderSettings.ambientMode are ignored and the flat
            // ambient colour is always used, whereas Unity derives the ambient probe from the
            // skybox in Skybox mode and fills every band.
            var ambient = RenderSettings.ambientLight * RenderSettings.ambientIntensity;
            probe = new SphericalHarmonicsL2 { shr0 = ambient.r, shg0 = ambient.g, shb0 = ambient.b };
        }
    }

    public static class LightmapSettings
    {
        public static LightProbes lightProbes { get; set; }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static float ambientIntensity { get; set; } = 1f;
        public static Color ambientLight { get; set; } = new(0.212f, 0.227f, 0.259f);
    }
}
