/*
 * Builds pack cards for a library of avatars by grouping avatar entries on their mod id. Each card
 * takes its name, creator and thumbnail from one avatar and sums up the others' install, download
 * and status state. The cards are then sorted by name, by creator, or by how early any of their
 * avatars appears in the recent barcode list. It also picks the browse scope the library opens
 * with.
 */
using TeldeTec.Avatars;

namespace TeldeTec.Interaction;

/// <summary>
/// Resolves the first display after the library opens.
/// </summary>
public static class AvatarBrowseStartup
{
    /// <summary>
    /// A remembered scope that is not a defined enum member falls back to the enum's default value.
    /// Every mode other than RememberLast and Groups opens on AllInstalled.
    /// </summary>
    public static AvatarBrowseScope Resolve(BrowserStartupMode mode, AvatarBrowseScope lastScope)
        => mode switch
        {
            BrowserStartupMode.RememberLast => Enum.IsDefined(lastScope) ? lastScope : default,
            BrowserStartupMode.Groups => AvatarBrowseScope.Groups,
            _ => AvatarBrowseScope.AllInstalled
        };
}

/// <summary>
/// A mod card shown in TeldeTec's internal avatar pack library. One linked mod can contain
/// several playable BONELAB avatar crates.
/// </summary>
public sealed record AvatarPackEntry(
    long ModId,
    string Name,
    string Creator,
    string ThumbnailUrl,
    IReadOnlyList<AvatarEntry> Avatars,
    bool Installed,
    AvatarDownloadState DownloadState = AvatarDownloadState.None,
    double DownloadProgress = 0,
    string? Status = null)
{
    public string Identity => $"pack:{ModId}";
    /// <summary>
    /// Only installed avatars with a non-blank barcode are counted, so this can be lower than
    /// Avatars.Count.
    /// </summary>
    public int AvatarCount => Avatars.Count(entry => entry.Installed && !string.IsNullOrWhiteSpace(entry.Barcode));
}

public static class AvatarPackLibrary
{
    public static IReadOnlyList<AvatarPackEntry> Group(
        IEnumerable<AvatarEntry> entries,
        IEnumerable<string>? recentBarcodes = null,
        AvatarPackSort sort = AvatarPackSort.RecentlyUsed)
    {
        // Each barcode maps to its position in the recent list, matched without regard to case; a
        // lower position sorts earlier.
        var recent = (recentBarcodes ?? [])
            .Select((barcode, index) => (barcode, index))
            .ToDictionary(item => item.barcode, item => item.index, StringComparer.OrdinalIgnoreCase);
        var grouped = entries
            .GroupBy(entry => entry.ModId)
            .Select(group =>
            {
                var avatars = group.OrderBy(item => item.AvatarName, StringComparer.OrdinalIgnoreCase).ToArray();
                // OrderByDescending on a bool puts installed avatars first, and the stable sort
                // keeps name order within each group. An installed avatar therefore supplies the
                // card's details if one exists; otherwise the first avatar by name does.
                var representative = avatars.OrderByDescending(item => item.Installed).First();
                return new AvatarPackEntry(
                    group.Key,
                    representative.ModName,
                    representative.Creator,
                    representative.ThumbnailUrl,
                    avatars,
                    avatars.Any(item => item.Installed),
                    avatars.Select(item => item.DownloadState).OrderByDescending(DownloadRank).FirstOrDefault(),
                    avatars.Max(item => item.DownloadProgress),
                    avatars.Select(item => item.Status).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)));
            });
        return sort switch
        {
            AvatarPackSort.Name => grouped.OrderBy(pack => pack.Name, StringComparer.OrdinalIgnoreCase).ToArray(),
            AvatarPackSort.Creator => grouped.OrderBy(pack => pack.Creator, StringComparer.OrdinalIgnoreCase)
                .ThenBy(pack => pack.Name, StringComparer.OrdinalIgnoreCase).ToArray(),
            _ => grouped.OrderBy(pack => RecentIndex(pack, recent)).ThenBy(pack => pack.Name, StringComparer.OrdinalIgnoreCase).ToArray()
        };
    }

    private static int RecentIndex(AvatarPackEntry pack, IReadOnlyDictionary<string, int> recent)
    {
        var indexes = pack.Avatars.Where(item => recent.ContainsKey(item.Barcode)).Select(item => recent[item.Barcode]).ToArray();
        // A pack with no recently used avatar gets int.MaxValue, so it sorts after every recent
        // pack, and the ThenBy on Name orders those packs alphabetically.
        return indexes.Length == 0 ? int.MaxValue : indexes.Min();
    }

    /// <summary>
    /// The card shows the state with the highest rank. Failed ranks above Installing, so a pack
    /// with one Failed and one Downloading avatar shows Failed.
    /// </summary>
    private static int DownloadRank(AvatarDownloadState state) => state switch
    {
        AvatarDownloadState.Installing => 6,
        AvatarDownloadState.Downloading => 5,
        AvatarDownloadState.Queued => 4,
        AvatarDownloadState.Failed => 7,
        AvatarDownloadState.Cancelled => 3,
        AvatarDownloadState.Installed => 2,
        _ => 1
    };
}
