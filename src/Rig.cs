/*
 * Replaces the visible meshes of a native Unity character with an avatar described by AvatarData,
 * and drives the avatar's own bone hierarchy from the native skeleton. The constructor maps
 * humanoid avatar nodes to native Transforms and builds a private node hierarchy under a root kept
 * across scene loads. It rebinds one native host renderer to a rebuilt mesh, points the other
 * native skins at an empty mesh and hides the remaining originals. Animate is then called every
 * frame to sample native poses, place and scale the root, write rotations into both the Unity
 * nodes and SpringMotion, apply per-outfit arm changes, step the springs and sync visibility.
 * First-person rigs also patch FPSRenderer lists. Dispose restores the snapshotted native state,
 * destroys everything the rig created, and is also run by the constructor when construction
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Player;
using SNetwork;
using UnityEngine;

namespace LocalSuteraSwap
{
    internal sealed class Rig : IDisposable
    {
        /// <summary>
        /// Null for the lobby preview. Probe anchoring, renderer visibility, toon light limits and
        /// brightness all branch on whether an owning agent exists.
        /// </summary>
        public Player.PlayerAgent Owner;
        public SNet_Player NetworkOwner;
        public Animator Animator;
        /// <summary>
        /// True for the first-person build, which changes skeleton requirements, mesh building,
        /// shadow settings, material choice and FPSRenderer registration.
        /// </summary>
        public bool Arms;
        /// <summary>
        /// Outfit index passed to Plugin.OutfitScale and Plugin.OutfitVerticalOffset. Values 1, 2
        /// and 3 also select dedicated branches in the constructor and in Animate.
        /// </summary>
        public int Outfit;
        /// <summary>
        /// One-shot flags, so the placement and arm adjustment log lines appear once per rig rather
        /// than every frame.
        /// </summary>
        bool loggedPlacement;
        bool loggedArmClearance;
        public GameObject RenderRoot;
        /// <summary>
        /// Private root holding the avatar node hierarchy and any non-skinned mesh renderers. Valid
        /// requires it, and Dispose destroys it together with its children.
        /// </summary>
        GameObject Root;
        /// <summary>
        /// Indexed like data.Nodes. Entries stay null for nodes that no retained mesh part needs.
        /// </summary>
        Transform[] nodes;
        AvatarData data;
        /// <summary>
        /// Sheen renderer for the stocking region, which alone is also gated by
        /// Plugin.StockingDetails.
        /// </summary>
        SkinnedMeshRenderer stockingSheen;
        /// <summary>
        /// Static, so every rig shares one scene search result; CachedFPS refreshes it at most once
        /// per second.
        /// </summary>
        static FPSRenderer[] cachedFpsRenderers = Array.Empty<FPSRenderer>();
        static float nextFpsSceneSearch;
        /// <summary>
        /// Lossy scale of the animator at construction, the base that the leg ratio and outfit
        /// scale multiply.
        /// </summary>
        Vector3 targetScale;
        /// <summary>
        /// Animator transform that supplies the per-frame root rotation, the scale, and the
        /// fallback position when no live hips pose exists.
        /// </summary>
        Transform anchor;
        /// <summary>
        /// Probe anchor under Root. Animate moves it only for rigs with an owning agent.
        /// </summary>
        Transform lightingAnchor;
        Transform rootTransform;
        /// <summary>
        /// Last scale written to the root, so localScale is written only when the product actually
        /// changes.
        /// </summary>
        Vector3 lastScale;
        /// <summary>
        /// Unscaled time of the next maintenance pass in Animate, which runs every two seconds.
        /// </summary>
        float maintenanceAt;
        /// <summary>
        /// The single native renderer reused to draw the rebuilt skinned mesh; all other native
        /// skins get emptyMesh.
        /// </summary>
        SkinnedMeshRenderer host;
        GameObject hostObject;
        Mesh emptyMesh;
        /// <summary>
        /// Managed spring core that receives root-relative mapped rotations and returns poses for
        /// the dynamic nodes.
        /// </summary>
        SpringMotion spring;

        /// <summary>
        /// Binds one avatar node to a native Transform. Offset is the inverse native rest times the
        /// node's bind world rotation; Direction is the child node's offset in this node's bind
        /// frame, used to re-aim the bone at the live child.
        /// </summary>
        sealed class Mapping
        {
            public int Node, Human;
            public Transform Target, ChildTarget;
            public Quaternion TargetRest, Offset;
            public Vector3 Direction;
            public TargetPose Pose, ChildPose;
        }
        /// <summary>
        /// Per-frame sample of one native Transform. Mappings that share a target share one
        /// instance, so each Transform is read once per frame; Alive turns false once the Transform
        /// is destroyed.
        /// </summary>
        sealed class TargetPose
        {
            public Transform Target;
            public Quaternion Rotation;
            public Vector3 Position;
            public bool NeedsPosition;
            public bool Alive;
        }
        readonly List<Mapping> mappings = new List<Mapping>();
        readonly List<TargetPose> targetPoses = new List<TargetPose>();
        /// <summary>
        /// Parallel to originals: entry i holds the GameObject of originals[i], and Animate reads
        /// both lists by the same index.
        /// </summary>
        readonly List<GameObject> originalObjects = new List<GameObject>();
        /// <summary>
        /// Each native renderer the rig hides, with its forceRenderingOff value at capture so
        /// Dispose can put it back.
        /// </summary>
        readonly List<Tuple<Renderer, bool>> originals = new List<Tuple<Renderer, bool>>();
        readonly List<Renderer> visuals = new List<Renderer>();
        /// <summary>
        /// Materials created by this rig, destroyed in Dispose.
        /// </summary>
        readonly List<Material> ownMaterials = new List<Material>();
        readonly List<SkinnedMeshRenderer> sheenRenderers = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Face controllers disabled at construction, with their previous enabled state for
        /// restoration.
        /// </summary>
        readonly List<Tuple<PlayerFaceController, bool>> nativeFaces = new List<Tuple<PlayerFaceController, bool>>();
        readonly List<FPSRenderer> fpsRenderers = new List<FPSRenderer>();
        /// <summary>
        /// Rate limit on FPSRenderer scans, shared by the constructor and the periodic DiscoverFPS
        /// call.
        /// </summary>
        readonly FpsDiscoveryBudget fpsDiscovery = new FpsDiscoveryBudget();
        /// <summary>
        /// FPSRenderer instance id to the forward pass of a native entry it listed, used when a
        /// replacement material has no FORWARD pass.
        /// </summary>
        readonly Dictionary<int, int> fpsPasses = new Dictionary<int, int>();
        /// <summary>
        /// Copy of each FPSRenderer's renderer list taken before the rig first edits it, restored
        /// wholesale in Dispose.
        /// </summary>
        readonly Dictionary<int, FPSRenderer.RendererData[]> fpsSnapshots = new Dictionary<int, FPSRenderer.RendererData[]>();
        /// <summary>
        /// Ratio of native to avatar leg length times Plugin.Scale; stays 1 when the ratio cannot
        /// be measured.
        /// </summary>
        float scaleMultiplier = 1f;
        /// <summary>
        /// Avatar node index mapped to Hips, or -1; used as the lobby probe anchor.
        /// </summary>
        int mappedRootNode = -1;
        /// <summary>
        /// Meshes this rig built: the rebound host meshes and the sheen meshes. Installed and
        /// Dispose identify the rig's own assignments by membership in this list.
        /// </summary>
        readonly List<Mesh> ownMeshes = new List<Mesh>();
        /// <summary>
        /// Records every renderer property the rig overwrites, so Dispose can return each native
        /// skin to its prior state.
        /// </summary>
        sealed class SkinSnapshot
        {
            public SkinnedMeshRenderer Skin;
            public Mesh Mesh;
            public Transform[] Bones;
            public Transform RootBone;
            public Material[] Materials;
            public Bounds Bounds;
            public bool UpdateOffscreen, MotionVectors;
            public UnityEngine.Rendering.ShadowCastingMode Shadows;
            public bool ReceiveShadows;
            public UnityEngine.Rendering.LightProbeUsage LightProbes;
            public UnityEngine.Rendering.ReflectionProbeUsage ReflectionProbes;
            public Transform ProbeAnchor;
        }
        readonly List<SkinSnapshot> skinSnapshots = new List<SkinSnapshot>();
        /// <summary>
        /// One Mapping per HumanBodyBones value, chosen among nodes sharing a humanoid bone by the
        /// rule at its fill loop.
        /// </summary>
        readonly Dictionary<int, Mapping> mainMappings = new Dictionary<int, Mapping>();
        /// <summary>
        /// Keys and values are HumanBodyBones numbers. Each bone maps to the child that aims it,
        /// e.g. LeftUpperArm to LeftLowerArm, or Spine to Chest.
        /// </summary>
        static readonly Dictionary<int, int> Segments = new Dictionary<int, int>
        {
            { (int)HumanBodyBones.LeftUpperArm, (int)HumanBodyBones.LeftLowerArm }, { (int)HumanBodyBones.RightUpperArm, (int)HumanBodyBones.RightLowerArm },
            { (int)HumanBodyBones.LeftLowerArm, (int)HumanBodyBones.LeftHand }, { (int)HumanBodyBones.RightLowerArm, (int)HumanBodyBones.RightHand },
            { (int)HumanBodyBones.LeftUpperLeg, (int)HumanBodyBones.LeftLowerLeg }, { (int)HumanBodyBones.RightUpperLeg, (int)HumanBodyBones.RightLowerLeg },
            { (int)HumanBodyBones.LeftLowerLeg, (int)HumanBodyBones.LeftFoot }, { (int)HumanBodyBones.RightLowerLeg, (int)HumanBodyBones.RightFoot },
            { (int)HumanBodyBones.Spine, (int)HumanBodyBones.Chest }, { (int)HumanBodyBones.Chest, (int)HumanBodyBones.Neck }, { (int)HumanBodyBones.Neck, (int)HumanBodyBones.Head }
        };

        // Resolve native limb length in Unity's scaled hierarchy.
        static float NativeLegLength(Animator animator, Animator prefab, Transform hips, Transform foot)
        {
            // Preferred path: the vertical distance between Hips and LeftFoot in the prefab root's
            // space, taken from an unanimated asset so the current pose does not shorten it.
            if (prefab != null && prefab.isHuman)
            {
                Transform prefabHips = prefab.GetBoneTransform(HumanBodyBones.Hips),
                    prefabFoot = prefab.GetBoneTransform(HumanBodyBones.LeftFoot);
                if (prefabHips != null && prefabFoot != null)
                {
                    Transform prefabTransform = prefab.transform;
                    float height = Mathf.Abs(prefabTransform.InverseTransformPoint(prefabHips.position).y
                        - prefabTransform.InverseTransformPoint(prefabFoot.position).y);
                    // Rejects non-finite or near-zero heights so the fallback can try the live
                    // skeleton instead.
                    if (float.IsFinite(height) && height > 0.01f) return height;
                }
            }
            // Fallback sums segment lengths walking from the foot up the parents to the hips, in
            // animator-local space. For example foot to calf 0.42, calf to thigh 0.44, thigh to
            // hips 0.09 gives 0.95.
            Transform root = animator.transform;
            float total = 0; Transform current = foot;
            // At most 16 steps, so an unrelated foot transform that never reaches the hips cannot
            // loop far.
            for (int guard = 0; guard < 16 && current != null && current != hips; guard++)
            {
                Transform parent = current.parent;
                if (parent == null) break;
                total += Vector3.Distance(root.InverseTransformPoint(current.position), root.InverseTransformPoint(parent.position));
                current = parent;
            }
            // Returns 0 when the walk stops short of the hips or the sum is not finite; the caller
            // then skips leg scaling.
            return current == hips && float.IsFinite(total) ? total : 0;
        }

        // Estimate the palm direction from the weighted centroid of the skin bound
        // to the hand node, rotated into the avatar's bind space and cached per node.
        Vector3 PalmDirection(int nodeIndex, Vector3 fallback)
        {
            // Results are stored in data.PalmDirections, so the scan runs once per hand node for
            // the avatar data.
            if (data.PalmDirections.TryGetValue(nodeIndex, out Vector3 cached)) return cached;
            Vector3 normal, mean = Vec(0, 0, 0);
            float count = 0;
            foreach (var p in data.Renderers)
            {
                // The node's slot within this part's bone list; parts that do not bind the node,
                // or lack a bindpose for it, are skipped.
                int index = Array.IndexOf(p.Bones, nodeIndex);
                if (index < 0 || index >= p.Bindposes.Length) continue;
                // Iterates triangle index entries, so a vertex shared by several triangles counts
                // once per use and weights the centroid toward densely meshed areas.
                foreach (var u in p.Surfaces) foreach (var t in u.Triangles)
                {
                    if (t < 0 || t >= p.Weights.Length || t >= p.Vertices.Length) continue;
                    BoneWeight w = p.Weights[t];
                    // Sums every influence slot that points at this bone. For example 0.7 in slot
                    // 0 and 0.1 in slot 2 gives 0.8.
                    float weight = (w.boneIndex0 == index ? w.weight0 : 0f) + (w.boneIndex1 == index ? w.weight1 : 0f)
                        + (w.boneIndex2 == index ? w.weight2 : 0f) + (w.boneIndex3 == index ? w.weight3 : 0f);
                    if (weight <= 0) continue;
                    // The bindpose maps the mesh vertex into the bone's local space, so the mean
                    // is a point in the hand's own frame.
                    mean += FastPoint(p.Bindposes[index], p.Vertices[t]) * weight;
                    count += weight;
                }
            }
            // The weighted mean is turned from hand-local into avatar space by the node's bind
            // world rotation; with no weighted vertices the caller's fallback is used.
            normal = count > 0 ? QRotate(data.Nodes[nodeIndex].WorldRotation, mean * (1f / count)) : fallback;
            // A centroid sitting almost exactly on the bone origin gives no usable direction, so
            // the fallback replaces it.
            if (normal.sqrMagnitude < 0.000001f) normal = fallback;
            data.PalmDirections[nodeIndex] = normal;
            return normal;
        }
        public bool Valid
        {
            // False once Dispose has run or when construction never produced a root, animator and
            // host.
            get { return Root != null && Animator != null && host != null; }
        }

        // Detect replacement of the swapped meshes by another mod or by the game.
        public bool Installed
        {
            get
            {
                // The host must still show one of this rig's own meshes.
                if (host == null || !ownMeshes.Any(m => m != null && m == host.sharedMesh)) return false;
                // Any other captured skin that no longer shows emptyMesh has been reassigned by
                // someone else.
                foreach (var s in skinSnapshots.Where(s => s.Skin != null && s.Skin != host))
                    if (s.Skin.sharedMesh != emptyMesh) return false;
                // Also reports not installed when the host is inactive while the render root is
                // active and some other native skin is enabled and active.
                if (!host.gameObject.activeInHierarchy && RenderRoot != null && RenderRoot.activeInHierarchy
                    && skinSnapshots.Any(s => s.Skin != null && s.Skin != host && s.Skin.enabled && s.Skin.gameObject.activeInHierarchy)) return false;
                return true;
            }
        }
        public int MappingCount { get { return mappings.Count; } }

        /// <summary>
        /// Copies components into System.Numerics types, which SpringMotion and ArmRetargeting take
        /// instead of Unity types.
        /// </summary>
        static System.Numerics.Vector3 Managed(Vector3 p) { return new System.Numerics.Vector3(p.x, p.y, p.z); }
        static System.Numerics.Quaternion Managed(Quaternion q)
        {
            return new System.Numerics.Quaternion(q.x, q.y, q.z, q.w);
        }
        /// <summary>
        /// Definitions cover every node; the needed flags tell the spring which of them the rig
        /// actually built.
        /// </summary>
        void InitializeSpring(bool[] needed)
        {
            // Build the managed motion graph once. The core receives no Unity objects.
            var definitions = new SpringMotion.Definition[data.Nodes.Length];
            for (int i = 0; i < definitions.Length; i++)
            {
                Node n = data.Nodes[i];
                definitions[i] = new SpringMotion.Definition
                {
                    Name = n.Name, Parent = n.Parent, Human = n.Human,
                    LocalPosition = Managed(n.Position), LocalRotation = Managed(n.Rotation)
                };
            }
            spring = new SpringMotion(definitions, needed);
            var vertices = new List<SpringMotion.SkinVertex>();
            // Only skinned parts supply cloth probe vertices.
            foreach (var p in data.Renderers)
            {
                if (!p.Skinned) continue;
                for (int i = 0; i < p.Vertices.Length; i++)
                {
                    var w = p.Weights[i];
                    // Weight slots are part-local; indexing part.Bones turns them into avatar node
                    // indices.
                    int b0 = p.Bones[w.boneIndex0], b1 = p.Bones[w.boneIndex1], b2 = p.Bones[w.boneIndex2], b3 = p.Bones[w.boneIndex3];
                    // A vertex is kept only when at least half its weight lies on bones that
                    // belong to a cloth root. The root is that of the single heaviest such bone;
                    // for 0.6 on a bone with root 3, 0.3 on hips and 0.1 on a bone with root 5,
                    // total is 0.7 and root is 3.
                    int root = -1; float dominant = 0, total = 0;
                    Consider(b0, w.weight0); Consider(b1, w.weight1); Consider(b2, w.weight2); Consider(b3, w.weight3);
                    if (root < 0 || total < 0.5f) continue;
                    // Stores the vertex in each influencing bone's bind-local space together with
                    // the four weights, so the spring can re-skin it from bone poses.
                    vertices.Add(new SpringMotion.SkinVertex
                    {
                        Root = root, B0 = b0, B1 = b1, B2 = b2, B3 = b3,
                        L0 = Managed(FastPoint(p.Bindposes[w.boneIndex0], p.Vertices[i])),
                        L1 = Managed(FastPoint(p.Bindposes[w.boneIndex1], p.Vertices[i])),
                        L2 = Managed(FastPoint(p.Bindposes[w.boneIndex2], p.Vertices[i])),
                        L3 = Managed(FastPoint(p.Bindposes[w.boneIndex3], p.Vertices[i])),
                        Weights = new System.Numerics.Vector4(w.weight0, w.weight1, w.weight2, w.weight3)
                    });
                    // Captures root, dominant and total from the enclosing loop; the strict
                    // comparison keeps the earlier bone on equal weights.
                    void Consider(int bone, float weight)
                    {
                        int r = spring.ClothRoot(bone);
                        if (r < 0) return;
                        total += weight;
                        if (weight > dominant) { dominant = weight; root = r; }
                    }
                }
            }
            // ClothRoot comes from the spring built above, so the cloth vertices can only be
            // configured after the spring exists.
            spring.ConfigureCloth(vertices.ToArray());
            Plugin.Logger.LogDebug("SUTERA_SPRINGS joints=" + spring.Count + " hair=" + spring.HairCount + " skirt=" + spring.SkirtCount
                + " sleeves=" + spring.SleeveCount + " ribbons=" + spring.RibbonCount + " cloth_probes=" + spring.ProbeCount
                + " fps=" + Arms);
        }

        /// <summary>
        /// Throws when too few bones map, when no active native renderer can host the mesh, or when
        /// no part yields a mesh; the catch disposes whatever was already changed before
        /// rethrowing.
        /// </summary>
        public Rig(AvatarData avatar, Player.PlayerAgent owner, Animator animator, bool arms, GameObject renderRoot, int outfit)
        {
            Outfit = outfit;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            data = avatar;
            Owner = owner;
            Animator = animator;
            Arms = arms;
            RenderRoot = renderRoot;
            try
            {
                anchor = animator.transform;
                // Searches the render root including inactive children, and falls back to the
                // animator when the root is missing or holds no skins.
                SkinnedMeshRenderer[] renderers = (renderRoot != null ? renderRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true) : animator.GetComponentsInChildren<SkinnedMeshRenderer>(true)).ToArray();
                if (renderers.Length == 0) renderers = animator.GetComponentsInChildren<SkinnedMeshRenderer>(true).ToArray();
                // Native lobby skins share a deliberately trimmed subset of Animator bones; matching an unrelated Armature is wrong.
                Transform[] all = renderers.Where(s => s.enabled && s.gameObject.activeInHierarchy).SelectMany(s => s.bones.ToArray()).Where(b => b != null).GroupBy(b => b.GetInstanceID()).Select(g => g.First()).ToArray();
                // Look up the prefab Animator for a rest-pose baseline.
                Animator sourceAnimator = null;
                // Scans every loaded Animator, assets included. An exact name match with the clone
                // suffix removed ends the search; the fallback name only sets a candidate and
                // keeps looking, so a later exact match replaces it.
                foreach (UnityEngine.Object o in UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<Animator>()))
                {
                    Animator candidate = o.TryCast<Animator>(); if (candidate == null || !candidate.isHuman) continue;
                    UnityEngine.SceneManagement.Scene candidateScene = candidate.gameObject.scene;
                    // Only assets outside any valid scene give an unanimated source pose.
                    if (candidateScene.IsValid()) continue;
                    if (candidate.name == animator.name.Replace("(Clone)", "")) { sourceAnimator = candidate; break; }
                    if (candidate.name == "PlayerCharacter_rig") sourceAnimator = candidate; // Native controller fallback.
                }
                Plugin.Logger.LogDebug("BIND_BASELINE arms=" + arms + " name=" + (sourceAnimator != null ? sourceAnimator.name : "legacy animator"));
                Plugin.Logger.LogDebug("ACTIVE_BONE_SET arms=" + arms + " count=" + all.Length + " names=" + string.Join(",", all.Take(65).Select(b => b.name)));
                // The first material with a shader on an active skin, else on any skin. It only
                // feeds the shader property log here.
                Material template = renderers.Where(s => s.enabled && s.gameObject.activeInHierarchy && s.sharedMaterial != null && s.sharedMaterial.shader != null).Select(s => s.sharedMaterial).FirstOrDefault();
                if (template == null) template = renderers.Where(s => s.sharedMaterial != null && s.sharedMaterial.shader != null).Select(s => s.sharedMaterial).FirstOrDefault();
                foreach (SkinnedMeshRenderer r in renderers)
                    Plugin.Logger.LogDebug("ORIGINAL_SKIN arms=" + arms + " name=" + r.name + " active=" + r.gameObject.activeInHierarchy + " enabled=" + r.enabled + " layer=" + r.gameObject.layer + " shader=" + (r.sharedMaterial != null ? r.sharedMaterial.shader.name : "null"));
                Plugin.Logger.LogDebug("ANIMATOR_STATE arms=" + arms + " name=" + animator.name + " active=" + animator.gameObject.activeInHierarchy + " position=" + animator.transform.position + " scale=" + animator.transform.lossyScale);
                foreach (Camera camera in Camera.allCameras)
                    Plugin.Logger.LogDebug("CAMERA_STATE name=" + camera.name + " mask=" + camera.cullingMask + " path=" + camera.actualRenderingPath);
                if (template != null)
                {
                    UnityEngine.Shader shader = template.shader;
                    Plugin.Logger.LogDebug("NATIVE_SHADER arms=" + arms + " name=" + shader.name + " properties=" + string.Join(",", Enumerable.Range(0, shader.GetPropertyCount()).Select(i => shader.GetPropertyName(i))));
                }
                // Per native bone instance id, the rotation and origin of its bind pose expressed
                // in animator-local space; a bone bound by several renderers keeps the last one
                // seen.
                Dictionary<int, Quaternion> bindDeltas = new Dictionary<int, Quaternion>();
                Dictionary<int, Vector3> bindOrigins = new Dictionary<int, Vector3>();
                foreach (SkinnedMeshRenderer renderer in renderers)
                {
                    Mesh bindMesh = renderer.sharedMesh;
                    if (bindMesh == null) continue;
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Transform> bindBones = renderer.bones;
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Matrix4x4> bindposes = bindMesh.bindposes;
                    for (int i = 0; i < bindBones.Length && i < bindposes.Length; i++)
                    {
                        if (bindBones[i] == null) continue;
                        // Maps renderer space to animator space; multiplied by the inverse
                        // bindpose it maps the bone's bind-local space into animator space, whose
                        // rotation part becomes the bind delta.
                        Matrix4x4 sourceToExternal = animator.transform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                        Matrix4x4 map = sourceToExternal * bindposes[i].inverse;
                        bindDeltas[bindBones[i].GetInstanceID()] = map.rotation;
                        bindOrigins[bindBones[i].GetInstanceID()] = new Vector3(map.m03, map.m13, map.m23);
                    }
                }
                Transform[] externalTransforms = animator.GetComponentsInChildren<Transform>(true).ToArray();
                for (int index = 0; index < data.Nodes.Length; index++)
                {
                    Node node = data.Nodes[index]; if (node.Human < 0) continue;
                    // Starts from the humanoid bone the live animator reports; the prefab bone is
                    // used only for the rest basis.
                    Transform target = null; if (animator.isHuman) target = animator.GetBoneTransform((HumanBodyBones)node.Human);
                    // Rest rotation relative to the root, taken from the unanimated prefab when
                    // found, otherwise from the live bone.
                    Transform sourceTransform = sourceAnimator != null ? sourceAnimator.GetBoneTransform((HumanBodyBones)node.Human) : target;
                    var referenceSpace = sourceAnimator != null ? sourceAnimator.transform : animator.transform;
                    var sourceBasis = sourceTransform != null ? Quaternion.Inverse(referenceSpace.rotation) * sourceTransform.rotation : Quaternion.identity;
                    if (target != null)
                    {
                        // Replaces the humanoid bone by a same-named transform, or an alias match,
                        // among the bones active skins really use.
                        Transform renamed = all.FirstOrDefault(b => b.name == target.name);
                        if (renamed == null) renamed = FindBone(all, (HumanBodyBones)node.Human, node.Name);
                        if (renamed != null) target = renamed;
                    }
                    // Non-humanoid animators fall back to name search, first among skinned bones,
                    // then across the whole hierarchy.
                    if (target == null) target = FindBone(all, (HumanBodyBones)node.Human, node.Name);
                    if (target == null) target = FindBone(externalTransforms, (HumanBodyBones)node.Human, node.Name);
                    // First-person body nodes of this outfit follow the local player's body Animator.
                    if (arms && Outfit == 1 && Owner != null && Owner.AnimatorBody != null && Owner.AnimatorBody.isHuman && !data.ArmNodes[index])
                    { var bodyBone = Owner.AnimatorBody.GetBoneTransform((HumanBodyBones)node.Human); if (bodyBone != null) target = bodyBone; }
                    if (target == null) continue;
                    // Rest rotation priority: the native bind pose when the bone is skinned, else
                    // the prefab basis, else the bone's current rotation relative to the animator.
                    Quaternion binding;
                    if (!bindDeltas.TryGetValue(target.GetInstanceID(), out binding))
                        binding = sourceTransform != null ? sourceBasis : Quaternion.Inverse(animator.transform.rotation) * target.rotation;
                    // Several avatar nodes may map to the same humanoid bone; mainMappings later
                    // picks one per bone.
                    mappings.Add(new Mapping { Node = index, Human = node.Human, Target = target, TargetRest = binding });
                }
                // Later nodes win unless their name carries a parenthesised suffix.
                foreach (var m in mappings)
                    if (!mainMappings.ContainsKey(m.Human) || !data.Nodes[m.Node].Name.Contains("("))
                        mainMappings[m.Human] = m;
                // Logs the bind positions of the upper arms and legs for comparison only; nothing
                // here changes the mapping.
                HumanBodyBones[] bodyAlignment = { HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm, HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg };
                Mapping bodyReference = null;
                Vector3 bodyBind;
                for (int i = 0; i < bodyAlignment.Length; i++)
                    if (mainMappings.TryGetValue((int)bodyAlignment[i], out bodyReference) && bindOrigins.TryGetValue(bodyReference.Target.GetInstanceID(), out bodyBind))
                        Plugin.Logger.LogDebug("BIND_SIDE bone=" + bodyAlignment[i] + " source_rest=" + data.Nodes[bodyReference.Node].WorldPosition + " native_rest=" + bodyBind + " target_name=" + bodyReference.Target.name);
                Mapping rootReference;
                if (mainMappings.TryGetValue((int)HumanBodyBones.Hips, out rootReference)) mappedRootNode = rootReference.Node;
                // First person needs at least 4 mapped arm nodes, the body at least 10 mapped
                // nodes. The count is taken before pruning to needed nodes.
                int needed = arms ? 4 : 10;
                int available = arms ? mappings.Count(m => data.ArmNodes[m.Node]) : mappings.Count;
                if (available < needed) throw new Exception("Insufficient skeleton mapping (" + available + "). Bones: " + string.Join(",", externalTransforms.Select(t => t.name).Take(100)));
                Root = new GameObject(arms ? "SUTERA_FirstPerson" : "SUTERA_ThirdPerson");
                // Kept alive across scene loads; its lifetime is controlled by Dispose alone.
                UnityEngine.Object.DontDestroyOnLoad(Root);
                rootTransform = Root.transform;
                // Probe lighting is sampled from a separate anchor rather than from the feet.
                lightingAnchor = new GameObject("SUTERA_LightProbeAnchor").transform;
                lightingAnchor.SetParent(rootTransform, false);
                Root.transform.position = animator.transform.position; Root.transform.rotation = animator.transform.rotation;
                targetScale = animator.transform.lossyScale; Root.transform.localScale = targetScale;
                bool[] neededNodes = new bool[data.Nodes.Length];
                // First pass builds each part only to learn which nodes it references; parts that
                // yield no mesh mark nothing.
                foreach (Part part in data.Renderers)
                {
                    Mesh mesh = part.Build(arms, arms ? data.FPSNodes : data.ArmNodes); if (mesh == null) continue;
                    foreach (int index in arms ? part.FPSBones : part.Bones) neededNodes[index] = true;
                    neededNodes[part.Transform] = true; neededNodes[part.RootBone] = true;
                }
                // Keep only retained joints and their ancestors; wings and inactive costume proxies can contain hundreds of bones.
                for (int i = neededNodes.Length - 1; i >= 0; i--) if (neededNodes[i] && data.Nodes[i].Parent >= 0) neededNodes[data.Nodes[i].Parent] = true;
                mappings.RemoveAll(m => !neededNodes[m.Node]);
                // Rebuilt after pruning so every main mapping points at a node that will exist.
                mainMappings.Clear();
                foreach (var m in mappings)
                    if (!mainMappings.ContainsKey(m.Human) || !data.Nodes[m.Node].Name.Contains("("))
                        mainMappings[m.Human] = m;
                Mapping childMapping = null;
                foreach (var mapping in mappings)
                {
                    // Multiplying a live native rotation by Offset turns native rest into avatar
                    // bind. When the live rotation equals TargetRest the result is exactly the
                    // node's bind world rotation.
                    mapping.Offset = QMul(QInverse(mapping.TargetRest), data.Nodes[mapping.Node].WorldRotation);
                    // Only bones listed in Segments whose child bone is mapped get a child target;
                    // the others are rotated without re-aiming.
                    if (Segments.TryGetValue(mapping.Human, out int childHuman) && mainMappings.TryGetValue(childHuman, out childMapping))
                    {
                        mapping.ChildTarget = childMapping.Target;
                        // Child bind position minus this node's, rotated into this node's bind
                        // frame, so it can be rotated by any live node rotation later.
                        mapping.Direction = QRotate(QInverse(data.Nodes[mapping.Node].WorldRotation), Difference(data.Nodes[childMapping.Node].WorldPosition, data.Nodes[mapping.Node].WorldPosition));
                    }
                }
                // Shares one TargetPose per native Transform id across all mappings, so Animate
                // samples each Transform once.
                var posesById = new Dictionary<int, TargetPose>();
                TargetPose Pose(Transform poseTarget)
                {
                    int id = poseTarget.GetInstanceID();
                    TargetPose pose;
                    if (!posesById.TryGetValue(id, out pose))
                    {
                        pose = new TargetPose { Target = poseTarget };
                        posesById.Add(id, pose);
                        targetPoses.Add(pose);
                    }
                    return pose;
                }
                foreach (var mapping in mappings)
                {
                    mapping.Pose = Pose(mapping.Target);
                    // Hips need a position for root placement; a bone and its child both need
                    // positions to measure the live segment.
                    if (mapping.Human == (int)HumanBodyBones.Hips) mapping.Pose.NeedsPosition = true;
                    if (mapping.ChildTarget != null)
                    {
                        mapping.ChildPose = Pose(mapping.ChildTarget); mapping.ChildPose.NeedsPosition = true;
                        mapping.Pose.NeedsPosition = true;
                    }
                }
                // Only needed nodes get GameObjects, set up with their local bind position,
                // rotation and scale.
                nodes = new Transform[data.Nodes.Length];
                for (int i = 0; i < nodes.Length; i++)
                {
                    if (!neededNodes[i]) continue;
                    Node node = data.Nodes[i]; var game = new GameObject(node.Name); nodes[i] = game.transform;
                    nodes[i].SetParent(node.Parent < 0 ? Root.transform : nodes[node.Parent], false);
                    nodes[i].localPosition = node.Position; nodes[i].localRotation = node.Rotation; nodes[i].localScale = node.Scale;
                }
                Mapping hipsMapping = mappings.FirstOrDefault(m => m.Human == (int)HumanBodyBones.Hips), footMapping = mappings.FirstOrDefault(m => m.Human == (int)HumanBodyBones.LeftFoot);
                // Leg matching runs for the body rig, and for first person only with outfit 1,
                // whose body nodes follow the body animator.
                if ((!arms || Outfit == 1) && hipsMapping != null && footMapping != null)
                {
                    // Scale the avatar so its hips-to-foot height matches the native legs.
                    float bindLeg = Mathf.Abs(data.Nodes[hipsMapping.Node].WorldPosition.y - data.Nodes[footMapping.Node].WorldPosition.y);
                    float nativeLeg = NativeLegLength(animator, sourceAnimator, hipsMapping.Target, footMapping.Target);
                    // For a native leg of 0.90 and an avatar leg of 0.75 the ratio is 1.2; it is
                    // clamped to 0.2 to 5 before Plugin.Scale multiplies it.
                    if (bindLeg > 0.01f && nativeLeg > 0.01f) scaleMultiplier = Mathf.Clamp(nativeLeg / bindLeg, 0.2f, 5f) * Plugin.Scale.Value;
                }
                // Final scale is the animator's lossy scale times the leg multiplier times the
                // outfit scale, the same product Animate recomputes each frame.
                Root.transform.localScale = targetScale * scaleMultiplier * Plugin.OutfitScale(Outfit);
                lastScale = Root.transform.localScale;
                Plugin.Logger.LogDebug("AVATAR_SCALE outfit=" + Outfit + " arms=" + Arms + " globalMultiplier=" + scaleMultiplier.ToString("F3") + " outfitScale=" + Plugin.OutfitScale(Outfit).ToString("F3") + " targetScaleY=" + targetScale.y.ToString("F3") + " finalScaleY=" + Root.transform.localScale.y.ToString("F3"));

                // The spring must exist before the first Animate call near the end of the
                // constructor.
                InitializeSpring(neededNodes);
                SkinnedMeshRenderer nativeSkin = renderers.FirstOrDefault(s => s.enabled && s.gameObject.activeInHierarchy);
                // Nodes take the layer of the first active native skin, so the same camera culling
                // masks see the replacement.
                int layer = nativeSkin != null ? nativeSkin.gameObject.layer : animator.gameObject.layer;
                foreach (Transform n in nodes) if (n != null) n.gameObject.layer = layer;
                // Prefer the active arms/torso renderer as the host of the replacement mesh.
                host = renderers.Where(s => s.enabled && s.gameObject.activeInHierarchy)
                    .OrderByDescending(s => s.name.ToLowerInvariant().Contains(arms ? "arms" : "torso"))
                    .FirstOrDefault();
                if (host == null) throw new Exception("No active native renderer available");

                // Keep a dormant mesh referenced by every other native skin.
                emptyMesh = new Mesh { name = "SUTERA_EmptyOriginal" };
                // Captured before any renderer is modified, the host included, so Dispose can
                // restore the original values.
                foreach (SkinnedMeshRenderer renderer in renderers)
                    skinSnapshots.Add(new SkinSnapshot {
                        Skin = renderer, Mesh = renderer.sharedMesh, Bones = renderer.bones.ToArray(), RootBone = renderer.rootBone, Materials = renderer.sharedMaterials.ToArray(), Bounds = renderer.localBounds,
                        UpdateOffscreen = renderer.updateWhenOffscreen, MotionVectors = renderer.skinnedMotionVectors, Shadows = renderer.shadowCastingMode,
                        ReceiveShadows = renderer.receiveShadows, LightProbes = renderer.lightProbeUsage, ReflectionProbes = renderer.reflectionProbeUsage,
                        ProbeAnchor = renderer.probeAnchor });

                foreach (Part part in data.Renderers)
                {
                    // Wings are skipped only in first person; the body rig keeps them.
                    if (arms && part.Name.ToLowerInvariant().Contains("wing")) continue; // Wings are not shown in first person.
                    Mesh mesh = part.Build(arms, data.FPSNodes);
                    if (mesh == null) continue;
                    Renderer renderer;
                    if (part.Skinned)
                    {
                        // bindMap carries the part's node space into the host's local space.
                        // Vertices move by it and normals by its inverse transpose, since the host
                        // keeps its own transform.
                        Mesh bindMesh = UnityEngine.Object.Instantiate(mesh); Matrix4x4 bindMap = host.transform.worldToLocalMatrix * nodes[part.Transform].localToWorldMatrix;
                        Vector3[] meshVertices = bindMesh.vertices.ToArray(), meshNormals = bindMesh.normals.ToArray(); Matrix4x4 hostToRoot = bindMap.inverse, normalToRoot = hostToRoot.transpose;
                        for (int v = 0; v < meshVertices.Length; v++) meshVertices[v] = FastPoint(bindMap, meshVertices[v]);
                        for (int v = 0; v < meshNormals.Length; v++) meshNormals[v] = FastNormal(normalToRoot, meshNormals[v]);
                        // Each bindpose is post-multiplied by the inverse map, so bindpose times
                        // moved vertex equals the original bindpose times vertex and skinning is
                        // unchanged.
                        bindMesh.vertices = meshVertices; bindMesh.normals = meshNormals; bindMesh.bindposes = mesh.bindposes.ToArray().Select(p => p * hostToRoot).ToArray();
                        bindMesh.RecalculateBounds();
                        ownMeshes.Add(bindMesh);
                        host.sharedMesh = bindMesh;
                        // The host now skins against this rig's nodes instead of the native
                        // skeleton.
                        host.bones = (arms ? part.FPSBones : part.Bones).Select(i => nodes[i]).ToArray(); host.rootBone = nodes[part.RootBone];
                        host.localBounds = part.Bounds; host.localBounds = bindMesh.bounds;
                        // First-person skins update offscreen and drop motion vectors.
                        host.updateWhenOffscreen = Arms;
                        if (Arms) host.skinnedMotionVectors = false;
                        renderer = host;
                        // Sheen overlays exist only for the body rig and only when the sheen
                        // shader loaded.
                        if (!arms && data.SheenShader != null)
                        {
                            AddSheen(part, host, bindMesh, meshVertices, meshNormals, "B-QS-WF-PSYL-Sutera-liltoon", data.StockingMatcap, 0.075f);
                            AddSheen(part, host, bindMesh, meshVertices, meshNormals, "Gimmick Gem", data.CrystalMatcap, 0.865f);
                        }
                    }
                    else
                    {
                        // Rigid parts render through a MeshFilter and MeshRenderer placed directly
                        // on their node.
                        GameObject holder = nodes[part.Transform].gameObject; holder.AddComponent<MeshFilter>().sharedMesh = mesh;
                        renderer = holder.AddComponent<MeshRenderer>();
                    }
                    // One adapted material per surface, in surface order, matching the mesh's
                    // submesh order.
                    renderer.sharedMaterials = part.Surfaces.Select(s => AdaptMaterial(s.Material, template)).ToArray();
                    // Third person copies the host's shadow mode; all replacements blend light and reflection probes.
                    renderer.shadowCastingMode = arms ? UnityEngine.Rendering.ShadowCastingMode.Off : skinSnapshots.First(s => s.Skin == host).Shadows;
                    renderer.receiveShadows = !arms;
                    renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.BlendProbes;
                    renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes;
                    // Agent rigs sample probes at the lighting anchor; the lobby uses the hips
                    // node, or the animator transform when no hips mapped.
                    renderer.probeAnchor = Owner != null ? lightingAnchor : mappedRootNode >= 0 ? nodes[mappedRootNode] : anchor;
                    visuals.Add(renderer);
                }
                if (visuals.Count == 0) throw new Exception("No usable meshes for " + (arms ? "first person" : "body"));

                // Every native skin other than the host keeps only the empty mesh.
                foreach (SkinSnapshot s in skinSnapshots)
                    if (s.Skin != host)
                        s.Skin.sharedMesh = emptyMesh;
                // Every native skin is recorded, host included; the host is never hidden because
                // it draws the replacement.
                foreach (SkinnedMeshRenderer renderer in renderers) originals.Add(Tuple.Create((Renderer)renderer, renderer.forceRenderingOff));
                // Also hides native eye, goggle, visor and lens mesh renderers, skipping any
                // inside the rig's own root.
                foreach (MeshRenderer picked in (renderRoot != null ? renderRoot.GetComponentsInChildren<MeshRenderer>(true) : animator.GetComponentsInChildren<MeshRenderer>(true)))
                {
                    if (picked.transform.IsChildOf(Root.transform)) continue;
                    string n = picked.name.ToLowerInvariant();
                    if (n.Contains("eye") || n.Contains("goggle") || n.Contains("visor") || n.Contains("lens"))
                        originals.Add(Tuple.Create((Renderer)picked, picked.forceRenderingOff));
                }
                foreach (Tuple<Renderer,bool> o in originals)
                    if (o.Item1 != null && o.Item1 != host) o.Item1.forceRenderingOff = true;
                foreach (Tuple<Renderer,bool> o in originals) originalObjects.Add(o.Item1.gameObject);
                hostObject = host.gameObject;
                // Native face controllers are switched off for the rig's lifetime; Dispose
                // restores each one's previous state.
                foreach (PlayerFaceController face in renderRoot != null ? renderRoot.GetComponentsInChildren<PlayerFaceController>(true) : animator.GetComponentsInChildren<PlayerFaceController>(true))
                {
                    nativeFaces.Add(Tuple.Create(face, face.enabled)); face.enabled = false;
                }
                // Poses the avatar once so it is placed correctly before the first frame's update.
                Animate();
                // Only FPSRenderers that list one of the hidden originals are adopted; the forward
                // pass of the first such entry is kept as a fallback.
                if (Arms && fpsDiscovery.TryAcquire(Time.unscaledTime))
                {
                    foreach (FPSRenderer fps in CachedFPS())
                    {
                        if (fps.m_rendererData == null) continue;
                        int forward = -1;
                        foreach (FPSRenderer.RendererData rd in fps.m_rendererData)
                            if (rd.renderer != null && originals.Any(o => o.Item1 == rd.renderer)) { forward = rd.forwardPass; break; }
                        if (forward < 0) continue;
                        fpsRenderers.Add(fps);
                        fpsPasses[fps.GetInstanceID()] = forward;
                        Plugin.Logger.LogInfo("FPS_RENDERER_REGISTER name=" + fps.name + " pass=" + forward + " count=" + fps.m_rendererData.Count);
                    }
                    // Applies the list edits right away rather than waiting for the next
                    // maintenance pass.
                    RegisterFPS();
                }
                foreach (Renderer r in visuals.Take(3))
                    Plugin.Logger.LogDebug("NEW_RENDERER name=" + r.name + " active=" + r.gameObject.activeInHierarchy + " layer=" + r.gameObject.layer + " bounds=" + r.bounds + " mat=" + r.sharedMaterial.shader.name);
                Plugin.Logger.LogDebug("ATTACH_COST ms=" + sw.ElapsedMilliseconds + " source_nodes=" + nodes.Count(n => n != null)
                    + " weighted_bones=" + host.bones.Length + " root=" + PathOf(RenderRoot != null ? RenderRoot.transform : animator.transform));
                Plugin.Logger.LogDebug("POSE_CACHE mappings=" + mappings.Count + " unique_targets=" + targetPoses.Count);
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Per-frame driver. Order matters: sample native poses, place the root, write mapped
        /// rotations, apply outfit arm changes, step the springs, then set visibility.
        /// </summary>
        public void Animate()
        {
            float now = Time.unscaledTime;
            // Every two seconds re-hides originals that something switched back on and looks for
            // newly spawned FPSRenderers.
            if (now >= maintenanceAt)
            {
                maintenanceAt = now + 2f;
                foreach (Tuple<Renderer, bool> o in originals)
                    if (o.Item1 != null && o.Item1 != host && !o.Item1.forceRenderingOff)
                        o.Item1.forceRenderingOff = true;
                if (Arms) DiscoverFPS();
            }
            // Nothing is posed while the host is inactive, though the maintenance pass above still
            // runs.
            if (!hostObject.activeInHierarchy) return;
            // Samples each shared target once; a destroyed target is marked not alive and every
            // mapping using it is skipped.
            foreach (TargetPose pose in targetPoses)
            {
                pose.Alive = pose.Target != null;
                if (pose.Alive) { pose.Rotation = pose.Target.rotation; if (pose.NeedsPosition) pose.Position = pose.Target.position; }
            }
            Quaternion rootRotation = anchor.rotation;
            Vector3 s = anchor.lossyScale;
            float outfitScale = scaleMultiplier * Plugin.OutfitScale(Outfit);
            Vector3 avatarScale = Vec(s.x * outfitScale, s.y * outfitScale, s.z * outfitScale);
            // For an anchor scale of 1, a multiplier of 1.2 and an outfit scale of 0.9, the root
            // scale becomes 1.08 on each axis and is written only when it differs.
            if (lastScale.x != avatarScale.x || lastScale.y != avatarScale.y || lastScale.z != avatarScale.z)
            {
                rootTransform.localScale = avatarScale;
                lastScale = avatarScale;
            }
            // Shift the root backwards by the configured offset.
            Mapping root = null;
            float backwardOffset = Plugin.BackwardOffset.Value;
            // The offset runs along the root's local forward axis and is subtracted, so a positive
            // value moves the avatar backwards.
            Vector3 rootPositionOffset = backwardOffset == 0f
                ? Vec(0f, 0f, 0f)
                : QRotate(rootRotation, Vec(0f, 0f, backwardOffset));
            float outfitVerticalOffset = Plugin.OutfitVerticalOffset(Outfit);
            Vector3 rootPosition;
            // With a live hips pose the root sits at the hips position minus the scaled bind hips
            // offset. Bind hips at y 0.9 scaled by 1.08 is 0.972, so live hips at y 1.0 put the
            // root at y 0.028.
            if (mainMappings.TryGetValue((int)HumanBodyBones.Hips, out root) && root.Pose.Alive)
            {
                Vector3 rootOffset = data.Nodes[root.Node].WorldPosition;
                Vector3 scaledRootOffset = QRotate(rootRotation, Vec(rootOffset.x * avatarScale.x, rootOffset.y * avatarScale.y, rootOffset.z * avatarScale.z));
                rootPosition = Difference(Difference(root.Pose.Position, scaledRootOffset), rootPositionOffset);
            }
            else
            {
                rootPosition = Difference(anchor.position, rootPositionOffset);
            }
            // Subtracting a negative y raises the root by the outfit's vertical offset.
            if (outfitVerticalOffset != 0f) rootPosition = Difference(rootPosition, Vec(0f, -outfitVerticalOffset, 0f));
            rootTransform.SetPositionAndRotation(rootPosition, rootRotation);
            if (!loggedPlacement && Owner != null && !Arms)
            {
                loggedPlacement = true;
                Plugin.Logger.LogInfo("AVATAR_PLACE outfit=" + Outfit + " rootY=" + rootPosition.y.ToString("F3")
                    + " footY=" + Owner.Position.y.ToString("F3") + " delta=" + (rootPosition.y - Owner.Position.y).ToString("F3"));
            }
            // Motion is measured from the agent position when owned, otherwise from the root
            // itself.
            Vector3 motionReference = Owner != null ? Owner.Position : rootTransform.position;
            // Probe above the feet so lighting follows the floor and room.
            if (Owner != null) lightingAnchor.position = motionReference + Vec(0f, 0.9f * avatarScale.x, 0f);
            foreach (Mapping m in mappings)
            {
                if (!m.Pose.Alive) continue;
                // Live native rotation carried into avatar bind space through the precomputed
                // Offset.
                Quaternion externalRotation = QMul(m.Pose.Rotation, m.Offset);
                // Outfit 2 mirrors arm nodes: the live rotation relative to the root and the
                // native rest goes through ArmRetargeting.MirrorRotation and is then applied to
                // the node's bind rotation.
                bool mirroredArm = Outfit == 2 && data.ArmNodes[m.Node];
                if (mirroredArm)
                {
                    var localRotation = Managed(QMul(QMul(QInverse(rootRotation), m.Pose.Rotation), QInverse(m.TargetRest)));
                    System.Numerics.Quaternion mirrored = ArmRetargeting.MirrorRotation(localRotation);
                    externalRotation = QMul(rootRotation, QMul(Q(mirrored.X, mirrored.Y, mirrored.Z, mirrored.W), data.Nodes[m.Node].WorldRotation));
                }
                // Re-aims the bone so its bind child direction points at the live child position;
                // the shortest rotation between the two is applied on the left.
                if (m.ChildPose != null && m.ChildPose.Alive)
                {
                    Vector3 bindChild = QRotate(externalRotation, m.Direction);
                    Vector3 actualChild = Difference(m.ChildPose.Position, m.Pose.Position);
                    if (mirroredArm)
                    {
                        // For mirrored arms the live child direction is mirrored in root space
                        // too, so aiming matches the mirrored rotation.
                        System.Numerics.Vector3 mirroredChild = ArmRetargeting.MirrorDirection(Managed(QRotate(QInverse(rootRotation), actualChild)));
                        actualChild = QRotate(rootRotation, Vec(mirroredChild.X, mirroredChild.Y, mirroredChild.Z));
                    }
                    externalRotation = QMul(AlignDirection(bindChild, actualChild), externalRotation);
                }
                nodes[m.Node].rotation = externalRotation;
                // Hand every mapped pose to the managed core together so
                // extremities remain ordered after their parent chains.
                spring.SetMappedRotation(m.Node, Managed(QMul(QInverse(rootRotation), externalRotation)));
            }
            // Only the lobby preview (no owning agent) opens the arms; in a level they follow the
            // native aim.
            float armClearanceDegrees = Outfit == 0 && Owner == null ? Plugin.LobbyArmClearance.Value : 0f;
            if (!Arms && armClearanceDegrees > 0f)
            {
                // Clamped to 0 to 60 degrees, then halved for the quaternion: 30 degrees gives a
                // half angle of 0.2618 radians.
                float clampedDegrees = Mathf.Clamp(armClearanceDegrees, 0f, 60f);
                float half = clampedDegrees * Mathf.PI / 360f;
                float sine = Mathf.Sin(half), cosTheta = Mathf.Cos(half);
                // The turn axis is the root's forward axis and the side test uses its right axis.
                Vector3 chestNormal = QRotate(rootRotation, Vec(0f, 0f, 1f));
                Vector3 lateral = QRotate(rootRotation, Vec(1f, 0f, 0f));
                Vector3 hipsCenter = Vec(0f, 0f, 0f);
                Mapping hips = null;
                // Without a live hips pose the centre stays at the world origin.
                if (mainMappings.TryGetValue((int)HumanBodyBones.Hips, out hips) && hips.Pose.Alive) hipsCenter = hips.Pose.Position;
                Quaternion inwardPositive = Q(chestNormal.x * sine, chestNormal.y * sine, chestNormal.z * sine, cosTheta);
                Quaternion inwardNegative = Q(-chestNormal.x * sine, -chestNormal.y * sine, -chestNormal.z * sine, cosTheta);
                for (int human = (int)HumanBodyBones.LeftUpperArm; human <= (int)HumanBodyBones.RightUpperArm; human++)
                {
                    Mapping arm = null;
                    if (!mainMappings.TryGetValue(human, out arm) || !arm.Pose.Alive) continue;
                    Vector3 armFromHips = Difference(arm.Pose.Position, hipsCenter);
                    // Sign tells which side of the hips, along the root's right axis, the arm is
                    // on.
                    float sign = armFromHips.x * lateral.x + armFromHips.y * lateral.y + armFromHips.z * lateral.z >= 0f ? 1f : -1f;
                    Vector3 armSegment = armFromHips;
                    // Uses the upper arm segment when the child pose is live, otherwise the hips
                    // to shoulder vector.
                    if (arm.ChildPose != null && arm.ChildPose.Alive) armSegment = Difference(arm.ChildPose.Position, arm.Pose.Position);
                    Vector3 inwardChild = QRotate(inwardPositive, armSegment), outwardChild = QRotate(inwardNegative, armSegment);
                    // Explicitly select the inward turn rather than using a hard-coded angle sign.
                    float inwardAlignment = (inwardChild.x * lateral.x + inwardChild.y * lateral.y + inwardChild.z * lateral.z) * sign;
                    float outwardAlignment = (outwardChild.x * lateral.x + outwardChild.y * lateral.y + outwardChild.z * lateral.z) * sign;
                    Quaternion clearance = inwardAlignment >= outwardAlignment ? inwardPositive : inwardNegative;
                    // Applied on the left in world space, so the lower arm and hand children
                    // follow.
                    nodes[arm.Node].rotation = QMul(clearance, nodes[arm.Node].rotation);
                    spring.SetMappedRotation(arm.Node, Managed(QMul(QInverse(rootRotation), nodes[arm.Node].rotation)));
                    // The flag is set after the loop, so both arms are logged once on the first
                    // frame.
                    if (!loggedArmClearance) Plugin.Logger.LogInfo("AVATAR_ARM_CLEARANCE outfit=" + Outfit + " human=" + human + " degrees=" + clampedDegrees.ToString("F1") + " signedDegrees=" + (clearance.x * inwardPositive.x + clearance.y * inwardPositive.y + clearance.z * inwardPositive.z >= 0f ? clampedDegrees : -clampedDegrees).ToString("F1"));
                }
                loggedArmClearance = true;
            }
            // Only outfit 2 uses the configured wide arm offset, and only for the body rig.
            float wideArmLateralOffset = Outfit == 2 ? Plugin.WideArmLateralOffset.Value : 0f;
            if (!Arms && Mathf.Abs(wideArmLateralOffset) > 0.001f)
            {
                Vector3 hipsCenter = Vec(0f, 0f, 0f);
                Mapping hips = null;
                if (mainMappings.TryGetValue((int)HumanBodyBones.Hips, out hips) && hips.Pose.Alive) hipsCenter = hips.Pose.Position;
                for (int human = (int)HumanBodyBones.LeftUpperArm; human <= (int)HumanBodyBones.RightUpperArm; human++)
                {
                    Mapping arm = null;
                    if (!mainMappings.TryGetValue(human, out arm) || !arm.Pose.Alive) continue;
                    // Side comes from bind positions, so it does not flip when the live arm
                    // crosses the body.
                    float side = data.Nodes[arm.Node].WorldPosition.x - (hips != null ? data.Nodes[hips.Node].WorldPosition.x : 0f);
                    Vector3 armFromHips = Difference(arm.Pose.Position, hipsCenter);
                    float sign = side >= 0f ? 1f : -1f;
                    Vector3 armSegment = armFromHips;
                    if (arm.ChildPose != null && arm.ChildPose.Alive) armSegment = Difference(arm.ChildPose.Position, arm.Pose.Position);
                    float segmentLength = Mathf.Sqrt(armSegment.x * armSegment.x + armSegment.y * armSegment.y + armSegment.z * armSegment.z);
                    if (segmentLength < 0.001f) continue;
                    // Downness is 1 for a segment pointing straight down and 0 for a level or
                    // raised one. An offset of 0.05 with segment (0, -0.3, 0.1) of length 0.316
                    // gives 0.949, so 0.047.
                    float downness = Mathf.Clamp01((-armSegment.y) / segmentLength);
                    float offsetAmount = wideArmLateralOffset * downness;
                    if (Mathf.Abs(offsetAmount) < 0.001f) continue;
                    Transform localArm = nodes[arm.Node], localParent = localArm.parent;
                    // The offset runs along the root's right axis in root space, then is turned
                    // into the parent's local space.
                    Vector3 worldOffset = rootTransform.TransformVector(Vec(sign * offsetAmount, 0f, 0f));
                    Vector3 localOffset = localParent.InverseTransformVector(worldOffset);
                    // Rebuilt from the bind position each frame, so the offset never accumulates.
                    localArm.localPosition = data.Nodes[arm.Node].Position + localOffset;
                    if (!loggedArmClearance) Plugin.Logger.LogInfo("AVATAR_WIDE_ARM_OFFSET outfit=" + Outfit + " human=" + human + " offset=" + offsetAmount.ToString("F3") + " downness=" + downness.ToString("F2"));
                }
                loggedArmClearance = true;
            }
            if (Outfit == 2 && !Arms)
            {
                // Runs after the generic pass, so its arm rotations replace the mapped ones.
                ClearNaiwaArms();
            }
            if (Outfit == 3)
            {
                // Outfit 3 replaces shoulder through hand rotations, for the first-person rig as
                // well.
                RelaxNaiArms();
            }
            // Hair, sleeves, and skirts recover through managed springs while
            // hips, spine, chest, neck, and head remain animation-owned.
            spring.Step(Time.deltaTime, Time.time, Managed(rootTransform.position), Managed(rootRotation), avatarScale.x,
                Plugin.SecondaryMotion.Value, Plugin.MotionStrength.Value,
                Managed(motionReference));
            // Spring poses are root-relative; multiplying by the root rotation gives world
            // rotations for the dynamic nodes.
            foreach (int index in spring.DynamicNodes)
            {
                System.Numerics.Quaternion rotation = spring.Poses[index].Rotation;
                nodes[index].rotation = QMul(rootRotation, Q(rotation.X, rotation.Y, rotation.Z, rotation.W));
            }
            // The downed animation controller stops writing stock meshes; keep the
            // replacement skin hidden until that native pose becomes visible again.
            bool shouldRender = true;
            // For the locally owned body, the avatar is drawn only while some native original is
            // active, enabled and not shadows-only.
            if (!Arms && Owner != null && Owner.IsLocallyOwned)
            {
                // Follow the visibility of the native renderers.
                shouldRender = false;
                for (int i = 0; i < originals.Count; i++)
                {
                    Renderer renderer = originals[i].Item1;
                    if (renderer != null && originalObjects[i].activeInHierarchy && renderer.enabled
                        && renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) { shouldRender = true; break; }
                }
            }
            // Writes enabled only when it changes; other rigs keep whatever state their renderers
            // already have.
            if (!Arms && Owner != null && Owner.IsLocallyOwned) foreach (var renderer in visuals.Where(r => r != null)) if (renderer.enabled != shouldRender) renderer.enabled = shouldRender;
            foreach (var sheen in sheenRenderers)
            {
                if (sheen == null) continue;
                // Sheen follows body visibility and the detail option; the stocking sheen also
                // needs the stocking option.
                bool enabled = shouldRender && Plugin.MaterialDetails.Value && (sheen != stockingSheen || Plugin.StockingDetails.Value);
                if (sheen.enabled != enabled) sheen.enabled = enabled;
            }
        }
        // Bends both arms clear of the torso and rebuilds arm, forearm and hand
        // rotations from their bind directions.
        void ClearNaiwaArms()
        {
            // Loops LeftUpperArm and RightUpperArm; the enum places the lower arm two values later
            // and the hand four, so +2 and +4 reach the same side.
            for (int human = (int)HumanBodyBones.LeftUpperArm; human <= (int)HumanBodyBones.RightUpperArm; human++)
            {
                Mapping armMapping, forearmMapping, handMapping;
                if (!mainMappings.TryGetValue(human, out armMapping)
                    || !mainMappings.TryGetValue(human + 2, out forearmMapping)
                    || !mainMappings.TryGetValue(human + 4, out handMapping)) continue;
                Transform arm = nodes[armMapping.Node], forearm = nodes[forearmMapping.Node], hand = nodes[handMapping.Node];
                // Positions are taken in root space after the mapped pass, so the adjustment works
                // on this frame's pose.
                Vector3 shoulder = rootTransform.InverseTransformPoint(arm.position);
                Vector3 elbow = rootTransform.InverseTransformPoint(forearm.position);
                Vector3 wrist = rootTransform.InverseTransformPoint(hand.position);
                float upper = Vector3.Distance(shoulder, elbow), lower = Vector3.Distance(elbow, wrist);
                // Collapsed segments are skipped so the solver gets no zero lengths.
                if (upper < 0.001f || lower < 0.001f) continue;
                // Side comes from the sign of the bind x position.
                float side = data.Nodes[armMapping.Node].WorldPosition.x >= 0f ? 1f : -1f;
                System.Numerics.Vector3 newElbow, newWrist;
                // ArmRetargeting.ClearTorso returns new elbow and wrist positions for the given
                // segment lengths and side.
                ArmRetargeting.ClearTorso(Managed(shoulder), Managed(elbow - shoulder), Managed(wrist - elbow), upper, lower, side, out newElbow, out newWrist);
                Vector3 bindUpper = data.Nodes[forearmMapping.Node].WorldPosition - data.Nodes[armMapping.Node].WorldPosition;
                Vector3 bindLower = data.Nodes[handMapping.Node].WorldPosition - data.Nodes[forearmMapping.Node].WorldPosition;
                // Each rotation turns the bone's bind segment onto the new segment, starting from
                // its bind world rotation.
                System.Numerics.Quaternion arm0 = ArmRetargeting.FromBind(Managed(data.Nodes[armMapping.Node].WorldRotation), Managed(bindUpper), newElbow - Managed(shoulder));
                System.Numerics.Quaternion forearm0 = ArmRetargeting.FromBind(Managed(data.Nodes[forearmMapping.Node].WorldRotation), Managed(bindLower), newWrist - newElbow);
                // The hand aims its palm direction along the new forearm, with the bind forearm
                // direction as fallback when no palm data exists.
                Vector3 palm = PalmDirection(handMapping.Node, bindLower);
                System.Numerics.Quaternion hand0 = ArmRetargeting.FromBind(Managed(data.Nodes[handMapping.Node].WorldRotation), Managed(palm), newWrist - newElbow);
                // Solved rotations are root-relative; multiplying by the root rotation makes them
                // world rotations.
                arm.rotation = QMul(rootTransform.rotation, Q(arm0.X, arm0.Y, arm0.Z, arm0.W));
                forearm.rotation = QMul(rootTransform.rotation, Q(forearm0.X, forearm0.Y, forearm0.Z, forearm0.W));
                hand.rotation = QMul(rootTransform.rotation, Q(hand0.X, hand0.Y, hand0.Z, hand0.W));
                // The spring receives the same root-relative rotations so its parent chains agree
                // with the Unity nodes.
                spring.SetMappedRotation(armMapping.Node, Managed(QMul(QInverse(rootTransform.rotation), arm.rotation)));
                spring.SetMappedRotation(forearmMapping.Node, Managed(QMul(QInverse(rootTransform.rotation), forearm.rotation)));
                spring.SetMappedRotation(handMapping.Node, Managed(QMul(QInverse(rootTransform.rotation), hand.rotation)));
            }
        }
        // Shoulders, arms and hands follow the chest from their bind rotations.
        void RelaxNaiArms()
        {
            Mapping chest;
            // Without the chest nothing changes.
            if (!mainMappings.TryGetValue((int)HumanBodyBones.Chest, out chest)) return;
            // Live world rotation and bind world rotation of the chest, the two inputs each arm
            // bone is derived from.
            System.Numerics.Quaternion sourceChest = Managed(nodes[chest.Node].rotation);
            System.Numerics.Quaternion sourceWorld = Managed(data.Nodes[chest.Node].WorldRotation);
            // LeftShoulder through RightHand cover both shoulders, upper arms, lower arms and
            // hands. Each is recomputed from the chest's live rotation and its own bind rotation.
            for (int human = (int)HumanBodyBones.LeftShoulder; human <= (int)HumanBodyBones.RightHand; human++)
            {
                Mapping mapping;
                if (!mainMappings.TryGetValue(human, out mapping)) continue;
                System.Numerics.Quaternion relaxed = ArmRetargeting.FollowChest(sourceChest, sourceWorld, Managed(data.Nodes[mapping.Node].WorldRotation));
                // Assigned as a world rotation directly, because the chest input is already a
                // world rotation.
                nodes[mapping.Node].rotation = Q(relaxed.X, relaxed.Y, relaxed.Z, relaxed.W);
                // Kept in step with the spring so secondary motion hangs from the adjusted arms.
                spring.SetMappedRotation(mapping.Node, Managed(QMul(QInverse(rootTransform.rotation), nodes[mapping.Node].rotation)));
            }
        }
        static Vector3 Difference(Vector3 a, Vector3 b) { return Vec(a.x - b.x, a.y - b.y, a.z - b.z); }

        /// <summary>
        /// Hamilton product a times b, applying b first and then a, the same as Unity's quaternion
        /// multiply.
        /// </summary>
        static Quaternion QMul(Quaternion a, Quaternion b)
        {
            return Q(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                     a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        /// <summary>
        /// Conjugate divided by the squared norm, which also inverts non-unit quaternions; a
        /// near-zero quaternion yields identity.
        /// </summary>
        static Quaternion QInverse(Quaternion q)
        {
            float l = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return l <= 0.000000000001f ? Q(0, 0, 0, 1) : Q(-q.x / l, -q.y / l, -q.z / l, q.w / l);
        }
        /// <summary>
        /// Rotates v by q via t = 2(q.xyz × v) and v + w t + q.xyz × t; it assumes q is unit
        /// length.
        /// </summary>
        static Vector3 QRotate(Quaternion q, Vector3 v)
        {
            float x = 2f * (q.y * v.z - q.z * v.y), y = 2f * (q.z * v.x - q.x * v.z), z = 2f * (q.x * v.y - q.y * v.x);
            return Vec(v.x + q.w * x + q.y * z - q.z * y, v.y + q.w * y + q.z * x - q.x * z, v.z + q.w * z + q.x * y - q.y * x);
        }

        /// <summary>
        /// Shortest-arc rotation taking direction a to direction b; zero-length inputs and already
        /// parallel vectors give identity.
        /// </summary>
        static Quaternion AlignDirection(Vector3 a, Vector3 b)
        {
            float al = (float)Math.Sqrt(a.x * a.x + a.y * a.y + a.z * a.z), bl = (float)Math.Sqrt(b.x * b.x + b.y * b.y + b.z * b.z);
            if (al < 0.000001f || bl < 0.000001f) return Q(0, 0, 0, 1);
            a = Vec(a.x / al, a.y / al, a.z / al); b = Vec(b.x / bl, b.y / bl, b.z / bl);
            float d = a.x * b.x + a.y * b.y + a.z * b.z;
            if (d > 0.999999f) return Q(0, 0, 0, 1);
            // For opposite directions any perpendicular axis works; it is built from two of a's
            // components, chosen by comparing x and z, and used for a 180 degree turn.
            if (d < -0.999999f)
            {
                Vector3 axis = Math.Abs(a.x) < Math.Abs(a.z) ? Vec(0, -a.z, a.y) : Vec(-a.y, a.x, 0);
                float n = (float)Math.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z);
                return Q(axis.x / n, axis.y / n, axis.z / n, 0);
            }
            // Half-way construction (a × b, 1 + a · b) normalised. For a = (1,0,0) and b = (0,1,0)
            // this gives (0,0,0.707,0.707), 90 degrees about z.
            float x = a.y * b.z - a.z * b.y, y = a.z * b.x - a.x * b.z, z = a.x * b.y - a.y * b.x, w = 1f + d;
            float inv = 1f / (float)Math.Sqrt(x * x + y * y + z * z + w * w);
            return Q(x * inv, y * inv, z * inv, w * inv);
        }

        static Vector3 Vec(float x, float y, float z) { return new Vector3 { x = x, y = y, z = z }; }
        static Quaternion Q(float x, float y, float z, float w) { return new Quaternion { x = x, y = y, z = z, w = w }; }
        /// <summary>
        /// Applies the matrix's 3x3 part and translation, ignoring the projective row.
        /// </summary>
        static Vector3 FastPoint(Matrix4x4 m, Vector3 v)
        {
            return new Vector3(m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03,
                               m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13,
                               m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23);
        }
        /// <summary>
        /// Applies only the 3x3 part and renormalises; degenerate results become up.
        /// </summary>
        static Vector3 FastNormal(Matrix4x4 m, Vector3 v)
        {
            float x = m.m00 * v.x + m.m01 * v.y + m.m02 * v.z;
            float y = m.m10 * v.x + m.m11 * v.y + m.m12 * v.z;
            float z = m.m20 * v.x + m.m21 * v.y + m.m22 * v.z;
            float l = (float)Math.Sqrt(x * x + y * y + z * z);
            return l < 0.000001f ? Vector3.up : new Vector3(x / l, y / l, z / l);
        }

        Material AdaptMaterial(Material source, Material template)
        {
            // The named game shader is used in first person or when the GameShader option is on.
            Shader shader = Arms || Plugin.GameShader.Value ? Shader.Find("GTFO/Standard") : null;
            // Shader priority: the toon shader when FirstPersonRendering.UseToon allows it and it
            // loaded, else the game shader, else a copy of the source material.
            Material m = FirstPersonRendering.UseToon(Arms, Plugin.UseLilToon.Value, Plugin.FirstPersonLilToon.Value) && data.ToonShader != null
                ? new Material(data.ToonShader)
                : shader != null ? new Material(shader) : new Material(source);
            ownMaterials.Add(m); m.name = source.name;
            Shader target = m.shader;
            // Toon setup switches shadows on, sets the border and blur, and turns emission and
            // unlit mode off before the per-context light limits.
            if (data.ToonShader != null && target == data.ToonShader)
            {
                // The lobby and the expedition use different light limits.
                bool lobby = !Arms && Owner == null;
                foreach (var toonFloat in new[] {
                    Tuple.Create("_UseShadow", 1f), Tuple.Create("_ShadowBorder", 0.48f), Tuple.Create("_ShadowBlur", 0.15f),
                    Tuple.Create("_LightMinLimit", lobby ? 0.6f : 0.04f), Tuple.Create("_LightMaxLimit", lobby ? 1f : 0.7f),
                    Tuple.Create("_UseEmission", 0f), Tuple.Create("_UseEmission2nd", 0f), Tuple.Create("_AsUnlit", 0f) })
                    if (m.HasProperty(toonFloat.Item1)) m.SetFloat(toonFloat.Item1, toonFloat.Item2);
                if (m.HasProperty("_ShadowColor")) m.SetColor("_ShadowColor", new Color(0.76f, 0.68f, 0.83f, 1f));
            }
            // Lists the texture properties of the final shader: any base colour slot gets the
            // source main texture with its tiling, and bump or normal slots are cleared.
            string[] textureNames = Enumerable.Range(0, target.GetPropertyCount())
                .Where(i => target.GetPropertyType(i) == UnityEngine.Rendering.ShaderPropertyType.Texture).Select(i => target.GetPropertyName(i)).ToArray();
            foreach (string name in textureNames)
            {
                string lower = name.ToLowerInvariant();
                if (lower.Contains("maintex") || lower.Contains("albedo") || lower.Contains("diffuse") || lower.Contains("basemap") || lower == "_basecolor")
                {
                    m.SetTexture(name, source.mainTexture);
                    m.SetTextureScale(name, source.mainTextureScale);
                    m.SetTextureOffset(name, source.mainTextureOffset);
                } else if (lower.Contains("bump") || lower.Contains("normal"))
                    m.SetTexture(name, null);
            }
            // For the toon shader, brightness 0.7 turns a source colour (1, 0.8, 0.6) into (0.7,
            // 0.56, 0.42) and keeps alpha.
            Color diffuse = source.color;
            if (data.ToonShader != null && target == data.ToonShader)
            {
                // Preserve each atlas material's native diffuse data at reduced power.
                float brightness = Mathf.Clamp(Arms || Owner != null ? Plugin.LilToonBrightness.Value : Plugin.LobbyBrightness.Value, 0.05f, 1f);
                diffuse = new Color(diffuse.r * brightness, diffuse.g * brightness, diffuse.b * brightness, diffuse.a);
                // Emission is 0.2 times the clamped ratio, so a ratio of 0.5 gives 0.1 and a ratio
                // of 0 disables emission.
                float emission = 0.2f * Mathf.Clamp01(Plugin.LilToonEmissionRatio.Value);
                foreach (var toonFloat in new[] { Tuple.Create("_UseEmission", emission > 0 ? 1f : 0f), Tuple.Create("_EmissionBlend", 1f), Tuple.Create("_EmissionBlendMode", 1f)
                    , Tuple.Create("_EmissionMainStrength", 0f), Tuple.Create("_EmissionFluorescence", 0f) })
                    if (m.HasProperty(toonFloat.Item1)) m.SetFloat(toonFloat.Item1, toonFloat.Item2);
                // Use lilToon's native emission path rather than a tinted copy of the lit texture.
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", new Color(source.color.r * emission, source.color.g * emission, source.color.b * emission, 1f));
                if (m.HasProperty("_EmissionMap")) { m.SetTexture("_EmissionMap", source.mainTexture); m.SetTextureScale("_EmissionMap", source.mainTextureScale); m.SetTextureOffset("_EmissionMap", source.mainTextureOffset); }
                if (m.HasProperty("_Emission2ndColor")) m.SetColor("_Emission2ndColor", Color.black);
            }
            // Whichever tint property the shader has receives the diffuse colour.
            foreach (string n in new[] { "_Color", "_BaseColor", "_TintColor" })
                if (m.HasProperty(n)) m.SetColor(n, diffuse);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.1f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            if (m.HasProperty("_SmoothnessTextureChannel")) m.SetFloat("_SmoothnessTextureChannel", 0f);
            // A surface atlas, when present, supplies the metallic and gloss map with the source's
            // tiling and offset.
            if (data.SurfaceAtlas != null && m.HasProperty("_MetallicGlossMap"))
            {
                m.SetTexture("_MetallicGlossMap", data.SurfaceAtlas);
                m.SetTextureScale("_MetallicGlossMap", source.mainTextureScale);
                m.SetTextureOffset("_MetallicGlossMap", source.mainTextureOffset);
                m.SetFloat("_GlossMapScale", 1f);
                m.EnableKeyword("_METALLICGLOSSMAP");
            }
            if (m.HasProperty("_EnableFPSRendering")) m.SetFloat("_EnableFPSRendering", Arms ? 1f : 0f);
            // A cull value of 0 draws both faces of each triangle.
            if (m.HasProperty("_Cull")) m.SetInt("_Cull", 0);
            // Alpha-tested sources pass their cutoff, blend state, render type tag and alpha-test
            // queue on to the new material.
            if (source.IsKeywordEnabled("_ALPHATEST_ON"))
            {
                // Preserve the source's alpha cutout instead of falling back to opaque quads.
                m.EnableKeyword("_ALPHATEST_ON");
                if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", source.GetFloat("_Cutoff"));
                if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 1f);
                if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 1f);
                if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 1);
                m.SetOverrideTag("RenderType", "TransparentCutout");
                m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
            }
            // Materials that fall back to Unity's Standard shader get emission at 35 percent of
            // the source colour.
            if (m.shader.name == "Standard") { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", source.color * 0.35f); m.SetTexture("_EmissionMap", source.mainTexture); }
            Plugin.Logger.LogDebug("AVATAR_MATERIAL shader=" + m.shader.name + " context=" + (!Arms && Owner == null ? "lobby" : "expedition")
                + " surface_atlas=" + (data.SurfaceAtlas != null) + " keywords=" + string.Join(",", m.shaderKeywords)
                + " emission_ratio=" + Plugin.LilToonEmissionRatio.Value + " smoothness=" + (m.HasProperty("_Glossiness") ? m.GetFloat("_Glossiness").ToString() : "n/a")
                + " shading_type=" + (m.HasProperty("_ShadingType") ? m.GetFloat("_ShadingType").ToString() : "n/a"));
            return m;
        }
        /// <summary>
        /// Builds a third-person overlay from the part's triangles whose three UVs all lie in the
        /// named atlas region, skinned to the same nodes as the host.
        /// </summary>
        void AddSheen(Part part, SkinnedMeshRenderer baseSkin, Mesh baseMesh, Vector3[] vertices, Vector3[] normals, string regionName, Texture2D matcap, float strength)
        {
            Rect region;
            if (matcap == null || !data.MaterialRegions.TryGetValue(regionName, out region)) return;
            bool[] include = new bool[part.UV.Length];
            // Per vertex, inclusive bounds test against the region rectangle.
            for (int i = 0; i < include.Length; i++) { Vector2 uv = part.UV[i]; include[i] = uv.x >= region.xMin && uv.x <= region.xMax && uv.y >= region.yMin && uv.y <= region.yMax; }
            var triangles = new List<int>();
            foreach (Surface surface in part.Surfaces)
                for (int t = 0; t < surface.Triangles.Length; t += 3)
                {
                    int a = surface.Triangles[t], b = surface.Triangles[t + 1], c = surface.Triangles[t + 2];
                    if (include[a] && include[b] && include[c]) { triangles.Add(a); triangles.Add(b); triangles.Add(c); }
                }
            // No matching triangles means no overlay; no mesh or material is created.
            if (triangles.Count == 0) return;
            // Sorted unique vertex indices; remap sends each old index to its position in that
            // list.
            int[] used = triangles.Distinct().OrderBy(i => i).ToArray();
            int[] remap = new int[vertices.Length]; for (int i = 0; i < used.Length; i++) remap[used[i]] = i;
            // Switches to 32-bit indices only above 65535 vertices.
            Mesh mesh = new Mesh { name = "SUTERA_Sheen_" + regionName, indexFormat = used.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
            ownMeshes.Add(mesh);
            mesh.vertices = used.Select(i => vertices[i]).ToArray();
            mesh.normals = used.Select(i => normals[i]).ToArray();
            mesh.uv = used.Select(i => part.UV[i]).ToArray();
            BoneWeight[] oldWeights = used.Select(i => part.Weights[i]).ToArray();
            // Collects bone slots with nonzero weight. Slots 2 and 7 give boneRemap [2, 7] and
            // inverse entries 2 to 0 and 7 to 1; zero-weight slots fall to 0, which carries no
            // weight.
            var usedBones = new SortedSet<int>(); foreach (var w in oldWeights) { if (w.weight0 > 0) usedBones.Add(w.boneIndex0); if (w.weight1 > 0) usedBones.Add(w.boneIndex1); if (w.weight2 > 0) usedBones.Add(w.boneIndex2); if (w.weight3 > 0) usedBones.Add(w.boneIndex3); }
            int[] boneRemap = usedBones.ToArray(); int[] inverseBoneRemap = new int[part.Bones.Length]; for (int i = 0; i < boneRemap.Length; i++) inverseBoneRemap[boneRemap[i]] = i;
            for (int i = 0; i < oldWeights.Length; i++)
            {
                BoneWeight w = oldWeights[i]; w.boneIndex0 = inverseBoneRemap[w.boneIndex0]; w.boneIndex1 = inverseBoneRemap[w.boneIndex1]; w.boneIndex2 = inverseBoneRemap[w.boneIndex2]; w.boneIndex3 = inverseBoneRemap[w.boneIndex3]; oldWeights[i] = w;
            }
            mesh.boneWeights = oldWeights;
            // Bindposes come from the rebuilt host mesh, matching the host-space vertices passed
            // in.
            Matrix4x4[] poses = baseMesh.bindposes.ToArray(); mesh.bindposes = boneRemap.Select(i => poses[i]).ToArray();
            mesh.SetTriangles(triangles.Select(i => remap[i]).ToArray(), 0); mesh.bounds = baseMesh.bounds;
            GameObject o = new GameObject("SUTERA_Sheen_" + regionName) { layer = baseSkin.gameObject.layer };
            o.transform.SetParent(baseSkin.transform, false);
            SkinnedMeshRenderer renderer = o.AddComponent<SkinnedMeshRenderer>();
            sheenRenderers.Add(renderer);
            // Bones resolve through part.Bones, the same list the host received for the body rig.
            renderer.sharedMesh = mesh; renderer.bones = boneRemap.Select(i => nodes[part.Bones[i]]).ToArray();
            renderer.rootBone = baseSkin.rootBone; renderer.localBounds = baseSkin.localBounds;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false; renderer.updateWhenOffscreen = false;
            Material m = new Material(data.SheenShader) { name = "SUTERA_Sheen_" + regionName };
            ownMaterials.Add(m);
            m.SetTexture("_MainTex", part.Surfaces[0].Material.mainTexture);
            m.SetTexture("_MatCap", matcap); m.SetFloat("_Strength", strength); m.SetFloat("_Cutoff", 0.25f);
            // Every region other than the gem is treated as stockings, with its low ambient floor
            // and blurred matcap mip.
            bool stockings = regionName != "Gimmick Gem";
            m.SetFloat("_AmbientFloor", stockings ? 0.18f : 0.45f);
            if (stockings) { m.SetFloat("_MatCapMip", 5.5f); stockingSheen = renderer; }
            // Initial state only; Animate re-evaluates the enabled flag every frame.
            renderer.sharedMaterial = m; renderer.enabled = Plugin.MaterialDetails.Value && (!stockings || Plugin.StockingDetails.Value);
            Plugin.Logger.LogInfo("SHEEN_ATTACHED region=" + regionName + " vertices=" + used.Length + " triangles=" + (triangles.Count / 3) + " bones=" + boneRemap.Length + " shader=" + m.shader.name);
        }


        /// <summary>
        /// Lowercases and drops non-alphanumerics: "Left_Upper Arm" becomes "leftupperarm".
        /// </summary>
        static string NormalizeName(string s) { return new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray()); }
        static Transform FindBone(Transform[] all, HumanBodyBones human, string source)
        {
            string name = NormalizeName(human.ToString()), src = NormalizeName(source);
            // Exact match on either the humanoid enum name or the avatar node's own name.
            Transform exact = all.FirstOrDefault(t => NormalizeName(t.name) == name || NormalizeName(t.name) == src);
            if (exact != null) return exact;
            var aliases = new Dictionary<HumanBodyBones, string[]> {
                { HumanBodyBones.Hips, new[] { "hips", "hip", "pelvis" } }, { HumanBodyBones.Spine, new[] { "spine", "spine1" } },
                { HumanBodyBones.Chest, new[] { "spine2", "chest" } }, { HumanBodyBones.UpperChest, new[] { "spine3", "upperchest" } },
                { HumanBodyBones.Neck, new[] { "neck" } }, { HumanBodyBones.Head, new[] { "head" } },
                { HumanBodyBones.LeftShoulder, new[] { "leftshoulder", "lclavicle", "claviclel" } },
                { HumanBodyBones.RightShoulder, new[] { "rightshoulder", "rclavicle", "clavicler" } },
                { HumanBodyBones.LeftUpperArm, new[] { "leftarm", "lupperarm", "upperarml" } },
                { HumanBodyBones.RightUpperArm, new[] { "rightarm", "rupperarm", "upperarmr" } },
                { HumanBodyBones.LeftLowerArm, new[] { "leftforearm", "lforearm", "forearml", "lowerarml" } },
                { HumanBodyBones.RightLowerArm, new[] { "rightforearm", "rforearm", "forearmr", "lowerarmr" } },
                { HumanBodyBones.LeftHand, new[] { "lefthand", "lhand", "handl" } },
                { HumanBodyBones.RightHand, new[] { "righthand", "rhand", "handr" } },
                { HumanBodyBones.LeftUpperLeg, new[] { "leftupleg", "lthigh", "thighl", "upperlegl" } },
                { HumanBodyBones.RightUpperLeg, new[] { "rightupleg", "rthigh", "thighr", "upperlegr" } },
                { HumanBodyBones.LeftLowerLeg, new[] { "leftleg", "lcalf", "calfl", "lowerlegl" } },
                { HumanBodyBones.RightLowerLeg, new[] { "rightleg", "rcalf", "calfr", "lowerlegr" } },
                { HumanBodyBones.LeftFoot, new[] { "leftfoot", "lfoot", "footl" } }, { HumanBodyBones.RightFoot, new[] { "rightfoot", "rfoot", "footr" } }
            };
            string htext = human.ToString();
            // Finger bones match by suffix: LeftIndexProximal looks for names ending in
            // "leftindex1", LeftLittleDistal for "leftpinky3".
            if (htext.Contains("Proximal") || htext.Contains("Intermediate") || htext.Contains("Distal"))
            {
                string stage = htext.Contains("Proximal") ? "1" : htext.Contains("Intermediate") ? "2" : "3";
                string baseName = htext.Replace("Proximal", "").Replace("Intermediate", "").Replace("Distal", "").Replace("Little", "Pinky");
                Transform finger = all.FirstOrDefault(t => NormalizeName(t.name).EndsWith(NormalizeName(baseName + stage), StringComparison.Ordinal));
                if (finger != null) return finger;
            }
            string[] candidates = null;
            if (!aliases.TryGetValue(human, out candidates)) return null;
            // Suffix match against the aliases; the first transform in the given array wins when
            // several match.
            return all.FirstOrDefault(t => candidates.Any(c => NormalizeName(t.name).EndsWith(c, StringComparison.Ordinal)));
        }
        // The scene-wide FPSRenderer search is refreshed at most once per second.
        static IEnumerable<FPSRenderer> CachedFPS()
        {
            float now = Time.unscaledTime;
            // Shared across rigs; the search result may be up to a second old.
            if (now >= nextFpsSceneSearch) { cachedFpsRenderers = AllFPS().ToArray(); nextFpsSceneSearch = now + 1f; }
            return cachedFpsRenderers;
        }
        static IEnumerable<FPSRenderer> AllFPS()
        {
            // Objects without a valid scene, such as prefab assets, are left out.
            foreach (FPSRenderer fps in UnityEngine.Object.FindObjectsOfType<FPSRenderer>())
                if (fps != null && fps.gameObject.scene.IsValid())
                    yield return fps;
        }
        void DiscoverFPS()
        {
            // When the budget denies a scan, the already known renderers still have their lists
            // re-applied.
            if (!fpsDiscovery.TryAcquire(Time.unscaledTime)) { RegisterFPS(); return; }
            // Adopts any new FPSRenderer that lists a hidden original, keeping that entry's
            // forward pass.
            foreach (FPSRenderer fps in CachedFPS())
                if (fps != null && !fpsRenderers.Contains(fps) && fps.m_rendererData != null)
                    foreach (FPSRenderer.RendererData rd in fps.m_rendererData)
                        if (rd.renderer != null && originals.Any(o => o.Item1 == rd.renderer))
                        {
                            fpsRenderers.Add(fps); fpsPasses[fps.GetInstanceID()] = rd.forwardPass;
                            Plugin.Logger.LogInfo("FPS_RENDERER_REGISTER name=" + fps.name + " pass=" + rd.forwardPass + " count=" + fps.m_rendererData.Count);
                            break;
                        }
            RegisterFPS();
        }

        /// <summary>
        /// Builds a slash path of at most 12 ancestors, for logs.
        /// </summary>
        static string PathOf(Transform t){ string p = t.name; for(int i=0;i<12 && t.parent!=null;i++){ t=t.parent; p=t.name+"/"+p; } return p; }
        public void Diagnose()
        {
            // Does nothing after Dispose or on a rig that never finished building.
            if (!Valid) return;
            float maximumDeviation = 0f; string farthestNode = "";
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i] == null) continue;
                // Largest distance between a Unity node's root-local position and the spring's
                // pose for it.
                float distance = System.Numerics.Vector3.Distance(Managed(rootTransform.InverseTransformPoint(nodes[i].position)), spring.Poses[i].Position);
                if (distance <= maximumDeviation) continue;
                maximumDeviation = distance; farthestNode = data.Nodes[i].Name;
            }
            Plugin.Logger.LogInfo("SUTERA_SKIRT_CONTACT opening_degrees=" + (spring.MaximumSkirtOpening * 180f / Mathf.PI)
                + " contact_cap_degrees=" + 83.07888f
                + " unity_pose_deviation_metres=" + maximumDeviation + " bone=" + farthestNode);
            // Report light-probe usage, scene probe count, and interpolated SH.
            int lightProbeCount = 0;
            try { LightProbes probes = LightmapSettings.lightProbes; if (probes != null) lightProbeCount = probes.count; }
            catch (Exception ex) { Plugin.Logger.LogWarning("Light probe count unavailable: " + ex.Message); }
            Vector3 lightingPosition = Owner == null ? host.bounds.center : lightingAnchor.position;
            // Samples ambient light at the lighting anchor, or at the host bounds centre in the
            // lobby.
            LightProbes.GetInterpolatedProbe(lightingPosition, host, out UnityEngine.Rendering.SphericalHarmonicsL2 ambient);
            Plugin.Logger.LogInfo("SUTERA_LIGHTING_DIAGNOSTIC light_probe_mode=" + host.lightProbeUsage + " scene_probe_count=" + lightProbeCount
                + " ambient_mode=" + RenderSettings.ambientMode + " ambient_intensity=" + RenderSettings.ambientIntensity
                + " interpolated_SH_l0=" + Vec(ambient.shr0, ambient.shg0, ambient.shb0) + " emission_ratio=" + Plugin.LilToonEmissionRatio.Value);
            Plugin.Logger.LogInfo("SUTERA_MOTION_DIAGNOSTIC enabled=" + Plugin.SecondaryMotion.Value + " strength=" + Plugin.MotionStrength.Value
                + " joints=" + spring.Count + " probes=" + spring.ProbeCount
                + " skirt_proxy_penetration=" + spring.MeasureClothPenetration()
                + " sleeve_hand_penetration=" + spring.MeasureSleevePenetration()
                + " motion_source=" + (Owner == null ? "preview_root" : "agent_position")
                + " motion_velocity=" + spring.MotionVelocity + " peak_motion_velocity=" + spring.PeakMotionVelocity
                + " jump_lift_degrees=" + (spring.JumpLift * 180f / Mathf.PI)
                + " peak_jump_lift_degrees=" + (spring.PeakJumpLift * 180f / Mathf.PI) + " fps=" + Arms);
            // Peaks are cleared after logging, so the next report covers only the period since
            // this one.
            spring.ClearMotionPeaks();
            Plugin.Logger.LogInfo("RIG_DIAGNOSTIC slot=" + (Owner == null ? "lobby" : Owner.PlayerSlotIndex.ToString())
                + " fps=" + Arms + " installed=" + Installed + " host=" + PathOf(host.transform)
                + " active=" + host.gameObject.activeInHierarchy + " enabled=" + host.enabled + " visible=" + host.isVisible
                + " off=" + host.forceRenderingOff + " layer=" + host.gameObject.layer
                + " mesh=" + (host.sharedMesh != null ? host.sharedMesh.name : "null")
                + " bounds=" + host.bounds);
            // Compare avatar and native poses for body joints.
            HumanBodyBones[] wanted = {
                HumanBodyBones.Hips, HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm,
                HumanBodyBones.LeftLowerArm, HumanBodyBones.RightLowerArm, HumanBodyBones.LeftHand,
                HumanBodyBones.RightHand, HumanBodyBones.LeftUpperLeg, HumanBodyBones.RightUpperLeg,
                HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.LeftFoot,
                HumanBodyBones.RightFoot
            };
            Mapping mapping = null;
            // Logs avatar node and native target positions side by side for each listed body joint
            // that has a main mapping.
            for (int u = 0; u < wanted.Length; u++)
                if (mainMappings.TryGetValue((int)wanted[u], out mapping) && mapping.Target != null)
                    Plugin.Logger.LogDebug("POSE_DIAGNOSTIC bone=" + wanted[u] + " source=" + nodes[mapping.Node].position
                        + " target=" + mapping.Target.position + " path=" + PathOf(mapping.Target));
            if (RenderRoot == null) return;
            foreach (SkinnedMeshRenderer r in RenderRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.enabled && r.gameObject.activeInHierarchy)
                    Plugin.Logger.LogInfo("LIVE_SKIN path=" + PathOf(r.transform) + " layer=" + r.gameObject.layer
                        + " off=" + r.forceRenderingOff + " mesh=" + (r.sharedMesh != null ? r.sharedMesh.name : "null"));
        }
        void RegisterFPS()
        {
            foreach (FPSRenderer fps in fpsRenderers)
            {
                if (fps == null || fps.m_rendererData == null) continue;
                var data = fps.m_rendererData;
                int id = fps.GetInstanceID();
                // Snapshot taken only on first contact, with fresh entry objects, so later edits
                // to the live entries leave it untouched.
                if (!fpsSnapshots.ContainsKey(id)) {
                    var snapshot = new FPSRenderer.RendererData[data.Count];
                    for (int i = 0; i < data.Count; i++) { var old = data[i]; snapshot[i] = new FPSRenderer.RendererData { renderer = old.renderer, material = old.material, forwardPass = old.forwardPass }; }
                    fpsSnapshots[id] = snapshot;
                }
                // Walks backwards so RemoveAt does not skip entries. The host entry is kept with
                // its new material and FORWARD pass when found; other hidden originals are
                // removed.
                for(int i=data.Count-1;i>=0;i--)
                {
                    if (data[i].renderer == host) { data[i].material = host.sharedMaterial; int p = host.sharedMaterial.FindPass("FORWARD"); if (p >= 0) data[i].forwardPass = p; }
                    else if (data[i].renderer != null && originals.Any(o => o.Item1 == data[i].renderer)) data.RemoveAt(i);
                }
                // Appends each replacement renderer not yet listed, so repeated calls never
                // duplicate entries; a material lacking a FORWARD pass takes the stored native
                // pass.
                foreach(Renderer replacement in visuals)
                {
                    if (replacement == null) continue;
                    bool exists = false;
                    for (int i = 0; i < data.Count; i++) if (data[i].renderer == replacement) { exists = true; break; }
                    if (!exists)
                    {
                        int pass = replacement.sharedMaterial.FindPass("FORWARD");
                        if (pass < 0) pass = fpsPasses[fps.GetInstanceID()];
                        data.Add(new FPSRenderer.RendererData { renderer = replacement, material = replacement.sharedMaterial, forwardPass = pass });
                    }
                }
            }
        }

        public void Dispose()
        {
            // Sheens are hidden first, since Destroy takes effect later in the frame.
            foreach (SkinnedMeshRenderer s in sheenRenderers) if (s != null) { s.forceRenderingOff = true; UnityEngine.Object.Destroy(s.gameObject); }
            sheenRenderers.Clear();
            foreach (Tuple<PlayerFaceController, bool> face in nativeFaces) if (face.Item1 != null) face.Item1.enabled = face.Item2;
            nativeFaces.Clear();
            // Restores only skins still showing emptyMesh or one of this rig's meshes, leaving
            // skins that someone else reassigned alone.
            foreach (SkinSnapshot s in skinSnapshots) if (s.Skin != null)
            {
                var current = s.Skin.sharedMesh; if (current != emptyMesh && !ownMeshes.Any(m => m != null && m == current)) continue;
                s.Skin.sharedMesh = s.Mesh; s.Skin.bones = s.Bones; s.Skin.rootBone = s.RootBone; s.Skin.sharedMaterials = s.Materials;
                s.Skin.localBounds = s.Bounds; s.Skin.updateWhenOffscreen = s.UpdateOffscreen; s.Skin.skinnedMotionVectors = s.MotionVectors;
                s.Skin.shadowCastingMode = s.Shadows; s.Skin.receiveShadows = s.ReceiveShadows; s.Skin.lightProbeUsage = s.LightProbes;
                s.Skin.reflectionProbeUsage = s.ReflectionProbes; s.Skin.probeAnchor = s.ProbeAnchor;
            }
            skinSnapshots.Clear();
            // Lists with a snapshot are replaced wholesale; otherwise only this rig's renderers
            // are removed.
            foreach (FPSRenderer fps in fpsRenderers)
            {
                if (fps == null || fps.m_rendererData == null) continue;
                if (fpsSnapshots.TryGetValue(fps.GetInstanceID(), out FPSRenderer.RendererData[] snapshot))
                {
                    fps.m_rendererData.Clear();
                    foreach (var item in snapshot) fps.m_rendererData.Add(item);
                    continue;
                }
                for (int i = fps.m_rendererData.Count - 1; i >= 0; i--)
                    if (visuals.Any(v => v == fps.m_rendererData[i].renderer))
                        fps.m_rendererData.RemoveAt(i);
            }
            // Each hidden renderer gets back the forceRenderingOff value it had at capture.
            foreach (Tuple<Renderer, bool> o in originals)
                if (o.Item1 != null) o.Item1.forceRenderingOff = o.Item2;
            originals.Clear();

            // Destroying the root also removes every node and the rigid-part renderers attached to
            // them.
            if (Root != null) UnityEngine.Object.Destroy(Root);
            Root = null;
            foreach (Material m in ownMaterials)
                if (m != null) UnityEngine.Object.Destroy(m);
            ownMaterials.Clear();
            foreach (Mesh m in ownMeshes)
                if (m != null) UnityEngine.Object.Destroy(m);
            ownMeshes.Clear();
            // Destroyed only after the skins that referenced it were restored above.
            if (emptyMesh != null) UnityEngine.Object.Destroy(emptyMesh);
            // Runs after the lists are restored so each FPSRenderer rebuilds from its native
            // entries.
            foreach (FPSRenderer fps in fpsRenderers) if (fps != null) fps.UpdateRendererList();
            fpsRenderers.Clear();
            fpsSnapshots.Clear();
        }
    }
}
