/*
 * Drives two parts of the wrist browser: activating and adjusting rows in the code-mod list, which
 * are dispatched to SDK apps, pages and controls or to BoneMenu pages and elements, and a live
 * mini map. Each mini map tick rotates and offsets the map layers and rebakes a top-down camera
 * capture when the player drifts far enough. It also samples the floor under a 1024-cell raster a
 * few cells per frame and places smoothed markers for remote Fusion players. The capture, the
 * raster and the markers share the scan origin, the reference floor height and the capture centre.
 * A completed bake resets the raster so the two layers stay aligned.
 */
using System;
using TeldeTec.Interaction;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Input;
using MelonLoader;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using QuavaDor.SDK;
using Il2CppSLZ.Marrow.SceneStreaming;
using System.Diagnostics.CodeAnalysis;
using Il2CppSLZ.VRMK;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : IDisposable
{
    /// <summary>
    /// Handles the order of checks for a row: SDK apps, then SDK pages, then the BoneMenu root,
    /// then other BoneMenu pages, and only when the snapshot has no page does it look at the
    /// element. Out-of-range slots and rows without a CodeModSnapshot are ignored. Any exception is
    /// routed to a throttled error under the "codemods-control" key.
    /// </summary>
    private void ActivateCodeModRow(int slot)
    {
        if (slot < 0 || slot >= _codeModRows.Count || _codeModRows[slot].Source is not CodeModSnapshot snapshot) return;
        try
        {
            if (snapshot.Page is QuavaDorApp sdkApp)
            {
                OpenRegisteredSdkApp(sdkApp.Id);
                return;
            }
            if (snapshot.Page is QuavaDorPage sdkPage)
            {
                _activeSdkPage = sdkPage;
                _codeModPageIndex = 0;
                RefreshCodeMods(true);
                return;
            }
            // With the legacy view off, the BoneMenu root is handed to the native menu instead of
            // being listed in the hub.
            if (!_showLegacyBoneMenu && ReferenceEquals(snapshot.Page, Page.Root))
            {
                OpenNativeBoneMenuPage(Page.Root);
                return;
            }
            if (snapshot.Page != null)
            {
                // A page with no wrist controls of its own opens natively when it is a manager mod
                // or has no elements, since there is nothing to list in the hub.
                if (snapshot.Page is Page boneMenuPage && SnapshotCustomManagerControls(boneMenuPage).Count == 0 &&
                    (IsManagerMod(GetStringMember(boneMenuPage, "Name", string.Empty)) ||
                     SnapshotBoneMenuElements(boneMenuPage).Count == 0))
                {
                    OpenNativeBoneMenuPage(boneMenuPage);
                    return;
                }
                // Entering any other BoneMenu page switches the hub into legacy mode and restarts
                // paging at the first page.
                _showLegacyBoneMenu = true;
                _activeBoneMenuPage = snapshot.Page;
                _codeModPageIndex = 0;
                RefreshCodeMods(true);
                return;
            }
            if (snapshot.Element == null) return;

            // SDK controls and reflected manager controls are activated directly, and then the
            // list is rebuilt so that it shows their new values.
            if (snapshot.Element is QuavaDorControl control)
            {
                ActivateSdkControl(control);
                RefreshCodeMods(true);
                return;
            }
            if (snapshot.Element is ReflectedManagerControl managerControl)
            {
                managerControl.Activate();
                RefreshCodeMods(true);
                return;
            }
            // Int and float elements do nothing on activation. They change only through
            // AdjustCodeModRow, where unmatched elements get Increment or Decrement invoked.
            if (IsBoneMenuElement(snapshot.Element, "IntElement") ||
                IsBoneMenuElement(snapshot.Element, "FloatElement")) { return; }
            // Enum elements step to the next value, string elements open the keyboard, and other
            // elements use OnElementSelected if they have it. Anything else falls back to opening
            // the active BoneMenu page natively.
            if (IsBoneMenuElement(snapshot.Element, "EnumElement")) Invoke(snapshot.Element, "GetNext");
            else if (IsBoneMenuElement(snapshot.Element, "StringElement")) OpenCodeModStringKeyboard(snapshot.Element);
            else if (HasMethod(snapshot.Element, "OnElementSelected")) Invoke(snapshot.Element, "OnElementSelected");
            else OpenBoneMenuFallback();

            RefreshCodeMods(true);
        }
        catch (Exception ex) { ThrottledOsError("codemods-control", ex); }
    }

    /// <summary>
    /// Applies a left or right step to the row's element. A negative direction means decrement and
    /// any other value means increment for plain BoneMenu elements. Rows without an element are
    /// ignored, and failures are throttled under "codemods-adjust".
    /// </summary>
    private void AdjustCodeModRow(int slot, int direction)
    {
        if (slot < 0 || slot >= _codeModRows.Count || _codeModRows[slot].Source is not CodeModSnapshot snapshot || snapshot.Element == null) return;
        try
        {
            if (snapshot.Element is QuavaDorSlider slider) slider.Adjust(direction);
            else if (snapshot.Element is QuavaDorChoice choice) choice.Adjust(direction);
            else if (snapshot.Element is QuavaDorColorInput color) color.Adjust(direction);
            else if (snapshot.Element is ReflectedManagerControl managerControl) managerControl.Adjust(direction);
            else Invoke(snapshot.Element, direction < 0 ? "Decrement" : "Increment");
            RefreshCodeMods(true);
        }
        catch (Exception ex) { ThrottledOsError("codemods-adjust", ex); }
    }

    /// <summary>
    /// Opens the native menu only when the current legacy page is a BoneMenu Page; otherwise it
    /// does nothing.
    /// </summary>
    private void OpenBoneMenuFallback()
    {
        if (_activeBoneMenuPage is Page page)
        {
            OpenNativeBoneMenuPage(page);
        }
    }

    /// <summary>
    /// Runs as a coroutine so that the page change happens outside the click handler that triggered
    /// it.
    /// </summary>
    private void OpenNativeBoneMenuPage(Page page) => MelonCoroutines.Start(OpenNativeBoneMenuPageRoutine(page));

    private IEnumerator OpenNativeBoneMenuPageRoutine(Page page)
    {
        // Wait for the click event's stack to unwind, then enter through
        // BoneMenu's own panel host when that static graph exists.
        yield return null;
        // If the native host cannot open, the routine logs the error, shows a status in the hub
        // title and stops before touching BoneMenu internals.
        if (!NativeMenuHostBridge.TryOpenPreferences(_preferences.UseLeftWrist, out string error))
        {
            _log.Warning("QuavaDor could not open the custom manager UI: " + error);
            if (_codeModTitle != null) _codeModTitle.text = "NATIVE MENU NOT READY";
            yield break;
        }
        try
        {
            // BoneMenu's bootstrap type and its static panelView and background fields are reached
            // by reflection across public and non-public members. A missing panel view or
            // PAGESELECT(int) method throws, and the catch below turns that into a status message.
            var bootstrapType = typeof(Menu).Assembly.GetType("BoneLib.BoneMenu.MenuBootstrap");
            const System.Reflection.BindingFlags any =
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic;
            object panels = bootstrapType?.GetField("panelView", any)?.GetValue(null);
            GameObject transparentBackground = bootstrapType
                ?.GetField("background", any)?.GetValue(null) as GameObject;
            var pageSelect = panels?.GetType().GetMethod("PAGESELECT",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(int) }, null);
            if (panels == null || pageSelect == null) throw new InvalidOperationException("BoneMenu visual host is not ready");

            pageSelect.Invoke(panels, new object[] { 11 });
            // The background object is hidden only when reflection found it.
            if (transparentBackground != null) transparentBackground.SetActive(false);
            Menu.OpenPage(page);
            MelonCoroutines.Start(NativeMenuHostBridge.RecenterInFrontRoutine(30));

            // The browser begins closing only after the native page has been selected, so a
            // failure leaves it open with the error title.
            BeginClose(true);
            _log.Msg("QuavaDor opened a custom mod manager in BoneMenu's supported visual host.");
        }
        catch (Exception ex)
        {
            _log.Warning("QuavaDor could not select the custom manager page: " + ex.Message);
            if (_codeModTitle != null) _codeModTitle.text = "MANAGER PAGE FAILED";
        }
    }

    /// <summary>
    /// Updates the mini map each frame in a fixed order: heading text, rescan check, scene capture,
    /// layer rotation and offset, throttled peer refresh, per-frame peer smoothing, then budgeted
    /// floor sampling. It stops early when there is no head or no compass yaw.
    /// </summary>
    private void TickMiniMap()
    {
        if (Player.Head == null) return;
        if (!TryGetCompassWorldYaw(out float heading)) return;
        // The heading is rounded before the modulo, so 359.6 becomes 360 and then 0. The label is
        // rewritten only when this whole-degree value changes.
        int compassDegree = Mathf.RoundToInt(heading) % 360;
        if (compassDegree != _lastMiniMapDegree)
        {
            _lastMiniMapDegree = compassDegree;
            if (_miniMapHeading != null)
                _miniMapHeading.text = $"{MiniMapMath.Cardinal(heading)} • {compassDegree:000}°";
        }
        // A new floor scan starts when the head moves horizontally more than 30% of the range from
        // the scan origin. For example, a range of 40 gives a limit of 12 m.
        if (!_miniMapScanOriginValid ||
            Vector3.ProjectOnPlane(Player.Head.position - _miniMapScanOrigin, Vector3.up).magnitude >
            (int)_preferences.MiniMapRange * 0.3f)
            ResetMiniMapScan(Player.Head.position);
        TickMiniMapSceneCapture();
        // In heading-up mode the geometry and bearing layers rotate by the heading; in north-up
        // mode they stay at 0.
        float rotation = _preferences.MiniMapOrientation == MiniMapOrientation.HeadingUp ? heading : 0f;
        if (_miniMapGeometryRoot != null)
        {
            _miniMapGeometryRoot.localRotation = Quaternion.Euler(0f, 0f, rotation);
            if (_miniMapCaptureValid)
            {
                // The baked image is centred on the capture centre, not on the player. The
                // player's offset from that centre is projected and the layer is shifted the
                // opposite way, so the player stays in the middle of the view.
                Vector3 playerDelta = Player.Head.position - _miniMapCaptureCenter;
                System.Numerics.Vector2 projected = MiniMapMath.Project(new System.Numerics.Vector2(playerDelta.x, playerDelta.z),
                    heading, _preferences.MiniMapOrientation, _preferences.MiniMapRange);
                // Project's result is multiplied by 74, the pixel half-size used for this layer.
                const float halfPixels = 74f;
                _miniMapGeometryRoot.anchoredPosition = new Vector2(-projected.X * halfPixels,
                    -projected.Y * halfPixels);
            }
            else
                _miniMapGeometryRoot.anchoredPosition = Vector2.zero;
        }
        if (_miniMapBearingRoot != null)
            _miniMapBearingRoot.localRotation = Quaternion.Euler(0f, 0f, rotation);
        if (Time.unscaledTime >= _nextMiniMapPeerRefresh)
        {
            // Peer and portal markers refresh every 0.1 s under constrained rendering and every
            // 0.05 s otherwise.
            _nextMiniMapPeerRefresh = Time.unscaledTime + (_constrainedRendering ? .1f : .05f);
            RefreshMiniMapPeers(heading);
            RefreshMiniMapPortalMarkers(heading);
        }
        TickMiniMapPeerVisuals(heading);
        // When there is no hologram projection, the performance tier falls back to Balanced if
        // rendering is constrained and to Full otherwise.
        GeometryScanBudget geometryBudget = GeometryScanBudget.Resolve(_constrainedRendering,
            _hologramProjection?.PerformanceTier ?? (_constrainedRendering ?
                HoloPerformanceTier.Balanced : HoloPerformanceTier.Full));
        RefreshMiniMapGeometry(heading, geometryBudget);
    }

    /// <summary>
    /// Rebakes the top-down scene capture when needed and returns early if the camera or head is
    /// missing. The camera is kept disabled so that it renders only through the explicit Render
    /// call below.
    /// </summary>
    private void TickMiniMapSceneCapture()
    {
        if (_miniMapCaptureCamera == null || Player.Head == null) return;
        _miniMapCaptureCamera.enabled = false;
        float range = (int)_preferences.MiniMapRange;
        Vector3 head = Player.Head.position;
        float playerDrift = Vector3.ProjectOnPlane(head - _miniMapCaptureCenter, Vector3.up).magnitude;
        // Hysteresis: the bake is skipped while the head stays within max(2, 20% of range) of the
        // last capture centre and the orthographic size still matches the range. For example, a
        // range of 40 needs 8 m of drift.
        float requiredDrift = Mathf.Max(2f, range * .2f);
        if (_miniMapCaptureValid && playerDrift < requiredDrift &&
            Mathf.Abs(_miniMapCaptureCamera.orthographicSize - range) < .01f)
            return;

        // Re-center on a fixed grid so small head movements do not cause
        // jitter or immediate rebakes.
        float gridStep = Mathf.Max(1.5f, range * .12f);
        float centerX = Mathf.Round(head.x / gridStep) * gridStep;
        float centerZ = Mathf.Round(head.z / gridStep) * gridStep;
        // The camera sits at least 0.6 above the reference floor and at least 0.12 above the head,
        // so it sees down from above the player.
        float cameraY = Mathf.Max(_miniMapReferenceFloorY + .6f, head.y + .12f);
        _miniMapPendingCaptureCenter = new Vector3(centerX, head.y, centerZ);
        _miniMapCaptureCamera.transform.SetPositionAndRotation(new Vector3(centerX, cameraY, centerZ),
            Quaternion.Euler(90f, 0f, 0f));
        _miniMapCaptureCamera.orthographicSize = range;
        // The far plane reaches 4 m below the reference floor, with a minimum of 5.
        _miniMapCaptureCamera.farClipPlane = Mathf.Max(5f, cameraY - _miniMapReferenceFloorY + 4f);
        try
        {
            // Player renderers are hidden only for this render. The finally block restores them
            // even if Render or the buffer swap throws.
            SuppressMiniMapPlayerRenderers();
            _miniMapCaptureCamera.Render();
            CompleteMiniMapCapture();
        }
        finally { RestoreMiniMapPlayerRenderers(); }
    }

    /// <summary>
    /// Swaps the freshly rendered target into the UI and resets the floor raster around the new
    /// centre. It does nothing if the camera, its target texture, the scene image or the visible
    /// texture is missing.
    /// </summary>
    private void CompleteMiniMapCapture()
    {
        if (_miniMapCaptureCamera == null) return;
        _miniMapCaptureCamera.enabled = false;
        RenderTexture rendered = _miniMapCaptureCamera.targetTexture;
        if (rendered == null || _miniMapSceneImage == null || _miniMapCaptureTexture == null)
            return;
        // The completed bake becomes visible; the previous visible buffer
        // becomes the camera's next off-screen target. This never renders into
        // the texture currently in use by the UI.
        RenderTexture visible = _miniMapCaptureTexture;
        _miniMapCaptureTexture = rendered;
        _miniMapCaptureBackTexture = visible;
        _miniMapSceneImage.texture = _miniMapCaptureTexture;
        _miniMapCaptureCamera.targetTexture = _miniMapCaptureBackTexture;
        // The pending centre becomes the capture centre only once the bake has actually been
        // displayed.
        _miniMapCaptureCenter = _miniMapPendingCaptureCenter;
        _miniMapCaptureValid = true;
        // Regenerating the analytical layer with the new texture keeps walls
        // and floor transitions registered to the baked scene.
        if (Player.Head != null)
            ResetMiniMapScan(new Vector3(_miniMapCaptureCenter.x, Player.Head.position.y,
                _miniMapCaptureCenter.z));
    }

    /// <summary>
    /// Restarts the floor raster around the given centre, and the origin's height is taken from the
    /// resolved floor. The 1024-sample budget matches the period of the index sequence in
    /// RefreshMiniMapGeometry, so each cell is sampled once per scan.
    /// </summary>
    private void ResetMiniMapScan(Vector3 center)
    {
        _miniMapReferenceFloorY = ResolveMiniMapFloorY(center);
        _miniMapScanOrigin = new Vector3(center.x, _miniMapReferenceFloorY, center.z);
        _miniMapScanOriginValid = true;
        _miniMapRasterCursor = 0;
        _miniMapRasterSamplesRemaining = 1024;
        ClearMiniMapRaster();
    }

    private float ResolveMiniMapFloorY(Vector3 center)
    {
        // Casts 8 m down from 1 m above the centre. The mask -5 clears only bit 2, so layer 2 is
        // skipped, and triggers are ignored.
        int floorCount = Physics.RaycastNonAlloc(center + Vector3.up, Vector3.down,
            _miniMapHits, 8f, -5, QueryTriggerInteraction.Ignore);
        if (TrySelectMiniMapHit(floorCount, requireFloor: true, out RaycastHit floor) &&
            float.IsFinite(floor.point.y))
            return floor.point.y;
        // Without a usable hit, the floor is estimated at 0.88 of the player height below the
        // centre. A height of 1.8 puts it 1.584 below.
        return center.y - CurrentPlayerHeight() * .88f;
    }

    /// <summary>
    /// Fills a few raster cells per call until the scan budget runs out. It also uploads the
    /// texture when cells have changed and the upload interval has passed.
    /// </summary>
    private void RefreshMiniMapGeometry(float heading, GeometryScanBudget budget)
    {
        if (!budget.Enabled || _miniMapLayoutTexture == null || _miniMapRasterSamplesRemaining <= 0) return;
        float range = (int)_preferences.MiniMapRange;
        // One sample per call under constrained rendering, three at the Full tier and two
        // otherwise, never more than the samples left.
        int sampleCount = _constrainedRendering ? 1 :
            (_hologramProjection?.PerformanceTier == HoloPerformanceTier.Full ? 3 : 2);
        sampleCount = Math.Min(sampleCount, _miniMapRasterSamplesRemaining);
        for (int sample = 0; sample < sampleCount; sample++)
        {
            // Because 997 is odd, multiplying by it is a permutation modulo 1024, so cursor values
            // 0 to 1023 visit every index once in a scattered order. For example, cursor 0 gives
            // 512 and cursor 1 gives 1509 % 1024 = 485.
            int index = (_miniMapRasterCursor++ * 997 + 512) % 1024;
            int pixelX = index % MiniMapTextureSize;
            int pixelZ = index / MiniMapTextureSize;
            // Dividing by 31 maps pixel 0 to -1 and pixel 31 to +1 on each axis, relative to the
            // scan origin.
            Vector2 normalizedLocal = new(pixelX / 31f * 2f - 1f,
                pixelZ / 31f * 2f - 1f);
            // Cells outside the slightly padded unit circle are marked state 1 without a raycast.
            if (normalizedLocal.sqrMagnitude > 1.02f)
            {
                SetMiniMapRasterCell(index, 1, 0, Vector3.up);
            }
            else
            {
                Vector3 offset = new(normalizedLocal.x * range, 0, normalizedLocal.y * range);
                // The ray starts 4.5 m above the scan origin's floor and runs 9 m, so only floors
                // within about 4.5 m above or below are found.
                int floorCount = Physics.RaycastNonAlloc(_miniMapScanOrigin + offset + Vector3.up * 4.5f,
                    Vector3.down, _miniMapHits, 9f, -5, QueryTriggerInteraction.Ignore);
                if (TrySelectMiniMapFloorHit(floorCount, out RaycastHit floorHit))
                {
                    // State 2 marks a floor cell and stores its height relative to the reference
                    // floor. A miss is stored as state 1, the same as outside the circle.
                    SetMiniMapRasterCell(index, 2, floorHit.point.y - _miniMapReferenceFloorY,
                        floorHit.normal);
                }
                else SetMiniMapRasterCell(index, 1, 0, Vector3.up);
            }
            _miniMapRasterSamplesRemaining--;
        }
        if (_miniMapTextureDirty && Time.unscaledTime >= _nextMiniMapTextureUpload)
        {
            // Texture uploads are throttled to every 0.12 s, or every 0.22 s under constrained
            // rendering, however many cells changed in between.
            _nextMiniMapTextureUpload = Time.unscaledTime + (_constrainedRendering ? .22f : .12f);
            _miniMapLayoutTexture.SetPixels(_miniMapPixels);
            _miniMapLayoutTexture.Apply(false, false);
            _miniMapTextureDirty = false;
            RefreshMiniMapLabels();
        }
    }

    /// <summary>
    /// Picks the floor hit whose height is closest to the reference floor rather than the nearest
    /// hit, so a ceiling or overhang above the scan point does not win. Hits with normal.y at most
    /// 0.4, hits on rigidbodies, hits on the browser's own root or the player rig, and hits more
    /// than 4.25 m off are rejected.
    /// </summary>
    private bool TrySelectMiniMapFloorHit(int count, out RaycastHit selected)
    {
        selected = default;
        bool found = false;
        float smallestDrift = float.MaxValue;
        for (int i = 0; i < count && i < _miniMapHits.Length; i++)
        {
            RaycastHit hit = _miniMapHits[i];
            if (hit.collider == null || hit.rigidbody != null || hit.normal.y <= .4f) continue;
            if (_root != null && hit.collider.transform.IsChildOf(_root.transform)) continue;
            if (Player.RigManager != null &&
                hit.collider.transform.IsChildOf(Player.RigManager.transform)) continue;
            float drift = Mathf.Abs(hit.point.y - _miniMapReferenceFloorY);
            if (drift >= smallestDrift || drift > 4.25f) continue;
            smallestDrift = drift;
            selected = hit;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Resets every cell to transparent, height 0 and state 0. The texture is uploaded at once when
    /// it exists; otherwise it stays dirty with the upload timer set to zero.
    /// </summary>
    private void ClearMiniMapRaster()
    {
        Color empty = new(0f, 0f, 0f, 0f);
        for (int i = 0; i < _miniMapPixels.Length; i++)
        {
            _miniMapPixels[i] = empty;
            _miniMapHeights[i] = 0f;
            _miniMapCellState[i] = 0;
        }
        _miniMapTextureDirty = true;
        _nextMiniMapTextureUpload = 0f;
        if (_miniMapLayoutTexture == null) return;
        _miniMapLayoutTexture.SetPixels(_miniMapPixels);
        _miniMapLayoutTexture.Apply(false, false);
        _miniMapTextureDirty = false;
    }

    /// <summary>
    /// Cell states: 0 means unsampled, 1 means no floor or outside the map circle, and 2 means
    /// floor. Out-of-range indices are ignored.
    /// </summary>
    private void SetMiniMapRasterCell(int index, byte state, float heightDelta, Vector3 normal)
    {
        if (index < 0 || index >= _miniMapPixels.Length) return;
        _miniMapCellState[index] = state;
        _miniMapHeights[index] = heightDelta;
        _miniMapNormals[index] = normal;
        RefreshMiniMapRasterColor(index, normal);
        int px = index % MiniMapTextureSize, pz = index / MiniMapTextureSize;
        // Neighbours are recoloured because a floor cell's boundary tint depends on whether an
        // adjacent cell is empty. Each keeps the normal it was sampled with, so its slope tint stays.
        if (px > 0) RefreshMiniMapRasterColor(index - 1, _miniMapNormals[index - 1]);
        if (px + 1 < MiniMapTextureSize) RefreshMiniMapRasterColor(index + 1, _miniMapNormals[index + 1]);
        if (pz > 0) RefreshMiniMapRasterColor(index - MiniMapTextureSize, _miniMapNormals[index - MiniMapTextureSize]);
        if (pz + 1 < MiniMapTextureSize) RefreshMiniMapRasterColor(index + MiniMapTextureSize, _miniMapNormals[index + MiniMapTextureSize]);
        _miniMapTextureDirty = true;
    }

    /// <summary>
    /// Derives a cell's colour from its state, its neighbours and its normal, in order of priority.
    /// Unsampled cells are clear, empty cells get a faint tint, and floor cells next to an empty
    /// cell get a bright edge.
    /// </summary>
    private void RefreshMiniMapRasterColor(int index, Vector3 normal)
    {
        byte state = _miniMapCellState[index];
        if (state == 0) { _miniMapPixels[index] = new Color(0f, 0f, 0f, 0f); return; }
        if (state == 1) { _miniMapPixels[index] = new Color(0.006f, 0.022f, 0.04f, 0.06f); return; }
        float heightDelta = _miniMapHeights[index];
        int pixelX = index % MiniMapTextureSize;
        int pixelZ = index / MiniMapTextureSize;
        bool boundary = (pixelX > 0 && _miniMapCellState[index - 1] == 1) ||
            (pixelX + 1 < MiniMapTextureSize && _miniMapCellState[index + 1] == 1) ||
            (pixelZ > 0 && _miniMapCellState[index - MiniMapTextureSize] == 1) ||
            (pixelZ + 1 < MiniMapTextureSize && _miniMapCellState[index + MiniMapTextureSize] == 1);
        if (boundary)
        {
            _miniMapPixels[index] = new Color(.12f, .82f, 1f, .92f);
            return;
        }
        // Floor cells that are not next to an empty cell but whose normal is steeper than y = 0.78
        // get the orange slope colour ahead of any height band.
        if (normal.y < .78f)
        {
            _miniMapPixels[index] = new Color(1f, .48f, .1f, .46f);
            return;
        }
        // Subtle checkerboarding turns height bands into a floor grid. Step,
        // wall and boundary hues are reserved for navigational cues.
        float grid = (pixelX + pixelZ) % 2 == 0 ? 1f : .88f;
        // The remaining floor cells are coloured by their height band relative to the reference
        // floor, with 0.75 passed as the band threshold. Alternate cells are dimmed to 0.88.
        _miniMapPixels[index] = MiniMapMath.AltitudeBand(heightDelta, .75f) switch
        {
            MiniMapAltitudeBand.Below => new Color(.04f, .24f * grid, .56f * grid, .28f),
            MiniMapAltitudeBand.Above => new Color(.56f * grid, .2f * grid, .92f * grid, .32f),
            _ => new Color(.035f, .48f * grid, .5f * grid, .1f),
        };
    }

    /// <summary>
    /// Returns the nearest acceptable hit by ray distance, and optionally only floor-facing hits.
    /// It skips hits without a collider, hits on rigidbodies, and hits on the browser root or the
    /// player rig.
    /// </summary>
    private bool TrySelectMiniMapHit(int count, bool requireFloor, out RaycastHit selected)
    {
        selected = default;
        bool found = false;
        float minimumDistance = float.MaxValue;
        for (int i = 0; i < count && i < _miniMapHits.Length; i++)
        {
            RaycastHit hit = _miniMapHits[i];
            if (hit.collider == null || hit.rigidbody != null) continue;
            if (_root != null && hit.collider.transform.IsChildOf(_root.transform)) continue;
            if (Player.RigManager != null &&
                hit.collider.transform.IsChildOf(Player.RigManager.transform)) continue;
            if (requireFloor && hit.normal.y <= .4f) continue;
            if (hit.distance >= minimumDistance) continue;
            minimumDistance = hit.distance;
            selected = hit;
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Copies the latest Fusion poses into pooled visuals and frees visuals not seen for 0.75 s.
    /// When the peer count changes, the capture is invalidated so the next tick can rebake, and the
    /// new count is logged.
    /// </summary>
    private void RefreshMiniMapPeers(float heading)
    {
        _miniMapFusion.Collect(_miniMapPeers);
        if (_miniMapPeers.Count != _lastMiniMapPeerCount)
        {
            _lastMiniMapPeerCount = _miniMapPeers.Count;
            // A newly connected player can join after the last full room bake.
            // Rebake between texture updates, subject to the normal hysteresis.
            _miniMapCaptureValid = false;
            _log.Msg($"QuavaDor Mini Map is tracking {_lastMiniMapPeerCount} valid remote Fusion pose{(_lastMiniMapPeerCount == 1 ? string.Empty : "s")}.");
        }
        // Only the first min(peer count, pool size) reported peers are placed, so the pool size
        // caps the number of markers.
        int matchCount = Math.Min(_miniMapPeers.Count, _miniMapPeerVisuals.Count);
        for (int source = 0; source < matchCount; source++)
        {
            FusionMiniMapPeer peer = _miniMapPeers[source];
            MiniMapPeerVisual visual = FindMiniMapPeerVisual(peer.Id);
            if (visual == null) continue;
            visual.PeerId = peer.Id;
            visual.Active = true;
            visual.TargetWorldPosition = peer.Position;
            visual.TargetHeadingDegrees = peer.HeadingDegrees;
            visual.Role = peer.Role;
            visual.TrackingTransform = peer.TrackingTransform;
            visual.LastSeenAt = Time.unscaledTime;
            // A visual with no display pose yet takes the target pose directly, so a new marker
            // does not slide in from an old position.
            if (!visual.HasDisplayPose)
            {
                visual.WorldPosition = peer.Position;
                visual.HeadingDegrees = peer.HeadingDegrees;
                visual.HasDisplayPose = true;
            }
        }
        foreach (MiniMapPeerVisual visual in _miniMapPeerVisuals)
        {
            // Visuals updated above carry the current time, so only those not matched for 0.75 s
            // are reset.
            if (!visual.Active || Time.unscaledTime - visual.LastSeenAt < .75f) continue;
            ResetMiniMapPeer(visual);
        }
        RefreshMiniMapLabels();
    }

    /// <summary>
    /// Chooses a visual in this order: the active one already bound to the peer, then the first
    /// inactive one, then any visual whose peer id is missing from the current report. It returns
    /// null when every visual is in use by a reported peer.
    /// </summary>
    private MiniMapPeerVisual FindMiniMapPeerVisual(int peerId)
    {
        MiniMapPeerVisual inactive = null;
        foreach (MiniMapPeerVisual visual in _miniMapPeerVisuals)
        {
            if (visual.Active && visual.PeerId == peerId) return visual;
            if (inactive == null && !visual.Active) inactive = visual;
        }
        if (inactive != null) return inactive;
        // Recycle a visual whose peer is no longer reported.
        foreach (MiniMapPeerVisual visual in _miniMapPeerVisuals)
        {
            bool seen = false;
            foreach (FusionMiniMapPeer peer in _miniMapPeers)
                if (peer.Id == visual.PeerId) { seen = true; break; }
            if (!seen) return visual;
        }
        return null;
    }

    /// <summary>
    /// Smooths every active marker towards its target on each frame, but draws the overlay only at
    /// the throttled cadence.
    /// </summary>
    private void TickMiniMapPeerVisuals(float heading)
    {
        if (Player.Head == null) return;

        // Filter Fusion samples at the render frame. This hides snapshot
        // cadence while preserving every peer stored in the bounded pool.
        float positionBlend = 1f - Mathf.Exp(-18f * Mathf.Min(Time.unscaledDeltaTime, .05f));
        float headingBlend = 1f - Mathf.Exp(-22f * Mathf.Min(Time.unscaledDeltaTime, .05f));
        foreach (MiniMapPeerVisual visual in _miniMapPeerVisuals)
        {
            if (!visual.Active) continue;
            Transform tracked = visual.TrackingTransform;
            // When a live tracking transform exists, it overrides the network target with its
            // position and flattened forward direction. A nearly vertical forward keeps the
            // previous heading.
            if (tracked != null)
            {
                visual.TargetWorldPosition = tracked.position;
                Vector3 flatForward = Vector3.ProjectOnPlane(tracked.forward, Vector3.up);
                if (flatForward.sqrMagnitude >= .001f)
                    visual.TargetHeadingDegrees = Mathf.Atan2(flatForward.x, flatForward.z) * Mathf.Rad2Deg;
            }

            // A large distance difference is a genuine respawn or teleport,
            // not network smoothing. Snap once rather than dragging a trail.
            if ((visual.WorldPosition - visual.TargetWorldPosition).sqrMagnitude > 16f)
                visual.WorldPosition = visual.TargetWorldPosition;
            else visual.WorldPosition = Vector3.Lerp(visual.WorldPosition,
                visual.TargetWorldPosition, positionBlend);
            // LerpAngle takes the short way around, so a blend from 350 to 10 degrees passes
            // through 0.
            visual.HeadingDegrees = Mathf.LerpAngle(visual.HeadingDegrees,
                visual.TargetHeadingDegrees, headingBlend);
        }

        // Composite the overlay at a bounded cadence rather than every frame.
        if (Time.unscaledTime < _nextMiniMapOverlayRender) return;
        _nextMiniMapOverlayRender = Time.unscaledTime +
            (_constrainedRendering ? 1f / 15f : 1f / 30f);
        RenderMiniMapPeerOverlay(heading);
    }

    /// <summary>
    /// Draws the local player and the remote markers into the overlay, recreating the overlay when
    /// it is missing or not ready. Slot 0 is always the local marker at the centre.
    /// </summary>
    private void RenderMiniMapPeerOverlay(float heading)
    {
        if (Player.Head == null || _miniMapViewport == null) return;
        if (_miniMapPeerOverlay == null || !_miniMapPeerOverlay.IsReady)
        {
            _miniMapPeerOverlay?.Dispose();
            _miniMapPeerOverlay = new MiniMapPeerOverlay();
            _miniMapPeerOverlay.Bind(_miniMapViewport);
        }
        int slot = 0;
        // In heading-up mode the local arrow points up; in north-up mode it is turned by the
        // negative heading.
        float overlayRotation = _preferences.MiniMapOrientation == MiniMapOrientation.HeadingUp ? 0f : -heading;
        _miniMapPeerOverlay.UpdatePose(slot++, System.Numerics.Vector2.Zero, overlayRotation,
            ToMiniMapOverlayColor(Green), 1.05f);
        int activeRemoteMarkers = 0;
        foreach (MiniMapPeerVisual visual in _miniMapPeerVisuals)
        {
            if (!visual.Active || !visual.HasDisplayPose) continue;
            Vector3 delta = visual.WorldPosition - Player.Head.position;
            System.Numerics.Vector2 position = MiniMapMath.Project(new System.Numerics.Vector2(delta.x, delta.z),
                heading, _preferences.MiniMapOrientation, _preferences.MiniMapRange);
            MiniMapAltitudeBand altitude = MiniMapMath.AltitudeBand(delta.y, 1.5f);
            MiniMapOverlayColor color = MiniMapPeerColors.Resolve(visual.Role, altitude);
            float rotation = MiniMapMath.MarkerRotation(visual.HeadingDegrees, heading,
                _preferences.MiniMapOrientation);
            float scale = visual.Role == MiniMapPeerRole.Operator ? .7f :
                visual.Role == MiniMapPeerRole.Speaker ? .66f : .62f;
            // The slot advances only when UpdatePose commits a marker, so a rejected marker's slot
            // is reused by the next peer.
            bool markerCommitted = _miniMapPeerOverlay.UpdatePose(slot, position, rotation, color, scale);
            if (markerCommitted)
            {
                slot++;
                activeRemoteMarkers++;
            }
        }
        int rendered = _miniMapPeerOverlay.Render(slot);
        // Recovery applies when remote markers were committed but Render reported nothing drawn.
        _miniMapOverlayRecovering = activeRemoteMarkers > 0 && rendered <= 0;
        if (_miniMapOverlayRecovering && Time.unscaledTime >= _nextMiniMapOverlayRecovery)
        {
            _nextMiniMapOverlayRecovery = Time.unscaledTime + 1f;
            // Rebind at most once per second while markers fail to render.
            _miniMapPeerOverlay.Dispose();
            _miniMapPeerOverlay.Bind(_miniMapViewport);
        }
        // The diagnostic counts are logged only for the first overlay render.
        if (!_miniMapOverlayDiagnosticLogged)
        {
            _miniMapOverlayDiagnosticLogged = true;
            _log.Msg($"QuavaDor Mini Map overlay: {_miniMapFusion.LastDetectedCount} peers detected, {_miniMapFusion.LastValidPoseCount} valid poses, {activeRemoteMarkers} remote markers rendered; " +
                $"overlay ready={_miniMapPeerOverlay.IsReady}.");
        }
        RefreshMiniMapLabels();
    }
}
