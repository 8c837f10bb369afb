/*
 * Chooses which mod file to download and which files stand for the Windows and Android builds.
 * ResolveAsync fetches the mod's listed file again and returns it if it is compatible and passes
 * the scan rules. Otherwise it lists all files and takes the newest ready compatible one, then the
 * listed file if compatible, then the newest compatible file regardless of scan state, and throws
 * if none exist. ResolvePlatformFilesAsync queries both platform lists in parallel and keeps the
 * newest unflagged match for each.
 */
using TeldeTec.Api;
using TeldeTec.Configuration;
using TeldeTec.Models;

namespace TeldeTec.Downloads;

public static class ModIoFileResolver
{
    public static async Task<ModIoFile> ResolveAsync(
        IModIoClient client, ModIoMod mod, TeldeTecOptions options, CancellationToken cancellationToken = default)
    {
        var selectedFile = mod.Modfile ?? throw new InvalidOperationException("This mod has no live file.");
        // Always revalidate the selected mod's current offerings before
        // returning a download target.
        var selected = await client.GetFileAsync(mod.Id, selectedFile.Id, cancellationToken).ConfigureAwait(false);
        if (IsReadyForInstall(selected, options))
        {
            return selected;
        }

        var page = await client.GetFilesAsync(mod.Id, cancellationToken).ConfigureAwait(false);
        // Newest first by DateAdded, with the higher Id winning ties.
        var compatible = page.Data
            .Where(file => IsCompatible(file, options))
            .OrderByDescending(file => file.DateAdded)
            .ThenByDescending(file => file.Id)
            .ToArray();

        // Prefer the newest virus-scanned compatible offering.
        var file = compatible.FirstOrDefault(candidate => IsReadyForInstall(candidate, options));

        // This fallback can return a file whose scan is unfinished; DownloadManager.ValidateFile
        // then rejects it when a completed scan is required.
        file ??= IsCompatible(selected, options) ? selected : compatible.FirstOrDefault();
        return file ?? throw new InvalidDataException(
            "No active " + options.PlatformDisplayName + " file is available for this mod.");
    }

    public static bool IsCompatible(ModIoFile file, TeldeTecOptions options)
    {
        // A file that lists no platforms counts as compatible with every configuration.
        if (file.Platforms.Count == 0) return true;
        // An entry matches only with Status 1 and a name of "ALL" or a configured platform,
        // ignoring case; with ["windows"], an approved "Windows" entry matches.
        return file.Platforms.Any(platform =>
            platform.Status == 1 &&
            (platform.Platform.Equals("ALL", StringComparison.OrdinalIgnoreCase) ||
             options.CompatiblePlatforms.Any(candidate =>
                 platform.Platform.Equals(candidate, StringComparison.OrdinalIgnoreCase))));
    }

    private static bool IsReadyForInstall(ModIoFile file, TeldeTecOptions options) =>
        IsCompatible(file, options) &&
        file.VirusPositive == 0 &&
        (!options.RequireCompletedVirusScan || file.VirusStatus == 1);

    public static async Task<PlatformFiles> ResolvePlatformFilesAsync(
        IModIoClient client,
        long modId,
        CancellationToken cancellationToken = default)
    {
        var windowsTask = client.GetFilesAsync(modId, "windows", cancellationToken);
        var androidTask = client.GetFilesAsync(modId, "android", cancellationToken);
        // If either request throws, the exception propagates after both finish; DownloadManager
        // catches it and falls back to the downloaded file.
        await Task.WhenAll(windowsTask, androidTask).ConfigureAwait(false);
        var windows = await windowsTask.ConfigureAwait(false);
        var android = await androidTask.ConfigureAwait(false);
        return new PlatformFiles(
            Preferred(windows, new[] { "windows", "win" }),
            Preferred(android, new[] { "android", "oculus", "quest" }));
    }

    /// <summary>
    /// Applies the same platform rule as IsCompatible but against the given alias list, and
    /// requires VirusPositive 0 but not a completed scan. Returns null when nothing matches.
    /// </summary>
    internal static ModIoFile? Preferred(ModIoPage<ModIoFile> files, string[] platforms) =>
        files.Data
            .Where(file => file.VirusPositive == 0 && (file.Platforms.Count == 0 ||
                file.Platforms.Any(platform =>
                    platform.Status == 1 &&
                    (platform.Platform.Equals("ALL", StringComparison.OrdinalIgnoreCase) ||
                     platforms.Any(candidate => platform.Platform.Equals(candidate, StringComparison.OrdinalIgnoreCase))))))
            .OrderByDescending(file => file.DateAdded)
            .ThenByDescending(file => file.Id)
            .FirstOrDefault();

    /// <summary>
    /// Either slot is null when no matching file exists for that platform.
    /// </summary>
    public sealed record PlatformFiles(ModIoFile? Windows, ModIoFile? Android);
}
