/*
 * Drives the avatar browser's per-frame input and motion. It smooths and labels the download
 * progress bar. It lets a hand grab the hologram preview by controller grip or finger pinch, carry
 * it to the chest to equip, and then springs it back to its slot. Equipping during a multiplayer
 * session may wait on a sharing registration, which TickSharingRegistration polls until it
 * succeeds, the selection changes or a deadline passes. The file also keeps the menu pinned beside
 * the chosen wrist, closes the push prompt once the player looks at the launcher, turns fingertip
 * contacts into button presses with per-hand capture and rearm gating, and routes the tablet
 * keyboard's text to whichever search or field opened it. Drag, capture and sharing state live in
 * shared fields, so each group is set and cleared together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeldeTec.Avatars;
using TeldeTec.Downloads;
using TeldeTec.Interaction;
using TeldeTec.Persistence;
using BoneLib;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : IDisposable
{
    /// <summary>
    /// Runs only while the bar is shown. It eases the displayed fraction toward the target unless
    /// reduced motion is on, then grows the fill rightward from the track's left edge. For example,
    /// a track width of 0.2 at 0.5 progress gives a fill 0.1 wide, centred at Left + 0.05.
    /// </summary>
    private void UpdateDownloadProgress()
    {
        if (_progressRoot == null || !_progressRoot.activeSelf || _progressFill == null) return;
        _displayedProgress = _preferences.ReducedMotion
            ? _targetProgress
            : DownloadPresentationMath.Smooth(_displayedProgress, _targetProgress, Time.unscaledDeltaTime, 8d);
        var track = ArcDashboardLayout.Progress;
        float width = track.Width * (float)_displayedProgress;
        // The 0.5 floor keeps a sliver of fill visible at zero progress instead of collapsing it
        // to nothing.
        _progressFill.sizeDelta = new Vector2(Mathf.Max(0.5f, width), track.Height);
        _progressFill.anchoredPosition = new Vector2(track.Left + width * 0.5f, track.Y);
        var selected = Selected();
        if (selected != null) UpdateProgressText(selected);
    }

    /// <summary>
    /// Rewrites the label only when the rounded percent or the download state changes, so the text
    /// is not rebuilt every frame. For example, a displayed fraction of 0.456 rounds to 46.
    /// </summary>
    private void UpdateProgressText(AvatarEntry entry)
    {
        if (_progressText == null) return;
        int percent = Mathf.Clamp(Mathf.RoundToInt((float)_displayedProgress * 100f), 0, 100);
        if (_lastProgressPercent == percent && _lastProgressState == entry.DownloadState) return;
        _lastProgressPercent = percent;
        _lastProgressState = entry.DownloadState;
        // States without their own text show "PREPARING DOWNLOAD" while the mod id is still in the
        // starting set, and the bare percent otherwise.
        _progressText.text = entry.DownloadState switch
        {
            AvatarDownloadState.Queued => "QUEUED",
            AvatarDownloadState.Downloading => $"DOWNLOADING   {percent}%",
            AvatarDownloadState.Installing => $"INSTALLING   {percent}%",
            AvatarDownloadState.PreparingInstall => "100%   PREPARING PREVIEW",
            AvatarDownloadState.Failed => $"FAILED   {percent}%",
            AvatarDownloadState.Cancelled => $"CANCELLED   {percent}%",
            _ => _startingDownloads.Contains(entry.ModId) ? "PREPARING DOWNLOAD" : $"{percent}%"
        };
        _progressText.color = Color.white;
    }

    /// <summary>
    /// Hiding resets the cached percent to -1 and the state to null. Since -1 never equals a
    /// clamped 0 to 100 value, the next update always writes the label afresh.
    /// </summary>
    private void SetProgressVisible(bool visible)
    {
        if (_progressRoot != null) _progressRoot.SetActive(visible);
        if (!visible)
        {
            _lastProgressPercent = -1;
            _lastProgressState = null;
        }
    }

    /// <summary>
    /// While the preview is held, it follows the dragging hand and checks the chest zone. Otherwise
    /// it looks for a new grab, and if none starts it either animates the return to the slot or
    /// snaps there. With the shell hidden or no root, the chest guide is hidden at once.
    /// </summary>
    private void UpdatePreview()
    {
        if (_previewShell == null || !_previewShell.activeSelf || _root == null)
        {
            _chestEquipGuide?.Hide(immediate: true);
            return;
        }
        UpdateDetachedPreviewScale();

        var fingertips = _fingertips.GetProbes();
        if (_previewHeld)
        {
            // Only a probe on the same side as the drag can continue it; a default probe with no
            // hand means that side was not found this frame.
            TeldeTecFingertipProbe probe = default;
            for (int index = 0; index < fingertips.Count; index++)
            {
                var candidate = fingertips[index];
                if (candidate.IsLeft != _dragIsLeft) continue;
                probe = candidate;
                break;
            }
            if (probe.Hand == null)
            {
                // A lost hand is tolerated for 0.18 s of unscaled time, so brief tracking dropouts
                // don't drop the preview. After that, the drag ends without equipping.
                if (_dragTrackingLostAt < 0f) _dragTrackingLostAt = Time.unscaledTime;
                if (Time.unscaledTime - _dragTrackingLostAt <= 0.18f) return;
                EndPreviewDrag(false);
                return;
            }
            else
            {
                // Passing alreadyDragging as true applies the held-state thresholds to the same
                // input kind that started the drag. Letting go here is the only path that ends a
                // drag with an equip attempt.
                bool active = PreviewInputActive(probe, true, _dragUsesPinch);
                if (!active)
                {
                    EndPreviewDrag(true);
                    return;
                }
                // A missing drag anchor gets the same 0.18 s grace as a missing hand and also
                // never equips.
                if (!probe.TryGetDragAnchor(_dragUsesPinch, out var anchor, out var anchorRotation))
                {
                    if (_dragTrackingLostAt < 0f) _dragTrackingLostAt = Time.unscaledTime;
                    if (Time.unscaledTime - _dragTrackingLostAt > 0.18f) EndPreviewDrag(false);
                    return;
                }
                // Reapplies the position and rotation offsets captured at grab time, so the
                // preview keeps its pose relative to the hand instead of snapping onto the anchor.
                _dragTrackingLostAt = -1f;
                _previewShell.transform.position = anchor + anchorRotation * _dragLocalOffset;
                _previewShell.transform.rotation = anchorRotation * _dragRotationOffset;
                var chest = ChestPosition();
                float chestRadius = ChestInteractionRadius();
                // The previous frame's lock state and a 1.12 factor feed into the lock decision.
                // The pulse on the next line fires only on the frame the lock turns on.
                bool locked = ChestEquipGuideMath.ResolveLocked(
                    Vector3.Distance(_previewShell.transform.position, chest),
                    _dragWasInsideChest,
                    chestRadius,
                    1.12f);
                if (locked && !_dragWasInsideChest) Pulse(probe.Hand);
                _dragWasInsideChest = locked;
                _chestEquipGuide?.UpdatePose(
                    _previewShell.transform.position,
                    chest,
                    Player.Head != null ? Player.Head.position : chest - Vector3.forward,
                    chestRadius,
                    locked,
                    _preferences.ReducedMotion,
                    AvatarUiScaleMath.ResolveMenuScale(CurrentPlayerHeight()));
                SetStatus(locked ? "Release to equip" : "Pull to your chest", locked ? Green : Cyan);
                return;
            }
        }
        else if (_previewInteractionReady && _previewAvatar != null && !_previewReturning)
            for (int i = 0; i < fingertips.Count; i++)
            {
                var probe = fingertips[i];
                // Grip takes priority. Pinch is tested only when grip is off and the probe has
                // tracked fingers, using the not-yet-dragging thresholds 0.03 and 0.045.
                bool gripActive = ControllerGripActive(probe, false);
                bool pinchActive = !gripActive
                    && probe.HasTrackedFingers
                    && PreviewDragMath.PinchActive(probe.PinchDistance, false, 0.03f, 0.045f);
                if ((!gripActive && !pinchActive) || !PreviewContains(probe.Position)
                    || !probe.TryGetDragAnchor(pinchActive, out var anchor, out var anchorRotation)) continue;
                _previewHeld = true;
                _hologramProjection?.SetSelectedDetached(true);
                _dragHand = probe.Hand;
                _dragIsLeft = probe.IsLeft;
                _dragUsesPinch = pinchActive;
                // The shell's offset and rotation are stored in the anchor's local frame. The
                // offset is limited to 0.06 for a pinch or 0.085 for a grip, keeping the held
                // preview close to the hand.
                var localOffset = Quaternion.Inverse(anchorRotation) * (_previewShell.transform.position - anchor);
                var clamped = PreviewDragMath.LimitAnchorOffset(new System.Numerics.Vector3(localOffset.x, localOffset.y, localOffset.z), pinchActive ? 0.06f : 0.085f);
                _dragLocalOffset = new Vector3(clamped.X, clamped.Y, clamped.Z);
                _dragRotationOffset = Quaternion.Inverse(anchorRotation) * _previewShell.transform.rotation;
                _dragTrackingLostAt = -1f;
                _dragWasInsideChest = false;
                // The chest guide is created on the first grab and reused for later ones.
                if (_chestEquipGuide == null) _chestEquipGuide = new TeldeTecChestEquipGuide(_log);
                _chestEquipGuide.Show();
                Pulse(probe.Hand);
                SetStatus("Move the avatar to your chest", Cyan);
                // Only the first qualifying probe starts a drag; the rest are not checked this
                // frame.
                return;
            }
        var slot = PreviewSlot();
        var rotation = _root.transform.rotation;
        if (_previewReturning)
        {
            // The return lasts 0.28 s with smoothstep easing. At progress 0.25 the eased value is
            // 0.0625 × 2.5 = 0.156, and at 0.5 it is 0.5. Once progress reaches 1 the returning
            // flag clears, and the next frame snaps.
            float progress = Mathf.Clamp01((Time.unscaledTime - _returnStarted) / 0.28f);
            float eased = progress * progress * (3f - 2f * progress);
            _previewShell.transform.position = Vector3.Lerp(_returnFrom, slot, eased);
            _previewShell.transform.rotation = Quaternion.Slerp(_returnRotation, rotation, eased);
            if (progress >= 1f) _previewReturning = false;
        }
        else
        {
            _previewShell.transform.SetPositionAndRotation(slot, rotation);
        }
    }

    /// <summary>
    /// The point is tested in the shell's local space against half-extents 0.08 × 0.115 × 0.075, so
    /// the grab box follows the shell's rotation and scale.
    /// </summary>
    private bool PreviewContains(Vector3 worldPosition)
    {
        if (_previewShell == null) return false;
        var local = _previewShell.transform.InverseTransformPoint(worldPosition);
        return PreviewDragMath.IsInside(
            new System.Numerics.Vector3(local.x, local.y, local.z),
            new System.Numerics.Vector3(0.08f, 0.115f, 0.075f));
    }

    /// <summary>
    /// Reads grip force with thresholds 0.62 and 0.28, chosen by the dragging flag. A null
    /// controller, or any exception from reading it, counts as not gripping.
    /// </summary>
    private static bool ControllerGripActive(TeldeTecFingertipProbe probe, bool alreadyDragging)
    {
        try
        {
            return probe.Hand.Controller != null
                && PreviewDragMath.GripActive(probe.Hand.Controller.GetGripForce(), alreadyDragging, 0.62f, 0.28f);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps a drag alive only with the input kind that started it, grip or pinch.
    /// </summary>
    private static bool PreviewInputActive(TeldeTecFingertipProbe probe, bool alreadyDragging, bool usePinch)
    {
        if (!usePinch) return ControllerGripActive(probe, alreadyDragging);
        return probe.HasTrackedFingers
            && PreviewDragMath.PinchActive(probe.PinchDistance, alreadyDragging, 0.03f, 0.045f);
    }

    /// <summary>
    /// Does nothing unless a drag is in progress. The equip test uses the plain chest radius,
    /// without the 1.12 factor, and runs before the drag state is cleared. Every release, equip or
    /// not, starts the return animation from the shell's current pose.
    /// </summary>
    private void EndPreviewDrag(bool equipIfAtChest)
    {
        if (!_previewHeld || _previewShell == null) return;
        var activeHand = _dragHand;
        bool shouldEquip = equipIfAtChest
            && _previewAvatar != null
            && Vector3.Distance(_previewShell.transform.position, ChestPosition()) <= ChestInteractionRadius();
        _previewHeld = false;
        _hologramProjection?.SetSelectedDetached(false);
        _dragHand = null;
        _dragUsesPinch = false;
        _dragTrackingLostAt = -1f;
        _dragWasInsideChest = false;
        _chestEquipGuide?.Hide(immediate: false);
        if (shouldEquip) EquipWithSharingReady(_previewAvatar);
        if (activeHand != null) Pulse(activeHand);
        _previewReturning = true;
        _returnStarted = Time.unscaledTime;
        _returnFrom = _previewShell.transform.position;
        _returnRotation = _previewShell.transform.rotation;
    }

    /// <summary>
    /// Equips directly when there is no multiplayer session or the installed pack lists no pallet
    /// barcodes. Otherwise the pallet must be registered first, either immediately or through the
    /// pending wait that TickSharingRegistration polls.
    /// </summary>
    private void EquipWithSharingReady(TeldeTecAvatar avatar)
    {
        // Only a recorded validation with CanEquip false blocks the equip; an avatar with no
        // recorded validation goes through.
        if (_rigValidations.TryGetValue(avatar.Barcode, out AvatarRigValidationResult validation)
            && !validation.CanEquip)
        {
            SetStatus("BROKEN AVATAR - CANNOT EQUIP", Red);
            if (_actionLabel != null) _actionLabel.text = "BROKEN";
            return;
        }
        var metadata = _service.Installed.FirstOrDefault(item => item.ModId == avatar.ModId)?.Sharing;
        // Clearing any pending registration stops an earlier wait from later equipping a different
        // avatar.
        if (!_runtime.FusionSessionActive || metadata == null || metadata.PalletBarcodes.Count == 0)
        {
            CancelPendingSharingRegistration();
            _sharingRetryBarcode = string.Empty;
            _runtime.Equip(avatar);
            return;
        }
        if (!_sharing.Available)
        {
            // Sharing is unavailable, so the state is marked failed and the barcode kept for a
            // retry, then the selection is refreshed to show it.
            _sharingState = AvatarSharingState.Failed;
            _sharingRetryBarcode = avatar.Barcode;
            SetStatus("SHARING NOT READY - ModioModNetworker is missing", Red);
            RefreshSelection(avatar.ToEntry());
            return;
        }
        if (_sharing.IsRegistered(metadata.PalletBarcodes, metadata.ModId))
        {
            CancelPendingSharingRegistration();
            _sharingRetryBarcode = string.Empty;
            // An already registered pack equips at once. The state becomes PlatformLimited or
            // Ready depending on the platform availability built from the two file ids.
            _sharingState = new AvatarPlatformAvailability(
                    metadata.WindowsFileId,
                    metadata.AndroidFileId).IsLimited
                ? AvatarSharingState.PlatformLimited
                : AvatarSharingState.Ready;
            _runtime.Equip(avatar);
            return;
        }
        // The pack is not yet registered, so the avatar and metadata are parked for polling. A
        // check time of 0 makes the first poll run on the next tick, and the deadline is 20 s
        // away.
        _sharingState = AvatarSharingState.Registering;
        _sharingRetryBarcode = string.Empty;
        _pendingSharingAvatar = avatar;
        _pendingSharingMetadata = metadata;
        _nextSharingCheckAt = 0f;
        _sharingDeadline = Time.unscaledTime + 20f;
        _sharingRefreshRequested = false;
        SetStatus("Registering avatar pack with Fusion...", Cyan);
        if (_actionLabel != null) _actionLabel.text = "WAIT";
    }

    /// <summary>
    /// Polls a parked registration at most every 0.25 s. It equips on success and asks for a
    /// refresh once per wait. While a refresh is busy, the deadline is held at least 2 s ahead.
    /// Past the deadline, it marks the state failed and offers a rescan.
    /// </summary>
    private void TickSharingRegistration()
    {
        var avatar = _pendingSharingAvatar;
        var metadata = _pendingSharingMetadata;
        if (avatar == null || metadata == null) return;
        // The barcode comparison ignores case. An empty selection fails it too and cancels the
        // wait.
        if (!string.Equals(Selected()?.Barcode, avatar.Barcode, StringComparison.OrdinalIgnoreCase))
        {
            CancelPendingSharingRegistration();
            return;
        }
        if (Time.unscaledTime < _nextSharingCheckAt) return;
        _nextSharingCheckAt = Time.unscaledTime + 0.25f;
        if (_sharing.IsRegistered(metadata.PalletBarcodes, metadata.ModId))
        {
            CancelPendingSharingRegistration();
            _sharingRetryBarcode = string.Empty;
            _sharingState = new AvatarPlatformAvailability(
                    metadata.WindowsFileId,
                    metadata.AndroidFileId).IsLimited
                ? AvatarSharingState.PlatformLimited
                : AvatarSharingState.Ready;
            SetStatus("Sharing ready - equipping avatar", Green);
            if (_actionLabel != null) _actionLabel.text = "EQUIP";
            _log.Msg("The selected avatar pallet is registered; Fusion equip is continuing through its normal sender.");
            _runtime.Equip(avatar);
            return;
        }
        // The refresh is requested once per wait; the flag is cleared only when the wait is
        // cancelled.
        if (!_sharingRefreshRequested && !_sharing.RegistrationRefreshBusy)
        {
            _sharingRefreshRequested = true;
            _sharing.RequestRefresh(immediate: true);
        }
        if (_sharing.RegistrationRefreshBusy)
        {
            // For example, a wait started at t = 0 has a deadline of 20. If a refresh is still
            // busy at 19.5, the deadline moves to 21.5.
            _sharingDeadline = Math.Max(_sharingDeadline, Time.unscaledTime + 2f);
            return;
        }
        if (Time.unscaledTime < _sharingDeadline) return;
        CancelPendingSharingRegistration();
        _sharingState = AvatarSharingState.Failed;
        _sharingRetryBarcode = avatar.Barcode;
        SetStatus("SHARING NOT READY - touch RESCAN", Red);
        if (_actionLabel != null) _actionLabel.text = "RESCAN";
        _log.Warning("Fusion equip was paused because the exact pallet was not registered by ModioModNetworker.");
    }

    /// <summary>
    /// Leaves _sharingState and _sharingRetryBarcode alone; each caller sets those itself.
    /// </summary>
    private void CancelPendingSharingRegistration()
    {
        _pendingSharingAvatar = null;
        _pendingSharingMetadata = null;
        _nextSharingCheckAt = 0f;
        _sharingDeadline = 0f;
        _sharingRefreshRequested = false;
    }

    /// <summary>
    /// Caches the menu anchor in the hand's local space. The anchor is recomputed only when the
    /// hand object, the height scale or one of the three watch preferences changes. It sits 0.12
    /// up, 0.09 plus the outward offset out from the wrist (mirrored for the left hand), and the
    /// finger offset forward, all scaled by the height ratio.
    /// </summary>
    private void FollowWrist(bool immediate = false, bool positionOnly = false)
    {
        if (_root == null || Player.Head == null) return;
        var hand = (_preferences.UseLeftWrist ? Player.LeftHand : Player.RightHand)?.transform;
        if (hand == null) return;
        float heightRatio = AvatarUiScaleMath.ResolveMenuScale(CurrentPlayerHeight());
        int handId = hand.GetInstanceID();
        if (!_wristLocalPoseValid
            || _wristLocalHandId != handId
            || Mathf.Abs(_wristLocalHeightRatio - heightRatio) > 0.0001f
            || Mathf.Abs(_wristLocalWatchScale - _preferences.WatchScale) > 0.0001f
            || Mathf.Abs(_wristLocalOutwardOffset - _preferences.OutwardOffset) > 0.0001f
            || Mathf.Abs(_wristLocalFingerOffset - _preferences.FingerOffset) > 0.0001f)
        {
            var outward = (_preferences.UseLeftWrist ? -1f : 1f) * hand.right;
            var spaceAnchor = hand.position
                + Vector3.up * (0.12f * heightRatio)
                + outward * ((_preferences.OutwardOffset + 0.09f) * heightRatio)
                + hand.forward * (_preferences.FingerOffset * heightRatio);
            _wristLocalPosition = hand.InverseTransformPoint(spaceAnchor);
            _wristLocalHandId = handId;
            _wristLocalHeightRatio = heightRatio;
            _wristLocalWatchScale = _preferences.WatchScale;
            _wristLocalOutwardOffset = _preferences.OutwardOffset;
            _wristLocalFingerOffset = _preferences.FingerOffset;
            _wristLocalPoseValid = true;
        }
        var position = hand.TransformPoint(_wristLocalPosition);
        // Faces the menu toward the head. It falls back to the hand's back direction when the head
        // is on top of the anchor, and to the head's up or world up when the view is near
        // vertical.
        var forward = (Player.Head.position - position).normalized;
        if (forward.sqrMagnitude < .01f) forward = -hand.forward;
        var up = Vector3.ProjectOnPlane(Vector3.up, forward).normalized;
        if (up.sqrMagnitude < .01f) up = Vector3.ProjectOnPlane(Player.Head.up, forward).normalized;
        if (up.sqrMagnitude < .01f) up = Vector3.up;
        // LookRotation with -forward points the root's forward axis away from the head.
        _root.transform.SetPositionAndRotation(position, Quaternion.LookRotation(-forward, up));
        _root.transform.localScale = Vector3.one * (_preferences.WatchScale * heightRatio);
    }

    /// <summary>
    /// Falls back to 1.75 when the rig reports an unusable height or throws.
    /// </summary>
    private static float CurrentPlayerHeight()
    {
        try
        {
            float height = Player.RigManager?.avatar?.height ?? 0f;
            return AvatarPreviewMath.IsUsableHeight(height) ? height : 1.75f;
        }
        catch { return 1.75f; }
    }

    /// <summary>
    /// Counts a player as dead when health says not alive or death is imminent. Any exception reads
    /// as alive.
    /// </summary>
    private static bool IsLocalPlayerDead()
    {
        try
        {
            var health = Player.RigManager?.health;
            return health != null && (!health.alive || health.deathIsImminent);
        }
        catch { return false; }
    }

    /// <summary>
    /// Tracks whether the player looks straight at the launcher from between 0.08 and 0.9 times the
    /// menu scale, within about 41 degrees of gaze (dot ≥ 0.75). Once the dismissal helper reports
    /// 0.35 s of that, the prompt closes. Outside the prompt state the helper is reset.
    /// </summary>
    private void UpdatePushPromptVisibility()
    {
        if (_viewState != AvatarBrowserViewState.PushPrompt
            || _launcher == null
            || !_launcher.activeSelf
            || Player.Head == null)
        {
            _promptDismissal.Reset();
            return;
        }
        var toLauncher = _launcher.transform.position - Player.Head.position;
        float distance = toLauncher.magnitude;
        float minimum = 0.08f * AvatarUiScaleMath.ResolveMenuScale(CurrentPlayerHeight());
        float maximum = 0.9f * AvatarUiScaleMath.ResolveMenuScale(CurrentPlayerHeight());
        bool viewingIndicator = distance >= minimum
            && distance <= maximum
            && distance > 0.01f
            && Vector3.Dot(Player.Head.forward, toLauncher / distance) >= 0.75f;
        if (_promptDismissal.Update(viewingIndicator, Time.unscaledDeltaTime, 0.35))
            Close();
    }

    /// <summary>
    /// Buttons are ignored until the dashboard is stable and, on the hub, until its ready time.
    /// Dead buttons are pruned back to front so removals don't shift indexes still to be visited.
    /// </summary>
    private void PollButtons()
    {
        if (_lifecycle != HologramDashboardLifecycle.Stable
            || (_viewState == AvatarBrowserViewState.Hub
                && Time.unscaledTime < _hubControlsReadyAt)) return;
        for (int index = _buttons.Count - 1; index >= 0; index--)
        {
            if (!_buttons[index].IsAlive) _buttons.RemoveAt(index);
        }
        var probes = _fingertips.GetProbes();
        // While a rearm is required, every fingertip is checked against every button, and
        // _inputRearm decides from that whether this frame may interact.
        if (_inputRearm.Required)
        {
            bool overButton = false;
            for (int index = 0; index < probes.Count && !overButton; index++)
            {
                var probe = probes[index];
                if (probe.Hand == null) continue;
                for (int buttonIndex = 0; buttonIndex < _buttons.Count; buttonIndex++)
                {
                    if (_buttons[buttonIndex].Contains(probe.Position)) { overButton = true; break; }
                }
            }
            if (!_inputRearm.CanInteract(overButton, Time.unscaledTime)) return;
        }
        _activeProbeIds.Clear();
        for (int index = 0; index < probes.Count; index++)
        {
            var probe = probes[index];
            if (probe.Hand == null) continue;
            int probeId = probe.Hand.GetInstanceID();
            _activeProbeIds.Add(probeId);
            // A captured probe stays bound to its button until it leaves that button, so sliding
            // across cannot press a second button.
            if (_touchCaptures.TryGetValue(probeId, out var captured))
            {
                if (!captured.Contains(probe.Position)) ReleaseTouchCapture(probeId, captured);
                continue;
            }
            // Nearest button containing the probe, scored in the button's own space.
            TouchButton best = null;
            float bestScore = float.MaxValue;
            for (int buttonIndex = 0; buttonIndex < _buttons.Count; buttonIndex++)
            {
                var candidate = _buttons[buttonIndex];
                if (!candidate.Contains(probe.Position)) continue;
                // The lowest normalized score wins; on a tie the earlier button in the list is
                // kept.
                float score = TouchDistanceScore(candidate, probe.Position);
                if (score >= bestScore) continue;
                bestScore = score;
                best = candidate;
            }
            // A press pushes the panel 0.003 in along local Z, pulses the hand and runs the
            // action. If the action left a rearm required, the remaining probes are skipped this
            // frame.
            if (best != null && best.Debounce.Update(true))
            {
                _touchCaptures[probeId] = best;
                best.Panel.transform.localPosition += Vector3.forward * 0.003f;
                Pulse(probe.Hand);
                best.Action();
                if (_inputRearm.Required) break;
                continue;
            }
        }
        // Captures whose probe vanished this frame are released. Their ids are collected first
        // because the dictionary cannot change while it is enumerated.
        _staleCaptureIds.Clear();
        foreach (var capture in _touchCaptures)
        {
            if (!_activeProbeIds.Contains(capture.Key)) _staleCaptureIds.Add(capture.Key);
        }
        foreach (int probeId in _staleCaptureIds)
        {
            if (_touchCaptures.TryGetValue(probeId, out var button)) ReleaseTouchCapture(probeId, button);
        }
    }

    /// <summary>
    /// Squared distance measured in half-extents, so buttons of different sizes compare fairly. For
    /// example, half-extents (0.05, 0.02, 0.01) and a local offset of (0.025, 0, 0) score 0.25, and
    /// the centre scores 0. The 0.0001 floor avoids division by zero, and a missing space or an
    /// exception scores as worst.
    /// </summary>
    private static float TouchDistanceScore(TouchButton button, Vector3 worldPosition)
    {
        try
        {
            if (button.Space == null) return float.MaxValue;
            var local = button.Space.InverseTransformPoint(worldPosition) - button.Center;
            float halfWidth = Mathf.Max(button.Half.x, 0.0001f);
            float halfHeight = Mathf.Max(button.Half.y, 0.0001f);
            float halfDepth = Mathf.Max(button.Half.z, 0.0001f);
            float normalizedX = local.x / halfWidth;
            float normalizedY = local.y / halfHeight;
            float normalizedZ = local.z / halfDepth;
            return normalizedX * normalizedX + normalizedY * normalizedY + normalizedZ * normalizedZ;
        }
        catch { return float.MaxValue; }
    }

    /// <summary>
    /// The pressed offset is undone only when the debounce was latched, so the panel is never
    /// pulled back twice.
    /// </summary>
    private void ReleaseTouchCapture(int probeId, TouchButton button)
    {
        _touchCaptures.Remove(probeId);
        if (!button.Debounce.Latched) return;
        button.Debounce.Update(false);
        try { if (button.Panel != null) button.Panel.transform.localPosition -= Vector3.forward * 0.003f; }
        catch { }
    }

    /// <summary>
    /// Restores every latched button and drops all captures, leaving no panel pushed in when input
    /// is rearmed.
    /// </summary>
    private void ResetTouchButtons()
    {
        foreach (var button in _buttons)
        {
            if (!button.Debounce.Latched) continue;
            button.Debounce.Update(false);
            try { if (button.Panel != null) button.Panel.transform.localPosition -= Vector3.forward * 0.003f; }
            catch { }
        }
        _touchCaptures.Clear();
    }

    private void RequireInputRearm()
    {
        ResetTouchButtons();
        _inputRearm.Require();
    }

    /// <summary>
    /// Opens the keyboard for avatar search. The scope is saved only when the query is empty, so it
    /// can be restored by an empty submit. The current view is saved, other pages are hidden, and a
    /// rearm is required before touches count again.
    /// </summary>
    private void OpenKeyboard()
    {
        _wristKeyboardPurpose = WristKeyboardPurpose.Avatars;
        if (_browser == null || _keyboardPage == null) return;
        if (_query.Length == 0) _scopeBeforeSearch = _scope;
        _viewStateBeforeKeyboard = _viewState;
        _keyboard.Set(_query);
        if (_keyboardTitle != null) _keyboardTitle.text = "SEARCH AVATARS";
        _keyboardPage.SetActive(true);
        _packPage?.SetActive(false);
        _detailPage?.SetActive(false);
        _optionsPage?.SetActive(false);
        _deletePage?.SetActive(false);
        _downloadsPage?.SetActive(false);
        _packOptionsPage?.SetActive(false);
        _compassPage?.SetActive(false);
        HideWristOsAppPages(null);
        UpdatePresentationMode();
        if (_previewShell != null) _previewShell.SetActive(false);
        _viewState = AvatarBrowserViewState.Keyboard;
        RefreshKeyboardText();
        RequireInputRearm();
        _log.Msg("QuavaDor tablet keyboard opened for avatar search.");
    }

    /// <summary>
    /// Each edit redraws the label at once, so the shown text and shift state track the buffer.
    /// </summary>
    private void AppendKeyboardCharacter(char character)
    {
        _keyboard.Append(character);
        RefreshKeyboardText();
    }

    private void AppendKeyboardSpace()
    {
        _keyboard.AppendSpace();
        RefreshKeyboardText();
    }

    private void BackspaceKeyboard()
    {
        _keyboard.Backspace();
        RefreshKeyboardText();
    }

    private void ClearKeyboard()
    {
        _keyboard.Clear();
        RefreshKeyboardText();
    }

    private void ToggleKeyboardShift()
    {
        _keyboard.ToggleShift();
        RefreshKeyboardText();
    }

    /// <summary>
    /// An empty buffer shows a purpose-specific placeholder in a muted colour. Otherwise the label
    /// shows VisibleValue with a limit of 36.
    /// </summary>
    private void RefreshKeyboardText()
    {
        if (_keyboardText != null)
        {
            string placeholder = _wristKeyboardPurpose switch
            {
                WristKeyboardPurpose.CodeMods => "Type a code mod name",
                WristKeyboardPurpose.Spawnables => "Type a spawnable name",
                WristKeyboardPurpose.PortalLevels => "Type a map name",
                WristKeyboardPurpose.FusionServerCode => "Type a Fusion server code",
                WristKeyboardPurpose.CodeModString or WristKeyboardPurpose.SdkText => "Type a value",
                _ => "Type an avatar name"
            };
            _keyboardText.text = _keyboard.Value.Length == 0
                ? placeholder
                : _keyboard.VisibleValue(36);
            _keyboardText.color = _keyboard.Value.Length == 0
                ? new Color(.55f, .68f, .74f, 1f)
                : Color.white;
        }
        if (_keyboardShiftText != null) _keyboardShiftText.text = _keyboard.Shifted ? "SHIFT ON" : "SHIFT";
        if (_keyboardSubmitButton != null)
        {
            _keyboardSubmitButton.Label.text = _wristKeyboardPurpose == WristKeyboardPurpose.FusionServerCode
                ? "JOIN"
                : "SEARCH";
        }
    }

    /// <summary>
    /// Trims the text and routes it by the purpose that opened the keyboard. An empty avatar search
    /// restores the scope saved when the keyboard opened.
    /// </summary>
    private void SubmitKeyboard()
    {
        string submitted = _keyboard.Value.Trim();
        switch (_wristKeyboardPurpose)
        {
            case WristKeyboardPurpose.CodeMods:
                _codeModQuery = submitted;
                ShowCodeModsPage();
                break;
            case WristKeyboardPurpose.Spawnables:
                _spawnableQuery = submitted;
                // The spawnable index goes back to 0 so a new query starts at the first result.
                _spawnableIndex = 0;
                ShowSpawnablesPage();
                break;
            case WristKeyboardPurpose.PortalLevels:
                SubmitPortalLevelSearch(submitted);
                break;
            case WristKeyboardPurpose.FusionServerCode:
                SubmitFusionServerCode(submitted);
                break;
            case WristKeyboardPurpose.CodeModString:
                ApplyCodeModString(submitted);
                ShowCodeModsPage();
                break;
            case WristKeyboardPurpose.SdkText:
                ApplySdkText(submitted);
                ShowCodeModsPage();
                break;
            default:
                if (submitted.Length == 0) _scope = _scopeBeforeSearch;
                SetQuery(submitted);
                break;
        }
    }
}
