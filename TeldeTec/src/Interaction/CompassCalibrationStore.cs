/*
 * Keeps one north-yaw record per scene key in a caller-owned list, matching keys without regard to
 * case, and caps the list at 64 by dropping the least recently used records.
 */
using TeldeTec.Persistence;

namespace TeldeTec.Interaction;

/// <summary>Bounded, scene-scoped operator calibration.</summary>
public static class CompassCalibrationStore
{
    public const int MaximumRecords = 64;
    public static CompassCalibrationRecord? Find(IReadOnlyList<CompassCalibrationRecord> records, string sceneKey)
        => records.FirstOrDefault(record => string.Equals(record.SceneKey, sceneKey, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// After the insert or update, records with the oldest LastUsedUtc are removed one at a time
    /// until 64 remain; on a tie, OrderBy is stable, so the earlier entry in the list goes first.
    /// </summary>
    public static void Upsert(List<CompassCalibrationRecord> records, string sceneKey, float northYaw, DateTimeOffset usedAt)
    {
        // Blank keys are stored as "unknown-scene", and other keys are trimmed; Find called
        // directly does not trim, so a padded key passed there will not match.
        var key = string.IsNullOrWhiteSpace(sceneKey) ? "unknown-scene" : sceneKey.Trim();
        var existing = Find(records, key);
        // The existing record object is changed in place, so other references to it see the new
        // yaw and time.
        if (existing is not null) { existing.NorthYawDegrees = CompassHeadingMath.Normalize(northYaw); existing.LastUsedUtc = usedAt; }
        else records.Add(new CompassCalibrationRecord { SceneKey = key, NorthYawDegrees = CompassHeadingMath.Normalize(northYaw), LastUsedUtc = usedAt });
        while (records.Count > MaximumRecords) records.Remove(records.OrderBy(record => record.LastUsedUtc).First());
    }
}
