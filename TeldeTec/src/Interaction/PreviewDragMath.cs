/*
 * Stateless helpers for grabbing and placing a preview: box hit tests, pinch and grip thresholds,
 * anchor clamping, a chest lock with fade, and a look-away timer. Callers pass the previous drag
 * or lock state in and get the next back.
 */
using System.Numerics;

namespace TeldeTec.Interaction;

public static class PreviewDragMath
{
    /// <summary>
    /// Negative half-extents count as zero, so that axis only admits a coordinate of exactly zero.
    /// </summary>
    public static bool IsInside(Vector3 localPoint, Vector3 halfExtents) =>
        MathF.Abs(localPoint.X) <= MathF.Max(0, halfExtents.X) &&
        MathF.Abs(localPoint.Y) <= MathF.Max(0, halfExtents.Y) &&
        MathF.Abs(localPoint.Z) <= MathF.Max(0, halfExtents.Z);

    /// <summary>A measured fingertip gap with hysteresis, so noise near the threshold cannot chatter a grab or drop.</summary>
    public static bool PinchActive(float thumbIndexDistance, bool alreadyDragging,
        float beginDistance = 0.03f,
        float releaseDistance = 0.045f)
    {
        if (!float.IsFinite(thumbIndexDistance)) return false;
        // While dragging the larger gap applies: with defaults a pinch begins at 0.03 and holds
        // until 0.045.
        return thumbIndexDistance <= (alreadyDragging ? Math.Max(beginDistance, releaseDistance) : beginDistance);
    }

    public static bool GripActive(float gripForce, bool alreadyDragging,
        float beginForce = 0.62f, float releaseForce = 0.28f)
    {
        if (!float.IsFinite(gripForce)) return false;
        // Grip is inverted: starting needs 0.62, holding needs only the smaller 0.28.
        return gripForce >= (alreadyDragging ? MathF.Min(beginForce, releaseForce) : beginForce);
    }

    public static bool IsChestRelease(Vector3 previewPosition, Vector3 chestPosition, float radius) =>
        radius > 0 && Vector3.Distance(previewPosition, chestPosition) <= radius;

    /// <summary>Limits the grab anchor offset so the held item cannot jump away from the fingertip pose while manipulating.</summary>
    public static Vector3 LimitAnchorOffset(Vector3 offset, float maximumDistance)
    {
        if (!float.IsFinite(offset.X) || !float.IsFinite(offset.Y) || !float.IsFinite(offset.Z))
            return Vector3.Zero;

        float maximum = Math.Clamp(maximumDistance, 0.01f, 0.2f);
        var lengthSquared = offset.LengthSquared();
        if (!float.IsFinite(lengthSquared) || lengthSquared <= 0)
            return Vector3.Zero;
        // The limit is held to 0.01…0.2; an offset of 0.5 along X with limit 0.1 becomes 0.1 along
        // X.
        return lengthSquared <= maximum * maximum ? offset : Vector3.Normalize(offset) * maximum;
    }
}

public static class ChestEquipGuideMath
{
    /// <summary>Immediate onset with expanded release avoids both delay and boundary chatter.</summary>
    public static bool ResolveLocked(float distance, bool wasLocked, float radius, float releaseMultiplier = 1.12f)
    {
        if (!float.IsFinite(distance) || !float.IsFinite(radius) || radius <= 0) return false;
        // Once locked, leaving takes 1.12 × radius by default (multiplier held to 1…1.5), so
        // radius 0.1 stays locked out to 0.112.
        float exit = wasLocked ? radius * Math.Clamp(releaseMultiplier, 1, 1.5f) : radius;
        return distance <= exit;
    }

    public static float Proximity(float distance, float radius, float visibleRadiusMultiplier = 2.75f)
    {
        if (!float.IsFinite(distance) || !float.IsFinite(radius) || radius <= 0) return 0;
        float outer = radius * Math.Clamp(visibleRadiusMultiplier, 1.1f, 6f);
        if (distance <= radius) return 1;
        // Linear fade from 1 at the radius to 0 at the outer ring: radius 0.1, outer 0.275,
        // distance 0.1875 gives 0.5.
        return Math.Clamp(1 - (distance - radius) / (outer - radius), 0, 1);
    }
}

public sealed class LookAwayDismissal
{
    public double AwaySeconds { get; private set; }
    public bool Update(bool observed, double deltaSeconds, double delaySeconds = 0.35)
    {
        if (observed) { AwaySeconds = 0; return false; }
        // A single long frame counts as at most 0.25 s, and the delay is never below 0.05 s.
        AwaySeconds += Math.Clamp(deltaSeconds, 0, 0.25);
        return AwaySeconds >= Math.Max(0.05, delaySeconds);
    }
    public void Reset() => AwaySeconds = 0;
}
