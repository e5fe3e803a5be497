// Writes avatar files in the format AvatarData.Load reads. It made the placeholder avatars in
// assets/ (AvatarWriter.WritePlaceholders), and the tests build broken files with its pieces.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LocalSuteraSwap.Tests;

internal static class AvatarWriter
{
    /// <summary>
    /// Parent indexes this same array, -1 for the root, and each entry's parent comes before it so
    /// World's recursion ends; Human is -1 on nodes outside the humanoid set, which Body uses to
    /// find chain nodes.
    /// </summary>
    internal sealed record NodeSpec(string Name, int Parent, Vector3 Local, int Human);

    /// <summary>A small humanoid in T-pose (left is -x), with two-node hair, skirt, sleeve and ribbon chains and a hat.</summary>
    internal static readonly NodeSpec[] Skeleton =
    {
        new("Hips", -1, new(0f, 0.9f, 0f), 0), new("Spine", 0, new(0f, 0.1f, 0f), 7), new("Chest", 1, new(0f, 0.15f, 0f), 8),
        new("Neck", 2, new(0f, 0.15f, 0f), 9), new("Head", 3, new(0f, 0.1f, 0f), 10),
        new("LeftShoulder", 2, new(-0.05f, 0.12f, 0f), 11), new("LeftUpperArm", 5, new(-0.1f, 0f, 0f), 13),
        new("LeftLowerArm", 6, new(-0.25f, 0f, 0f), 15), new("LeftHand", 7, new(-0.22f, 0f, 0f), 17),
        new("RightShoulder", 2, new(0.05f, 0.12f, 0f), 12), new("RightUpperArm", 9, new(0.1f, 0f, 0f), 14),
        new("RightLowerArm", 10, new(0.25f, 0f, 0f), 16), new("RightHand", 11, new(0.22f, 0f, 0f), 18),
        new("LeftUpperLeg", 0, new(-0.09f, -0.05f, 0f), 1), new("LeftLowerLeg", 13, new(0f, -0.4f, 0f), 3), new("LeftFoot", 14, new(0f, -0.4f, 0f), 5),
        new("RightUpperLeg", 0, new(0.09f, -0.05f, 0f), 2), new("RightLowerLeg", 16, new(0f, -0.4f, 0f), 4), new("RightFoot", 17, new(0f, -0.4f, 0f), 6),
        new("Hair_0", 4, new(0f, 0.1f, -0.08f), -1), new("Hair_1", 19, new(0f, -0.12f, 0f), -1),
        new("Skirt_0", 0, new(0f, -0.05f, 0.1f), -1), new("Skirt_1", 21, new(0f, -0.15f, 0.03f), -1),
        new("Sode_L", 6, new(-0.1f, -0.03f, 0f), -1), new("Sode_L_1", 23, new(-0.08f, -0.02f, 0f), -1),
        new("Ribbon_0", 2, new(0f, 0f, 0.1f), -1), new("Ribbon_1", 25, new(0f, -0.1f, 0.02f), -1),
        new("Hat", 4, new(0f, 0.12f, 0f), -1),
    };

    // One box per bone: (node, uv, surface). UVs on the legs fall in the stocking region, the chest
    // gem in the crystal region, the rest outside both.
    private static readonly (int Node, Vector2 UV, int Surface)[] Boxes =
    {
        (0, new(0.6f, 0.6f), 0), (1, new(0.6f, 0.6f), 0), (2, new(0.85f, 0.85f), 0), (4, new(0.6f, 0.6f), 0),
        (6, new(0.6f, 0.6f), 0), (7, new(0.6f, 0.6f), 0), (8, new(0.6f, 0.6f), 0),
        (10, new(0.6f, 0.6f), 0), (11, new(0.6f, 0.6f), 0), (12, new(0.6f, 0.6f), 0),
        (13, new(0.2f, 0.2f), 0), (14, new(0.2f, 0.3f), 0), (15, new(0.2f, 0.4f), 0),
        (16, new(0.3f, 0.2f), 0), (17, new(0.3f, 0.3f), 0), (18, new(0.3f, 0.4f), 0),
        (19, new(0.6f, 0.6f), 1), (20, new(0.6f, 0.6f), 1), (21, new(0.6f, 0.6f), 0), (22, new(0.6f, 0.6f), 0),
        (23, new(0.6f, 0.6f), 0), (24, new(0.6f, 0.6f), 0), (25, new(0.6f, 0.6f), 0), (26, new(0.6f, 0.6f), 0),
    };

    /// <summary>
    /// Two triangles per box face, indexing corners in the order Corners builds them; Body shifts
    /// every index to its own box's first vertex.
    /// </summary>
    internal static readonly int[] BoxTriangles =
        { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };

    /// <summary>
    /// Sums Local offsets up the parent chain and returns zero past the root, so Head gets 0.9 +
    /// 0.1 + 0.15 + 0.15 + 0.1 on y, that is (0, 1.4, 0).
    /// </summary>
    internal static Vector3 World(NodeSpec[] nodes, int index) =>
        index < 0 ? Vector3.zero : World(nodes, nodes[index].Parent) + nodes[index].Local;

    internal static void WritePlaceholders(string folder)
    {
        // Files and labels are read at the same index, so OutfitLabels must be at least as long as
        // OutfitFiles.
        for (var i = 0; i < Plugin.OutfitFiles.Length; i++)
            File.WriteAllBytes(Path.Combine(folder, Plugin.OutfitFiles[i]), Placeholder("placeholder " + Plugin.OutfitLabels[i]));
        // A marker string, then a count that must equal the entries written below, then each
        // entry's name and its rect as x, y, width, height.
        using var regions = new BinaryWriter(File.Create(Path.Combine(folder, "material-regions.bin")));
        regions.Write("SUTERA_MATERIAL_REGIONS");
        regions.Write(2);
        foreach (var (name, rect) in new[] { ("B-QS-WF-PSYL-Sutera-liltoon", new Rect(0f, 0f, 0.5f, 0.5f)), ("Gimmick Gem", new Rect(0.75f, 0.75f, 0.25f, 0.25f)) })
        {
            regions.Write(name);
            regions.Write(rect.x); regions.Write(rect.y); regions.Write(rect.width); regions.Write(rect.height);
        }
    }

    internal static byte[] Placeholder(string source)
    {
        var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream))
        {
            Header(w, source);
            Nodes(w, Skeleton);
            // Part count, matching the Body and Hat parts that follow.
            w.Write(2);
            Body(w);
            Hat(w);
        }
        // ToArray still works on a MemoryStream the writer has closed, and closing first flushes
        // every byte into it.
        return stream.ToArray();
    }

    /// <summary>
    /// Tests can pass another magic or version to build a broken header.
    /// </summary>
    internal static void Header(BinaryWriter w, string source, string magic = "GTFOAVATAR", int version = 1)
    {
        w.Write(magic); w.Write(version); w.Write(source);
    }

    internal static void Nodes(BinaryWriter w, NodeSpec[] nodes)
    {
        w.Write(nodes.Length);
        for (var i = 0; i < nodes.Length; i++)
        {
            // Per node: name, parent, local position, identity rotation, unit scale, human index,
            // then an identity world rotation and the world position from World.
            w.Write(nodes[i].Name); w.Write(nodes[i].Parent);
            Vec(w, nodes[i].Local); Quat(w); Vec(w, Vector3.one); w.Write(nodes[i].Human);
            Quat(w); Vec(w, World(nodes, i));
        }
    }

    /// <summary>The skinned part on the hips: every box fully weighted, chains split between their two nodes.</summary>
    private static void Body(BinaryWriter w)
    {
        Vector3 origin = World(Skeleton, 0);
        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        var weights = new List<BoneWeight>();
        var triangles = new[] { new List<int>(), new List<int>() };
        foreach (var (node, uv, surface) in Boxes)
        {
            // An 8 cm cube around the node in hips space, the hips being at (0, 0.9, 0): the Head
            // box centres on (0, 0.5, 0).
            var corners = Corners(World(Skeleton, node) - origin, 0.04f);
            for (var c = 0; c < 8; c++)
            {
                vertices.Add(corners[c]);
                // c & 2 is 0 or 2, so each box covers a 0.01 square of UV: leg box 13 spans 0.2 to
                // 0.21, inside the stocking rect, and the chest box spans 0.85 to 0.86, inside the
                // gem rect.
                uvs.Add(new Vector2(uv.x + (c & 1) * 0.01f, uv.y + (c & 2) * 0.005f));
                // The lower corners of a chain's first box move with the chain's second node.
                var chain = Skeleton[node].Human < 0 && node + 1 < Skeleton.Length && Skeleton[node + 1].Parent == node;
                // Hair_0, Skirt_0, Sode_L and Ribbon_0 count as chain starts, having no human
                // index and the next entry as their child; each second node fails because the
                // entry after it hangs elsewhere.
                weights.Add(chain && (c & 2) == 0
                    ? new BoneWeight { boneIndex0 = node, weight0 = 0.5f, boneIndex1 = node + 1, weight1 = 0.5f }
                    : new BoneWeight { boneIndex0 = node, weight0 = 1f });
            }
            // vertices.Count - 8 is this box's first vertex, 16 for the third box; surface picks
            // the Body or Hair list.
            triangles[surface].AddRange(BoxTriangles.Select(t => t + vertices.Count - 8));
        }
        // Name, the node the part sits on (hips), and a flag that the Hat part writes as false.
        w.Write("Body"); w.Write(0); w.Write(true);
        Array(w, vertices, v => Vec(w, v));
        Array(w, vertices, v => Vec(w, v.normalized));
        Array(w, uvs, uv => { w.Write(uv.x); w.Write(uv.y); });
        w.Write(0); w.Write(0);
        Array(w, weights, b =>
        {
            w.Write(b.boneIndex0); w.Write(b.boneIndex1); w.Write(b.boneIndex2); w.Write(b.boneIndex3);
            w.Write(b.weight0); w.Write(b.weight1); w.Write(b.weight2); w.Write(b.weight3);
        });
        // Bone i's bindpose takes the part's (hips) space into that bone's space.
        Array(w, Enumerable.Range(0, Skeleton.Length).ToList(), i => Matrix(w, origin - World(Skeleton, i)));
        // Bone slot i is node i for all 28 nodes, so the BoneWeight indices above are node
        // indices.
        Array(w, Enumerable.Range(0, Skeleton.Length).ToList(), w.Write);
        w.Write(0);
        Bounds(w, vertices);
        // Only the two hair boxes go to surface 1, Hair; every other box lands in Body.
        w.Write(2);
        Surface(w, triangles[0], "Body", 0);
        Surface(w, triangles[1], "Hair", 1);
    }

    /// <summary>The unskinned part: one box on the hat node, no normals (Load recomputes them).</summary>
    private static void Hat(BinaryWriter w)
    {
        var vertices = Corners(Vector3.zero, 0.06f).ToList();
        // Skeleton.Length - 1 is the last node, Hat, whose origin the unskinned vertices are
        // relative to.
        w.Write("Hat"); w.Write(Skeleton.Length - 1); w.Write(false);
        Array(w, vertices, v => Vec(w, v));
        // Seven zero counts stand where Body writes normals, UVs, its two zeros, weights,
        // bindposes and bone list; the hat node index then takes the place of Body's trailing 0.
        w.Write(0); w.Write(0); w.Write(0); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
        w.Write(Skeleton.Length - 1);
        Bounds(w, vertices);
        w.Write(1);
        Surface(w, BoxTriangles.ToList(), "Hat", 0);
    }

    /// <summary>
    /// Only the triangle list, name and mode differ between surfaces; every other value is the same
    /// fixed one.
    /// </summary>
    private static void Surface(BinaryWriter w, List<int> triangles, string name, int mode)
    {
        Array(w, triangles, w.Write);
        w.Write(name); w.Write("");
        w.Write(1f); w.Write(1f); w.Write(1f); w.Write(1f);
        w.Write(1f); w.Write(1f); w.Write(0f); w.Write(0f);
        w.Write(mode); w.Write(0.5f); w.Write(2);
    }

    /// <summary>
    /// Corner c takes +half on x, y or z when its 1, 2 or 4 bit is set, so c = 5 gives (+half,
    /// -half, +half); BoxTriangles and Body's UV and weight rules depend on this order.
    /// </summary>
    internal static Vector3[] Corners(Vector3 centre, float half) => Enumerable.Range(0, 8).Select(c => centre + new Vector3(
        (c & 1) == 0 ? -half : half, (c & 2) == 0 ? -half : half, (c & 4) == 0 ? -half : half)).ToArray();

    private static void Bounds(BinaryWriter w, List<Vector3> vertices)
    {
        // Grows a zero-size box from the first vertex, so the list must not be empty; both parts
        // pass at least eight vertices.
        var b = new Bounds(vertices[0], Vector3.zero);
        foreach (var v in vertices) b.Encapsulate(v);
        Vec(w, b.center); Vec(w, b.size);
    }

    private static void Array<T>(BinaryWriter w, List<T> items, System.Action<T> write)
    {
        w.Write(items.Count);
        foreach (var item in items) write(item);
    }

    private static void Vec(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
    private static void Quat(BinaryWriter w) { w.Write(0f); w.Write(0f); w.Write(0f); w.Write(1f); }

    private static void Matrix(BinaryWriter w, Vector3 translation)
    {
        var m = Matrix4x4.TRS(translation, Quaternion.identity, Vector3.one);
        // The single-int Matrix4x4 indexer is column-major, putting the translation at entries 12
        // to 14; Head's bindpose holds (0, -0.5, 0) there, taking the head's hips-space position
        // to the bone origin.
        for (var j = 0; j < 16; j++) w.Write(m[j]);
    }
}
