/*
 * Maps mod.io JSON responses onto plain data classes by way of System.Text.Json attributes: a
 * paged envelope, mod records with nested author, logo, stats, tags and file details, and
 * dependency entries. Each JSON key is bound explicitly with JsonPropertyName, so the C# property
 * names can differ from the wire names. Most reference-typed properties start with an empty value,
 * which stays in place when a key is missing from the payload. ModSearchRequest is the only type
 * not bound to a response; it carries the caller's search parameters.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeldeTec.Models;

/// <summary>
/// One page of a listing: Data holds the items, and the four counters describe where this page sits
/// in the full result set. Data starts as an empty list, so a response with no "data" key still
/// gives a list that can be iterated.
/// </summary>
public sealed class ModIoPage<T>
{
    [JsonPropertyName("result_count")] public int ResultCount { get; init; }
    [JsonPropertyName("result_offset")] public int ResultOffset { get; init; }
    [JsonPropertyName("result_limit")] public int ResultLimit { get; init; }
    [JsonPropertyName("result_total")] public int ResultTotal { get; init; }
    [JsonPropertyName("data")] public List<T> Data { get; init; } = [];
}

/// <summary>
/// A mod as returned by the API. Author, Logo and Stats are created empty up front, so reading
/// their members never meets a null reference when the nested object is missing.
/// </summary>
public sealed class ModIoMod
{
    [JsonPropertyName("id")] public long Id { get; init; }
    [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;
    [JsonPropertyName("name_id")] public string NameId { get; init; } = string.Empty;
    [JsonPropertyName("summary")] public string Summary { get; init; } = string.Empty;
    [JsonPropertyName("description_plaintext")] public string Description { get; init; } = string.Empty;
    [JsonPropertyName("profile_url")] public string ProfileUrl { get; init; } = string.Empty;
    [JsonPropertyName("submitted_by")] public ModIoUser Author { get; init; } = new();
    [JsonPropertyName("logo")] public ModIoLogo Logo { get; init; } = new();
    [JsonPropertyName("stats")] public ModIoStats Stats { get; init; } = new();
    [JsonPropertyName("tags")] public List<ModIoTag> Tags { get; init; } = [];
    /// <summary>
    /// Modfile is the one nested object left nullable with no default, so a mod with no "modfile"
    /// key deserializes with Modfile as null, and callers must check for that.
    /// </summary>
    [JsonPropertyName("modfile")] public ModIoFile? Modfile { get; init; }
    [JsonPropertyName("date_updated")] public long DateUpdated { get; init; }

    [JsonPropertyName("maturity_option")]
    public int MaturityOption { get; init; }

    /// <summary>
    /// Case-insensitive ordinal match on tag names, so "Avatar" matches "avatar"; an empty Tags
    /// list gives false.
    /// </summary>
    public bool HasTag(string value) => Tags.Any(tag =>
        string.Equals(tag.Name, value, StringComparison.OrdinalIgnoreCase));
}

public sealed class ModIoUser
{
    [JsonPropertyName("username")] public string Username { get; init; } = string.Empty;
    [JsonPropertyName("display_name_portal")] public string? DisplayNamePortal { get; init; }
    /// <summary>
    /// Falls back to Username when the portal name is null, empty or only whitespace; for example "
    /// " gives the username, and "Sam" gives "Sam".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(DisplayNamePortal)
        ? Username
        : DisplayNamePortal;
}

public sealed class ModIoLogo
{
    [JsonPropertyName("original")] public string Original { get; init; } = string.Empty;
    [JsonPropertyName("thumb_320x180")] public string Thumbnail { get; init; } = string.Empty;
}

public sealed class ModIoStats
{
    [JsonPropertyName("downloads_total")] public long DownloadsTotal { get; init; }
    [JsonPropertyName("subscribers_total")] public long SubscribersTotal { get; init; }
    [JsonPropertyName("ratings_weighted_aggregate")] public double Rating { get; init; }
}

public sealed class ModIoTag
{
    [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;
}

/// <summary>
/// Details of one uploaded file; ModId ties it back to its mod, and Hash.Md5, sizes and the
/// Download link describe the archive.
/// </summary>
public sealed class ModIoFile
{
    [JsonPropertyName("id")] public long Id { get; init; }
    [JsonPropertyName("mod_id")] public long ModId { get; init; }
    [JsonPropertyName("date_added")] public long DateAdded { get; init; }
    [JsonPropertyName("filesize")] public long FileSize { get; init; }
    [JsonPropertyName("filesize_uncompressed")] public long UncompressedSize { get; init; }
    [JsonPropertyName("filehash")] public ModIoFileHash Hash { get; init; } = new();
    [JsonPropertyName("filename")] public string Filename { get; init; } = string.Empty;
    [JsonPropertyName("version")] public string Version { get; init; } = string.Empty;
    [JsonPropertyName("download")] public ModIoDownload Download { get; init; } = new();
    [JsonPropertyName("platforms")] public List<ModIoPlatform> Platforms { get; init; } = [];
    [JsonPropertyName("virus_status")] public int VirusStatus { get; init; }
    [JsonPropertyName("virus_positive")] public int VirusPositive { get; init; }
}

public sealed class ModIoFileHash
{
    [JsonPropertyName("md5")] public string Md5 { get; init; } = string.Empty;
}

public sealed class ModIoDownload
{
    [JsonPropertyName("binary_url")] public string BinaryUrl { get; init; } = string.Empty;
    [JsonPropertyName("date_expires")] public long DateExpires { get; init; }
}

/// <summary>
/// Status is kept as the raw integer from the API, with no mapping to an enum.
/// </summary>
public sealed class ModIoPlatform
{
    [JsonPropertyName("platform")] public string Platform { get; init; } = string.Empty;
    [JsonPropertyName("status")] public int Status { get; init; }
}

public sealed class ModIoDependency
{
    [JsonPropertyName("mod_id")] public long ModId { get; init; }
    [JsonPropertyName("date_added")] public long DateAdded { get; init; }
}

/// <summary>
/// Search input, with paging by Offset and Limit: the defaults ask for the first 20 results sorted
/// by Trending, and the next page would use Offset 20 with the same Limit.
/// </summary>
public sealed record ModSearchRequest(
    string? Query,
    string? Tag = null,
    string? Creator = null,
    ModSort Sort = ModSort.Trending,
    int Offset = 0,
    int Limit = 20);
