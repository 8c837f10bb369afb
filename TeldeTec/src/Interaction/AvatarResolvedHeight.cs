/*
 * A height in metres and its source; Valid defers to AvatarPreviewMath.
 */
namespace TeldeTec.Interaction;

public readonly record struct AvatarResolvedHeight(
    float Meters,
    AvatarPreviewHeightSource Source)
{
    public bool Valid => AvatarPreviewMath.IsDisplayableGameplayHeight(Meters);
}
