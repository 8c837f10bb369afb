/*
 * Picks the minimap marker colour for a peer from its role and altitude band, plus a dark,
 * slightly translucent outline colour.
 */
namespace TeldeTec.Interaction;

public readonly record struct MiniMapOverlayColor(byte R, byte G, byte B, byte A = 255)
{
    public static readonly MiniMapOverlayColor Outline = new(0, 15, 24, 235);
}

public static class MiniMapPeerColors
{
    public static readonly MiniMapOverlayColor Cyan = new(44, 220, 255);
    public static readonly MiniMapOverlayColor OperatorViolet = new(190, 112, 255);
    public static readonly MiniMapOverlayColor OwnerAmber = new(255, 184, 46);
    public static readonly MiniMapOverlayColor Above = new(117, 255, 184);
    /// <summary>
    /// Below uses alpha 235 rather than the default 255.
    /// </summary>
    public static readonly MiniMapOverlayColor Below = new(92, 158, 255, 235);

    /// <summary>
    /// Role is checked before altitude, so an Operator below still shows violet; any band other
    /// than Above or Below falls back to Cyan.
    /// </summary>
    public static MiniMapOverlayColor Resolve(MiniMapPeerRole role, MiniMapAltitudeBand altitude)
        => role == MiniMapPeerRole.Operator ? OperatorViolet : role == MiniMapPeerRole.Owner ? OwnerAmber : altitude switch {
            MiniMapAltitudeBand.Above => Above,
            MiniMapAltitudeBand.Below => Below,
            _ => Cyan
        };
}
