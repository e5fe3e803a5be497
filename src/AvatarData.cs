/*
 * Loads an avatar from a binary file with header GTFOAVATAR version 1 into node and renderer
 * arrays, and builds the Unity objects they need from files beside it. An optional lilToon bundle
 * is shared by all instances through a static reference count. Failures there, or in the optional
 * material-region and sheen step, only log and disable those features; any other failure disposes
 * what was built and rethrows. Each surface gets its own Standard material, with textures cached
 * by name. The instance owns the materials, textures and bundles it creates until Dispose releases
 * them, and SharedResourcesAlive reports whether any were destroyed meanwhile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace LocalSuteraSwap;

internal sealed class AvatarData
{
    /// <summary>
    /// Filled only when both the region file and the material bundle exist. Entries read before a
    /// later failure in that step stay, even though SheenShader is then null.
    /// </summary>
    public readonly Dictionary<string, Rect> MaterialRegions = new();
    internal readonly Dictionary<int, Vector3> PalmDirections = new();
    /// <summary>
    /// Holds every texture this instance creates, keyed by the surface's file name, by
    /// surface-atlas.png, or by a matcap's full path. Surfaces naming the same file share one
    /// texture.
    /// </summary>
    private readonly Dictionary<string, Texture2D> textures = new();
    private readonly List<Material> materials = new();
    public Texture2D SurfaceAtlas;
    public Shader SheenShader;
    public Shader ToonShader;
    private AssetBundle toonBundle;
    /// <summary>
    /// Static across instances: the bundle is loaded once, and toonUsers counts the instances
    /// holding it so that the last Dispose unloads it.
    /// </summary>
    private static AssetBundle sharedToonBundle;
    private static int toonUsers;
    /// <summary>
    /// Set only once the cutout shader is found and supported, so SharedResourcesAlive checks the
    /// toon shader only when one was in use.
    /// </summary>
    private bool toonLoaded;
    private AssetBundle materialBundle;
    public Texture2D StockingMatcap;
    public Texture2D CrystalMatcap;
    /// <summary>
    /// False once any owned material, its shader, any owned texture, or a loaded toon shader has
    /// been destroyed. True when nothing was created.
    /// </summary>
    internal bool SharedResourcesAlive
    {
        get
        {
            if (toonLoaded && UnityObjectUtil.IsNullOrDestroyed(ToonShader))
                return false;
            return materials.All(m => !UnityObjectUtil.IsNullOrDestroyed(m) &&
                                      !UnityObjectUtil.IsNullOrDestroyed(m.shader)) &&
                   textures.Values.All(t => !UnityObjectUtil.IsNullOrDestroyed(t));
        }
    }
    public Node[] Nodes;
    public Part[] Renderers;
    /// <summary>
    /// Both arrays are parallel to Nodes by index.
    /// </summary>
    public bool[] ArmNodes;
    public bool[] FPSNodes;

    private static Vector3 Vec(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    private static Quaternion Quat(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    private static Color Col(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    /// <summary>
    /// Reads an int32 count, then calls read that many times in order. Negative counts or counts
    /// above 4,000,000 are rejected before allocating, and nested calls consume the stream
    /// sequentially.
    /// </summary>
    private static T[] Read<T>(BinaryReader r, Func<T> read)
    {
        var n = r.ReadInt32();
        if (n < 0 || n > 4_000_000) throw new InvalidDataException("Invalid array length");
        var items = new T[n];
        for (var i = 0; i < n; i++) items[i] = read();
        return items;
    }

    public static AvatarData Load(string path)
    {
        var d = new AvatarData();
        var toonPath = Path.Combine(Path.GetDirectoryName(path), "nailong-liltoon.bundle");
        if (File.Exists(toonPath))
            try
            {
                if (UnityObjectUtil.IsNullOrDestroyed(sharedToonBundle))
                    sharedToonBundle = AssetBundle.LoadFromFile(toonPath);
                d.toonBundle = sharedToonBundle;
                // The count rises only for a live bundle and before the shader checks, so an
                // instance whose shader is rejected still holds one reference for Dispose to
                // release.
                if (!UnityObjectUtil.IsNullOrDestroyed(d.toonBundle)) ++toonUsers;
                if (UnityObjectUtil.IsNullOrDestroyed(d.toonBundle)) throw new InvalidDataException("lilToon bundle failed");
                // If several shaders carry the cutout name, the last one wins.
                foreach (var o in d.toonBundle.LoadAllAssets(Il2CppType.Of<Shader>()))
                { var s = o.TryCast<Shader>(); if (!UnityObjectUtil.IsNullOrDestroyed(s) && s.name == "Hidden/lilToonCutout") d.ToonShader = s; }
                if (UnityObjectUtil.IsNullOrDestroyed(d.ToonShader) || !d.ToonShader.isSupported) throw new InvalidDataException("lilToon shader unsupported");
                d.toonLoaded = true;
                d.ToonShader.hideFlags |= HideFlags.HideAndDontSave;
                d.toonBundle.hideFlags |= HideFlags.HideAndDontSave;
                Plugin.Logger.LogInfo("SUTERA_LILTOON_LOADED shader=" + d.ToonShader.name);
            }
            catch (Exception ex) { d.ToonShader = null; Plugin.Logger.LogWarning("SUTERA_LILTOON_FALLBACK " + ex.Message); }
        // A failure past this point disposes what was already loaded, the shared toon bundle
        // included, before the exception leaves Load.
        try
        {
            var atlasPath = Path.Combine(Path.GetDirectoryName(path), "surface-atlas.png");
            if (File.Exists(atlasPath))
            {
                // Linear (non-sRGB) with mipmaps. A failure here aborts the whole load, unlike the
                // toon and sheen paths.
                var atlas = new Texture2D(2,2,TextureFormat.RGBA32,true,true);
                // Registered under its file name, before decoding, so Dispose and
                // SharedResourcesAlive cover it.
                d.textures["surface-atlas.png"]=atlas;
                if (!ImageConversion.LoadImage(atlas,File.ReadAllBytes(atlasPath),false))
                    throw new InvalidDataException("Surface atlas failed to load");
                d.SurfaceAtlas=atlas;
            }
            var directory = Path.GetDirectoryName(path);
            var regionPath = Path.Combine(directory, "material-regions.bin");
            var bundlePath = Path.Combine(directory, "sutera-materials.bundle");
            // Sheen materials need both files. A failure inside this block disables only this step
            // and keeps any bundle or matcap already created for Dispose.
            if (File.Exists(regionPath) && File.Exists(bundlePath))
            {
                try
                {
                    using (var reader = new BinaryReader(File.OpenRead(regionPath)))
                    {
                        // The header and names are length-prefixed strings as read by
                        // BinaryReader.ReadString.
                        if (reader.ReadString() != "SUTERA_MATERIAL_REGIONS")
                            throw new InvalidDataException("Material region header");
                        var count = reader.ReadInt32();
                        if (count < 0 || count > 1000)
                            throw new InvalidDataException("Material region count");
                        // Each entry is a name followed by x, y, width and height. A repeated name
                        // makes Add throw, and the catch below turns that into the fallback.
                        for (var index = 0; index < count; index++)
                            d.MaterialRegions.Add(reader.ReadString(), new Rect(
                                reader.ReadSingle(), reader.ReadSingle(),
                                reader.ReadSingle(), reader.ReadSingle()));
                    }
                    d.materialBundle = AssetBundle.LoadFromFile(bundlePath);
                    if (UnityObjectUtil.IsNullOrDestroyed(d.materialBundle))
                        throw new InvalidDataException("Material bundle could not be loaded");
                    d.SheenShader = d.materialBundle.LoadAsset("Assets/Shaders/MatcapSheen.shader",
                        Il2CppType.Of<Shader>()).TryCast<Shader>();
                    if (UnityObjectUtil.IsNullOrDestroyed(d.SheenShader) || !d.SheenShader.isSupported)
                        throw new InvalidDataException("MatCap shader unsupported");
                    // Matcaps go through ReadTexture and are registered under their full paths.
                    d.StockingMatcap = d.ReadTexture(Path.Combine(directory, "stockings-matcap.png"));
                    d.CrystalMatcap = d.ReadTexture(Path.Combine(directory, "crystal-matcap.png"));
                    Plugin.Logger.LogInfo("MATERIAL_DETAILS_LOADED shader=" +
                        d.SheenShader.name + " regions=" + d.MaterialRegions.Count);
                }
                catch (Exception exception)
                {
                    d.SheenShader = null;
                    Plugin.Logger.LogWarning("Material details unavailable; stable GTFO material retained: " +
                        exception.Message);
                }
            }
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                // The version must be exactly 1, and the string after it is read and discarded.
                if (r.ReadString() != "GTFOAVATAR" || r.ReadInt32() != 1) throw new InvalidDataException("Unknown avatar format");
                r.ReadString();
                // Node layout: name, parent index, local position, rotation and scale, humanoid
                // bone index (negative for none), world rotation, world position.
                d.Nodes = Read(r, () => new Node { Name = r.ReadString(), Parent = r.ReadInt32(), Position = Vec(r), Rotation = Quat(r), Scale = Vec(r), Human = r.ReadInt32(), WorldRotation = Quat(r), WorldPosition = Vec(r) });
                // Nodes without a humanoid index inherit one from a humanoid node with the same
                // base name, so Hips (1) takes the index of Hips. Two humanoid nodes that share a
                // base name make ToDictionary throw and abort the load.
                var humanIndex = d.Nodes.Where(n => n.Human >= 0).ToDictionary(n => BoneBase(n.Name), n => n.Human);
                foreach (var n in d.Nodes) if (n.Human < 0 && humanIndex.TryGetValue(BoneBase(n.Name), out var h)) n.Human = h;
                d.ArmNodes = new bool[d.Nodes.Length];
                d.FPSNodes = new bool[d.Nodes.Length];
                // Each walk follows Parent indices and stops at the first negative one, so roots
                // must carry a negative parent.
                for (var i=0;i<d.Nodes.Length;i++)
                {
                    // A node counts as arm if it or any ancestor is an upper arm.
                    for (var p=i;p>=0;p=d.Nodes[p].Parent)
                        if (d.Nodes[p].Human is (int)HumanBodyBones.LeftUpperArm or (int)HumanBodyBones.RightUpperArm) {d.ArmNodes[i]=true;break;}
                }
                for (var i = 0; i < d.Nodes.Length; i++)
                {
                    bool fps = false, external = false;
                    // Walks toward the root. The neck or head anywhere on the path excludes the
                    // node. Otherwise any humanoid ancestor includes it.
                    for (var p = i; p >= 0; p = d.Nodes[p].Parent)
                    {
                        var human = d.Nodes[p].Human;
                        if (human is (int)HumanBodyBones.Head or (int)HumanBodyBones.Neck) { external = true; break; }
                        if (human >= 0) fps = true;
                    }
                    // For example, a node under the spine with no neck or head above it is kept. A
                    // bone under the head, or one with no humanoid ancestor, is not.
                    d.FPSNodes[i] = fps && !external;
                }
                // Renderer layout: name, transform index, skinned flag, then length-prefixed
                // vertices, normals, UVs, tangents, colors, bone weights, bind poses, bone
                // indices, root bone, bounds center and size, and surfaces. Bind poses fill 16
                // floats through Unity's column-major Matrix4x4 indexer. Each surface holds
                // triangle indices, name, texture file, color, texture scale and offset, blend
                // mode, cutoff and cull mode.
                d.Renderers = Read(r, () => new Part { Name = r.ReadString(), Transform = r.ReadInt32(), Skinned = r.ReadBoolean(), Vertices = Read(r, () => Vec(r)), Normals = Read(r, () => Vec(r)), UV = Read(r, () => new Vector2(r.ReadSingle(), r.ReadSingle())), Tangents = Read(r, () => new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle())), Colors = Read(r, () => Col(r)), Weights = Read(r, () => new BoneWeight { boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(), boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(), weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() }), Bindposes = Read(r, () => { Matrix4x4 m = new(); for (var j=0;j<16;j++) m[j]=r.ReadSingle(); return m; }), Bones = Read(r, () => r.ReadInt32()), RootBone = r.ReadInt32(), Bounds = new Bounds(Vec(r), Vec(r)), Surfaces = Read(r, () => { var s = new Surface { Triangles = Read(r, () => r.ReadInt32()) }; var n=r.ReadString(); var tex=r.ReadString(); var color=Col(r); var scale=new Vector2(r.ReadSingle(),r.ReadSingle()); var offset=new Vector2(r.ReadSingle(),r.ReadSingle()); var mode=r.ReadInt32(); float cutoff=r.ReadSingle(); int cull=r.ReadInt32();
                    // Shader.Find runs once per surface, and without the Standard shader the whole
                    // load aborts.
                    var shader = Shader.Find("Standard"); if (UnityObjectUtil.IsNullOrDestroyed(shader)) throw new InvalidOperationException("Standard shader unavailable");
                    // Each material joins the owned list as soon as it is created, so Dispose
                    // covers it if a later read throws.
                    s.Material=new Material(shader); d.materials.Add(s.Material); s.Material.name=n+"_GTFO"; s.Material.color=color; s.Material.SetFloat("_Glossiness",.1f); s.Material.SetFloat("_Metallic",0f);
                    // Textures load once per file name, relative to the avatar's directory, as
                    // sRGB with mipmaps. The entry is stored before decoding, so a texture that
                    // fails to decode is still destroyed.
                    if(!string.IsNullOrEmpty(tex)) { if(!d.textures.TryGetValue(tex,out var texture)) { texture=new Texture2D(2,2,TextureFormat.RGBA32,true); d.textures[tex]=texture; if(!ImageConversion.LoadImage(texture,File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(path),tex)),false)) throw new InvalidDataException("Texture failed: "+tex); } s.Material.mainTexture=texture; }
                    s.Material.mainTextureScale=scale; s.Material.mainTextureOffset=offset; s.Material.SetInt("_Cull",cull);
                    // Mode 1 sets up Standard cutout: One/Zero blending, depth writes and alpha test
                    // at the AlphaTest queue. Other modes keep the opaque defaults.
                    if(mode==1){s.Material.SetFloat("_Mode",1);s.Material.SetFloat("_Cutoff",cutoff);s.Material.SetInt("_SrcBlend",(int)UnityEngine.Rendering.BlendMode.One);s.Material.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.Zero);s.Material.SetInt("_ZWrite",1);s.Material.EnableKeyword("_ALPHATEST_ON");s.Material.SetOverrideTag("RenderType","TransparentCutout");s.Material.renderQueue=(int)UnityEngine.Rendering.RenderQueue.AlphaTest;}
                    return s; }) });
                // Leftover bytes after the last renderer reject the file.
                if (r.BaseStream.Position != r.BaseStream.Length) throw new InvalidDataException("Unexpected avatar bytes");
            }
        }
        catch { d.Dispose(); throw; }
        // HideAndDontSave is set only after a successful load. It hides these objects and keeps
        // Unity from unloading them as unused assets.
        foreach (var material in d.materials) material.hideFlags |= HideFlags.HideAndDontSave;
        foreach (var texture in d.textures.Values) texture.hideFlags |= HideFlags.HideAndDontSave;
        if (!UnityObjectUtil.IsNullOrDestroyed(d.SheenShader)) d.SheenShader.hideFlags |= HideFlags.HideAndDontSave;
        if (!UnityObjectUtil.IsNullOrDestroyed(d.materialBundle)) d.materialBundle.hideFlags |= HideFlags.HideAndDontSave;
        return d;
    }

    /// <summary>
    /// Decodes an sRGB mipmapped texture with clamped wrapping. It is registered under its full
    /// path before decoding, so Dispose reaches it even if decoding throws.
    /// </summary>
    private Texture2D ReadTexture(string path)
    {
        var texture=new Texture2D(2,2,TextureFormat.RGBA32,true,false);
        textures[path]=texture;
        if(!ImageConversion.LoadImage(texture,File.ReadAllBytes(path),false))
            throw new InvalidDataException("Texture failed: "+Path.GetFileName(path));
        texture.wrapMode=TextureWrapMode.Clamp;
        return texture;
    }

    /// <summary>
    /// Destroys part meshes, owned materials and textures, unloads the material bundle together
    /// with its loaded assets, and releases this instance's toon reference. Clearing toonBundle
    /// keeps a second call from lowering the count again.
    /// </summary>
    public void Dispose()
    {
        // Renderers is null when Load failed before the parts were read.
        foreach (var part in Renderers ?? Array.Empty<Part>())
        {
            if (!UnityObjectUtil.IsNullOrDestroyed(part.BodyMesh)) UnityEngine.Object.Destroy(part.BodyMesh);
            if (!UnityObjectUtil.IsNullOrDestroyed(part.ArmsMesh)) UnityEngine.Object.Destroy(part.ArmsMesh);
        }
        foreach (var m in materials) if (!UnityObjectUtil.IsNullOrDestroyed(m)) UnityEngine.Object.Destroy(m);
        foreach (var t in textures.Values) if (!UnityObjectUtil.IsNullOrDestroyed(t)) UnityEngine.Object.Destroy(t);
        if (!UnityObjectUtil.IsNullOrDestroyed(materialBundle)) materialBundle.Unload(true);
        if (!UnityObjectUtil.IsNullOrDestroyed(toonBundle)) { toonBundle = null; if (--toonUsers == 0) { sharedToonBundle.Unload(true); sharedToonBundle = null; } }
    }
    /// <summary>
    /// Cuts at the first '(', lowercases, and keeps only letters and digits, so "Left_UpperArm (1)"
    /// becomes "leftupperarm".
    /// </summary>
    private static string BoneBase(string name)
    {
        var index=name.IndexOf('('); if(index>=0)name=name[..index];
        return new string(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
    }

}
