/*
 * Hologram material mode and the phases of a cinematic avatar projection, from Hidden through
 * assembly to collapse.
 */
namespace TeldeTec.Interaction;

public enum HologramAvatarMaterialMode { BlueHologram, FullColor }

public enum CinematicProjectionPhase
{
    Hidden,
    Charging,
    RingExpansion,
    SideAvatarAssembly,
    CenterAvatarAssembly,
    Stable,
    CarouselTransition,
    PanelTransition,
    Collapsing,
    TrackingGrace
}
