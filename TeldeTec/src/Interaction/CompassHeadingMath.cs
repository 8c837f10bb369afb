using System;

namespace TeldeTec.Interaction;

/// <summary>
/// Pure heading arithmetic for the wrist compass. North offset is the
/// remembered world yaw chosen as Bonelab north; it is deliberately not an
/// absolute physical compass.
/// </summary>
public static class CompassHeadingMath
{
    /// <summary>
    /// Eight sectors of 45 degrees each, in clockwise order starting at north.
    /// </summary>
    private static readonly string[] Cardinals =
        ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];

    /// <summary>Normalizes into [0, 360). Non-finite values resolve to zero.</summary>
    public static float Normalize(float degrees)
    {
        if (!float.IsFinite(degrees)) return 0f;
        // The C# % operator keeps the dividend's sign, so negative results are shifted up, e.g.
        // -30 becomes 330.
        float normalized = degrees % 360f;
        return normalized < 0f ? normalized + 360f : normalized;
    }

    /// <summary>
    /// Clockwise angle from calibrated north to the supplied world yaw.
    /// Calibration rotates the heading coordinate rather than changing source yaw.
    /// </summary>
    public static float Heading(float worldYawDegrees, float northOffsetDegrees)
        => Normalize(worldYawDegrees - northOffsetDegrees);

    /// <summary>
    /// Shortest signed path from current to target. 180 and -180 are equivalent;
    /// preserving that duplicate boundary avoids reversing when jitter snaps sign.
    /// </summary>
    public static float SignedDelta(float fromDegrees, float toDegrees)
    {
        // Both angles are normalized first, so the raw difference lies in (-360, 360) and a single
        // wrap brings it into [-180, 180].
        float delta = Normalize(toDegrees) - Normalize(fromDegrees);
        if (delta > 180f) delta -= 360f;
        if (delta < -180f) delta += 360f;
        return delta;
    }

    public static float Smooth(float current, float target, float deltaSeconds, float response = 12f)
    {
        // A zero, negative or non-finite delta time leaves the heading unchanged apart from
        // normalization.
        if (!float.IsFinite(deltaSeconds) || deltaSeconds <= 0f)
            return Normalize(current);
        // Exponential easing along the shortest arc, so 350 to 10 moves through 0 rather than back
        // through 180.
        float amount = 1f - MathF.Exp(-MathF.Max(0.01f, response) * deltaSeconds);
        return Normalize(current + SignedDelta(current, target) * amount);
    }

    public static string Cardinal(float headingDegrees)
    {
        // Adding 22.5 centres each sector on its cardinal, e.g. 350 falls in N. The modulo wraps
        // 337.5 and above back to N.
        int index = (int)MathF.Floor((Normalize(headingDegrees) + 22.5f) / 45f) % Cardinals.Length;
        return Cardinals[index];
    }

    /// <summary>Negative z-rotation makes the needle follow the fixed field.</summary>
    public static float NeedleRotation(float headingDegrees)
        => -Normalize(headingDegrees);
}
