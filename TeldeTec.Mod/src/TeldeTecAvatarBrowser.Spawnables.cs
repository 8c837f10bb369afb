/*
 * Runs the spawnables page and part of the wrist mini-map. The mini-map part converts colours,
 * resets peer slots, places portal markers and rewrites the labels after range or orientation
 * changes. RefreshSpawnables builds a catalog from the asset warehouse pallets and filters and
 * orders it by browse mode. RefreshSpawnableSelection then updates the labels and starts an async
 * preview mesh load that a generation counter guards. A spawn either goes straight to a hand or
 * passes through placement mode, where TickSpawnPointer runs a finger ray each frame; delete mode
 * shares that pointer. The two modes exclude each other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.InteropServices;
using TeldeTec;
using TeldeTec.Interaction;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : IDisposable
{
    /// <summary>
    /// Each channel is scaled to 0–255, rounded and clamped, so 0.2 becomes 51 and an HDR value
    /// such as 1.2 (306) is held at 255.
    /// </summary>
    private static MiniMapOverlayColor ToMiniMapOverlayColor(Color color)
    {
        return new MiniMapOverlayColor(
            (byte)Mathf.Clamp(Mathf.RoundToInt(color.r * 255f), 0, 255),
            (byte)Mathf.Clamp(Mathf.RoundToInt(color.g * 255f), 0, 255),
            (byte)Mathf.Clamp(Mathf.RoundToInt(color.b * 255f), 0, 255),
            (byte)Mathf.Clamp(Mathf.RoundToInt(color.a * 255f), 0, 255));
    }

    /// <summary>
    /// Returns a pooled peer slot to its inactive default so it can be reused for another peer;
    /// PeerId -1 marks it as unassigned.
    /// </summary>
    private static void ResetMiniMapPeer(MiniMapPeerVisual visual)
    {
        visual.Active = false;
        visual.PeerId = -1;
        visual.TrackingTransform = null;
        visual.HasDisplayPose = false;
        visual.TargetWorldPosition = Vector3.zero;
        visual.WorldPosition = Vector3.zero;
        visual.TargetHeadingDegrees = 0f;
        visual.HeadingDegrees = 0f;
        visual.Role = MiniMapPeerRole.Player;
    }

    /// <summary>
    /// Hides every portal dot first, so markers vanish when the portal closes or the head is lost.
    /// Dot 0 is the entrance and dot 1 the exit, which is shown only when present.
    /// </summary>
    private void RefreshMiniMapPortalMarkers(float heading)
    {
        foreach (GameObject dot in _miniMapPortalDots)
            dot.SetActive(false);
        if (_activePortal == null || Player.Head == null)
            return;

        PortalEndpoint entrance = _activePortal.Entrance;
        ShowMiniMapPortalMarker(0, entrance.Position, heading);
        if (_activePortal.Exit is PortalEndpoint exit)
            ShowMiniMapPortalMarker(1, exit.Position, heading);
    }

    /// <summary>
    /// Indexes outside the dot list are ignored, so a missing exit dot cannot throw.
    /// </summary>
    private void ShowMiniMapPortalMarker(
        int index,
        System.Numerics.Vector3 position,
        float heading)
    {
        if (index < 0 || index >= _miniMapPortalDots.Count || Player.Head == null)
            return;

        // The position is taken relative to the head and only its horizontal x/z part is
        // projected, so height does not move the marker.
        Vector3 relativeWorld = new Vector3(position.X, position.Y, position.Z) -
            Player.Head.position;
        System.Numerics.Vector2 point = MiniMapMath.Project(
            new System.Numerics.Vector2(relativeWorld.x, relativeWorld.z),
            heading,
            _preferences.MiniMapOrientation,
            _preferences.MiniMapRange);
        if (_miniMapPortalDots[index].transform is not RectTransform rect)
            return;

        // The projected point is multiplied by 74 to get the marker's anchored offset on the map
        // face.
        rect.anchoredPosition = new Vector2(point.X * 74f, point.Y * 74f);
        _miniMapPortalDots[index].SetActive(true);
    }

    private void ToggleMiniMapMode()
    {
        // Flips between the two orientations and saves at once, so the choice survives a restart.
        _preferences.MiniMapOrientation = _preferences.MiniMapOrientation == MiniMapOrientation.HeadingUp
            ? MiniMapOrientation.NorthUp
            : MiniMapOrientation.HeadingUp;
        SavePreferences();
        RefreshMiniMapLabels();
    }

    private void AdjustMiniMapRange(int direction)
    {
        // A new range invalidates the cached capture and the scan origin, so the floor scan is
        // rebuilt at the new scale rather than drawn with the old one.
        _preferences.MiniMapRange = MiniMapMath.StepRange(_preferences.MiniMapRange, direction);
        SavePreferences();
        _miniMapCaptureValid = false;
        _miniMapScanOriginValid = false;
        RefreshMiniMapLabels();
    }

    /// <summary>
    /// Writes the map's labels from the current state: squad size and how many peers are above or
    /// below (1.5 m bands, as the markers use), floor-scan progress, range and orientation.
    /// </summary>
    private void RefreshMiniMapLabels()
    {
        // Only active peers with a display pose count; with no head nothing is counted and the
        // label reads "0 SQUAD • SAME LEVEL". For example, two peers above and none below gives "2
        // ABOVE".
        int squad = 0, above = 0, below = 0;
        foreach (MiniMapPeerVisual visual in _miniMapPeerVisuals)
        {
            if (!visual.Active || !visual.HasDisplayPose || Player.Head == null) continue;
            squad++;
            MiniMapAltitudeBand band = MiniMapMath.AltitudeBand(visual.WorldPosition.y - Player.Head.position.y, 1.5f);
            if (band == MiniMapAltitudeBand.Above) above++;
            else if (band == MiniMapAltitudeBand.Below) below++;
        }
        if (_miniMapRangeText != null)
            _miniMapRangeText.text = $"{squad} SQUAD • " + (above + below == 0 ? "SAME LEVEL"
                : above == 0 ? $"{below} BELOW" : below == 0 ? $"{above} ABOVE" : $"{above} ABOVE • {below} BELOW");
        // A full scan is 1024 cells; while it runs the label shows how far it has got.
        if (_miniMapScanText != null)
            _miniMapScanText.text = _miniMapRasterSamplesRemaining > 0
                ? $"FLOOR SCAN {(1024 - _miniMapRasterSamplesRemaining) * 100 / 1024}%"
                : "LIVE FLOOR SCAN";
        if (_miniMapRangeValue != null) _miniMapRangeValue.text = $"{(int)_preferences.MiniMapRange} M";
        if (_miniMapModeButton != null)
            _miniMapModeButton.Label.text = _preferences.MiniMapOrientation == MiniMapOrientation.HeadingUp ? "TRACK UP" : "NORTH UP";
    }

    /// <summary>
    /// Does nothing while the page is hidden. Without force it runs at most every 0.25 s of
    /// unscaled time, so it keeps working while the game is paused.
    /// </summary>
    private void RefreshSpawnables(bool force)
    {
        if (_spawnablesPage?.activeSelf != true)
            return;
        float now = Time.unscaledTime;
        if (!force && now < _nextSpawnableRefresh)
            return;
        _nextSpawnableRefresh = now + 0.25f;

        try
        {
            var manifests = AssetWarehouse.Instance.GetPalletManifests();
            // The catalog is rebuilt only when it is empty or the pallet manifest count has
            // changed since the last build.
            if (_spawnableCatalog.Count == 0 ||
                manifests.Count != _spawnableManifestCount)
            {
                _spawnableCatalog.Clear();
                _spawnableCrates.Clear();
                foreach (var manifest in manifests)
                {
                    // Manifests without a pallet or crate list are skipped, as are crates that are
                    // not spawnable or have a blank barcode.
                    if (manifest?.Pallet?.Crates is null)
                        continue;
                    foreach (var crate in manifest.Pallet.Crates)
                    {
                    SpawnableCrate spawnable = crate.TryCast<SpawnableCrate>();
                    string barcode = spawnable?.Barcode?.ID;
                    if (spawnable == null || string.IsNullOrWhiteSpace(barcode))
                        continue;
                    var item = new SpawnableEntry(
                        barcode,
                        spawnable.Title ?? "Unnamed spawnable",
                        spawnable.Pallet?.Title ?? "Unknown pack",
                        spawnable.Pallet?.Author ?? "Unknown creator",
                        spawnable.Description ?? string.Empty,
                        true);
                    // A barcode seen twice adds two catalog entries, but the crate map keeps only
                    // the later crate for it.
                    _spawnableCatalog.Add(item);
                    _spawnableCrates[barcode] = spawnable;
                    }
                }
                _spawnableManifestCount = manifests.Count;
            }

            IEnumerable<SpawnableEntry> entries = _spawnableCatalog;
            // Favorites matches barcodes ignoring case; Recent sorts by position in the recent
            // list; Groups sorts by pack, then name.
            entries = _spawnableMode switch
            {
                SpawnableBrowseMode.Favorites => entries.Where(item =>
                    _preferences.FavoriteSpawnableBarcodes.Contains(
                        item.Barcode,
                        StringComparer.OrdinalIgnoreCase)),
                SpawnableBrowseMode.Recent => entries.OrderBy(item => RecentSpawnableIndex(item.Barcode)),
                SpawnableBrowseMode.Groups => entries.OrderBy(item => item.Pack, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase),
                _ => entries
            };
            // The order is applied again after filtering, so the shown list follows the mode's
            // order whatever order Filter returns.
            var filtered = SpawnPlacementMath.Filter(entries, _spawnableQuery).ToList();
            if (_spawnableMode == SpawnableBrowseMode.Recent)
                filtered = filtered.OrderBy(item => RecentSpawnableIndex(item.Barcode)).ToList();
            else if (_spawnableMode == SpawnableBrowseMode.Groups)
                filtered = filtered
                    .OrderBy(item => item.Pack, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

            // A throttled refresh that finds the same list leaves the selection, its status and its
            // preview as they are.
            var unchanged = !force && _spawnableEntries.SequenceEqual(filtered);
            _spawnableEntries.Clear();
            _spawnableEntries.AddRange(filtered);
            // The previous index is kept but clamped to the new list, and it falls back to 0 when
            // the list is empty.
            _spawnableIndex = _spawnableEntries.Count == 0
                ? 0
                : Math.Clamp(_spawnableIndex, 0, _spawnableEntries.Count - 1);
            if (!unchanged) RefreshSpawnableSelection();
        }
        catch (Exception exception)
        {
            // Discovery errors are reported through the throttled error path and leave the
            // previous list in place.
            ThrottledOsError("spawnables-discovery", exception);
        }
    }

    private void MoveSpawnable(int direction)
    {
        if (_spawnableEntries.Count == 0)
            return;
        // Wraps in both directions: with 5 entries, index 0 and direction -1 gives (0 - 1 + 5) % 5
        // = 4. The formula assumes the step is no larger than the list.
        _spawnableIndex = (_spawnableIndex + direction + _spawnableEntries.Count) % _spawnableEntries.Count;
        RefreshSpawnableSelection();
    }

    private void RefreshSpawnableSelection()
    {
        // With no entries the name reads "No spawnables found" or "No matching spawnables"
        // depending on the query, and no preview is loaded.
        if (_spawnableEntries.Count == 0)
        {
            if (_spawnableName != null)
                _spawnableName.text = _spawnableQuery.Length == 0
                    ? "No spawnables found"
                    : "No matching spawnables";
            if (_spawnableDetails != null)
                _spawnableDetails.text = string.Empty;
            if (_spawnablePosition != null)
                _spawnablePosition.text = "0 / 0";
            return;
        }

        SpawnableEntry item = _spawnableEntries[_spawnableIndex];
        if (_spawnableName != null)
            _spawnableName.text = item.Name;
        if (_spawnableDetails != null)
            _spawnableDetails.text = item.Pack + "\nBy " + item.Creator;
        if (_spawnablePosition != null)
            _spawnablePosition.text = (_spawnableIndex + 1) + " / " + _spawnableEntries.Count;
        if (_spawnableStatus != null)
        {
            _spawnableStatus.text = "Safe hologram preview • choose a spawn action";
            _spawnableStatus.color = Cyan;
        }
        if (_spawnableFavoriteButton != null)
            _spawnableFavoriteButton.Label.text =
                _preferences.FavoriteSpawnableBarcodes.Contains(
                    item.Barcode,
                    StringComparer.OrdinalIgnoreCase)
                    ? "★"
                    : "FAV";
        // Each selection change starts a new preview load, which supersedes any load still in
        // flight.
        LoadSpawnableNativePreview(item);
    }

    private int RecentSpawnableIndex(string barcode)
    {
        int index = _preferences.RecentSpawnableBarcodes.FindIndex(value =>
            value.Equals(barcode, StringComparison.OrdinalIgnoreCase));
        // Barcodes not in the recent list get int.MaxValue and sort last; OrderBy is stable, so
        // they keep catalog order among themselves.
        return index < 0 ? int.MaxValue : index;
    }

    private void CycleSpawnableMode()
    {
        // Steps through four modes, wrapping from the fourth back to the first, and resets to the
        // top of the list.
        _spawnableMode = (SpawnableBrowseMode)(((int)_spawnableMode + 1) % 4);
        _spawnableIndex = 0;
        if (_spawnableModeButton != null)
            _spawnableModeButton.Label.text = _spawnableMode switch
            {
                SpawnableBrowseMode.Groups => "GROUP",
                SpawnableBrowseMode.Recent => "RECENT",
                SpawnableBrowseMode.Favorites => "FAVS",
                _ => "ALL"
            };
        RefreshSpawnables(true);
    }

    private void ToggleSpawnableFavorite()
    {
        if (_spawnableEntries.Count == 0)
            return;
        string barcode = _spawnableEntries[_spawnableIndex].Barcode;
        // Matching ignores case. Removing unfavorites; a new favorite is inserted at the front, so
        // the newest comes first.
        int existing = _preferences.FavoriteSpawnableBarcodes.FindIndex(value =>
            value.Equals(barcode, StringComparison.OrdinalIgnoreCase));
        if (existing >= 0)
            _preferences.FavoriteSpawnableBarcodes.RemoveAt(existing);
        else
            _preferences.FavoriteSpawnableBarcodes.Insert(0, barcode);
        SavePreferences();
        RefreshSpawnableSelection();
    }

    /// <summary>
    /// Acts as a toggle: pressing while placement is active cancels it. Delete mode is cancelled
    /// before placement begins.
    /// </summary>
    private void SpawnSelectedAhead()
    {
        if (Player.Head == null || _spawnableEntries.Count == 0)
            return;
        if (_spawnPlacementActive)
        {
            CancelSpawnPlacement();
            return;
        }
        CancelSpawnDelete();
        // The head's forward is flattened onto the ground plane, so the hologram starts 1.5 m
        // ahead at head height whatever the pitch. Its yaw is turned 180° so it faces the player.
        Vector3 forward = Vector3.ProjectOnPlane(Player.Head.forward, Vector3.up).normalized;
        Vector3 position = Player.Head.position + forward * 1.5f;
        BeginSpawnPlacement(
            position,
            Quaternion.Euler(0f, Player.Head.eulerAngles.y + 180f, 0f));
    }

    private void SpawnSelectedInHand()
    {
        if (_spawnableEntries.Count == 0)
            return;
        // The spawn goes to the hand opposite the chosen wrist setting, so UseLeftWrist puts it in
        // the right hand.
        Hand hand = _preferences.UseLeftWrist ? Player.RightHand : Player.LeftHand;
        if (hand != null)
        {
            try
            {
                // A hand that already holds something stops the spawn with an amber message. If
                // the check itself throws, the spawn goes ahead.
                if (hand.HasAttachedObject())
                {
                    if (_spawnableStatus != null)
                    {
                        _spawnableStatus.text = "Free your other hand first";
                        _spawnableStatus.color = Amber;
                    }
                    return;
                }
            }
            catch
            {
                // Continue and let BONELAB report unsupported hand states.
            }
        }

        // A probe is matched to the hand; when there is no match the default probe has a null Hand
        // and the fallbacks apply.
        TeldeTecFingertipProbe anchor = _fingertips.GetProbes()
            .FirstOrDefault(value => value.Hand == hand);
        // Position falls back from the tracked grip anchor to the hand transform, then to 0.8 m
        // ahead of the head. Rotation follows the same order, ending at identity.
        Vector3 position = anchor.Hand != null && anchor.GripAnchorTracked
            ? anchor.GripAnchorPosition
            : hand != null
                ? hand.transform.position
                : Player.Head.position + Player.Head.forward * 0.8f;
        Quaternion rotation = anchor.Hand != null && anchor.GripAnchorTracked
            ? anchor.GripAnchorRotation
            : hand != null ? hand.transform.rotation : Quaternion.identity;
        SpawnSelected(position, rotation, hand);
    }

    /// <summary>
    /// Needs a status label as well as entries. autoGrab, when given, arms a pending grab of the
    /// new object by that hand.
    /// </summary>
    private void SpawnSelected(Vector3 position, Quaternion rotation, Hand autoGrab = null)
    {
        if (_spawnableEntries.Count == 0 || _spawnableStatus == null)
            return;
        SpawnableEntry item = _spawnableEntries[_spawnableIndex];
        _spawnableStatus.text = "Spawning through BONELAB…";
        _spawnableStatus.color = Amber;
        try
        {
            // The spawn result arrives in a callback, which is queued onto _mainThread, so the
            // status, recent list and spawned list change only when that queue is drained.
            HelperMethods.SpawnCrate(
                item.Barcode,
                position,
                rotation,
                Vector3.one,
                false,
                new System.Action<GameObject>(spawned =>
                {
                    _mainThread.Enqueue(new System.Action(() =>
                    {
                        if (_spawnableStatus != null)
                        {
                            _spawnableStatus.text = "Spawned • Fusion handles eligible peer sync";
                            _spawnableStatus.color = Green;
                        }
                        // The captured item is used, so the right barcode is recorded even if the
                        // selection changed while the spawn was pending.
                        RememberSpawnable(item.Barcode);
                        if (spawned != null)
                        {
                            // Destroyed objects compare equal to null in Unity, so dead entries
                            // are pruned before the new object is tracked.
                            _spawnedObjects.RemoveAll(value => value == null);
                            _spawnedObjects.Add(spawned);
                            if (autoGrab != null)
                            {
                                // The grab is first tried 0.05 s later and given up 1.25 s after
                                // the spawn.
                                _pendingGrabObject = spawned;
                                _pendingGrabHand = autoGrab;
                                _pendingGrabDeadline = Time.unscaledTime + 1.25f;
                                _nextPendingGrabAttempt = Time.unscaledTime + 0.05f;
                            }
                        }
                    }));
                }),
                null);
        }
        catch (Exception exception)
        {
            _spawnableStatus.text = "Spawn failed • crate may be incompatible";
            _spawnableStatus.color = Red;
            ThrottledOsError("spawnables-spawn", exception);
        }
    }

    private void LoadSpawnableNativePreview(SpawnableEntry item)
    {
        // Each call bumps the generation and its callback keeps its own copy. If A is selected (1)
        // and then B (2), A's late mesh sees 1 ≠ 2 and is dropped.
        _spawnablePreviewGeneration++;
        int generation = _spawnablePreviewGeneration;
        if (_spawnableNativePreview != null)
            UnityEngine.Object.Destroy(_spawnableNativePreview);
        _spawnableNativePreview = null;
        _spawnablePreviewMesh = null;
        if (_spawnablePreview == null ||
            !_spawnableCrates.TryGetValue(item.Barcode, out SpawnableCrate spawnable))
            return;

        // The placeholder renderers are re-enabled first, so the stock preview shows until a
        // native mesh replaces it or when none can be built.
        foreach (Renderer renderer in _spawnablePreview.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = true;
        try
        {
            var previewMesh = spawnable.PreviewMesh;
            Material material = _spawnablePreview
                .GetComponentInChildren<Renderer>(true)?.sharedMaterial;
            if (previewMesh == null || material == null)
                return;
            previewMesh.LoadAsset(new System.Action<Mesh>(mesh =>
            {
                _mainThread.Enqueue(new System.Action(() =>
                {
                    // The mesh is discarded if the browser has been disposed, the selection has
                    // moved on, loading gave no mesh, or the preview holder is gone.
                    if (_disposed || generation != _spawnablePreviewGeneration ||
                        mesh == null || _spawnablePreview == null)
                        return;
                    var result = TeldeTecRenderOnlyPreviewBuilder.BuildNativePreview(
                        mesh,
                        material,
                        _spawnablePreview.transform,
                        _constrainedRendering);
                    if (!result.Valid || result.Root == null)
                        return;
                    _spawnableNativePreview = result.Root;
                    _spawnablePreviewMesh = mesh;
                    // Only renderers outside the new native root are hidden, leaving the built
                    // preview visible in place of the placeholder.
                    foreach (Renderer renderer in _spawnablePreview
                        .GetComponentsInChildren<Renderer>(true))
                        if (!renderer.transform.IsChildOf(result.Root.transform))
                            renderer.enabled = false;
                }));
            }));
        }
        catch (Exception exception)
        {
            ThrottledOsError("spawnables-preview", exception);
        }
    }

    private void BeginSpawnPlacement(Vector3 position, Quaternion rotation)
    {
        // Any earlier placement is cleared first, so there is at most one placement hologram.
        CancelSpawnPlacement();
        if (_root == null)
            return;
        Material previewMaterial = _spawnablePreview
            ?.GetComponentInChildren<Renderer>(true)?.sharedMaterial;
        // The loaded native preview mesh is reused when present; otherwise a generic silhouette
        // stands in.
        if (_spawnablePreviewMesh != null && previewMaterial != null)
        {
            _spawnPlacementPreview = TeldeTecRenderOnlyPreviewBuilder.BuildNativePreview(
                _spawnablePreviewMesh,
                previewMaterial,
                _root.transform,
                _constrainedRendering).Root;
        }
        _spawnPlacementPreview ??= CreateSilhouette(_root.transform);
        _spawnPlacementPreview.name = "Spawn Placement Hologram";
        _spawnPlacementPreview.transform.SetPositionAndRotation(position, rotation);
        _spawnPlacementActive = true;
        _spawnDeleteActive = false;
        // Marking the trigger as held and waiting 0.18 s keeps the press that opened placement
        // from also confirming the spawn.
        _spawnTriggerHeld = true;
        _spawnPointerReadyAt = Time.unscaledTime + 0.18f;
        _spawnPlacementYaw = rotation.eulerAngles.y;
        EnsureSpawnPointerVisuals(Green);
        if (_spawnActionButton != null)
            _spawnActionButton.Label.text = "CANCEL";
        if (_spawnableStatus != null)
        {
            _spawnableStatus.text = "Point with your finger • pull trigger to spawn • CANCEL exits";
            _spawnableStatus.color = Amber;
        }
    }

    /// <summary>
    /// Acts as a toggle and cancels placement first, so delete and placement modes are never active
    /// together. The trigger guard works as it does in placement.
    /// </summary>
    private void ToggleSpawnDelete()
    {
        if (_spawnDeleteActive)
        {
            CancelSpawnDelete();
            return;
        }
        CancelSpawnPlacement();
        _spawnDeleteActive = true;
        _spawnTriggerHeld = true;
        _spawnPointerReadyAt = Time.unscaledTime + 0.18f;
        EnsureSpawnPointerVisuals(Red);
        if (_spawnDeleteButton != null)
            _spawnDeleteButton.Label.text = "CANCEL";
        if (_spawnableStatus != null)
        {
            _spawnableStatus.text = "Point at an item spawned by QuavaDor • pull trigger to delete";
            _spawnableStatus.color = Red;
        }
    }

    private void TickSpawnPointer()
    {
        // Losing the head ends both pointer modes.
        if (Player.Head == null)
        {
            CancelSpawnPlacement();
            CancelSpawnDelete();
            return;
        }

        IReadOnlyList<TeldeTecFingertipProbe> probes = _fingertips.GetProbes();
        bool preferredLeft = !_preferences.UseLeftWrist;
        // The pointing hand is kept across ticks once chosen. It starts as the hand opposite the
        // wrist setting, and when no matching probe exists it falls back to the first probe.
        TeldeTecFingertipProbe probe = _spawnPlacementHand == null
            ? probes.FirstOrDefault(value => value.IsLeft == preferredLeft)
            : probes.FirstOrDefault(value => value.Hand == _spawnPlacementHand);
        if (probe.Hand == null)
            probe = probes.FirstOrDefault();
        if (probe.Hand == null)
            return;

        Hand hand = probe.Hand;
        _spawnPlacementHand = hand;
        Vector3 origin = probe.Position;
        // A near-zero pointing direction falls back to the hand's forward axis.
        Vector3 direction = probe.PointingDirection.sqrMagnitude > 0.001f
            ? probe.PointingDirection.normalized
            : hand.transform.forward;
        Vector3 end = origin + direction * 12f;
        Collider hitCollider = null;
        float bestDistance = float.MaxValue;
        // The ray starts 2.5 cm out from the fingertip, reaches 12 m, ignores trigger colliders
        // and leaves out layer 2, Unity's built-in Ignore Raycast layer.
        int hitCount = Physics.RaycastNonAlloc(
            origin + direction * 0.025f,
            direction,
            _spawnPointerHits,
            12f,
            ~(1 << 2),
            QueryTriggerInteraction.Ignore);
        // RaycastNonAlloc does not sort its hits, so the loop keeps the nearest hit that is not on
        // the browser or the player rig. With no hit the ray ends at its full 12 m.
        for (int i = 0; i < hitCount; i++)
        {
            RaycastHit hit = _spawnPointerHits[i];
            if (hit.collider == null || hit.distance >= bestDistance || IsSpawnPointerIgnored(hit.collider))
                continue;
            bestDistance = hit.distance;
            end = hit.point;
            hitCollider = hit.collider;
        }

        if (_spawnPointerLine != null)
        {
            _spawnPointerLine.SetPosition(0, origin);
            _spawnPointerLine.SetPosition(1, end);
        }
        if (_spawnPointerReticle != null)
            _spawnPointerReticle.transform.position = end;
        if (_spawnPlacementActive && _spawnPlacementPreview != null)
        {
            _spawnPlacementPreview.transform.position = end;
            _spawnPlacementPreview.transform.rotation = Quaternion.Euler(0f, _spawnPlacementYaw, 0f);
        }

        _spawnDeleteTarget = _spawnDeleteActive ? FindSpawnedRoot(hitCollider) : null;
        // In delete mode the pointer is red on a spawned target and dim red otherwise; in
        // placement it is green on a hit and amber in open air.
        SetSpawnPointerColor(_spawnDeleteActive
            ? (_spawnDeleteTarget != null ? Red : new Color(0.45f, 0.18f, 0.18f, 1f))
            : hitCollider != null ? Green : Amber);

        float trigger = 0f;
        try { trigger = hand.GetIndexTriggerAxis(); }
        catch
        {
            // Keep the pointer silhouette visible if input is momentarily unavailable.
        }

        // Until the delay runs out the pointer moves but the trigger is not read for actions.
        if (Time.unscaledTime < _spawnPointerReadyAt)
            return;

        // After a press, nothing happens until a release is seen, so holding the trigger fires one
        // action only.
        if (_spawnTriggerHeld)
        {
            if (!SpawnPlacementMath.TriggerHeld(trigger, true))
                _spawnTriggerHeld = false;
            return;
        }

        if (!SpawnPlacementMath.TriggerHeld(trigger, false))
            return;
        _spawnTriggerHeld = true;
        if (_spawnDeleteActive)
        {
            if (_spawnDeleteTarget != null)
                DeletePointedSpawn(_spawnDeleteTarget);
            else if (_spawnableStatus != null)
                _spawnableStatus.text = "Aim at something you spawned with QuavaDor";
            return;
        }
        // The spawn takes the hologram's final pose, then placement ends; a new placement needs
        // another press of the spawn action.
        if (_spawnPlacementActive && _spawnPlacementPreview != null)
        {
            Vector3 position = _spawnPlacementPreview.transform.position;
            Quaternion rotation = _spawnPlacementPreview.transform.rotation;
            SpawnSelected(position, rotation);
            CancelSpawnPlacement();
        }
    }

    /// <summary>
    /// Hits on the browser's own objects or the player's rig are skipped, so the ray passes through
    /// the menu and the player's body.
    /// </summary>
    private bool IsSpawnPointerIgnored(Collider collider)
    {
        if (_root != null && collider.transform.IsChildOf(_root.transform))
            return true;
        if (Player.RigManager != null &&
            collider.transform.IsChildOf(Player.RigManager.transform))
            return true;
        return false;
    }
}
