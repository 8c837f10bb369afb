namespace TeldeTec.Interaction;

public enum HologramCarouselRole { Previous, Selected, Next }
public enum HologramDashboardLifecycle { Hidden, Opening, Stable, Closing }

/// <summary>
/// WatchCharge, not Hidden, is zero here, so an unset phase reads as WatchCharge.
/// </summary>
public enum HologramProjectionPhase
{
    WatchCharge,
    RayBuild,
    StageBuild,
    WingReveal,
    AvatarReveal,
    Stable,
    WingCollapse,
    RayCollapse,
    Hidden
}
