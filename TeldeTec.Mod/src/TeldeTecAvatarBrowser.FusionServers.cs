/*
 * Runs the wrist tablet's portal and Fusion lobby screens. It builds the map library page, fetches
 * public lobbies through FusionPortalBridge, shows them four to a page, shows one lobby's details,
 * and then either joins that lobby or starts placing a portal. Lobby lists, row thumbnails and
 * detail artwork all arrive asynchronously. Each request therefore carries a generation number,
 * which is checked again on the main thread so results from older requests are dropped. The
 * selection is held both as an index and as a lobby code, and each refresh brings the two back in
 * line.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using TeldeTec.Interaction;
using TeldeTec.Models;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : IDisposable
{
    /// <summary>
    /// Does nothing if the browser or the canvas root is missing. The page is created inactive and
    /// appears only through ShowWristOsPage. The text objects saved into fields are the ones later
    /// refreshes rewrite.
    /// </summary>
    private void BuildPortalLevelsPage()
    {
        if (_browser == null || _canvasRoot == null) return;
        _portalLevelsPage = new GameObject("QuavaDorOS Portal Levels"); _portalLevelsPage.transform.SetParent(_canvasRoot.transform,false);
        CreateImage(_portalLevelsPage.transform,"Level Glass",new TabletRect(0,0,276,180),new Color(0.004f,0.025f,0.040f,.97f));
        CreateText(_portalLevelsPage.transform,"MAP LIBRARY",new TabletRect(-25,72,120,20),13,Color.white,TextAlignmentOptions.Center,FontStyles.Bold);
        // BACK returns to the portals app, while X closes the whole browser rather than just this
        // page.
        CreateButton(_browser,_portalLevelsPage.transform,"BACK",new(-.112f,.072f,.008f),new(.044f,.023f,.014f),DimCyan,() => ShowPortalsPage(),8);
        CreateButton(_browser,_portalLevelsPage.transform,"SEARCH MAPS",new(.075f,.072f,.008f),new(.066f,.023f,.014f),DimCyan,() => OpenPortalLevelKeyboard(),7);
        CreateButton(_browser,_portalLevelsPage.transform,"X",new(.120f,.072f,.008f),new(.024f,.023f,.014f),Red,() => Close(),14);
        _portalLevelName = CreateText(_portalLevelsPage.transform,"Installed levels",new TabletRect(0,36,220,30),14,Color.white,TextAlignmentOptions.Center,FontStyles.Bold);
        _portalLevelDetails = CreateText(_portalLevelsPage.transform,string.Empty,new TabletRect(0,2,220,32),9,Cyan,TextAlignmentOptions.Center);
        _portalLevelPosition = CreateText(_portalLevelsPage.transform,"0 / 0",new TabletRect(0,-23,100,16),9,Cyan,TextAlignmentOptions.Center,FontStyles.Bold);
        _portalLevelStatus = CreateText(_portalLevelsPage.transform,"Choose a level",new TabletRect(0,-45,220,18),8,Color.white,TextAlignmentOptions.Center);
        // The arrow buttons move the current level result by one step in either direction.
        CreateButton(_browser,_portalLevelsPage.transform,"<",new(-.113f,-.003f,.008f),new(.033f,.040f,.014f),DimCyan,() => MovePortalLevelResult(-1),17);
        CreateButton(_browser,_portalLevelsPage.transform,">",new(.113f,-.003f,.008f),new(.033f,.040f,.014f),DimCyan,() => MovePortalLevelResult(1),17);
        // Unlike the other buttons, the action button is kept in a field so other code can reach
        // it after the page is built.
        _portalLevelActionButton = CreateButton(_browser,_portalLevelsPage.transform,"OPEN PORTAL",new(0,-.070f,.008f),new(.100f,.029f,.014f),Green,() => ActivatePortalLevelResult(),9);
        _portalLevelsPage.SetActive(false);
    }

    /// <summary>
    /// Refreshes the portal page after it becomes visible, so the button visibility and status text
    /// match the current portal state.
    /// </summary>
    private void ShowPortalsPage() { ShowWristOsPage(_portalsPage,AvatarBrowserViewState.Portals); RefreshPortalPage(); _log.Msg("QuavaDorOS Portals app opened."); }
    private void ShowPortalLevelsPage()
    {
        ShowWristOsPage(_portalLevelsPage,AvatarBrowserViewState.PortalLevels);
        // The installed level list is reloaded only when no search query is set. Reopening the
        // page with a query skips that reload before the page is redrawn.
        if (_portalLevelQuery.Length == 0) RefreshInstalledPortalLevels(true);
        RefreshPortalLevelPage();
    }


    private void ShowFusionServersPage()
    {
        ShowWristOsPage(_fusionServersPage, AvatarBrowserViewState.FusionServers);
        // Installed levels are reloaded before drawing, because row and detail artwork is looked
        // up by matching each lobby's level against that list.
        RefreshInstalledPortalLevels(true);
        RefreshFusionServerPage();
        // A network search starts only when no lobbies are held. Reopening the page with an
        // existing list shows that list without fetching again.
        if (_fusionServers.Count == 0) RefreshFusionServers();
    }

    private void ShowFusionServerDetailsPage()
    {
        ShowWristOsPage(_fusionServerDetailsPage, AvatarBrowserViewState.FusionServers);
        RefreshFusionServerPage();
    }

    private void OpenFusionServerCodeKeyboard()
    {
        // The purpose is set before the keyboard opens because the same wrist keyboard serves
        // other kinds of input, and this value tells its submission apart.
        _wristKeyboardPurpose = WristKeyboardPurpose.FusionServerCode;
        OpenWristOsKeyboard(_fusionServerCodeInput, "JOIN FUSION SERVER");
    }

    private void SubmitFusionServerCode(string value)
    {
        // A code that fails normalization is not sent anywhere. The trimmed raw text is kept in
        // the input so the keyboard reopens with what the user typed.
        if (!FusionServerEntry.TryNormalizeCode(value, out var normalized))
        {
            _fusionServerCodeInput = value.Trim();
            ShowFusionServersPage();
            // ShowFusionServersPage may just have started a search if the list was empty. Bumping
            // the generation afterwards makes that search's callback stale, so it cannot overwrite
            // the red error below with a result count.
            ++_fusionServerRequestGeneration;
            if (_fusionServerListStatus != null)
            {
                _fusionServerListStatus.text = "Enter a valid Fusion code (letters, numbers, - or _)";
                _fusionServerListStatus.color = Red;
            }
            return;
        }

        // The normalized form is stored and used for the join, so the field shows the same code
        // that Fusion received.
        _fusionServerCodeInput = normalized;
        if (FusionPortalBridge.JoinServer(normalized, _log))
        {
            _log.Msg("QuavaDor handed a typed server code to Fusion's native join flow.");
            // A successful handoff closes the browser straight away, and no status is shown.
            BeginClose(true);
            return;
        }

        ShowFusionServersPage();
        // The generation is bumped for the same reason as in the invalid-code branch, so the join
        // failure message stays on screen.
        ++_fusionServerRequestGeneration;
        if (_fusionServerListStatus != null)
        {
            _fusionServerListStatus.text = "Fusion could not join that code - check the code and connection";
            _fusionServerListStatus.color = Red;
        }
    }

    private void RefreshFusionServers()
    {
        if (_fusionServerListStatus != null)
        {
            _fusionServerListStatus.text = "Searching public Fusion lobbies…";
            _fusionServerListStatus.color = Cyan;
        }

        // Every call claims a new generation. Only the callback whose generation still matches the
        // current counter may change the list; older replies are discarded.
        var generation = ++_fusionServerRequestGeneration;
        FusionPortalBridge.RequestPublicServers(generation, (resultGeneration, servers, error) =>
        {
            // The result is applied through _mainThread, so the list and the UI change only where
            // the queue is drained. The check runs again there because a newer request or disposal
            // may happen while the work waits in the queue.
            _mainThread.Enqueue(() =>
            {
                if (_disposed || resultGeneration != _fusionServerRequestGeneration)
                    return;
                _fusionServers.Clear();
                // Entries that fail IsValid are dropped, so every row and selection index points
                // at a lobby that can be joined.
                _fusionServers.AddRange(servers.Where(server => server.IsValid));
                // The selected lobby stays selected wherever the new list puts it.
                var kept = _fusionServers.FindIndex(server => server.Code == _selectedFusionServerCode);
                if (kept >= 0) _fusionServerIndex = kept;
                _fusionServerIndex = Math.Clamp(_fusionServerIndex, 0, Math.Max(0, _fusionServers.Count - 1));
                // The page is clamped to the new page count. With 9 lobbies that is ceil(9/4) = 3
                // pages, so the index is limited to 0 through 2.
                _fusionServerPageIndex = Math.Clamp(_fusionServerPageIndex, 0, Math.Max(0, (int)Math.Ceiling(_fusionServers.Count / 4.0) - 1));
                if (_fusionServers.Count > 0)
                    _selectedFusionServerCode = _fusionServers[_fusionServerIndex].Code;
                RefreshFusionServerPage();
                if (_fusionServerListStatus != null)
                {
                    // A non-blank error replaces the room count and turns the status red.
                    // Otherwise the count of valid lobbies is shown in cyan.
                    _fusionServerListStatus.text = string.IsNullOrWhiteSpace(error)
                        ? $"{_fusionServers.Count} public Fusion rooms"
                        : Readable(error);
                    _fusionServerListStatus.color = string.IsNullOrWhiteSpace(error) ? Cyan : Red;
                }
            });
        });
    }

    private void MoveFusionServerPage(int direction)
    {
        // The page count is at least 1, so an empty list never divides by zero. Adding the count
        // before the modulo makes backward moves wrap: page 0 moving -1 out of 3 pages gives (0 -
        // 1 + 3) % 3 = 2.
        var count = Math.Max(1, (int)Math.Ceiling(_fusionServers.Count / 4.0));
        _fusionServerPageIndex = (_fusionServerPageIndex + direction + count) % count;
        RefreshFusionServerPage();
    }

    private void SelectFusionServerRow(int slot)
    {
        // The slot is turned into a list index through the four-per-page layout. For example, page
        // 2 slot 1 is index 9, which is ignored when only 9 lobbies exist.
        var index = _fusionServerPageIndex * 4 + slot;
        if (index < 0 || index >= _fusionServers.Count) return;
        _fusionServerIndex = index;
        _selectedFusionServerCode = _fusionServers[index].Code;
        ShowFusionServerDetailsPage();
    }

    private FusionServerEntry? SelectedFusionServer()
        => _fusionServers.FirstOrDefault(server => server.Code.Equals(_selectedFusionServerCode, StringComparison.OrdinalIgnoreCase));

    private void RefreshFusionServerPage()
    {
        RefreshFusionServerListPage();
        RefreshFusionServerDetailsPage();
    }

    private void RefreshFusionServerListPage()
    {
        // Runs only while the list page is active. Hidden-page refreshes cost nothing, and the
        // page is redrawn whenever it is shown.
        if (_fusionServersPage?.activeSelf != true) return;
        var pageCount = Math.Max(1, (int)Math.Ceiling(_fusionServers.Count / 4.0));
        _fusionServerPageIndex = Math.Clamp(_fusionServerPageIndex, 0, pageCount - 1);
        if (_fusionServerListPosition != null)
            _fusionServerListPosition.text = $"{_fusionServerPageIndex + 1} / {pageCount}";
        for (var slot = 0; slot < _fusionServerRows.Count; slot++)
        {
            // Each row slot maps to the same four-per-page index used by SelectFusionServerRow.
            // Rows past the end of the list are hidden along with their artwork.
            var index = _fusionServerPageIndex * 4 + slot;
            var row = _fusionServerRows[slot];
            var hasServer = index < _fusionServers.Count;
            row.Root.SetActive(hasServer);
            if (slot < _fusionServerRowArtwork.Count)
                _fusionServerRowArtwork[slot].gameObject.SetActive(hasServer);
            if (!hasServer)
            {
                // Clearing an empty slot's cached code means a lobby landing in that slot later
                // does not match the cache, so its artwork is loaded again.
                _fusionServerRowArtworkCodes[slot] = string.Empty;
                continue;
            }
            var server = _fusionServers[index];
            row.Label.text = $"{server.Name}\n{server.Level}  •  {server.PopulationLabel}  •  {server.Host}";
            RefreshFusionServerRowArtwork(slot, server);
        }
        if (_fusionServers.Count == 0 && _fusionServerListStatus != null)
        {
            // This amber notice overwrites any count or error text whenever the list is empty and
            // the list page is drawn.
            _fusionServerListStatus.text = "No joinable lobbies • refresh after Fusion signs in";
            _fusionServerListStatus.color = Amber;
        }
    }

    private void RefreshFusionServerDetailsPage()
    {
        if (_fusionServerDetailsPage?.activeSelf != true) return;
        if (_fusionServers.Count == 0)
        {
            // With no lobbies, the details page resets every field, hides both join buttons and
            // clears the artwork code. That way, the next lobby shown loads its own image.
            if (_fusionServerName != null) _fusionServerName.text = "Lobby unavailable";
            if (_fusionServerDetails != null) _fusionServerDetails.text = "Return to the server list and refresh";
            if (_fusionServerDescription != null) _fusionServerDescription.text = string.Empty;
            if (_fusionServerMembers != null) _fusionServerMembers.text = string.Empty;
            if (_fusionServerPosition != null) _fusionServerPosition.text = "0 / 0";
            if (_fusionServerActionButton != null) _fusionServerActionButton.Root.SetActive(false);
            if (_fusionServerJoinButton != null) _fusionServerJoinButton.Root.SetActive(false);
            if (_fusionServerArtwork != null) _fusionServerArtwork.texture = _placeholderTexture;
            _fusionServerArtworkCode = string.Empty;
            return;
        }

        // The index is clamped to the current list and then written back as the selected code.
        // This keeps joining and portal placement aimed at the lobby on screen.
        _fusionServerIndex = Math.Clamp(_fusionServerIndex, 0, _fusionServers.Count - 1);
        var server = _fusionServers[_fusionServerIndex];
        _selectedFusionServerCode = server.Code;
        if (_fusionServerName != null) _fusionServerName.text = server.Name;
        if (_fusionServerDetails != null)
            _fusionServerDetails.text = $"{server.Level}\n{server.Gamemode}  •  {server.PopulationLabel}\nHost: {server.Host}" +
                                        (string.IsNullOrWhiteSpace(server.Version) ? string.Empty : $"  •  v{server.Version}");
        if (_fusionServerDescription != null)
            _fusionServerDescription.text = string.IsNullOrWhiteSpace(server.Description)
                ? "No server description"
                : Readable(server.Description);
        if (_fusionServerMembers != null)
            _fusionServerMembers.text = server.Members.Count == 0
                ? "Players: " + server.PopulationLabel
                : "Players: " + string.Join("  •  ", server.Members.Take(8));
        if (_fusionServerPosition != null)
            _fusionServerPosition.text = $"{_fusionServerIndex + 1} / {_fusionServers.Count}";
        if (_fusionServerActionButton != null) _fusionServerActionButton.Root.SetActive(!server.Full);
        // Both join paths are hidden for a full room, so a full lobby can be viewed but not
        // entered from here.
        if (_fusionServerJoinButton != null) _fusionServerJoinButton.Root.SetActive(!server.Full);
        if (_fusionServerStatus != null)
        {
            // Full takes priority over level availability. A joinable lobby is READY only when its
            // map is installed; otherwise it is amber and needs a download.
            _fusionServerStatus.text = server.Full ? "ROOM FULL" : server.HasLevel ? "READY" : "MAP DOWNLOAD REQUIRED";
            _fusionServerStatus.color = server.Full ? Red : server.HasLevel ? Green : Amber;
        }
        RefreshFusionServerArtwork(server);
    }

    private void JoinSelectedFusionServer()
    {
        var server = SelectedFusionServer();
        // The lobby is looked up by code rather than by index, so a list that changed since it was
        // shown cannot send the player to a different room.
        if (server == null || !server.IsValid)
        {
            if (_fusionServerStatus != null)
            {
                _fusionServerStatus.text = "Lobby is no longer available";
                _fusionServerStatus.color = Red;
            }
            return;
        }
        if (FusionPortalBridge.JoinServer(server.Code, _log))
        {
            BeginClose(true);
            return;
        }
        if (_fusionServerStatus != null)
        {
            _fusionServerStatus.text = "Fusion could not join this lobby";
            _fusionServerStatus.color = Red;
        }
    }

    private void RefreshFusionServerRowArtwork(int slot, FusionServerEntry server)
    {
        if (slot < 0 || slot >= _fusionServerRowArtwork.Count) return;
        // A slot that already shows this lobby is left alone. This keeps repeated list redraws
        // from restarting its download.
        if (_fusionServerRowArtworkCodes[slot].Equals(server.Code, StringComparison.OrdinalIgnoreCase))
            return;

        _fusionServerRowArtworkCodes[slot] = server.Code;
        // The per-slot generation increment invalidates any load still pending for that slot's
        // previous lobby. The placeholder shows until the new image arrives.
        var generation = ++_fusionServerRowArtworkGenerations[slot];
        _fusionServerRowArtwork[slot].texture = _placeholderTexture;
        // An installed level matches by barcode when the lobby has one, or by level name in either
        // case, and its artwork URL is preferred over a lookup.
        var installedLevel = _installedPortalLevels.FirstOrDefault(level =>
            (!string.IsNullOrWhiteSpace(server.LevelBarcode) && level.LevelBarcode.Equals(server.LevelBarcode, StringComparison.OrdinalIgnoreCase)) ||
            level.Name.Equals(server.Level, StringComparison.OrdinalIgnoreCase));
        if (installedLevel != null && !string.IsNullOrWhiteSpace(installedLevel.ArtworkUrl))
        {
            LoadFusionServerRowArtwork(slot, server.Code, installedLevel.ArtworkUrl, generation);
            return;
        }
        // With no installed match, a positive mod id triggers an asynchronous details lookup.
        // Otherwise the placeholder stays.
        if (server.LevelModId > 0)
            _ = LoadFusionServerRowArtworkAsync(slot, server, generation);
    }

    private async Task LoadFusionServerRowArtworkAsync(int slot, FusionServerEntry server, int generation)
    {
        try
        {
            // ConfigureAwait(false) lets the continuation run away from the main thread. That is
            // why the texture request is queued back through _mainThread instead of running here.
            var mod = await _service.GetModDetailsAsync(server.LevelModId).ConfigureAwait(false);
            _mainThread.Enqueue(() => LoadFusionServerRowArtwork(slot, server.Code, mod.Logo.Thumbnail, generation));
        }
        catch
        {
        }
    }

    private void LoadFusionServerRowArtwork(int slot, string code, string url, int generation)
    {
        // The slot's generation and code are checked before the download starts. Between the
        // lookup and this call, the slot may have been reassigned to another lobby.
        if (slot < 0 || slot >= _fusionServerRowArtwork.Count || string.IsNullOrWhiteSpace(url) ||
            generation != _fusionServerRowArtworkGenerations[slot] ||
            !_fusionServerRowArtworkCodes[slot].Equals(code, StringComparison.OrdinalIgnoreCase))
            return;
        _thumbnails.Load(url, texture =>
        {
            // The same checks repeat when the texture arrives, since scrolling during the download
            // can reuse the slot. A null texture falls back to the placeholder.
            if (_disposed || slot >= _fusionServerRowArtwork.Count || generation != _fusionServerRowArtworkGenerations[slot] ||
                !_fusionServerRowArtworkCodes[slot].Equals(code, StringComparison.OrdinalIgnoreCase))
                return;
            _fusionServerRowArtwork[slot].texture = texture ?? _placeholderTexture;
        });
    }

    private void RefreshFusionServerArtwork(FusionServerEntry server)
    {
        if (_fusionServerArtwork == null) return;
        // Shares the row artwork logic but uses a single generation for the detail image. Showing
        // the same lobby again keeps the current image.
        if (_fusionServerArtworkCode.Equals(server.Code, StringComparison.OrdinalIgnoreCase)) return;
        _fusionServerArtworkCode = server.Code;
        var generation = ++_fusionServerArtworkGeneration;
        _fusionServerArtwork.texture = _placeholderTexture;
        var installedLevel = _installedPortalLevels.FirstOrDefault(level =>
            (!string.IsNullOrWhiteSpace(server.LevelBarcode) && level.LevelBarcode.Equals(server.LevelBarcode, StringComparison.OrdinalIgnoreCase)) ||
            level.Name.Equals(server.Level, StringComparison.OrdinalIgnoreCase));
        if (installedLevel != null && !string.IsNullOrWhiteSpace(installedLevel.ArtworkUrl))
        {
            LoadFusionServerArtwork(installedLevel.ArtworkUrl, generation);
            return;
        }
        if (server.LevelModId > 0)
            _ = LoadFusionServerArtworkAsync(server.LevelModId, generation);
    }

    private async Task LoadFusionServerArtworkAsync(long modId, int generation)
    {
        try
        {
            var mod = await _service.GetModDetailsAsync(modId).ConfigureAwait(false);
            _mainThread.Enqueue(() => LoadFusionServerArtwork(mod.Logo.Thumbnail, generation));
        }
        catch
        {
        }
    }

    private void LoadFusionServerArtwork(string url, int generation)
    {
        // A blank URL or a newer detail generation stops the load before it starts. The callback
        // checks again in case the browser was disposed or the lobby changed meanwhile.
        if (string.IsNullOrWhiteSpace(url) || generation != _fusionServerArtworkGeneration) return;
        _thumbnails.Load(url, texture =>
        {
            if (_disposed || generation != _fusionServerArtworkGeneration || _fusionServerArtwork == null) return;
            _fusionServerArtwork.texture = texture ?? _placeholderTexture;
        });
    }
    private void RefreshPortalPage()
    {
        // With canManage set to true, the local and world buttons stay visible. The remove, levels
        // and servers buttons switch on whether a portal is active.
        var canManage = true;
        if (_portalLocalButton != null) _portalLocalButton.Root.SetActive(canManage);
        if (_portalWorldButton != null) _portalWorldButton.Root.SetActive(canManage);
        if (_portalRemoveButton != null) _portalRemoveButton.Root.SetActive(canManage && _activePortal != null);
        if (_portalLevelsButton != null) _portalLevelsButton.Root.SetActive(canManage && _activePortal == null);
        if (_portalServersButton != null) _portalServersButton.Root.SetActive(canManage && _activePortal == null);
        if (_portalModeText != null)
            _portalModeText.text = IsFusionConnected() && !IsFusionHost()
                ? "CLIENT PORTAL  •  WORLD GATES LEAVE LOBBY"
                : "POINT WITH CONTROLLER  •  TRIGGER TO PLACE";
        if (_portalStatus == null) return;
        // During placement only the colour is reset. The prompt text set when placement began is
        // left in place.
        if (_portalPlacementStage != PortalPlacementStage.None)
        {
            _portalStatus.color = Amber;
            return;
        }
        if (_activePortal != null)
        {
            // The active portal's kind chooses the message. Any kind other than a local pair or a
            // server gate is reported as a World Gate.
            _portalStatus.text = _activePortal.Kind == PortalLinkKind.LocalPair
                ? "Local link open  •  walk through either side"
                : _activePortal.Kind == PortalLinkKind.FusionServerGate
                    ? "Join portal open  •  " + _activePortal.DestinationTitle
                    : "World Gate open  •  " + _activePortal.DestinationTitle;
            _portalStatus.color = Green;
            return;
        }
        RefreshInstalledPortalLevels(false);
        var selected = SelectedPortalLevel();
        // When no portal exists, the text either explains both portal modes or names the selected
        // level ready to be placed.
        _portalStatus.text = selected == null
            ? "LOCAL LINK: place entrance, then exit\nWORLD GATE: choose LEVELS, then place"
            : "Selected world: " + selected.Name + "\nTouch WORLD GATE, point, then trigger";
        _portalStatus.color = Cyan;
    }

    private void BeginLocalPortalPlacement()
    {
        // Local placement needs no level. It replaces any current portal and starts at the
        // entrance stage.
        if (!CanControlPortals()) return;

        ReplacePortalForPlacement();
        _portalPlacementStage = PortalPlacementStage.LocalEntrance;
        // The trigger is marked as held and the pointer becomes ready 0.20 seconds later. Because
        // the delay is measured on Time.unscaledTime, a slowed or paused game clock does not
        // change it.
        _portalTriggerHeld = true;
        _portalPointerReadyAt = Time.unscaledTime + 0.20f;
        EnsurePortalPointer();
        SetPortalStatus("Point at a wall or floor  •  trigger sets ENTRANCE", Amber);
        RequireInputRearm();
    }

    private void BeginWorldPortalPlacement()
    {
        if (!CanControlPortals()) return;

        RefreshInstalledPortalLevels(true);
        // Levels are reloaded first, and placement stops with a red status when none are
        // installed. This way the gate always has a destination list.
        if (_portalLevels.Count == 0)
        {
            SetPortalStatus("No installed BONELAB levels found", Red);
            return;
        }

        if (string.IsNullOrWhiteSpace(_selectedPortalLevelBarcode))
            _selectedPortalLevelBarcode = _portalLevels[0].LevelBarcode;

        ReplacePortalForPlacement();
        _portalPlacementStage = PortalPlacementStage.WorldEntrance;
        _portalTriggerHeld = true;
        _portalPointerReadyAt = Time.unscaledTime + 0.20f;
        EnsurePortalPointer();
        var selected = SelectedPortalLevel();
        SetPortalStatus((selected?.Name ?? "Level") + "\nPoint and pull trigger to place gate", Amber);
        RequireInputRearm();
    }

    private void BeginFusionServerPortalPlacement()
    {
        // The lobby is resolved by its stored code before any portal is replaced. An unavailable
        // lobby leaves the current portal untouched.
        var server = SelectedFusionServer();
        if (server == null || !server.IsValid)
        {
            if (_fusionServerStatus != null)
            {
                _fusionServerStatus.text = "Refresh and choose a valid Fusion lobby";
                _fusionServerStatus.color = Red;
            }
            return;
        }
        ReplacePortalForPlacement();
        _portalPlacementStage = PortalPlacementStage.FusionServerEntrance;
        _portalTriggerHeld = true;
        _portalPointerReadyAt = Time.unscaledTime + 0.20f;
        EnsurePortalPointer();
        if (_fusionServerStatus != null)
        {
            _fusionServerStatus.text = "Point anywhere and pull trigger to place the join portal";
            _fusionServerStatus.color = Amber;
        }
        RequireInputRearm();
    }
}
