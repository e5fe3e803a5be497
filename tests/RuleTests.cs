/*
 * Tests for avatar loading, the first-person mesh filter, the budgets and the outfit table. Each
 * test opens a Session, which gives it a fresh config folder and captured console output and
 * removes them on dispose. Avatar bytes are written to throwaway files in that folder through
 * Write and then loaded from there. The avatar test counts live Unity objects before and after the
 * refused loads, so anything a refusal leaves behind shows up as a changed count.
 */
using System;
using System.IO;
using System.Linq;
using SNetwork;
using UnityEngine;
using Xunit;

namespace LocalSuteraSwap.Tests;

/// <summary>The rules the jobs rest on: loading avatars, the first-person mesh filter, the budgets and the outfit table.</summary>
public class RuleTests
{
    /// <summary>
    /// Uses a Guid name so repeated writes into one folder never collide, and disposes the writer
    /// before returning so the file is complete and closed when the loader opens it.
    /// </summary>
    private static string Write(string folder, Action<BinaryWriter> write)
    {
        var path = Path.Combine(folder, Guid.NewGuid() + ".avatar");
        using (var w = new BinaryWriter(File.Create(path))) write(w);
        return path;
    }

    [Fact]
    public void AvatarLoadReadsThePlaceholderAndRefusesBrokenFiles()
    {
        using var session = new Session();
        var folder = session.ConfigFolder;
        // The plug-in folder's bundles, regions and images, so a refused file has loaded them first.
        foreach (var file in Directory.GetFiles(Example.Host.PluginFolder).Where(f => new[] { ".bundle", ".bin", ".png" }.Contains(Path.GetExtension(f))))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        var data = AvatarData.Load(Write(folder, w => w.Write(AvatarWriter.Placeholder("test"))));
        Assert.Equal(AvatarWriter.Skeleton.Length, data.Nodes.Length);
        // Node 23 counts as an arm node and is kept in first person, while node 19 is left out of
        // the first-person set.
        Assert.True(data.ArmNodes[23] && !data.FPSNodes[19] && data.FPSNodes[23]);

        // Each entry pairs the exact InvalidDataException message with a writer: two headers the
        // loader rejects, a negative array length, and a valid placeholder followed by one stray
        // byte.
        var refusals = new (string Message, Action<BinaryWriter> Write)[]
        {
            ("Unknown avatar format", w => AvatarWriter.Header(w, "test", "GTFOAVATAR", 2)),
            ("Unknown avatar format", w => AvatarWriter.Header(w, "test", "OTHER")),
            ("Invalid array length", w => { AvatarWriter.Header(w, "test"); w.Write(-1); }),
            ("Unexpected avatar bytes", w => { w.Write(AvatarWriter.Placeholder("test")); w.Write((byte)0); }),
        };
        // Counted after the successful load, so the later comparison measures only what the
        // refusals leave.
        var alive = UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>().Length;
        foreach (var (message, write) in refusals)
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => AvatarData.Load(Write(folder, write))).Message);
        // A refused file leaves no material, texture or bundle behind.
        Assert.Equal(alive, UnityEngine.Object.FindObjectsOfType<UnityEngine.Object>().Length);
        // Two humanoid nodes whose names reduce to the same base name cannot be told apart.
        var twins = new[] { new AvatarWriter.NodeSpec("LeftArm", -1, Vector3.zero, 13), new AvatarWriter.NodeSpec("Left Arm", 0, Vector3.zero, 14) };
        // This case throws ArgumentException rather than InvalidDataException, so it is checked
        // outside the refusals list.
        Assert.Throws<ArgumentException>(() => AvatarData.Load(Write(folder, w => { AvatarWriter.Header(w, "test"); AvatarWriter.Nodes(w, twins); w.Write(0); })));
    }

    [Fact]
    public void ArmMeshKeepsTrianglesMostlyOnArmBonesAndCompactsThem()
    {
        using var session = new Session();
        // Through Bones, local indices 1 and 2 are nodes 11 and 12, both arm nodes, so arm gives
        // 0.5 + 0.2 = 0.7 of its weight to arm bones; body gives only 0.4 and puts 0.6 on node 10.
        var arm = new BoneWeight { boneIndex0 = 1, weight0 = 0.5f, boneIndex1 = 2, weight1 = 0.2f, boneIndex2 = 0, weight2 = 0.3f };
        var body = new BoneWeight { boneIndex0 = 1, weight0 = 0.4f, boneIndex1 = 0, weight1 = 0.6f };
        // Builds a fresh Part on each call, so a mesh cached by one part cannot leak into another
        // case.
        Part Part(bool skinned) => new()
        {
            Name = "Test", Skinned = skinned, Bones = new[] { 10, 11, 12 },
            Vertices = AvatarWriter.Corners(Vector3.zero, 1f).Take(6).ToArray(), Normals = Array.Empty<Vector3>(),
            UV = Array.Empty<Vector2>(), Tangents = Array.Empty<Vector4>(), Colors = Array.Empty<Color>(),
            Weights = new[] { arm, arm, arm, body, body, arm }, Bindposes = new[] { Matrix4x4.identity, Matrix4x4.identity, Matrix4x4.identity },
            Surfaces = new[] { new Surface { Triangles = new[] { 0, 1, 2, 3, 4, 5 } }, new Surface { Triangles = new[] { 3, 4, 5 } } },
        };
        var armNodes = new bool[13];
        armNodes[11] = armNodes[12] = true;

        var part = Part(true);
        var mesh = part.Build(true, armNodes);
        // Triangle 0,1,2 uses only arm vertices and is kept; 3,4,5 contains body vertices and is
        // dropped. Only three vertices remain, renumbered from 0.
        Assert.Equal(3, mesh.vertexCount);
        Assert.Equal(2, mesh.subMeshCount);
        Assert.Equal(new[] { 0, 1, 2 }, mesh.GetTriangles(0));
        // The second surface loses its only triangle but still exists as an empty submesh, so the
        // submesh count stays at 2.
        Assert.Empty(mesh.GetTriangles(1));
        // The bone list is not compacted; only the vertices are.
        Assert.Equal(new[] { 10, 11, 12 }, part.FPSBones);
        // A repeated first-person build returns the cached instance.
        Assert.Same(mesh, part.Build(true, armNodes));
        Assert.Equal(6, part.Build(false, armNodes).vertexCount);

        var noArm = new bool[13];
        // Without arm nodes the first-person build yields null, and an unskinned part yields null
        // too.
        Assert.Null(Part(true).Build(true, noArm));
        Assert.Null(Part(false).Build(true, armNodes));
    }

    [Fact]
    public void BudgetsAndEquipmentHoldsSpaceOutWork()
    {
        var discovery = new FpsDiscoveryBudget();
        // Granted at 0, refused one second later, granted at 2 and 4, then refused at 6 and even
        // at 100 after the third grant.
        Assert.Equal(new[] { true, false, true, true, false, false },
            new[] { 0f, 1f, 2f, 4f, 6f, 100f }.Select(discovery.TryAcquire).ToArray());

        var attachment = new AttachmentBudget();
        // A second request with the same value is refused; a new value is granted.
        Assert.Equal(new[] { true, false, true }, new[] { 0, 0, 1 }.Select(attachment.TryAcquire).ToArray());

        var settlement = new EquipmentSettlement();
        // A player with no recorded change is ready. After a change at 1 it is not ready at 1.05
        // but is ready at 1.1, and Selected lifts the hold at once.
        Assert.True(settlement.Ready(7, 0f));
        settlement.Changed(7, 1f);
        Assert.False(settlement.Ready(7, 1.05f));
        Assert.True(settlement.Ready(7, 1.1f));
        settlement.Changed(7, 2f);
        settlement.Selected(7);
        Assert.True(settlement.Ready(7, 2f));
    }

    [Fact]
    public void OutfitOfFollowsTheLocalChoiceTheMasterAndAnnouncements()
    {
        using var session = new Session("[Outfit]\nSelectedOutfit = 3\n");
        SNet_Player local = SNet.LocalPlayer, remote = new(2, false), bot = new(3, true);
        Assert.Equal(-1, SuteraOutfit.OutfitOf(null));
        // The local player takes SelectedOutfit 3 from the config; the bot follows that choice
        // until SNet.Master is changed.
        Assert.Equal(3, SuteraOutfit.OutfitOf(local));
        Assert.Equal(3, SuteraOutfit.OutfitOf(bot));
        Assert.Equal(-1, SuteraOutfit.OutfitOf(remote));

        // After this message the remote player has outfit 2, and once it is master the bot follows
        // it.
        session.Run("message 2 1 2 1");
        Assert.Equal(2, SuteraOutfit.OutfitOf(remote));
        SNet.Master = remote;
        Assert.Equal(2, SuteraOutfit.OutfitOf(bot));
        // None of these three messages changes the remote outfit.
        session.Run("message 2 1 1", "message 2 2 1 0", "message 2 1 1 2");
        Assert.Equal(2, SuteraOutfit.OutfitOf(remote));
        // This message resets the remote player to -1, and the bot follows its master to -1.
        session.Run("message 2 1 2 0");
        Assert.Equal(-1, SuteraOutfit.OutfitOf(remote));
        Assert.Equal(-1, SuteraOutfit.OutfitOf(bot));

        // After ClearLocalForManuka the local player has no outfit, even though the config names
        // one.
        SuteraOutfit.ClearLocalForManuka();
        Assert.Equal(-1, SuteraOutfit.OutfitOf(local));
    }
}
