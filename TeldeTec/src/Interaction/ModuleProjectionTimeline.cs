/*
 * Turns elapsed seconds into four staggered smoothstep envelopes for a module's arrival, which
 * reach 1 at 0.15, 0.32, 0.43 and 0.55 s. ControlsReady turns true at 0.55 s, the moment the
 * controls envelope completes.
 */
using System;

namespace TeldeTec.Interaction;

/// <summary>Soft, one-way 0.55 s arrival envelope for projected modules.</summary>
public readonly record struct ModuleProjectionProgress(
    float Charge,
    float Rings,
    float Rays,
    float Controls,
    bool ControlsReady);

public static class ModuleProjectionTimeline
{
    public static ModuleProjectionProgress Resolve(double elapsed, bool reducedMotion)
    {
        // Reduced motion returns the finished state immediately, whatever the elapsed time.
        if (reducedMotion) return new(1, 1, 1, 1, true);
        double t = Math.Max(0, elapsed);
        float charge = Smooth(t / 0.15);
        float rings = Smooth((t - 0.08) / 0.24);
        float rays = Smooth((t - 0.20) / 0.23);
        float controls = Smooth((t - 0.32) / 0.23);
        return new(charge, rings, rays, controls, t >= 0.55);
    }

    private static float Smooth(double value)
    {
        double x = Math.Clamp(value, 0, 1);
        return (float)(x * x * (3 - 2 * x));
    }
}
