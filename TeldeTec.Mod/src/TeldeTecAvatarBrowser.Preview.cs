/*
 * Drives the avatar browser's pack deletion, installed-pack rescans, downloads, online search and
 * grabbable 3D preview. Slow work runs off Unity's main thread (background tasks or Marrow asset
 * callbacks), and every Unity-facing change is sent back through _mainThread.Enqueue. Deletion is
 * a two-touch flow keyed on _trashConfirmIdentity, and _trashInProgress blocks overlapping
 * deletes. A preview is debounced by SchedulePreview and ProcessPendingPreview, then built by
 * LoadPreview. LoadPreview shows a silhouette, races a native preview mesh against a full-color
 * build, and falls back to the native mesh. Each preview callback checks the _previewGeneration
 * value it captured, so a newer load makes older callbacks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using TeldeTec.Avatars;
using TeldeTec.Configuration;
using TeldeTec.Downloads;
using TeldeTec.Models;
using TeldeTec.Persistence;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TeldeTec.Interaction;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : IDisposable
{
    /// <summary>
    /// Second stage of the delete flow. It proceeds only when the installed selected entry matches
    /// the identity confirmed earlier, and it can call itself again after switching avatars, which
    /// re-runs every check.
    /// </summary>
    private void TrashSelected()
    {
        var entry = Selected();
        // Entries that are not installed, and touches made while a delete is already running, are
        // ignored silently.
        if (entry is null || !entry.Installed || _trashInProgress) return;
        // The identity check ignores case. A mismatch means the selection moved after
        // confirmation, so nothing is deleted and the user must confirm again.
        if (!string.Equals(_trashConfirmIdentity, entry.Identity,
                StringComparison.OrdinalIgnoreCase))
        {
            ShowDetailPage();
            SetStatus("The selected pack changed. Touch Delete Pack again.", Red);
            return;
        }
        // A pack that is currently worn is not removed directly. The runtime first switches away
        // from it, and _trashInProgress blocks further touches until the callback runs.
        if (_runtime.IsWearingPack(entry.ModId))
        {
            _trashInProgress = true;
            if (_deleteTitle != null) _deleteTitle.text = "SWITCHING AVATAR...";
            if (_deleteDetails != null)
                _deleteDetails.text = "Switching to BONELAB's PolyBlank so this pack can be removed safely.";
            _log.Msg("Delete is switching away from the active avatar pack before removal.");
            _runtime.LeavePackForDeletion(entry.ModId, (success, error) =>
            {
                // On success this re-enters TrashSelected, which re-checks the confirmation
                // identity and the worn-pack test before any file work starts.
                _trashInProgress = false;
                if (!success)
                {
                    _log.Warning("Delete could not leave the active pack: " + Readable(error ?? "Unknown failure"));
                    ReturnFromDelete(
                        "Delete paused: " + Readable(error ?? "Could not switch avatars"),
                        Red);
                    return;
                }
                _log.Msg("Safe avatar is active; continuing pack deletion.");
                TrashSelected();
            });
            return;
        }
        // Folder lookup tries the runtime first, then the service's installed records for the same
        // ModId, and finally an empty collection. If both sources are empty, the delete stops
        // before _trashInProgress is set.
        var packDirectories = _runtime.GetPackDirectories(entry.ModId);
        if (packDirectories.Count == 0)
            packDirectories = _service.Installed
                .FirstOrDefault(item => item.ModId == entry.ModId)?.InstalledDirectories
                ?? [];
        if (packDirectories.Count == 0)
        {
            if (_deleteDetails != null)
                _deleteDetails.text = "This pack's local folder could not be identified.\nNothing was deleted.";
            _log.Warning("Delete was blocked because no local pack folder matched the selected mod ID.");
            return;
        }
        _trashInProgress = true;
        if (_deleteTitle != null) _deleteTitle.text = "REMOVING PACK...";
        // Mod ID, name, subscription state and avatar barcodes are captured now. The background
        // task and the later cache cleanup then work from the same values, even after the entry or
        // the runtime changes.
        var modId = entry.ModId;
        var modName = entry.ModName;
        var subscribed = _sharing.IsSubscribed(modId);
        var removedBarcodes = _runtime.GetAvatars(modId).Select(avatar => avatar.Barcode).ToArray();
        // Unsubscribing comes before any file is touched. The && skips Unsubscribe for packs that
        // are not subscribed, and a failed unsubscribe cancels the whole delete.
        if (subscribed && !_sharing.Unsubscribe(modId))
        {
            _trashInProgress = false;
            CancelDelete();
            SetStatus("Could not unsubscribe this pack. Nothing was deleted.", Red);
            _log.Warning("Delete was cancelled because ModioModNetworker could not unsubscribe the pack.");
            return;
        }
        // Pluralises the folder count: 1 gives "1 local folder", 3 gives "3 local folders".
        _log.Msg(
            $"Pack deletion started with {packDirectories.Count} local folder" +
            $"{(packDirectories.Count == 1 ? string.Empty : "s")}.");

        // The returned task is discarded, so failures of the awaited steps are handled entirely by
        // the catch blocks inside it.
        _ = Task.Run(async () =>
        {
            try
            {
                // Uninstall runs before the barcodes are forgotten. An exception from either step
                // skips the success block and goes to the catch clauses.
                await _service
                    .UninstallSubscribedAsync(
                        modId,
                        modName,
                        packDirectories,
                        subscribed)
                    .ConfigureAwait(false);
                await _service
                    .ForgetAvatarBarcodesAsync(removedBarcodes)
                    .ConfigureAwait(false);
                // Main-thread completion: it clears the selection and confirmation, drops cached
                // preview metrics and routes for each removed barcode, removes the pack from the
                // runtime, and forces a library refresh.
                _mainThread.Enqueue(() =>
                {
                    _trashInProgress = false;
                    _selectedIdentity = string.Empty;
                    ResetTrashConfirmation();
                    _runtime.ForgetAvatars(removedBarcodes);
                    foreach (var barcode in removedBarcodes)
                    {
                        _previewMetrics.Remove(barcode);
                        _previewRoutes.Remove(barcode);
                    }
                    _runtime.RemovePack(modId);
                    _sharing.RequestRefresh(true);
                    _deletePage?.SetActive(false);
                    RefreshEntries();
                    ShowScopePage();
                    SetStatus("Avatar pack removed. Undo is available in BoneMenu.", Green);
                    _log.Msg(
                        "Avatar pack deletion completed and the local library refresh was requested.");
                });
            }
            catch (Exception exception) when (
                exception is UnauthorizedAccessException or IOException)
            {
                // A locked file (UnauthorizedAccessException or IOException) does not fail the
                // delete. The pack is queued for removal at the next startup instead.
                try
                {
                    await _service.QueueDeletionAsync(
                        modId,
                        modName,
                        packDirectories,
                        subscribed,
                        removedBarcodes).ConfigureAwait(false);
                    _mainThread.Enqueue(() =>
                    {
                        _trashInProgress = false;
                        _selectedIdentity = string.Empty;
                        ResetTrashConfirmation();
                        // The pack's avatars are forgotten and marked pending rather than passed
                        // to RemovePack. The runtime receives the service's full pending set, not
                        // only this mod ID.
                        _runtime.ForgetAvatars(removedBarcodes);
                        _runtime.SetPendingDeletions(_service.PendingDeletionModIds);
                        foreach (var barcode in removedBarcodes)
                        {
                            _previewMetrics.Remove(barcode);
                            _previewRoutes.Remove(barcode);
                        }
                        _sharing.RequestRefresh(true);
                        _deletePage?.SetActive(false);
                        RefreshEntries();
                        ShowScopePage();
                        SetStatus("Pack queued for deletion - restart BONELAB once", Green);
                        _log.Msg(
                            "Locked avatar pack was hidden and queued for deletion during the next startup.");
                    });
                }
                catch (Exception queueError)
                {
                    // If even queueing fails, the subscription is restored when one existed. This
                    // call runs on the background task, and only the UI reset is enqueued.
                    if (subscribed) _sharing.Subscribe(modId);
                    _mainThread.Enqueue(() =>
                    {
                        _trashInProgress = false;
                        ResetTrashConfirmation();
                        ReturnFromDelete("Delete failed: " + Readable(queueError.Message), Red);
                        _log.Warning(
                            "Avatar pack could not be queued after a file lock: " + Readable(queueError.Message));
                    });
                }
            }
            catch (Exception exception)
            {
                // Any other failure also restores the subscription before reporting "Delete
                // failed" on the main thread.
                if (subscribed) _sharing.Subscribe(modId);
                _mainThread.Enqueue(() =>
                {
                    _trashInProgress = false;
                    ResetTrashConfirmation();
                    ReturnFromDelete("Delete failed: " + Readable(exception.Message), Red);
                    _log.Warning(
                        "Avatar pack deletion rolled back: " + Readable(exception.Message));
                });
            }
        });
    }

    /// <summary>
    /// Clearing the identity means the next Delete Pack touch counts as a fresh first touch, and
    /// the button label goes back to its default.
    /// </summary>
    private void ResetTrashConfirmation()
    {
        _trashConfirmIdentity = string.Empty;
        if (_trashButton is not null) _trashButton.Label.text = "DELETE PACK";
    }

    private void UpdateInstalledPackFocus()
    {
        // Does nothing until the installed-pack focus reports a timeout for the current unscaled
        // time. A timeout switches the browser to the Error view and asks the user to rescan.
        if (!_installedFocus.UpdateTimeout(Time.unscaledTime)) return;
        _viewState = AvatarBrowserViewState.Error;
        RefreshEntries();
        RefreshFocusedResult();
        SetStatus("Installed pack was not loaded. Touch RESCAN.", Red);
        _log.Warning(
            "An installed avatar pack timed out before a runtime crate became equip-ready.");
    }

    /// <summary>
    /// If the runtime already holds avatars for the mod, they are handed straight to
    /// OnAvatarsChanged. Focus is restarted only when it is inactive or belongs to another mod.
    /// </summary>
    private void RetryInstalledPack(long modId)
    {
        var existing = _runtime.GetAvatars(modId);
        if (existing.Count > 0)
        {
            if (!_installedFocus.Active ||
                _installedFocus.ModId != modId)
                _installedFocus.Begin(modId, Time.unscaledTime);
            OnAvatarsChanged(modId, existing);
            return;
        }
        // A different or inactive mod starts a new focus. The same mod calls Retry with the
        // current time instead.
        if (!_installedFocus.Active || _installedFocus.ModId != modId)
            _installedFocus.Begin(modId, Time.unscaledTime);
        else _installedFocus.Retry(Time.unscaledTime);
        _selectedPackId = modId;
        _viewState = AvatarBrowserViewState.PreparingPreview;
        // When RetryInstallation reports nothing pending, the whole local library is refreshed as
        // a fallback, and the status text reflects which path was taken.
        var pending = _runtime.RetryInstallation(modId);
        if (!pending) _runtime.RefreshLocalLibrary();
        RefreshEntries();
        RefreshFocusedResult();
        SetStatus(pending ? "Rescanning installed avatar pack..."
            : "Refreshing installed avatar library...", Cyan);
        _log.Msg("Targeted installed-pack rescan requested for equip handoff.");
    }

    /// <summary>
    /// The download focus is marked before the install request, so the root pack is tracked while
    /// dependency jobs are created. On failure, the focus is cleared only if it still belongs to
    /// this mod.
    /// </summary>
    private async Task StartDownloadAsync(ModIoMod mod)
    {
        try
        {
            _installedFocus.BeginDownload(mod.Id);
            _log.Msg("Download started with a dedicated root-pack equip handoff.");
            var jobs = await _service
                .InstallWithDependenciesAsync(mod)
                .ConfigureAwait(false);
            _mainThread.Enqueue(() =>
            {
                // Each job is stored under its own mod ID. The batch is stored under the root mod:
                // for example, root 10 with dependencies 11 and 12 gives _downloadBatches[10]
                // holding three job IDs.
                foreach (var job in jobs) _jobs[job.Mod.Id] = job;
                _downloadBatches[mod.Id] = jobs.Select(job => job.Id).ToArray();
                // Removing the mod from _startingDownloads ends the "queued" state that
                // ConfigureProgress shows before any job exists.
                _startingDownloads.Remove(mod.Id);
                RefreshEntries();
                RefreshFocusedResult();
            });
        }
        catch (Exception exception)
        {
            _mainThread.Enqueue(() =>
            {
                if (_installedFocus.ModId == mod.Id)
                    _installedFocus.Clear();
                _startingDownloads.Remove(mod.Id);
                SetProgressVisible(false);
                SetStatus(Readable(exception.Message), Red);
            });
        }
    }

    /// <summary>
    /// Fetches only the first page (offset 0) of avatar-tagged mods, sorted by downloads. The
    /// generation and query are captured so that stale results can be detected on the main thread.
    /// </summary>
    private async Task SearchOnlineAsync(string query, int generation)
    {
        try
        {
            var page = await _service
                .SearchAsync(new ModSearchRequest(
                    Query: query,
                    Tag: "Avatar",
                    Sort: ModSort.MostDownloaded,
                    Offset: 0))
                .ConfigureAwait(false);
            _mainThread.Enqueue(() =>
            {
                // Results from an older search, a changed query, or after leaving the search (which
                // clears the query) are dropped so they cannot overwrite newer ones.
                if (generation != _searchGeneration ||
                    query != _query)
                    return;
                // Every returned mod is cached by ID for later lookups. The entries are rebuilt
                // with each mod's current installed state.
                foreach (var mod in page.Data) _onlineMods[mod.Id] = mod;
                _onlineEntries = page.Data
                    .Select(mod => AvatarEntry.FromOnline(mod, _runtime.IsModInstalled(mod.Id))).ToArray();
                Refresh();
            });
        }
        catch (Exception exception)
        {
            _mainThread.Enqueue(() =>
            {
                // Same staleness check as the success path, so an old failure cannot report over
                // newer results.
                if (generation != _searchGeneration ||
                    query != _query)
                    return;
                SetStatus(Readable(exception.Message), Red);
            });
        }
    }

    /// <summary>
    /// Creates the shell at startup without logging a recovery message.
    /// </summary>
    private void CreatePreviewShell()
    {
        EnsurePreviewShell(false);
    }

    /// <summary>
    /// Returns true when no rebuild is needed, or when a rebuild produced a fallback silhouette.
    /// Returns false when rebuilding threw, after clearing both references.
    /// </summary>
    private bool EnsurePreviewShell(bool reportRecovery)
    {
        // A scene reload or Fusion rig transition can destroy the shell without
        // running Dispose, so rebuild only a destroyed shell.
        if (!PreviewShellRecovery.RequiresRebuild(
                _previewShell != null,
                _previewFallback != null)) return true;

        try
        {
            // Any surviving shell is destroyed first, so a half-destroyed pair cannot leave two
            // shells behind. Errors from that cleanup are ignored.
            try { if (_previewShell != null) UnityEngine.Object.Destroy(_previewShell); }
            catch { }
            _previewShell = new GameObject("[QuavaDor] Grabbable Avatar Preview");

            // The shell survives scene loads and stays hidden until a preview decides its
            // visibility.
            UnityEngine.Object.DontDestroyOnLoad(_previewShell);
            _previewShell.SetActive(false);
            _previewFallback = CreateSilhouette(_previewShell.transform);
            PlacePreviewImmediately();

            if (reportRecovery)
                _log.Msg("QuavaDor restored its 3D preview shell "
                    + "after a scene or Fusion rig transition.");
            return _previewFallback != null;
        }
        catch (Exception exception)
        {
            _previewShell = null;
            _previewFallback = null;
            // Coalesce per exception type rather than per message.
            var key = "preview-shell|" + exception.GetType().FullName;
            // Log throttling is keyed on seconds since startup, derived from TickCount64
            // milliseconds divided by 1000.
            if (_runtimeErrorThrottle.ShouldLog(key,
                    Environment.TickCount64 / 1000.0))
                _log.Error(
                    $"QuavaDor could not restore the 3D preview shell: {exception}");
            return false;
        }
    }

    private void LoadPreview(TeldeTecAvatar avatar)
    {
        // When no shell can be built, the preview is marked ready but not interactive, so the UI
        // stops waiting and points the user to Equip.
        if (!EnsurePreviewShell(true))
        {
            _loadedPreviewBarcode = string.Empty;
            _requestedPreviewBarcode = string.Empty;
            _pendingPreviewAvatar = null;
            _previewReady = true;
            _previewInteractionReady = false;
            SetStatus("Preview unavailable - use Equip", Red);
            return;
        }

        // Each load takes a new generation. Every asynchronous callback below compares it with
        // _previewGeneration and drops itself once a newer load or schedule has started.
        var generation = ++_previewGeneration;
        _viewState = AvatarBrowserViewState.PreparingPreview;
        _loadedPreviewBarcode = avatar.Barcode;
        _previewReady = false;
        _previewInteractionReady = false;
        _previewVisualSource = AvatarPreviewVisualSource.Unavailable;
        ClearPreviewModel();
        if (_centralArtwork != null) _centralArtwork.gameObject.SetActive(false);
        if (_previewShell == null || _previewFallback == null) return;
        // The shell is shown only while the browser is open. The silhouette stays visible until a
        // real model replaces it.
        _previewShell.SetActive(IsOpen);
        _previewFallback.SetActive(true);
        PlacePreviewImmediately();

        try
        {
            var crateReference = new AvatarCrateReference(avatar.Barcode);
            var crate = crateReference.Crate;
            if (crate == null)
            {
                FinishPreviewPreparation(avatar, AvatarPreviewVisualSource.Unavailable,
                    AvatarPreviewHeightSource.Unavailable, false,
                    "The avatar crate is unavailable.");
                return;
            }
            // The native placeholder load starts before the full prefab load, and the two
            // callbacks race. The placeholder steps aside if the full-color model is already in
            // place.
            LoadNativePreviewPlaceholder(crate, avatar, generation);

            // Important: LoadAsset invokes the callback on a Marrow background
            // thread. Unity object creation and mutation must run on Unity's
            // main thread.
            crate.LoadAsset((Il2CppSystem.Action<GameObject>)new Action<GameObject>(prefab =>
            {
                _mainThread.Enqueue(() =>
                {
                    // Stale, disposed or null-prefab callbacks return without finishing. A newer
                    // load owns the preview state in those cases.
                    if (_disposed || prefab == null || generation != _previewGeneration ||
                        _previewShell == null)
                        return;
                    try
                    {
                        // The rig verdict is cached per barcode. FinishPreviewPreparation reads it
                        // to block equipping a malformed avatar even when its preview works.
                        var interactionValidation = TeldeTecAvatarRigValidator.Validate(prefab);
                        _rigValidations[avatar.Barcode] = interactionValidation;
                        if (!interactionValidation.CanEquip)
                            _log.Msg("A malformed avatar was blocked before BONELAB ArtRig: "
                                     + Readable(interactionValidation.Reason));
                        var fullPreviewStarted = Time.realtimeSinceStartup;
                        var preview = TeldeTecRenderOnlyPreviewBuilder.Build(
                            prefab,
                            _previewShell.transform,
                            _constrainedRendering);
                        var fullPreviewSeconds = Time.realtimeSinceStartup - fullPreviewStarted;
                        // Builds slower than half a second are logged. For example, a 0.73 s build
                        // logs "took 0.73s".
                        if (fullPreviewSeconds > .5f)
                            _log.Msg($"A full-color preview took {fullPreviewSeconds:0.00}s " +
                                     "to prepare; the native placeholder remained available.");
                        // The metrics count as valid only when the height came from avatar
                        // metadata and lies in the displayable range.
                        var metrics = new AvatarPreviewMetrics(
                            avatar.Barcode,
                            preview.GameplayHeightMeters,
                            preview.HeightSource == AvatarPreviewHeightSource.AvatarMetadata &&
                            AvatarPreviewMath.IsDisplayableGameplayHeight(preview.GameplayHeightMeters));
                        _previewMetrics[avatar.Barcode] = metrics;
                        if (Selected()?.Barcode == avatar.Barcode)
                            SetHeight(metrics.HeightDisplayText,
                                metrics.Valid ? Green : Red);
                        if (!preview.Valid || preview.Root == null)
                        {
                            _log.Msg($"Full-color preview unavailable (declared {preview.DeclaredRendererCount}, " +
                                     $"usable {preview.RendererCount}): {Readable(preview.Error ?? "unsafe preview data")}");
                            // A failed full-color build keeps a native placeholder that has
                            // already appeared. Otherwise it loads the native mesh as a fallback,
                            // which carries the full-color height data along.
                            if (_previewVisualSource == AvatarPreviewVisualSource.NativePreviewMesh
                                && _previewModel != null)
                            {
                                FinishPreviewPreparation(avatar, _previewVisualSource,
                                    preview.HeightSource, _previewInteractionReady, null);
                            }
                            else
                            {
                                LoadNativePreviewFallback(crate, avatar, generation, preview);
                            }
                            return;
                        }
                        // The placeholder is cleared before the full-color root takes its place.
                        // Only non-null meshes are recorded as owned by the preview.
                        ClearPreviewModel();
                        _previewModel = preview.Root;
                        _ownedPreviewMeshes.AddRange(
                            preview.OwnedMeshes.Where(mesh => mesh != null));
                        _previewFallback.SetActive(false);
                        FinishPreviewPreparation(avatar, preview.VisualSource,
                            preview.HeightSource, preview.InteractionReady, null);
                    }
                    catch (Exception exception)
                    {
                        // A build exception records zero-height, invalid metrics, so the height
                        // label shows as unavailable rather than stale.
                        _previewMetrics[avatar.Barcode] = new AvatarPreviewMetrics(
                            avatar.Barcode, 0f, false);
                        if (Selected()?.Barcode == avatar.Barcode)
                            SetHeight("Height unavailable", Red);
                        FinishPreviewPreparation(avatar,
                            AvatarPreviewVisualSource.Unavailable,
                            AvatarPreviewHeightSource.Unavailable,
                            false,
                            exception.Message);
                        _log.Msg("Avatar preview fallback used: " + exception.Message);
                    }
                });
            }));
        }
        catch (Exception exception)
        {
            // This catch covers the synchronous crate lookup and load calls; failures inside the
            // callback are handled by the inner catch.
            _previewMetrics[avatar.Barcode] = new AvatarPreviewMetrics(
                avatar.Barcode, 0f, false);
            SetHeight("Height unavailable", Red);
            FinishPreviewPreparation(avatar, AvatarPreviewVisualSource.Unavailable,
                AvatarPreviewHeightSource.Unavailable, false, exception.Message);
            _log.Msg("Avatar preview could not load: " + exception.Message);
        }
    }

    /// <summary>
    /// Borrows the silhouette's material for the native mesh. It returns quietly whenever anything
    /// is missing, because finishing preparation is left to the full-color path.
    /// </summary>
    private void LoadNativePreviewPlaceholder(
        AvatarCrate crate,
        TeldeTecAvatar avatar,
        int generation)
    {
        try
        {
            var mesh = crate.PreviewMesh;
            var material = _previewFallback
                ?.GetComponentInChildren<Renderer>(true)
                ?.sharedMaterial;
            if (mesh == null || material == null || _previewShell == null) return;
            mesh.LoadAsset((Il2CppSystem.Action<Mesh>)new Action<Mesh>(nativeMesh =>
            {
                _mainThread.Enqueue(() =>
                {
                    // Also skips when a full-color model has already won the race, or when any
                    // preview model already exists.
                    if (_disposed || nativeMesh == null || generation != _previewGeneration ||
                        _previewShell == null || _previewVisualSource ==
                        AvatarPreviewVisualSource.FullColor || _previewModel != null)
                        return;
                    var placeholder = TeldeTecRenderOnlyPreviewBuilder.BuildNativePreview(
                        nativeMesh,
                        material,
                        _previewShell.transform,
                        _constrainedRendering);
                    if (!placeholder.Valid || placeholder.Root == null) return;
                    _previewModel = placeholder.Root;
                    _previewVisualSource = AvatarPreviewVisualSource.NativePreviewMesh;
                    // The placeholder can be grabbed, but _previewReady stays false, so the status
                    // still reports that the full-color preview is being prepared.
                    _previewInteractionReady = placeholder.InteractionReady;
                    if (_previewFallback != null)
                        _previewFallback.SetActive(false);
                    if (Selected()?.Barcode == avatar.Barcode)
                        SetHeight("Reading game height...", Cyan);
                    SetStatus("Preparing full-color preview...", Cyan);
                });
            }));
        }
        catch
        {
            // The shell cube remains visible whenever Marrow has no preview mesh.
        }
    }

    /// <summary>
    /// Fallback used after a failed full-color build. Every branch except the stale or disposed
    /// guard ends in FinishPreviewPreparation, so the preview never stays in preparation.
    /// </summary>
    private void LoadNativePreviewFallback(
        AvatarCrate crate,
        TeldeTecAvatar avatar,
        int generation,
        RenderOnlyPreviewResult fullColorResult)
    {
        Material fallbackMaterial;
        try
        {
            var mesh = crate.PreviewMesh;
            fallbackMaterial = _previewFallback?.GetComponentInChildren<Renderer>(true)
                ?.sharedMaterial;
            if (mesh == null || fallbackMaterial == null)
            {
                FinishPreviewPreparation(avatar, AvatarPreviewVisualSource.Unavailable,
                    fullColorResult.HeightSource, false,
                    fullColorResult.Error ?? "The native preview mesh is unavailable.");
                return;
            }
            mesh.LoadAsset((Il2CppSystem.Action<Mesh>)new Action<Mesh>(nativeMesh =>
            {
                _mainThread.Enqueue(() =>
                {
                    if (_disposed || generation != _previewGeneration ||
                        _previewShell == null)
                        return;
                    if (nativeMesh == null)
                    {
                        FinishPreviewPreparation(avatar, AvatarPreviewVisualSource.Unavailable,
                            fullColorResult.HeightSource, false,
                            "The native preview mesh did not load.");
                        return;
                    }
                    // The full-color result's height, height source, declared renderer count and
                    // error are passed on. The native preview therefore keeps the metadata height
                    // from the failed build.
                    var nativePreview = TeldeTecRenderOnlyPreviewBuilder.BuildNativePreview(
                        nativeMesh,
                        fallbackMaterial,
                        _previewShell.transform,
                        _constrainedRendering,
                        fullColorResult.GameplayHeightMeters,
                        fullColorResult.HeightSource,
                        fullColorResult.DeclaredRendererCount,
                        fullColorResult.Error);
                    // Uses the same rule as the full-color path: valid only for a metadata height
                    // in the displayable range.
                    var preferredMetric = nativePreview.HeightSource ==
                        AvatarPreviewHeightSource.AvatarMetadata &&
                        AvatarPreviewMath.IsDisplayableGameplayHeight(
                            nativePreview.GameplayHeightMeters);
                    var metrics = new AvatarPreviewMetrics(
                        avatar.Barcode,
                        nativePreview.GameplayHeightMeters,
                        preferredMetric);
                    _previewMetrics[avatar.Barcode] = metrics;
                    if (Selected()?.Barcode == avatar.Barcode)
                        SetHeight(metrics.HeightDisplayText,
                            metrics.Valid ? Green : Red);
                    if (!nativePreview.Valid || nativePreview.Root == null)
                    {
                        FinishPreviewPreparation(avatar, AvatarPreviewVisualSource.Unavailable,
                            nativePreview.HeightSource, false, nativePreview.Error);
                        return;
                    }
                    _previewModel = nativePreview.Root;
                    if (_previewFallback != null)
                        _previewFallback.SetActive(false);
                    FinishPreviewPreparation(avatar, nativePreview.VisualSource,
                        nativePreview.HeightSource, nativePreview.InteractionReady,
                        null);
                });
            }));
        }
        catch (Exception exception)
        {
            FinishPreviewPreparation(avatar, AvatarPreviewVisualSource.Unavailable,
                fullColorResult.HeightSource, false, exception.Message);
        }
    }

    /// <summary>
    /// Debounces selection changes. Each call replaces the pending avatar and pushes the load 0.2 s
    /// ahead: selecting at 5.00 s and again at 5.10 s loads only the second avatar, no earlier than
    /// 5.30 s.
    /// </summary>
    private void SchedulePreview(TeldeTecAvatar avatar)
    {
        if (!EnsurePreviewShell(true))
        {
            _loadedPreviewBarcode = string.Empty;
            _requestedPreviewBarcode = string.Empty;
            _pendingPreviewAvatar = null;
            _previewReady = true;
            _previewInteractionReady = false;
            SetStatus("Preview unavailable - use Equip", Red);
            return;
        }
        // Bumping the generation here makes callbacks from any in-flight load drop themselves,
        // even before the new load starts.
        _previewGeneration++;
        _requestedPreviewBarcode = avatar.Barcode;
        _pendingPreviewAvatar = avatar;
        _previewLoadAt = Time.unscaledTime + .2f;
        _previewReady = false;
        _previewInteractionReady = false;
        _previewVisualSource = AvatarPreviewVisualSource.Unavailable;
        ClearPreviewModel();
        if (_centralArtwork != null) _centralArtwork.gameObject.SetActive(false);

        // Without a shell or silhouette, the pending request is dropped so ProcessPendingPreview
        // has nothing to load.
        if (_previewShell == null || _previewFallback == null)
        {
            _requestedPreviewBarcode = string.Empty;
            _pendingPreviewAvatar = null;
            return;
        }
        _previewShell.SetActive(IsOpen);
        _previewFallback.SetActive(true);
        PlacePreviewImmediately();
    }

    private void ProcessPendingPreview()
    {
        // Consumes the pending avatar once it is due. If the selection has moved to another avatar
        // by then, the request is discarded instead of loaded.
        if (_pendingPreviewAvatar is null || Time.unscaledTime < _previewLoadAt) return;
        var avatar = _pendingPreviewAvatar;
        _pendingPreviewAvatar = null;
        if (Selected()?.Barcode != avatar.Barcode)
        {
            _requestedPreviewBarcode = string.Empty;
            return;
        }
        LoadPreview(avatar);
    }

    /// <summary>
    /// Finalises preview state whether or not the avatar is still selected. Only the status and
    /// action label are limited to the current selection.
    /// </summary>
    private void FinishPreviewPreparation(
        TeldeTecAvatar avatar,
        AvatarPreviewVisualSource visualSource,
        AvatarPreviewHeightSource heightSource,
        bool interactionReady,
        string? error)
    {
        _previewReady = true;
        _previewVisualSource = visualSource;
        // An avatar with no cached rig verdict is allowed to equip. Only a stored verdict with
        // CanEquip false blocks it.
        var rigAllowsEquip = !_rigValidations.TryGetValue(avatar.Barcode, out var rigValidation)
            || rigValidation.CanEquip;
        _previewInteractionReady = interactionReady && rigAllowsEquip;
        // The route metadata keeps the raw interactionReady flag, while _previewInteractionReady
        // also requires the rig. A ready preview of a rejected rig stores true here, but the field
        // is false and the panel shows BROKEN.
        _previewRoutes[avatar.Barcode] = new AvatarPreviewRouteMetadata(
            visualSource, heightSource, interactionReady);
        _viewState = AvatarBrowserViewState.Result;
        SetProgressVisible(false);
        if (Selected()?.Barcode != avatar.Barcode) return;
        if (!rigAllowsEquip)
        {
            if (_actionLabel != null) _actionLabel.text = "BROKEN";
            if (_actionPanel != null) _actionPanel.color = Red;
            SetStatus("BROKEN AVATAR - CANNOT EQUIP", Red);
        }
        else if (interactionReady)
            SetStatus(visualSource == AvatarPreviewVisualSource.FullColor
                ? "Ready - grip, pinch, or equip"
                : "3D preview ready - grip, pinch, or equip", Green);
        else
        {
            SetStatus("Preview unavailable - use Equip", Red);
            _log.Msg("Avatar preview unavailable: " + Readable(error ??
                "No safe 3D preview source was available."));
        }
    }

    /// <summary>
    /// The bar shows for a starting download, or for a job that is neither Cancelled nor Failed. A
    /// Completed job stays visible at full progress.
    /// </summary>
    private void ConfigureProgress(TeldeTec.Avatars.AvatarEntry entry)
    {
        var queued = _startingDownloads.Contains(entry.ModId);
        var hasJob = _jobs.TryGetValue(entry.ModId, out var job);
        var visible = queued || (hasJob && job is not null &&
            job.State is not DownloadState.Cancelled &&
            job.State is not DownloadState.Failed);
        SetProgressVisible(visible);
        if (!visible) return;

        if (hasJob && job is not null)
        {
            // A replacement download must not inherit a leftover animation.
            if (_progressJobId != job.Id)
            {
                _progressJobId = job.Id;
                _displayedProgress = 0;
                _targetProgress = 0;
            }
            // The target only moves forward: a target of 0.4 with a job reporting 0.3 stays at
            // 0.4, and a completed job jumps to 1.
            _targetProgress = job.State == DownloadState.Completed
                ? 1 : Math.Max(_targetProgress, job.Progress);
        }
        else if (queued)
        {
            // A queued start with no job yet resets the bar to zero and ties it to no job ID, so
            // the first real job starts a fresh animation.
            _progressJobId = Guid.Empty;
            _displayedProgress = 0;
            _targetProgress = 0;
        }

        UpdateProgressText(entry);
    }
}
