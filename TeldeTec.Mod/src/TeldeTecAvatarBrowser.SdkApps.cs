/*
 * Turns QuavaDor SDK controls into wrist OS display text, panel colours and tap behaviour, and
 * opens a registered SDK app by id, which resets the browser's page state before showing the
 * code-mods page. It also holds two cleanup paths. A scene change clears only per-scene mini-map,
 * portal and spawn state. A full reset detaches the SDK host, frees textures and, if asked,
 * destroys owned scene objects, then drops every cached reference and drains the pending SDK
 * queues. Nested types hold the touch buttons, list rows, mini-map peer data and code-mod
 * snapshots these pages use.
 */
using System;
using System.Linq;
using TeldeTec.Interaction;
using UnityEngine;
using UnityEngine.UI;
using QuavaDor.SDK;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : IDisposable
{
    /// <summary>
    /// Builds the detail line for a control row. Enabled controls show a type-specific value plus
    /// the description: a toggle that is on with description "Sound" gives "On • Sound", and a
    /// slider at 1.234 gives "1.23" because the 0.## format drops extra digits and trailing zeros.
    /// </summary>
    private static string DescribeSdkControl(QuavaDorControl control)
    {
        if (!control.Enabled)
        {
            // Disabled controls never show their value, only "Unavailable", with the description
            // appended when there is one.
            return string.IsNullOrWhiteSpace(control.Description) ? "Unavailable" : "Unavailable • " + control.Description;
        }
        string value = control switch
        {
            QuavaDorPageLink => "Open page",
            QuavaDorAction => "Run action",
            QuavaDorToggle toggle => toggle.Value ? "On" : "Off",
            QuavaDorSlider slider => $"{slider.Value:0.##}",
            QuavaDorChoice choice => choice.Value,
            QuavaDorTextInput text => string.IsNullOrEmpty(text.Value) ? "Tap to type" : text.Value,
            QuavaDorColorInput color => color.Value.Hex,
            QuavaDorLabel label => label.Value,
            _ => control.Description
        };
        // Skips the suffix when the value already equals the description. This covers the fallback
        // arm, which returns the description itself, so the text is not doubled.
        return string.IsNullOrWhiteSpace(control.Description) || value == control.Description ? value : value + " • " + control.Description;
    }

    /// <summary>
    /// Disabled controls get one fixed near-black tint. Enabled accents scale the base colour's RGB
    /// to 48% at alpha .96, so Green (.32, .9, .62) becomes about (.154, .432, .298). Unknown
    /// accents fall through to DimCyan.
    /// </summary>
    private Color SdkControlColor(QuavaDorControl control)
    {
        if (!control.Enabled)
        {
            return new Color(.08f, .09f, .1f, .92f);
        }
        return control.Accent switch
        {
            QuavaDorAccent.Success => new Color(Green.r * .48f, Green.g * .48f, Green.b * .48f, .96f),
            QuavaDorAccent.Warning => new Color(Amber.r * .48f, Amber.g * .48f, Amber.b * .48f, .96f),
            QuavaDorAccent.Danger => new Color(Red.r * .48f, Red.g * .48f, Red.b * .48f, .96f),
            QuavaDorAccent.Neutral => Surface,
            _ => DimCyan
        };
    }

    /// <summary>
    /// Disabled controls ignore taps. Types with no case here, such as sliders, colour inputs and
    /// labels, do nothing on a main-button tap.
    /// </summary>
    private void ActivateSdkControl(QuavaDorControl control)
    {
        if (!control.Enabled)
        {
            return;
        }
        switch (control)
        {
            case QuavaDorPageLink link:
                _activeSdkPage = link.Page;
                // A page link resets the row paging index so the new page opens at its first
                // screen of rows.
                _codeModPageIndex = 0;
                break;
            case QuavaDorAction action:
                action.Invoke();
                break;
            case QuavaDorToggle toggle:
                toggle.Toggle();
                break;
            case QuavaDorChoice choice:
                // Each tap steps a choice forward by one.
                choice.Adjust(1);
                break;
            case QuavaDorTextInput text:
                OpenSdkTextKeyboard(text);
                break;
        }
    }

    /// <summary>
    /// Finds the first registered app whose id matches, ignoring case. An unknown or unavailable id
    /// leaves the current view unchanged.
    /// </summary>
    private void OpenRegisteredSdkApp(string appId)
    {
        var app = QuavaDorApi.GetRegisteredApps().FirstOrDefault(candidate =>
            candidate.Id.Equals(appId, StringComparison.OrdinalIgnoreCase));
        if (app is null || !app.Available)
        {
            return;
        }
        _activeSdkApp = app;
        _activeSdkPage = app.Root;
        // Clears the BoneMenu page and the legacy-menu flag so the page shown next renders the SDK
        // app's root page instead.
        _activeBoneMenuPage = null;
        _showLegacyBoneMenu = false;
        _optionsReturnToHub = false;
        _codeModPageIndex = 0;
        ShowCodeModsPage();
    }

    /// <summary>
    /// Keeps only letters, digits, '-', '.' and '_', cut to 64 characters, so "My App!" becomes
    /// "MyApp". Null or blank input gives "unknown", while input made only of other characters,
    /// such as "!!", gives an empty string.
    /// </summary>
    private static string SafeSdkId(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "unknown" :
        new string(value.Where(character =>
            char.IsLetterOrDigit(character) || character is '-' or '.' or '_').Take(64).ToArray());

    private void ThrottledOsError(string subsystem, Exception exception)
    {
        // The key pairs the subsystem with the exception's full type name, so each kind of failure
        // in each subsystem is throttled on its own.
        var key = "os-" + subsystem + "|" + exception.GetType().FullName;
        if (_runtimeErrorThrottle.ShouldLog(
                key,
                Environment.TickCount64 / 1000d,
                5d))
        {
            // Logs only the exception message, not its stack trace.
            _log.Error("QuavaDorOS " + subsystem + " recovered (repeats suppressed): " +
                       exception.Message);
        }
    }

    private void OnWristOsSceneChanged()
    {
        // Runs when the scene changes. It drops per-scene state but keeps the built UI objects,
        // unlike ResetWristOsReferences.
        RemovePortal(IsFusionHost(), hideImmediately: true);
        _miniMapFusion.Invalidate();
        _miniMapPeers.Clear();
        foreach (var visual in _miniMapPeerVisuals)
        {
            ResetMiniMapPeer(visual);
        }
        _miniMapPeerOverlay?.Clear();
        _nextMiniMapPeerRefresh = 0f;
        _nextMiniMapOverlayRender = 0f;
        _nextMiniMapOverlayRecovery = 0f;
        _miniMapOverlayDiagnosticLogged = false;
        _miniMapOverlayRecovering = false;
        // -1 can never equal a real peer count, so the next count comparison sees a change.
        _lastMiniMapPeerCount = -1;
        _miniMapScanOriginValid = false;
        _miniMapCaptureValid = false;
        if (_miniMapCaptureCamera != null)
        {
            // The capture camera is only disabled here, not destroyed, so it can be reused in the
            // next scene.
            _miniMapCaptureCamera.enabled = false;
        }
        _nextSpawnableRefresh = 0f;
        CancelSpawnPlacement();
        CancelSpawnDelete();
        // Spawned objects from the old scene are forgotten, and any pending grab is cancelled with
        // its hand.
        _spawnedObjects.Clear();
        _pendingGrabObject = null;
        _pendingGrabHand = null;
    }

    private void ResetWristOsReferences(bool destroyOwnedObjects)
    {
        if (_sdkHost is not null)
        {
            // Detaches the SDK host before anything else is torn down.
            QuavaDorApi.DetachHost(_sdkHost);
        }
        ResetPortals(destroyOwnedObjects);
        RestoreMiniMapPlayerRenderers();
        // Bumping the generation counter makes it differ from any value recorded before this
        // reset.
        _spawnablePreviewGeneration++;
        // Each destroy sits in its own try/catch so one failed Unity call cannot stop the rest of
        // the teardown.
        try { if (_miniMapLayoutSprite != null) UnityEngine.Object.Destroy(_miniMapLayoutSprite); } catch { }
        try { if (_miniMapLayoutTexture != null) UnityEngine.Object.Destroy(_miniMapLayoutTexture); } catch { }
        // Render textures are released before they are destroyed.
        try { if (_miniMapCaptureTexture != null) { _miniMapCaptureTexture.Release(); UnityEngine.Object.Destroy(_miniMapCaptureTexture); } } catch { }
        // The back texture is freed only when it is a different object from the front texture, so
        // a shared texture is not released or destroyed twice.
        try { if (_miniMapCaptureBackTexture != null && _miniMapCaptureBackTexture != _miniMapCaptureTexture) { _miniMapCaptureBackTexture.Release(); UnityEngine.Object.Destroy(_miniMapCaptureBackTexture); } } catch { }
        try { if (_miniMapCaptureObject != null) UnityEngine.Object.Destroy(_miniMapCaptureObject); } catch { }
        try { _miniMapPeerOverlay?.Dispose(); } catch { }
        // Preview and pointer objects are destroyed only on request. Otherwise their references
        // are just set to null below.
        if (destroyOwnedObjects)
        {
            try { if (_spawnPlacementPreview != null) UnityEngine.Object.Destroy(_spawnPlacementPreview); } catch { }
            try { if (_spawnableNativePreview != null) UnityEngine.Object.Destroy(_spawnableNativePreview); } catch { }
            try { if (_spawnPointerLine != null) UnityEngine.Object.Destroy(_spawnPointerLine.gameObject); } catch { }
            try { if (_spawnPointerReticle != null) UnityEngine.Object.Destroy(_spawnPointerReticle); } catch { }
            try { if (_spawnPointerMaterial != null) UnityEngine.Object.Destroy(_spawnPointerMaterial); } catch { }
        }
        _codeModRows.Clear();
        _codeModItems.Clear();
        _loadedCodeMods.Clear();
        _nextLoadedCodeModScan = 0f;
        // An empty signature makes the next catalog comparison differ from any non-empty signature
        // built earlier.
        _lastCodeModCatalogSignature = string.Empty;
        _miniMapPeerVisuals.Clear();
        _miniMapPortalDots.Clear();
        _spawnableEntries.Clear();
        _spawnableCatalog.Clear();
        _spawnedObjects.Clear();
        _miniMapPeers.Clear();
        _spawnableCrates.Clear();
        _codeModsPage = _miniMapPage = _spawnablesPage = _notificationsPage = null;
        _osStatusText = _codeModTitle = _codeModPosition = _miniMapHeading = _miniMapRangeText = _miniMapScanText = null;
        _miniMapModeButton = null;
        _miniMapRangeValue = null;
        _spawnableName = _spawnableDetails = _spawnablePosition = _spawnableStatus = _notificationText = null;
        _spawnablePreview = null;
        _spawnableNativePreview = _spawnPlacementPreview = null;
        _spawnPointerLine = null; _spawnPointerReticle = null; _spawnPointerMaterial = null; _spawnPointerBlock = null; _spawnPointerRenderer = null;
        _spawnActionButton = _spawnableModeButton = _spawnableFavoriteButton = _spawnDeleteButton = null;
        _spawnablePreviewMesh = null;
        _miniMapPeerOverlay = null;
        _miniMapViewport = _miniMapGeometryRoot = null;
        _miniMapLayoutImage = null;
        _miniMapLayoutSprite = null;
        _miniMapLayoutTexture = null;
        _miniMapSceneImage = null;
        _miniMapCaptureCamera = null;
        _miniMapCaptureTexture = _miniMapCaptureBackTexture = null;
        _miniMapCaptureObject = null;
        _miniMapMarkerRoot = _miniMapBearingRoot = null;
        _nextMiniMapPeerRefresh = 0f;
        _nextMiniMapOverlayRender = 0f;
        _nextMiniMapOverlayRecovery = 0f;
        _miniMapOverlayDiagnosticLogged = false;
        _miniMapOverlayRecovering = false;
        _miniMapRasterCursor = 0;
        _miniMapRasterSamplesRemaining = 0;
        _miniMapTextureDirty = false;
        _nextMiniMapTextureUpload = 0f;
        _miniMapCaptureValid = false;
        _miniMapCaptureCenter = _miniMapPendingCaptureCenter = Vector3.zero;
        _pendingGrabObject = null;
        _pendingGrabHand = null;
        _activeBoneMenuPage = null;
        _managerControlCachePage = null;
        _managerControlCache = Array.Empty<ReflectedManagerControl>();
        // Together with the null page and empty array, this makes the manager-control cache hold
        // nothing.
        _managerControlCacheUntil = 0;
        _activeCodeModStringElement = null;
        _activeSdkApp = null;
        _activeSdkPage = null;
        _activeSdkText = null;
        _sdkHost = null;
        _showLegacyBoneMenu = false;
        _latestSdkNotification = string.Empty;
        // Drains both concurrent queues so no open request or notification from before the reset
        // is handled later.
        while (_sdkOpenRequests.TryDequeue(out _)) { }
        while (_sdkNotifications.TryDequeue(out _)) { }
    }

    private void DisposeWristOs()
    {
        // Disposal frees textures, the overlay and the host but does not destroy the spawn preview
        // or pointer objects.
        ResetWristOsReferences(destroyOwnedObjects: false);
    }

    /// <summary>
    /// Drawing step for a procedural icon. Line uses A and B as endpoints with radius 0, while Ring
    /// uses A as the centre and leaves B at its default.
    /// </summary>
    private readonly record struct IconPrimitive(IconPrimitiveType Type, Vector2 A, Vector2 B,
        float Radius, float Stroke);

    private static readonly Color Glass = new(.012f, .027f, .04f, 1f);
    private static readonly Color Surface = new(.025f, .075f, .105f, .96f);
    private static readonly Color Green = new(.32f, .9f, .62f, 1f);
    private static readonly Color Amber = new(1f, .67f, .22f, 1f);
    private static readonly Color Red = new(1f, .38f, .46f, 1f);

    private static IconPrimitive Line(float ax, float ay, float bx, float by, float stroke = .105f) => new(IconPrimitiveType.Line, new(ax, ay), new(bx, by), 0, stroke);

    private static IconPrimitive Ring(float x, float y, float radius, float stroke = .095f) => new(IconPrimitiveType.Ring, new(x, y), default, radius, stroke);

    /// <summary>
    /// Barcodes are compared ignoring case.
    /// </summary>
    private bool IsSelectedPortalLevel(TeldeTec.Interaction.PortalDestinationEntry level) =>
        level.LevelBarcode.Equals(_selectedPortalLevelBarcode, StringComparison.OrdinalIgnoreCase);

    private sealed class TouchButton
    {
        public Transform Space { get; init; } = null!;
        public GameObject Root { get; init; } = null!;
        public Image Panel { get; init; } = null!;
        public Il2CppTMPro.TMP_Text Label { get; init; } = null!;
        public Vector3 Center { get; init; }
        public Vector3 Half { get; init; }
        public Action Action { get; init; } = null!;
        /// <summary>
        /// Each button keeps its own debounce state, so presses on different buttons are filtered
        /// separately.
        /// </summary>
        public TouchDebounce Debounce { get; } = new();

        public bool IsAlive
        {
            get
            {
                // Unity's null comparison also treats destroyed objects as null, and any exception
                // while checking counts as dead.
                try { return (Root != null && Space != null && Panel != null && Label != null); }
                catch { return false; }
            }
        }

        /// <summary>
        /// A hit test against an axis-aligned box in Space's local coordinates. With Half.x 0.05, a
        /// point 0.04 from Center on x is inside and 0.06 is outside. An inactive root never
        /// contains a point.
        /// </summary>
        public bool Contains(Vector3 worldPoint)
        {
            try
            {
                if (Root == null || Space == null || !Root.activeInHierarchy) return false;
                var local = Space.InverseTransformPoint(worldPoint) - Center;
                return Mathf.Abs(local.x) <= Half.x && Mathf.Abs(local.y) <= Half.y && Mathf.Abs(local.z) <= Half.z;
            }
            catch { return false; }
        }
    }

    private sealed class PackRow
    {
        public int Generation { get; set; }

        public TouchButton Button { get; init; } = null!;
        public TouchButton OptionsButton { get; init; } = null!;
        public RawImage Artwork { get; init; } = null!;
        public Il2CppTMPro.TMP_Text Name { get; init; } = null!;
        public Il2CppTMPro.TMP_Text Creator { get; init; } = null!;
        public Il2CppTMPro.TMP_Text State { get; init; } = null!;
        public string Identity { get; set; } = string.Empty;

        /// <summary>
        /// A row is usable only when both of its buttons and all four display elements are still
        /// alive.
        /// </summary>
        public bool IsAlive =>
            Button.IsAlive && OptionsButton.IsAlive && Artwork != null &&
            Name != null && Creator != null && State != null;
    }

    private sealed class OsControlRow
    {
        public TouchButton Main { get; init; } = null!;
        public TouchButton Minus { get; init; } = null!;
        public TouchButton Plus { get; init; } = null!;
        public Il2CppTMPro.TMP_Text Detail { get; init; } = null!;
        public object? Source { get; set; }
    }

    /// <summary>
    /// Keeps a target and a current value for position and heading. PeerId starts at -1.
    /// </summary>
    private sealed class MiniMapPeerVisual
    {
        public int PeerId { get; set; } = -1;
        public bool Active { get; set; }
        public Vector3 TargetWorldPosition { get; set; }
        public Vector3 WorldPosition { get; set; }
        public float TargetHeadingDegrees { get; set; }
        public float HeadingDegrees { get; set; }
        public MiniMapPeerRole Role { get; set; }
        public Transform? TrackingTransform { get; set; }
        public bool HasDisplayPose { get; set; }
        public float LastSeenAt { get; set; }
    }

    /// <summary>
    /// Value records, so snapshots with equal fields compare equal.
    /// </summary>
    private sealed record CodeModSnapshot(string Name, string Detail, object Page, object? Element = null);
    private sealed record LoadedCodeModSnapshot(string Name, string Author, string Version);
}
