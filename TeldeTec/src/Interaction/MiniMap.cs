/*
 * Holds mini-map marker and snapshot records, picks a geometry scan budget from a performance
 * tier, and provides stateless helpers that project world offsets into a unit disk, step the zoom
 * range, orient marker icons, classify height differences and format distances.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace TeldeTec.Interaction;

public readonly record struct MiniMapMarker(
    string Id,
    string Label,
    MiniMapMarkerKind Kind,
    Vector2 WorldPosition,
    float HeadingDegrees,
    bool Valid = true);

public sealed record MiniMapSnapshot(
    float HeadingDegrees,
    MiniMapRange Range,
    MiniMapOrientation Orientation,
    IReadOnlyList<MiniMapMarker> Markers,
    IReadOnlyList<Vector2> GeometryPoints);

/// <summary>Bounded helper scan budget for birds-eye geometry.</summary>
public readonly record struct GeometryScanBudget(int RayCount, double RefreshSeconds, bool Enabled)
{
    /// <summary>
    /// Minimal turns scanning off; any tier other than Balanced and Minimal gets the most rays, and
    /// constrained means fewer rays and a longer refresh interval.
    /// </summary>
    public static GeometryScanBudget Resolve(bool constrained, HoloPerformanceTier tier) => tier switch
    {
        HoloPerformanceTier.Balanced => new GeometryScanBudget(constrained ? 24 : 40, constrained ? 0.5d : 0.3d, true),
        HoloPerformanceTier.Minimal => new GeometryScanBudget(0, 1d, false),
        _ => new GeometryScanBudget(constrained ? 36 : 72, constrained ? 0.35d : 0.2d, true)
    };
}

public static class MiniMapMath
{
    /// <summary>
    /// The % result keeps the sign of the input, so negatives are shifted up: -30 gives 330, and
    /// 725 gives 5.
    /// </summary>
    public static float Normalize(float degrees) { var result = degrees % 360f; return result < 0 ? result + 360f : result; }

    public static Vector2 Project(Vector2 worldOffset, float headingDegrees, MiniMapOrientation orientation, MiniMapRange range)
    {
        // Divides by the range's integer value, floored at 1, so an offset as long as the range
        // lands on the unit circle.
        var projected = worldOffset / Math.Max(1f, (int)range);
        if (orientation == MiniMapOrientation.HeadingUp)
        {
            var radians = headingDegrees * MathF.PI / 180f;
            var cos = MathF.Cos(radians);
            var sin = MathF.Sin(radians);
            projected = new Vector2(projected.X * cos - projected.Y * sin, projected.X * sin + projected.Y * cos);
        }

        var magnitude = projected.Length();
        // Points beyond the range are pulled onto the rim: without HeadingUp, (30,40) at range 25
        // becomes (1.2,1.6), which has length 2, and then (0.6,0.8).
        return magnitude > 1f && magnitude > float.Epsilon ? projected / magnitude : projected;
    }

    public static string Cardinal(float headingDegrees) => CompassHeadingMath.Cardinal(Normalize(headingDegrees));

    public static MiniMapRange StepRange(MiniMapRange current, int direction)
    {
        var next = Math.Clamp((int)current, 10, 50);
        // 25 lies between the 10-unit steps, so it is first moved to 30 or 20; one step then lands
        // on 20 going down or 30 going up.
        if (next == 25)
        {
            next = direction < 0 ? 30 : 20;
        }

        next = Math.Clamp(next + Math.Sign(direction) * 10, 10, 50);
        return (MiniMapRange)next;
    }

    public static float MarkerRotation(float markerHeadingDegrees, float playerHeadingDegrees, MiniMapOrientation orientation)
        => -Normalize(orientation == MiniMapOrientation.HeadingUp ? markerHeadingDegrees - playerHeadingDegrees : markerHeadingDegrees);

    public static MiniMapAltitudeBand AltitudeBand(float deltaMeters, float thresholdMeters = 1.5f)
    {
        // Non-finite deltas count as same level; with the default threshold a delta of 2 m is
        // Above.
        if (!float.IsFinite(deltaMeters)) return MiniMapAltitudeBand.SameLevel;
        var threshold = Math.Clamp(Math.Abs(thresholdMeters), 0.25f, 10f);
        return deltaMeters > threshold ? MiniMapAltitudeBand.Above : deltaMeters < -threshold ? MiniMapAltitudeBand.Below : MiniMapAltitudeBand.SameLevel;
    }
    public static string DistanceLabel(float meters) => !float.IsFinite(meters) || meters < 0 ? "-- m" : meters < 10f ? $"{meters:0.0} m" : $"{MathF.Round(meters):0} m";
}
