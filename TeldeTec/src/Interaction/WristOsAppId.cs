using TeldeTec.Persistence;

namespace TeldeTec.Interaction;

/// <summary>
/// Stable identifiers for first-party WristOS apps.
/// </summary>
public enum WristOsAppId
{
    /// <summary>
    /// Values follow declaration order; inserting an app renumbers every later id.
    /// </summary>
    Avatars,
    Fusion,
    CodeMods,
    MiniMap,
    Compass,
    Portals
}

public enum WristOsRouteState
{
    Hidden,
    Opening,
    Home,
    App,
    SystemDrawer,
    Closing,
    TrackingGrace
}
