/*
 * Handles the wrist tablet's option controls and the avatar list and detail panel. Each option
 * handler edits the shared _preferences object, refreshes its labels and persists through a
 * background save that logs failures on the main thread. RefreshEntries rebuilds _entries from
 * installed avatars, online results and download jobs while keeping _selectedIdentity valid.
 * RefreshFocusedResult and RefreshSelection then drive the name, status, height, progress and
 * action button for the focused entry. ActivateSelected routes the action button, and the delete
 * pages return to the pack or detail page according to _deleteReturnToPackPage.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using TeldeTec.Avatars;
using TeldeTec.Downloads;
using TeldeTec.Models;
using TeldeTec.Interaction;
using TeldeTec.Persistence;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser
{
    /// <summary>
    /// Opens the forearm placement page inside the browser and does nothing if the root, browser or
    /// placement page is missing. Other pages are hidden and the avatar preview is deactivated
    /// before the view state changes, so the label, hologram and presentation mode refresh against
    /// the placement state.
    /// </summary>
    private void ShowWatchPlacementPage()
    {
        if (_root == null || _browser == null || _watchPlacementPage == null) return;
        _root.SetActive(true);
        _hub?.SetActive(false);
        _browser.SetActive(true);
        HideStandardPages();
        HideWristOsAppPages();
        _watchPlacementPage.SetActive(true);
        DeactivateAvatarPreview();
        _viewState = AvatarBrowserViewState.WatchPlacement;
        RefreshWatchForearmLabel();
        StartHologramProjection();
        UpdatePresentationMode();
        RequireInputRearm();
    }

    /// <summary>
    /// The new offset is rounded to whole centimetres and then clamped to -0.08..0.03 metres. For
    /// example, -0.07 plus a -0.02 step gives -0.09, which clamps to -0.08. Clearing
    /// _wristLocalPoseValid marks the cached wrist pose as stale for the new offset.
    /// </summary>
    private void ChangeWatchForearmOffset(float amount)
    {
        var rounded = Mathf.Round((_preferences.WatchForearmOffset + amount) * 100f) / 100f;
        _preferences.WatchForearmOffset = Mathf.Clamp(rounded, -0.08f, 0.03f);
        _wristLocalPoseValid = false;
        RefreshWatchForearmLabel();
        SavePreferences();
    }

    /// <summary>
    /// Returns the watch to zero offset with the same pose invalidation, label refresh and save as
    /// ChangeWatchForearmOffset.
    /// </summary>
    private void ResetWatchForearmOffset()
    {
        _preferences.WatchForearmOffset = 0f;
        _wristLocalPoseValid = false;
        RefreshWatchForearmLabel();
        SavePreferences();
    }

    /// <summary>
    /// Converts the offset from metres to centimetres. Values within 0.1 cm of zero read as the
    /// joint itself, negative values point toward the elbow and positive ones toward the hand. For
    /// example, -0.05 becomes "5 CM TOWARD ELBOW".
    /// </summary>
    private void RefreshWatchForearmLabel()
    {
        if (_watchForearmText == null) return;
        var centimeters = _preferences.WatchForearmOffset * 100f;
        _watchForearmText.text = Mathf.Abs(centimeters) < 0.1f
            ? "AT WRIST JOINT"
            : centimeters < 0f
                ? $"{Mathf.Abs(centimeters):0} CM TOWARD ELBOW"
                : $"{centimeters:0} CM TOWARD HAND";
    }

    /// <summary>
    /// Clamps the watch scale to 0.65..1.6 without rounding, then repositions immediately so the
    /// new size shows at once. The label shows only one decimal place.
    /// </summary>
    private void ChangeScale(float amount)
    {
        _preferences.WatchScale = Mathf.Clamp(
            _preferences.WatchScale + amount,
            0.65f,
            1.6f);
        FollowWrist(immediate: true);
        RefreshOptionLabels();
        SavePreferences();
    }

    /// <summary>
    /// Only the saved flag and its label change here. CycleTheme passes this flag on when it
    /// reshows the portal visual.
    /// </summary>
    private void ToggleMotion()
    {
        _preferences.ReducedMotion = !_preferences.ReducedMotion;
        RefreshOptionLabels();
        SavePreferences();
    }

    /// <summary>
    /// Advances the theme around a fixed ring: Cyan, Graphite, Crimson, Emerald, Violet, Amber.
    /// Amber and any unlisted value fall back to Cyan. The old theme is kept so its accent and dim
    /// colours can be matched afterwards.
    /// </summary>
    private void CycleTheme()
    {
        var oldTheme = _preferences.HologramTheme;
        _preferences.HologramTheme = oldTheme switch
        {
            QuavaDorTheme.Cyan => QuavaDorTheme.Graphite,
            QuavaDorTheme.Graphite => QuavaDorTheme.Crimson,
            QuavaDorTheme.Crimson => QuavaDorTheme.Emerald,
            QuavaDorTheme.Emerald => QuavaDorTheme.Violet,
            QuavaDorTheme.Violet => QuavaDorTheme.Amber,
            _ => QuavaDorTheme.Cyan,
        };
        ApplyThemeToBuiltUi(QuavaDorThemePalette.Accent(oldTheme), QuavaDorThemePalette.Dim(oldTheme));
        // An active portal is reshown, creating its visual on first need, with the Cyan colour and
        // the current motion setting.
        if (_activePortal != null)
        {
            _portalVisual ??= new TeldeTecPortalVisual(_constrainedRendering);
            _portalVisual.Show(_activePortal, _preferences.ReducedMotion, Cyan);
        }
        RefreshOptionLabels();
        SavePreferences();
    }

    private void ToggleClockFormat()
    {
        _preferences.Use24HourClock = !_preferences.Use24HourClock;
        RefreshOptionLabels();
        SavePreferences();
    }

    /// <summary>
    /// Walks every text and image under the root, including inactive ones. Colours matching the old
    /// accent become Cyan, and those matching the old dim become DimCyan. Anything matching neither
    /// keeps its colour. Accent is tested first, so an element close to both becomes the accent.
    /// </summary>
    private void ApplyThemeToBuiltUi(Color oldAccent, Color oldDim)
    {
        if (_root == null) return;
        var accent = Cyan;
        var dim = DimCyan;
        foreach (var text in _root.GetComponentsInChildren<TMP_Text>(true))
        {
            if (SimilarColor(text.color, oldAccent)) text.color = accent;
            else if (SimilarColor(text.color, oldDim)) text.color = dim;
        }
        foreach (var image in _root.GetComponentsInChildren<Image>(true))
        {
            if (SimilarColor(image.color, oldAccent)) image.color = accent;
            else if (SimilarColor(image.color, oldDim)) image.color = dim;
        }
        _hologramProjection?.SetAccent(accent);
    }

    /// <summary>
    /// Sums the absolute RGB differences and ignores alpha, so faded copies of a theme colour still
    /// match. For example, (0.10,0.80,0.90) against (0.15,0.78,0.86) differs by 0.11 and matches.
    /// </summary>
    private static bool SimilarColor(Color left, Color right) =>
        Mathf.Abs(left.r - right.r) + Mathf.Abs(left.g - right.g) + Mathf.Abs(left.b - right.b) < 0.12f;

    /// <summary>
    /// Rewrites each option label whose text object exists. Any startup mode other than
    /// RememberLast or Groups reads "All avatars". RecentlyUsed sort is shortened to "Recent",
    /// while other sorts show their enum name.
    /// </summary>
    private void RefreshOptionLabels()
    {
        if (_startingViewText != null)
        {
            _startingViewText.text = "Starting view: " + _preferences.AvatarBrowserStartupMode switch
            {
                BrowserStartupMode.RememberLast => "Remember last",
                BrowserStartupMode.Groups => "Groups",
                _ => "All avatars",
            };
        }
        if (_sortText != null) _sortText.text = "Library order: " + (_packSort == AvatarPackSort.RecentlyUsed ? "Recent" : _packSort.ToString());
        if (_wristText != null) _wristText.text = "Wrist: " + (_preferences.UseLeftWrist ? "Left" : "Right");
        if (_scaleText != null) _scaleText.text = $"UI scale: {_preferences.WatchScale:0.0}x";
        if (_motionText != null) _motionText.text = "Reduced motion: " + (_preferences.ReducedMotion ? "On" : "Off");
        if (_themeText != null) _themeText.text = "Theme: " + (_preferences.HologramTheme == QuavaDorTheme.Graphite
            ? "Graphite / Arkham"
            : _preferences.HologramTheme.ToString());
        if (_clockText != null) _clockText.text = "Clock: " + (_preferences.Use24HourClock ? "24 hour" : "12 hour");
    }

    /// <summary>
    /// The task is discarded so callers do not wait on the save, and the guarded wrapper catches
    /// its exceptions.
    /// </summary>
    private void SavePreferences() => _ = SavePreferencesGuardedAsync();

    /// <summary>
    /// ConfigureAwait(false) may resume away from Unity's main thread, so the error log is queued
    /// onto _mainThread instead of being written from the continuation.
    /// </summary>
    private async System.Threading.Tasks.Task SavePreferencesGuardedAsync()
    {
        try { await _service.SavePreferencesAsync().ConfigureAwait(false); }
        catch (Exception exception)
        {
            _mainThread.Enqueue(() => _log.Error("Could not save QuavaDor tablet options: " + exception.Message));
        }
    }

    /// <summary>
    /// Builds the height label under the metadata arc. Without the arc nothing is created and
    /// _heightText is left unchanged.
    /// </summary>
    private void CreateTabletHeightRuler()
    {
        if (_metadataArc == null) return;
        _heightRuler = new GameObject("Accurate Pre-Equip Height");
        _heightRuler.transform.SetParent(_metadataArc.transform, false);
        _heightText = CreateText(_heightRuler.transform, "Height after download",
            ArcDashboardLayout.Height, 8.5f, Cyan, TextAlignmentOptions.Center, FontStyles.Bold);
    }

    /// <summary>
    /// Builds the progress capsule on the detail page from a dark track, an amber fill whose
    /// RectTransform is kept in _progressFill, and a centred label 8 units narrower than the track.
    /// The capsule starts inactive.
    /// </summary>
    private void CreateTabletProgressBar()
    {
        if (_detailPage == null) return;
        _progressRoot = new GameObject("Download Progress Capsule");
        _progressRoot.transform.SetParent(_detailPage.transform, false);
        var progress = ArcDashboardLayout.Progress;
        CreateImage(_progressRoot.transform, "Progress Track", progress,
            new Color(0.025f, 0.105f, 0.145f, 0.98f));
        var fill = CreateImage(_progressRoot.transform, "Progress Fill",
            new TabletRect(progress.Left + 0.25f, progress.Y,
                0.5f, progress.Height),
            new Color(Amber.r, Amber.g, Amber.b, 0.88f));
        _progressFill = fill.rectTransform;
        _progressText = CreateText(_progressRoot.transform, string.Empty,
            new TabletRect(progress.X, progress.Y, progress.Width - 8f, progress.Height),
            8.5f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
        _progressRoot.SetActive(false);
    }

    private void RefreshEntries()
    {
        var installed = _runtime.GetAllAvatars().Select(avatar => avatar.ToEntry()).ToArray();
        // Online results take their state from the runtime first: an installed pack is marked
        // installed. Otherwise, a tracked job for that pack supplies its state, progress and
        // error.
        var online = _onlineEntries.Select(entry =>
        {
            if (_runtime.IsModInstalled(entry.ModId))
                return entry with { Installed = true, DownloadState = AvatarDownloadState.Installed };
            return _jobs.TryGetValue(entry.ModId, out var job)
                ? entry.WithDownload(Map(job.State), job.Progress, job.Error)
                : entry;
        });
        // The merged list applies the search query and recent barcodes, and packs are grouped from
        // that merged list using the current sort.
        _mergedEntries = AvatarLibrary.Merge(installed, online, _query,
            _service.RecentlyEquippedAvatarBarcodes);
        _packs = AvatarPackLibrary.Group(_mergedEntries,
            _service.RecentlyEquippedAvatarBarcodes, _packSort);

        var selectedPack = _selectedPackId.HasValue
            ? _packs.FirstOrDefault(pack => pack.ModId == _selectedPackId.Value)
            : null;
        // Inside a selected pack, the avatars come straight from the runtime, sorted by name
        // ignoring case, so the search query does not filter them.
        var packAvatars = _selectedPackId.HasValue
            ? _runtime.GetAvatars(_selectedPackId.Value)
                .Select(avatar => avatar.ToEntry())
                .OrderBy(entry => entry.AvatarName, StringComparer.OrdinalIgnoreCase)
                .ToArray()
            : Array.Empty<AvatarEntry>();
        // If the selected pack is missing from the merged groups, its runtime avatars are grouped
        // on their own to rebuild it. With no avatars it stays null.
        selectedPack ??= packAvatars.Length == 0
            ? null
            : AvatarPackLibrary.Group(packAvatars, _service.RecentlyEquippedAvatarBarcodes, _packSort).FirstOrDefault();
        // The downloadable-only filter applies only while a query is typed.
        var baseEntries = _query.Length > 0 && _downloadsOnly
            ? AvatarLibrary.Downloadable(_mergedEntries)
            : _mergedEntries;
        // Priority goes to the runtime pack avatars, then the found pack's avatars, then the base
        // list. For example, inside a pack with three installed avatars, those three are listed
        // whatever the query.
        _entries = packAvatars.Length > 0
            ? packAvatars
            : selectedPack?.Avatars ?? baseEntries;
        // Keeps the selection if it is still listed, otherwise focuses the first entry, or clears
        // it when the list is empty. The cursor is then updated with the new count and index.
        if (_entries.Count == 0) _selectedIdentity = string.Empty;
        else if (!_entries.Any(entry => entry.Identity == _selectedIdentity))
            _selectedIdentity = _entries[0].Identity;
        _cursor.Keep(_entries.Count, IndexOf(_selectedIdentity));
        if (_searchText != null) _searchText.text = "SEARCH";
    }

    private void RefreshFocusedResult()
    {
        // Does nothing while the browser is hidden. The scope label shows the search filter while
        // a query exists and the browse scope otherwise.
        if (_browser == null || !_browser.activeSelf) return;
        if (_searchText != null) _searchText.text = "SEARCH";
        if (_scopeText != null)
            _scopeText.text = _query.Length > 0
                ? (_downloadsOnly ? "DOWNLOADS" : "ALL RESULTS")
                : (_scope == AvatarBrowseScope.AllInstalled ? "ALL AVATARS" : "GROUPS");
        if (_positionText != null) _positionText.text = _cursor.PositionText;

        var selected = Selected();
        if (selected != null)
        {
            RefreshHologramCarousel(selected);
            if (_actionButton != null) _actionButton.Root.SetActive(true);
            RefreshSelection(selected);
            return;
        }

        // With nothing focused, advancing _artworkGeneration makes any pending thumbnail callback
        // from ShowArtwork fail its IsCurrent check. All preview state is cleared as ShowArtwork
        // does, leaving the placeholder texture showing.
        _artworkGeneration.Next();
        RefreshHologramCarousel(null);
        _previewGeneration++;
        _previewAvatar = null;
        _loadedPreviewBarcode = string.Empty;
        _requestedPreviewBarcode = string.Empty;
        _pendingPreviewAvatar = null;
        _previewReady = false;
        _previewInteractionReady = false;
        _previewVisualSource = AvatarPreviewVisualSource.Unavailable;
        ClearPreviewModel();
        if (_previewShell != null) _previewShell.SetActive(false);
        if (_centralArtwork != null)
        {
            _centralArtwork.gameObject.SetActive(true);
            _centralArtwork.texture = _placeholderTexture;
        }
        // The wording depends first on whether a search is running, then on the downloads-only
        // filter.
        if (_selectedName != null)
            _selectedName.text = _viewState == AvatarBrowserViewState.Searching
                ? "Searching..."
                : _downloadsOnly ? "No downloads found" : "No avatars found";
        if (_creatorText != null) _creatorText.text = string.Empty;
        if (_modText != null) _modText.text = string.Empty;
        if (_heightText != null) _heightText.text = "Height unavailable";
        if (_actionButton != null) _actionButton.Root.SetActive(false);
        if (_trashButton != null) _trashButton.Root.SetActive(false);
        ResetTrashConfirmation();
        SetStatus(_viewState == AvatarBrowserViewState.Searching
            ? "Searching BONELAB mod.io..."
            : _downloadsOnly ? "No downloadable matches" : "Try another search", Cyan);
        SetProgressVisible(false);
    }

    private void RefreshSelection(AvatarEntry entry)
    {
        // Returns without changes unless all six core UI references exist. A pending delete
        // confirmation survives only while the same identity stays focused.
        if (_selectedName == null || _creatorText == null || _modText == null || _actionLabel == null ||
            _actionPanel == null || _actionButton == null) return;
        _selectedName.text = entry.AvatarName;
        _creatorText.text = "By " + entry.Creator;
        _modText.text = entry.ModName;
        if (!string.Equals(_trashConfirmIdentity, entry.Identity, StringComparison.OrdinalIgnoreCase))
            ResetTrashConfirmation();
        if (_trashButton != null) _trashButton.Root.SetActive(entry.Installed);
        if (_positionText != null) _positionText.text = _cursor.PositionText;

        // A non-blank barcode that the runtime resolves to an avatar takes the installed path.
        // Everything else falls through to the download path below.
        _previewAvatar = string.IsNullOrWhiteSpace(entry.Barcode)
            ? null
            : _runtime.FindAvatar(entry.Barcode);
        if (_previewAvatar != null)
        {
            // A preview is scheduled only when PreviewShellRecovery decides this barcode needs
            // one, compared against the loaded and requested barcodes.
            if (PreviewShellRecovery.ShouldSchedule(_previewAvatar.Barcode,
                    _loadedPreviewBarcode, _requestedPreviewBarcode))
                SchedulePreview(_previewAvatar);
            var hasMetrics = _previewMetrics.TryGetValue(_previewAvatar.Barcode,
                out var metrics);
            // Height uses cached metrics when present and is shown green only when those metrics
            // are valid.
            SetHeight(hasMetrics
                    ? metrics.HeightDisplayText
                    : "Calculating avatar height…",
                hasMetrics && metrics.Valid ? Green : Cyan);
            // Progress stays visible only while the preview is not ready and this pack's download
            // has completed.
            if (!_previewReady && _jobs.TryGetValue(entry.ModId, out var previewDownload) &&
                previewDownload.State == DownloadState.Completed)
                ConfigureProgress(entry);
            else SetProgressVisible(false);
            var sharingPending = string.Equals(
                _pendingSharingAvatar?.Barcode, _previewAvatar.Barcode,
                StringComparison.OrdinalIgnoreCase);
            var sharingFailed = string.Equals(
                _sharingRetryBarcode, _previewAvatar.Barcode,
                StringComparison.OrdinalIgnoreCase);
            // RESCAN takes precedence over WAIT, which takes precedence over EQUIP. A failed rig
            // validation below overrides all three with BROKEN on a red panel.
            _actionLabel.text = sharingFailed ? "RESCAN" : sharingPending ? "WAIT" : "EQUIP";
            _actionPanel.color = Green;
            var hasValidation = _rigValidations.TryGetValue(_previewAvatar.Barcode,
                out var validation);
            // Status precedence runs: broken rig, failed sharing, pending sharing, preview still
            // loading, interactive preview, then the limited-preview fallback.
            if (hasValidation && !validation.CanEquip)
            {
                _actionLabel.text = "BROKEN";
                _actionPanel.color = Red;
                SetStatus("BROKEN AVATAR - CANNOT EQUIP", Red);
            }
            else if (sharingFailed)
                SetStatus("SHARING NOT READY - touch RESCAN", Red);
            else if (sharingPending)
                SetStatus("Registering avatar pack with Fusion...", Cyan);
            else if (!_previewReady)
                SetStatus("Preparing preview", Cyan);
            else if (_previewInteractionReady)
            {
                // Platform availability comes from the installed record's sharing file ids. When
                // IsLimited is set, an orange warning is shown. Otherwise the badge is prefixed
                // only when both the Windows and Android ids are present.
                var item = _service.Installed.FirstOrDefault(
                    value => value.ModId == entry.ModId);
                var platforms = new AvatarPlatformAvailability(
                    item?.Sharing?.WindowsFileId,
                    item?.Sharing?.AndroidFileId);
                if (platforms.IsLimited)
                    SetStatus(platforms.Badge + " - unsupported peers may see PolyBlank",
                        new UnityEngine.Color(1f, 0.72f, 0.28f, 1f));
                else SetStatus((platforms.HasWindows && platforms.HasAndroid
                    ? platforms.Badge + " - "
                    : string.Empty) + (_previewVisualSource == AvatarPreviewVisualSource.FullColor
                        ? "Ready - grip, pinch, or equip"
                        : "3D preview ready - grip, pinch, or equip"), Green);
            }
            else SetStatus("Preview limited - Equip is still available", Cyan);
            return;
        }

        if (_trashButton != null) _trashButton.Root.SetActive(false);
        ShowArtwork(entry);
        // The action label follows a fixed order. For example, a failed download reads RETRY on a
        // red panel, and an installed pack whose focus has timed out reads RESCAN.
        var active = entry.DownloadState is AvatarDownloadState.Queued or
            AvatarDownloadState.Downloading or AvatarDownloadState.Installing;
        var ready = entry.Installed || entry.DownloadState == AvatarDownloadState.Installed;
        _actionLabel.text = active ? "CANCEL" :
            entry.DownloadState == AvatarDownloadState.Failed ? "RETRY" :
            ready && _installedFocus.State == InstalledPackFocusState.TimedOut ? "RESCAN" :
            ready ? "PREPARING" : "DOWNLOAD";
        _actionPanel.color = entry.DownloadState == AvatarDownloadState.Failed ? Red : Amber;
        // Installed packs report preparation or a needed rescan, active downloads leave the status
        // empty, and the remaining cases use DownloadStatus.
        SetStatus(ready ? _installedFocus.State == InstalledPackFocusState.TimedOut
            ? "Installed pack needs a pallet rescan"
            : "Preparing installed avatar pack" : active ? string.Empty : DownloadStatus(entry),
            entry.DownloadState == AvatarDownloadState.Failed ? Red : Cyan);
        SetHeight("Height calculated after download", Cyan);
        ConfigureProgress(entry);
    }

    /// <summary>
    /// Clears all preview state and shows the placeholder before loading the thumbnail. The
    /// callback applies the texture only if the browser is not disposed, its generation is still
    /// current, and the same entry is still selected.
    /// </summary>
    private void ShowArtwork(AvatarEntry entry)
    {
        _previewGeneration++;
        _loadedPreviewBarcode = string.Empty;
        _requestedPreviewBarcode = string.Empty;
        _pendingPreviewAvatar = null;
        _previewReady = false;
        _previewInteractionReady = false;
        _previewVisualSource = AvatarPreviewVisualSource.Unavailable;
        ClearPreviewModel();
        if (_previewShell != null) _previewShell.SetActive(false);
        if (_centralArtwork == null) return;
        _centralArtwork.gameObject.SetActive(true);
        _centralArtwork.texture = _placeholderTexture;
        var generation = _artworkGeneration.Next();
        if (!string.IsNullOrWhiteSpace(entry.ThumbnailUrl))
            _thumbnails.Load(entry.ThumbnailUrl, texture =>
            {
                if (_disposed || !_artworkGeneration.IsCurrent(generation)) return;
                if (Selected()?.Identity == entry.Identity && _centralArtwork != null)
                    _centralArtwork.texture = texture;
            });
    }

    /// <summary>
    /// The order of checks matters. A resolved avatar is equipped, an installed pack without one is
    /// retried, an unfinished job is cancelled, and only then is a new download started.
    /// </summary>
    private void ActivateSelected()
    {
        var entry = Selected();
        if (entry == null) return;
        if (_previewAvatar != null)
        {
            EquipWithSharingReady(_previewAvatar);
            return;
        }
        if (entry.Installed || entry.DownloadState == AvatarDownloadState.Installed)
        {
            RetryInstalledPack(entry.ModId);
            return;
        }

        // Any state below Completed counts as unfinished. When the pack was queued as a batch,
        // every job id in it is cancelled; otherwise only this job is cancelled.
        if (_jobs.TryGetValue(entry.ModId, out var job) &&
            job.State < DownloadState.Completed)
        {
            if (_downloadBatches.TryGetValue(entry.ModId, out var batch))
            {
                foreach (var jobId in batch) _service.CancelDownload(jobId);
            }
            else _service.CancelDownload(job.Id);
            return;
        }
        // _startingDownloads blocks a second start for the same pack while the first is being set
        // up.
        if (_startingDownloads.Contains(entry.ModId)) return;
        if (!_onlineMods.TryGetValue(entry.ModId, out var mod))
        {
            SetStatus("This online result is unavailable. Search again.", Red);
            return;
        }
        // The pack is marked as starting, the view switches to Downloading and progress is
        // configured before the async download begins; its task is discarded.
        _startingDownloads.Add(entry.ModId);
        _viewState = AvatarBrowserViewState.Downloading;
        SetStatus("", Cyan);
        ConfigureProgress(entry);
        _ = StartDownloadAsync(mod);
    }

    private void ShowDeleteConfirmation()
    {
        var entry = Selected();
        // Opens only for installed entries and never while a delete is running. Whether the pack
        // is being worn is read first so the details can warn about the switch to PolyBlank.
        if (entry == null || !entry.Installed || _trashInProgress) return;
        var wearingPack = _runtime.IsWearingPack(entry.ModId);
        // The previous return target is kept only when a pack page or pack options page is
        // visible. Opened from anywhere else, cancelling or finishing returns to the detail page.
        if (_packPage?.activeSelf != true && _packOptionsPage?.activeSelf != true)
            _deleteReturnToPackPage = false;
        _trashConfirmIdentity = entry.Identity;
        _packPage?.SetActive(false);
        _detailPage?.SetActive(false);
        _optionsPage?.SetActive(false);
        _keyboardPage?.SetActive(false);
        _downloadsPage?.SetActive(false);
        _packOptionsPage?.SetActive(false);
        _compassPage?.SetActive(false);
        _deletePage?.SetActive(true);
        UpdatePresentationMode();
        if (_deleteTitle != null) _deleteTitle.text = "DELETE PACK?";
        if (_deleteDetails != null)
        {
            var count = _runtime.GetAvatars(entry.ModId).Count;
            var isSubscribed = _sharing.IsSubscribed(entry.ModId);
            // A pack with one avatar reads "1 avatar will be removed", while three give "3 avatars
            // will be removed". The subscription and worn-pack notes are appended on their own
            // lines.
            _deleteDetails.text =
                entry.ModName + "\n" +
                count + " avatar" + (count == 1 ? string.Empty : "s") +
                " will be removed" +
                (isSubscribed ? "\nThis also unsubscribes it from mod.io." : string.Empty) +
                (wearingPack ? "\nYou are wearing this pack. QuavaDor will switch to PolyBlank first." : string.Empty);
        }
        ClearPreviewModel();
        if (_previewShell != null) _previewShell.SetActive(false);
        ResetTouchButtons();
        RequireInputRearm();
        _log.Msg($"Delete confirmation opened for an installed pack (active={wearingPack}).");
    }

    /// <summary>
    /// Clears the confirmation identity so RefreshSelection no longer treats it as pending, then
    /// returns to the page the delete was opened from.
    /// </summary>
    private void CancelDelete()
    {
        _trashConfirmIdentity = string.Empty;
        _deletePage?.SetActive(false);
        if (_deleteReturnToPackPage) ShowPackPage();
        else ShowDetailPage();
    }

    private void SetDeleteStatus(string value, Color color)
    {
        // Status goes to the pack page's label while that page is visible, and to the detail
        // status otherwise.
        if (_packPage?.activeSelf == true && _packStatus != null)
        {
            _packStatus.text = value; _packStatus.color = color;
        }
        else SetStatus(value, color);
    }

    /// <summary>
    /// Uses the same return routing as CancelDelete but writes the result message on the page it
    /// shows. The confirmation identity is left as it was.
    /// </summary>
    private void ReturnFromDelete(string message, Color color)
    {
        _deletePage?.SetActive(false);
        if (_deleteReturnToPackPage)
        {
            ShowPackPage();
            if (_packStatus != null) { _packStatus.text = message; _packStatus.color = color; }
        }
        else { ShowDetailPage(); SetStatus(message, color); }
    }

}
