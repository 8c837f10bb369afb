/*
 * Fits an avatar preview to a fixed wrist display by turning a measured height or bounds size into
 * a uniform scale and centering offset. ResolveHeight picks the first usable height from metadata,
 * renderer bounds or preview mesh bounds, and NormalizeScale turns it into a scale factor.
 * FitBounds works from raw bounds instead. IsVisualRendererType and IsSafePreview filter renderers
 * and gate previews by renderer and vertex budgets.
 */
using System;
using System.Numerics;

namespace TeldeTec.Interaction;

/// <summary>
/// Scale-only wrist preview math. Placement, depth compensation, and bounds source
/// are resolved outside this type; this type never changes animation or tracking.
/// </summary>
public readonly record struct AvatarPreviewPlacement(float UniformScale, Vector3 Offset)
{
    /// <summary>
    /// A placement is valid only when the scale is finite and above zero and no offset component is
    /// NaN or infinite.
    /// </summary>
    public bool Valid => float.IsFinite(UniformScale) && UniformScale > 0f
        && float.IsFinite(Offset.X) && float.IsFinite(Offset.Y) && float.IsFinite(Offset.Z);
}

public static class AvatarPreviewMath
{
    public const float DisplayHeightMeters = 0.16f;
    public const float DisplayWidthMeters = 0.135f;
    public const float DisplayDepthMeters = 0.10f;
    public const float FrontFacingYawDegrees = 180f;

    public static float NormalizeScale(float visualHeightMeters, float displayHeightMeters = DisplayHeightMeters)
    {
        // A height that is non-finite or outside 0.05 to 100 gives a neutral scale of 1 instead of
        // a divide by a bad value.
        if (!IsUsableHeight(visualHeightMeters))
            return 1f;
        // The requested height is clamped to 0.05–0.30, so a 1.6 m avatar shown at the default
        // 0.16 gets scale 0.1.
        float target = Math.Clamp(displayHeightMeters, 0.05f, 0.30f);
        return target / visualHeightMeters;
    }

    public static bool IsUsableHeight(float value)
        => float.IsFinite(value) && value >= 0.05f && value <= 100f;

    public static bool IsDisplayableGameplayHeight(float value)
        => float.IsFinite(value) && value >= 0.01f && value <= 10000f;

    public static float NormalizeBoundsScale(Vector3 visualSize)
    {
        // Heights at or below 0.0001 would make the scale explode, so they fall back to 1.
        if (!float.IsFinite(visualSize.Y) || visualSize.Y <= 0.0001f)
            return 1f;
        return DisplayHeightMeters / visualSize.Y;
    }

    public static AvatarPreviewPlacement FitBounds(Vector3 visualCenter, Vector3 visualSize)
    {
        float uniform = NormalizeBoundsScale(visualSize);
        // Negating the scaled center moves the bounds center to the origin: a center of (0, 0.8,
        // 0) with a height of 1.6 gives scale 0.1 and offset (0, -0.08, 0).
        return new AvatarPreviewPlacement(uniform, -visualCenter * uniform);
    }

    /// <summary>
    /// Sources are tried in a fixed order and the first usable one wins; if none is usable, the
    /// result is height 0 with source Unavailable.
    /// </summary>
    public static AvatarResolvedHeight ResolveHeight(float avatarMetadataHeight, float rendererBoundsHeight,
        float previewMeshBoundsHeight = 0f)
    {
        if (IsUsableHeight(avatarMetadataHeight))
            return new(avatarMetadataHeight, AvatarPreviewHeightSource.AvatarMetadata);
        if (IsUsableHeight(rendererBoundsHeight))
            return new(rendererBoundsHeight, AvatarPreviewHeightSource.RendererBounds);
        if (IsUsableHeight(previewMeshBoundsHeight))
            return new(previewMeshBoundsHeight, AvatarPreviewHeightSource.PreviewMeshBounds);
        return new(0f, AvatarPreviewHeightSource.Unavailable);
    }

    /// <summary>
    /// This uses the wider 0.01–10000 range, and both inputs are tagged AvatarMetadata.
    /// </summary>
    public static AvatarResolvedHeight ResolveGameplayHeight(float selectedAvatarHeight,
        float fallbackAvatarHeight)
    {
        if (IsDisplayableGameplayHeight(selectedAvatarHeight))
            return new(selectedAvatarHeight, AvatarPreviewHeightSource.AvatarMetadata);
        if (IsDisplayableGameplayHeight(fallbackAvatarHeight))
            return new(fallbackAvatarHeight, AvatarPreviewHeightSource.AvatarMetadata);
        return new(0f, AvatarPreviewHeightSource.Unavailable);
    }

    /// <summary>
    /// The match is a case-insensitive substring check, and a null or blank name is rejected.
    /// </summary>
    public static bool IsVisualRendererType(string? typeName)
        => !string.IsNullOrWhiteSpace(typeName)
           && typeName.Contains("Particle", StringComparison.OrdinalIgnoreCase) == false
           && typeName.Contains("Trail", StringComparison.OrdinalIgnoreCase) == false
           && typeName.Contains("LineRenderer", StringComparison.OrdinalIgnoreCase) == false;

    public static bool IsSafePreview(float visualHeightMeters, int rendererCount, int vertexCount,
        bool constrained)
    {
        // Constrained mode lowers the limits from 64 renderers and 1,250,000 vertices to 24 and
        // 350,000, and at least one renderer is required.
        int budget = constrained ? 24 : 64;
        int vertexLimit = constrained ? 350_000 : 1_250_000;
        return IsUsableHeight(visualHeightMeters)
               && rendererCount > 0 && rendererCount <= budget
               && vertexCount >= 0 && vertexCount <= vertexLimit;
    }
}
