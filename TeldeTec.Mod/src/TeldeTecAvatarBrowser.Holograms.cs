/*
 * Per-frame driver and UI lifecycle for the wrist avatar browser. Tick advances the forearm
 * projection, carousel and chest guide every frame, closes the browser and removes the portal when
 * the local player dies, and updates portals with throttled error logging. It then either plays
 * out the closing sequence or runs each dashboard stage through RunGuarded, and LateTick repeats
 * wrist and projection updates in a late pass before the preview. Teardown and rebuild go through
 * ResetUiReferences, which bumps generation counters so late callbacks no longer match.
 * BuildTablet then recreates the whole hierarchy under one root that persists across scene loads.
 */
#pragma warning disable CS8632, CA1031, CA1062, CA2000

using System;
using System.Linq;
using TeldeTec.Interaction;
using BoneLib;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser
{
    /// <summary>
    /// Runs once per frame. The projection, carousel and chest guide ticks come before the death
    /// and launcher checks, so they keep animating while the player is dead or the launcher is
    /// closed. The projection ticks first, so the carousel reads this frame's SideAvatarProgress.
    /// </summary>
    public void Tick()
    {
        // The forearm projection owns the exact motion/tracking contract: no
        // snap, no camera dependency when the wrist leaves view, and no shared
        // speed path for launcher and avatar carousel.
        _hologramProjection?.Tick(_preferences.ReducedMotion);
        // Without a projection the carousel gets progress 1.0f, and its tier is Balanced under
        // constrained rendering and Full otherwise.
        _hologramCarousel?.Tick(
            _hologramProjection?.SideAvatarProgress ?? 1.0f,
            _preferences.ReducedMotion,
            _hologramProjection?.PerformanceTier ?? (_constrainedRendering ? HoloPerformanceTier.Balanced : HoloPerformanceTier.Full));
        _chestEquipGuide?.Tick(_preferences.ReducedMotion);
        // Death is detected without reading BoneLib.Player properties here,
        // since they can be null during death/respawn teardown.
        if (IsLocalPlayerDead())
        {
            // Together with _wasPlayerDead this acts on the transition only: the first dead frame
            // removes the portal and closes the launcher, and later dead frames just return.
            if (!_wasPlayerDead && _activePortal is not null)
            {
                // The first argument is whether this client is the Fusion host. The call runs only
                // when a portal exists at the moment of death.
                RemovePortal(IsFusionHost(), true);
            }

            if (!_wasPlayerDead && IsLauncherOpen)
            {
                _log.Msg("QuavaDor closed because the local player died.");
                // The launcher close starts here, and the early return below stops anything else
                // in Tick from running while the player stays dead.
                BeginClose(true);
            }

            // Cleared again on the first alive frame, so every later death is handled once more as
            // a new transition.
            _wasPlayerDead = true;
            return;
        }

        _wasPlayerDead = false;

        // Attaching in the per-frame path is idempotent and repairs a bridge
        // that did not exist yet when the feature started.
        try
        {
            // Runs every alive frame, even with the launcher closed, so portal state and visuals
            // stay current whether or not the dashboard is open.
            FusionPortalBridge.Attach(_portalStateReceiver, _portalRemoveReceiver);
            _portalVisual?.Tick(Time.unscaledTime, _preferences.ReducedMotion);
            if (_activePortal is not null)
            {
                // Portal ticking is skipped entirely when no portal is active. The visual above
                // still ticks either way.
                TickPortals();
            }
        }
        catch (Exception ex)
        {
            // The throttle key holds only the exception type, not the stack, so all portal
            // failures of one type share a single log slot. The time is passed in seconds, from
            // the millisecond tick count divided by 1000.0.
            var portalKey = "portal-global|" + ex.GetType().FullName;
            if (_runtimeErrorThrottle.ShouldLog(portalKey, Environment.TickCount64 / 1000.0, 5.0))
            {
                _log.Error("QuavaDor portal update recovered (repeats suppressed): " + ex.Message);
            }
        }

        // The remaining stages need the player head and an open launcher, so both checks gate
        // everything below.
        if (!IsLauncherOpen || BoneLib.Player.Head == null)
        {
            return;
        }

        // Close is a short visual sequence, but no additional gameplay or UI
        // state is mutable while it plays. This stops a second close gesture
        // or post-death dashboard gesture from restarting or bypassing it.
        if (_lifecycle == HologramDashboardLifecycle.Closing)
        {
            // Keep the closing surface physically anchored.
            FollowWrist(false, false);
            UpdateLifecycleVisuals();
            // Uses unscaled time, so game time-scale changes do not stretch the close. For
            // example, a close started at 10.00 s finalizes on the first frame at or after 10.35
            // s.
            if (Time.unscaledTime - _lifecycleStartedAt >= 0.35)
            {
                FinalizeClose();
            }
            // Returning here skips every guarded stage, so touch, preview and sharing cannot run
            // while the close plays out.
            return;
        }

        // Each remaining update stage is isolated independently: if one stage
        // throws, the projection, wrist app, overlays, and hand presence stay alive.
        RunGuarded("projection", _projectionTickAction, _projectionRecoveryAction);
        RunGuarded("touch", _touchTickAction, _touchRecoveryAction);
        RunGuarded("installation-focus", _installationFocusTickAction);
        RunGuarded("preview", _previewTickAction, _previewRecoveryAction);
        RunGuarded("download", _downloadTickAction);
        // If the sharing stage throws, its recovery cancels the pending sharing registration
        // instead of leaving it half done.
        RunGuarded("sharing", _sharingTickAction, CancelPendingSharingRegistration);
        RunGuarded("compass", _compassTickAction);
        // The wrist OS stage has no recovery action, so a failure there is only logged.
        RunGuarded("wrist-os", TickWristOs);
    }
    /// <summary>
    /// Early pass: the wrist follow comes first so the projection and lifecycle visuals use this
    /// frame's pose. LateTick repeats the first two calls with true as the first argument.
    /// </summary>
    private void TickProjectionStage()
    {
        FollowWrist(false, false);
        UpdateHologramProjection(false);
        UpdateLifecycleVisuals();
    }

    /// <summary>
    /// Recovery after a projection failure: the cached anchors are invalidated and the projection
    /// gets a tracking grace period, so the next frame rebuilds its pose.
    /// </summary>
    private void RecoverProjectionStage()
    {
        _projectionAnchors.Invalidate();
        _hologramProjection?.BeginTrackingGrace();
    }

    /// <summary>
    /// Prompt visibility is refreshed before buttons are polled, so a press is judged against this
    /// frame's prompt state.
    /// </summary>
    private void TickTouchStage()
    {
        UpdatePushPromptVisibility();
        PollButtons();
    }

    /// <summary>
    /// Ends any preview drag with false, dropping whatever hand or model state it held.
    /// </summary>
    private void RecoverPreviewStage()
    {
        EndPreviewDrag(false);
    }

    /// <summary>
    /// Late-frame pass with the same launcher and head gate as Tick. It follows the wrist and
    /// updates the projection with the late flag set, and only then updates the preview.
    /// </summary>
    public void LateTick()
    {
        if (!IsLauncherOpen || BoneLib.Player.Head == null)
        {
            return;
        }

        try
        {
            FollowWrist(true, false);
            UpdateHologramProjection(true);
            UpdatePreview();
        }
        catch (Exception ex)
        {
            // Drag, held preview, and late wrist pose all depend on transient
            // hand/model references. Invalidate the gesture instead of letting
            // an unguarded late engine callback poison holographic updates.
            var key = "late-drag|" + ex.GetType().FullName;
            // Keyed by type only under the late-drag prefix, and throttled with the same 5.0
            // argument as the other paths. Unlike the portal log, it writes the full exception
            // text.
            if (_runtimeErrorThrottle.ShouldLog(key, Environment.TickCount64 / 1000.0, 5.0))
            {
                _log.Error($"QuavaDor preview drag recovered: {ex}");
            }
            // The drag is ended after the log on every failure, even when that log line is
            // suppressed.
            EndPreviewDrag(false);
        }
    }

    /// <summary>
    /// Runs one stage and contains any failure. The throttle key joins the subsystem, the exception
    /// type and the trimmed first stack line, for example touch|System.NullReferenceException|at ….
    /// Failures in the same subsystem but at different top frames are therefore logged separately.
    /// </summary>
    private void RunGuarded(string subsystem, Action action, Action? recover = null)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // Keep exactly one bounded diagnostic per subsystem/type/top frame.
            var topFrame = ex.StackTrace?.Split('\n').FirstOrDefault()?.Trim() ?? "no-stack";
            // A missing stack trace gives no-stack, so such exceptions still produce a stable key.
            var key = subsystem + "|" + ex.GetType().FullName + "|" + topFrame;
            if (_runtimeErrorThrottle.ShouldLog(key, Environment.TickCount64 / 1000.0, 5.0))
            {
                _log.Error($"QuavaDor {subsystem} update recovered (repeats suppressed): {ex}");
            }
            // The recovery action runs even when the log is suppressed. Its own exceptions are
            // swallowed so they cannot escape Tick.
            try { recover?.Invoke(); } catch { }
        }
    }

    /// <summary>
    /// Can be called more than once: the _disposed flag makes later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // Invalidate any catalog continuation before destroying its UI.
        _searchGeneration++;

        // The wrist OS is disposed before the general reset, and the reset then destroys the owned
        // objects.
        DisposeWristOs();
        ResetUiReferences(destroyOwnedObjects: true);
    }

    /// <summary>
    /// Builds only when no root exists. It still resets first with destruction, so owned objects
    /// outside the root (preview model, meshes, textures, projection) are destroyed before
    /// BuildTablet makes new ones.
    /// </summary>
    private void EnsureBuilt()
    {
        if (_root != null)
        {
            return;
        }
        ResetUiReferences(destroyOwnedObjects: true);
        BuildTablet();
    }

    /// <summary>
    /// Drops every UI reference. With destroyOwnedObjects false it only forgets the objects; with
    /// true it also destroys them. Either way it ends in the Hidden lifecycle, with no preview
    /// loaded and sharing cancelled.
    /// </summary>
    private void ResetUiReferences(bool destroyOwnedObjects)
    {
        ResetWristOsReferences(destroyOwnedObjects);
        // Pack-row generations are bumped before the list is cleared, so callbacks still holding
        // an old row see a changed generation.
        foreach (var row in _packRows)
        {
            row.Generation++;
        }

        // The root and everything parented under it are the owned surfaces.
        ResetTouchButtons();
        _buttons.Clear();
        _packRows.Clear();

        // Dropping these references releases touch state captured from
        // destroyed canvas objects.
        _touchCaptures.Clear();
        _activeProbeIds.Clear();
        _staleCaptureIds.Clear();

        // Artwork completions test this sequence as well as UI object identity.
        // Advancing before the nulling loop invalidates all row callbacks even
        // when the replacement dialog is created before a late download ends.
        _artworkGeneration.Next();
        // The preview generation is bumped as well, so preview loads started before the reset can
        // be told apart from new ones.
        _previewGeneration++;
        // Each destroy has its own try block, so one failing destroy does not stop the rest.
        if (destroyOwnedObjects)
        {
            try { if (_previewModel != null) UnityEngine.Object.Destroy(_previewModel); } catch { }
            // Preview meshes are tracked separately because they are owned assets, not children of
            // the root, and would not go away with the hierarchy.
            foreach (var mesh in _ownedPreviewMeshes)
            {
                try { if (mesh != null) UnityEngine.Object.Destroy(mesh); } catch { }
            }
            try { if (_previewShell != null) UnityEngine.Object.Destroy(_previewShell); } catch { }
            // Destroying the root also takes the hub, browser, canvases, pages and buttons
            // parented under it. The fields for those are only nulled below.
            try { if (_root != null) UnityEngine.Object.Destroy(_root); } catch { }
            try { if (_placeholderTexture != null) UnityEngine.Object.Destroy(_placeholderTexture); } catch { }
            try { if (_roundedSprite != null) UnityEngine.Object.Destroy(_roundedSprite); } catch { }
            try { if (_roundedTexture != null) UnityEngine.Object.Destroy(_roundedTexture); } catch { }
            DisposeButtonIconSprites();
            try { _hologramProjection?.Dispose(); } catch { }
            try { _hologramCarousel?.Dispose(); } catch { }
            try { _chestEquipGuide?.Dispose(); } catch { }
        }
        // Cleared in both modes, so a reset without destruction also forgets the meshes it no
        // longer tracks.
        _ownedPreviewMeshes.Clear();
        _hologramProjection = null;
        _hologramCarousel = null;
        _chestEquipGuide = null;
        _root = null;
        _launcher = null;
        _hub = null;
        _browser = null;
        _canvasRoot = null;
        _packPage = null;
        _detailPage = null;
        _optionsPage = null;
        _watchPlacementPage = null;
        _downloadsPage = null;
        _packOptionsPage = null;
        _keyboardPage = null;
        _deletePage = null;
        _compassPage = null;
        _denseGlassChrome = null;
        _denseGlassBackground = null;
        _denseGlassOverlay = null;
        _wristLocalPoseValid = false;
        _wristLocalHandId = 0;
        _leftArcWing = null;
        _rightArcWing = null;
        _metadataArc = null;
        _canvasGroup = null;
        // Empty strings, not null, so later comparisons against the carousel identity and barcodes
        // need no null checks.
        _carouselIdentity = string.Empty;
        _packTitle = null;
        _packStatus = null;
        _packPosition = null;
        _packSearchText = null;
        _sortText = null;
        _wristText = null;
        _scaleText = null;
        _motionText = null;
        _themeText = null;
        _clockText = null;
        _startingViewText = null;
        _watchForearmText = null;
        _scopeText = null;
        _downloadsSummary = null;
        _deleteTitle = null;
        _deleteDetails = null;
        _keyboardText = null;
        _keyboardTitle = null;
        _keyboardShiftText = null;
        _searchText = null;
        _compassHeadingText = null;
        _compassCalibrationText = null;
        _compassNeedle = null;
        _compassDecorRing = null;
        _positionText = null;
        _selectedName = null;
        _creatorText = null;
        _modText = null;
        _statusText = null;
        _heightText = null;
        _heightRuler = null;
        _progressRoot = null;
        _progressFill = null;
        _progressText = null;
        _actionLabel = null;
        _actionPanel = null;
        _trashButton = null;
        _centralArtwork = null;
        _placeholderTexture = null;
        _roundedTexture = null;
        _roundedSprite = null;
        _actionButton = null;
        _previewShell = null;
        _previewFallback = null;
        _previewModel = null;
        _previewAvatar = null;
        _pendingPreviewAvatar = null;
        _loadedPreviewBarcode = string.Empty;
        _requestedPreviewBarcode = string.Empty;
        _previewReady = false;
        _previewInteractionReady = false;
        _previewHeld = false;
        _dragHand = null;
        _dragWasInsideChest = false;
        _previewReturning = false;
        // After a reset the dashboard is always Hidden, so a rebuilt UI never resumes a
        // half-finished open or close.
        _lifecycle = HologramDashboardLifecycle.Hidden;
        // A pending close notification is dropped too, since the dashboard is now Hidden and no
        // close is in progress.
        _closeNotificationPending = false;
        CancelPendingSharingRegistration();
    }

    /// <summary>
    /// Builds the full browser hierarchy under one new root and leaves it inactive. EnsureBuilt
    /// calls it only after a reset, so none of these fields point at older objects when it starts.
    /// </summary>
    private void BuildTablet()
    {
        // Rounded edges for the compact shell; the tablet below supplies the
        // interactive proportions and controls.
        _roundedTexture = CreateRoundedTexture();
        // The sprite is centred, uses 100 pixels per unit and a tight mesh, and has a 16-pixel
        // nine-slice border on every side, so rounded corners keep their size when stretched.
        _roundedSprite = Sprite.Create(_roundedTexture, new Rect(0f, 0f, _roundedTexture.width, _roundedTexture.height),
            new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.Tight, new Vector4(16f, 16f, 16f, 16f));
        _roundedSprite.name = "QuavaDor Rounded UI Sprite";

        _root = new GameObject("[QuavaDor] Wrist Avatar Browser");
        // The root outlives scene loads, which is why ResetUiReferences destroys it explicitly.
        UnityEngine.Object.DontDestroyOnLoad(_root);
        // The projection emitter is independent of the app surface: the native
        // wrist HUD can start/stop/switch apps while the beam remains stable.
        BuildHologramProjection();
        _hub = new GameObject("QuavaDor Module Hub");
        _hub.transform.SetParent(_root.transform, false);
        BuildModuleStage(_hub.transform);
        var canvas = CreateCanvas(_hub.transform, "Radial Module UI", 230f, 176f, 0.009f);
        BuildWristOsHome(canvas.transform);
        // The hub stays hidden until the dashboard opens.
        _hub.SetActive(false);

        _placeholderTexture = CreatePlaceholderTexture();
        _browser = new GameObject("Compact 30x19cm Arc Hologram Dashboard");
        _browser.transform.SetParent(_root.transform, false);
        // The 0.88 scale applies to every child. The 0.34 by 0.21 glass panel below becomes about
        // 0.299 by 0.185, which matches the 30x19 cm in the object name.
        _browser.transform.localScale = Vector3.one * 0.88f;

        // Glass chrome behind the compact pack/avatar grid. The shadow is 1 cm larger than the glass each way.
        _denseGlassChrome = new GameObject("Dense Glass Panel Chrome");
        _denseGlassChrome.transform.SetParent(_browser.transform, false);
        // The shadow is also pushed slightly right, down and back, at (0.006, -0.007, -0.006), so
        // it shows as an offset drop shadow behind the glass.
        CreatePanel(_denseGlassChrome.transform, "Glass Panel Shadow", new Vector3(0.006f, -0.007f, -0.006f), new Vector3(0.35f, 0.22f, 0.009f), new Color(0f, 0f, 0f, 0.62f), PrimitiveType.Cube);
        CreatePanel(_denseGlassChrome.transform, "Curved Glass Panel", Vector3.zero, new Vector3(0.34f, 0.21f, 0.007f), new Color(Glass.r, Glass.g, Glass.b, 0.94f), PrimitiveType.Cube);
        _canvasRoot = CreateCanvas(_browser.transform, "QuavaDor Tablet Canvas", 340f, 210f, 0.006f);
        _canvasGroup = _canvasRoot.AddComponent<CanvasGroup>();
        // Falls back to the placeholder texture when the theme has no background.
        var dashboardBackground = CreateRawImage(_canvasRoot.transform, "QuavaDor Background", AvatarTabletLayout.Tablet, TeldeTecTheme.Background ?? _placeholderTexture, Color.white);
        _denseGlassBackground = dashboardBackground.gameObject;
        // The background and the overlay below do not take raycasts, so they never block touches
        // meant for the buttons over them.
        dashboardBackground.raycastTarget = false;
        var dashboardOverlay = CreateImage(_canvasRoot.transform, "Calm Dark Overlay", AvatarTabletLayout.Tablet, new Color(0.005f, 0.024f, 0.038f, 0.72f));
        _denseGlassOverlay = dashboardOverlay.gameObject;
        dashboardOverlay.raycastTarget = false;

        _packPage = new GameObject("Mod Pack Library Page");
        _packPage.transform.SetParent(_canvasRoot.transform, false);
        _packTitle = CreateText(_packPage.transform, "GROUPS", new TabletRect(92, 83, 64, 25), 15, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
        // Each button gets the browser transform and the page transform. The positions are in
        // browser-local units along the top row at y 0.083.
        CreateButton(_browser.transform, _packPage.transform, "BACK", new Vector3(-0.145f, 0.083f, 0.007f), new Vector3(0.042f, 0.028f, 0.014f), DimCyan, () => BackFromPackPage(), 9f);
        var searchButton = CreateButton(_browser.transform, _packPage.transform, "SEARCH", new Vector3(-0.090f, 0.083f, 0.007f), new Vector3(0.064f, 0.028f, 0.014f), DimCyan, OpenKeyboard, 11f);
        _packSearchText = searchButton.Label;
        CreateButton(_browser.transform, _packPage.transform, "ALL", new Vector3(-0.034f, 0.083f, 0.007f), new Vector3(0.046f, 0.028f, 0.014f), Cyan, () => ShowAllAvatars(), 12f);
        CreateButton(_browser.transform, _packPage.transform, "OPTIONS", new Vector3(0.025f, 0.083f, 0.007f), new Vector3(0.068f, 0.028f, 0.014f), DimCyan, () => ShowOptionsPage(), 9f);
        CreateButton(_browser.transform, _packPage.transform, "X", new Vector3(0.148f, 0.083f, 0.007f), new Vector3(0.026f, 0.028f, 0.014f), Red, () => Close(), 19f);
        // The pack page has four row slots, numbered 0 to 3.
        for (var slot = 0; slot < 4; slot++)
        {
            CreatePackRow(slot);
        }

        // Page navigation below the pack grid.
        CreateButton(_browser.transform, _packPage.transform, "<", new Vector3(-0.135f, -0.091f, 0.007f), new Vector3(0.050f, 0.026f, 0.014f), DimCyan, () => MovePackPage(-1), 22f);
        _packPosition = CreateText(_packPage.transform, "1 / 1", new TabletRect(0, -91, 90, 24), 14, Cyan, TextAlignmentOptions.Center, FontStyles.Bold);
        CreateButton(_browser.transform, _packPage.transform, ">", new Vector3(0.135f, -0.091f, 0.007f), new Vector3(0.050f, 0.026f, 0.014f), DimCyan, () => MovePackPage(1), 22f);
        _packStatus = CreateText(_packPage.transform, string.Empty, new TabletRect(0, -72, 250, 10), 11,
            new Color(0.7f, 0.82f, 0.88f, 1f), TextAlignmentOptions.Center, FontStyles.Normal);

        _detailPage = new GameObject("Arc Dashboard Avatar Page");
        _detailPage.transform.SetParent(_canvasRoot.transform, false);
        // The compact 340x210 surface renders the background, wing overlay,
        // and metadata glass through direct child panels.
        _leftArcWing = new GameObject("Left Curved Glass Wing");
        _leftArcWing.transform.SetParent(_detailPage.transform, false);
        CreateImage(_leftArcWing.transform, "Left Wing Glass", ArcDashboardLayout.LeftWing, new Color(0.006f, 0.026f, 0.038f, 0.92f));
        // The cyan edge strip is 3 units wide, placed 1.5 units (half its width) in from the
        // wing's right edge, and 14 units shorter than the wing. The right wing mirrors this from
        // its left edge.
        CreateImage(_leftArcWing.transform, "Left Wing Cyan Edge", new TabletRect(ArcDashboardLayout.LeftWing.Right - 1.5f, ArcDashboardLayout.LeftWing.Y, 3f, ArcDashboardLayout.LeftWing.Height - 14f), new Color(Cyan.r, Cyan.g, Cyan.b, 0.55f));
        _rightArcWing = new GameObject("Right Curved Glass Wing");
        _rightArcWing.transform.SetParent(_detailPage.transform, false);
        CreateImage(_rightArcWing.transform, "Right Wing Glass", ArcDashboardLayout.RightWing, new Color(0.006f, 0.026f, 0.038f, 0.92f));
        CreateImage(_rightArcWing.transform, "Right Wing Cyan Edge", new TabletRect(ArcDashboardLayout.RightWing.Left + 1.5f, ArcDashboardLayout.RightWing.Y, 3f, ArcDashboardLayout.RightWing.Height - 14f), new Color(Cyan.r, Cyan.g, Cyan.b, 0.55f));
        // The title/creator/pack/position and status labels belong to a
        // single floating arc above the photo, kept as a direct child of the
        // detail page instead of an unrelated overlay canvas.
        _metadataArc = new GameObject("Floating Avatar Metadata Arc");
        _metadataArc.transform.SetParent(_detailPage.transform, false);
        CreateImage(_metadataArc.transform, "Upper Metadata Glass", new TabletRect(0f, 73f, 184f, 38f), new Color(0.006f, 0.026f, 0.038f, 0.78f));
        CreateImage(_metadataArc.transform, "Lower Metadata Glass", new TabletRect(0f, -53f, 206f, 24f), new Color(0.006f, 0.026f, 0.038f, 0.82f));
        CreateImage(_detailPage.transform, "Circular Hologram Stage", ArcDashboardLayout.Stage, new Color(0.01f, 0.18f, 0.24f, 0.10f));
        CreateButton(_browser.transform, _detailPage.transform, "BACK", PixelCenter(ArcDashboardLayout.Back), PixelSize(ArcDashboardLayout.Back), DimCyan, () => BackFromDetailPage(), 8f);
        var detailSearchButton = CreateButton(_browser.transform, _detailPage.transform, "SEARCH", PixelCenter(ArcDashboardLayout.Search), PixelSize(ArcDashboardLayout.Search), DimCyan, OpenKeyboard, 9f);
        _searchText = detailSearchButton.Label;
        CreateButton(_browser.transform, _detailPage.transform, "PACK", PixelCenter(ArcDashboardLayout.Pack), PixelSize(ArcDashboardLayout.Pack), DimCyan, () => ShowPackOptionsPage(), 9f);
        var scopeButton = CreateButton(_browser.transform, _detailPage.transform, "ALL", PixelCenter(ArcDashboardLayout.Scope), PixelSize(ArcDashboardLayout.Scope), Cyan, () => ToggleScopeOrDownloads(), 10f);
        _scopeText = scopeButton.Label;
        CreateButton(_browser.transform, _detailPage.transform, "OPTIONS", PixelCenter(ArcDashboardLayout.Options), PixelSize(ArcDashboardLayout.Options), DimCyan, () => ShowOptionsPage(), 8f);
        CreateButton(_browser.transform, _detailPage.transform, "X", PixelCenter(ArcDashboardLayout.Close), PixelSize(ArcDashboardLayout.Close), Red, () => Close(), 18f);
        CreateButton(_browser.transform, _detailPage.transform, "<", PixelCenter(ArcDashboardLayout.Previous), PixelSize(ArcDashboardLayout.Previous), DimCyan, () => MoveFocused(-1), 25f);
        CreateButton(_browser.transform, _detailPage.transform, ">", PixelCenter(ArcDashboardLayout.Next), PixelSize(ArcDashboardLayout.Next), DimCyan, () => MoveFocused(1), 25f);
        // The selected artwork starts as the placeholder and does not take raycasts, so touches
        // pass through to the controls.
        _centralArtwork = CreateRawImage(_detailPage.transform, "Selected Artwork", new TabletRect(0f, 5f, 88f, 96f), _placeholderTexture, Color.white);
        _centralArtwork.raycastTarget = false;
        _selectedName = CreateText(_metadataArc.transform, "Select an avatar", ArcDashboardLayout.Name, 15, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
        _creatorText = CreateText(_metadataArc.transform, string.Empty, ArcDashboardLayout.Creator, 9, Cyan, TextAlignmentOptions.Center, FontStyles.Normal);
        _modText = CreateText(_metadataArc.transform, string.Empty, ArcDashboardLayout.PackName, 9, new Color(0.72f, 0.82f, 0.88f, 1f), TextAlignmentOptions.Center, FontStyles.Normal);
        _positionText = CreateText(_metadataArc.transform, "0 / 0", ArcDashboardLayout.Position, 9, Cyan, TextAlignmentOptions.Center, FontStyles.Bold);
        CreateTabletHeightRuler();
        _statusText = CreateText(_metadataArc.transform, "Ready", ArcDashboardLayout.Status, 8.5f, Cyan, TextAlignmentOptions.Center, FontStyles.Bold);
        // The label and panel are kept separately so later code can restyle the action without
        // looking the button up again.
        _actionButton = CreateButton(_browser.transform, _detailPage.transform, "EQUIP", PixelCenter(ArcDashboardLayout.Action), PixelSize(ArcDashboardLayout.Action), Cyan, () => ActivateSelected(), 16f);
        _actionLabel = _actionButton.Label;
        _actionPanel = _actionButton.Panel;
        _trashButton = null;
        // The height ruler and the progress bar are built after the metadata texts, so they are
        // added later under their parents.
        CreateTabletProgressBar();

        // The secondary pages are built only after _browser and _canvasRoot exist, since each
        // builder returns early without them.
        BuildOptionsPage();
        BuildWatchPlacementPage();
        BuildDownloadsPage();
        BuildPackOptionsPage();
        BuildCompassPage();
        BuildWristOsPages();
        BuildKeyboardPage();
        BuildDeletePage();
        // Starting state: the pack library is the only visible page, the browser is hidden, and
        // the wrist OS app pages are hidden through HideWristOsAppPages(null).
        _packPage.SetActive(true);
        _detailPage.SetActive(false);
        _optionsPage?.SetActive(false);
        _watchPlacementPage?.SetActive(false);
        _downloadsPage?.SetActive(false);
        _packOptionsPage?.SetActive(false);
        _compassPage?.SetActive(false);
        HideWristOsAppPages(null);
        _keyboardPage?.SetActive(false);
        _deletePage?.SetActive(false);
        _browser.SetActive(false);
        // The preview shell is created last, after all pages exist.
        CreatePreviewShell();
        // The carousel reference is cleared and the root deactivated, so a freshly built tablet
        // stays invisible until it is opened.
        if (_root != null) { _hologramCarousel = null; _root.SetActive(false); }
    }

    /// <summary>
    /// Reset sets _hologramProjection to null, so each rebuild creates a new projection here, with
    /// the current constrained-rendering flag.
    /// </summary>
    private void BuildHologramProjection()
    {
        // No projection preset is persisted or offered: all hardware receives
        // the same projection geometry.
        _hologramProjection ??= new TeldeTecForearmProjection(_log, _constrainedRendering);
    }

    /// <summary>
    /// Places 32 small cubes on a ring of radius 0.061, each rotated by minus its angle so its long
    /// x axis lies along the tangent. For example, i = 8 gives angle π/2, position (0.061, 0) and a
    /// -90° turn. Every fourth segment is Cyan, which gives 8 bright markers.
    /// </summary>
    private void BuildModuleStage(Transform parent)
    {
        for (var i = 0; i < 32; i++)
        {
            var angle = i / 32f * MathF.PI * 2.0f;
            var x = Mathf.Sin(angle) * 0.061f;
            var y = Mathf.Cos(angle) * 0.061f;
            // Tangent to the 6.1cm ring at z 0.2cm.
            var segment = CreatePanel(parent, "Projected Module Ring", new Vector3(x, y, 0.002f),
                new Vector3(0.007f, 0.0011f, 0.0011f), i % 4 == 0 ? Cyan : DimCyan, PrimitiveType.Cube);
            segment.transform.localRotation = Quaternion.Euler(0f, 0f, -angle * Mathf.Rad2Deg);
        }
        var coreGlow = CreatePanel(parent, "Module Emitter Core", new Vector3(0f, 0f, -0.002f),
            new Vector3(0.012f, 0.012f, 0.001f), new Color(0.08f, 0.6f, 0.72f, 0.45f), PrimitiveType.Cylinder);
        // The cylinder is turned 90° about x so its flat face points along z, toward the same side
        // as the ring.
        coreGlow.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
    }

    /// <summary>
    /// Returns without building when the browser or canvas is missing, leaving _downloadsPage null.
    /// Callers then use null-conditional access on it.
    /// </summary>
    private void BuildDownloadsPage()
    {
        if (_browser == null || _canvasRoot == null)
        {
            return;
        }

        _downloadsPage = new GameObject("QuavaDor Downloads Glass Panel");
        _downloadsPage.transform.SetParent(_canvasRoot.transform, false);
        CreateImage(_downloadsPage.transform, "Downloads Glass", new TabletRect(0, 0, 286, 168), new Color(0.008f, 0.03f, 0.043f, 0.88f));
        CreateText(_downloadsPage.transform, "DOWNLOADS", new TabletRect(-55, 66, 150, 26), 18, Color.white, TextAlignmentOptions.Left, FontStyles.Bold);
        CreateButton(_browser.transform, _downloadsPage.transform, "BACK", new Vector3(0.092f, 0.066f, 0.007f), new Vector3(0.060f, 0.026f, 0.014f), DimCyan,
            () => ShowHub(), 10f);
        CreateButton(_browser.transform, _downloadsPage.transform, "X", new Vector3(0.130f, 0.066f, 0.007f), new Vector3(0.024f, 0.026f, 0.014f), Red, () => Close(), 17f);
        _downloadsSummary = CreateText(_downloadsPage.transform, "No downloads yet", new TabletRect(0f, 5f, 252f, 88f), 12f,
            Color.white, TextAlignmentOptions.TopLeft, FontStyles.Normal);
        // The cancel button is in Amber, set apart from the cyan navigation and the red close.
        CreateButton(_browser.transform, _downloadsPage.transform, "CANCEL ACTIVE", new Vector3(0f, -0.065f, 0.007f), new Vector3(0.130f, 0.030f, 0.014f), Amber,
            () => CancelActiveDownload(), 10f);
        _downloadsPage.SetActive(false);
    }

    /// <summary>
    /// Same guard as the downloads page. The page links back to the detail page, to settings and to
    /// the delete confirmation, and it starts hidden.
    /// </summary>
    private void BuildPackOptionsPage()
    {
        if (_browser == null || _canvasRoot == null)
        {
            return;
        }

        _packOptionsPage = new GameObject("Avatar Pack Options Glass Panel");
        _packOptionsPage.transform.SetParent(_canvasRoot.transform, false);
        CreateImage(_packOptionsPage.transform, "Pack Options Glass", new TabletRect(0, 0, 250, 150), new Color(0.008f, 0.03f, 0.043f, 0.90f));
        CreateText(_packOptionsPage.transform, "PACK OPTIONS", new TabletRect(0, 53, 190, 25), 17, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
        CreateButton(_browser.transform, _packOptionsPage.transform, "BACK", new Vector3(-0.076f, -0.052f, 0.007f), new Vector3(0.080f, 0.030f, 0.014f), DimCyan,
            () => ShowDetailPage(), 11f);
        CreateButton(_browser.transform, _packOptionsPage.transform, "SETTINGS", new Vector3(0f, 0.012f, 0.007f), new Vector3(0.150f, 0.034f, 0.014f), DimCyan,
            () => ShowOptionsPage(), 12f);
        CreateButton(_browser.transform, _packOptionsPage.transform, "DELETE PACK", new Vector3(0f, -0.029f, 0.007f), new Vector3(0.150f, 0.034f, 0.014f), Red,
            () => ShowDeleteConfirmation(), 11f);
        CreateButton(_browser.transform, _packOptionsPage.transform, "X", new Vector3(0.108f, 0.054f, 0.007f), new Vector3(0.024f, 0.026f, 0.014f), Red, () => Close(), 17f);
        _packOptionsPage.SetActive(false);
    }
}
