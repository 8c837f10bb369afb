/*
 * Maps elapsed seconds since a dashboard opens or closes to a phase and five eased 0–1 values for
 * rays, stage, wings, avatars and labels. Each value is a smoothstep over its own overlapping
 * window. Opening finishes at 0.55 s with controls ready. Closing runs 0.35 s and reports controls
 * as not ready throughout.
 */
using System;

namespace TeldeTec.Interaction;

public enum HologramProjectionPhase { Charge, Rays, Collapse, Conduit, Energy, Stable, Dissipate, Fold, Hidden, Materialize }

public readonly record struct HologramDashboardProgress(
    HologramProjectionPhase Phase,
    float Rays,
    float Stage,
    float Wings,
    float Avatars,
    float Labels,
    bool ControlsReady);

/// <summary>Deterministic projection timeline. Reduced motion snaps to the final state.</summary>
public static class HologramDashboardTimeline
{
    public const double OpeningSeconds = 0.55;
    public const double ClosingSeconds = 0.35;

    public static HologramDashboardProgress Opening(double elapsed, bool reducedMotion)
    {
        if (reducedMotion)
            return new(HologramProjectionPhase.Stable, 1, 1, 1, 1, 1, true);
        // Negative elapsed counts as zero. Example at t = 0.30: the phase is Collapse, Rays is 1
        // (its window ended at 0.26), Stage is Smooth(0.63) ≈ 0.69, and Wings is still 0.
        double t = Math.Max(0, elapsed);
        return new(
            t < 0.12 ? HologramProjectionPhase.Charge : t < 0.25 ? HologramProjectionPhase.Rays :
            t < 0.36 ? HologramProjectionPhase.Collapse : t < 0.45 ? HologramProjectionPhase.Conduit :
            t < OpeningSeconds ? HologramProjectionPhase.Energy : HologramProjectionPhase.Stable,
            Smooth((t - 0.06) / 0.20), Smooth((t - 0.18) / 0.19), Smooth((t - 0.31) / 0.15),
            Smooth((t - 0.38) / 0.17), Smooth((t - 0.43) / 0.12), t >= OpeningSeconds);
    }

    public static HologramDashboardProgress Closing(double elapsed, bool reducedMotion)
    {
        if (reducedMotion)
            return new(HologramProjectionPhase.Hidden, 0, 0, 0, 0, 0, false);
        // Closing first turns elapsed into a 0–1 fraction of ClosingSeconds. Labels are gone by
        // 34% of the way and stage by 88%. Rays reach 0 only at 1, the same point where the phase
        // becomes Hidden.
        double t = Math.Clamp(Math.Max(0, elapsed) / ClosingSeconds, 0, 1);
        return new(
            t < 0.62 ? HologramProjectionPhase.Dissipate : t < 1 ? HologramProjectionPhase.Fold : HologramProjectionPhase.Hidden,
            1 - Smooth((t - 0.42) / 0.58), 1 - Smooth((t - 0.18) / 0.70),
            1 - Smooth(t / 0.62), 1 - Smooth(t / 0.48), 1 - Smooth(t / 0.34), false);
    }

    /// <summary>
    /// Smoothstep 3x² − 2x³ on the input clamped to [0, 1]; for example 0.25 gives 0.156 and 0.5
    /// gives 0.5.
    /// </summary>
    private static float Smooth(double value)
    {
        double x = Math.Clamp(value, 0, 1);
        return (float)(x * x * (3 - 2 * x));
    }
}
