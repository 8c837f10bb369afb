/*
 * Builds three tablet pages (settings, watch placement and an on-screen keyboard) under the canvas
 * root, and moves the avatar browser between its pack list, detail, options and hub views. The
 * build methods need `_browser` and `_canvasRoot` to exist and do nothing otherwise. Navigation
 * shares `_query`, `_viewState`, `_scope`, `_selectedPackId`, `_entries` and the two cursors, so
 * every page switch resets these together. Switching to the pack or options page hides the other
 * pages and clears any preview state. The pack list is drawn four rows per page, and its
 * thumbnails load asynchronously behind per-row generation checks.
 */
using System;
using System.Linq;
using TeldeTec.Avatars;
using TeldeTec.Interaction;
using Il2CppTMPro;
using UnityEngine;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser
{
    /// <summary>
    /// Each setting row is a label created with empty text next to one or two buttons. Buttons are
    /// placed in browser-local units and labels in canvas units at 1000 per unit, so a label at y
    /// 51 sits beside a button at y 0.051. RefreshOptionLabels fills every label at the end.
    /// </summary>
    private void BuildOptionsPage()
    {
        if (_browser == null || _canvasRoot == null) return;

        _optionsPage = new GameObject("QuavaDor Options Page");
        _optionsPage.transform.SetParent(_canvasRoot.transform, false);
        var page = _optionsPage.transform;
        var browser = _browser.transform;

        CreateText(page, "SETTINGS", new TabletRect(-92f, 82f, 112f, 28f), 18f, Color.white, TextAlignmentOptions.MidlineLeft, FontStyles.Bold);
        // BACK leaves through BackFromOptions, which can use `_optionsReturnToHub`, recorded by
        // ShowOptionsPage.
        CreateButton(browser, page, "BACK", new Vector3(0.108f, 0.082f, 0.007f), new Vector3(0.064f, 0.028f, 0.014f), DimCyan, BackFromOptions, 12f);
        CreateButton(browser, page, "X", new Vector3(0.151f, 0.082f, 0.007f), new Vector3(0.026f, 0.028f, 0.014f), Red, Close, 19f);

        // The text starts empty because RefreshOptionLabels writes the current preference into it.
        _startingViewText = CreateText(page, string.Empty, new TabletRect(-58f, 51f, 194f, 17f), 11f, Color.white, TextAlignmentOptions.MidlineLeft, FontStyles.Bold);
        CreateButton(browser, page, "CHANGE", new Vector3(0.112f, 0.051f, 0.007f), new Vector3(0.072f, 0.02f, 0.014f), Cyan, CycleStartingView, 8f);

        _sortText = CreateText(page, string.Empty, new TabletRect(-58f, 30f, 194f, 17f), 11f, Color.white, TextAlignmentOptions.MidlineLeft, FontStyles.Normal);
        CreateButton(browser, page, "CHANGE", new Vector3(0.112f, 0.03f, 0.007f), new Vector3(0.072f, 0.02f, 0.014f), DimCyan, CyclePackSort, 8f);

        _themeText = CreateText(page, string.Empty, new TabletRect(-58f, 9f, 194f, 17f), 11f, Color.white, TextAlignmentOptions.MidlineLeft, FontStyles.Normal);
        CreateButton(browser, page, "THEME", new Vector3(0.112f, 0.009f, 0.007f), new Vector3(0.072f, 0.02f, 0.014f), DimCyan, CycleTheme, 8f);

        _clockText = CreateText(page, string.Empty, new TabletRect(-58f, -12f, 194f, 17f), 11f, Color.white, TextAlignmentOptions.MidlineLeft, FontStyles.Normal);
        CreateButton(browser, page, "SWITCH", new Vector3(0.112f, -0.012f, 0.007f), new Vector3(0.072f, 0.02f, 0.014f), DimCyan, ToggleClockFormat, 8f);

        _wristText = CreateText(page, string.Empty, new TabletRect(-58f, -33f, 194f, 17f), 11f, Color.white, TextAlignmentOptions.MidlineLeft, FontStyles.Normal);
        CreateButton(browser, page, "SIDE", new Vector3(0.088f, -0.033f, 0.007f), new Vector3(0.03f, 0.02f, 0.014f), DimCyan, ToggleWrist, 7f);
        // PLACE opens the watch placement page. ShowOptionsPage does not record
        // `_optionsReturnToHub` again when it is reached from that page.
        CreateButton(browser, page, "PLACE", new Vector3(0.132f, -0.033f, 0.007f), new Vector3(0.046f, 0.02f, 0.014f), Cyan, ShowWatchPlacementPage, 7f);

        _scaleText = CreateText(page, string.Empty, new TabletRect(-58f, -54f, 194f, 17f), 11f, Color.white, TextAlignmentOptions.MidlineLeft, FontStyles.Normal);
        // The two scale buttons step by 0.1 in opposite directions through ChangeScale.
        CreateButton(browser, page, "-", new Vector3(0.086f, -0.054f, 0.007f), new Vector3(0.036f, 0.02f, 0.014f), DimCyan, () => ChangeScale(-0.1f), 16f);
        CreateButton(browser, page, "+", new Vector3(0.138f, -0.054f, 0.007f), new Vector3(0.036f, 0.02f, 0.014f), DimCyan, () => ChangeScale(0.1f), 16f);

        _motionText = CreateText(page, string.Empty, new TabletRect(-58f, -75f, 194f, 17f), 11f, Color.white, TextAlignmentOptions.MidlineLeft, FontStyles.Normal);
        CreateButton(browser, page, "TOGGLE", new Vector3(0.112f, -0.075f, 0.007f), new Vector3(0.072f, 0.02f, 0.014f), DimCyan, ToggleMotion, 8f);

        RefreshOptionLabels();
    }

    /// <summary>
    /// Builds the placement page behind a nearly opaque glass panel so the options page does not
    /// show through. The page is created hidden and opened only on demand.
    /// </summary>
    private void BuildWatchPlacementPage()
    {
        if (_browser == null || _canvasRoot == null) return;

        _watchPlacementPage = new GameObject("QuavaDor Watch Placement Page");
        _watchPlacementPage.transform.SetParent(_canvasRoot.transform, false);
        var page = _watchPlacementPage.transform;
        var browser = _browser.transform;

        CreateImage(page, "Watch Placement Glass", new TabletRect(0f, 0f, 304f, 202f), new Color(0.004f, 0.02f, 0.045f, 0.985f));
        CreateText(page, "WATCH POSITION", new TabletRect(-44f, 82f, 176f, 26f), 17f, Color.white, TextAlignmentOptions.MidlineLeft, FontStyles.Bold);
        CreateButton(browser, page, "BACK", new Vector3(-0.132f, 0.082f, 0.007f), new Vector3(0.046f, 0.026f, 0.014f), DimCyan, ShowOptionsPage, 8f);
        CreateButton(browser, page, "X", new Vector3(0.145f, 0.082f, 0.007f), new Vector3(0.028f, 0.026f, 0.014f), Red, Close, 16f);
        CreateText(page, "Move the watch along your lower arm. The projector follows it automatically.", new TabletRect(0f, 50f, 266f, 28f), 10f, new Color(0.7f, 0.84f, 0.91f, 1f), TextAlignmentOptions.Center, FontStyles.Normal);
        _watchForearmText = CreateText(page, "Wrist joint", new TabletRect(0f, 18f, 238f, 28f), 15f, Cyan, TextAlignmentOptions.Center, FontStyles.Bold);
        // Each press moves the watch 0.01 along the forearm, negative toward the elbow and
        // positive toward the hand.
        CreateButton(browser, page, "<  ELBOW", new Vector3(-0.078f, -0.018f, 0.007f), new Vector3(0.126f, 0.034f, 0.014f), DimCyan, () => ChangeWatchForearmOffset(-0.01f), 11f);
        CreateButton(browser, page, "HAND  >", new Vector3(0.078f, -0.018f, 0.007f), new Vector3(0.126f, 0.034f, 0.014f), Cyan, () => ChangeWatchForearmOffset(0.01f), 11f);
        CreateButton(browser, page, "RESET TO WRIST JOINT", new Vector3(0f, -0.062f, 0.007f), new Vector3(0.18f, 0.028f, 0.014f), new Color(0.12f, 0.28f, 0.4f, 1f), ResetWatchForearmOffset, 9f);
        CreateText(page, "Changes save instantly", new TabletRect(0f, -88f, 220f, 14f), 7.5f, new Color(0.58f, 0.72f, 0.8f, 1f), TextAlignmentOptions.Center, FontStyles.Normal);

        _watchPlacementPage.SetActive(false);
        // The forearm label starts as "Wrist joint" and is refreshed right away to show the saved
        // offset.
        RefreshWatchForearmLabel();
    }

    /// <summary>
    /// Builds the search keyboard as a title, an input field with SEARCH, four key rows and a
    /// bottom row of edit keys. The page starts hidden.
    /// </summary>
    private void BuildKeyboardPage()
    {
        if (_browser == null || _canvasRoot == null) return;

        _keyboardPage = new GameObject("QuavaDor Tablet Keyboard");
        _keyboardPage.transform.SetParent(_canvasRoot.transform, false);
        var page = _keyboardPage.transform;
        var browser = _browser.transform;

        _keyboardTitle = CreateText(page, "SEARCH AVATARS", new TabletRect(-70f, 84f, 180f, 24f), 17f, Color.white, TextAlignmentOptions.MidlineLeft, FontStyles.Bold);
        CreateButton(browser, page, "X", new Vector3(0.151f, 0.084f, 0.007f), new Vector3(0.026f, 0.026f, 0.014f), Red, CancelKeyboard, 19f);
        CreateImage(page, "Search Input", new TabletRect(-35f, 55f, 236f, 30f), Surface);
        _keyboardText = CreateText(page, "Type an avatar name", new TabletRect(-35f, 55f, 218f, 24f), 15f, Color.white, TextAlignmentOptions.MidlineLeft, FontStyles.Normal);
        _keyboardSubmitButton = CreateButton(browser, page, "SEARCH", new Vector3(0.125f, 0.055f, 0.007f), new Vector3(0.064f, 0.03f, 0.014f), Cyan, SubmitKeyboard, 10f);

        // The start X moves right by 15 per letter row (-135, -120, -105), which staggers the rows
        // like a physical keyboard. Each key steps 30 units (27 width plus 3 gap).
        CreateKeyboardRow("1234567890", -135f, 25f, 27f, 3f);
        CreateKeyboardRow("QWERTYUIOP", -135f, -2f, 27f, 3f);
        CreateKeyboardRow("ASDFGHJKL", -120f, -29f, 27f, 3f);
        CreateKeyboardRow("ZXCVBNM", -105f, -56f, 27f, 3f);

        var shiftButton = CreateButton(browser, page, "SHIFT", new Vector3(-0.139f, -0.087f, 0.007f), new Vector3(0.052f, 0.024f, 0.014f), DimCyan, ToggleKeyboardShift, 10f);
        // The SHIFT label is kept so the shift toggle can change its text later.
        _keyboardShiftText = shiftButton.Label;
        CreateButton(browser, page, "SPACE", new Vector3(-0.073f, -0.087f, 0.007f), new Vector3(0.072f, 0.024f, 0.014f), DimCyan, AppendKeyboardSpace, 10f);
        CreateButton(browser, page, "BACK", new Vector3(0f, -0.087f, 0.007f), new Vector3(0.062f, 0.024f, 0.014f), DimCyan, BackspaceKeyboard, 10f);
        CreateButton(browser, page, "CLEAR", new Vector3(0.061f, -0.087f, 0.007f), new Vector3(0.05f, 0.024f, 0.014f), DimCyan, ClearKeyboard, 9f);
        CreateButton(browser, page, "-", new Vector3(0.103f, -0.087f, 0.007f), new Vector3(0.026f, 0.024f, 0.014f), DimCyan, () => AppendKeyboardCharacter('-'), 12f);
        CreateButton(browser, page, "_", new Vector3(0.136f, -0.087f, 0.007f), new Vector3(0.026f, 0.024f, 0.014f), DimCyan, () => AppendKeyboardCharacter('_'), 12f);

        _keyboardPage.SetActive(false);
    }

    /// <summary>
    /// Lays out one row of character keys on `_keyboardPage`, so it must run after that page
    /// exists. Key x is startX + index × (width + gap), divided by 1000 for browser units. For
    /// example, 'R' in "QWERTYUIOP" is index 3: -135 + 3 × 30 = -45, giving x -0.045 and width
    /// 0.027.
    /// </summary>
    private void CreateKeyboardRow(string keys, float startX, float y, float width, float gap)
    {
        if (_browser == null || _keyboardPage == null) return;

        for (var index = 0; index < keys.Length; index++)
        {
            // `key` is declared inside the loop body, so each lambda captures its own character.
            // Capturing `index` instead would make every key append the same character.
            var key = keys[index];
            var x = startX + index * (width + gap);
            CreateButton(_browser.transform, _keyboardPage.transform, key.ToString(),
                new Vector3(x / 1000f, y / 1000f, 0.007f), new Vector3(width / 1000f, 0.026f, 0.014f),
                DimCyan, () => AppendKeyboardCharacter(key), 12f, keyboardKey: true);
        }
    }

    /// <summary>
    /// Search mode holds while a query exists or while the view is Searching or SearchResults. The
    /// second case covers a search page opened before anything was typed.
    /// </summary>
    private bool IsSearchMode()
    {
        return _query.Length > 0
            || _viewState is AvatarBrowserViewState.Searching or AvatarBrowserViewState.SearchResults;
    }

    /// <summary>
    /// Both branches end with the keyboard open. Outside search mode the call goes through
    /// OpenSearchPage, which currently only opens the keyboard.
    /// </summary>
    private void HandlePackSearch()
    {
        if (IsSearchMode())
        {
            OpenKeyboard();
            return;
        }

        OpenSearchPage();
    }

    private void OpenSearchPage()
    {
        OpenKeyboard();
    }

    /// <summary>
    /// In search mode, the first BACK drops the query, the downloads filter, the online results and
    /// the pack selection. It returns to Library and redraws the pack list, so only a second BACK
    /// reaches the hub.
    /// </summary>
    private void BackFromPackPage()
    {
        if (IsSearchMode())
        {
            _query = string.Empty;
            _downloadsOnly = false;
            _onlineEntries = Array.Empty<AvatarEntry>();
            _selectedPackId = null;
            _viewState = AvatarBrowserViewState.Library;
            RefreshEntries();
            ShowPackPage();
            return;
        }

        ShowHub();
    }

    /// <summary>
    /// With a query, BACK ends the search and restores the scope saved before searching, then shows
    /// that scope's page. Without one, a detail page opened from a pack in Groups scope returns to
    /// the pack list. Anything else goes to the hub. This test uses `_query` alone, not
    /// IsSearchMode.
    /// </summary>
    private void BackFromDetailPage()
    {
        if (_query.Length > 0)
        {
            _query = string.Empty;
            _downloadsOnly = false;
            _onlineEntries = Array.Empty<AvatarEntry>();
            _scope = _scopeBeforeSearch;
            _selectedPackId = null;
            _viewState = AvatarBrowserViewState.Library;
            RefreshEntries();
            ShowScopePage();
            return;
        }

        if (_scope == AvatarBrowseScope.Groups && _selectedPackId.HasValue)
        {
            ShowPackPage();
            return;
        }

        ShowHub();
    }

    /// <summary>
    /// Groups scope maps to the pack list. Every other scope maps to the all-avatars detail view.
    /// </summary>
    private void ShowScopePage()
    {
        if (_scope == AvatarBrowseScope.Groups)
        {
            ShowPackPage();
            return;
        }

        ShowAllAvatars();
    }

    /// <summary>
    /// Switches to the flat list of installed avatars. The current selection is kept if it is still
    /// among the refreshed entries; otherwise the first entry is selected, or an empty identity if
    /// the list is empty. The cursor is then placed on that selection.
    /// </summary>
    private void ShowAllAvatars()
    {
        _scope = AvatarBrowseScope.AllInstalled;
        _selectedPackId = null;
        RememberScope();
        RefreshEntries();
        if (!_entries.Any(entry => entry.Identity == _selectedIdentity))
            _selectedIdentity = _entries.FirstOrDefault()?.Identity ?? string.Empty;
        _cursor.Keep(_entries.Count, IndexOf(_selectedIdentity));
        ShowDetailPage();
    }

    /// <summary>
    /// Clears the selected pack so the groups list opens at the top level, not inside a pack.
    /// </summary>
    private void ShowGroups()
    {
        _scope = AvatarBrowseScope.Groups;
        _selectedPackId = null;
        RememberScope();
        ShowPackPage();
    }

    private void ToggleBrowseScope()
    {
        if (_scope == AvatarBrowseScope.AllInstalled)
        {
            ShowGroups();
            return;
        }

        ShowAllAvatars();
    }

    /// <summary>
    /// Without a query, this button switches between Groups and All Installed. During a search it
    /// flips the downloads-only filter instead, reselects the first result, resets the cursor to
    /// the start and logs the new result count.
    /// </summary>
    private void ToggleScopeOrDownloads()
    {
        if (_query.Length == 0)
        {
            ToggleBrowseScope();
            return;
        }

        _downloadsOnly = !_downloadsOnly;
        _selectedPackId = null;
        RefreshEntries();
        _selectedIdentity = _entries.FirstOrDefault()?.Identity ?? string.Empty;
        _cursor.Reset(_entries.Count);
        RefreshFocusedResult();
        _log.Msg(_downloadsOnly
            ? $"Downloadable search section opened with {_entries.Count} results."
            : $"All search results reopened with {_entries.Count} results.");
    }

    /// <summary>
    /// Scope changes made while a query is active are not saved as the last browse scope.
    /// Otherwise, preferences are saved on every call.
    /// </summary>
    private void RememberScope()
    {
        if (_query.Length > 0) return;
        _preferences.LastAvatarBrowseScope = _scope;
        SavePreferences();
    }

    /// <summary>
    /// Does nothing while the browser is hidden or a preview is held. Otherwise it shows only the
    /// pack page, clears the loaded, requested and pending preview values, removes the preview
    /// model and hides its shell.
    /// </summary>
    private void ShowPackPage()
    {
        if (_browser == null || !_browser.activeSelf) return;
        if (_previewHeld) return;

        _packPage?.SetActive(true);
        _detailPage?.SetActive(false);
        _optionsPage?.SetActive(false);
        _keyboardPage?.SetActive(false);
        _deletePage?.SetActive(false);
        _downloadsPage?.SetActive(false);
        _packOptionsPage?.SetActive(false);
        _compassPage?.SetActive(false);
        HideWristOsAppPages(null);
        UpdatePresentationMode();

        // The preview generation is advanced together with clearing the barcodes, in the same way
        // pack rows use their Generation to reject late thumbnail results.
        _previewGeneration++;
        _loadedPreviewBarcode = string.Empty;
        _requestedPreviewBarcode = string.Empty;
        _pendingPreviewAvatar = null;
        ClearPreviewModel();
        if (_previewShell != null) _previewShell.SetActive(false);

        // Entries are refreshed before RefreshPackRows reads `_packs`, and RefreshPackRows only
        // draws because the pack page is already active.
        RefreshEntries();
        RefreshPackRows();
        RequireInputRearm();
    }

    /// <summary>
    /// Unlike ShowPackPage, this has no `_previewHeld` check, because the detail page is where the
    /// preview is shown.
    /// </summary>
    private void ShowDetailPage()
    {
        if (_browser == null || !_browser.activeSelf) return;

        _packPage?.SetActive(false);
        _detailPage?.SetActive(true);
        _optionsPage?.SetActive(false);
        _keyboardPage?.SetActive(false);
        _deletePage?.SetActive(false);
        _downloadsPage?.SetActive(false);
        _packOptionsPage?.SetActive(false);
        _compassPage?.SetActive(false);
        HideWristOsAppPages(null);
        UpdatePresentationMode();

        // A non-empty query keeps the Searching state so an online search still running is
        // not reported as finished results.
        if (_query.Length == 0)
            _viewState = AvatarBrowserViewState.Result;
        else if (_viewState != AvatarBrowserViewState.Searching)
            _viewState = AvatarBrowserViewState.SearchResults;

        RefreshFocusedResult();
        RequireInputRearm();
    }

    /// <summary>
    /// Opens settings from either the hub or the browser. It activates the root and browser, hides
    /// the launcher and hub, stops any preview and sets the view state to Options.
    /// </summary>
    private void ShowOptionsPage()
    {
        if (_root == null || _browser == null || _optionsPage == null) return;

        // The return target is recorded only when not coming back from watch placement. A round
        // trip through PLACE therefore keeps BACK pointing where it did before.
        if (!(_watchPlacementPage?.activeSelf ?? false))
            _optionsReturnToHub = _hub?.activeSelf ?? false;

        _root.SetActive(true);
        _launcher?.SetActive(false);
        _hub?.SetActive(false);
        _browser.SetActive(true);
        _packPage?.SetActive(false);
        _detailPage?.SetActive(false);
        _optionsPage.SetActive(true);
        _watchPlacementPage?.SetActive(false);
        _keyboardPage?.SetActive(false);
        _deletePage?.SetActive(false);
        _downloadsPage?.SetActive(false);
        _packOptionsPage?.SetActive(false);
        _compassPage?.SetActive(false);
        HideWristOsAppPages(null);
        StartHologramProjection();
        UpdatePresentationMode();

        _previewGeneration++;
        _loadedPreviewBarcode = string.Empty;
        _requestedPreviewBarcode = string.Empty;
        _pendingPreviewAvatar = null;
        ClearPreviewModel();
        if (_previewShell != null) _previewShell.SetActive(false);

        _viewState = AvatarBrowserViewState.Options;
        RefreshOptionLabels();
        RequireInputRearm();
    }

    /// <summary>
    /// Refreshes only one page, checked in this order: a wrist OS page, then the detail, pack,
    /// options, placement and downloads pages. The first active page found wins.
    /// </summary>
    private void RefreshVisiblePage()
    {
        if (RefreshVisibleWristOsPage()) return;

        if (_detailPage != null && _detailPage.activeSelf)
        {
            RefreshFocusedResult();
            return;
        }

        if (_packPage != null && _packPage.activeSelf)
        {
            RefreshPackRows();
            return;
        }

        if (_optionsPage != null && _optionsPage.activeSelf)
        {
            RefreshOptionLabels();
            return;
        }

        if (_watchPlacementPage != null && _watchPlacementPage.activeSelf)
        {
            RefreshWatchForearmLabel();
            return;
        }

        if (_downloadsPage != null && _downloadsPage.activeSelf) RefreshDownloadsPage();
    }

    /// <summary>
    /// Skipped unless the pack page is visible and the placeholder texture exists. Rows show four
    /// packs per page, starting at page × 4, so page 2 slot 1 shows pack 9. Slots past the end are
    /// blanked.
    /// </summary>
    private void RefreshPackRows()
    {
        if (_packPage == null || !_packPage.activeSelf || _placeholderTexture == null) return;

        _packCursor.Keep(_packs.Count);
        var searchMode = IsSearchMode();

        if (_packTitle != null) _packTitle.text = _query.Length > 0 ? "RESULTS" : "GROUPS";
        if (_packSearchText != null) _packSearchText.text = "SEARCH";
        if (_packPosition != null) _packPosition.text = _packCursor.PositionText;
        if (_packStatus != null)
        {
            string status;
            // The status checks run in order: search mode with nothing typed, a search still
            // running, pack count, then an empty-result message that depends on whether a query
            // exists.
            if (searchMode && _query.Length == 0)
                status = "Touch the search field, type, and submit to search automatically";
            else if (_viewState == AvatarBrowserViewState.Searching && _query.Length > 0)
                status = "Searching BONELAB mod.io...";
            else if (_packs.Count != 0)
                status = $"{_packs.Count} pack{(_packs.Count == 1 ? string.Empty : "s")}  -  touch a row to open";
            else
                status = _query.Length == 0 ? "No installed avatar packs found" : "No matching avatars found";
            _packStatus.text = status;
        }

        var firstIndex = _packCursor.Page * 4;
        var rowCount = Math.Min(4, _packRows.Count);
        for (var slot = 0; slot < rowCount; slot++)
        {
            var row = _packRows[slot];
            if (!row.IsAlive) continue;

            // The generation is bumped on every redraw, even for blanked slots. A thumbnail
            // callback from an earlier page then fails the generation check and leaves the row
            // alone.
            row.Generation++;
            var packIndex = firstIndex + slot;
            if (packIndex >= _packs.Count)
            {
                row.Identity = string.Empty;
                row.Button.Root.SetActive(false);
                row.OptionsButton.Root.SetActive(false);
                continue;
            }

            var pack = _packs[packIndex];
            row.Identity = pack.Identity;
            row.Button.Root.SetActive(true);
            // The options button appears only for installed packs with at least one avatar.
            // ShowPackOptionsForPack also requires an installed avatar with a barcode.
            row.OptionsButton.Root.SetActive(pack.Installed && pack.AvatarCount > 0);
            row.Name.text = pack.Name;
            row.Creator.text = "By " + pack.Creator;
            row.State.text = pack.Installed
                ? $"{pack.AvatarCount} AVATAR{(pack.AvatarCount == 1 ? string.Empty : "S")}"
                : CardStatus(pack.Avatars[0]);
            // Colour precedence: Red for a failed download, otherwise Green when installed,
            // otherwise Cyan.
            row.State.color = pack.DownloadState == AvatarDownloadState.Failed ? Red : pack.Installed ? Green : Cyan;
            // The placeholder is set first so a row never keeps the previous pack's art while the
            // new thumbnail loads or when the pack has no URL.
            row.Artwork.texture = _placeholderTexture;

            var generation = row.Generation;
            if (string.IsNullOrWhiteSpace(pack.ThumbnailUrl)) continue;
            _thumbnails.Load(pack.ThumbnailUrl, texture =>
            {
                // The texture is applied only if the browser is not disposed, the row still
                // exists, and both the generation and pack identity match the values at request
                // time.
                if (!_disposed && row.IsAlive && row.Generation == generation && row.Identity == pack.Identity && texture != null)
                    row.Artwork.texture = texture;
            });
        }
    }

    /// <summary>
    /// Maps a visible slot to a pack index on the current page and ignores slots beyond the list.
    /// The pack's avatars become the entries, the first one is selected and the cursor restarts.
    /// The log leaves out the pack name.
    /// </summary>
    private void OpenPackRow(int slot)
    {
        var index = _packCursor.Page * 4 + slot;
        if (index < 0 || index >= _packs.Count) return;

        var pack = _packs[index];
        _selectedPackId = pack.ModId;
        _entries = pack.Avatars;
        _selectedIdentity = _entries.FirstOrDefault()?.Identity ?? string.Empty;
        _cursor.Reset(_entries.Count);
        _log.Msg($"Avatar pack opened ({pack.AvatarCount} installed avatars). Pack name is not logged.");
        ShowDetailPage();
    }

    /// <summary>
    /// Deletion targets the pack's first installed avatar that has a barcode, and packs without one
    /// are ignored. Setting `_deleteReturnToPackPage` sends the user back to the pack list
    /// afterwards rather than to the detail view.
    /// </summary>
    private void ShowDeleteConfirmationForPack(int slot)
    {
        var index = _packCursor.Page * 4 + slot;
        if (index < 0 || index >= _packs.Count) return;

        var pack = _packs[index];
        var installed = pack.Avatars.FirstOrDefault(entry => entry.Installed && !string.IsNullOrWhiteSpace(entry.Barcode));
        if (installed == null) return;

        _selectedPackId = pack.ModId;
        _entries = pack.Avatars;
        _selectedIdentity = installed.Identity;
        _cursor.Reset(_entries.Count);
        _deleteReturnToPackPage = true;
        ShowDeleteConfirmation();
    }

    /// <summary>
    /// Uses the same selection rule and the same `_deleteReturnToPackPage` flag as the delete path
    /// before opening the pack options page.
    /// </summary>
    private void ShowPackOptionsForPack(int slot)
    {
        var index = _packCursor.Page * 4 + slot;
        if (index < 0 || index >= _packs.Count) return;

        var pack = _packs[index];
        var installed = pack.Avatars.FirstOrDefault(entry => entry.Installed && !string.IsNullOrWhiteSpace(entry.Barcode));
        if (installed == null) return;

        _selectedPackId = pack.ModId;
        _entries = pack.Avatars;
        _selectedIdentity = installed.Identity;
        _cursor.Reset(_entries.Count);
        _deleteReturnToPackPage = true;
        ShowPackOptionsPage();
    }

    private void MovePackPage(int direction)
    {
        _packCursor.Move(direction);
        RefreshPackRows();
    }

    /// <summary>
    /// Re-sorting clears the open pack and rebuilds entries before the pack list is shown again.
    /// </summary>
    private void SetPackSort(AvatarPackSort sort)
    {
        _packSort = sort;
        _selectedPackId = null;
        RefreshEntries();
        ShowPackPage();
    }

    private void CyclePackSort()
    {
        // The cycle is Name, Creator, RecentlyUsed, then back to Name; any other value also
        // restarts at Name.
        var next = _packSort switch
        {
            AvatarPackSort.Name => AvatarPackSort.Creator,
            AvatarPackSort.Creator => AvatarPackSort.RecentlyUsed,
            _ => AvatarPackSort.Name
        };
        // SetPackSort shows the pack page, so the options page is reopened right after to keep the
        // user in settings, with BACK still leading where it led before.
        var returnToHub = _optionsReturnToHub;
        SetPackSort(next);
        ShowOptionsPage();
        _optionsReturnToHub = returnToHub;
    }

    private void CycleStartingView()
    {
        // The cycle is AllInstalled, Groups, RememberLast; any other value falls back to AllInstalled.
        _preferences.AvatarBrowserStartupMode = _preferences.AvatarBrowserStartupMode switch
        {
            BrowserStartupMode.AllInstalled => BrowserStartupMode.Groups,
            BrowserStartupMode.Groups => BrowserStartupMode.RememberLast,
            _ => BrowserStartupMode.AllInstalled
        };
        // The label is updated before the new mode is saved.
        RefreshOptionLabels();
        SavePreferences();
    }

    /// <summary>
    /// Switches wrist sides in this order: flip the preference, invalidate `_fingertips`, move to
    /// the newly chosen wrist, update the label, then save.
    /// </summary>
    private void ToggleWrist()
    {
        _preferences.UseLeftWrist = !_preferences.UseLeftWrist;
        _fingertips.Invalidate();
        FollowWrist(true, false);
        RefreshOptionLabels();
        SavePreferences();
    }
}
