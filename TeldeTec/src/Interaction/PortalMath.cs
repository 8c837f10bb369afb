/*
 * Places circular portal endpoints on floors or walls, detects a tracked point passing through an
 * aperture, and carries a pose from an entry portal to an exit portal. Aperture tests clamp the
 * diameter to 2.2–5 and work in the portal's right/up/forward frame. PortalTraversalGuard keeps
 * the last sample between calls and feeds consecutive samples to both tests, with a cooldown.
 * PreviewShellRecovery holds the rebuild and request decisions for the preview.
 */
using System;
using System.Numerics;

namespace TeldeTec.Interaction;

public static class PortalMath
{
    public const float MinimumDiameter = 2.2f;
    public const float MaximumDiameter = 5f;
    public const float ExitClearance = 0.35f;

    /// <summary>
    /// Example: a height of 2 gives 2.7, a height of 4 is clamped to 5, and a NaN or non-positive
    /// height gives 2.2.
    /// </summary>
    public static float ResolveDiameter(float largestAvatarHeight)
    {
        var measured = float.IsFinite(largestAvatarHeight) && largestAvatarHeight > 0f
            ? largestAvatarHeight * 1.35f
            : MinimumDiameter;
        return Math.Clamp(measured, MinimumDiameter, MaximumDiameter);
    }

    public static PortalEndpoint ResolvePlacement(
        Vector3 point,
        Vector3 surfaceNormal,
        Vector3 hostForward,
        bool floor,
        float diameter = MinimumDiameter)
    {
        Vector3 up = Vector3.UnitY;
        // Both candidate directions are flattened to horizontal. Any flattened vector shorter than
        // 0.01 is replaced by the fallback. The two cross products then rebuild an orthonormal
        // frame with up exactly vertical.
        Vector3 forward = floor
            ? HorizontalOrDefault(-hostForward, Vector3.UnitZ)
            : HorizontalOrDefault(surfaceNormal, -hostForward);
        Vector3 right = Vector3.Normalize(Vector3.Cross(up, forward));
        forward = Vector3.Normalize(Vector3.Cross(right, up));
        // A floor portal is also raised by half its clamped diameter, so its lower rim sits at the
        // hit height.
        Vector3 position = point + forward * 0.035f;
        if (floor)
            position += up * Math.Clamp(diameter, MinimumDiameter, MaximumDiameter) * 0.5f;
        return new PortalEndpoint(position, QuaternionFromBasis(right, up, forward));
    }

    public static bool IsApertureCrossing(
        PortalEndpoint portal,
        float diameter,
        Vector3 previous,
        Vector3 current)
    {
        if (!portal.IsValid || !IsFinite(previous) || !IsFinite(current))
            return false;

        // These are the signed distances of both samples from the portal plane. A crossing needs
        // strictly opposite signs, so a sample lying exactly on the plane does not count.
        float previousSide = Vector3.Dot(previous - portal.Position, portal.Forward);
        float currentSide = Vector3.Dot(current - portal.Position, portal.Forward);
        if (previousSide == 0f || currentSide == 0f || MathF.Sign(previousSide) == MathF.Sign(currentSide))
            return false;

        // This is the fraction along previous→current where the segment meets the plane; for
        // example, sides 0.3 and −0.1 give 0.75.
        float ratio = previousSide / (previousSide - currentSide);
        if (ratio < 0f || ratio > 1f)
            return false;

        Vector3 point = Vector3.Lerp(previous, current, ratio) - portal.Position;
        float x = Vector3.Dot(point, portal.Right);
        float y = Vector3.Dot(point, portal.Up);
        float radius = Math.Clamp(diameter, MinimumDiameter, MaximumDiameter) * 0.5f;
        return x * x + y * y <= radius * radius;
    }

    public static bool IsInsideAperture(
        PortalEndpoint portal,
        float diameter,
        Vector3 position,
        float halfDepth)
    {
        if (!portal.IsValid || !IsFinite(position) || !float.IsFinite(halfDepth) || halfDepth < 0f)
            return false;

        Vector3 offset = position - portal.Position;
        // Together with the radius test below, this accepts a disc-shaped cylinder extending
        // halfDepth to either side of the plane.
        if (MathF.Abs(Vector3.Dot(offset, portal.Forward)) > halfDepth)
            return false;
        float x = Vector3.Dot(offset, portal.Right);
        float y = Vector3.Dot(offset, portal.Up);
        float radius = Math.Clamp(diameter, MinimumDiameter, MaximumDiameter) * 0.5f;
        return x * x + y * y <= radius * radius;
    }

    public static PortalCrossingResult MapBetween(
        PortalEndpoint entry,
        PortalEndpoint exit,
        Vector3 position,
        Quaternion rotation)
    {
        if (!entry.IsValid || !exit.IsValid || !IsFinite(position) || !IsFinite(rotation))
            return default;

        // The position is expressed in entry-local coordinates, turned half a turn about local Y,
        // then placed in exit space and pushed ExitClearance along the exit's forward. The
        // rotation is composed the same way. Invalid or non-finite input returns the default
        // result.
        Quaternion inverseEntry = Quaternion.Inverse(entry.Rotation);
        Quaternion flip = Quaternion.CreateFromAxisAngle(Vector3.UnitY, MathF.PI);
        Vector3 mapped = Vector3.Transform(position - entry.Position, inverseEntry);
        mapped = Vector3.Transform(mapped, flip);
        Vector3 exitPosition = exit.Position + Vector3.Transform(mapped, exit.Rotation)
            + exit.Forward * ExitClearance;
        Quaternion exitRotation = Quaternion.Normalize(exit.Rotation * flip * inverseEntry * rotation);
        return new PortalCrossingResult(true, exitPosition, exitRotation);
    }

    public static bool IsFinite(Vector3 value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z);

    public static bool IsFinite(Quaternion value) =>
        float.IsFinite(value.X) && float.IsFinite(value.Y) &&
        float.IsFinite(value.Z) && float.IsFinite(value.W);

    private static Vector3 HorizontalOrDefault(Vector3 value, Vector3 fallback)
    {
        value.Y = 0f;
        if (value.LengthSquared() < 0.0001f)
            value = fallback;
        value.Y = 0f;
        return Vector3.Normalize(value);
    }

    private static Quaternion QuaternionFromBasis(
        Vector3 right,
        Vector3 up,
        Vector3 forward) =>
        Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
            right.X, right.Y, right.Z, 0f,
            up.X, up.Y, up.Z, 0f,
            forward.X, forward.Y, forward.Z, 0f,
            0f, 0f, 0f, 1f)));
}

public sealed class PortalTraversalGuard
{
    private const float ExpandedRimTolerance = 0.16f;

    private Vector3 _previous;
    private bool _hasPrevious;
    private double _cooldownUntil;

    public void Reset()
    {
        _hasPrevious = false;
        _cooldownUntil = 0;
    }

    public bool TryCross(
        PortalEndpoint endpoint,
        float diameter,
        Vector3 currentPosition,
        double nowSeconds)
    {
        // The first sample after construction or Reset only seeds the previous position and never
        // reports a crossing.
        if (!_hasPrevious)
        {
            _previous = currentPosition;
            _hasPrevious = true;
            return false;
        }

        bool aperture = PortalMath.IsApertureCrossing(endpoint, diameter, _previous, currentPosition);
        // A step longer than 0.02 that moves from outside into the ±0.16 aperture volume also
        // counts as a crossing.
        bool enteredVolume =
            PortalMath.IsInsideAperture(endpoint, diameter, currentPosition, ExpandedRimTolerance) &&
            !PortalMath.IsInsideAperture(endpoint, diameter, _previous, ExpandedRimTolerance) &&
            Vector3.DistanceSquared(_previous, currentPosition) > 0.0004f;
        // The previous position updates even while cooling down; each reported crossing blocks
        // further ones for 0.8 s.
        bool crossed = nowSeconds >= _cooldownUntil && (aperture || enteredVolume);
        _previous = currentPosition;
        if (crossed)
            _cooldownUntil = nowSeconds + 0.8;
        return crossed;
    }
}

public static class PreviewShellRecovery
{
    public static bool RequiresRebuild(bool shellAlive, bool fallbackAlive) =>
        !shellAlive || !fallbackAlive;

    public static bool ShouldSchedule(
        string? selectedBarcode,
        string? loadedBarcode,
        string? requestedBarcode)
    {
        // Schedules only when the selection, compared case-insensitively, matches neither the
        // loaded nor the already requested barcode, which avoids duplicate requests.
        if (string.IsNullOrWhiteSpace(selectedBarcode))
            return false;
        return !string.Equals(selectedBarcode, loadedBarcode, StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(selectedBarcode, requestedBarcode, StringComparison.OrdinalIgnoreCase);
    }
}
