/*
 * Turns an elapsed time into a phase and five eased progress values for a staged projection
 * reveal; Resolve has no state, so callers can sample it every frame.
 */
namespace TeldeTec.Interaction;
public readonly record struct CinematicProjectionProgress(CinematicProjectionPhase Phase, float Emitter, float Rings, float SideAvatars, float CenterAvatar, float Controls);
public static class CinematicProjectionTimeline
{
    public const float ChargeEnd = 0.15f, RingEnd = 0.35f, SideEnd = 0.45f, CenterEnd = 0.55f, CollapseSeconds = 0.35f;
    public static CinematicProjectionProgress Resolve(float elapsed, bool reducedMotion)
    {
        if (reducedMotion) return new(CinematicProjectionPhase.Stable, 1, 1, 1, 1, 1);
        var value = Math.Max(0, elapsed);
        var phase = value < ChargeEnd ? CinematicProjectionPhase.Charging : value < RingEnd ? CinematicProjectionPhase.RingExpansion : value < SideEnd ? CinematicProjectionPhase.SideAvatarAssembly : value < CenterEnd ? CinematicProjectionPhase.CenterAvatarAssembly : CinematicProjectionPhase.Stable;
        // Each channel eases over its own window: emitter 0 to 0.15, rings 0.0825 to 0.35, side
        // avatars 0.2275 to 0.45, center avatar 0.35 to 0.55, controls 0.351 to 0.55. For example,
        // at 0.45 the center input is 0.1 / 0.2 = 0.5, which Smooth leaves at 0.5.
        return new(phase, Smooth(value / ChargeEnd), Smooth((value - 0.0825f) / (RingEnd - 0.0825f)), Smooth((value - (SideEnd - 0.2225f)) / 0.2225f), Smooth((value - RingEnd) / (CenterEnd - RingEnd)), Smooth((value - (RingEnd + 0.001f)) / (CenterEnd - (RingEnd + 0.001f))));
    }
    private static float Smooth(float value) { var c = Math.Clamp(value, 0, 1); return c * c * (3 - 2 * c); }
}
