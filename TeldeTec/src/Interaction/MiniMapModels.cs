/*
 * Mini-map enumerations for altitude bands, orientation, peer roles, ranges and marker kinds.
 */
namespace TeldeTec.Interaction;

public enum MiniMapAltitudeBand
{
    Below,
    SameLevel,
    Above
}

public enum MiniMapOrientation
{
    HeadingUp,
    NorthUp
}

public enum MiniMapPeerRole
{
    Player,
    Operator,
    Owner,
    Speaker
}

/// <summary>
/// Each underlying value equals the meters in its name, so a cast gives the number, e.g.
/// TwentyFiveMeters is 25.
/// </summary>
public enum MiniMapRange
{
    TenMeters = 10,
    TwentyMeters = 20,
    TwentyFiveMeters = 25,
    ThirtyMeters = 30,
    FortyMeters = 40,
    FiftyMeters = 50
}

public enum MiniMapMarkerKind
{
    LocalPlayer,
    FusionPeer,
    Waypoint
}
