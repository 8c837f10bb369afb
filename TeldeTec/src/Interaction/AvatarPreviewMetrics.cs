/*
 * Formats an avatar's gameplay height with two decimals below 10 m, one below 100 m, then grouped
 * whole metres, e.g. 1.734 gives 1.73 m; invalid, non-finite or non-positive heights read as
 * unavailable.
 */
namespace TeldeTec.Interaction;

public readonly record struct AvatarPreviewMetrics(
    string? Barcode,
    float GameplayHeightMeters,
    bool Valid)
{
    public string DisplayText => Valid && float.IsFinite(GameplayHeightMeters) && GameplayHeightMeters > 0f
        ? GameplayHeightMeters < 10f
            ? $"{GameplayHeightMeters:0.00} m"
            : GameplayHeightMeters < 100f
                ? $"{GameplayHeightMeters:0.0} m"
                : $"{GameplayHeightMeters:#,##0} m"
        : "Height unavailable";

    public string HeightDisplayText => Valid
        ? $"Avatar height {DisplayText}"
        : "Avatar height unavailable";
}
