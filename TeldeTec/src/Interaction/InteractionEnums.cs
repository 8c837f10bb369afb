/*
 * Interaction enumerations: module destinations, portal lifecycle stages and link kinds,
 * smartwatch states and spawn placement states. In each enum the first listed value is the
 * default.
 */
namespace TeldeTec.Interaction;

public enum QuavaDorModuleDestination
{
    Avatars,
    Search,
    Downloads,
    Compass
}

public enum PortalLifecycle
{
    Placement,
    Charging,
    Opening,
    Stable,
    Entering,
    Rejected,
    Collapsing,
    Hidden
}

public enum PortalLinkKind
{
    LocalPair,
    WorldGate,
    FusionServerGate
}

public enum SmartWatchState
{
    Sleeping,
    GazeWaking,
    Awake,
    Pressed,
    Projecting,
    MenuOpen,
    TrackingGrace
}

public enum SpawnPlacementState
{
    None,
    Preview,
    Held,
    Ready,
    Spawning,
    Failed
}
