using System;
using System.Numerics;

namespace TeldeTec.Interaction;

/// <summary>
/// Shared orientation policy for native world text surfaces.
/// </summary>
public static class WorldTextFacingMath
{
    /// <summary>
    /// Every wrist-plane text mesh is locally front-facing at zero yaw.
    /// </summary>
    public const float FrontFacingLocalYawDegrees = 0f;

    /// <summary>
    /// IEEERemainder wraps the yaw to within 180 degrees, so 360 and -720 also count as
    /// front-facing.
    /// </summary>
    public static bool IsFrontFacing(float localYawDegrees)
        => Math.Abs(Math.IEEERemainder(localYawDegrees - FrontFacingLocalYawDegrees, 360d)) < 0.001f;

    /// <summary>
    /// True when -Z of the root, rotated by the relative mesh yaw, points at the viewer.
    /// It has no Unity dependency.
    /// </summary>
    public static bool FacesViewer(Vector3 rootForward, Vector3 directionToViewer, float localYawDegrees)
    {
        // Zero-length inputs cannot define a direction and are treated as not facing.
        if (rootForward.LengthSquared() < 0.0001f || directionToViewer.LengthSquared() < 0.0001f)
            return false;

        Vector3 forward = Vector3.Normalize(rootForward);
        Vector3 right = Vector3.Cross(Vector3.UnitY, forward);
        // A vertical root forward makes the cross product vanish, so world X is used as the right
        // axis.
        if (right.LengthSquared() < 0.0001f)
            right = Vector3.UnitX;
        else
            right = Vector3.Normalize(right);
        float yaw = localYawDegrees * MathF.PI / 180f;
        Vector3 localForward = Vector3.Normalize((-forward * MathF.Cos(yaw)) - (right * MathF.Sin(yaw)));
        // The 0.999 threshold allows only about 2.5 degrees of misalignment.
        return Vector3.Dot(localForward, Vector3.Normalize(directionToViewer)) > 0.999f;
    }
}
