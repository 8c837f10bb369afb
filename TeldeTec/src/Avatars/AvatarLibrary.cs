namespace TeldeTec.Avatars;

/// <summary>
/// The browser's one list: installed avatars plus catalogue results for mods not installed.
/// </summary>
public static class AvatarLibrary
{
    /// <summary>
    /// Installed avatars are filtered by the query (name, pack or creator); online entries are the
    /// catalogue's answer to that same query and are kept unless their mod is installed. Recently
    /// equipped avatars come first, then installed by name, then online in catalogue order.
    /// </summary>
    public static IReadOnlyList<AvatarEntry> Merge(
        IEnumerable<AvatarEntry> installed,
        IEnumerable<AvatarEntry> online,
        string query,
        IEnumerable<string>? recentBarcodes = null)
    {
        var local = installed.ToArray();
        var installedMods = local.Where(entry => entry.ModId > 0).Select(entry => entry.ModId).ToHashSet();
        var recent = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var barcode in recentBarcodes ?? [])
            recent.TryAdd(barcode, recent.Count);
        var terms = query?.Trim() ?? string.Empty;

        return local
            .Where(entry => Matches(entry, terms))
            .OrderBy(entry => entry.AvatarName, StringComparer.OrdinalIgnoreCase)
            .Concat(online.Where(entry => !installedMods.Contains(entry.ModId)))
            .DistinctBy(entry => entry.Identity)
            .OrderBy(entry => recent.TryGetValue(entry.Barcode, out var index) ? index : int.MaxValue)
            .ToArray();
    }

    public static IReadOnlyList<AvatarEntry> Downloadable(IEnumerable<AvatarEntry> entries) =>
        entries.Where(entry => !entry.Installed).ToArray();

    private static bool Matches(AvatarEntry entry, string terms) =>
        terms.Length == 0
        || entry.AvatarName.Contains(terms, StringComparison.OrdinalIgnoreCase)
        || entry.ModName.Contains(terms, StringComparison.OrdinalIgnoreCase)
        || entry.Creator.Contains(terms, StringComparison.OrdinalIgnoreCase);
}
