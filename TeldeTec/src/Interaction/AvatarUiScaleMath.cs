/*
 * Turns player height and tablet world scale into UI scale factors, returning 1 when the input is
 * unusable.
 */
namespace TeldeTec.Interaction;

public static class AvatarUiScaleMath
{
    public const float ReferencePlayerHeightMeters = 1.75f;

    public static float ResolveMenuScale(float playerHeightMeters)
    {
        if (!AvatarPreviewMath.IsUsableHeight(playerHeightMeters))
            return 1f;
        // A 1.75 m player gives 1, and a 1.4 m player gives 0.8.
        return playerHeightMeters / ReferencePlayerHeightMeters;
    }

    public static float ResolveDetachedContentScale(float tabletWorldScale)
    {
        if (!float.IsFinite(tabletWorldScale) || tabletWorldScale <= 0.0001f)
            return 1f;

        return tabletWorldScale;
    }
}
