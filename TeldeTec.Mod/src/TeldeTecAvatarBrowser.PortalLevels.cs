/*
 * Runs the wrist menu's portal level picker and the per-frame portal logic. Installed levels come
 * from the AssetWarehouse's LevelCrates, matched to installed mod records by pallet barcode. A
 * search swaps in mod.io results, and picking one downloads it and waits for its LevelCrate to
 * appear. Async search and download replies are queued onto _mainThread, and search replies from a
 * superseded generation are dropped. The visible list, `_portalLevelIndex`,
 * `_selectedPortalLevelBarcode` and `_pendingPortalLevelModId` are shared by every step. Each
 * frame the tick methods drive placement, a pointer ray with trigger hysteresis, and crossing
 * checks that teleport, start world travel or join a Fusion server.
 */
using TeldeTec.Interaction;
using TeldeTec.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TeldeTec.Configuration;
using TeldeTec.Downloads;
using TeldeTec.Persistence;
using BoneLib;
using BoneLib.BoneMenu.UI;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppTMPro;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : IDisposable
{
    /// <summary>
    /// Rebuilds the installed-level list and the barcode-to-crate map from every pallet manifest,
    /// at most once per 5 seconds of unscaled time unless forced.
    /// </summary>
    private void RefreshInstalledPortalLevels(bool force)
    {
        // An empty list always rescans, so a level that was just installed can show up without
        // waiting for the interval.
        if (!force && Time.unscaledTime < _nextPortalLevelScan && _installedPortalLevels.Count > 0)
        {
            return;
        }
        // The next scan time is set before scanning, so a scan that throws still waits the full 5
        // seconds before retrying.
        _nextPortalLevelScan = Time.unscaledTime + 5f;
        _installedPortalLevels.Clear();
        _portalLevelCrates.Clear();
        try
        {
            foreach (var manifest in AssetWarehouse.Instance.GetPalletManifests())
            {
                if (manifest?.Pallet?.Crates is null)
                {
                    continue;
                }
                foreach (var rawCrate in manifest.Pallet.Crates)
                {
                    // TryCast yields null for crates that are not LevelCrates; those and crates
                    // without a barcode are skipped.
                    var crate = rawCrate.TryCast<LevelCrate>();
                    var barcode = crate?.Barcode?.ID;
                    if (crate == null || string.IsNullOrWhiteSpace(barcode))
                    {
                        continue;
                    }
                    // A barcode seen twice replaces the stored crate, but each occurrence still
                    // adds its own entry to the list.
                    _portalLevelCrates[barcode] = crate;
                    var palletBarcode = crate.Pallet?.Barcode?.ID ?? string.Empty;
                    // The first installed record whose sharing pallet barcodes contain this
                    // crate's pallet barcode, ignoring case, supplies the mod id. With no match
                    // the mod id is 0 and both platform flags fall back to true, because sharing
                    // is null.
                    var installed = _service.Installed.FirstOrDefault(record => record.Sharing?.PalletBarcodes.Any(value =>
                        value.Equals(palletBarcode, StringComparison.OrdinalIgnoreCase)) == true);
                    var sharing = installed?.Sharing;
                    // The empty string and 0 fill the slots that search results take from the
                    // mod's thumbnail and download total; true marks the entry as installed.
                    _installedPortalLevels.Add(new PortalDestinationEntry(
                        installed?.ModId ?? 0, barcode, crate.Title ?? "Unnamed level",
                        crate.Pallet?.Title ?? "Unknown pack", crate.Pallet?.Author ?? "Unknown creator",
                        string.Empty, 0, true,
                        sharing?.WindowsFileId.HasValue ?? true,
                        sharing?.AndroidFileId.HasValue ?? true));
                }
            }
            // Sorting by name, ignoring case, keeps the paging order stable between scans.
            _installedPortalLevels.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));
            // While a query is active the visible list holds search results, so it is only
            // replaced when the query is empty.
            if (_portalLevelQuery.Length == 0)
            {
                _portalLevels.Clear();
                _portalLevels.AddRange(_installedPortalLevels);
            }
            // A selection missing from a non-empty list moves to its first entry; with an empty
            // list the old barcode is kept.
            if (_portalLevels.Count > 0 && !_portalLevels.Any(level =>
                    level.LevelBarcode.Equals(_selectedPortalLevelBarcode, StringComparison.OrdinalIgnoreCase)))
            {
                _selectedPortalLevelBarcode = _portalLevels[0].LevelBarcode;
            }
        }
        catch (Exception exception)
        {
            // Failures are reported through the throttle key instead of escaping the tick that
            // called this.
            ThrottledOsError("portal-level-discovery", exception);
        }
    }

    /// <summary>
    /// Returns null when the selected barcode is not in the visible list.
    /// </summary>
    private PortalDestinationEntry? SelectedPortalLevel()
    {
        return _portalLevels.FirstOrDefault(level =>
            level.LevelBarcode.Equals(_selectedPortalLevelBarcode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Steps the portals page selection by barcode, and does nothing while a placement runs or a
    /// portal exists.
    /// </summary>
    private void MovePortalLevel(int direction)
    {
        if (_portalPlacementStage != PortalPlacementStage.None || _activePortal is not null)
        {
            return;
        }
        RefreshInstalledPortalLevels(false);
        if (_portalLevels.Count == 0)
        {
            return;
        }
        var index = _portalLevels.FindIndex(level =>
            level.LevelBarcode.Equals(_selectedPortalLevelBarcode, StringComparison.OrdinalIgnoreCase));
        // A missing selection (index -1) counts as 0, so with 3 levels a step of -1 gives (0 - 1 +
        // 3) % 3 = 2, while +1 lands on index 1 rather than 0.
        index = (Math.Max(0, index) + direction + _portalLevels.Count) % _portalLevels.Count;
        _selectedPortalLevelBarcode = _portalLevels[index].LevelBarcode;
        RefreshPortalPage();
    }

    /// <summary>
    /// Steps the results page by stored index rather than by barcode lookup; adding Count keeps the
    /// sum non-negative for a step of -1, e.g. index 0 of 4 gives 3.
    /// </summary>
    private void MovePortalLevelResult(int direction)
    {
        if (_portalLevels.Count == 0)
        {
            return;
        }
        _portalLevelIndex = (_portalLevelIndex + direction + _portalLevels.Count) % _portalLevels.Count;
        _selectedPortalLevelBarcode = _portalLevels[_portalLevelIndex].LevelBarcode;
        RefreshPortalLevelPage();
    }

    /// <summary>
    /// Redraws the levels page only while it is active, using the empty-list texts when nothing is
    /// listed.
    /// </summary>
    private void RefreshPortalLevelPage()
    {
        if (_portalLevelsPage?.activeSelf != true)
        {
            return;
        }
        if (_portalLevels.Count == 0)
        {
            if (_portalLevelName != null)
            {
                _portalLevelName.text = _portalLevelQuery.Length == 0
                    ? "No installed levels"
                    : "No matching levels";
            }
            if (_portalLevelDetails != null)
            {
                _portalLevelDetails.text = string.Empty;
            }
            if (_portalLevelPosition != null)
            {
                _portalLevelPosition.text = "0 / 0";
            }
            if (_portalLevelActionButton is not null)
            {
                _portalLevelActionButton.Root.SetActive(false);
            }
            return;
        }
        // The list can shrink after a search or rescan, so the index is clamped before use and the
        // selection is resynced to it.
        _portalLevelIndex = Math.Clamp(_portalLevelIndex, 0, _portalLevels.Count - 1);
        var level = _portalLevels[_portalLevelIndex];
        _selectedPortalLevelBarcode = level.LevelBarcode;
        if (_portalLevelName != null)
        {
            _portalLevelName.text = level.Name;
        }
        if (_portalLevelDetails != null)
        {
            _portalLevelDetails.text = $"{level.Pack}\nBy {level.Creator}  •  {level.PlatformLabel}";
        }
        if (_portalLevelPosition != null)
        {
            _portalLevelPosition.text = $"{_portalLevelIndex + 1} / {_portalLevels.Count}";
        }
        if (_portalLevelActionButton is not null)
        {
            _portalLevelActionButton.Root.SetActive(true);
            _portalLevelActionButton.Label.text = level.Installed ? "OPEN PORTAL" : "DOWNLOAD MAP";
        }
        // While a download is pending the status line is left to TickPortalLevelDownload, so its
        // progress text is not overwritten.
        if (_portalLevelStatus != null && _pendingPortalLevelModId == 0)
        {
            _portalLevelStatus.text = level.Installed
                ? "Installed  •  ready for a World Gate"
                : "BONELAB mod.io map  •  ready to download";
            _portalLevelStatus.color = level.Installed ? Green : Amber;
        }
    }

    /// <summary>
    /// The purpose is set before opening, and the current query is passed as the keyboard's
    /// starting text.
    /// </summary>
    private void OpenPortalLevelKeyboard()
    {
        _wristKeyboardPurpose = WristKeyboardPurpose.PortalLevels;
        OpenWristOsKeyboard(_portalLevelQuery, "SEARCH BONELAB LEVELS");
    }

    /// <summary>
    /// An empty query restores the installed list at once; any other query shows the page in a
    /// searching state and starts an online search.
    /// </summary>
    private void SubmitPortalLevelSearch(string query)
    {
        _portalLevelQuery = query.Trim();
        _portalLevelIndex = 0;
        if (_portalLevelQuery.Length == 0)
        {
            // A reply still in flight for an earlier query is dropped.
            _portalLevelSearchGeneration++;
            _portalOnlineMods.Clear();
            RefreshInstalledPortalLevels(true);
            ShowPortalLevelsPage();
            return;
        }
        ShowPortalLevelsPage();
        if (_portalLevelStatus != null)
        {
            _portalLevelStatus.text = "Searching BONELAB mod.io…";
            _portalLevelStatus.color = Cyan;
        }
        // Each search captures a fresh generation, and only the reply carrying the latest
        // generation is applied.
        var generation = ++_portalLevelSearchGeneration;
        _ = SearchPortalLevelsAsync(_portalLevelQuery, generation);
    }

    /// <summary>
    /// Asks the service for "Level" mods matching the query, sorted by most downloaded.
    /// ConfigureAwait(false) lets the continuation leave the Unity thread, so all UI work is queued
    /// onto _mainThread.
    /// </summary>
    private async Task SearchPortalLevelsAsync(string query, int generation)
    {
        try
        {
            var page = await _service.SearchAsync(new ModSearchRequest(
                query, "Level", null, ModSort.MostDownloaded, 0, 60)).ConfigureAwait(false);
            _mainThread.Enqueue(() =>
            {
                // The reply is dropped if a newer search began or the levels page has since
                // closed.
                if (generation != _portalLevelSearchGeneration || _portalLevelsPage?.activeSelf != true)
                {
                    return;
                }
                _portalOnlineMods.Clear();
                _portalLevels.Clear();
                foreach (var mod in page.Data)
                {
                    _portalOnlineMods[mod.Id] = mod;
                    // An online mod that is already installed reuses its installed entry, found by
                    // mod id, so it keeps its barcode and opens a portal instead of downloading.
                    var installed = _installedPortalLevels.FirstOrDefault(level => level.ModId == mod.Id);
                    _portalLevels.Add(installed ?? new PortalDestinationEntry(
                        mod.Id, string.Empty, mod.Name, "mod.io BONELAB level", mod.Author.DisplayName,
                        mod.Logo.Thumbnail ?? string.Empty, mod.Stats.DownloadsTotal, false,
                        mod.Modfile is { } pc && ModIoFileResolver.IsCompatible(pc, new TeldeTecOptions { CompatiblePlatforms = TeldeTecPlatformProfile.Pcvr.CompatibleModIoPlatforms }),
                        mod.Modfile is { } quest && ModIoFileResolver.IsCompatible(quest, new TeldeTecOptions { CompatiblePlatforms = TeldeTecPlatformProfile.Quest.CompatibleModIoPlatforms })));
                }
                _portalLevelIndex = 0;
                RefreshPortalLevelPage();
            });
        }
        catch (Exception exception)
        {
            _mainThread.Enqueue(() =>
            {
                // The failure path checks only the generation, so it writes its texts even if the
                // page has closed.
                if (generation != _portalLevelSearchGeneration)
                {
                    return;
                }
                if (_portalLevelName is not null)
                {
                    _portalLevelName.text = "Level search failed";
                }
                if (_portalLevelDetails is not null)
                {
                    _portalLevelDetails.text = Readable(exception.Message);
                }
                if (_portalLevelPosition is not null)
                {
                    _portalLevelPosition.text = "0 / 0";
                }
                if (_portalLevelActionButton is not null)
                {
                    _portalLevelActionButton.Root.SetActive(false);
                }
            });
        }
    }

    /// <summary>
    /// An installed result with a barcode goes straight to portal placement. Otherwise the mod must
    /// come from the last search so it can be downloaded, and only one download may be pending at a
    /// time.
    /// </summary>
    private void ActivatePortalLevelResult()
    {
        if (_portalLevels.Count == 0 || _pendingPortalLevelModId != 0)
        {
            return;
        }
        // The stored index is read directly here; it stays in range only as long as the page's
        // clamp has run since the list last shrank.
        var selected = _portalLevels[_portalLevelIndex];
        if (selected.Installed && !string.IsNullOrWhiteSpace(selected.LevelBarcode))
        {
            _selectedPortalLevelBarcode = selected.LevelBarcode;
            ShowPortalsPage();
            BeginWorldPortalPlacement();
            return;
        }
        if (!_portalOnlineMods.TryGetValue(selected.ModId, out var mod))
        {
            if (_portalLevelStatus != null)
            {
                _portalLevelStatus.text = "Level download is unavailable";
                _portalLevelStatus.color = Red;
            }
            return;
        }
        // A non-zero pending mod id is what blocks further activations and turns on
        // TickPortalLevelDownload.
        _pendingPortalLevelModId = mod.Id;
        // The player gets 60 seconds to see a new LevelCrate, counted from the download's
        // completion when a job is tracked. After that the pending state is dropped with an error.
        _pendingPortalLevelDeadline = Time.unscaledTime + 60f;
        // Zeroing the scan time lets the first tick scan for the new crate immediately.
        _nextPortalInstallScan = 0f;
        // Barcodes already installed are recorded, so a level whose pallet matches no mod record
        // can still be found as the one new barcode.
        _portalLevelBarcodesBeforeDownload.Clear();
        foreach (var installed in _installedPortalLevels)
        {
            _portalLevelBarcodesBeforeDownload.Add(installed.LevelBarcode);
        }
        if (_portalLevelStatus != null)
        {
            _portalLevelStatus.text = "Preparing level download…";
            _portalLevelStatus.color = Amber;
        }
        _ = DownloadPortalLevelAsync(mod);
    }

    /// <summary>
    /// Installs the mod with its dependencies, then stores each job under its own mod id and
    /// records the batch under the requested mod's id. A failure clears the pending state and shows
    /// the error.
    /// </summary>
    private async Task DownloadPortalLevelAsync(ModIoMod mod)
    {
        try
        {
            var downloaded = await _service.InstallWithDependenciesAsync(mod).ConfigureAwait(false);
            _mainThread.Enqueue(() =>
            {
                foreach (var job in downloaded)
                {
                    _jobs[job.Mod.Id] = job;
                }
                _downloadBatches[mod.Id] = downloaded.Select(job => job.Id).ToArray();
                RefreshPortalLevelPage();
            });
        }
        catch (Exception exception)
        {
            _mainThread.Enqueue(() =>
            {
                _pendingPortalLevelModId = 0;
                if (_portalLevelStatus != null)
                {
                    _portalLevelStatus.text = Readable(exception.Message);
                    _portalLevelStatus.color = Red;
                }
            });
        }
    }

    /// <summary>
    /// Runs per frame while a level download is pending. With no tracked job it only tries to bind
    /// and checks the deadline. With a job it shows progress, gives up on cancel or failure, and
    /// starts binding once the job completes.
    /// </summary>
    private void TickPortalLevelDownload()
    {
        if (_pendingPortalLevelModId == 0)
        {
            return;
        }
        if (!_jobs.TryGetValue(_pendingPortalLevelModId, out var job))
        {
            if (TryBindDownloadedPortalLevel())
            {
                return;
            }
            if (Time.unscaledTime >= _pendingPortalLevelDeadline)
            {
                _pendingPortalLevelModId = 0;
                if (_portalLevelStatus != null)
                {
                    _portalLevelStatus.text = "Level installed, but no LevelCrate was found";
                    _portalLevelStatus.color = Red;
                }
            }
            return;
        }
        if (_portalLevelStatus != null)
        {
            // Progress is scaled to a whole percent and clamped to 0–100; for example, 0.456 shows
            // as 46%.
            var percent = Math.Clamp((int)Math.Round(job.Progress * 100d), 0, 100);
            _portalLevelStatus.text = job.State == DownloadState.Completed
                ? "Loading downloaded level pack…"
                : $"{job.State}  •  {percent}%";
            // Only Failed turns the text red; a cancelled job shows amber for this frame before
            // the pending state is cleared.
            _portalLevelStatus.color = job.State == DownloadState.Failed ? Red : Amber;
        }
        if (job.State is DownloadState.Cancelled or DownloadState.Failed)
        {
            _pendingPortalLevelModId = 0;
            return;
        }
        if (job.State != DownloadState.Completed)
        {
            // Pushing the deadline forward every frame until completion makes the 60 seconds count
            // from when the job completes.
            _pendingPortalLevelDeadline = Time.unscaledTime + 60f;
            return;
        }
        // The deadline is only checked after a failed bind, so a crate found in the final scan
        // still wins.
        if (!TryBindDownloadedPortalLevel() && Time.unscaledTime >= _pendingPortalLevelDeadline)
        {
            _pendingPortalLevelModId = 0;
            if (_portalLevelStatus != null)
            {
                _portalLevelStatus.text = "Level installed, but no LevelCrate was found";
                _portalLevelStatus.color = Red;
            }
        }
    }

    /// <summary>
    /// Scans at most once per second: it refreshes the runtime's local library, forces a warehouse
    /// rescan, then looks for the new level.
    /// </summary>
    private bool TryBindDownloadedPortalLevel()
    {
        if (Time.unscaledTime < _nextPortalInstallScan)
        {
            return false;
        }
        _nextPortalInstallScan = Time.unscaledTime + 1f;
        _runtime.RefreshLocalLibrary();
        _nextPortalLevelScan = 0f;
        RefreshInstalledPortalLevels(true);
        // A level whose mod id matches the pending one is preferred; otherwise the first installed
        // level whose barcode was absent before the download is taken.
        var added = _installedPortalLevels.FirstOrDefault(level => level.ModId == _pendingPortalLevelModId)
            ?? _installedPortalLevels.FirstOrDefault(level => !_portalLevelBarcodesBeforeDownload.Contains(level.LevelBarcode));
        if (added is null)
        {
            return false;
        }
        // On success the search is cleared and the installed list is shown with the new level
        // selected, so it can be opened at once.
        _pendingPortalLevelModId = 0;
        _portalLevelQuery = string.Empty;
        _portalLevels.Clear();
        _portalLevels.AddRange(_installedPortalLevels);
        // If the barcode cannot be found the index falls back to 0.
        _portalLevelIndex = Math.Max(0, _portalLevels.FindIndex(level => level.LevelBarcode == added.LevelBarcode));
        _selectedPortalLevelBarcode = added.LevelBarcode;
        RefreshPortalLevelPage();
        return true;
    }

    /// <summary>
    /// Clears any live portal, any placement in progress and any stored entrance before a new
    /// placement starts.
    /// </summary>
    private void ReplacePortalForPlacement()
    {
        if (_activePortal is not null)
        {
            RemovePortal();
        }
        CancelPortalPlacement();
        _pendingPortalEntrance = null;
    }

    /// <summary>
    /// Per-frame portal update. Placement runs first; then, with a live portal and a head, the head
    /// position is passed to the crossing guards.
    /// </summary>
    private void TickPortals()
    {
        if (_portalPlacementStage != PortalPlacementStage.None)
        {
            TickPortalPlacement();
        }
        if (_activePortal is null || Player.Head == null)
        {
            return;
        }
        var head = Player.Head.position;
        // The first frame after a reset only records the head position, so no crossing is tested
        // without a previous sample.
        if (!_hasPreviousPortalHead)
        {
            _previousPortalHead = head;
            _hasPreviousPortalHead = true;
            return;
        }
        // A local pair works both ways. The entrance is tested first, and the else-if allows at
        // most one teleport per frame.
        if (_activePortal.Kind == PortalLinkKind.LocalPair &&
            _activePortal.Exit is { } exit)
        {
            if (_portalEntranceGuard.TryCross(
                    _activePortal.Entrance,
                    _activePortal.Diameter,
                    ToNumerics(head),
                    Time.unscaledTimeAsDouble))
            {
                TeleportThrough(_activePortal.Entrance, exit);
            }
            else if (_portalExitGuard.TryCross(
                         exit,
                         _activePortal.Diameter,
                         ToNumerics(head),
                         Time.unscaledTimeAsDouble))
            {
                TeleportThrough(exit, _activePortal.Entrance);
            }
        }
        else if (_activePortal.Kind == PortalLinkKind.WorldGate &&
            _portalEntranceGuard.TryCross(
                _activePortal.Entrance,
                _activePortal.Diameter,
                ToNumerics(head),
                Time.unscaledTimeAsDouble) &&
            (!IsFusionConnected() || IsFusionHost() || _activePortalLocallyCreated))
        {
            BeginWorldTravel();
        }
        else if (_activePortal.Kind == PortalLinkKind.FusionServerGate &&
                 _portalEntranceGuard.TryCross(
                     _activePortal.Entrance,
                     _activePortal.Diameter,
                     ToNumerics(head),
                     Time.unscaledTimeAsDouble))
        {
            BeginFusionServerJoin();
        }
        _previousPortalHead = head;
    }

    private void TickPortalPlacement()
    {
        // Uses the hand opposite the wrist that holds the menu, falling back to the first probe
        // when that hand is missing.
        var probe = _fingertips.GetProbes()
            .FirstOrDefault(value => value.IsLeft != _preferences.UseLeftWrist);
        if (probe.Hand == null)
        {
            probe = _fingertips.GetProbes().FirstOrDefault();
        }
        if (probe.Hand == null)
        {
            return;
        }
        // An aim pose is used when tracked with a non-zero direction; otherwise the grip anchor's
        // position and forward axis are used.
        var origin = probe.AimTracked ? probe.AimOrigin : probe.GripAnchorPosition;
        var direction = probe.AimTracked && probe.AimDirection.sqrMagnitude > 0.001f
            ? probe.AimDirection.normalized
            : probe.GripAnchorRotation * Vector3.forward;
        var validTarget = TryPortalSurface(origin, direction, out var targetPoint, out var endpoint);
        if (_portalPointerLine != null)
        {
            _portalPointerLine.SetPosition(0, origin);
            _portalPointerLine.SetPosition(1, targetPoint);
        }
        if (_portalPointerReticle != null)
        {
            _portalPointerReticle.transform.SetPositionAndRotation(
                targetPoint, validTarget ? ToUnity(endpoint.Rotation) : Quaternion.identity);
            // The reticle is sized to the portal diameter derived from player height, with a fixed
            // depth of 0.025.
            var diameter = PortalMath.ResolveDiameter(CurrentPlayerHeight());
            _portalPointerReticle.transform.localScale = new Vector3(diameter, diameter, 0.025f);
        }
        SetPortalPointerColor(validTarget ? Green : Red);

        var trigger = 0f;
        // Any error while reading the trigger counts as an unpressed trigger.
        try
        {
            trigger = probe.Hand.GetIndexTriggerAxis();
        }
        catch
        {
        }
        // Input is ignored until the ready time, but the pointer and reticle are still drawn.
        if (Time.unscaledTime < _portalPointerReadyAt)
        {
            return;
        }
        // Hysteresis: a press needs 0.75 and the next press needs a release below 0.25. Values of
        // 0.8, 0.5 and 0.2 in turn give one commit, a held trigger, then a release.
        if (_portalTriggerHeld)
        {
            if (trigger < 0.25f)
            {
                _portalTriggerHeld = false;
            }
            return;
        }
        if (trigger < 0.75f)
        {
            return;
        }
        // The held flag is set even for an invalid target, so one press shows the message once
        // instead of every frame.
        _portalTriggerHeld = true;
        if (!validTarget)
        {
            SetPortalStatus("Point away from your body and try again", Red);
            return;
        }
        CommitPortalEndpoint(endpoint);
    }

    /// <summary>
    /// Finds where a portal would go along the ray and reports whether that placement is valid.
    /// targetPoint is always set so the pointer has an end to draw.
    /// </summary>
    private bool TryPortalSurface(
        Vector3 origin, Vector3 direction, out Vector3 targetPoint, out PortalEndpoint endpoint)
    {
        targetPoint = origin;
        endpoint = default;
        if (!IsFinitePortalVector(origin) || !IsFinitePortalVector(direction) || direction.sqrMagnitude < 0.0001f)
        {
            return false;
        }
        direction.Normalize();
        var nearestHit = float.MaxValue;
        // Casts up to 12 m from 3 cm ahead of the origin, with mask ~4 skipping layer 2 and
        // trigger colliders ignored; the hit buffer's length caps how many hits are seen.
        var hitCount = Physics.RaycastNonAlloc(
            origin + direction * 0.03f, direction, _portalRayHits, 12f, ~4,
            QueryTriggerInteraction.Ignore);
        // RaycastNonAlloc does not sort its hits, so the nearest one that is not ignored is kept
        // by comparing distances.
        for (var index = 0; index < hitCount; index++)
        {
            var hit = _portalRayHits[index];
            if (hit.collider == null || hit.distance >= nearestHit || IsPortalSurfaceIgnored(hit.collider))
            {
                continue;
            }
            // Surfaces whose normal has a y above 0.55 are treated as overhead placements.
            var overhead = hit.normal.y > 0.55f;
            nearestHit = hit.distance;
            var viewForward = Player.Head == null ? Vector3.forward : Player.Head.forward;
            var desiredDiameter = PortalMath.ResolveDiameter(CurrentPlayerHeight());
            endpoint = PortalMath.ResolvePlacement(
                ToNumerics(hit.point), ToNumerics(hit.normal), ToNumerics(viewForward),
                overhead, desiredDiameter);
            targetPoint = ToUnity(endpoint.Position);
        }
        // When a surface was hit, the validity of the nearest hit decides the result, with no
        // fallback.
        if (nearestHit < float.MaxValue)
        {
            return endpoint.IsValid;
        }
        // With no hit the portal floats along the ray at 2.25 × player height, clamped to 3–6 m; a
        // height of 1.8 gives 4.05 m and 1.2 gives 3 m.
        var fallbackDistance = Mathf.Clamp(CurrentPlayerHeight() * 2.25f, 3f, 6f);
        targetPoint = origin + direction * fallbackDistance;
        var facing = Player.Head == null ? direction : Player.Head.forward;
        // The normal faces back toward the player horizontally. If the head looks straight up or
        // down it comes from the ray direction, then falls back to Vector3.back.
        var normal = -Vector3.ProjectOnPlane(facing, Vector3.up);
        if (normal.sqrMagnitude < 0.001f)
        {
            normal = -Vector3.ProjectOnPlane(direction, Vector3.up);
        }
        if (normal.sqrMagnitude < 0.001f)
        {
            normal = Vector3.back;
        }
        endpoint = PortalMath.ResolvePlacement(
            ToNumerics(targetPoint), ToNumerics(normal.normalized), ToNumerics(facing),
            false, PortalMath.ResolveDiameter(CurrentPlayerHeight()));
        targetPoint = ToUnity(endpoint.Position);
        return endpoint.IsValid;
    }

    /// <summary>
    /// Colliders under the menu root or the player's rig are ignored, so the ray cannot place a
    /// portal on the player or the menu.
    /// </summary>
    private bool IsPortalSurfaceIgnored(Collider collider)
    {
        if (_root != null && collider.transform.IsChildOf(_root.transform))
        {
            return true;
        }
        return Player.RigManager != null && collider.transform.IsChildOf(Player.RigManager.transform);
    }

    /// <summary>
    /// Rejects vectors containing NaN or infinity before they reach the raycast.
    /// </summary>
    private static bool IsFinitePortalVector(Vector3 value)
    {
        return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);
    }
}
