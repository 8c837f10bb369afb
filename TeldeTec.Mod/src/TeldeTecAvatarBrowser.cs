/*
 * Holds the shared state of the wrist avatar browser and its wrist OS apps: the injected services
 * and preferences, the per-tick delegates, the page objects and text widgets, and the fields that
 * track preview dragging, downloads, Fusion sharing, portals, minimap capture and the mod app
 * catalog. Apart from the two theme colors at the end, it holds no logic. The methods of the class
 * read and write these fields across its partial parts. In the wrist OS part, ShowWristOsPage and
 * the two Hide methods toggle the page objects, and TickWristOs checks which of them is active to
 * decide what to tick. BackCodeMods, ToggleCodeModCommunity and RefreshCodeMods share the SDK,
 * legacy BoneMenu, catalog mode and page index fields, so a change to one of these has to keep the
 * others consistent.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using TeldeTec.Avatars;
using TeldeTec.Downloads;
using TeldeTec.Interaction;
using TeldeTec.Persistence;
using BoneLib;
using BoneLib.Notifications;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using LabFusion;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using QuavaDor.SDK;
using Il2CppTMPro;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : IDisposable
{
    private const float ChestRadius = 0.22f;
    private readonly TeldeTecService _service;
    private readonly TeldeTecRuntime _runtime;
    private readonly TeldeTecThumbnailCache _thumbnails;
    private readonly ConcurrentQueue<Action> _mainThread;
    private readonly TeldeTecPreferences _preferences;
    private readonly bool _constrainedRendering;
    private readonly MelonLogger.Instance _log;
    private readonly LobbyAvatarSharingBridge _sharing;
    /// <summary>
    /// The per-tick, recovery and receiver delegates are readonly fields built once in the
    /// constructor, so each registration and later removal uses the same delegate instance.
    /// </summary>
    private readonly Action _projectionTickAction;
    private readonly Action _projectionRecoveryAction;
    private readonly Action _touchTickAction;
    private readonly Action _touchRecoveryAction;
    private readonly Action _installationFocusTickAction;
    private readonly Action _previewTickAction;
    private readonly Action _previewRecoveryAction;
    private readonly Action _downloadTickAction;
    private readonly Action _sharingTickAction;
    private readonly Action _compassTickAction;
    /// <summary>
    /// TickWristOs passes this and the remove receiver to FusionPortalBridge.Attach on each tick,
    /// so the same two instances are handed over again every time.
    /// </summary>
    private readonly Action<PortalLinkState> _portalStateReceiver;
    private readonly Action<int> _portalRemoveReceiver;
    /// <summary>
    /// ShowWristOsPage does nothing while this or _browser is null. Otherwise it activates this
    /// root and the browser and switches the hub off.
    /// </summary>
    private GameObject _root;
    private GameObject _launcher;
    /// <summary>
    /// The OS status line is rewritten only while this object is active. Opening any wrist OS page
    /// through ShowWristOsPage deactivates it.
    /// </summary>
    private GameObject _hub;
    private GameObject _browser;
    private GameObject _canvasRoot;
    /// <summary>
    /// This and the next eight pages, through the compass page, are the set that HideStandardPages
    /// switches off before a wrist OS page is shown. A new standard page has to be added there too,
    /// or it stays visible under the app page.
    /// </summary>
    private GameObject _packPage;
    private GameObject _detailPage;
    private GameObject _optionsPage;
    private GameObject _watchPlacementPage;
    private GameObject _downloadsPage;
    private GameObject _packOptionsPage;
    private GameObject _keyboardPage;
    private GameObject _deletePage;
    private GameObject _compassPage;
    private GameObject _denseGlassChrome;
    private GameObject _denseGlassBackground;
    private GameObject _denseGlassOverlay;
    /// <summary>
    /// The wrist pose fields below it hold meaningful values only while this flag is true.
    /// </summary>
    private bool _wristLocalPoseValid;
    private int _wristLocalHandId;
    private Vector3 _wristLocalPosition;
    private float _wristLocalHeightRatio;
    private float _wristLocalWatchScale;
    private float _wristLocalOutwardOffset;
    private float _wristLocalFingerOffset;
    private GameObject _leftArcWing;
    private GameObject _rightArcWing;
    private GameObject _metadataArc;
    private CanvasGroup _canvasGroup;
    private TMP_Text _packTitle;
    private TMP_Text _packStatus;
    private TMP_Text _packPosition;
    private TMP_Text _packSearchText;
    private TMP_Text _sortText;
    private TMP_Text _wristText;
    private TMP_Text _scaleText;
    private TMP_Text _motionText;
    private TMP_Text _themeText;
    private TMP_Text _clockText;
    private TMP_Text _startingViewText;
    private TMP_Text _watchForearmText;
    private TMP_Text _scopeText;
    private TMP_Text _downloadsSummary;
    private TMP_Text _deleteTitle;
    private TMP_Text _deleteDetails;
    private TMP_Text _keyboardText;
    private TMP_Text _keyboardTitle;
    private TMP_Text _keyboardShiftText;
    private TMP_Text _searchText;
    private TMP_Text _compassHeadingText;
    private TMP_Text _compassCalibrationText;
    private RectTransform _compassNeedle;
    private RectTransform _compassDecorRing;
    private TMP_Text _positionText;
    private TMP_Text _selectedName;
    private TMP_Text _creatorText;
    private TMP_Text _modText;
    private TMP_Text _statusText;
    private TMP_Text _heightText;
    private GameObject _heightRuler;
    private GameObject _progressRoot;
    private RectTransform _progressFill;
    private TMP_Text _progressText;
    private TMP_Text _actionLabel;
    private Image _actionPanel;
    private TouchButton _trashButton;
    private RawImage _centralArtwork;
    private Texture2D _placeholderTexture;
    private Texture2D _roundedTexture;
    private Sprite _roundedSprite;
    private TeldeTecForearmProjection _hologramProjection;
    private TeldeTecHologramCarousel _hologramCarousel;
    private TeldeTecChestEquipGuide _chestEquipGuide;
    private TouchButton _actionButton;
    private GameObject _previewShell;
    private GameObject _previewFallback;
    private GameObject _previewModel;
    private TeldeTecAvatar _previewAvatar;
    private TeldeTecAvatar _pendingPreviewAvatar;
    private float _previewLoadAt;
    private bool _previewReady;
    private bool _previewInteractionReady;
    private AvatarPreviewVisualSource _previewVisualSource;
    private bool _previewHeld;
    private Hand _dragHand;
    private bool _dragIsLeft;
    private bool _dragUsesPinch;
    private Vector3 _dragLocalOffset;
    private bool _dragWasInsideChest;
    private bool _previewReturning;
    private float _returnStarted;
    private Vector3 _returnFrom;
    private Quaternion _returnRotation;
    private int _previewGeneration;
    private int _searchGeneration;
    private bool _downloadsOnly;
    private bool _deleteReturnToPackPage;
    private bool _trashInProgress;
    /// <summary>
    /// Null means no pack is selected, as distinct from any real pack id.
    /// </summary>
    private long? _selectedPackId;
    private AvatarPackSort _packSort;
    private AvatarBrowseScope _scope;
    private AvatarBrowseScope _scopeBeforeSearch;
    private Guid _progressJobId;
    private double _displayedProgress;
    private double _targetProgress;
    /// <summary>
    /// Null until a download state has been seen, so the first state that arrives always counts as
    /// a change.
    /// </summary>
    private AvatarDownloadState? _lastProgressState;
    private bool _disposed;
    private bool _wasPlayerDead;
    /// <summary>
    /// Failed outranks the app count in the hub status and turns the notification center red even
    /// with no failed jobs. Ready and Announced both read as ready there.
    /// </summary>
    private AvatarSharingState _sharingState;
    private TeldeTecAvatar _pendingSharingAvatar;
    private ModIoSharingMetadata _pendingSharingMetadata;
    private float _nextSharingCheckAt;
    private float _sharingDeadline;
    private bool _sharingRefreshRequested;
    private float _hubControlsReadyAt;
    /// <summary>
    /// The lifecycle starts explicitly as Hidden, so a new browser begins with the dashboard shut,
    /// before any open or close step has run.
    /// </summary>
    private HologramDashboardLifecycle _lifecycle = HologramDashboardLifecycle.Hidden;
    private float _lifecycleStartedAt;
    private bool _closeNotificationPending;
    private float _compassSmoothedHeading;
    private bool _compassHeadingValid;
    /// <summary>
    /// Like the other wrist OS pages, the Fusion home and players pages are hidden by
    /// HideWristOsAppPages, checked in ActiveWristOsPage and redrawn by RefreshVisibleWristOsPage,
    /// so a new app page needs an entry in all three.
    /// </summary>
    private GameObject _fusionHomePage;
    private GameObject _fusionPlayersPage;
    private TMP_Text _fusionHomeTitle;
    private TMP_Text _fusionHomeSummary;
    private TMP_Text _fusionHomeStatus;
    private TouchButton _fusionDisconnectButton;
    private FusionServerEntry _fusionPlayersSource;
    private int _fusionPlayerPageIndex;
    private TMP_Text _fusionPlayerPosition;
    private TMP_Text _fusionPlayerStatus;
    private Sprite _miniMapRingSprite;
    private Sprite _miniMapMaskSprite;
    /// <summary>
    /// Hiding this page while it is visible cancels any portal placement in progress. Hiding it
    /// while it is already inactive cancels nothing.
    /// </summary>
    private GameObject _portalsPage;
    private GameObject _portalLevelsPage;
    private GameObject _fusionServersPage;
    /// <summary>
    /// No refresh of its own: when it is visible, RefreshVisibleWristOsPage redraws it with
    /// RefreshFusionServerPage, the same call as the server list.
    /// </summary>
    private GameObject _fusionServerDetailsPage;
    private TMP_Text _portalStatus;
    private TMP_Text _portalModeText;
    private TouchButton _portalLocalButton;
    private TouchButton _portalWorldButton;
    private TouchButton _portalRemoveButton;
    private TouchButton _portalLevelsButton;
    private TouchButton _portalServersButton;
    private TouchButton _portalLevelActionButton;
    private TMP_Text _portalLevelName;
    private TMP_Text _portalLevelDetails;
    private TMP_Text _portalLevelPosition;
    private TMP_Text _portalLevelStatus;
    private TouchButton _fusionServerActionButton;
    private TouchButton _fusionServerJoinButton;
    private RawImage _fusionServerArtwork;
    private TMP_Text _fusionServerListPosition;
    private TMP_Text _fusionServerListStatus;
    private TMP_Text _fusionServerName;
    private TMP_Text _fusionServerDetails;
    private TMP_Text _fusionServerPosition;
    private TMP_Text _fusionServerStatus;
    private TMP_Text _fusionServerDescription;
    private TMP_Text _fusionServerMembers;
    /// <summary>
    /// Portal placement starts explicitly as None, so no placement pointer or stage is active
    /// until one is begun.
    /// </summary>
    private PortalPlacementStage _portalPlacementStage = PortalPlacementStage.None;
    private PortalEndpoint? _pendingPortalEntrance;
    /// <summary>
    /// TickPortals keeps running while this is set, even after the placement stage has returned to
    /// None.
    /// </summary>
    private PortalLinkState _activePortal;
    private bool _activePortalLocallyCreated;
    private int _portalGeneration;
    private bool _portalTriggerHeld;
    private float _portalPointerReadyAt;
    private LineRenderer _portalPointerLine;
    private GameObject _portalPointerReticle;
    private Renderer _portalPointerRenderer;
    private Material _portalMaterial;
    private MaterialPropertyBlock _portalPropertyBlock;
    private TeldeTecPortalVisual _portalVisual;
    private Vector3 _previousPortalHead;
    private bool _hasPreviousPortalHead;
    private float _nextPortalLevelScan;
    private int _portalLevelIndex;
    private int _portalLevelSearchGeneration;
    private int _fusionServerRequestGeneration;
    private int _fusionServerIndex;
    private int _fusionServerPageIndex;
    private int _fusionServerArtworkGeneration;
    /// <summary>
    /// Zero means no level download is pending. Any other value makes TickWristOs call
    /// TickPortalLevelDownload on each tick.
    /// </summary>
    private long _pendingPortalLevelModId;
    private float _pendingPortalLevelDeadline;
    private float _nextPortalInstallScan;
    /// <summary>
    /// Static, so every browser instance shares one font lookup rather than each resolving it
    /// again.
    /// </summary>
    private static TMP_FontAsset _osWordmarkFont;
    /// <summary>
    /// This flag records whether resolution has been attempted; a null font field alone cannot tell
    /// "not tried yet" from "tried and nothing found".
    /// </summary>
    private static bool _osWordmarkFontResolved;
    private const int MiniMapTextureSize = 32;
    /// <summary>
    /// Sizes of the square level-capture textures: the player overlay's 192 pixels over the same
    /// 158-unit viewport, and half that on constrained rendering.
    /// </summary>
    private const int MiniMapCaptureSize = 192;
    private const int MiniMapConstrainedCaptureSize = 96;
    /// <summary>
    /// While this page is active, TickWristOs forces a catalog refresh once _nextCodeModRefresh has
    /// passed. RefreshCodeMods returns at once when the page is inactive.
    /// </summary>
    private GameObject _codeModsPage;
    /// <summary>
    /// While this page is inactive, TickWristOs switches the capture camera off instead of ticking
    /// the minimap.
    /// </summary>
    private GameObject _miniMapPage;
    private GameObject _spawnablesPage;
    /// <summary>
    /// The notification center is redrawn on every tick while this page is active, not just when it
    /// is opened.
    /// </summary>
    private GameObject _notificationsPage;
    /// <summary>
    /// Shows the first match among active downloads, failed sharing, no registered apps and the
    /// ready app count. For example, 2 downloads give "2 ACTIVE DOWNLOADS" in amber, whatever the
    /// app count.
    /// </summary>
    private TMP_Text _osStatusText;
    private TMP_Text _codeModTitle;
    private TMP_Text _codeModPosition;
    /// <summary>
    /// Visible only in the catalog view, not inside an SDK app or the legacy BoneMenu. Its label
    /// names the mode that the next press switches to, not the current one.
    /// </summary>
    private TouchButton _codeModCommunityButton;
    private TMP_Text _miniMapHeading;
    private TMP_Text _miniMapRangeText;
    private TMP_Text _miniMapScanText;
    private TouchButton _miniMapModeButton;
    private TMP_Text _miniMapRangeValue;
    private TMP_Text _spawnableName;
    private TMP_Text _spawnableDetails;
    private TMP_Text _spawnablePosition;
    private TMP_Text _spawnableStatus;
    /// <summary>
    /// RefreshNotificationCenter does nothing while this is null.
    /// </summary>
    private TMP_Text _notificationText;
    private GameObject _spawnablePreview;
    private GameObject _spawnableNativePreview;
    private GameObject _spawnPlacementPreview;
    private GameObject _spawnPointerReticle;
    private LineRenderer _spawnPointerLine;
    private TouchButton _spawnActionButton;
    private TouchButton _spawnableModeButton;
    private TouchButton _spawnableFavoriteButton;
    private TouchButton _spawnDeleteButton;
    private Mesh _spawnablePreviewMesh;
    private MiniMapPeerOverlay _miniMapPeerOverlay;
    private RectTransform _miniMapViewport;
    private RectTransform _miniMapGeometryRoot;
    private Image _miniMapLayoutImage;
    private Texture2D _miniMapLayoutTexture;
    private Sprite _miniMapLayoutSprite;
    private GameObject _miniMapCaptureObject;
    /// <summary>
    /// TickWristOs disables this camera on any tick where the minimap page is inactive, so it
    /// renders only while the minimap is shown.
    /// </summary>
    private Camera _miniMapCaptureCamera;
    private RenderTexture _miniMapCaptureTexture;
    private RenderTexture _miniMapCaptureBackTexture;
    private RawImage _miniMapSceneImage;
    private RectTransform _miniMapBearingRoot;
    private RectTransform _miniMapMarkerRoot;
    /// <summary>
    /// Typed as object and read only through reflection, by member names such as Parent, LinkedPage
    /// and Name. Null means the legacy BoneMenu root. BackCodeMods climbs Parent links and leaves
    /// legacy mode at Page.Root.
    /// </summary>
    private object _activeBoneMenuPage;
    private object _managerControlCachePage;
    private float _managerControlCacheUntil;
    private object _activeCodeModStringElement;
    /// <summary>
    /// Has an effect only together with _activeSdkPage: an app without a page falls back to the
    /// catalog listing. BackCodeMods clears both at once when no parent page is left.
    /// </summary>
    private QuavaDorApp _activeSdkApp;
    /// <summary>
    /// Back moves from this page to its Parent before it leaves the app. ToggleCodeModCommunity
    /// clears it together with the app and the legacy state.
    /// </summary>
    private QuavaDorPage _activeSdkPage;
    private QuavaDorTextInput _activeSdkText;
    private RuntimeSdkHost _sdkHost;
    /// <summary>
    /// Picks the legacy BoneMenu listing unless both SDK fields are set, which take precedence.
    /// While this is false, _activeBoneMenuPage plays no part in what is listed.
    /// </summary>
    private bool _showLegacyBoneMenu;
    private bool _optionsReturnToHub;
    private WristKeyboardPurpose _wristKeyboardPurpose;
    /// <summary>
    /// ToggleCodeModCommunity cycles it All, Community, Managers, BoneMenu, Loaded and back to All.
    /// It decides which of the native, BoneMenu and loaded sources are listed and filtered.
    /// </summary>
    private CodeModCatalogMode _codeModCatalogMode;
    private TouchButton _keyboardSubmitButton;
    /// <summary>
    /// A zero-based page with four rows per page. It is reset to 0 on each level or mode change,
    /// and RefreshCodeModRows clamps it to the current page count.
    /// </summary>
    private int _codeModPageIndex;
    private int _spawnableIndex;
    private int _spawnablePreviewGeneration;
    private bool _spawnPlacementActive;
    private bool _spawnDeleteActive;
    private bool _spawnTriggerHeld;
    private Hand _spawnPlacementHand;
    private float _spawnPlacementYaw;
    private GameObject _spawnDeleteTarget;
    private GameObject _pendingGrabObject;
    private Hand _pendingGrabHand;
    private float _pendingGrabDeadline;
    private float _nextPendingGrabAttempt;
    private float _spawnPointerReadyAt;
    private Material _spawnPointerMaterial;
    private MaterialPropertyBlock _spawnPointerBlock;
    private Renderer _spawnPointerRenderer;
    private SpawnableBrowseMode _spawnableMode;
    /// <summary>
    /// Measured in unscaled time, so pausing the game does not stall it. Every refresh, forced or
    /// not, sets it to 1.5 seconds ahead, which spaces out the unforced ones.
    /// </summary>
    private float _nextCodeModRefresh;
    private float _nextLoadedCodeModScan;
    private float _nextMiniMapPeerRefresh;
    private float _nextMiniMapOverlayRender;
    private float _nextMiniMapOverlayRecovery;
    private bool _miniMapOverlayDiagnosticLogged;
    private bool _miniMapOverlayRecovering;
    private float _nextSpawnableRefresh;
    private int _miniMapRasterCursor;
    private int _miniMapRasterSamplesRemaining;
    private bool _miniMapTextureDirty;
    private float _nextMiniMapTextureUpload;
    private bool _miniMapCaptureValid;
    private Vector3 _miniMapCaptureCenter;
    private Vector3 _miniMapPendingCaptureCenter;
    private Vector3 _miniMapScanOrigin;
    private float _miniMapReferenceFloorY;
    private bool _miniMapScanOriginValid;

    /// <summary>
    /// These are evaluated on every read rather than stored, so a change to the hologram theme
    /// preference applies to the next color lookup without rebuilding the cached value.
    /// </summary>
    private Color Cyan => QuavaDorThemePalette.Accent(_preferences.HologramTheme);
    /// <summary>
    /// Used as the row color for items whose page is a QuavaDorApp. Rows with an SDK control get
    /// their own color and all other rows get Surface.
    /// </summary>
    private Color DimCyan => QuavaDorThemePalette.Dim(_preferences.HologramTheme);
}
