// The host's part of the example: what the mod loader does (construct the plug-in and call Load),
// what the game does (players with native humanoid bodies, the lobby, the first-person arms, their
// animation) and what the user and the network do (keys, wardrobe presses, payloads).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using CellMenu;
using GTFO.API;
using LocalSuteraSwap;
using Player;
using SNetwork;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

public sealed class Host
{
    /// <summary>
    /// Fixed step of one sixtieth of a second passed to EngineLoop.RunFrame by both the frames and
    /// key commands, so frames 60 advances the game clock by exactly one second.
    /// </summary>
    public const float FrameSeconds = 1f / 60f;
    private readonly TextWriter output;
    private readonly SNet_Player[] players;
    /// <summary>
    /// Only the root objects that Level and Lobby create are kept here, so that Leave can destroy
    /// the previous scene before the next one is built.
    /// </summary>
    private readonly List<GameObject> world = new();
    /// <summary>
    /// Humanoid and Skin fill this as they build models, and Leave clears it; readers drop entries
    /// whose renderer has been destroyed since it was recorded.
    /// </summary>
    private readonly List<Renderer> nativeRenderers = new();
    /// <summary>
    /// Stays null unless the host was built with withManuka, and then the manuka command falls
    /// through to unknown command and State prints no extra lines.
    /// </summary>
    private readonly ManukaHost manuka;

    /// <summary>
    /// Starts the game: the session (the local player is its master), the other avatar mod when
    /// asked for, then the plug-in's Load.
    /// </summary>
    public Host(string configFolder, TextWriter output, bool withManuka = false)
    {
        this.output = output;
        EngineLoop.Reset();
        NetworkAPI.Reset();
        players = new[] { new SNet_Player(1, false), new SNet_Player(2, false), new SNet_Player(3, true) };
        SNet.LocalPlayer = SNet.Master = players[0];
        PlayerManager.PlayerAgentsInLevel = new();
        CM_PageLoadout.Current = null;
        // This must be set before the plug-in is constructed, because BasePlugin's constructor
        // builds its config file path from this folder and the plug-in's GUID and saves the file
        // there at once.
        Paths.ConfigPath = configFolder;
        if (withManuka) manuka = new ManukaHost();
        new LocalSuteraSwap.Plugin().Load();
    }

    /// <summary>Runs one command line; false once the host should quit.</summary>
    public bool Execute(string line)
    {
        // Everything from the first # on is ignored, so frames 30 # half a second becomes the
        // words frames and 30, and a blank or comment-only line yields no words and is accepted.
        var hash = line.IndexOf('#');
        var words = (hash >= 0 ? line[..hash] : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        switch (words[0])
        {
            case "level": Level(); break;
            case "lobby": Lobby(); break;
            // Arguments are not checked: a missing or non-numeric word throws out of Execute
            // rather than printing unknown command.
            case "frames": Frames(int.Parse(words[1], CultureInfo.InvariantCulture)); break;
            // Runs a single frame with the key named by its exact KeyCode name; Enum.Parse is
            // case-sensitive and throws on an unknown name.
            case "key": EngineLoop.RunFrame(FrameSeconds, Enum.Parse<KeyCode>(words[1])); break;
            // The index counts cards in the ascending ID order that Cards returns, so card 0 is
            // the lowest ID present, and an index past the end throws.
            case "card": Cards()[int.Parse(words[1], CultureInfo.InvariantCulture)].Press(); break;
            case "message":
                // Delivers on the SUTERA_OUTFIT channel, with the second word parsed as a ulong
                // and every later word as one payload byte; message 2 1 0 255 gives 2 and the
                // bytes 1, 0, 255, while a word above 255 throws.
                NetworkAPI.Deliver("SUTERA_OUTFIT", ulong.Parse(words[1], CultureInfo.InvariantCulture), Payload(words, 2));
                break;
            // Writes an empty file named reload.request into the folder that holds the plug-in
            // assembly, replacing any earlier one.
            case "reload": File.WriteAllText(Path.Combine(PluginFolder, "reload.request"), ""); break;
            case "manuka" when manuka != null: manuka.Execute(words); break;
            case "state": State(); break;
            case "quit": return false;
            default: output.WriteLine("unknown command: " + words[0]); break;
        }
        return true;
    }

    /// <summary>The bytes of a message command, from the given word on.</summary>
    internal static byte[] Payload(string[] words, int first) =>
        words.Skip(first).Select(b => byte.Parse(b, CultureInfo.InvariantCulture)).ToArray();

    /// <summary>Where the loader found the plug-in: its folder holds the avatars and assets.</summary>
    public static string PluginFolder => Path.GetDirectoryName(typeof(LocalSuteraSwap.Plugin).Assembly.Location);

    public void Frames(int count)
    {
        // A count of zero or less runs no frame.
        for (var i = 0; i < count; i++) EngineLoop.RunFrame(FrameSeconds);
    }

    /// <summary>The avatar roots, every native renderer and every wardrobe card, one line each.</summary>
    public void State()
    {
        // Only scene roots whose name starts with SUTERA_ are listed; an object with that name
        // nested under another object is skipped.
        foreach (var root in Object.FindObjectsOfType<Transform>().Where(t => t.parent == null && t.name.StartsWith("SUTERA_")))
            output.WriteLine($"root {root.name} position={root.position} scale={root.localScale}");
        // Unity's bool check on an Object skips renderers destroyed since they were recorded, so
        // only live ones are printed.
        foreach (var renderer in nativeRenderers.Where(r => r))
        {
            // Skinned meshes carry their mesh on the renderer; the eye renderer is a MeshRenderer
            // whose mesh sits on the MeshFilter that Humanoid always adds beside it.
            var mesh = renderer is SkinnedMeshRenderer skin ? skin.sharedMesh : renderer.GetComponent<MeshFilter>().sharedMesh;
            // PathOf gives the full hierarchy path, such as
            // PlayerAgent_<lookup>/PlayerCharacter/Torso, and forceRenderingOff shows whether the
            // renderer is hidden while still enabled.
            output.WriteLine($"native {PathOf(renderer.transform)} mesh={(mesh ? mesh.name : "null")} off={renderer.forceRenderingOff}");
        }
        foreach (var card in Cards()) output.WriteLine("card " + card.ID + " " + card.Text);
        manuka?.State(output);
    }

    public IReadOnlyList<Renderer> NativeRenderers => nativeRenderers.Where(r => r).ToList();

    /// <summary>
    /// Returns an empty array when there is no loadout page or it has been destroyed; sorting by ID
    /// keeps the card command's indices stable between calls.
    /// </summary>
    public CM_Item[] Cards() =>
        CM_PageLoadout.Current ? CM_PageLoadout.Current.GetComponentsInChildren<CM_Item>().OrderBy(c => c.ID).ToArray() : Array.Empty<CM_Item>();

    private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

    private void Leave()
    {
        foreach (var o in world) Object.Destroy(o);
        world.Clear();
        nativeRenderers.Clear();
        // Assigning a new list instead of calling Clear means that any list handed out earlier
        // keeps the old agents.
        PlayerManager.PlayerAgentsInLevel = new();
        CM_PageLoadout.Current = null;
    }

    /// <summary>The level: the local player (slot 0), a remote player (slot 1) and the master's bot (slot 2).</summary>
    private void Level()
    {
        Leave();
        for (var slot = 0; slot < players.Length; slot++)
        {
            var agentObject = new GameObject("PlayerAgent_" + players[slot].Lookup);
            world.Add(agentObject);
            // Agents stand 2 m apart on x, at 0, 2 and 4.
            agentObject.transform.position = new Vector3(slot * 2f, 0f, 0f);
            var agent = agentObject.AddComponent<PlayerAgent>();
            agent.Owner = players[slot];
            agent.PlayerSlotIndex = slot;
            // Because agentObject carries a PlayerAgent, Humanoid makes this body walk as well as
            // sway.
            var model = Humanoid(agentObject.transform, "PlayerCharacter", true);
            agent.AnimatorBody = model.GetComponentInChildren<Animator>();
            agent.RigSwitch = new PlayerRigSwitch { m_data = new PlayerRigSwitch.RigData { m_rootObject = model } };
            agent.PlayerSyncModel = model.AddComponent<PlayerSyncModel>();
            PlayerManager.PlayerAgentsInLevel.Add(agent);
            // Only the local player in slot 0 gets the first-person item holder, arms, camera and
            // FPSRenderer.
            if (slot != 0) continue;
            var holder = new GameObject("FPItemHolder").AddComponent<FirstPersonItemHolder>();
            holder.transform.SetParent(agentObject.transform, false);
            agent.FPItemHolder = holder;
            var arms = new GameObject("FPSArms").AddComponent<FirstPersonArms>();
            arms.transform.SetParent(holder.transform, false);
            holder.FPSArms = arms;
            // The holder sits at the agent's origin, so the arms hang 0.3 m above it and 0.2 m
            // ahead of it.
            arms.transform.localPosition = new Vector3(0f, 0.3f, 0.2f);
            arms.m_modelRoot = Humanoid(arms.transform, "FPSArmsModel", false);
            arms.m_anim = arms.m_modelRoot.GetComponentInChildren<Animator>();
            var camera = new GameObject("FPSLookCamera").AddComponent<Camera>();
            camera.transform.SetParent(agentObject.transform, false);
            // This is exactly the Head bone's rest height: 1 + 0.12 + 0.18 + 0.2 + 0.1 = 1.6 m.
            camera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            var fps = camera.gameObject.AddComponent<FPSRenderer>();
            // FPSRenderer gets one entry for each Arms and Hands skin, each with the shared
            // material that Humanoid gave it.
            foreach (var skin in arms.m_modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>())
                fps.m_rendererData.Add(new FPSRenderer.RendererData { renderer = skin, material = skin.sharedMaterial, forwardPass = 1 });
        }
    }

    /// <summary>The lobby's loadout page with one bar per player, each with its own model.</summary>
    private void Lobby()
    {
        Leave();
        var page = new GameObject("CM_PageLoadout").AddComponent<CM_PageLoadout>();
        world.Add(page.gameObject);
        CM_PageLoadout.Current = page;
        for (var slot = 0; slot < players.Length; slot++)
        {
            var bar = new GameObject("CM_PlayerLobbyBar_" + slot).AddComponent<CM_PlayerLobbyBar>();
            bar.transform.SetParent(page.transform, false);
            // Bars stand 1.5 m apart on x; their models sway but do not walk, since a bar has no
            // PlayerAgent.
            bar.transform.localPosition = new Vector3(slot * 1.5f, 0f, 0f);
            bar.m_player = players[slot];
            bar.m_playerModel = Humanoid(bar.transform, "LobbyModel", true);
            bar.m_playerAnim = bar.m_playerModel.GetComponentInChildren<Animator>();
            page.m_playerLobbyBars.Add(bar);
        }
    }

    // Native proportions: the legs (hips 1.0 m above the feet at 0.08 m) are longer than the avatar's.
    private static readonly (HumanBodyBones Bone, HumanBodyBones Parent, float X, float Y)[] Skeleton =
    {
        (HumanBodyBones.Hips, HumanBodyBones.LastBone, 0f, 1f),
        (HumanBodyBones.Spine, HumanBodyBones.Hips, 0f, 0.12f), (HumanBodyBones.Chest, HumanBodyBones.Spine, 0f, 0.18f),
        (HumanBodyBones.Neck, HumanBodyBones.Chest, 0f, 0.2f), (HumanBodyBones.Head, HumanBodyBones.Neck, 0f, 0.1f),
        (HumanBodyBones.LeftShoulder, HumanBodyBones.Chest, -0.06f, 0.15f), (HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftShoulder, -0.12f, 0f),
        (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, -0.28f, 0f), (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, -0.25f, 0f),
        (HumanBodyBones.RightShoulder, HumanBodyBones.Chest, 0.06f, 0.15f), (HumanBodyBones.RightUpperArm, HumanBodyBones.RightShoulder, 0.12f, 0f),
        (HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, 0.28f, 0f), (HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, 0.25f, 0f),
        (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, -0.1f, -0.06f), (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, 0f, -0.44f),
        (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, 0f, -0.42f),
        (HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, 0.1f, -0.06f), (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, 0f, -0.44f),
        (HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, 0f, -0.42f),
    };

    /// <summary>
    /// A model root holding an animated humanoid skeleton and skinned boxes bound to it: Torso and
    /// Legs for a body (with an eye mesh and a face controller), Arms and Hands for the first-person model.
    /// </summary>
    private GameObject Humanoid(Transform parent, string name, bool body)
    {
        var model = new GameObject(name);
        model.transform.SetParent(parent, false);
        var rig = new GameObject(body ? "PlayerCharacter_rig" : "FPSArms_rig");
        rig.transform.SetParent(model.transform, false);
        // The Animator sits on the rig, where Level's and Lobby's GetComponentInChildren calls
        // find it from the model root.
        rig.AddComponent<Animator>();
        var bones = new Dictionary<HumanBodyBones, Transform>();
        foreach (var (bone, boneParent, x, y) in Skeleton)
        {
            var t = new GameObject(bone.ToString()).transform;
            // LastBone marks the root, so Hips hangs directly under the rig. Every other parent
            // must come earlier in Skeleton or this lookup throws KeyNotFoundException. Traced
            // foot height: 1 − 0.06 − 0.44 − 0.42 = 0.08.
            t.SetParent(boneParent == HumanBodyBones.LastBone ? rig.transform : bones[boneParent], false);
            t.localPosition = new Vector3(x, y, 0f);
            bones[bone] = t;
        }
        var animation = rig.AddComponent<NativeAnimation>();
        animation.Bones = bones;
        // Only a body whose parent holds a PlayerAgent walks: Level's bodies do, while lobby
        // models and the first-person arms do not.
        animation.Walker = body && parent.GetComponent<PlayerAgent>() ? parent : null;
        // One material per model, shared by every renderer that Humanoid and Skin create for it.
        var material = new Material(Shader.Find("GTFO/Standard")) { name = "PlayerCharacter" };
        if (body)
        {
            Skin(model, "Torso", material, bones, HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.Head,
                HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm);
            Skin(model, "Legs", material, bones, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
                HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot);
            var eyes = new GameObject("Eyes");
            eyes.transform.SetParent(bones[HumanBodyBones.Head], false);
            // A single box with a half-size of 0.03 m, centred 0.08 m above and ahead of the Head
            // bone; as a plain MeshRenderer child of the head it follows the head without
            // skinning.
            eyes.AddComponent<MeshFilter>().sharedMesh = Box("Eyes_Mesh", new Vector3(0f, 0.08f, 0.08f), 0.03f);
            var eyeRenderer = eyes.AddComponent<MeshRenderer>();
            eyeRenderer.sharedMaterial = material;
            nativeRenderers.Add(eyeRenderer);
            model.AddComponent<PlayerFaceController>();
        }
        else
        {
            Skin(model, "Arms", material, bones, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm,
                HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm);
            Skin(model, "Hands", material, bones, HumanBodyBones.LeftHand, HumanBodyBones.RightHand);
        }
        return model;
    }

    /// <summary>One box per bone, fully weighted to it, with bindposes taken at the rest pose.</summary>
    private void Skin(GameObject model, string name, Material material, Dictionary<HumanBodyBones, Transform> bones, params HumanBodyBones[] used)
    {
        var holder = new GameObject(name);
        holder.transform.SetParent(model.transform, false);
        var skin = holder.AddComponent<SkinnedMeshRenderer>();
        // The order of used sets the bone indices: box i is weighted to boneList[i].
        var boneList = used.Select(b => bones[b]).ToArray();
        var mesh = new Mesh { name = name + "_Mesh" };
        var vertices = new List<Vector3>();
        var weights = new List<BoneWeight>();
        for (var i = 0; i < boneList.Length; i++)
        {
            // Each box is centred on its bone's current rest position, converted into the holder's
            // space because mesh vertices live there.
            var centre = holder.transform.InverseTransformPoint(boneList[i].position);
            vertices.AddRange(Box(name, centre, 0.05f).vertices);
            // Box always returns 8 corners, and all of them are fully weighted to bone i.
            weights.AddRange(Enumerable.Repeat(new BoneWeight { boneIndex0 = i, weight0 = 1f }, 8));
        }
        mesh.vertices = vertices.ToArray();
        mesh.boneWeights = weights.ToArray();
        // Each bindpose maps holder space into the bone's space as it stands now. Humanoid calls
        // Skin before any frame moves the bones, so later rotating a bone moves only the box
        // weighted to it.
        mesh.bindposes = boneList.Select(b => b.worldToLocalMatrix * holder.transform.localToWorldMatrix).ToArray();
        // Each box reuses BoxTriangles shifted by 8 per box, so box 1 uses vertices 8 to 15.
        mesh.SetTriangles(Enumerable.Range(0, boneList.Length).SelectMany(i => BoxTriangles.Select(t => t + i * 8)).ToArray(), 0);
        mesh.RecalculateNormals();
        skin.sharedMesh = mesh;
        skin.bones = boneList;
        skin.rootBone = bones[HumanBodyBones.Hips];
        skin.localBounds = mesh.bounds;
        skin.sharedMaterial = material;
        nativeRenderers.Add(skin);
    }

    /// <summary>
    /// Twelve triangles, two per face, laid over the corner numbering that Box uses.
    /// </summary>
    private static readonly int[] BoxTriangles =
        { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };

    private static Mesh Box(string name, Vector3 centre, float half)
    {
        var mesh = new Mesh { name = name };
        // Each bit of corner c picks one axis: bit 0 for x, bit 1 for y and bit 2 for z. Corner 5
        // (binary 101) lies at centre + (half, −half, half).
        mesh.vertices = Enumerable.Range(0, 8).Select(c => centre + new Vector3(
            (c & 1) == 0 ? -half : half, (c & 2) == 0 ? -half : half, (c & 4) == 0 ? -half : half)).ToArray();
        mesh.SetTriangles(BoxTriangles, 0);
        mesh.RecalculateNormals();
        return mesh;
    }
}

/// <summary>The game's animation: the native bones sway and a player's agent walks to and fro.</summary>
public sealed class NativeAnimation : MonoBehaviour
{
    /// <summary>
    /// Humanoid sets this straight after AddComponent; Update indexes it without checks, so every
    /// bone it rotates must be present.
    /// </summary>
    internal Dictionary<HumanBodyBones, Transform> Bones;
    internal Transform Walker;
    /// <summary>
    /// Seconds of animation so far, summed from Time.deltaTime.
    /// </summary>
    private float phase;

    public void Update()
    {
        phase += Time.deltaTime;
        // Swing is in degrees and stays between −25 and 25; after 60 frames of 1/60 s, phase is 1
        // and swing is sin(3)·25 ≈ 3.5.
        float swing = MathF.Sin(phase * 3f) * 25f;
        // The upper arms are rolled ±60° on z with opposite signs and swing against each other,
        // and each leg swings opposite the arm on its side.
        Bones[HumanBodyBones.LeftUpperArm].localRotation = Quaternion.Euler(swing, 0f, 60f);
        Bones[HumanBodyBones.RightUpperArm].localRotation = Quaternion.Euler(-swing, 0f, -60f);
        Bones[HumanBodyBones.LeftUpperLeg].localRotation = Quaternion.Euler(-swing, 0f, 0f);
        Bones[HumanBodyBones.RightUpperLeg].localRotation = Quaternion.Euler(swing, 0f, 0f);
        // The spine turns about y by 30% of the swing, so it reaches at most ±7.5°.
        Bones[HumanBodyBones.Spine].localRotation = Quaternion.Euler(0f, swing * 0.3f, 0f);
        // Height is pinned to 0 and x is kept, while z oscillates within ±0.4 at half the limb
        // rate; at phase 1, z = 0.4·sin(1.5) ≈ 0.399.
        if (Walker) Walker.position = new Vector3(Walker.position.x, 0f, MathF.Sin(phase * 1.5f) * 0.4f);
    }
}
