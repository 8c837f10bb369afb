namespace TeldeTec.Installation;

/// <summary>Locates the container descriptor consumed by BONELAB's pallet loader.</summary>
public static class PalletManifestLocator
{
    /// <summary>
    /// Matches "pallet.json" or any name ending in ".pallet.json", in any case. Null or whitespace
    /// names are rejected.
    /// </summary>
    public static bool IsManifestFileName(string? fileName) =>
        !string.IsNullOrWhiteSpace(fileName) &&
        (fileName.Equals("pallet.json", StringComparison.OrdinalIgnoreCase) ||
         fileName.EndsWith(".pallet.json", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Finds every supported descriptor. Real avatar packs commonly contain one per
    /// variant, all of which are scanned by BONELAB's player-avatar loader; returning
    /// only the first would hide valid avatars during indexing.
    /// </summary>
    public static IReadOnlyList<string> FindAll(string directory, SearchOption searchOption) =>
        !Directory.Exists(directory) ? Array.Empty<string>() :
        Directory.EnumerateFiles(directory, "*.json", searchOption)
            .Where(path => IsManifestFileName(Path.GetFileName(path)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public static bool HasManifest(string directory) => FindAll(directory, SearchOption.TopDirectoryOnly).Count > 0;
}
