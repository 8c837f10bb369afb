/*
 * Eases displayed download progress toward the reported value, with both clamped to 0–1.
 */
using System;

namespace TeldeTec.Interaction;

/// <summary>
/// Presentation-only progress smoothing.
/// </summary>
public static class DownloadPresentationMath
{
    public static double Smooth(double displayed, double authoritative, double deltaSeconds,
        double speed = 8d)
    {
        double from = Math.Clamp(displayed, 0d, 1d);
        double target = Math.Clamp(authoritative, 0d, 1d);
        // The result never drops below the clamped displayed value, and a zero or negative step
        // holds it in place.
        if (target <= from || deltaSeconds <= 0d) return Math.Min(from, target < from ? from : target);

        double amount = 1d - Math.Exp(-Math.Max(0.1d, speed) * Math.Min(deltaSeconds, 0.25d));
        double next = from + (target - from) * amount;
        // A gap under 0.0005 snaps straight to the target.
        return target - next < 0.0005d ? target : Math.Min(next, target);
    }
}
