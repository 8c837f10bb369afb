using System;
using System.Numerics;

namespace TeldeTec.Interaction;

/// <summary>
/// Pure projections used by the tactile fingertip probe.
/// </summary>
public static class FingertipProbeMath
{
    /// <summary>Projects a short controller-side tip without synthesising a gameplay press.</summary>
    public static Vector3 ControllerTip(Vector3 position, Vector3 forward, float reachMeters = 0.075f)
    {
        // A zero-length forward falls back to +Z, and reach is clamped to 0 to 0.15 m.
        Vector3 direction = forward.LengthSquared() > 0.0001f ? Vector3.Normalize(forward) : Vector3.UnitZ;
        return position + direction * Math.Clamp(reachMeters, 0f, 0.15f);
    }

    /// <summary>
    /// Extends the final skeletal segment past the distal joint by a fraction of its length,
    /// clamped to the range 0 to 1.5.
    /// </summary>
    public static Vector3 Extrapolate(Vector3 intermediate, Vector3 distal, float distalFraction = 0.65f)
    {
        // The tip is extended along intermediate to distal, e.g. a 0.03 m segment at 0.65 adds
        // 0.0195 m. A degenerate or NaN length returns the distal joint itself.
        Vector3 segment = distal - intermediate;
        float length = segment.Length();
        if (!(length > 0.0001f))
            return distal;
        return distal + Vector3.Normalize(segment) * length * Math.Clamp(distalFraction, 0f, 1.5f);
    }
}
