/*
 * Runs the plug-in end to end through the example host: a test opens a Session, feeds it text
 * commands such as level, lobby, frames N, key, card, message and reload, then checks the log, the
 * written config and the renderers and avatar roots found by scene path. Commands run in the order
 * given, so each check follows enough frames for the plug-in to act. Sessions are disposed when
 * their test ends; the last test starts the host in a process of its own and reads its output.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using Object = UnityEngine.Object;
using UnityEngine;
using Xunit;

namespace LocalSuteraSwap.Tests;

/// <summary>Each job of the plug-in, run through the example host as a user runs it.</summary>
public class JobTests
{
    [Fact]
    public void LoadWritesEveryEntryAndStartsTheDriver()
    {
        using var session = new Session();
        session.Run("frames 1");
        // Carriage returns are stripped so the newline-anchored checks hold for any line ending;
        // the leading newline lets a key match only at a line start.
        var config = File.ReadAllText(session.ConfigPath).Replace("\r", "");
        foreach (var entry in new[] { "Enabled", "ReplaceAllPlayers", "ReplaceFirstPersonArms", "BodyScaleMultiplier", "ModelBackwardOffset",
                     "SelectedOutfit", "FirstPersonUseLilToon", "UseGameCharacterShader", "EnhancedStockingsAndCrystals", "StockingFabricSheen",
                     "UseLilToon", "LilToonBrightness", "LilToonEmissionRatio", "LobbyBrightness", "LobbyArmClearanceDegrees",
                     "WideModelArmLateralOffsetMeters", "SecondaryMotion", "SecondaryMotionStrength" })
            Assert.Contains("\n" + entry + " = ", config);
        // Each outfit section must list ScaleMultiplier, ReplaceFirstPerson and VerticalOffset in
        // that order, with only blank or ## lines between; the scales are those written for a
        // session started without a config.
        foreach (var (label, scale) in new[] { ("NAILONG", "1"), ("NAIDAN", "0.7"), ("NAIWA", "1"), ("nai", "0.4") })
            Assert.Matches($@"\[Outfit\.{label}\]\n(\n|##.*\n)*ScaleMultiplier = {scale}\n(\n|##.*\n)*ReplaceFirstPerson = True\n(\n|##.*\n)*VerticalOffset = 0\n", config);
        Assert.Contains("Avatar replacement installed", session.Log);
        Assert.Single(Object.FindObjectsOfType<Driver>());
        Assert.True(Driver.Instance);
        Assert.DoesNotContain("SUTERA_COEXIST", session.Log);
        Assert.DoesNotContain(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "LocalAvatarSwap");
    }

    [Fact]
    public void ThirdPersonBodyReplacesTheNativeModelUntilF7()
    {
        using var session = new Session();
        session.Run("level", "frames 120");
        // The torso renders the cloned avatar Body mesh, the legs get an empty mesh and the eyes
        // are forced off.
        Assert.Equal("Body_Body(Clone)", Session.MeshOf(session.Native("PlayerAgent_1/PlayerCharacter/Torso")).name);
        Assert.Equal("SUTERA_EmptyOriginal", Session.MeshOf(session.Native("PlayerAgent_1/PlayerCharacter/Legs")).name);
        Assert.True(session.Native("PlayerAgent_1/PlayerCharacter/PlayerCharacter_rig/Hips/Spine/Chest/Neck/Head/Eyes").forceRenderingOff);
        var nativeHips = Object.FindObjectsOfType<Transform>().Single(t => Session.PathOf(t) == "PlayerAgent_1/PlayerCharacter/PlayerCharacter_rig/Hips");
        var avatarHips = Session.Roots("SUTERA_ThirdPerson").Select(r => r.Find("Hips")).ToArray();
        // One third-person root carries Hips within 0.1 mm of the local player's native hips.
        Assert.Contains(avatarHips, h => Vector3.Distance(h.position, nativeHips.position) < 1e-4f);
        Assert.Empty(Session.Roots("SUTERA_FirstPerson"));
        Assert.DoesNotContain("AVATAR_ARM_CLEARANCE", session.Log);

        // F7 removes the avatar and gives every native renderer back a mesh whose name ends in its
        // own name plus _Mesh, with rendering on again.
        session.Run("key F7", "frames 2");
        Assert.Empty(Session.Roots("SUTERA_ThirdPerson"));
        Assert.All(session.Host.NativeRenderers, r =>
        {
            Assert.EndsWith(r.name + "_Mesh", Session.MeshOf(r).name);
            Assert.False(r.forceRenderingOff);
        });
    }

    [Fact]
    public void LobbyBarsShowTheAvatarWithOpenArmsAndLobbyLight()
    {
        using var session = new Session();
        session.Run("lobby", "frames 90");
        Assert.Equal(2, Session.Roots("SUTERA_ThirdPerson").Length);
        var torso = session.Native("CM_PlayerLobbyBar_0/LobbyModel/Torso");
        Assert.Equal("Body_Body(Clone)", Session.MeshOf(torso).name);
        Assert.Equal("SUTERA_EmptyOriginal", Session.MeshOf(session.Native("CM_PlayerLobbyBar_0/LobbyModel/Legs")).name);
        // Bar 0 wears the avatar while bar 1 keeps its native torso.
        Assert.Equal("Torso_Mesh", Session.MeshOf(session.Native("CM_PlayerLobbyBar_1/LobbyModel/Torso")).name);
        Assert.Contains("AVATAR_ARM_CLEARANCE outfit=0 human=13 degrees=14.0", session.Log);
        // The lobby colour of 0.8 and light floor of 0.6 differ from the in-level 0.3 checked
        // later; the last argument is the number of decimal places compared.
        Assert.Equal(0.8f, torso.sharedMaterials[0].color.r, 3);
        Assert.Equal(0.6f, torso.sharedMaterials[0].GetFloat("_LightMinLimit"), 3);
    }

    [Fact]
    public void FirstPersonArmsJoinTheFpsListWhileSwitchedOn()
    {
        using var session = new Session("[General]\nReplaceFirstPersonArms = true\n");
        session.Run("level", "frames 90");
        // m_rendererData is the first-person renderer list: while the avatar arms are on it holds
        // only the arms, now on GTFO/Standard, and the hands drop out.
        var list = Object.FindObjectsOfType<FPSRenderer>().Single().m_rendererData;
        Renderer arms = session.Native("FPSArmsModel/Arms"), hands = session.Native("FPSArmsModel/Hands");
        Assert.Single(Session.Roots("SUTERA_FirstPerson"));
        Assert.Equal("Body_FPS(Clone)", Session.MeshOf(arms).name);
        Assert.Equal(new[] { arms }, list.Select(d => d.renderer));
        Assert.Equal("GTFO/Standard", list[0].material.shader.name);

        session.Run("key F9", "frames 2");
        Assert.Empty(Session.Roots("SUTERA_FirstPerson"));
        // Switched off, the list holds arms and hands again, both on the PlayerCharacter material.
        Assert.Equal(new[] { arms, hands }, list.Select(d => d.renderer));
        Assert.All(list, d => Assert.Equal("PlayerCharacter", d.material.name));

        // A second F9 restores the arms, and the cost line is logged within the 1900 frames after.
        session.Run("key F9", "frames 1900");
        Assert.Single(Session.Roots("SUTERA_FirstPerson"));
        Assert.Contains("AVATAR_FPS_COST", session.Log);
    }

    /// <summary>
    /// Rotation angle in degrees, 2·acos(|w|): Abs treats q and -q alike, and Min keeps acos
    /// defined when float error pushes |w| past 1; w = 0.9962 gives about 10°.
    /// </summary>
    private static float Angle(Quaternion q) => 2f * MathF.Acos(Math.Min(1f, Math.Abs(q.w))) * 180f / MathF.PI;

    /// <summary>
    /// Takes the root furthest toward -x, so tests with several rigs keep inspecting the same one;
    /// inactive children are searched too, and Single fails on a missing or repeated name.
    /// </summary>
    private static Transform Node(string root, string name) =>
        Session.Roots(root).OrderBy(r => r.position.x).First().GetComponentsInChildren<Transform>(true).Single(t => t.name == name);

    [Fact]
    public void SpringsSwingUntilF4StopsThem()
    {
        using var session = new Session();
        session.Run("level", "frames 60");
        var chains = new[] { "Hair_0", "Skirt_0", "Sode_L", "Ribbon_0" };
        // After 60 frames every chain's first node has swung over 1° from rest; the name labels a
        // failure.
        Assert.All(chains, name => Assert.True(Angle(Node("SUTERA_ThirdPerson", name).localRotation) > 1f, name));
        session.Run("key F4", "frames 2");
        Assert.Contains("SUTERA_SECONDARY_MOTION enabled=False", session.Log);
        Assert.All(chains, name => Assert.True(Angle(Node("SUTERA_ThirdPerson", name).localRotation) < 0.1f, name));
    }

    [Fact]
    public void MaterialsFollowTheToonSettingsAndF5F6()
    {
        using var session = new Session();
        session.Run("level", "frames 90");
        Assert.Contains("SUTERA_LILTOON_LOADED shader=Hidden/lilToonCutout", session.Log);
        Assert.Contains("MATERIAL_DETAILS_LOADED shader=Hidden/MatcapSheen regions=2", session.Log);
        Assert.Equal(4, Regex.Matches(session.Log, "SHEEN_ATTACHED").Count);
        var torso = session.Native("PlayerAgent_1/PlayerCharacter/Torso");
        var body = torso.sharedMaterials[0];
        Assert.Equal("Hidden/lilToonCutout", body.shader.name);
        // In a level the toon body colour is 0.3 and emission 0.025, against 0.8 in the lobby.
        Assert.Equal(0.3f, body.color.r, 3);
        Assert.Equal(0.025f, body.GetColor("_EmissionColor").r, 3);
        // Sheen renderers are torso children named SUTERA_Sheen_ plus a region name.
        SkinnedMeshRenderer Sheen(string region) => torso.transform.Find("SUTERA_Sheen_" + region).GetComponent<SkinnedMeshRenderer>();
        Assert.True(Sheen("B-QS-WF-PSYL-Sutera-liltoon").enabled && Sheen("Gimmick Gem").enabled);

        session.Run("key F6", "frames 70");
        Assert.Equal("GTFO/Standard", torso.sharedMaterials[0].shader.name);
        // After F6 drops back to GTFO/Standard, F5 turns off the stocking sheen alone while the
        // gem sheen keeps rendering.
        session.Run("key F5", "frames 2");
        Assert.False(Sheen("B-QS-WF-PSYL-Sutera-liltoon").enabled);
        Assert.True(Sheen("Gimmick Gem").enabled);
    }

    [Fact]
    public void HotkeysToggleEverythingAndCaptureDiagnostics()
    {
        using var session = new Session();
        // One second back so a screenshot whose file time rounds down still passes the filter;
        // shots from earlier runs fail it, and Single demands exactly one new file.
        var started = DateTime.Now.AddSeconds(-1);
        session.Run("level", "frames 90", "key F7", "frames 2");
        Assert.Empty(Session.Roots("SUTERA_ThirdPerson"));
        session.Run("key F7", "frames 70");
        Assert.Equal(2, Session.Roots("SUTERA_ThirdPerson").Length);

        session.Run("key F8");
        var shot = Directory.GetFiles(Host.PluginFolder, "in-game-*.png").Single(f => File.GetLastWriteTime(f) >= started);
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(shot).Take(4));
        foreach (var line in new[] { "RIG_DIAGNOSTIC", "SUTERA_MOTION_DIAGNOSTIC", "POSE_DIAGNOSTIC bone=Hips" })
            Assert.Equal(2, Regex.Matches(session.Log, line).Count);
    }

    [Fact]
    public void OutfitsShapeTheirBodies()
    {
        // Outfit 1 is NAIDAN; its VerticalOffset of 0.1 lifts both the third- and first-person
        // hips 0.1 above the native hips.
        using (var naidan = new Session("[General]\nReplaceFirstPersonArms = true\n[Outfit]\nSelectedOutfit = 1\n[Outfit.NAIDAN]\nVerticalOffset = 0.1\n"))
        {
            naidan.Run("level", "frames 90");
            var nativeHips = Object.FindObjectsOfType<Transform>().Single(t => Session.PathOf(t) == "PlayerAgent_1/PlayerCharacter/PlayerCharacter_rig/Hips").position;
            foreach (var root in new[] { "SUTERA_ThirdPerson", "SUTERA_FirstPerson" })
            {
                Assert.Equal(nativeHips.y + 0.1f, Node(root, "Hips").position.y, 3);
                // Root scale is the outfit's ScaleMultiplier times the same two factors: 0.7 ×
                // 0.65 × 1.149 ≈ 0.523 here and 0.5 × 0.65 × 1.149 ≈ 0.373 for nai below, compared
                // to two places.
                Assert.Equal(0.7f * 0.65f * 1.149f, Session.Roots(root).First().localScale.y, 2);
            }
        }
        using (var naiwa = new Session("[General]\nReplaceFirstPersonArms = true\n[Outfit]\nSelectedOutfit = 2\n"))
        {
            naiwa.Run("level", "frames 90");
            Assert.Contains("AVATAR_WIDE_ARM_OFFSET outfit=2 human=13", naiwa.Log);
            var body = Session.Roots("SUTERA_ThirdPerson").OrderBy(r => r.position.x).First();
            // NAIWA's wide-arm offset puts each forearm more than 0.35 from the body centre in
            // body space.
            Assert.True(body.InverseTransformPoint(Node("SUTERA_ThirdPerson", "LeftLowerArm").position).x < -0.35f);
            Assert.True(body.InverseTransformPoint(Node("SUTERA_ThirdPerson", "RightLowerArm").position).x > 0.35f);
            // The native left forearm hangs outward (-x); the mirrored first-person one turns inward.
            var arms = Session.Roots("SUTERA_FirstPerson").Single();
            Assert.True(arms.InverseTransformPoint(Node("SUTERA_FirstPerson", "LeftLowerArm").position).x >
                        arms.InverseTransformPoint(Node("SUTERA_FirstPerson", "LeftUpperArm").position).x);
        }
        // The outfit's ReplaceFirstPerson = false wins over the general switch, and
        // ScaleMultiplier 0.5 replaces the 0.4 written by default.
        using (var nai = new Session("[General]\nReplaceFirstPersonArms = true\n[Outfit]\nSelectedOutfit = 3\n[Outfit.nai]\nReplaceFirstPerson = false\nScaleMultiplier = 0.5\n"))
        {
            nai.Run("level", "frames 90");
            Assert.Empty(Session.Roots("SUTERA_FirstPerson"));
            Assert.Equal(0.5f * 0.65f * 1.149f, Session.Roots("SUTERA_ThirdPerson").First().localScale.y, 2);
            var chest = Node("SUTERA_ThirdPerson", "Chest").rotation;
            Assert.All(new[] { "LeftUpperArm", "RightLowerArm", "LeftHand" },
                name => Assert.True(Angle(Quaternion.Inverse(chest) * Node("SUTERA_ThirdPerson", name).rotation) < 0.5f, name));
        }
    }

    [Fact]
    public void ReloadRequestDropsEverythingOnce()
    {
        using var session = new Session();
        // The reload request mid-level is consumed and logged once; outfit 0 loads a second time
        // and both roots come back.
        session.Run("level", "frames 90", "reload", "frames 90");
        Assert.Single(Regex.Matches(session.Log, "Avatar resources reset for live diagnostic reload."));
        Assert.False(File.Exists(Path.Combine(Host.PluginFolder, "reload.request")));
        Assert.Equal(2, Regex.Matches(session.Log, "AVATAR_LOADED outfit=0").Count);
        Assert.Equal(2, Session.Roots("SUTERA_ThirdPerson").Length);
    }

    [Fact]
    public void PerformanceIsLoggedEveryTenSeconds()
    {
        using var session = new Session();
        // 601 frames passes ten seconds at the 60 fps the log reports, and the line counts both
        // rigs.
        session.Run("level", "frames 601");
        Assert.Matches(@"AVATAR_PERFORMANCE fps=60\.0 .* rigs=2", session.Log);
    }

    [Fact]
    public void WardrobeCardWritesAnnouncesAndRebuildsTheOutfit()
    {
        using var session = new Session();
        session.Run("lobby", "frames 90");
        Assert.Equal(new[] { "NAILONG - 小奶龙", "NAIDAN - 奶蛋", "NAIWA - 奶娃", "nai - 奶龙小可爱" }, session.Host.Cards().Select(c => c.Text));
        // Choosing card 2 saves SelectedOutfit = 2, announces it over the network, loads
        // naiwa.avatar and scales both rigs without first-person arms.
        session.Run("card 2", "frames 90");
        Assert.Contains("\nSelectedOutfit = 2\n", File.ReadAllText(session.ConfigPath).Replace("\r", ""));
        Assert.Contains("NETWORK_SEND SUTERA_OUTFIT [1, 2, 1]", session.Log);
        Assert.Contains("AVATAR_LOADED outfit=2 file=naiwa.avatar", session.Log);
        Assert.Equal(2, Regex.Matches(session.Log, "AVATAR_SCALE outfit=2 arms=False").Count);
    }

    [Fact]
    public void RemotePlayersWearWhatTheyAnnounce()
    {
        using var session = new Session();
        var torso = "PlayerAgent_2/PlayerCharacter/Torso";
        // The first two messages about player 2 leave its native torso; 2 1 1 1 puts outfit 1 on
        // it, and 2 1 1 0, differing only in its last field, takes it off.
        session.Run("level", "message 2 1 1", "message 2 0 1 1", "frames 90");
        Assert.Equal("Torso_Mesh", Session.MeshOf(session.Native(torso)).name);
        session.Run("message 2 1 1 1", "frames 90");
        Assert.Equal("Body_Body(Clone)", Session.MeshOf(session.Native(torso)).name);
        Assert.Contains("AVATAR_LOADED outfit=1 file=naidan.avatar", session.Log);
        session.Run("message 2 1 1 0", "frames 90");
        Assert.Equal("Torso_Mesh", Session.MeshOf(session.Native(torso)).name);
    }

    [Fact]
    public void BotsFollowTheMasterAndReplaceAllPlayersFalseKeepsLocalOnes()
    {
        using (var session = new Session())
        {
            // After card 1 in the lobby, every third-person root takes NAIDAN's scale, lobby bar 2
            // included.
            session.Run("lobby", "frames 90", "card 1", "frames 90");
            Assert.All(Session.Roots("SUTERA_ThirdPerson"), r => Assert.Equal(0.7f * 0.65f * 1.149f, r.localScale.y, 2));
            Assert.Equal("Body_Body(Clone)", Session.MeshOf(session.Native("CM_PlayerLobbyBar_2/LobbyModel/Torso")).name);
        }
        using (var session = new Session("[General]\nReplaceAllPlayers = false\n"))
        {
            // With ReplaceAllPlayers off, player 2 keeps its torso after its message while players
            // 1 and 3 still wear the avatar.
            session.Run("level", "message 2 1 0 1", "frames 90");
            Assert.Equal("Torso_Mesh", Session.MeshOf(session.Native("PlayerAgent_2/PlayerCharacter/Torso")).name);
            Assert.Equal("Body_Body(Clone)", Session.MeshOf(session.Native("PlayerAgent_1/PlayerCharacter/Torso")).name);
            Assert.Equal("Body_Body(Clone)", Session.MeshOf(session.Native("PlayerAgent_3/PlayerCharacter/Torso")).name);
        }
    }

    /// <summary>
    /// The other avatar mod stays loaded and patched once it is in a process, so this runs the
    /// example in a process of its own, as a user starts it.
    /// </summary>
    [Fact]
    public async System.Threading.Tasks.Task TheOtherAvatarModAndThisOneTakeTurns()
    {
        // A fresh temporary folder serves as the child's working directory and is deleted once its
        // output has been read.
        var folder = Directory.CreateTempSubdirectory("sutera-manuka").FullName;
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", new[] { typeof(Host).Assembly.Location, "--with-manuka" })
        {
            WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8
        };
        using var process = System.Diagnostics.Process.Start(start);
        // Reading starts before input is written, so a full output pipe cannot stall the child
        // while commands are sent.
        var read = process.StandardOutput.ReadToEndAsync();
        process.StandardInput.Write(string.Join("\n",
            "manuka choose true", "lobby", "frames 90", "state", "card 0", "frames 90", "state",
            "level", "message 2 1 1 1", "frames 90", "state", "manuka message 2 1 0 1", "frames 90", "state",
            "message 2 1 1 1", "frames 90", "state", "quit") + "\n");
        // Closing input ends the command stream; the child then gets two minutes to exit.
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(120_000));
        // blocks[k] opens with the other mod's line of the k-th state and runs up to the next one,
        // so it also holds what the commands after that state printed, and the next state's models.
        var blocks = (await read).Replace("\r", "").Split("manuka chosen=");
        Directory.Delete(folder, true);

        // Before the first state, with the other mod chosen in the lobby, the coexistence line and
        // the outgoing outfit are logged and lobby bar 0 keeps its native torso.
        Assert.Contains("SUTERA_COEXIST", blocks[0]);
        Assert.Contains("NETWORK_SEND SUTERA_OUTFIT [1, 0, 0]", blocks[0]);
        Assert.Contains("CM_PlayerLobbyBar_0/LobbyModel/Torso mesh=Torso_Mesh", blocks[0]);
        // Split drops the marker, so each block opens with the chosen flag; the first state shows
        // the other mod with previews on bars 1 and 3, and after card 0 bar 0 wears this avatar.
        Assert.StartsWith("True previews=2 rigs=1:LobbyModel,3:LobbyModel\n", blocks[1]);
        Assert.Contains("CM_PlayerLobbyBar_0/LobbyModel/Torso mesh=Body_Body(Clone)", blocks[1]);
        // From card 0 on the other mod is unchosen: player 2's announcement gives it this avatar,
        // the other mod's own message returns it to the native torso with that mod's rig on it,
        // and a fresh announcement hands player 2 back.
        Assert.StartsWith("False previews=0 rigs=\n", blocks[2]);
        Assert.Contains("PlayerAgent_2/PlayerCharacter/Torso mesh=Body_Body(Clone)", blocks[2]);
        Assert.StartsWith("False previews=0 rigs=\n", blocks[3]);
        Assert.Contains("PlayerAgent_2/PlayerCharacter/Torso mesh=Torso_Mesh", blocks[3]);
        Assert.StartsWith("False previews=0 rigs=2:PlayerCharacter\n", blocks[4]);
        Assert.Contains("PlayerAgent_2/PlayerCharacter/Torso mesh=Body_Body(Clone)", blocks[4]);
        Assert.StartsWith("False previews=0 rigs=\n", blocks[5]);
    }
}
