/*
 * Places a native menu in front of the head along a horizontal forward direction. The distance and
 * a small drop below eye level both scale with avatar height relative to 1.75 m.
 */
using System;
using System.Numerics;

namespace TeldeTec.Interaction;

/// <summary>
/// Complete root transform intent for a native menu. The value deliberately contains no Unity
/// object so it can be validated off-platform before native instantiation.
/// </summary>
public readonly record struct NativeMenuPlacement(Vector3 Position, Vector3 Forward, float DistanceMeters);

public static class NativeMenuPlacementMath
{
    public const float ReferenceDistanceMeters = 1.05f;

    public static Vector3 ResolveForward(Vector3 headForward, Vector3 fallbackForward)
    {
        Vector3 flatForward = new(headForward.X, 0f, headForward.Z);
        // A squared length under 0.04 means the horizontal part is under 0.2, as when looking
        // nearly straight up or down, so the fallback direction is used.
        if (flatForward.LengthSquared() < 0.04f)
            flatForward = new Vector3(fallbackForward.X, 0f, fallbackForward.Z);
        if (flatForward.LengthSquared() < 0.0001f)
            flatForward = Vector3.UnitZ;
        return Vector3.Normalize(flatForward);
    }

    public static NativeMenuPlacement Resolve(Vector3 headPosition, Vector3 headForward,
        float avatarHeightMeters)
    {
        Vector3 flatForward = ResolveForward(headForward, Vector3.UnitZ);
        // The scale is clamped to 0.65–1.75, so a 1.75 m avatar gets distance 1.05 and sits 0.06
        // below the head.
        float scale = Math.Clamp(AvatarUiScaleMath.ResolveMenuScale(avatarHeightMeters), 0.65f, 1.75f);
        float distance = ReferenceDistanceMeters * scale;
        Vector3 position = headPosition + flatForward * distance - Vector3.UnitY * (0.06f * scale);
        return new NativeMenuPlacement(position, flatForward, distance);
    }
}
