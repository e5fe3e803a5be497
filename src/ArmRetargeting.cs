/*
 * Computes arm rotations and joint positions for a retargeted pose. FromBind turns a bind rotation
 * so that its bind direction points at a target. FollowChest carries a bone along with the chest's
 * change from bind. ClearTorso places the elbow and wrist so the arm hangs outward from the body
 * with a bounded elbow bend.
 */
using System;
using System.Numerics;

namespace LocalSuteraSwap;

internal static class ArmRetargeting
{
    /// <summary>
    /// Both mirror helpers reflect across the plane x = 0.
    /// </summary>
    internal static Quaternion MirrorRotation(Quaternion rotation) => new(rotation.X, -rotation.Y, -rotation.Z, rotation.W);
    internal static Vector3 MirrorDirection(Vector3 direction) => new(-direction.X, direction.Y, direction.Z);

    internal static Quaternion FromBind(Quaternion bindRotation, Vector3 bindDirection, Vector3 targetDirection)
    {
        var from = Vector3.Normalize(bindDirection);
        var to = Vector3.Normalize(targetDirection);
        var dot = Math.Clamp(Vector3.Dot(from, to), -1f, 1f);
        // In the general case, cross(from, to) with w = 1 + dot, normalized, is the shortest-arc
        // rotation. For from (1,0,0) and to (0,1,0) it gives (0,0,1,1) normalized, which is 90°
        // about Z.
        Quaternion delta;
        // Near-opposite directions make the cross product vanish, so a 180° turn about a
        // perpendicular axis is used instead, crossing with Z when from lies along Y.
        if (dot < -0.9999f)
        {
            var axis = Vector3.Cross(from, Vector3.UnitY);
            if (axis.LengthSquared() < 0.0001f) axis = Vector3.Cross(from, Vector3.UnitZ);
            delta = Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), MathF.PI);
        }
        else delta = Quaternion.Normalize(new Quaternion(Vector3.Cross(from, to), 1f + dot));
        return Quaternion.Normalize(delta * bindRotation);
    }

    internal static Quaternion FollowChest(Quaternion chest, Quaternion bindChest, Quaternion bindBone) =>
        Quaternion.Normalize(chest * Quaternion.Inverse(bindChest) * bindBone);

    internal static void ClearTorso(Vector3 shoulder, Vector3 upper, Vector3 lower,
        float upperLength, float lowerLength, float side,
        out Vector3 elbow, out Vector3 wrist)
    {
        const float ArmpitClearanceRadians = 25f * MathF.PI / 180f;
        // The upper arm aims for an elbow at X = 0.52 on its side. For example, a shoulder 0.2 out
        // with length 0.3 asks for an outward component of 1.07, which Downward clamps to 0.85.
        var upperDirection = Downward(upper, side,
            (0.52f - shoulder.X * side) / upperLength);
        elbow = shoulder + upperDirection * upperLength;
        var lowerDirection = Downward(lower, side,
            (0.54f - elbow.X * side) / lowerLength);
        var elbowAngle = MathF.Acos(Math.Clamp(
            Vector3.Dot(upperDirection, lowerDirection), -1f, 1f));
        // Bends above 25° are slerped from upper toward lower with t = 25/angle, so a 50° bend
        // becomes exactly 25°.
        if (elbowAngle > ArmpitClearanceRadians)
        {
            var amount = ArmpitClearanceRadians / elbowAngle;
            lowerDirection = Vector3.Normalize(
                (MathF.Sin((1f - amount) * elbowAngle) * upperDirection +
                 MathF.Sin(amount * elbowAngle) * lowerDirection) /
                MathF.Sin(elbowAngle));
        }
        wrist = elbow + lowerDirection * lowerLength;
    }

    private static Vector3 Downward(Vector3 desired, float side, float minimumOutward)
    {
        if (desired.LengthSquared() > 0.000001f) desired = Vector3.Normalize(desired);
        // Outward is clamped to 0.15–0.85 and Z to ±0.2, so at worst Y = -sqrt(1 - 0.7225 - 0.04)
        // stays real and the result always points down.
        var outward = Math.Clamp(MathF.Max(desired.X * side, minimumOutward), 0.15f, 0.85f);
        var longitudinal = Math.Clamp(desired.Z, -0.2f, 0.2f);
        return new Vector3(side * outward,
            -MathF.Sqrt(1f - outward * outward - longitudinal * longitudinal),
            longitudinal);
    }
}
