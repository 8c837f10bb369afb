/*
 * Tests whether a point in the watch face's local frame lies inside a cylinder centered on the
 * face: a circle in the X–Z plane plus a depth band along the local normal, both multiplied by the
 * scale.
 */
using System;

namespace TeldeTec.Interaction;

/// <summary>
/// Center-origin cylindrical query for the fixed circular watch face.
/// </summary>
public static class CircularWatchTouchMath
{
    public const float FaceRadiusMeters = 0.0325f;
    public const float TouchRadiusMeters = 0.036f;
    public const float TouchHalfDepthMeters = 0.014f;

    public static bool Contains(float localX, float localNormal, float localZ, float scale = 1f)
    {
        // A NaN, infinite, zero or negative scale falls back to 1, so the touch volume keeps its
        // unscaled size.
        float usableScale = float.IsFinite(scale) && scale > 0f ? scale : 1f;
        float radius = TouchRadiusMeters * usableScale;
        return localX * localX + localZ * localZ <= radius * radius &&
               Math.Abs(localNormal) <= TouchHalfDepthMeters * usableScale;
    }
}
