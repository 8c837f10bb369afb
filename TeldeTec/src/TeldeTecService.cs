/*
 * Coordinates a mod catalogue client, a download queue, a search cache and one persisted JSON
 * state object for managing installed avatar packs. Installs go through the download manager, and
 * when a job completes its result is copied into the installed-mod map and saved. Uninstalls move
 * pack folders and their registration manifests into a per-pack trash folder beside the Mods
 * directory. Undo moves the newest trash entry back. Most methods that change state take the
 * single-slot gate, change the in-memory state and save all of it before releasing the gate.
 * InitializeAsync has to run first, because it is what loads that state.
 */
using System.Text;
using System.Text.Json;
using System.Linq;
using TeldeTec.Api;
using TeldeTec.Downloads;
using TeldeTec.Models;
using TeldeTec.Persistence;
using InstalledModRecord = TeldeTec.Persistence.InstalledModRecord;

namespace TeldeTec;

/// <summary>
/// Dispose also disposes the download manager it was given, and the client when that client is
/// disposable, so both live only as long as this service.
/// </summary>
public sealed class TeldeTecService : IDisposable
{
    private readonly IModIoClient _client;
    private readonly DownloadManager _downloads;
    private readonly TeldeTec.Configuration.TeldeTecOptions _options;
    /// <summary>
    /// Cached search pages under the data directory's cache/search folder. SearchAsync reads them
    /// with a freshness limit first, and with no age limit as an offline fallback.
    /// </summary>
    private readonly SearchCache _cache;
    /// <summary>
    /// Every save passes the complete _state object, not just the member that changed.
    /// </summary>
    private readonly JsonFileStore<TeldeTecState> _stateStore;
    /// <summary>
    /// Serializes each read-modify-save of _state. SemaphoreSlim is not reentrant, so code holding
    /// it that awaited another gated method here would wait forever.
    /// </summary>
    private readonly SemaphoreSlim _stateGate = new(1, 1);
    /// <summary>
    /// Starts as an empty default and is replaced by InitializeAsync. Any gated method called
    /// before that works on, and saves, the empty default.
    /// </summary>
    private TeldeTecState _state = new();

    /// <summary>
    /// Raised directly for each job change, except a completed job carrying a result; that job's
    /// event waits until its installed record is saved.
    /// </summary>
    public event Action<DownloadJob>? DownloadChanged;
    /// <summary>
    /// Raised after installed, trash or pending-deletion state is saved. Uninstall, undo and
    /// download persistence raise it while still holding the gate.
    /// </summary>
    public event Action? InstalledChanged;

    public TeldeTecService(
        IModIoClient client,
        DownloadManager downloads,
        TeldeTec.Configuration.TeldeTecOptions options)
    {
        _client = client;
        _downloads = downloads;
        _options = options;
        _cache = new SearchCache(Path.Combine(options.DataDirectory, "cache", "search"));
        _stateStore = new JsonFileStore<TeldeTecState>(Path.Combine(options.DataDirectory, "state.json"));
        // Completed jobs reach OnJobChanged through this subscription, and Dispose removes it.
        _downloads.JobChanged += OnJobChanged;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Replaces the whole in-memory state, so it should finish before any other member reads or
        // saves state.
        _state = await _stateStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // A stored TwentyFiveMeters range becomes ThirtyMeters in memory only. The change reaches
        // disk with the next save of any kind.
        if (_state.Preferences.MiniMapRange == Interaction.MiniMapRange.TwentyFiveMeters) _state.Preferences.MiniMapRange = Interaction.MiniMapRange.ThirtyMeters;
    }

    /// <summary>
    /// Only queues the job and returns it. The installed record is written later, when OnJobChanged
    /// sees the job complete with a result.
    /// </summary>
    public DownloadJob Install(
        ModIoMod mod,
        CancellationToken cancellationToken = default)
    {
        return _downloads.Enqueue(mod, cancellationToken);
    }


    public async Task<ModInstallPlan> GetInstallPlanAsync(ModIoMod root, CancellationToken cancellationToken = default)
    {
        // Checked before any network call, so a service without catalogue access fails here rather
        // than part way through the graph.
        if (!ModIoReady) throw new InvalidOperationException("QuavaDor's online avatar service is unavailable.");
        var ordered = new List<ModIoMod>();
        // Ids of dependencies that are already installed; they are reported in the plan and never
        // queued.
        var installed = new HashSet<long>();
        // visited holds finished mods and visiting holds the current depth-first path. A mod met
        // again while still on the path forms a cycle.
        var visited = new HashSet<long>();
        var visiting = new HashSet<long>();
        // Depth-first walk that adds a mod only after all its dependencies, so ordered lists
        // dependencies before dependents. Example: root A needs B, B needs C, and C is installed.
        // C goes to installed, then B is added, then A, giving ordered [B, A].
        async Task VisitAsync(ModIoMod mod, bool isRoot)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (visited.Contains(mod.Id)) return;
            if (!visiting.Add(mod.Id)) throw new InvalidDataException($"mod.io reported a dependency cycle involving mod {mod.Id}.");
            // Counts finished and in-progress mods after this one has joined the path, so entering
            // a 33rd distinct mod throws.
            if (visited.Count + visiting.Count > 32) throw new InvalidDataException("This dependency graph exceeds QuavaDor's 32-mod safety limit.");
            // One catalogue request per visited mod, plus one GetModAsync below for each
            // dependency that is not installed.
            var dependencies = await _client.GetDependenciesAsync(mod.Id, cancellationToken).ConfigureAwait(false);
            // Entries with non-positive ids are ignored, and a repeated id is handled once.
            foreach (var dependency in dependencies.Data.Where(item => item.ModId > 0).DistinctBy(item => item.ModId))
            {
                // Installed dependencies are not descended into, so their own dependencies are
                // neither checked nor queued.
                if (_state.InstalledMods.ContainsKey(dependency.ModId)) installed.Add(dependency.ModId);
                else await VisitAsync(await _client.GetModAsync(dependency.ModId, cancellationToken).ConfigureAwait(false), false).ConfigureAwait(false);
            }
            visiting.Remove(mod.Id); visited.Add(mod.Id);
            // The root is always added, even when already installed, so a plan for an installed
            // mod still queues that mod.
            if (isRoot || !_state.InstalledMods.ContainsKey(mod.Id)) ordered.Add(mod); else installed.Add(mod.Id);
        }
        await VisitAsync(root, true).ConfigureAwait(false);
        // Installed ids are sorted ascending, so this list does not depend on traversal order.
        return new ModInstallPlan(root, ordered, installed.OrderBy(id => id).ToArray());
    }

    public async Task<IReadOnlyList<DownloadJob>> InstallWithDependenciesAsync(ModIoMod root, CancellationToken cancellationToken = default)
    {
        var plan = await GetInstallPlanAsync(root, cancellationToken).ConfigureAwait(false);
        // ToArray forces every Install call before returning, so all jobs are queued in plan
        // order, dependencies first. If planning throws, nothing is queued.
        return plan.OrderedMods.Select(mod => Install(mod, cancellationToken)).ToArray();
    }

    /// <summary>
    /// Answers from a cached page younger than CacheMinutes; when the catalogue cannot be reached,
    /// an older cached page of the same search is the offline fallback.
    /// </summary>
    public async Task<ModIoPage<ModIoMod>> SearchAsync(ModSearchRequest request, CancellationToken cancellationToken = default)
    {
        // The key is the serialized request plus the target platform, so the same search on
        // another platform gets its own cache entry.
        var key = JsonSerializer.Serialize(request) + "|" + _options.TargetPlatform;
        // A null result means there is no entry, or only one older than CacheMinutes.
        var cached = await _cache.ReadAsync(key, TimeSpan.FromMinutes(_options.CacheMinutes), cancellationToken).ConfigureAwait(false);
        if (cached is not null) return cached;
        try
        {
            var page = await _client.SearchAsync(request, cancellationToken).ConfigureAwait(false);
            await _cache.WriteAsync(key, page, cancellationToken).ConfigureAwait(false);
            return page;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The catch filter lets cancellation propagate instead of falling back.
            // TimeSpan.MaxValue accepts an entry of any age; if there is none, throw rethrows the
            // original failure.
            var offline = await _cache.ReadAsync(key, TimeSpan.MaxValue, cancellationToken).ConfigureAwait(false);
            if (offline is null) throw;
            return offline;
        }
    }

    public bool CancelDownload(Guid jobId)
    {
        return _downloads.Cancel(jobId);
    }

    public bool IsFavorite(long modId)
    {
        return _state.FavoriteModIds.Contains(modId);
    }

    public int FavoriteCount => _state.FavoriteModIds.Count;

    public bool IsInstalled(long modId) => _state.InstalledMods.ContainsKey(modId);

    /// <summary>
    /// Copies the values into an array, so callers get a snapshot that later state changes do not
    /// alter.
    /// </summary>
    public IReadOnlyCollection<InstalledModRecord> Installed => _state.InstalledMods.Values.ToArray();

    public TeldeTecPreferences Preferences => _state.Preferences;

    public IReadOnlyList<string> RecentlyEquippedAvatarBarcodes => _state.RecentlyEquippedAvatarBarcodes.ToArray();

    /// <summary>
    /// When no last barcode is stored, falls back to the most recent equipped barcode, then to an
    /// empty string.
    /// </summary>
    public string LastEquippedAvatarBarcode =>
        string.IsNullOrWhiteSpace(_state.LastEquippedAvatarBarcode)
            ? _state.RecentlyEquippedAvatarBarcodes.FirstOrDefault() ?? string.Empty
            : _state.LastEquippedAvatarBarcode;

    /// <summary>
    /// TrashHistory is only appended to, so its last entry is the newest uninstall, which is the
    /// one UndoLastUninstallAsync restores.
    /// </summary>
    public TrashedModRecord? LastTrashed => _state.TrashHistory.LastOrDefault();

    public IReadOnlyCollection<long> PendingDeletionModIds =>
        _state.PendingDeletions.Select(item => item.Mod.ModId).ToArray();

    public bool ModIoReady => _options.CanUseModIo;

    public string ApiKeyFilePath => _options.ApiKeyFilePath;

    /// <summary>
    /// Trimming happens before validation, so surrounding whitespace is accepted. A null value is
    /// treated as an empty string.
    /// </summary>
    public async Task ConfigureApiKeyAsync(string? value, CancellationToken cancellationToken = default)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (!TeldeTec.Configuration.TeldeTecOptions.IsValidApiKey(normalized)) throw new InvalidDataException("The mod.io API key must contain exactly 32 letters or numbers.");
        if (string.IsNullOrWhiteSpace(_options.ApiKeyFilePath)) throw new InvalidOperationException("QuavaDor's API-key file path is unavailable.");
        var path = Path.GetFullPath(_options.ApiKeyFilePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("The API-key file has no parent directory."));
        // Writes to a sibling .tmp file and moves it over the target, so the key file is replaced
        // in one step rather than left half-written.
        var temporary = path + ".tmp";
        await File.WriteAllTextAsync(temporary, normalized, cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
        // The in-memory key changes only after the move succeeds, so a failed write leaves the
        // previous key in use.
        _options.ApiKey = normalized;
    }

    /// <summary>
    /// Saves on every call, whether or not the add or remove changed the collection.
    /// </summary>
    public async Task SetFavoriteAsync(long modId, bool favorite, CancellationToken cancellationToken = default)
    {
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (favorite) _state.FavoriteModIds.Add(modId);
            else _state.FavoriteModIds.Remove(modId);
            await _stateStore.SaveAsync(_state, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _stateGate.Release();
        }
    }

    public async Task<IReadOnlyList<ModIoMod>> GetFavoriteModsAsync(CancellationToken cancellationToken = default)
    {
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        long[] ids;
        // Copies at most 50 ids under the gate, then releases it, so the network calls below do
        // not block other state changes.
        try { ids = _state.FavoriteModIds.Take(50).ToArray(); }
        finally { _stateGate.Release(); }
        var results = new List<ModIoMod>();
        foreach (var id in ids)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A mod that fails to load is skipped silently unless cancellation was requested, so
            // the result can hold fewer mods than ids.
            try { results.Add(await _client.GetModAsync(id, cancellationToken).ConfigureAwait(false)); }
            catch when (!cancellationToken.IsCancellationRequested) { }
        }
        // Sorted by name, so the result order does not follow the order of the favorites.
        return results.OrderBy(mod => mod.Name).ToArray();
    }

    public Task<ModIoMod> GetModDetailsAsync(long modId, CancellationToken cancellationToken = default)
    {
        return _client.GetModAsync(modId, cancellationToken);
    }

    public async Task MarkViewedAsync(long modId, CancellationToken cancellationToken = default)
    {
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Moves the id to the front: viewing 3 in [5, 3, 9] gives [3, 5, 9]. Past 50 entries,
            // the oldest at the tail are dropped.
            _state.RecentlyViewedModIds.Remove(modId);
            _state.RecentlyViewedModIds.Insert(0, modId);
            if (_state.RecentlyViewedModIds.Count > 50) _state.RecentlyViewedModIds.RemoveRange(50, _state.RecentlyViewedModIds.Count - 50);
            await _stateStore.SaveAsync(_state, cancellationToken).ConfigureAwait(false);
        }
        finally { _stateGate.Release(); }
    }

    public async Task MarkAvatarEquippedAsync(string barcode, CancellationToken cancellationToken = default)
    {
        // Null or whitespace-only barcodes return before taking the gate, and nothing is saved.
        var normalized = barcode?.Trim() ?? string.Empty;
        if (normalized.Length == 0) return;
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Removes every case-insensitive match, so ABC and abc share one slot, and the newly
            // equipped spelling goes first.
            _state.RecentlyEquippedAvatarBarcodes.RemoveAll(item =>
                string.Equals(item, normalized, StringComparison.OrdinalIgnoreCase));
            _state.RecentlyEquippedAvatarBarcodes.Insert(0, normalized);
            _state.LastEquippedAvatarBarcode = normalized;
            // Caps the list at 50, dropping the oldest entries from the tail.
            if (_state.RecentlyEquippedAvatarBarcodes.Count > 50)
                _state.RecentlyEquippedAvatarBarcodes.RemoveRange(
                    50,
                    _state.RecentlyEquippedAvatarBarcodes.Count - 50);
            await _stateStore.SaveAsync(_state, cancellationToken).ConfigureAwait(false);
        }
        finally { _stateGate.Release(); }
    }

    public async Task ForgetAvatarBarcodesAsync(
        IEnumerable<string> barcodes,
        CancellationToken cancellationToken = default)
    {
        // Blank entries are dropped and the rest are trimmed into a case-insensitive set. An input
        // with nothing usable returns without taking the gate or saving.
        var removed = barcodes
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (removed.Count == 0) return;
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _state.RecentlyEquippedAvatarBarcodes.RemoveAll(removed.Contains);
            // When the last equipped barcode is forgotten, the newest remaining recent barcode
            // takes its place, or an empty string if none remain.
            if (removed.Contains(_state.LastEquippedAvatarBarcode))
                _state.LastEquippedAvatarBarcode =
                    _state.RecentlyEquippedAvatarBarcodes.FirstOrDefault() ?? string.Empty;
            await _stateStore.SaveAsync(_state, cancellationToken).ConfigureAwait(false);
        }
        finally { _stateGate.Release(); }
    }

    public async Task SavePreferencesAsync(CancellationToken cancellationToken = default)
    {
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Each undefined enum value, such as a number read from an edited state file, is reset
            // to a fixed default before saving.
            if (!Enum.IsDefined(_state.Preferences.ComfortPreset)) _state.Preferences.ComfortPreset = TeldeTecComfortPreset.Default;
            if (!Enum.IsDefined(_state.Preferences.AvatarBrowserStartupMode)) _state.Preferences.AvatarBrowserStartupMode = Interaction.BrowserStartupMode.AllInstalled;
            if (!Enum.IsDefined(_state.Preferences.LastAvatarBrowseScope)) _state.Preferences.LastAvatarBrowseScope = Interaction.AvatarBrowseScope.AllInstalled;
            if (!Enum.IsDefined(_state.Preferences.MiniMapRange)) _state.Preferences.MiniMapRange = Interaction.MiniMapRange.ThirtyMeters;
            if (!Enum.IsDefined(_state.Preferences.MiniMapOrientation)) _state.Preferences.MiniMapOrientation = Interaction.MiniMapOrientation.HeadingUp;
            if (!Enum.IsDefined(_state.Preferences.HologramTheme)) _state.Preferences.HologramTheme = QuavaDorTheme.Cyan;
            // Float settings are clamped into fixed ranges. For example, a WatchScale of 2.0 is
            // saved as 1.6, and 0.5 as 0.65.
            _state.Preferences.WatchScale = Math.Clamp(_state.Preferences.WatchScale, 0.65f, 1.6f);
            // DwellSeconds is set to 1 on every save, whatever value the caller set.
            _state.Preferences.DwellSeconds = 1f;
            _state.Preferences.OutwardOffset = Math.Clamp(_state.Preferences.OutwardOffset, 0.015f, 0.06f);
            _state.Preferences.FingerOffset = Math.Clamp(_state.Preferences.FingerOffset, -0.055f, 0.025f);
            _state.Preferences.WatchForearmOffset = Math.Clamp(_state.Preferences.WatchForearmOffset, -0.08f, 0.03f);
            _state.Preferences.CarouselDistance = Math.Clamp(_state.Preferences.CarouselDistance, 0.45f, 0.95f);
            _state.Preferences.HologramScale = Math.Clamp(_state.Preferences.HologramScale, 0.7f, 1.4f);
            _state.Preferences.EquipZoneScale = Math.Clamp(_state.Preferences.EquipZoneScale, 0.7f, 1.6f);
            _state.Preferences.HologramBrightness = Math.Clamp(_state.Preferences.HologramBrightness, 0.35f, 1.5f);
            // Yaw values are normalized through CompassHeadingMath before the count limit is
            // enforced.
            foreach (var record in _state.Preferences.CompassCalibrations) record.NorthYawDegrees = Interaction.CompassHeadingMath.Normalize(record.NorthYawDegrees);
            // While the count is over MaximumRecords, the record with the oldest LastUsedUtc is
            // removed, one per pass.
            while (_state.Preferences.CompassCalibrations.Count > Interaction.CompassCalibrationStore.MaximumRecords)
            {
                var stalest = _state.Preferences.CompassCalibrations.OrderBy(record => record.LastUsedUtc).First();
                _state.Preferences.CompassCalibrations.Remove(stalest);
            }
            // Favorites keep up to 128 entries and recents up to 64, after trimming and
            // case-insensitive de-duplication.
            TrimDistinct(_state.Preferences.FavoriteSpawnableBarcodes, 128);
            TrimDistinct(_state.Preferences.RecentSpawnableBarcodes, 64);
            await _stateStore.SaveAsync(_state, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _stateGate.Release();
        }
    }

    /// <summary>
    /// Trims entries, removes blanks and case-insensitive duplicates, then keeps the first maximum
    /// entries. It walks from the end, so RemoveAt never shifts an index not yet visited, and the
    /// duplicate nearest the end survives: [a, B, A] becomes [B, A].
    /// </summary>
    private static void TrimDistinct(List<string> values, int maximum)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var index = values.Count - 1; index >= 0; index--)
        {
            var value = values[index]?.Trim() ?? string.Empty;
            if (value.Length == 0 || !seen.Add(value)) { values.RemoveAt(index); continue; }
            values[index] = value;
        }
        // Overflow is cut from the end of the list.
        if (values.Count > maximum) values.RemoveRange(maximum, values.Count - maximum);
    }

    /// <summary>
    /// Healthy means no problem was found. A record with no directories reports healthy with an
    /// empty problem list.
    /// </summary>
    public InstalledModHealth VerifyInstalled(long modId)
    {
        if (!_state.InstalledMods.TryGetValue(modId, out var installed))
            return new InstalledModHealth(false, new[] { "QuavaDor has no installation record for this mod." });
        var problems = new List<string>();
        foreach (var path in installed.InstalledDirectories)
        {
            string fullPath;
            // A path outside the Mods directory is reported as a problem and not checked further.
            try { fullPath = ValidateInstalledPath(path); }
            catch (Exception exception) { problems.Add(exception.Message); continue; }
            if (!Directory.Exists(fullPath))
            {
                // Only the folder's leaf name is reported, not its full path.
                problems.Add("Missing folder: " + Path.GetFileName(fullPath));
                continue;
            }
            // An existing folder counts as broken when the manifest locator finds no pallet
            // manifest in it.
            if (!Installation.PalletManifestLocator.HasManifest(fullPath))
                problems.Add("Missing pallet manifest: " + Path.GetFileName(fullPath));
        }
        return new InstalledModHealth(problems.Count == 0, problems);
    }

    /// <summary>
    /// Throws for a mod without an installed record. Otherwise it fetches the mod and asks the
    /// resolver which file the current options select.
    /// </summary>
    public async Task<ModUpdateInfo> CheckForUpdateAsync(
        long modId,
        CancellationToken cancellationToken = default)
    {
        if (!_state.InstalledMods.TryGetValue(modId, out var installed))
            throw new InvalidOperationException("This mod is not installed.");
        var mod = await _client.GetModAsync(modId, cancellationToken).ConfigureAwait(false);
        var file = await ModIoFileResolver.ResolveAsync(_client, mod, _options, cancellationToken)
            .ConfigureAwait(false);
        // An update is flagged whenever the resolved file id differs from the installed one,
        // whether it is higher or lower.
        return new ModUpdateInfo(mod, file.Id != installed.FileId, installed.FileId, file.Id);
    }

    public async Task<IReadOnlyList<ModUpdateInfo>> CheckAllUpdatesAsync(
        CancellationToken cancellationToken = default)
    {
        var results = new List<ModUpdateInfo>();
        // Checks run one at a time in name order. The first failing check throws, and the results
        // gathered so far are discarded.
        foreach (var installed in _state.InstalledMods.Values.OrderBy(item => item.Name))
        {
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(await CheckForUpdateAsync(installed.ModId, cancellationToken)
                .ConfigureAwait(false));
        }
        return results;
    }

    public async Task<DownloadJob> RepairOrUpdateAsync(
        long modId,
        CancellationToken cancellationToken = default)
    {
        var update = await CheckForUpdateAsync(modId, cancellationToken).ConfigureAwait(false);
        // The fetched mod is enqueued whether or not UpdateAvailable is true.
        return Install(update.Mod, cancellationToken);
    }

    public async Task<int> RepairSharingRegistrationsAsync(
        CancellationToken cancellationToken = default)
    {
        // Registrations written with a version below this are rewritten.
        const int currentRegistrationVersion = 3;
        // Selects records that have a positive id and at least one existing folder, and whose
        // sharing data is missing, older than version 3, lists no sidecar manifests, or names any
        // manifest file that no longer exists.
        var records = _state.InstalledMods.Values.Where(record => record.ModId > 0 &&
            record.InstalledDirectories.Any(Directory.Exists) &&
            (record.Sharing is null || record.Sharing.RegistrationVersion < currentRegistrationVersion ||
             record.Sharing.SidecarManifestPaths.Count == 0 ||
             record.Sharing.SidecarManifestPaths.Any(path => !File.Exists(path)))).ToArray();
        var repaired = 0;
        foreach (var record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var mod = await _client.GetModAsync(record.ModId, cancellationToken).ConfigureAwait(false);
                // A recorded FileId above zero reuses that exact file. Otherwise the resolver
                // picks one, which may differ from the installed file.
                var file = record.FileId > 0
                    ? await _client.GetFileAsync(record.ModId, record.FileId, cancellationToken).ConfigureAwait(false)
                    : await ModIoFileResolver.ResolveAsync(_client, mod, _options, cancellationToken).ConfigureAwait(false);
                var platformFiles = await ModIoFileResolver.ResolvePlatformFilesAsync(
                    _client,
                    record.ModId,
                    cancellationToken).ConfigureAwait(false);
                // The network calls and the registration writing run without the gate, so other
                // state changes are not blocked meanwhile.
                var sharing = await Installation.NetworkerRegistrationWriter.WriteAsync(
                    mod,
                    file,
                    platformFiles,
                    record.InstalledDirectories,
                    _options.ModsDirectory,
                    cancellationToken).ConfigureAwait(false);
                // The record is looked up again under the gate, because it may have been
                // uninstalled during the calls above. If it is gone, the new sharing data is
                // dropped, but the save still runs and the count still rises.
                await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    if (_state.InstalledMods.TryGetValue(record.ModId, out var current))
                        current.Sharing = sharing;
                    await _stateStore.SaveAsync(_state, cancellationToken).ConfigureAwait(false);
                }
                finally { _stateGate.Release(); }
                repaired++;
            }
            catch when (!cancellationToken.IsCancellationRequested)
            {
                // Network errors and remote-configuration denials leave the
                // existing local registration untouched for the next retry.
            }
        }
        // The event fires once for the whole pass, and only when at least one record was
        // rewritten.
        if (repaired > 0) InstalledChanged?.Invoke();
        return repaired;
    }

    /// <summary>
    /// Both UninstallAsync overloads pass wasSubscribed as false.
    /// </summary>
    public Task<TrashedModRecord> UninstallAsync(long modId, CancellationToken cancellationToken = default) =>
        UninstallCoreAsync(modId, null, null, false, cancellationToken);

    public Task<TrashedModRecord> UninstallAsync(
        long modId,
        string? localName,
        IReadOnlyList<string>? localDirectories,
        CancellationToken cancellationToken = default) =>
        UninstallCoreAsync(modId, localName, localDirectories, false, cancellationToken);

    /// <summary>
    /// Same as the overload above, but stores the caller's subscription flag in the trash record.
    /// </summary>
    public Task<TrashedModRecord> UninstallSubscribedAsync(
        long modId,
        string? localName,
        IReadOnlyList<string>? localDirectories,
        bool wasSubscribed,
        CancellationToken cancellationToken = default) =>
        UninstallCoreAsync(modId, localName, localDirectories, wasSubscribed, cancellationToken);

    /// <summary>
    /// Records a pack for removal. This performs no file moves;
    /// <see cref="ProcessPendingDeletionsAsync"/> finishes the job later.
    /// </summary>
    public async Task<PendingDeletionRecord> QueueDeletionAsync(
        long modId,
        string? localName,
        IReadOnlyList<string>? localDirectories,
        bool wasSubscribed,
        IEnumerable<string> avatarBarcodes,
        CancellationToken cancellationToken = default)
    {
        // Queueing, including the save, runs under the gate, so a second call for the same mod
        // waits and then gets the first record back.
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        PendingDeletionRecord queued;
        try
        {
            // A mod already queued returns its existing record unchanged, without saving or
            // raising InstalledChanged.
            var existing = _state.PendingDeletions.FirstOrDefault(item => item.Mod.ModId == modId);
            if (existing is not null) return existing;

            _state.InstalledMods.TryGetValue(modId, out var installed);
            // Caller-supplied directories take precedence over the installed record's. Each one
            // must lie inside the Mods directory, or ValidateInstalledPath throws and nothing is
            // queued. Missing folders are dropped, and case-insensitive duplicates are merged.
            var directories = (localDirectories ?? (IEnumerable<string>?)installed?.InstalledDirectories ?? Array.Empty<string>())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(ValidateInstalledPath)
                .Where(Directory.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (directories.Count == 0)
                throw new DirectoryNotFoundException("No installed avatar-pack folders were found to queue.");
            // A pack the service never installed gets a placeholder record, so it can still be
            // trashed and restored by undo.
            installed ??= new InstalledModRecord
            {
                ModId = modId,
                Name = string.IsNullOrWhiteSpace(localName) ? "Local avatar pack" : localName.Trim(),
                InstalledDirectories = directories,
                InstalledAt = DateTimeOffset.UtcNow,
            };
            // Sidecars are the recorded registration manifests plus any top-level manifests found
            // pointing into these folders. Each must be an existing .manifest file under the Mods
            // directory.
            var sidecars = (installed.Sharing?.SidecarManifestPaths ?? [])
                .Concat(FindRegistrationSidecars(directories))
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(ValidateInstalledFile)
                .Where(File.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var barcodes = (avatarBarcodes ?? [])
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            queued = new PendingDeletionRecord
            {
                Mod = installed,
                Directories = directories,
                SidecarFiles = sidecars,
                AvatarBarcodes = barcodes,
                WasSubscribed = wasSubscribed,
            };
            _state.PendingDeletions.Add(queued);
            // The mod leaves the installed map at queue time, while its files stay in place until
            // ProcessPendingDeletionsAsync moves them.
            _state.InstalledMods.Remove(modId);
            // Its avatar barcodes leave the recents list now, and the last equipped barcode falls
            // back as in ForgetAvatarBarcodesAsync.
            _state.RecentlyEquippedAvatarBarcodes.RemoveAll(value =>
                barcodes.Contains(value, StringComparer.OrdinalIgnoreCase));
            if (barcodes.Contains(_state.LastEquippedAvatarBarcode, StringComparer.OrdinalIgnoreCase))
                _state.LastEquippedAvatarBarcode =
                    _state.RecentlyEquippedAvatarBarcodes.FirstOrDefault() ?? string.Empty;
            await _stateStore.SaveAsync(_state, cancellationToken).ConfigureAwait(false);
        }
        finally { _stateGate.Release(); }
        // Raised after the gate has been released.
        InstalledChanged?.Invoke();
        return queued;
    }

    /// <summary>
    /// Moves queued packs into QuavaDor's ordinary Trash. Each completed pack
    /// is removed from the queue, so a failed pass can be retried.
    /// </summary>
    public async Task<PendingDeletionProcessResult> ProcessPendingDeletionsAsync(
        CancellationToken cancellationToken = default)
    {
        var completed = 0;
        var problems = new List<string>();
        // The gate is held for the whole pass, so no other state change can interleave with the
        // file moves.
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Iterates a copy, because completed entries are removed from the list inside the
            // loop.
            foreach (var pending in _state.PendingDeletions.ToArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var modsRoot = Path.GetFullPath(_options.ModsDirectory).TrimEnd(Path.DirectorySeparatorChar);
                // Each pack gets its own folder under the trash folder beside the Mods directory,
                // named id-UTC stamp-GUID, so two packs trashed in the same second do not share a
                // folder. Example: with Mods at D:\Game\Mods, mod 42 goes under D:\Game, in a
                // folder starting 42-.
                var trashRoot = Path.Combine(
                    Path.GetDirectoryName(modsRoot)
                        ?? throw new InvalidOperationException("Mods directory has no parent."),
                    ".quavador-trash",
                    $"{pending.Mod.ModId}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}");
                // Created outside the inner try, so a failure here ends the whole pass instead of
                // being recorded as a problem for this pack.
                Directory.CreateDirectory(trashRoot);
                var movedDirectories = new List<TrashedDirectoryRecord>();
                var movedFiles = new List<TrashedFileRecord>();
                try
                {
                    for (var index = 0; index < pending.Directories.Count; index++)
                    {
                        // Each queued path is checked against the Mods directory again before
                        // moving, and folders already gone are skipped.
                        var source = ValidateInstalledPath(pending.Directories[index]);
                        if (!Directory.Exists(source)) continue;
                        // The two-digit index prefix keeps folders with the same leaf name apart:
                        // Avatars at index 0 and 1 become 00-Avatars and 01-Avatars.
                        var destination = Path.Combine(
                            trashRoot,
                            $"{index:D2}-{Path.GetFileName(source)}");
                        Directory.Move(source, destination);
                        movedDirectories.Add(new TrashedDirectoryRecord
                        {
                            OriginalPath = source,
                            TrashPath = destination,
                        });
                    }
                    for (var index = 0; index < pending.SidecarFiles.Count; index++)
                    {
                        var source = ValidateInstalledFile(pending.SidecarFiles[index]);
                        if (!File.Exists(source)) continue;
                        // Sidecar names get a manifest- prefix, so they cannot clash with the
                        // numbered folder names.
                        var destination = Path.Combine(
                            trashRoot,
                            $"manifest-{index:D2}-{Path.GetFileName(source)}");
                        File.Move(source, destination);
                        movedFiles.Add(new TrashedFileRecord
                        {
                            OriginalPath = source,
                            TrashPath = destination,
                        });
                    }
                    // History is written only if something moved. Otherwise the empty trash folder
                    // is deleted, non-recursively.
                    if (movedDirectories.Count > 0 || movedFiles.Count > 0)
                    {
                        _state.TrashHistory.Add(new TrashedModRecord
                        {
                            Mod = pending.Mod,
                            Directories = movedDirectories,
                            Files = movedFiles,
                            WasSubscribed = pending.WasSubscribed,
                        });
                        // History keeps the newest 20 entries, dropping from the front where the
                        // oldest sit.
                        if (_state.TrashHistory.Count > 20)
                            _state.TrashHistory.RemoveRange(0, _state.TrashHistory.Count - 20);
                    }
                    else if (Directory.Exists(trashRoot)) Directory.Delete(trashRoot, false);
                    // The entry is removed from the queue only after its moves succeed, so a
                    // failed pack stays queued for a later pass.
                    _state.PendingDeletions.Remove(pending);
                    _state.InstalledMods.Remove(pending.Mod.ModId);
                    _state.RecentlyEquippedAvatarBarcodes.RemoveAll(value =>
                        pending.AvatarBarcodes.Contains(value, StringComparer.OrdinalIgnoreCase));
                    if (pending.AvatarBarcodes.Contains(
                        _state.LastEquippedAvatarBarcode,
                        StringComparer.OrdinalIgnoreCase)) {
                        _state.LastEquippedAvatarBarcode =
                            _state.RecentlyEquippedAvatarBarcodes.FirstOrDefault() ?? string.Empty;
                    }
                    completed++;
                }
                catch (Exception exception)
                {
                    // On failure, moves are undone newest first. Each one is undone only if the
                    // trash copy exists and the original slot is free, so nothing is overwritten.
                    for (var index = movedDirectories.Count - 1; index >= 0; index--)
                    {
                        var moved = movedDirectories[index];
                        if (Directory.Exists(moved.TrashPath) && !Directory.Exists(moved.OriginalPath))
                            Directory.Move(moved.TrashPath, moved.OriginalPath);
                    }
                    for (var index = movedFiles.Count - 1; index >= 0; index--)
                    {
                        var moved = movedFiles[index];
                        if (File.Exists(moved.TrashPath) && !File.Exists(moved.OriginalPath))
                            File.Move(moved.TrashPath, moved.OriginalPath);
                    }
                    try
                    {
                        // The trash folder is removed only when empty, and any error here is
                        // swallowed so it cannot replace the original failure.
                        if (Directory.Exists(trashRoot) && !Directory.EnumerateFileSystemEntries(trashRoot).Any())
                            Directory.Delete(trashRoot);
                    }
                    catch { /* A scan-in-progress directory may clean up later. */ }
                    // The failure is recorded as name: message, and the entry stays queued.
                    problems.Add(pending.Mod.Name + ": " + exception.Message);
                }
            }
            // One save covers every pack handled in this pass.
            await _stateStore.SaveAsync(_state, cancellationToken).ConfigureAwait(false);
        }
        finally { _stateGate.Release(); }
        if (completed > 0) InstalledChanged?.Invoke();
        // The remaining count is the queue length after the pass, including packs that failed.
        return new PendingDeletionProcessResult(completed, _state.PendingDeletions.Count, problems);
    }

    /// <summary>
    /// Moves a pack's folders, then its sidecar manifests, into a fresh trash folder and records
    /// the result as the newest trash entry. Everything, including the save and InstalledChanged,
    /// runs under the gate. Any failure moves files back and restores the map and history before
    /// rethrowing.
    /// </summary>
    private async Task<TrashedModRecord> UninstallCoreAsync(
        long modId,
        string? localName,
        IReadOnlyList<string>? localDirectories,
        bool wasSubscribed,
        CancellationToken cancellationToken)
    {
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An untracked pack needs caller-supplied directories. A placeholder record is built
            // from them, and it is stored only if the moves succeed.
            var wasTracked = _state.InstalledMods.TryGetValue(modId, out var installed);
            if (!wasTracked)
            {
                // Directories are only de-duplicated here; the move loop validates them one by
                // one.
                var directories = (localDirectories ?? Array.Empty<string>())
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (directories.Count == 0)
                    throw new InvalidOperationException("QuavaDor could not identify this avatar pack's local folder.");
                installed = new InstalledModRecord
                {
                    ModId = modId,
                    Name = string.IsNullOrWhiteSpace(localName) ? "Local avatar pack" : localName.Trim(),
                    InstalledDirectories = directories,
                    InstalledAt = DateTimeOffset.UtcNow,
                };
            }
            if (installed is null) throw new InvalidOperationException("The avatar pack record is unavailable.");
            var modsRoot = Path.GetFullPath(_options.ModsDirectory).TrimEnd(Path.DirectorySeparatorChar);
            var trashRoot = Path.Combine(
                Path.GetDirectoryName(modsRoot)
                    ?? throw new InvalidOperationException("Mods directory has no parent."),
                ".quavador-trash",
                $"{modId}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}");
            // Uses the same trash layout as ProcessPendingDeletionsAsync.
            Directory.CreateDirectory(trashRoot);
            var moved = new List<TrashedDirectoryRecord>();
            var movedFiles = new List<TrashedFileRecord>();
            TrashedModRecord? stateRecord = null;
            try
            {
                for (var index = 0; index < installed.InstalledDirectories.Count; index++)
                {
                    // Cancellation is checked before each move, and a cancel after some moves is
                    // undone by the catch below.
                    cancellationToken.ThrowIfCancellationRequested();
                    var source = ValidateInstalledPath(installed.InstalledDirectories[index]);
                    if (!Directory.Exists(source)) continue;
                    var destination = Path.Combine(
                        trashRoot,
                        $"{index:D2}-{Path.GetFileName(source)}");
                    Directory.Move(source, destination);
                    moved.Add(new TrashedDirectoryRecord
                    {
                        OriginalPath = source,
                        TrashPath = destination,
                    });
                }
                // Discovered sidecars are matched against the folder paths as text, so the lookup
                // still works after the folders have just been moved.
                var sidecarFiles = (installed.Sharing?.SidecarManifestPaths ?? [])
                    .Concat(FindRegistrationSidecars(installed.InstalledDirectories))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                for (var index = 0; index < sidecarFiles.Length; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var source = ValidateInstalledFile(sidecarFiles[index]);
                    if (!File.Exists(source)) continue;
                    var destination = Path.Combine(
                        trashRoot,
                        $"manifest-{index:D2}-{Path.GetFileName(source)}");
                    File.Move(source, destination);
                    movedFiles.Add(new TrashedFileRecord
                    {
                        OriginalPath = source,
                        TrashPath = destination,
                    });
                }
                // This check comes after the sidecar moves, so when it throws, the catch moves
                // those sidecars back too.
                if (moved.Count == 0)
                    throw new DirectoryNotFoundException("No installed avatar-pack folders were found to remove.");
                var record = new TrashedModRecord
                {
                    Mod = installed,
                    Directories = moved,
                    Files = movedFiles,
                    WasSubscribed = wasSubscribed,
                };
                stateRecord = record;
                // The map and history change only after all moves succeed, and the save below
                // makes the change durable.
                _state.InstalledMods.Remove(modId);
                _state.TrashHistory.Add(record);
                if (_state.TrashHistory.Count > 20)
                    _state.TrashHistory.RemoveRange(0, _state.TrashHistory.Count - 20);
                await _stateStore.SaveAsync(_state, cancellationToken).ConfigureAwait(false);
                // Raised while the gate is still held.
                InstalledChanged?.Invoke();
                return record;
            }
            catch
            {
                // Puts the record back only if it was tracked before; a placeholder record for a
                // local pack is never added to state.
                if (wasTracked)
                    _state.InstalledMods[modId] = installed!;
                else
                    _state.InstalledMods.Remove(modId);
                // stateRecord is set only once the history entry exists, so a failed save or event
                // handler also removes that entry.
                if (stateRecord is not null) _state.TrashHistory.Remove(stateRecord);
                for (var index = moved.Count - 1; index >= 0; index--)
                {
                    var movedDirectory = moved[index];
                    if (Directory.Exists(movedDirectory.TrashPath) && !Directory.Exists(movedDirectory.OriginalPath))
                        Directory.Move(movedDirectory.TrashPath, movedDirectory.OriginalPath);
                }
                for (var index = movedFiles.Count - 1; index >= 0; index--)
                {
                    var movedFile = movedFiles[index];
                    if (File.Exists(movedFile.TrashPath) && !File.Exists(movedFile.OriginalPath))
                        File.Move(movedFile.TrashPath, movedFile.OriginalPath);
                }
                // Rethrows the original exception once the rollback is done.
                throw;
            }
        }
        finally
        {
            _stateGate.Release();
        }
    }

    /// <summary>
    /// Restores the newest trash entry: folders first, then sidecar files. Each trash path must
    /// come from a trash folder, and each target must lie inside the Mods directory.
    /// </summary>
    public async Task<InstalledModRecord> UndoLastUninstallAsync(CancellationToken cancellationToken = default)
    {
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var record = _state.TrashHistory.LastOrDefault()
                ?? throw new InvalidOperationException("There is no QuavaDor uninstall to undo.");
            // Refuses when an installed record with the same id exists.
            if (_state.InstalledMods.ContainsKey(record.Mod.ModId))
                throw new InvalidOperationException("That mod is already installed again.");
            var restored = new List<TrashedDirectoryRecord>();
            var restoredFiles = new List<TrashedFileRecord>();
            try
            {
                foreach (var directory in record.Directories)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var original = ValidateInstalledPath(directory.OriginalPath);
                    // A trash path may lie inside either of the two trash folder names that
                    // ValidateTrashPath accepts.
                    var trash = ValidateTrashPath(directory.TrashPath);
                    // An existing original or a missing trash copy aborts the restore, and the
                    // catch moves back whatever was already restored.
                    if (Directory.Exists(original))
                        throw new IOException("Cannot restore " + Path.GetFileName(original) + " because that folder already exists.");
                    if (!Directory.Exists(trash))
                        throw new DirectoryNotFoundException("Trash data is missing for " + record.Mod.Name + ".");
                    Directory.Move(trash, original);
                    restored.Add(new TrashedDirectoryRecord
                    {
                        OriginalPath = original,
                        TrashPath = trash,
                    });
                }
                foreach (var file in record.Files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var original = ValidateInstalledFile(file.OriginalPath);
                    var trash = ValidateTrashPath(file.TrashPath);
                    if (File.Exists(original))
                        throw new IOException("Cannot restore " + Path.GetFileName(original) + " because it already exists.");
                    if (!File.Exists(trash))
                        throw new FileNotFoundException("Trash sidecar data is missing.", trash);
                    File.Move(trash, original);
                    restoredFiles.Add(new TrashedFileRecord
                    {
                        OriginalPath = original,
                        TrashPath = trash,
                    });
                }
                // The stored record, including its FileId and Sharing data, becomes the installed
                // record again.
                _state.InstalledMods[record.Mod.ModId] = record.Mod;
                _state.TrashHistory.Remove(record);
                await _stateStore.SaveAsync(_state, cancellationToken).ConfigureAwait(false);
                InstalledChanged?.Invoke();
                return record.Mod;
            }
            catch
            {
                // The id was absent before (checked above), so removing it restores the previous
                // map.
                _state.InstalledMods.Remove(record.Mod.ModId);
                // Re-adds the entry if it was removed. Appending keeps it last, which is where it
                // was.
                if (!_state.TrashHistory.Contains(record)) _state.TrashHistory.Add(record);
                // Restored items go back to the trash newest first, and only when the trash slot
                // is free.
                for (var index = restored.Count - 1; index >= 0; index--)
                {
                    var item = restored[index];
                    if (Directory.Exists(item.OriginalPath) && !Directory.Exists(item.TrashPath))
                        Directory.Move(item.OriginalPath, item.TrashPath);
                }
                for (var index = restoredFiles.Count - 1; index >= 0; index--)
                {
                    var item = restoredFiles[index];
                    if (File.Exists(item.OriginalPath) && !File.Exists(item.TrashPath))
                        File.Move(item.OriginalPath, item.TrashPath);
                }
                throw;
            }
        }
        finally
        {
            _stateGate.Release();
        }
    }

    /// <summary>
    /// A completed job with a result is persisted in the background, and its DownloadChanged waits
    /// for that. Every other change is forwarded at once.
    /// </summary>
    private void OnJobChanged(DownloadJob job)
    {
        if (job.State == DownloadState.Completed && job.Result is not null)
        {
            // The task is discarded, so this handler returns without waiting for the save.
            _ = PersistCompletedJobAsync(job, job.Result);
        }
        else
        {
            DownloadChanged?.Invoke(job);
        }
    }

    /// <summary>
    /// Uses no cancellation token, so neither the gate wait nor the save can be cancelled.
    /// </summary>
    private async Task PersistCompletedJobAsync(DownloadJob job, TeldeTec.Downloads.InstalledModRecord result)
    {
        await _stateGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Converts the download result into the persisted record type. It replaces any earlier
            // record for this mod id, so a reinstall or update overwrites the previous FileId and
            // directories.
            _state.InstalledMods[result.ModId] = new InstalledModRecord
            {
                ModId = result.ModId,
                FileId = result.FileId,
                Name = result.Name,
                Version = result.Version,
                Md5 = result.Md5,
                InstalledDirectories = result.InstalledDirectories.ToList(),
                Sharing = result.Sharing,
                InstalledAt = DateTimeOffset.UtcNow,
            };
            await _stateStore.SaveAsync(_state).ConfigureAwait(false);
            // Both events fire after the save, while the gate is held.
            DownloadChanged?.Invoke(job);
            InstalledChanged?.Invoke();
        }
        finally
        {
            _stateGate.Release();
        }
    }

    /// <summary>
    /// Resolves a folder path and requires it to lie strictly inside the Mods directory,
    /// case-insensitively. With Mods at C:\G\Mods: C:\G\Mods\Pack passes; C:\G\ModsX\Pack fails
    /// because the prefix includes the separator; C:\G\Mods\ fails because after trimming it is the
    /// root itself.
    /// </summary>
    private string ValidateInstalledPath(string path)
    {
        var root = Path.GetFullPath(_options.ModsDirectory).TrimEnd(Path.DirectorySeparatorChar);
        // Relative inputs resolve against the process's current directory.
        var candidate = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("An installed-mod path falls outside BONELAB's Mods directory.");
        return candidate;
    }

    /// <summary>
    /// Works like ValidateInstalledPath but for registration files: the path must be under the Mods
    /// directory and end in .manifest. It is returned without trimming.
    /// </summary>
    private string ValidateInstalledFile(string path)
    {
        var root = Path.GetFullPath(_options.ModsDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var candidate = Path.GetFullPath(path);
        if (!candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetExtension(candidate), ".manifest", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A mod registration sidecar falls outside BONELAB's Mods directory.");
        return candidate;
    }

    /// <summary>
    /// Finds top-level .manifest files in the Mods directory whose root object's palletPath points
    /// inside one of the given package folders.
    /// </summary>
    private IReadOnlyList<string> FindRegistrationSidecars(IEnumerable<string> packageDirectories)
    {
        var packages = packageDirectories.Select(Path.GetFullPath).ToArray();
        var result = new List<string>();
        // Returns an empty list when the Mods directory does not exist.
        if (!Directory.Exists(_options.ModsDirectory)) return result;
        foreach (var candidate in Directory.EnumerateFiles(
            _options.ModsDirectory,
            "*.manifest",
            SearchOption.TopDirectoryOnly))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(candidate));
                var root = document.RootElement;
                // The root reference names the entry in objects to read, and a JSON null reference
                // falls back to the key 1.
                var rootReference = root.GetProperty("root").GetProperty("ref").GetString() ?? "1";
                var palletPath = root.GetProperty("objects").GetProperty(rootReference)
                    .GetProperty("palletPath").GetString();
                if (string.IsNullOrWhiteSpace(palletPath)) continue;
                var fullPallet = Path.GetFullPath(palletPath);
                // Compares path text with a trailing separator, case-insensitively, so Pack does
                // not match Pack2, and the folders need not exist.
                if (!packages.Any(package => fullPallet.StartsWith(
                    package.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))) continue;
                result.Add(candidate);
            }
            catch
            {
                // Never attach an unrelated or malformed manifest guess.
            }
        }
        return result;
    }

    /// <summary>
    /// Accepts only paths strictly inside one of two trash folder names beside the Mods directory,
    /// using the same prefix-plus-separator test as ValidateInstalledPath.
    /// </summary>
    private string ValidateTrashPath(string path)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(_options.ModsDirectory).TrimEnd(Path.DirectorySeparatorChar))
            ?? throw new InvalidOperationException("Mods directory has no parent.");
        var quavaDorTrash = Path.GetFullPath(Path.Combine(parent, ".quavador-trash"))
            .TrimEnd(Path.DirectorySeparatorChar);
        var legacyTrash = Path.GetFullPath(Path.Combine(parent, ".teldetec-trash"))
            .TrimEnd(Path.DirectorySeparatorChar);
        var candidate = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var inQuavaDor = candidate.StartsWith(quavaDorTrash + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase) && !string.Equals(candidate, quavaDorTrash, StringComparison.OrdinalIgnoreCase);
        var inLegacy = candidate.StartsWith(legacyTrash + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase) && !string.Equals(candidate, legacyTrash, StringComparison.OrdinalIgnoreCase);
        if (!inQuavaDor && !inLegacy)
            throw new InvalidDataException("A restore path falls outside QuavaDor Trash.");
        return candidate;
    }

    public void Dispose()
    {
        _downloads.JobChanged -= OnJobChanged;
        // The service owns the download manager, and the client too when it is disposable, so both
        // are disposed here.
        _downloads.Dispose();
        (_client as IDisposable)?.Dispose();
        _stateGate.Dispose();
    }
}
