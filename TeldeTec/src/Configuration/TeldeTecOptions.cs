/*
 * Holds the settings for reaching the mod API, where mods and working files go on disk, which
 * platform names count as compatible, and the size, cache and retry limits for downloads. Validate
 * checks these rules in a fixed order and throws InvalidOperationException on the first one
 * broken. HasValidApiKey, HasHostedService and CanUseModIo are computed on every read from the
 * current values.
 */
namespace TeldeTec.Configuration;

public sealed class TeldeTecOptions
{
    public const int BonelabGameId = 3809;
    public const string DefaultHostedServiceBaseUrl = "https://hosted-api.example/v1";

    public int GameId { get; init; } = BonelabGameId;
    public string ApiBaseUrl { get; init; } = "https://g-3809.modapi.io/v1";
    /// <summary>
    /// ApiKey is the only property with a public setter, so it can change after the object is
    /// built; the key properties are recomputed on each read and see the change.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;
    public string ApiKeyFilePath { get; init; } = string.Empty;
    public string HostedServiceBaseUrl { get; init; } = DefaultHostedServiceBaseUrl;
    /// <summary>
    /// Device profile. Windows PC VR is the default.
    /// </summary>
    public string TargetPlatform { get; init; } = "windows";
    /// <summary>
    /// ModIoFileResolver.IsCompatible matches these names case-insensitively against each file's
    /// platform entries; Validate rejects an empty list or any blank entry.
    /// </summary>
    public IReadOnlyList<string> CompatiblePlatforms { get; init; } = new[] { "windows" };
    public string PlatformDisplayName { get; init; } = "Windows PCVR";
    public bool ConstrainedRendering { get; init; }
    public string ModsDirectory { get; init; } = string.Empty;
    public string DataDirectory { get; init; } = string.Empty;
    public int SearchPageSize { get; init; } = 20;
    public int CacheMinutes { get; init; } = 30;
    /// <summary>
    /// 2 * 1024 * 1024 * 1024 = 2,147,483,648 bytes (2 GiB); the L suffix keeps the multiplication
    /// in long, where int arithmetic would overflow.
    /// </summary>
    public long MaximumDownloadBytes { get; init; } = 2L * 1024 * 1024 * 1024;
    /// <summary>
    /// 6 GiB, the ceiling for a file's reported uncompressed size.
    /// </summary>
    public long MaximumExtractedBytes { get; init; } = 6L * 1024 * 1024 * 1024;
    public bool RequireCompletedVirusScan { get; init; } = true;
    public int DownloadRetryCount { get; init; } = 3;

    public bool HasValidApiKey => IsValidApiKey(ApiKey);
    /// <summary>
    /// An empty or relative value fails Uri.TryCreate, so this is false unless an absolute https
    /// URL is set.
    /// </summary>
    public bool HasHostedService => Uri.TryCreate(HostedServiceBaseUrl, UriKind.Absolute, out var uri) &&
                                   uri.Scheme == Uri.UriSchemeHttps;
    /// <summary>Browsing works through the hosted service or with a valid API key.</summary>
    public bool CanUseModIo => HasHostedService || HasValidApiKey;

    /// <summary>
    /// The trimmed value must be exactly 32 letters or digits; null gives a null length and so
    /// false. Surrounding spaces are accepted here, but ApiKey itself is not trimmed.
    /// </summary>
    public static bool IsValidApiKey(string? value) =>
        value?.Trim().Length == 32 && value.Trim().All(char.IsLetterOrDigit);

    public void Validate()
    {
        if (GameId <= 0) throw new InvalidOperationException("GameId must be positive.");
        if (!Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var apiUri) || apiUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("ApiBaseUrl must be an absolute HTTPS URL.");
        }
        // An empty hosted URL is allowed and simply makes HasHostedService false; any other value
        // must be absolute https.
        if (!string.IsNullOrWhiteSpace(HostedServiceBaseUrl) && !HasHostedService)
        {
            throw new InvalidOperationException("HostedServiceBaseUrl must be empty or an absolute HTTPS URL.");
        }
        if (string.IsNullOrWhiteSpace(ModsDirectory)) throw new InvalidOperationException("ModsDirectory is required.");
        if (string.IsNullOrWhiteSpace(DataDirectory)) throw new InvalidOperationException("DataDirectory is required.");
        if (CompatiblePlatforms.Count == 0 || CompatiblePlatforms.Any(string.IsNullOrWhiteSpace))
            throw new InvalidOperationException("At least one valid compatible platform is required.");
        if (SearchPageSize is < 1 or > 100) throw new InvalidOperationException("SearchPageSize must be between 1 and 100.");
        if (CacheMinutes < 0) throw new InvalidOperationException("CacheMinutes cannot be negative.");
        if (MaximumDownloadBytes <= 0 || MaximumExtractedBytes <= 0) throw new InvalidOperationException("Download limits must be positive.");
        // DownloadManager makes attempts 0 through DownloadRetryCount, so 0 means one try and 5
        // means six.
        if (DownloadRetryCount is < 0 or > 5) throw new InvalidOperationException("DownloadRetryCount must be between 0 and 5.");
    }
}
