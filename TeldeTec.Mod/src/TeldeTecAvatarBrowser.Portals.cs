/*
 * Places, links, crosses and removes portals for the wrist browser, and builds the wrist OS home
 * screen. A placement stage field drives CommitPortalEndpoint: a local link takes two commits
 * (entrance, then exit), while world and Fusion server gates open on one commit. The active
 * portal, a generation counter, two guards and a previous-head flag are shared state, and every
 * path that opens, receives, crosses or removes a portal resets the guards and the flag.
 * Generation numbers order changes between peers, and state or removals older than the local
 * counter are dropped. BuildWristOsHome attaches the SDK host, registers apps once and wires home
 * buttons to the app router.
 */
using System;
using TeldeTec.Interaction;
using BoneLib;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using QuavaDor.SDK;
using Object = UnityEngine.Object;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : IDisposable
{
    /// <summary>
    /// Turns a pointed-at endpoint into a portal according to the current placement stage, or
    /// stores it as the first half of a local pair.
    /// </summary>
    private void CommitPortalEndpoint(PortalEndpoint endpoint)
    {
        // First commit of a local link: the entrance is stored, the stage moves to LocalExit and
        // only a preview is shown. The method returns before any portal or generation is created.
        if (_portalPlacementStage == PortalPlacementStage.LocalEntrance)
        {
            _pendingPortalEntrance = endpoint;
            _portalPlacementStage = PortalPlacementStage.LocalExit;
            _portalTriggerHeld = true;
            if (_portalVisual == null) _portalVisual = new TeldeTecPortalVisual(_constrainedRendering);
            _portalVisual.ShowPreview(endpoint, PortalMath.ResolveDiameter(CurrentPlayerHeight()), _preferences.ReducedMotion, Cyan);
            SetPortalStatus("Entrance set  •  point and trigger to set EXIT", Amber);
            _log.Msg("QuavaDor Local Link entrance placed; waiting for the exit endpoint.");
            return;
        }
        // The diameter follows the current player height through PortalMath.ResolveDiameter and is
        // stored in the new state.
        float diameter = PortalMath.ResolveDiameter(CurrentPlayerHeight());
        // Pre-increment gives the new portal a generation above any already seen. Receivers drop
        // anything lower, so peers take this state over an older one.
        int generation = ++_portalGeneration;
        string scene = SceneManager.GetActiveScene().name ?? "unknown";
        // The kind follows the stage. World and Fusion gates also need a selected level or server.
        // If nothing matches (for example LocalExit with no stored entrance, or no level
        // selected), the method returns with no portal and the placement stage unchanged.
        if (_portalPlacementStage == PortalPlacementStage.LocalExit && _pendingPortalEntrance.HasValue)
            _activePortal = new PortalLinkState(generation, PortalLinkKind.LocalPair, scene, _pendingPortalEntrance.Value, endpoint, string.Empty, string.Empty, "Local Link", diameter);
        else if (_portalPlacementStage == PortalPlacementStage.WorldEntrance && SelectedPortalLevel() is PortalDestinationEntry level)
            _activePortal = new PortalLinkState(generation, PortalLinkKind.WorldGate, scene, endpoint, null, level.LevelBarcode, string.Empty, level.Name, diameter);
        else if (_portalPlacementStage == PortalPlacementStage.FusionServerEntrance && SelectedFusionServer() is FusionServerEntry server)
            _activePortal = new PortalLinkState(generation, PortalLinkKind.FusionServerGate, scene, endpoint, null, string.Empty, string.Empty, server.Name, diameter)
            { DestinationServerCode = server.Code, DestinationServerLobbyId = server.LobbyId };
        else return;

        _activePortalLocallyCreated = true;
        // _activePortal is already set here, so CancelPortalPlacement sees no uncommitted entrance
        // and does not hide the preview visual that Show then replaces.
        CancelPortalPlacement();
        if (_portalVisual == null) _portalVisual = new TeldeTecPortalVisual(_constrainedRendering);
        _portalVisual.Show(_activePortal, _preferences.ReducedMotion, Cyan);
        _portalEntranceGuard.Reset();
        _portalExitGuard.Reset();
        _hasPreviousPortalHead = false;
        // Only local pairs and world gates are published to peers. A Fusion server gate stays on
        // this client, matching RemovePortal, which also skips broadcasting for that kind.
        if (_activePortal.Kind != PortalLinkKind.FusionServerGate) BroadcastPortalState(_activePortal);
        _log.Msg(_activePortal.Kind == PortalLinkKind.LocalPair ? "QuavaDor two-way Local Link opened." : _activePortal.Kind == PortalLinkKind.FusionServerGate ? "QuavaDor Fusion server join portal opened." : "QuavaDor World Gate opened and is ready for host entry.");
        // The Fusion status label only exists once the Fusion pages are built, so a null label is
        // skipped.
        if (_activePortal.Kind == PortalLinkKind.FusionServerGate && _fusionServerStatus != null)
        {
            _fusionServerStatus.text = "Join portal open  •  walk through it to switch lobbies";
            _fusionServerStatus.color = Green;
        }
        RefreshPortalPage();
    }

    /// <summary>
    /// Maps the head pose from entry to exit with PortalMath.MapBetween and teleports the rig, but
    /// only when the mapping reports a crossing.
    /// </summary>
    private void TeleportThrough(PortalEndpoint entry, PortalEndpoint exit)
    {
        if (Player.Head == null || Player.RigManager == null) return;
        var crossing = PortalMath.MapBetween(entry, exit, ToNumerics(Player.Head.position), ToNumerics(Player.Head.rotation));
        if (!crossing.Crossed) return;
        // The exit facing is the mapped rotation applied to +Z, later flattened to the horizontal
        // plane for the teleport direction.
        Vector3 forward = ToUnity(System.Numerics.Vector3.Transform(System.Numerics.Vector3.UnitZ, crossing.Rotation));
        // The rig is teleported by its feet, so the mapped head position drops by the head's height.
        Vector3 feet = ToUnity(crossing.Position) - Vector3.up * (Player.Head.position.y - Player.RigManager.transform.position.y);
        Player.RigManager.Teleport(feet, Vector3.ProjectOnPlane(forward, Vector3.up).normalized, true);
        // Crossing state from before the jump is cleared so the new head position starts fresh at
        // the exit.
        _portalEntranceGuard.Reset();
        _portalExitGuard.Reset();
        _hasPreviousPortalHead = false;
    }

    /// <summary>
    /// Does nothing unless a world gate is active. It collapses the gate, removes it without
    /// telling peers, then asks Fusion to load the destination level.
    /// </summary>
    private void BeginWorldTravel()
    {
        if (_activePortal == null || _activePortal.Kind != PortalLinkKind.WorldGate) return;
        _portalVisual?.BeginCollapse();
        // A lobby is left only when connected as a non-host. Hosts and offline players load
        // without leaving.
        bool leaveLobby = IsFusionConnected() && !IsFusionHost();
        SetPortalStatus(leaveLobby ? "Leaving lobby and opening world…" : "Opening world for the lobby…", Amber);
        // Both barcodes are copied first because RemovePortal sets _activePortal to null.
        string barcode = _activePortal.DestinationLevelBarcode;
        string loadingScreen = _activePortal.DestinationLoadingScreenBarcode;
        RemovePortal(broadcast: false, hideImmediately: false);
        TryFusionLevelLoad(barcode, loadingScreen, leaveLobby);
    }

    /// <summary>
    /// Handles walking into a Fusion server gate. The destination is read before the portal is
    /// removed, because removal clears _activePortal.
    /// </summary>
    private void BeginFusionServerJoin()
    {
        if (_activePortal == null || _activePortal.Kind != PortalLinkKind.FusionServerGate) return;
        string code = _activePortal.DestinationServerCode;
        ulong lobbyId = _activePortal.DestinationServerLobbyId;
        _portalVisual?.BeginCollapse();
        RemovePortal(broadcast: false, hideImmediately: false);

        // While connected, the lobby handoff is queued. If it cannot be queued, the failure is
        // only noted and logged, and the browser still closes.
        if (IsFusionConnected())
        {
            if (!FusionPortalBridge.BeginServerSwitch(code, _log, lobbyId))
            {
                _latestSdkNotification = "Portal server switch failed — open Fusion and retry";
                _log.Warning("QuavaDor portal could not queue the Fusion lobby handoff.");
            }
            BeginClose(true);
            return;
        }

        // When not connected, the join is direct. On failure the browser stays open on the server
        // details page with a red status. Only a successful join closes it.
        if (!FusionPortalBridge.JoinServer(code, _log))
        {
            ShowFusionServerDetailsPage();
            if (_fusionServerStatus != null)
            {
                _fusionServerStatus.text = "Fusion could not join that lobby  •  refresh and retry";
                _fusionServerStatus.color = Red;
            }
            return;
        }
        BeginClose(true);
    }

    /// <summary>
    /// This default is for removal from the menu: it tells peers and lets the visual collapse. The
    /// buttons it reveals sit under the finger, so input is rearmed.
    /// </summary>
    private void RemovePortal() { RemovePortal(broadcast: true, hideImmediately: false); RequireInputRearm(); }

    /// <summary>
    /// Removes the active portal and clears placement. Placement is cancelled even when no portal
    /// exists, so a half-placed local entrance is still dropped.
    /// </summary>
    private void RemovePortal(bool broadcast, bool hideImmediately)
    {
        CancelPortalPlacement();
        if (_activePortal == null) return;

        // The removal gets a fresh generation so peers' ReceivePortalRemoval accepts it over the
        // state they hold.
        if (broadcast && _activePortal.Kind != PortalLinkKind.FusionServerGate)
            BroadcastPortalRemoval(++_portalGeneration);
        // hideImmediately removes the visual at once. Otherwise it plays its collapse.
        if (hideImmediately) _portalVisual?.Hide();
        else _portalVisual?.BeginCollapse();
        _activePortal = null;
        _activePortalLocallyCreated = false;
        _pendingPortalEntrance = null;
        _portalEntranceGuard.Reset();
        _portalExitGuard.Reset();
        _hasPreviousPortalHead = false;
        RefreshPortalPage();
    }

    /// <summary>
    /// Leaves placement mode: it resets the stage, drops the stored entrance and hides the pointer
    /// ray and reticle.
    /// </summary>
    private void CancelPortalPlacement()
    {
        // Evaluated before the stage is cleared. It is true only when placement was under way with
        // no active portal, the case where the visual can be showing just an entrance preview. An
        // active portal's visual is left alone.
        bool hadUncommittedEntrance = _activePortal == null && _portalPlacementStage != PortalPlacementStage.None;
        _portalPlacementStage = PortalPlacementStage.None;
        _pendingPortalEntrance = null;
        if (_portalPointerLine != null) _portalPointerLine.gameObject.SetActive(false);
        _portalPointerReticle?.SetActive(false);
        if (hadUncommittedEntrance) _portalVisual?.Hide();
    }

    /// <summary>
    /// Lazily builds the placement ray and reticle under _root, sharing one material, then shows
    /// both. With no _root it does nothing and creates nothing.
    /// </summary>
    private void EnsurePortalPointer()
    {
        if (_root == null) return;
        if (_portalMaterial is null) _portalMaterial = TeldeTecPortalVisual.CreateSharedMaterial();
        if (_portalPointerLine == null)
        {
            GameObject lineObject = new GameObject("QuavaDor Portal Placement Ray");
            lineObject.transform.SetParent(_root.transform, true);
            _portalPointerLine = lineObject.AddComponent<LineRenderer>();
            // Two world-space points make a straight ray, which the caller sets each time it aims.
            _portalPointerLine.positionCount = 2;
            _portalPointerLine.useWorldSpace = true;
            _portalPointerLine.widthMultiplier = 0.007f;
            _portalPointerLine.numCapVertices = 4;
            _portalPointerLine.sharedMaterial = _portalMaterial;
        }
        if (_portalPointerReticle == null)
        {
            _portalPointerReticle = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _portalPointerReticle.name = "QuavaDor Portal Placement Outline";
            _portalPointerReticle.transform.SetParent(_root.transform, true);
            Collider collider = _portalPointerReticle.GetComponent<Collider>();
            // The quad primitive comes with a collider. It is destroyed so the reticle carries no
            // collider.
            if (collider != null) Object.Destroy(collider);
            _portalPointerRenderer = _portalPointerReticle.GetComponent<Renderer>();
            if (_portalPointerRenderer != null) _portalPointerRenderer.sharedMaterial = _portalMaterial;
        }
        _portalPointerLine.gameObject.SetActive(true);
        _portalPointerReticle.SetActive(true);
    }

    /// <summary>
    /// The ray takes the full color. The reticle takes the same RGB at alpha 0.2 through a property
    /// block, so the shared material itself keeps its color.
    /// </summary>
    private void SetPortalPointerColor(Color color)
    {
        if (_portalPointerLine != null) _portalPointerLine.startColor = _portalPointerLine.endColor = color;
        if (_portalPointerRenderer == null) return;
        _portalPropertyBlock ??= new MaterialPropertyBlock();
        _portalPropertyBlock.SetColor("_Color",
            new Color(color.r, color.g, color.b, 0.2f));
        _portalPointerRenderer.SetPropertyBlock(_portalPropertyBlock);
    }

    /// <summary>
    /// While a Fusion server entrance is being placed, status text goes to the Fusion server label.
    /// Otherwise it goes to the portals page label. A missing label makes this a no-op.
    /// </summary>
    private void SetPortalStatus(string text, Color color)
    {
        if (_portalPlacementStage == PortalPlacementStage.FusionServerEntrance && _fusionServerStatus != null)
        {
            _fusionServerStatus.text = text;
            _fusionServerStatus.color = color;
            return;
        }
        if (_portalStatus == null) return;
        _portalStatus.text = text;
        _portalStatus.color = color;
    }

    private bool CanControlPortals() => true;
    private static bool IsFusionConnected() => FusionPortalBridge.IsConnected;
    private static bool IsFusionHost() => FusionPortalBridge.IsHost;

    private void BroadcastPortalState(PortalLinkState state) { FusionPortalBridge.Publish(state, ReceivePortalState); }

    private void BroadcastPortalRemoval(int generation) { FusionPortalBridge.Remove(generation, ReceivePortalRemoval); }

    private void TryFusionLevelLoad(string barcode, string loadingBarcode, bool leaveLobby)
    {
        FusionPortalBridge.LoadLevel(barcode, loadingBarcode, leaveLobby, _log);
    }

    /// <summary>
    /// Accepts peer state whose generation is equal to or above the local counter. Example: with a
    /// counter of 5, generation 4 is dropped, while 5 or 6 is shown and the counter takes that
    /// value. The portal is marked as not locally created.
    /// </summary>
    private void ReceivePortalState(PortalLinkState state)
    {
        if (state.Generation < _portalGeneration || !state.IsValid) return;
        _portalGeneration = state.Generation;
        _activePortal = state;
        _activePortalLocallyCreated = false;
        if (_portalVisual == null) _portalVisual = new TeldeTecPortalVisual(_constrainedRendering);
        _portalVisual.Show(state, _preferences.ReducedMotion, Cyan);
        _portalEntranceGuard.Reset();
        _portalExitGuard.Reset();
        _hasPreviousPortalHead = false;
    }

    /// <summary>
    /// Uses the same generation rule as ReceivePortalState, so a removal older than the current
    /// portal cannot close it.
    /// </summary>
    private void ReceivePortalRemoval(int generation)
    {
        if (generation < _portalGeneration) return;
        _portalGeneration = generation;
        _activePortal = null;
        _activePortalLocallyCreated = false;
        _portalVisual?.BeginCollapse();
        _portalEntranceGuard.Reset();
        _portalExitGuard.Reset();
        _hasPreviousPortalHead = false;
    }

    /// <summary>
    /// Clears all portal and Fusion page state. destroyOwnedObjects decides whether the ray,
    /// reticle and material are destroyed or only unreferenced.
    /// </summary>
    private void ResetPortals(bool destroyOwnedObjects)
    {
        CancelPortalPlacement();
        _activePortal = null;
        _activePortalLocallyCreated = false;
        _pendingPortalEntrance = null;
        _portalLevels.Clear();
        _portalLevelCrates.Clear();
        _fusionServers.Clear();
        _portalVisual?.Dispose();
        _portalVisual = null;
        if (destroyOwnedObjects)
        {
            // Each destroy has its own try, so one failure does not stop the others.
            try { if (_portalPointerLine != null) Object.Destroy(_portalPointerLine.gameObject); } catch { }
            try { if (_portalPointerReticle != null) Object.Destroy(_portalPointerReticle); } catch { }
            try { if (_portalMaterial != null) Object.Destroy(_portalMaterial); } catch { }
        }
        _portalPointerLine = null;
        _portalPointerReticle = null;
        _portalPointerRenderer = null;
        _portalMaterial = null;
        _portalPropertyBlock = null;
        _portalsPage = null;
        _portalStatus = null;
        _portalModeText = null;
        _portalLocalButton = _portalWorldButton = _portalRemoveButton = _portalLevelsButton = _portalServersButton = null;
        _portalLevelsPage = null;
        _portalLevelActionButton = null;
        _portalLevelName = _portalLevelDetails = _portalLevelPosition = _portalLevelStatus = null;
        _fusionServersPage = null;
        _fusionServerDetailsPage = null;
        _fusionServerActionButton = _fusionServerJoinButton = null;
        _fusionServerName = _fusionServerDescription = _fusionServerMembers = null;
        _fusionServerArtwork = null;
        // Generations are incremented rather than reset, so each new value differs from every
        // earlier one.
        _fusionServerArtworkGeneration++;
        _fusionServerArtworkCode = string.Empty;
        _fusionServerRows.Clear();
        _fusionServerRowArtwork.Clear();
        // Each artwork row slot loses its code and gets a new generation.
        for (int r=0;r<_fusionServerRowArtworkCodes.Length;r++){_fusionServerRowArtworkCodes[r]=string.Empty;_fusionServerRowArtworkGenerations[r]++;}
        _fusionServerListPosition = _fusionServerListStatus = _fusionServerDetails = null;
        _fusionServerPosition = _fusionServerStatus = null;
        _fusionHomePage = _fusionPlayersPage = null;
        _fusionHomeTitle = _fusionHomeSummary = _fusionHomeStatus = null;
        _fusionDisconnectButton = null;
        _fusionPlayerRows.Clear();
        _fusionPlayerImages.Clear();
        _fusionPlayersSource = null;
        _fusionPlayerPosition = _fusionPlayerStatus = null;
        // Each player image slot gets a new generation and its mod id returns to zero.
        for (int p=0;p<_fusionPlayerImageGenerations.Length;p++){_fusionPlayerImageGenerations[p]++;_fusionPlayerImageModIds[p]=0;}
    }

    /// <summary>
    /// Component-wise copies between Unity and System.Numerics types. Both quaternion constructors
    /// take x, y, z, w in the same order.
    /// </summary>
    private static System.Numerics.Vector3 ToNumerics(UnityEngine.Vector3 value) => new(value.x, value.y, value.z);
    private static UnityEngine.Vector3 ToUnity(System.Numerics.Vector3 value) => new(value.X, value.Y, value.Z);
    private static System.Numerics.Quaternion ToNumerics(UnityEngine.Quaternion value) => new(value.x, value.y, value.z, value.w);
    private static UnityEngine.Quaternion ToUnity(System.Numerics.Quaternion value) => new(value.X, value.Y, value.Z, value.W);

    /// <summary>
    /// Overload that takes the surface as a GameObject and forwards its transform.
    /// </summary>
    private TouchButton CreateButton(GameObject surfaceRoot, Transform visualParent, string text,
        Vector3 localPosition, Vector3 size, Color color, Action action, float fontSize)
        => CreateButton(surfaceRoot.transform, visualParent, text, localPosition, size, color, action, fontSize);

    /// <summary>
    /// Builds the home screen: the wordmark, a grid of six app buttons, header buttons and a status
    /// button whose label reports app launch failures.
    /// </summary>
    private void BuildWristOsHome(Transform parent)
    {
        // The SDK host is created once and kept. Attaching it again on a rebuild points
        // QuavaDorApi at this browser.
        _sdkHost ??= new RuntimeSdkHost(this);
        QuavaDorApi.AttachHost(_sdkHost);
        // Registration is skipped when apps already exist, so rebuilding the home screen does not
        // duplicate them.
        RegisterWristOsApps();
        var wordmark = CreateText(parent, "QUAVADOR", WristOsHomeHeaderLayout.Wordmark,
            13.5f, new Color(.96f,.985f,1f,1f), TextAlignmentOptions.Center, FontStyles.Bold);
        StyleOsWordmark(wordmark, 2.4f);
        var os = CreateText(parent, "OS", WristOsHomeHeaderLayout.OsMark, 14f, Cyan, TextAlignmentOptions.Center, FontStyles.Bold | FontStyles.Italic);
        StyleOsWordmark(os, 1.1f);
        CreateImage(parent, "QuavaDorOS Wordmark Light Rail", WristOsHomeHeaderLayout.AccentRail,
            new Color(Cyan.r, Cyan.g, Cyan.b, .62f));

        // The app grid has three columns at x -0.087, 0 and 0.087 and two rows at y 0.023 and
        // -0.015, with every button the same size.
        CreateButton(_hub.transform, parent, "AVATARS", new Vector3(-0.087f, 0.023f, 0.008f),
            new Vector3(0.078f,0.028f,0.014f), Cyan, () => OpenOsApp(WristOsAppId.Avatars), 8.5f);
        CreateButton(_hub.transform, parent, "FUSION", new Vector3(0f, 0.023f, 0.008f),
            new Vector3(0.078f,0.028f,0.014f), new Color(.15f,.38f,.72f,1), () => OpenOsApp(WristOsAppId.Fusion), 8.5f);
        CreateButton(_hub.transform, parent, "MOD APPS", new Vector3(0.087f, 0.023f, 0.008f),
            new Vector3(0.078f,0.028f,0.014f), new Color(.1f,.43f,.55f,1), () => OpenOsApp(WristOsAppId.CodeMods), 8f);
        CreateButton(_hub.transform, parent, "MINI MAP", new Vector3(-0.087f, -0.015f, 0.008f),
            new Vector3(0.078f,0.028f,0.014f), new Color(.05f,.35f,.28f,1), () => OpenOsApp(WristOsAppId.MiniMap), 8f);
        CreateButton(_hub.transform, parent, "COMPASS", new Vector3(0f, -0.015f, 0.008f),
            new Vector3(0.078f,0.028f,0.014f), new Color(.16f,.30f,.48f,1), () => OpenOsApp(WristOsAppId.Compass), 8f);
        CreateButton(_hub.transform, parent, "PORTALS", new Vector3(0.087f, -0.015f, 0.008f),
            new Vector3(0.078f,0.028f,0.014f), new Color(.08f,.37f,.48f,1), () => OpenOsApp(WristOsAppId.Portals), 8f);

        // Header buttons take their position and size from the pixel layout through PixelCenter
        // and PixelSize, not from fixed local offsets.
        CreateButton(_hub.transform, parent, "DL", PixelCenter(WristOsHomeHeaderLayout.Download),
            PixelSize(WristOsHomeHeaderLayout.Download), new Color(.35f,.15f,.04f,1), ShowDownloadsPage, 8f);
        CreateButton(_hub.transform, parent, "SET", PixelCenter(WristOsHomeHeaderLayout.Settings),
            PixelSize(WristOsHomeHeaderLayout.Settings), DimCyan, ShowOptionsPage, 6f);
        CreateButton(_hub.transform, parent, "X", PixelCenter(WristOsHomeHeaderLayout.Close),
            PixelSize(WristOsHomeHeaderLayout.Close), Red, Close, 16f);

        // Only the label is kept. OpenOsApp writes failures to it.
        _osStatusText = CreateButton(_hub.transform, parent, "SYSTEM READY",
            new Vector3(0f, -0.059f, 0.008f), new Vector3(0.126f,0.019f,0.012f),
            new Color(.018f,.12f,.16f,1), ShowNotificationCenter, 7f).Label;
    }

    /// <summary>
    /// Applies the wordmark look: the chosen font when one is found, fixed size, black weight, the
    /// given spacing, a dark outline and truncation.
    /// </summary>
    private static void StyleOsWordmark(TMP_Text text, float spacing)
    {
        var font = ResolveOsWordmarkFont();
        if (font != null) text.font = font;
        text.enableAutoSizing = false;
        text.fontWeight = FontWeight.Black;
        text.characterSpacing = spacing;
        text.outlineWidth = 0.10f;
        text.outlineColor = new Color32(0, 12, 22, 220);
        text.overflowMode = TextOverflowModes.Truncate;
    }

    /// <summary>
    /// Picks the loaded TMP font whose name scores highest on a fixed list of families. The result
    /// is cached in static fields.
    /// </summary>
    private static TMP_FontAsset ResolveOsWordmarkFont()
    {
        if (_osWordmarkFontResolved) return _osWordmarkFont ?? TMP_Settings.defaultFontAsset;
        // The flag is set before the scan, so a scan that throws or finds nothing is not repeated,
        // and later calls return the default font.
        _osWordmarkFontResolved = true;
        try
        {
            int best = 0;
            foreach (var candidate in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (candidate == null) continue;
                string name = candidate.name?.ToUpperInvariant() ?? string.Empty;
                int score = name.Contains("DIN", StringComparison.Ordinal) ? 100
                    : name.Contains("EUROSTILE", StringComparison.Ordinal) ? 95
                    : name.Contains("AGENCY", StringComparison.Ordinal) ? 90
                    : name.Contains("ROBOTO CONDENSED", StringComparison.Ordinal) ? 85
                    : name.Contains("OSWALD", StringComparison.Ordinal) ? 80
                    : name.Contains("BARLOW", StringComparison.Ordinal) ? 75 : 0;
                // Strict comparison keeps the first font met among equal scores. A score of 0
                // never replaces the null choice, so with no match the TMP default font is
                // returned.
                if (score > best)
                {
                    best = score;
                    _osWordmarkFont = candidate;
                }
            }
        }
        catch { }
        return _osWordmarkFont ?? TMP_Settings.defaultFontAsset;
    }

    /// <summary>
    /// Registers the six home apps with the router, each bound to the method that shows its page.
    /// </summary>
    private void RegisterWristOsApps()
    {
        if (_osRouter.Apps.Count > 0) return;
        _osRouter.Register(new RuntimeWristOsApp(WristOsAppId.Avatars, "Avatars", OpenAvatarsFromOs));
        _osRouter.Register(new RuntimeWristOsApp(WristOsAppId.Fusion, "Fusion", ShowFusionHomePage));
        _osRouter.Register(new RuntimeWristOsApp(WristOsAppId.CodeMods, "Mod Apps", ShowCodeModsPage));
        _osRouter.Register(new RuntimeWristOsApp(WristOsAppId.MiniMap, "Mini Map", ShowMiniMapPage));
        _osRouter.Register(new RuntimeWristOsApp(WristOsAppId.Compass, "Compass", ShowCompassPage));
        _osRouter.Register(new RuntimeWristOsApp(WristOsAppId.Portals, "Portals", ShowPortalsPage));
    }

    /// <summary>
    /// When the router cannot open the app, the home status button turns red and reads APP
    /// UNAVAILABLE.
    /// </summary>
    private void OpenOsApp(WristOsAppId id)
    {
        if (!_osRouter.OpenApp(id) && _osStatusText != null)
        {
            _osStatusText.text = "APP UNAVAILABLE";
            _osStatusText.color = Red;
        }
    }

    /// <summary>
    /// Switches from the hub to the avatar browser and resets it to the full installed library.
    /// </summary>
    private void OpenAvatarsFromOs()
    {
        if (_browser == null) return;
        // An empty avatar list triggers a local library refresh before the browser is shown.
        if (_runtime.GetAllAvatars().Count == 0) _runtime.RefreshLocalLibrary();
        _launcher?.SetActive(false);
        _hub?.SetActive(false);
        _browser.SetActive(true);
        StartHologramProjection();
        _query = string.Empty;
        _downloadsOnly = false;
        _selectedPackId = null;
        _scope = AvatarBrowseScope.AllInstalled;
        // The saved pre-search scope equals the new scope, so leaving a later search returns to
        // all installed avatars.
        _scopeBeforeSearch = _scope;
        _viewState = AvatarBrowserViewState.Library;
        _selectedIdentity = string.Empty;
        RememberScope();
        ShowAllAvatars();
    }

    /// <summary>
    /// Builds the secondary OS pages. It needs both the browser and the canvas root, and builds
    /// nothing if either is missing.
    /// </summary>
    private void BuildWristOsPages()
    {
        if (_browser == null || _canvasRoot == null) return;
        BuildCodeModsPage();
        BuildMiniMapPage();
        BuildPortalsPage();
        BuildFusionExperiencePages();
        BuildNotificationCenter();
    }
}
