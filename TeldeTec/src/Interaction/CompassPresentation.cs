namespace TeldeTec.Interaction;

/// <summary>
/// Stable presentation state for the native wrist compass. All angles are
/// degrees; positive rotation is clockwise on the local wrist plane.
/// </summary>
public readonly record struct CompassPresentation(
    float HeadingDegrees,
    float SmoothedHeadingDegrees,
    float NorthOffsetDegrees,
    string Cardinal,
    string SceneKey,
    bool HasCalibration);
