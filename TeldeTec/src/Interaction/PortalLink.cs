/*
 * Holds one snapshot of a portal link, whose required destination data depends on its kind, plus a
 * record describing a player on a server.
 */
namespace TeldeTec.Interaction;

public sealed record PortalLinkState(
    int Generation,
    PortalLinkKind Kind,
    string SourceScene,
    PortalEndpoint Entrance,
    PortalEndpoint? Exit,
    string DestinationLevelBarcode,
    string DestinationLoadingScreenBarcode,
    string DestinationTitle,
    float Diameter)
{
    public string DestinationServerCode { get; init; } = string.Empty;

    public ulong DestinationServerLobbyId { get; init; }

    /// <summary>
    /// The generation must be positive. A WorldGate needs a level barcode, a FusionServerGate needs
    /// a code accepted by FusionServerEntry, and any other kind needs a valid exit endpoint.
    /// </summary>
    public bool IsValid =>
        Generation > 0 &&
        !string.IsNullOrWhiteSpace(SourceScene) &&
        Entrance.IsValid &&
        (Kind == PortalLinkKind.WorldGate
            ? !string.IsNullOrWhiteSpace(DestinationLevelBarcode)
            : Kind == PortalLinkKind.FusionServerGate
                ? FusionServerEntry.IsValidCode(DestinationServerCode)
                : Exit is { IsValid: true }) &&
        float.IsFinite(Diameter) &&
        Diameter is >= PortalMath.MinimumDiameter and <= PortalMath.MaximumDiameter;
}

public sealed record FusionServerPlayer(string Name, string Role, string AvatarTitle, long AvatarModId, ulong PlatformId = 0UL);
