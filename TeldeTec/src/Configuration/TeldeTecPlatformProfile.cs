/*
 * Holds per-platform limits and the mod.io platform values. Detect picks the Quest profile on
 * Android and the PCVR profile otherwise.
 */
using System.Collections.Generic;

namespace TeldeTec.Configuration;

public sealed record TeldeTecPlatformProfile(
    string Id,
    string DisplayName,
    string ModIoHeader,
    IReadOnlyList<string> CompatibleModIoPlatforms,
    long MaximumDownloadBytes,
    long MaximumExtractedBytes,
    bool ConstrainedRendering)
{
    public static TeldeTecPlatformProfile Detect(bool isAndroid) => isAndroid ? Quest : Pcvr;

    /// <summary>
    /// Limits are 2 GiB downloaded and 6 GiB extracted.
    /// </summary>
    public static TeldeTecPlatformProfile Pcvr { get; } = new(
        "pcvr",
        "Windows PCVR",
        "windows",
        new[] { "windows" },
        2_147_483_648L,
        6_442_450_944L,
        false);

    /// <summary>
    /// Limits are 1 GiB downloaded and 3 GiB extracted. It accepts two mod.io platforms and turns
    /// constrained rendering on.
    /// </summary>
    public static TeldeTecPlatformProfile Quest { get; } = new(
        "quest",
        "Standalone Quest",
        "android",
        new[] { "android", "oculus" },
        1_073_741_824L,
        3_221_225_472L,
        true);
}
