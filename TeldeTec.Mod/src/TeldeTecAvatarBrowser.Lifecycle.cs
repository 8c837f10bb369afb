/*
 * Drives the open and close lifecycle of a wrist-projected menu, and feeds outside events such as
 * downloads, runtime status, equips, avatar reloads and scene changes into its view state. Every
 * open goes through OpenLauncher, which builds the UI, snaps it to the wrist and shows the hub.
 * Open and OpenSearch then swap the hub for the browser page. Closing has two phases: BeginClose
 * marks the lifecycle Closing, hides visuals and drops pending preview work, and FinalizeClose
 * deactivates the objects and raises Closed once. The event handlers update the shared caches
 * keyed by mod id or barcode, then call RefreshEntries and redraw the visible page.
 */
using System.Collections.Concurrent;
using TeldeTec.Avatars;
using TeldeTec.Downloads;
using TeldeTec.Interaction;
using TeldeTec.Models;
using TeldeTec.Mod;
using TeldeTec.Persistence;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : System.IDisposable
{
    private readonly List<TouchButton> _buttons = new();
    private readonly Dictionary<int, TouchButton> _touchCaptures = new();
    private readonly HashSet<int> _activeProbeIds = new();
    private readonly List<int> _staleCaptureIds = new(2);
    /// <summary>
    /// Shared provider instance, so its cached probes are dropped with Invalidate whenever avatars
    /// reload or the scene changes.
    /// </summary>
    private readonly TeldeTecFingertipProbeProvider _fingertips = TeldeTecFingertipProbeProvider.Shared;
    private readonly Dictionary<long, TeldeTec.Models.ModIoMod> _onlineMods = new();
    /// <summary>
    /// Holds the latest job per mod id; OnDownloadChanged overwrites the entry on every state
    /// change.
    /// </summary>
    private readonly Dictionary<long, TeldeTec.Downloads.DownloadJob> _jobs = new();
    private readonly Dictionary<long, IReadOnlyList<System.Guid>> _downloadBatches = new();
    /// <summary>
    /// These three barcode-keyed caches ignore case and are all cleared together whenever any mod's
    /// avatars change.
    /// </summary>
    private readonly Dictionary<string, AvatarPreviewMetrics> _previewMetrics = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AvatarPreviewRouteMetadata> _previewRoutes = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, AvatarRigValidationResult> _rigValidations = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly TabletKeyboardBuffer _keyboard = new();
    private readonly LookAwayDismissal _promptDismissal = new();
    private readonly FocusedResultCursor _cursor = new();
    private readonly FourRowPageCursor _packCursor = new();
    private readonly PresentationGeneration _artworkGeneration = new();
    private readonly ErrorLogThrottle _runtimeErrorThrottle = new();
    /// <summary>
    /// The rearm gate is built with a clear time of 0.1 seconds.
    /// </summary>
    private readonly SurfaceInputRearmGate _inputRearm = new(clearSeconds: 0.1d);
    private readonly InstalledPackFocus _installedFocus = new();
    private readonly TeldeTecForearmProjectionAnchorProvider _projectionAnchors = new();
    /// <summary>
    /// Mod ids leave this set once their job reaches Completed, Failed or Cancelled.
    /// </summary>
    private readonly HashSet<long> _startingDownloads = new();
    private readonly List<PackRow> _packRows = new();
    private readonly List<UnityEngine.Mesh> _ownedPreviewMeshes = new();
    private readonly List<TouchButton> _fusionPlayerRows = new(4);
    private readonly List<UnityEngine.UI.RawImage> _fusionPlayerImages = new(4);
    /// <summary>
    /// These two arrays have fixed length 4, matching the initial capacity of the player row and
    /// image lists above.
    /// </summary>
    private readonly int[] _fusionPlayerImageGenerations = new int[4];
    private readonly long[] _fusionPlayerImageModIds = new long[4];
    private readonly Dictionary<ButtonIconKind, UnityEngine.Sprite> _buttonIconSprites = new();
    private readonly List<UnityEngine.Texture2D> _buttonIconTextures = new();
    private readonly UnityEngine.RaycastHit[] _portalRayHits = new UnityEngine.RaycastHit[12];
    private readonly PortalTraversalGuard _portalEntranceGuard = new();
    private readonly PortalTraversalGuard _portalExitGuard = new();
    private readonly List<PortalDestinationEntry> _portalLevels = new();
    private readonly List<PortalDestinationEntry> _installedPortalLevels = new();
    private readonly List<FusionServerEntry> _fusionServers = new();
    private readonly List<TouchButton> _fusionServerRows = new();
    private readonly List<UnityEngine.UI.RawImage> _fusionServerRowArtwork = new();
    /// <summary>
    /// These two fixed four-slot arrays are indexed alongside the server row artwork.
    /// </summary>
    private readonly string[] _fusionServerRowArtworkCodes = new string[4];
    private readonly int[] _fusionServerRowArtworkGenerations = new int[4];
    private readonly Dictionary<string, Il2CppSLZ.Marrow.Warehouse.LevelCrate> _portalLevelCrates = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<long, TeldeTec.Models.ModIoMod> _portalOnlineMods = new();
    private string _selectedPortalLevelBarcode = string.Empty;
    private string _portalLevelQuery = string.Empty;
    private string _selectedFusionServerCode = string.Empty;
    private string _fusionServerCodeInput = string.Empty;
    private string _fusionServerArtworkCode = string.Empty;
    /// <summary>
    /// Barcodes compare case-insensitively, like the other barcode-keyed collections here.
    /// </summary>
    private readonly HashSet<string> _portalLevelBarcodesBeforeDownload = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly List<OsControlRow> _codeModRows = new(4);
    private readonly List<CodeModSnapshot> _codeModItems = new();
    private readonly List<LoadedCodeModSnapshot> _loadedCodeMods = new();
    /// <summary>
    /// ConcurrentQueue lets producers on other threads enqueue SDK open requests and notifications
    /// without extra locking.
    /// </summary>
    private readonly ConcurrentQueue<string> _sdkOpenRequests = new();
    private readonly ConcurrentQueue<SdkNotification> _sdkNotifications = new();
    /// <summary>
    /// Each mini-map buffer holds MiniMapTextureSize squared elements, one per texel of the square
    /// texture.
    /// </summary>
    private readonly UnityEngine.Color[] _miniMapPixels = new UnityEngine.Color[MiniMapTextureSize * MiniMapTextureSize];
    private readonly float[] _miniMapHeights = new float[MiniMapTextureSize * MiniMapTextureSize];
    private readonly Vector3[] _miniMapNormals = new Vector3[MiniMapTextureSize * MiniMapTextureSize];
    private readonly byte[] _miniMapCellState = new byte[MiniMapTextureSize * MiniMapTextureSize];
    private readonly List<MiniMapPeerVisual> _miniMapPeerVisuals = new(16);
    private readonly List<UnityEngine.GameObject> _miniMapPortalDots = new(2);
    private readonly List<SpawnableEntry> _spawnableEntries = new();
    private readonly List<SpawnableEntry> _spawnableCatalog = new();
    private readonly Dictionary<string, Il2CppSLZ.Marrow.Warehouse.SpawnableCrate> _spawnableCrates = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly UnityEngine.RaycastHit[] _miniMapHits = new UnityEngine.RaycastHit[12];
    private readonly UnityEngine.RaycastHit[] _spawnPointerHits = new UnityEngine.RaycastHit[16];
    private readonly List<UnityEngine.GameObject> _spawnedObjects = new(32);
    private readonly TeldeTec.Interaction.WristOsRouter _osRouter = new();
    private readonly FusionMiniMapBridge _miniMapFusion = new();
    private readonly List<FusionMiniMapPeer> _miniMapPeers = new(16);
    private readonly List<UnityEngine.Renderer> _miniMapSuppressedRenderers = new(64);
    /// <summary>
    /// These lists start as empty arrays, not null, so counts and LINQ calls work before the first
    /// refresh.
    /// </summary>
    private IReadOnlyList<ReflectedManagerControl> _managerControlCache = System.Array.Empty<ReflectedManagerControl>();
    private IReadOnlyList<TeldeTec.Avatars.AvatarEntry> _entries = System.Array.Empty<TeldeTec.Avatars.AvatarEntry>();
    private IReadOnlyList<TeldeTec.Avatars.AvatarEntry> _mergedEntries = System.Array.Empty<TeldeTec.Avatars.AvatarEntry>();
    private IReadOnlyList<TeldeTec.Avatars.AvatarEntry> _onlineEntries = System.Array.Empty<TeldeTec.Avatars.AvatarEntry>();
    private IReadOnlyList<AvatarPackEntry> _packs = System.Array.Empty<AvatarPackEntry>();
    private UnityEngine.Quaternion _dragRotationOffset = UnityEngine.Quaternion.identity;
    private float _dragTrackingLostAt = -1f;
    private string _loadedPreviewBarcode = string.Empty;
    private string _requestedPreviewBarcode = string.Empty;
    private string _query = string.Empty;
    private string _selectedIdentity = string.Empty;
    private string _trashConfirmIdentity = string.Empty;
    private string _latestSdkNotification = string.Empty;
    private string _codeModQuery = string.Empty;
    private string _spawnableQuery = string.Empty;
    private string _lastCodeModCatalogSignature = string.Empty;
    private int _lastProgressPercent = -1;
    private AvatarBrowserViewState _viewState = AvatarBrowserViewState.Library;
    private AvatarBrowserViewState _viewStateBeforeKeyboard = AvatarBrowserViewState.Library;
    private string _sharingRetryBarcode = string.Empty;
    private string _carouselIdentity = string.Empty;
    /// <summary>
    /// Starts as a fully stable, fully visible progress; BeginClose overwrites it with whatever is
    /// visible when closing starts.
    /// </summary>
    private HologramDashboardProgress _closeVisualStart = new(
        HologramProjectionPhase.Stable,
        1f,
        1f,
        1f,
        1f,
        1f,
        true);
    /// <summary>
    /// OnSceneChanged replaces this with the normalized key of the new scene.
    /// </summary>
    private string _compassSceneKey = "unknown-scene";
    /// <summary>
    /// OnSceneChanged resets this to -1 together with marking the compass heading invalid.
    /// </summary>
    private int _lastCompassDegree = -1;
    private int _spawnableManifestCount = -1;
    private float _spawnPlacementDistance = 1.5f;
    private int _lastMiniMapDegree = -1;
    private int _lastMiniMapPeerCount = -1;

    /// <summary>
    /// Raised only by FinalizeClose, and only when BeginClose has set the pending flag, so at most
    /// once per close.
    /// </summary>
    public event System.Action Closed;

    /// <summary>
    /// Only stores dependencies and binds delegates; no Unity objects are created until EnsureBuilt
    /// runs in OpenLauncher.
    /// </summary>
    public TeldeTecAvatarBrowser(
        TeldeTecService service,
        TeldeTecRuntime runtime,
        TeldeTecThumbnailCache thumbnails,
        ConcurrentQueue<System.Action> mainThread,
        TeldeTecPreferences preferences,
        bool constrainedRendering,
        MelonLogger.Instance log,
        LobbyAvatarSharingBridge sharing = null)
    {
        _service = service;
        _runtime = runtime;
        _thumbnails = thumbnails;
        _mainThread = mainThread;
        _preferences = preferences;
        _constrainedRendering = constrainedRendering;
        _log = log;
        // When no sharing bridge is passed in, a new one is created with the same logger, so
        // _sharing is never null afterwards.
        _sharing = sharing ?? new LobbyAvatarSharingBridge(log);
        // Bind optional interaction delegates once. These pieces touch only
        // TeldeTec-owned UI and Unity geometry; their cost should never allocate
        // into an always-on player-rig or contact loop.
        _projectionTickAction = TickProjectionStage;
        _projectionRecoveryAction = RecoverProjectionStage;
        _touchTickAction = TickTouchStage;
        _touchRecoveryAction = ResetTouchButtons;
        _installationFocusTickAction = UpdateInstalledPackFocus;
        _previewTickAction = ProcessPendingPreview;
        _previewRecoveryAction = RecoverPreviewStage;
        _downloadTickAction = UpdateDownloadProgress;
        _sharingTickAction = TickSharingRegistration;
        _compassTickAction = TickCompass;
        _portalStateReceiver = ReceivePortalState;
        _portalRemoveReceiver = ReceivePortalRemoval;
    }

    /// <summary>
    /// IsOpen reports only the browser page, so it is false while just the hub is showing;
    /// IsLauncherOpen reports the root.
    /// </summary>
    public bool IsOpen => _browser != null && _browser.activeSelf;
    public bool IsLauncherOpen => _root != null && _root.activeSelf;
    public bool IsClosing => _lifecycle == HologramDashboardLifecycle.Closing;
    public string Query => _query;

    /// <summary>
    /// Shared entry point for every open: if EnsureBuilt leaves the root, hub or browser missing,
    /// the call does nothing at all.
    /// </summary>
    public void OpenLauncher()
    {
        EnsureBuilt();
        if (_root == null || _hub == null || _browser == null)
        {
            return;
        }

        // The cached wrist pose is marked invalid before FollowWrist(immediate: true) so the menu
        // snaps to the current wrist and doesn't ease in from an old pose.
        _wristLocalPoseValid = false;
        FollowWrist(immediate: true);
        _root.SetActive(true);
        if (_launcher != null)
        {
            // The separate launcher object stays hidden; the hub is the first page shown.
            _launcher.SetActive(false);
        }

        _hub.SetActive(true);
        _browser.SetActive(false);
        _hologramCarousel?.SetVisible(false);
        _viewState = AvatarBrowserViewState.Hub;
        // Every open resets the OS router to its home screen and clears any look-away prompt
        // state.
        _osRouter.ShowHome();
        _promptDismissal.Reset();
        RefreshEntries();
        StartHologramProjection();
        // Hub controls are held back for the projection animation: opened at time 10.0 they accept
        // input from 10.55, or at once when reduced motion is on.
        _hubControlsReadyAt = Time.unscaledTime + (_preferences.ReducedMotion ? 0f : 0.55f);
        RequireInputRearm();
        _log.Msg("QuavaDor compact module hub projection opened.");
    }

    /// <summary>
    /// Builds on OpenLauncher, so the hub setup, wrist snap and input rearm all happen first, and
    /// then the browser page replaces the hub.
    /// </summary>
    public void Open()
    {
        OpenLauncher();
        if (_browser == null)
        {
            return;
        }

        if (_launcher != null)
        {
            _launcher.SetActive(false);
        }

        if (_hub != null)
        {
            _hub.SetActive(false);
        }

        _browser.SetActive(true);
        // Projection starts again here because OpenLauncher began it while the hub was the active
        // page.
        StartHologramProjection();
        // A plain open resets the search text, the downloads-only filter and the pack filter.
        _query = string.Empty;
        _downloadsOnly = false;
        _selectedPackId = null;
        // The scope comes from the startup mode preference and the last remembered scope, and is
        // also saved as the scope to return to after a search.
        _scope = AvatarBrowseStartup.Resolve(
            _preferences.AvatarBrowserStartupMode,
            _preferences.LastAvatarBrowseScope);
        _scopeBeforeSearch = _scope;
        _viewState = AvatarBrowserViewState.Library;
        RememberScope();
        RefreshEntries();
        ShowScopePage();
    }

    /// <summary>
    /// Unlike Open, this keeps the current query, downloads-only filter and view state, and ends by
    /// opening the keyboard.
    /// </summary>
    public void OpenSearch()
    {
        OpenLauncher();
        if (_browser == null)
        {
            return;
        }

        if (_launcher != null)
        {
            _launcher.SetActive(false);
        }

        if (_hub != null)
        {
            _hub.SetActive(false);
        }

        _browser.SetActive(true);
        StartHologramProjection();
        _selectedPackId = null;
        _scope = AvatarBrowseStartup.Resolve(
            _preferences.AvatarBrowserStartupMode,
            _preferences.LastAvatarBrowseScope);
        _scopeBeforeSearch = _scope;
        RefreshEntries();
        OpenKeyboard();
    }

    public void Close()
    {
        BeginClose(_preferences.ReducedMotion);
    }

    /// <summary>
    /// Starts the close. With immediate false, only the Closing state and the hide animation begin
    /// here, and FinalizeClose is not called.
    /// </summary>
    private void BeginClose(bool immediate)
    {
        // A second Close while Hidden or already Closing is ignored, so the close start time and
        // captured visual progress are not reset.
        if (_lifecycle is HologramDashboardLifecycle.Hidden or HologramDashboardLifecycle.Closing)
        {
            return;
        }

        if (_previewHeld)
        {
            // A held preview is released without equipping, even if it is at the chest.
            EndPreviewDrag(equipIfAtChest: false);
        }

        CancelSpawnPlacement();
        _osRouter.BeginClose();
        ResetTouchButtons();
        ResetTrashConfirmation();
        CancelPendingSharingRegistration();
        // Captured before the lifecycle switches to Closing, so the close starts from the progress
        // that is actually on screen.
        _closeVisualStart = CurrentVisibleProgress();
        _lifecycle = HologramDashboardLifecycle.Closing;
        _lifecycleStartedAt = Time.unscaledTime;
        _closeNotificationPending = true;
        _hologramProjection?.Hide(immediate);
        _chestEquipGuide?.Hide(immediate: true);
        // Advancing both generation counters and clearing the requested barcode and pending avatar
        // detach any artwork or preview still being prepared.
        _artworkGeneration.Next();
        _previewGeneration++;
        _requestedPreviewBarcode = string.Empty;
        _pendingPreviewAvatar = null;
        _promptDismissal.Reset();
        if (immediate)
        {
            FinalizeClose();
        }
    }

    /// <summary>
    /// Deactivates every page and clears the loaded-preview state; it can run on its own but only
    /// raises Closed when BeginClose left the pending flag set.
    /// </summary>
    private void FinalizeClose()
    {
        if (_root != null)
        {
            _root.SetActive(false);
        }

        if (_browser != null)
        {
            _browser.SetActive(false);
        }

        if (_launcher != null)
        {
            _launcher.SetActive(false);
        }

        if (_hub != null)
        {
            _hub.SetActive(false);
        }

        if (_previewShell != null)
        {
            _previewShell.SetActive(false);
        }

        _hologramCarousel?.SetVisible(false);
        _hologramProjection?.Hide(immediate: true);
        _loadedPreviewBarcode = string.Empty;
        _previewReady = false;
        _previewInteractionReady = false;
        _lifecycle = HologramDashboardLifecycle.Hidden;
        if (!_closeNotificationPending)
        {
            return;
        }

        // The flag is cleared before Closed fires, so a handler that reacts cannot trigger a
        // second notification.
        _closeNotificationPending = false;
        Closed?.Invoke();
    }

    /// <summary>
    /// Forces the browser page visible at full alpha whatever the lifecycle state, then applies the
    /// search.
    /// </summary>
    public void SetQuery(string value)
    {
        if (_canvasGroup != null)
        {
            _canvasGroup.alpha = 1f;
        }

        if (_root != null)
        {
            _root.SetActive(true);
        }

        if (_launcher != null)
        {
            _launcher.SetActive(false);
        }

        if (_hub != null)
        {
            _hub.SetActive(false);
        }

        if (_browser != null)
        {
            _browser.SetActive(true);
        }

        // Null becomes empty and whitespace is trimmed, so "  knight " becomes "knight", a
        // 6-character query that selects SearchResults.
        _query = value?.Trim() ?? string.Empty;
        _downloadsOnly = false;
        // Online results from an earlier search are dropped at once so they never mix with the new
        // query's local results.
        _onlineEntries = System.Array.Empty<AvatarEntry>();
        _viewState = _query.Length == 0
            ? AvatarBrowserViewState.Library
            : AvatarBrowserViewState.SearchResults;
        // Only the query length is logged, never its text.
        _log.Msg($"Avatar search submitted ({_query.Length} characters). Query text is not logged.");
        RefreshEntries();
        // An empty query returns to the scope page. A non-empty one forces the AllInstalled scope and
        // clears the pack filter, then refreshes a second time so the results use that scope.
        if (_query.Length == 0)
        {
            ShowScopePage();
        }
        else
        {
            _scope = AvatarBrowseScope.AllInstalled;
            _selectedPackId = null;
            RefreshEntries();
            ShowDetailPage();
        }

        // Every call bumps the search generation, empty queries included, and the new value goes
        // to SearchOnlineAsync with the query.
        int generation = ++_searchGeneration;
        // The online search runs only for a non-empty query when the service reports mod.io ready;
        // otherwise only local results show.
        if (_query.Length == 0 || !_service.ModIoReady)
        {
            return;
        }

        SetStatus("Searching BONELAB mod.io…", Cyan);
        SearchOnlineAsync(_query, generation);
    }

    public void Refresh()
    {
        RefreshEntries();
        RefreshVisiblePage();
    }

    /// <summary>
    /// Unknown identities are ignored. The match ignores case, and the stored identity takes the
    /// entry's own casing.
    /// </summary>
    public void Select(string identity)
    {
        AvatarEntry entry = _entries.FirstOrDefault(item => string.Equals(
            item.Identity,
            identity,
            System.StringComparison.OrdinalIgnoreCase));
        if (entry == null)
        {
            return;
        }

        _selectedIdentity = entry.Identity;
        // Keeps the focused-result cursor on the selected entry's index within the current entry
        // count.
        _cursor.Keep(_entries.Count, IndexOf(entry.Identity));
        ShowDetailPage();
        RefreshSelection(entry);
    }

    /// <summary>
    /// Each update replaces the stored job for that mod id before any checks, so later lookups
    /// always see the newest state.
    /// </summary>
    public void OnDownloadChanged(TeldeTec.Downloads.DownloadJob job)
    {
        _jobs[job.Mod.Id] = job;
        if (job.State == DownloadState.Failed)
        {
            // A job with no error text is logged with a generic failure message.
            _log.Warning($"QuavaDor download failed: {Readable(job.Error ?? "Unknown download failure.")}");
        }
        else if (job.State == DownloadState.Completed)
        {
            _log.Msg("QuavaDor download and safe installation completed.");
        }

        // The downloads page redraws only while it is visible.
        if (_downloadsPage?.activeSelf == true)
        {
            RefreshDownloadsPage();
        }

        if (job.State is DownloadState.Completed or DownloadState.Failed or DownloadState.Cancelled)
        {
            _startingDownloads.Remove(job.Mod.Id);
        }

        // A completed download advances the installed-pack focus only when the focus is active and
        // targets this mod; it records the time and any installed directories (null when there is
        // no Result).
        if (job.State == DownloadState.Completed && _installedFocus.Active && _installedFocus.ModId == job.Mod.Id)
        {
            _installedFocus.MarkDownloaded(job.Mod.Id, Time.unscaledTime, job.Result?.InstalledDirectories);
            _log.Msg("Downloaded root pack completed; waiting for its runtime avatar crates.");
        }
        else if (job.State is DownloadState.Failed or DownloadState.Cancelled &&
                 _installedFocus.ModId == job.Mod.Id)
        {
            _installedFocus.Clear();
        }

        RefreshEntries();
        // The view state changes only when the selected entry belongs to this mod; any
        // non-terminal state shows as Downloading.
        if (Selected()?.ModId == job.Mod.Id)
        {
            _viewState = job.State switch
            {
                DownloadState.Failed => AvatarBrowserViewState.Error,
                DownloadState.Completed => AvatarBrowserViewState.PreparingPreview,
                DownloadState.Cancelled => AvatarBrowserViewState.Result,
                _ => AvatarBrowserViewState.Downloading,
            };
            RefreshVisiblePage();
        }
    }

    /// <summary>
    /// Status lines are ignored while the browser page is hidden or when they are blank.
    /// </summary>
    public void OnRuntimeStatusChanged(string status)
    {
        if (_browser?.activeSelf != true || string.IsNullOrWhiteSpace(status))
        {
            return;
        }

        // Failure words are checked first, so "sharing failed" shows red, not cyan; other text
        // with "sharing" is cyan, and everything else green.
        bool failure = status.Contains("failed", System.StringComparison.OrdinalIgnoreCase) ||
                       status.Contains("could not", System.StringComparison.OrdinalIgnoreCase) ||
                       status.Contains("rejected", System.StringComparison.OrdinalIgnoreCase);
        SetStatus(
            status,
            failure
                ? Red
                : status.Contains("sharing", System.StringComparison.OrdinalIgnoreCase)
                    ? Cyan
                    : Green);
    }

    /// <summary>
    /// Only a successful equip of the currently selected barcode updates the height label, in green
    /// when the cached metrics are valid and red otherwise.
    /// </summary>
    public void OnEquipFinished(TeldeTecAvatar avatar, bool success)
    {
        if (!success ||
            !string.Equals(Selected()?.Barcode, avatar.Barcode, System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (_previewMetrics.TryGetValue(avatar.Barcode, out AvatarPreviewMetrics metrics))
        {
            SetHeight(metrics.HeightDisplayText, metrics.Valid ? Green : Red);
        }
    }

    /// <summary>
    /// Clears the preview, route and rig caches for all mods, not only modId, since cached crates
    /// may no longer match.
    /// </summary>
    public void OnAvatarsChanged(long modId, IReadOnlyList<TeldeTecAvatar> avatars)
    {
        _previewMetrics.Clear();
        _previewRoutes.Clear();
        _rigValidations.Clear();
        // When the loaded preview belongs to the reloaded avatars, all preview state resets so it
        // is rebuilt from the new crates.
        if (avatars.Any(avatar => string.Equals(avatar.Barcode, _loadedPreviewBarcode, System.StringComparison.OrdinalIgnoreCase)))
        {
            _loadedPreviewBarcode = string.Empty;
            _requestedPreviewBarcode = string.Empty;
            _pendingPreviewAvatar = null;
            _previewReady = false;
            _previewInteractionReady = false;
            _previewVisualSource = AvatarPreviewVisualSource.Unavailable;
        }

        _fingertips.Invalidate();
        _projectionAnchors.Invalidate();
        _hologramProjection?.BeginTrackingGrace();
        RefreshEntries();
        // When the installed-pack focus binds to these barcodes, the browser jumps straight to
        // that pack's detail page with equip ready.
        if (_installedFocus.TryBind(modId, avatars.Select(avatar => avatar.Barcode)))
        {
            _selectedPackId = modId;
            _query = string.Empty;
            _onlineEntries = System.Array.Empty<AvatarEntry>();
            _downloadsOnly = false;
            // Runtime avatars for the mod are used when there are any; otherwise the list passed
            // in is used, sorted by name ignoring case.
            IReadOnlyList<TeldeTecAvatar> exact = _runtime.GetAvatars(modId);
            _entries = (exact.Count > 0 ? exact : avatars)
                .Select(avatar => avatar.ToEntry())
                .OrderBy(entry => entry.AvatarName, System.StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The selected entry is the one whose barcode matches the focus's selected barcode,
            // compared ignoring case.
            _selectedIdentity = _entries
                .First(entry => string.Equals(
                    entry.Barcode,
                    _installedFocus.SelectedBarcode,
                    System.StringComparison.OrdinalIgnoreCase))
                .Identity;
            _cursor.Keep(_entries.Count, IndexOf(_selectedIdentity));
            ShowDetailPage();
            SetStatus("Downloaded - ready to equip", Green);
            _log.Msg($"Downloaded avatar pack bound to {avatars.Count} runtime crate{(avatars.Count == 1 ? string.Empty : "s")}; Equip is ready.");
            return;
        }

        // A selected entry of this mod that has no barcode yet is moved to the first newly loaded
        // avatar, then the entries are rebuilt.
        if (avatars.Count > 0 &&
            Selected()?.ModId == modId &&
            string.IsNullOrWhiteSpace(Selected()?.Barcode))
        {
            _selectedIdentity = avatars[0].ToEntry().Identity;
            RefreshEntries();
        }

        RefreshVisiblePage();
    }

    /// <summary>
    /// Resets scene-bound state: compass heading and last degree, wrist pose, probe and anchor
    /// caches, and touch captures.
    /// </summary>
    public void OnSceneChanged(string sceneName = "")
    {
        _compassSceneKey = NormalizeSceneKey(sceneName);
        _compassHeadingValid = false;
        _lastCompassDegree = -1;
        RefreshCompassCalibrationLabel();
        _fingertips.Invalidate();
        _projectionAnchors.Invalidate();
        _wristLocalPoseValid = false;
        _hologramProjection?.BeginTrackingGrace();
        ResetTouchButtons();
        OnWristOsSceneChanged();
        // Before the UI is built there is no preview to reset, so only the scene-level state above
        // changes.
        if (_root == null)
        {
            return;
        }

        // The preview shell is rebuilt when RequiresRebuild says so from whether the shell and
        // fallback still exist; if that fails, the preview state is left as it was.
        if (!EnsurePreviewShell(
                PreviewShellRecovery.RequiresRebuild(_previewShell != null, _previewFallback != null)))
        {
            return;
        }

        ClearPreviewModel();
        _loadedPreviewBarcode = string.Empty;
        _requestedPreviewBarcode = string.Empty;
        _pendingPreviewAvatar = null;
        _previewReady = false;
        _previewInteractionReady = false;
        _previewVisualSource = AvatarPreviewVisualSource.Unavailable;
        // The focused result redraws only while the detail page is showing.
        if (_detailPage?.activeSelf == true)
        {
            RefreshFocusedResult();
        }
    }
}
