/*
 * Small pure helpers for wrapping indexes, smoothstep easing and detecting flicks.
 */
namespace TeldeTec.Interaction;

public static class HoloInteractionMath
{
    public static int WrapIndex(int current, int delta, int count)
    {
        if (count <= 0) return 0;
        // In C#, % keeps the sign of the dividend, so count is added before the second %: current
        // 0, delta -1, count 5 gives (-1 + 5) % 5 = 4.
        return ((current + delta) % count + count) % count;
    }

    public static float SmoothStep01(float value)
    {
        var clamped = Math.Clamp(value, 0f, 1f);
        return clamped * clamped * (3f - 2f * clamped);
    }

    public static bool IsIntentionalFlick(float lateralVelocity, float threshold)
        => Math.Abs(lateralVelocity) >= Math.Max(0f, threshold);
}
