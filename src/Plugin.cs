/*
 * Provides the BepInEx IL2CPP plugin entry and the mesh data types used to build replacement
 * avatars. Load binds every config entry, including one scale, first-person and vertical-offset
 * entry per outfit, then hands the config to SuteraOutfit and attaches an injected Driver
 * component. The Outfit* accessors fall back to defaults for out-of-range indices or unbound
 * entries. Part.Build turns stored vertex, weight and submesh data into a Unity Mesh and caches
 * it: either the whole body, or a compact first-person mesh holding only arm-weighted triangles
 * and the bones they use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Hook;
using BepInEx.Unity.IL2CPP.Utils;
using GameData;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;
using Player;
using SNetwork;
using UnityEngine;
using UnityEngine.Rendering;

namespace LocalSuteraSwap;

/// <summary>
/// Each helper relies on Il2CppInterop's implicit conversions, so call sites can convert explicitly
/// between managed arrays or delegates and their IL2CPP counterparts.
/// </summary>
static class Interop
{
    /// <summary>
    /// Goes through UnityEngine.Object's overloaded comparison, so a destroyed object counts as
    /// missing, not just a null reference.
    /// </summary>
    public static bool Exists(UnityEngine.Object o) => o != null;
    public static Il2CppStructArray<T> ToStructArray<T>(T[] src) where T : unmanaged => src;
    public static Il2CppReferenceArray<T> ToReferenceArray<T>(T[] src) where T : Il2CppObjectBase => src;
    public static global::Il2CppSystem.Action<T> ToAction<T>(Action<T> src) => src;
    public static T[] ToManagedArray<T>(Il2CppArrayBase<T> src) => src;
}

/// <summary>
/// The soft dependency only affects load order when that plugin is installed; the hard one stops
/// loading without GTFO-API.
/// </summary>
[BepInPlugin("local.gtfo.nailong.avatar", "NAILONG Avatar Replacement", "1.4.1.0")]
[BepInDependency("dev.gtfomodding.gtfo-api", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("local.gtfo.manuka.avatar", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Stays null until Load runs, so Hotkeys and Part.Build must not log before then.
    /// </summary>
    internal static ManualLogSource Logger = null!;
    internal static ConfigEntry<bool> Enabled = null!, AllPlayers = null!, FirstPerson = null!;
    internal static ConfigEntry<int> OutfitIndex = null!;
    /// <summary>
    /// Parallel per-outfit tables indexed by outfit number; Load loops over OutfitFiles.Length and
    /// writes the four-slot entry arrays, so all of these must stay the same length.
    /// </summary>
    internal static readonly string[] OutfitFiles = { "nailong.avatar", "naidan.avatar", "naiwa.avatar", "nai.avatar" };
    internal static readonly string[] OutfitLabels = { "NAILONG", "NAIDAN", "NAIWA", "nai" };
    internal static readonly string[] OutfitDescriptions = { "小奶龙", "奶蛋", "奶娃", "奶龙小可爱" };
    // 每套服装自己的缩放 / 开关 / 垂直偏移。
    internal static readonly ConfigEntry<float>[] OutfitScaleEntry = new ConfigEntry<float>[4];
    internal static readonly ConfigEntry<bool>[] OutfitFirstPersonEntry = new ConfigEntry<bool>[4];
    internal static readonly ConfigEntry<float>[] OutfitVerticalEntry = new ConfigEntry<float>[4];

    /// <summary>
    /// Returns 1 for an out-of-range index, an unbound entry, or a non-positive value, so a
    /// configured 0 or -0.5 becomes 1 and cannot collapse the model.
    /// </summary>
    internal static float OutfitScale(int outfit)
    {
        if (outfit < 0 || outfit >= OutfitScaleEntry.Length || OutfitScaleEntry[outfit] == null) return 1f;
        float value = OutfitScaleEntry[outfit].Value;
        return value > 0f ? value : 1f;
    }

    /// <summary>
    /// Defaults to true when the index is out of range or the entry is unbound.
    /// </summary>
    internal static bool OutfitUsesFirstPerson(int outfit)
    {
        if (outfit < 0 || outfit >= OutfitFirstPersonEntry.Length || OutfitFirstPersonEntry[outfit] == null) return true;
        return OutfitFirstPersonEntry[outfit].Value;
    }

    /// <summary>
    /// Defaults to 0; negative values pass through unchanged and sink the model.
    /// </summary>
    internal static float OutfitVerticalOffset(int outfit)
    {
        if (outfit < 0 || outfit >= OutfitVerticalEntry.Length || OutfitVerticalEntry[outfit] == null) return 0f;
        return OutfitVerticalEntry[outfit].Value;
    }
    internal static ConfigEntry<float> Scale = null!, LobbyArmClearance = null!, WideArmLateralOffset = null!, BackwardOffset = null!;
    internal static ConfigEntry<float> LilToonBrightness = null!, LilToonEmissionRatio = null!, LobbyBrightness = null!;
    internal static ConfigEntry<bool> GameShader = null!, UseLilToon = null!, MaterialDetails = null!, StockingDetails = null!, FirstPersonLilToon = null!;
    internal static ConfigEntry<bool> SecondaryMotion = null!;
    internal static ConfigEntry<float> MotionStrength = null!;
    /// <summary>
    /// Set in Load to the directory holding the plugin assembly.
    /// </summary>
    internal static string Folder = null!;

    /// <summary>
    /// Logger and Folder are set first, and every entry is bound before SuteraOutfit.Initialize and
    /// before the Driver exists, so nothing reads an unbound entry.
    /// </summary>
    public override void Load()
    {
        Logger = Log;
        Folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;
        Enabled = Config.Bind("General", "Enabled", true, "启用人物模型替换。游戏中按 F7 开关。");
        AllPlayers = Config.Bind("General", "ReplaceAllPlayers", true, "同时替换其他也选了这套模型的玩家。改成 false 则只替换本地玩家。");
        FirstPerson = Config.Bind("General", "ReplaceFirstPersonArms", false, "替换第一人称的手臂、躯干和腿（沿用原版骨骼，不含头部）。默认关闭，游戏中按 F9 开关；开启后还需对应服装的 ReplaceFirstPerson 为 true。");
        // Bind keeps a value already stored in the config file; the default 0 applies only on
        // first run.
        OutfitIndex = Config.Bind("Outfit", "SelectedOutfit", 0, "当前使用的自定义服装：0 = NAILONG，1 = NAIDAN，2 = NAIWA，3 = nai。在衣柜里点对应卡片会自动写入。");
        FirstPersonLilToon = Config.Bind("Rendering", "FirstPersonUseLilToon", false, "第一人称也使用 lilToon。默认 false，手模优先使用游戏兼容材质以降低渲染负担；第三人称仍由 UseLilToon 控制。修改后重启游戏生效。");
        // 每套服装的单独配置段，分类名取自 OutfitLabels。
        float[] defaultOutfitScale = { 1f, 0.7f, 1f, 0.4f };
        bool[] defaultOutfitFirstPerson = { true, true, true, true };
        for (int i = 0; i < OutfitFiles.Length; i++)
        {
            // Gives section names such as "Outfit.NAIWA", one section per outfit label.
            string section = "Outfit." + OutfitLabels[i];
            float defaultScale = i < defaultOutfitScale.Length ? defaultOutfitScale[i] : 1f;
            // An outfit beyond the defaults table gets false, not true.
            bool defaultFirstPerson = i < defaultOutfitFirstPerson.Length && defaultOutfitFirstPerson[i];
            OutfitScaleEntry[i] = Config.Bind(section, "ScaleMultiplier", defaultScale,
                "这套服装额外的缩放倍率。1 = 不额外缩放（只吃 [General] 的 BodyScaleMultiplier）。和全局倍率一样绕胯骨等比缩放，常用 0.5~0.8。");
            OutfitFirstPersonEntry[i] = Config.Bind(section, "ReplaceFirstPerson", defaultFirstPerson,
                "这套服装是否替换第一人称模型。关掉后第一人称保持原版手臂，模型只出现在第三人称。");
            OutfitVerticalEntry[i] = Config.Bind(section, "VerticalOffset", 0f,
                "这套服装额外的垂直偏移，单位米。正数上移、负数下沉。默认 0。");
        }
        Scale = Config.Bind("General", "BodyScaleMultiplier", 0.65f, "整体缩放倍率。1 = 与原版骨架腿长一致；小于 1 是绕胯骨等比缩小，脚会离地（0.8 约浮空 15 cm），常用 0.6~0.7。");
        GameShader = Config.Bind("Rendering", "UseGameCharacterShader", true, "使用 GTFO 原版人物着色器，兼容游戏内光照。");
        MaterialDetails = Config.Bind("Rendering", "EnhancedStockingsAndCrystals", true, "给丝袜和水晶加原版的视角相关 MatCap 高光。F6 可临时对比。");
        StockingDetails = Config.Bind("Rendering", "StockingFabricSheen", true, "丝袜布料的柔光效果。F5 单独开关丝袜，不影响水晶增强。");
        UseLilToon = Config.Bind("Rendering", "UseLilToon", true, "使用 Unity2019 编译的 lilToon。F6 与兼容 GTFO 材质对比。");
        LilToonBrightness = Config.Bind("Rendering", "LilToonBrightness", 0.30f, "反照率亮度补偿，用来抵消 GTFO 的曝光。原贴图和 alpha 通道不变。");
        LilToonEmissionRatio = Config.Bind("Rendering", "LilToonEmissionRatio", 0.125f, "贴图色自发光强度，相对原版 0.20 最低光照基线。0.125 = 0.025 自发光下限，0 = 关闭自发光。光照着色和场景光照探针仍然生效，实际观感取决于游戏曝光。");
        LobbyBrightness = Config.Bind("Rendering", "LobbyBrightness", 0.80f, "大厅预览单独的反照率补偿。大厅 UI 相机不走关卡曝光，所以用固定 0.60 光底。不会照亮关卡内的模型。");
        LobbyArmClearance = Config.Bind("Animation", "LobbyArmClearanceDegrees", 14f, "大厅预览时上臂外张的角度，避免手穿裙子。不改权重和骨长，关卡内瞄准不受影响。");
        WideArmLateralOffset = Config.Bind("Animation", "WideModelArmLateralOffsetMeters", 0.16f, "胖体型模型（NAIDAN / NAIWA）的手臂横向外移距离。奶娃躯干很宽，手臂放下会陷进身体；这里只平移自定义模型的上臂骨骼，让整条手臂悬在躯干外侧，不会旋转手臂，也不会影响原版武器/装备挂点。手臂抬起或瞄准时会自动减弱。");
        BackwardOffset = Config.Bind("General", "ModelBackwardOffset", 0f, "整体沿角色自身背向平移，单位米。正数把模型挪到镜头后方，负数往前。脚会跟着挪，建议 0~0.15，0 = 原对齐。");
        SecondaryMotion = Config.Bind("Animation", "SecondaryMotion", true, "头发、袖子、裙摆、飘带的轻量弹簧晃动。F4 开关。不改权重、骨长和人形骨骼旋转。");
        MotionStrength = Config.Bind("Animation", "SecondaryMotionStrength", 1f, "弹簧晃动强度倍率（0~1.5）。角度安全上限始终生效。");
        // Receives the same ConfigFile after every entry above is bound.
        SuteraOutfit.Initialize(Config);
        // The managed Driver type must be registered with IL2CPP before AddComponent can create
        // it.
        ClassInjector.RegisterTypeInIl2Cpp<Driver>();
        AddComponent<Driver>();
        Log.LogInfo("Avatar replacement installed; visual changes are local to this client. F7 toggles, F8 captures a screenshot.");
    }
}

// ---------- Avatar data ----------
/// <summary>
/// One submesh of a part: its triangle indices and the material built for it.
/// </summary>
sealed class Surface { public int[] Triangles = null!; public Material Material = null!; }
sealed class Node { public string Name = null!; public int Parent; public int Human; public Vector3 Position, Scale, WorldPosition; public Quaternion Rotation, WorldRotation; }
/// <summary>
/// Holds raw mesh data for one avatar part; Bones entries index the per-node flags that Build and
/// FilterArms receive.
/// </summary>
sealed class Part
{
    public string Name = null!; public int Transform, RootBone; public bool Skinned; public int[] Bones = null!;
    public BoneWeight[] Weights = null!; public Vector3[] Vertices = null!, Normals = null!;
    public Vector2[] UV = null!; public Vector4[] Tangents = null!; public Color[] Colors = null!;
    public Matrix4x4[] Bindposes = null!; public Bounds Bounds; public Surface[] Surfaces = null!;
    /// <summary>
    /// BodyMesh and ArmsMesh cache the two Build variants; FPSBones is filled only by an arms
    /// build, with the subset of Bones that mesh uses.
    /// </summary>
    public Mesh? BodyMesh, ArmsMesh; public int[] FPSBones = null!;
    /// <summary>
    /// Returns the cached mesh while it is still alive, otherwise builds and caches a new one. It
    /// returns null for an unskinned part requested as arms, or when no triangle survives
    /// filtering.
    /// </summary>
    public Mesh? Build(bool arms, bool[] armNodes)
    {
        if (arms && Interop.Exists(ArmsMesh)) return ArmsMesh; if (!arms && Interop.Exists(BodyMesh)) return BodyMesh;
        if (arms && !Skinned) return null; // un-skinned accessories keep their original binding instead of moving at world-local zero
        var triangles = Surfaces.Select(s => arms ? FilterArms(s.Triangles, armNodes) : s.Triangles).ToArray();
        if (triangles.All(t => t.Length == 0)) return null;
        // Arms keep only the vertices referenced by surviving triangles, sorted ascending; the
        // body keeps every vertex in order, so its triangles need no remapping.
        int[] vertices = arms ? triangles.SelectMany(t => t).Distinct().OrderBy(i => i).ToArray() : Enumerable.Range(0, Vertices.Length).ToArray();
        // Maps each old vertex index to its new one; slots for dropped vertices stay 0 and are
        // never read, because only kept triangles are remapped.
        var remap = new int[Vertices.Length]; for (int i = 0; i < vertices.Length; i++) remap[vertices[i]] = i;
        var weights = Skinned ? vertices.Select(i => Weights[i]).ToArray() : Array.Empty<BoneWeight>();
        var bones = Enumerable.Range(0, Bones.Length).ToArray();
        if (arms) {
            // Send only the bones actually used by this part to the FPS camera.
            var used = new HashSet<int>();
            // Zero-weight slots are ignored, so a bone appears only if some kept vertex actually
            // leans on it.
            foreach (var w in weights) { if (w.weight0 > 0) used.Add(w.boneIndex0); if (w.weight1 > 0) used.Add(w.boneIndex1); if (w.weight2 > 0) used.Add(w.boneIndex2); if (w.weight3 > 0) used.Add(w.boneIndex3); }
            bones = used.OrderBy(i => i).ToArray();
            // Example: Bones [10,11,12,13] with used {1,3} gives map[1]=0 and map[3]=1, FPSBones
            // [11,13], and bindposes taken from indices 1 and 3. Unused slots stay 0; zero-weight
            // indices land there harmlessly.
            var map = new int[Bones.Length]; for (int i=0;i<bones.Length;i++) map[bones[i]] = i;
            for (int i=0;i<weights.Length;i++) { var w = weights[i]; w.boneIndex0=map[w.boneIndex0]; w.boneIndex1=map[w.boneIndex1]; w.boneIndex2=map[w.boneIndex2]; w.boneIndex3=map[w.boneIndex3]; weights[i]=w; }
            FPSBones = bones.Select(i => Bones[i]).ToArray();
        }
        // Above 65535 vertices, 16-bit indices cannot address every vertex, so 32-bit indices are
        // used. HideAndDontSave keeps the mesh out of the hierarchy and from being unloaded as
        // unused.
        var mesh = new Mesh { name = Name + (arms ? "_FPS" : "_Body"), hideFlags = HideFlags.HideAndDontSave, indexFormat = vertices.Length > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16 };
        mesh.vertices = Interop.ToStructArray(vertices.Select(i => Vertices[i]).ToArray());
        // Optional channels are copied only when their length matches the vertex count; mismatched
        // arrays are skipped.
        if (Normals.Length == Vertices.Length) mesh.normals = Interop.ToStructArray(vertices.Select(i => Normals[i]).ToArray());
        if (UV.Length == Vertices.Length) mesh.uv = Interop.ToStructArray(vertices.Select(i => UV[i]).ToArray());
        if (Tangents.Length == Vertices.Length) mesh.tangents = Interop.ToStructArray(vertices.Select(i => Tangents[i]).ToArray());
        if (Colors.Length == Vertices.Length) mesh.colors = Interop.ToStructArray(vertices.Select(i => Colors[i]).ToArray());
        if (Skinned) { mesh.boneWeights = Interop.ToStructArray(weights); mesh.bindposes = Interop.ToStructArray(bones.Select(i => Bindposes[i]).ToArray()); }
        // Keeps one submesh per Surface even when an arms filter empties it, so submesh s still
        // lines up with Surfaces[s].Material.
        mesh.subMeshCount = Surfaces.Length;
        // Bounds are not recalculated per submesh, because the stored part Bounds are assigned
        // next.
        for (int s = 0; s < triangles.Length; s++) mesh.SetTriangles(Interop.ToStructArray(arms ? triangles[s].Select(v => remap[v]).ToArray() : triangles[s]), s, false);
        mesh.bounds = Bounds;
        // Normals are derived from triangles only when the source normals were absent or
        // mismatched.
        if (Normals.Length != Vertices.Length) mesh.RecalculateNormals();
        if (arms) ArmsMesh = mesh; else BodyMesh = mesh;
        Plugin.Logger.LogInfo($"COMPACT_MESH fps={arms} vertices={vertices.Length} bones={bones.Length}");
        return mesh;
    }
    /// <summary>
    /// Keeps a vertex when at least 0.6 of its skin weight sits on arm nodes, then keeps triangles
    /// whose three corners are all kept. Example: 0.5 upper arm, 0.2 forearm and 0.3 chest sum to
    /// 0.7 arm weight and are kept; a 0.5/0.5 split is dropped.
    /// </summary>
    private int[] FilterArms(int[] triangles, bool[] armNodes)
    {
        var keep = new bool[Vertices.Length];
        // Vertices with no weight entry stay unkept.
        for (int v = 0; v < keep.Length && v < Weights.Length; v++) {
            var w = Weights[v];
            float total = ArmWeight(w.boneIndex0, w.weight0, armNodes) + ArmWeight(w.boneIndex1, w.weight1, armNodes)
                + ArmWeight(w.boneIndex2, w.weight2, armNodes) + ArmWeight(w.boneIndex3, w.weight3, armNodes);
            keep[v] = total >= 0.6f;
        }
        var result = new List<int>();
        for (int i = 0; i < triangles.Length; i += 3)
            if (keep[triangles[i]] && keep[triangles[i + 1]] && keep[triangles[i + 2]]) { result.Add(triangles[i]); result.Add(triangles[i + 1]); result.Add(triangles[i + 2]); }
        return result.ToArray();
    }
    /// <summary>
    /// A bone index outside Bones contributes nothing, not an error.
    /// </summary>
    private float ArmWeight(int index, float weight, bool[] nodes) => index >= 0 && index < Bones.Length && nodes[Bones[index]] ? weight : 0f;
}
/// <summary>
/// Allows at most three acquisitions, each at least 2 units of the caller's clock after the
/// previous one. Example: now 0 succeeds, 1 fails, 2 and 4 succeed, and every later call fails. A
/// negative first time is refused, because nextAttempt starts at 0.
/// </summary>
sealed class FpsDiscoveryBudget
{
    private int attempts; private float nextAttempt;
    internal bool TryAcquire(float now)
    {
        if (attempts >= 3 || now < nextAttempt) return false;
        attempts++; nextAttempt = now + 2f; return true;
    }
}
