/*
 * Holds catalog entries and placement snapshots, with pure helpers that clamp distance, wrap yaw,
 * debounce a trigger axis and search the catalog.
 */
using System.Numerics;

namespace TeldeTec.Interaction;

public sealed record SpawnableEntry(string Barcode, string Name, string Pack, string Creator, string Description, bool Compatible = true)
{
    /// <summary>
    /// Identity is just the barcode behind a fixed "spawnable:" prefix.
    /// </summary>
    public string Identity => "spawnable:" + Barcode;
}

public sealed record SpawnPlacementSession(string Barcode, SpawnPlacementState State, Vector3 Position, float YawDegrees, float DistanceMeters, bool SurfaceValid, string? Error = null);

public static class SpawnPlacementMath
{
    public const float MinimumDistance = .45f;
    public const float MaximumDistance = 6f;

    public static float ClampDistance(float meters)
        => Math.Clamp(meters, MinimumDistance, MaximumDistance);

    public static float NormalizeYaw(float degrees)
        => MiniMapMath.Normalize(degrees);

    public static float Rotate(float currentDegrees, float deltaDegrees)
        => NormalizeYaw(currentDegrees + deltaDegrees);

    /// <summary>
    /// Hysteresis: engaging needs 0.72 but staying held needs only 0.25, so 0.5 keeps the prior
    /// state; non-finite input reads released.
    /// </summary>
    public static bool TriggerHeld(float axis, bool wasHeld)
        => float.IsFinite(axis) && axis >= (wasHeld ? .25f : .72f);

    public static IReadOnlyList<SpawnableEntry> Filter(IEnumerable<SpawnableEntry> entries, string? query)
    {
        // A blank or null query keeps every entry; otherwise name, pack or creator must contain
        // it, ignoring case, and results sort by name.
        string text = query?.Trim() ?? string.Empty;
        return entries
            .Where(item => text.Length == 0
                || item.Name.Contains(text, StringComparison.OrdinalIgnoreCase)
                || item.Pack.Contains(text, StringComparison.OrdinalIgnoreCase)
                || item.Creator.Contains(text, StringComparison.OrdinalIgnoreCase))
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
