/*
 * Holds the app's persisted state and a cached copy of search results, both stored as JSON files
 * on disk. TeldeTecState collects favourites, recent items, installed-mod records, preferences,
 * trash history and queued deletions. JsonFileStore<T> loads and saves one object per file,
 * guarding each instance with a semaphore, writing through a temporary file and moving a corrupt
 * file aside. SearchCache turns each key into a SHA-256-named file, wraps a page with the time it
 * was saved, and treats entries older than a given age as missing.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using TeldeTec.Downloads;
using TeldeTec.Interaction;
using TeldeTec.Models;

namespace TeldeTec.Persistence;

/// <summary>
/// Root object for the state file. Each collection starts empty, so a file that lacks a key still
/// loads as a usable object.
/// </summary>
public sealed class TeldeTecState
{
    public HashSet<long> FavoriteModIds { get; init; } = [];
    public List<long> RecentlyViewedModIds { get; init; } = [];
    public List<string> RecentlyEquippedAvatarBarcodes { get; init; } = [];
    public string LastEquippedAvatarBarcode { get; set; } = string.Empty;
    /// <summary>
    /// Keyed by mod id, so each mod has at most one installed record.
    /// </summary>
    public Dictionary<long, InstalledModRecord> InstalledMods { get; init; } = [];
    public TeldeTecPreferences Preferences { get; init; } = new();
    public List<TrashedModRecord> TrashHistory { get; init; } = [];
    public List<PendingDeletionRecord> PendingDeletions { get; init; } = [];
}

/// <summary>
/// When a key is missing from the saved JSON, its value comes from the initializer here, so a new
/// preference gets its default in older state files.
/// </summary>
public sealed class TeldeTecPreferences
{
    public bool WatchEnabled { get; set; } = true;
    public bool RaiseToOpen { get; set; } = true;
    public bool UseLeftWrist { get; set; } = true;
    public float WatchScale { get; set; } = 1;
    public float DwellSeconds { get; set; } = 1;
    public TeldeTecComfortPreset ComfortPreset { get; set; }
    public float OutwardOffset { get; set; } = 0.029f;
    public float FingerOffset { get; set; } = -0.018f;
    public float WatchForearmOffset { get; set; }
    public bool ReducedMotion { get; set; }
    public bool HologramEffects { get; set; } = true;
    public bool HapticsEnabled { get; set; } = true;
    public bool SoundsEnabled { get; set; } = true;
    public float CarouselDistance { get; set; } = 0.62f;
    public float HologramScale { get; set; } = 1;
    public float EquipZoneScale { get; set; } = 1;
    public float HologramBrightness { get; set; } = 1;
    public QuavaDorTheme HologramTheme { get; set; }
    public bool Use24HourClock { get; set; } = true;
    public AvatarBrowseScope LastAvatarBrowseScope { get; set; }
    public BrowserStartupMode AvatarBrowserStartupMode { get; set; } = BrowserStartupMode.AllInstalled;
    public List<CompassCalibrationRecord> CompassCalibrations { get; init; } = [];
    public MiniMapRange MiniMapRange { get; set; } = MiniMapRange.ThirtyMeters;
    public MiniMapOrientation MiniMapOrientation { get; set; }
    public List<string> FavoriteSpawnableBarcodes { get; init; } = [];
    public List<string> RecentSpawnableBarcodes { get; init; } = [];
}

public sealed class CompassCalibrationRecord
{
    public string SceneKey { get; init; } = string.Empty;
    public float NorthYawDegrees { get; set; }
    /// <summary>
    /// Set to the current time when the record is constructed; a saved value in the JSON replaces
    /// it on load.
    /// </summary>
    public DateTimeOffset LastUsedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class InstalledModRecord
{
    public long ModId { get; init; }
    public long FileId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Md5 { get; init; } = string.Empty;
    public List<string> InstalledDirectories { get; init; } = [];
    public ModIoSharingMetadata? Sharing { get; set; }
    public DateTimeOffset InstalledAt { get; init; }
}

public sealed class TrashedModRecord
{
    /// <summary>
    /// A new Guid is made for each construction, and a stored Id overwrites it on load, so one
    /// entry keeps the same Id across restarts.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public InstalledModRecord Mod { get; init; } = new();
    public bool WasSubscribed { get; init; }
    public List<TrashedDirectoryRecord> Directories { get; init; } = [];
    public List<TrashedFileRecord> Files { get; init; } = [];
    public DateTimeOffset TrashedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed class TrashedFileRecord
{
    public string OriginalPath { get; init; } = string.Empty;
    public string TrashPath { get; init; } = string.Empty;
}

public sealed class TrashedDirectoryRecord
{
    public string OriginalPath { get; init; } = string.Empty;
    public string TrashPath { get; init; } = string.Empty;
}

/// <summary>
/// Holds what still has to be removed for a mod: its directories, sidecar files and avatar
/// barcodes, together with the installed record.
/// </summary>
public sealed class PendingDeletionRecord
{
    public InstalledModRecord Mod { get; init; } = new();
    public bool WasSubscribed { get; init; }
    public List<string> Directories { get; init; } = [];
    public List<string> SidecarFiles { get; init; } = [];
    public List<string> AvatarBarcodes { get; init; } = [];
    public DateTimeOffset QueuedAt { get; init; } = DateTimeOffset.UtcNow;
}

public sealed record PendingDeletionProcessResult(
    int Completed,
    int Remaining,
    IReadOnlyList<string> Problems);

public sealed class JsonFileStore<T> where T : class, new()
{
    private readonly string _path;
    /// <summary>
    /// Lets one load or save run at a time for this instance; another instance pointing at the same
    /// path has its own gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    public JsonFileStore(string path) => _path = Path.GetFullPath(path);

    /// <summary>
    /// A missing file gives a fresh T, and so does a file whose whole content is JSON null. Waiting
    /// starts before the try, so Release runs only after the gate was actually taken.
    /// </summary>
    public async Task<T> LoadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_path)) return new T();

            // The stream belongs to the try block, so it is disposed before the catch runs, and
            // the file is closed by the time it is moved.
            await using var stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<T>(stream, _json, cancellationToken)
                .ConfigureAwait(false) ?? new T();
        }
        catch (JsonException)
        {
            // Renames the unreadable file using a UTC timestamp to the second, so it is kept for
            // inspection and the next save writes a fresh file in its place.
            var corruptPath = _path + $".corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            File.Move(_path, corruptPath, overwrite: false);
            return new T();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Writes the whole object to a temporary sibling and then replaces the target. A failure or
    /// cancellation during the write leaves the old file at _path untouched.
    /// </summary>
    public async Task SaveAsync(T value, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var temporary = _path + ".tmp";
            // The inner using block closes the temporary file before the Move; FileShare.None
            // keeps others out while it is being written.
            await using (var stream = new FileStream(
                                              temporary,
                                              FileMode.Create,
                                              FileAccess.Write,
                                              FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, value, _json, cancellationToken)
                    .ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            File.Move(temporary, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }
}

public sealed class SearchCache(string directory)
{
    private readonly string _directory = Path.GetFullPath(directory);

    /// <summary>
    /// Returns null when no file exists or a corrupt file was just moved aside (SavedAt is then
    /// default), or when the entry is too old. For example, with a maximumAge of 10 minutes, an
    /// entry saved 4 minutes ago is returned and one saved 11 minutes ago is not.
    /// </summary>
    public async Task<ModIoPage<ModIoMod>?> ReadAsync(
        string key,
        TimeSpan maximumAge,
        CancellationToken cancellationToken = default)
    {
        var store = new JsonFileStore<CachedSearch>(PathFor(key));
        var cached = await store.LoadAsync(cancellationToken).ConfigureAwait(false);
        return cached.SavedAt != default &&
               DateTimeOffset.UtcNow - cached.SavedAt <= maximumAge
            ? cached.Page
            : null;
    }

    public Task WriteAsync(
        string key,
        ModIoPage<ModIoMod> page,
        CancellationToken cancellationToken = default)
    {
        var store = new JsonFileStore<CachedSearch>(PathFor(key));
        return store.SaveAsync(
            new CachedSearch { SavedAt = DateTimeOffset.UtcNow, Page = page },
            cancellationToken);
    }

    /// <summary>
    /// The SHA-256 hash gives 64 lowercase hex characters for any key, so keys with spaces or
    /// slashes still make valid file names, and equal keys always reach the same file.
    /// </summary>
    private string PathFor(string key)
    {
        Directory.CreateDirectory(_directory);
        var bytes = Encoding.UTF8.GetBytes(key);
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return Path.Combine(_directory, hash + ".json");
    }

    /// <summary>
    /// File shape for one cache entry: the page, stamped with the UTC time it was written.
    /// </summary>
    public sealed class CachedSearch
    {
        public DateTimeOffset SavedAt { get; init; }
        public ModIoPage<ModIoMod> Page { get; init; } = new();
    }
}
