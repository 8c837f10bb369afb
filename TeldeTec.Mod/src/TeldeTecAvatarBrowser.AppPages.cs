/*
 * Builds and opens four hidden wrist-tablet pages under the canvas root: a mod-app list, a live
 * level mini map, a spawnables browser and a notification center. Each Build method does nothing
 * if the browser or canvas root is missing. Otherwise it creates a page object, adds glass, texts
 * and buttons whose callbacks lead to other members, then deactivates the page. Each Show method
 * passes a page and its view state to ShowWristOsPage, then resets schedules or refreshes content.
 * The mini map shows an off-screen orthographic camera's render texture through a circular mask;
 * that camera skips UI, player and hand layers, and peer rigs' renderers can be switched off and
 * back on around it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using TeldeTec.Interaction;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TeldeTec.Mod
{
    internal sealed partial class TeldeTecAvatarBrowser : IDisposable
    {
        /// <summary>
        /// Creates the mod-app page: a title, a BACK button, a COMMUNITY toggle, a SEARCH button, a
        /// close button, four list rows and a "&lt;" / position / "&gt;" pager. The page stays
        /// inactive until ShowCodeModsPage activates it.
        /// </summary>
        private void BuildCodeModsPage()
        {
            // Without both the browser and the canvas root there is nothing to attach controls to,
            // so _codeModsPage stays as it was and no rows are built.
            if (_browser == null || _canvasRoot == null) return;
            _codeModsPage = new GameObject("QuavaDorOS Code Mods App");
            _codeModsPage.transform.SetParent(_canvasRoot.transform, false);
            CreateImage(_codeModsPage.transform, "Code Mods Glass", new TabletRect(0f, 0f, 310f, 184f),
                new Color(0.005f, 0.026f, 0.040f, 0.96f));
            // The title is kept in a field rather than discarded, so other members can rewrite it
            // later.
            _codeModTitle = CreateText(_codeModsPage.transform, "MOD APPS", new TabletRect(-48f, 79f, 96f, 22f),
                16f, Color.white, TextAlignmentOptions.MidlineLeft, FontStyles.Bold);
            CreateButton(_browser, _codeModsPage.transform, "BACK", new Vector3(-0.132f, 0.079f, 0.008f),
                new Vector3(0.045f, 0.024f, 0.014f), DimCyan, BackCodeMods, 8f);
            // The COMMUNITY button is kept in a field, unlike BACK, SEARCH and X, so its label or
            // look can be changed after building.
            _codeModCommunityButton = CreateButton(_browser, _codeModsPage.transform, "COMMUNITY",
                new Vector3(0.033f, 0.079f, 0.008f), new Vector3(0.064f, 0.024f, 0.014f),
                new Color(0.19f, 0.28f, 0.48f), ToggleCodeModCommunity, 6.5f);
            CreateButton(_browser, _codeModsPage.transform, "SEARCH", new Vector3(0.092f, 0.079f, 0.008f),
                new Vector3(0.050f, 0.024f, 0.014f), DimCyan, OpenCodeModKeyboard, 7f);
            CreateButton(_browser, _codeModsPage.transform, "X", new Vector3(0.139f, 0.079f, 0.008f),
                new Vector3(0.026f, 0.024f, 0.014f), Red, Close, 15f);
            // Row count is fixed at four here. BuildCodeModRow lays rows out for indices 0 to 3,
            // and higher indices would fall below the pager.
            for (var row = 0; row < 4; row++) BuildCodeModRow(row);
            CreateButton(_browser, _codeModsPage.transform, "<", new Vector3(-0.117f, -0.079f, 0.008f),
                new Vector3(0.047f, 0.024f, 0.014f), DimCyan, () => MoveCodeModPage(-1), 18f);
            // The pager text starts at "1 / 1" and sits between the two arrow buttons at the same
            // height. Text y of -79 matches the button y of -0.079.
            _codeModPosition = CreateText(_codeModsPage.transform, "1 / 1",
                new TabletRect(0f, -79f, 96f, 20f), 10f, Cyan, TextAlignmentOptions.Center, FontStyles.Bold);
            CreateButton(_browser, _codeModsPage.transform, ">", new Vector3(0.117f, -0.079f, 0.008f),
                new Vector3(0.047f, 0.024f, 0.014f), DimCyan, () => MoveCodeModPage(1), 18f);
            // The page is hidden right after building. Only a Show call makes it visible.
            _codeModsPage.SetActive(false);
        }

        /// <summary>
        /// Adds one list row: a wide main button, "-" and "+" buttons on its right, and a detail
        /// line inside the main button. The row is then appended to _codeModRows, so a row's
        /// position in that list equals the index it was built with.
        /// </summary>
        private void BuildCodeModRow(int index)
        {
            // BuildCodeModsPage must have created _codeModsPage first, or the row is silently
            // skipped and _codeModRows gets shorter than four.
            if (_browser == null || _codeModsPage == null) return;
            // Rows step down 32 units from 48. Indices 0, 1, 2 and 3 give y = 48, 16, -16 and -48.
            // TabletRect units are 1000 times the button position units, so the button y for index
            // 2 is -16 / 1000 = -0.016.
            var y = 48f - index * 32f;
            // The lambdas capture the method parameter index, not a shared loop variable. Each row
            // therefore reports its own index to ActivateCodeModRow and AdjustCodeModRow.
            var main = CreateButton(_browser, _codeModsPage.transform, string.Empty,
                new Vector3(-0.022f, y / 1000f, 0.008f),
                new Vector3(0.22f, 0.027f, 0.014f), Surface, () => ActivateCodeModRow(index), 8f);
            // The "-" and "+" buttons use z 0.009 rather than the main button's 0.008, which
            // places them one step apart in depth from the wide button behind them.
            var minus = CreateButton(_browser, _codeModsPage.transform, "-",
                new Vector3(0.106f, y / 1000f, 0.009f), new Vector3(0.032f, 0.022f, 0.014f), DimCyan,
                () => AdjustCodeModRow(index, -1), 15f);
            var plus = CreateButton(_browser, _codeModsPage.transform, "+",
                new Vector3(0.139f, y / 1000f, 0.009f), new Vector3(0.032f, 0.022f, 0.014f), DimCyan,
                () => AdjustCodeModRow(index, 1), 15f);
            // The detail text is parented to the main button's root, not the page. Its rect offset
            // (0, -7) is relative to that button, and it moves and hides with it.
            var detail = CreateText(main.Root.transform, string.Empty,
                new TabletRect(0f, -7f, 198f, 9f), 6.5f, new Color(0.62f, 0.78f, 0.84f), TextAlignmentOptions.Center);
            _codeModRows.Add(new OsControlRow { Main = main, Minus = minus, Plus = plus, Detail = detail });
        }

        /// <summary>
        /// Creates the mini map page. Inside a circular viewport it stacks a live scene capture and
        /// a semi-transparent layout raster. Outside the viewport it adds portal markers and a
        /// cardinal ring. It also adds a heading label, a range label with a mode button and range
        /// buttons, and HOME and close buttons. It then moves the whole page onto the UI layer and
        /// hides it.
        /// </summary>
        private void BuildMiniMapPage()
        {
            if (_browser == null || _canvasRoot == null)
                return;

            _miniMapPage = new GameObject("QuavaDorOS Mini Map App");
            _miniMapPage.transform.SetParent(_canvasRoot.transform, false);
            CreateImage(_miniMapPage.transform, "Tactical Map Glass",
                new TabletRect(0f, 0f, 304f, 208f), new Color(0.002f, 0.018f, 0.026f, 0.985f));
            CreateText(_miniMapPage.transform, "LIVE LEVEL MAP",
                new TabletRect(-34f, 91f, 132f, 16f), 8.5f, Color.white, TextAlignmentOptions.Center,
                FontStyles.Bold);

            // The shadow (174) and frame (164) are drawn before the 160-unit viewport and are
            // larger than it. They show as rings around the map, and their -1 y offset matches the
            // viewport.
            CreateImage(_miniMapPage.transform, "Map Shadow",
                new TabletRect(0f, -1f, 174f, 174f), new Color(0.002f, 0.012f, 0.020f, 0.98f));
            CreateImage(_miniMapPage.transform, "Map Frame",
                new TabletRect(0f, -1f, 164f, 164f), new Color(0.004f, 0.025f, 0.032f, 0.98f));

            // The viewport's Image only supplies the mask shape. Mask clips children to the
            // sprite's visible pixels, and showMaskGraphic = false keeps the white sprite itself
            // from drawing. RectMask2D additionally clips to the rect bounds.
            var mapViewport = new GameObject("Circular Map Viewport");
            mapViewport.transform.SetParent(_miniMapPage.transform, false);
            var viewportMask = mapViewport.AddComponent<Image>();
            viewportMask.sprite = GetMiniMapMaskSprite();
            viewportMask.type = Image.Type.Simple;
            viewportMask.color = Color.white;
            // raycastTarget is off so the mask image does not intercept pointer hits meant for the
            // buttons.
            viewportMask.raycastTarget = false;
            _miniMapViewport = viewportMask.rectTransform;
            SetRect(_miniMapViewport, new TabletRect(0f, -1f, 160f, 160f));
            var mask = mapViewport.AddComponent<Mask>();
            mask.showMaskGraphic = false;
            mapViewport.AddComponent<RectMask2D>();
            // The geometry root sits inside the viewport, so both the scene capture and the layout
            // image under it are clipped to the circle. It is centred at (0, 0) of the viewport,
            // which itself sits at y = -1 on the page.
            var geometryRoot = new GameObject("Cached Color Map");
            _miniMapGeometryRoot = geometryRoot.AddComponent<RectTransform>();
            _miniMapGeometryRoot.SetParent(_miniMapViewport, false);
            _miniMapGeometryRoot.anchorMin = _miniMapGeometryRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _miniMapGeometryRoot.sizeDelta = new Vector2(160f, 160f);
            _miniMapGeometryRoot.anchoredPosition = Vector2.zero;
            // The capture RawImage is created first, so it is the first child of the geometry root
            // and draws beneath the layout image added below.
            BuildMiniMapSceneCapture(_miniMapGeometryRoot);

            // The layout texture is square and without mipmaps. Clamp wrap keeps edge pixels from
            // repeating when the image is sampled at its borders.
            _miniMapLayoutTexture = new Texture2D(MiniMapTextureSize, MiniMapTextureSize, TextureFormat.RGBA32, false)
            {
                name = "QuavaDor Live Top-Down Map",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            // The sprite is cut from the 32×32 region at the texture origin, pivoted at its
            // centre, at 32 pixels per unit.
            _miniMapLayoutSprite = Sprite.Create(_miniMapLayoutTexture,
                new Rect(0f, 0f, 32f, 32f),
                new Vector2(0.5f, 0.5f), 32f);
            _miniMapLayoutSprite.name = "QuavaDor Live Map Sprite";
            // Alpha 0.50 lets the scene capture beneath show through the layout raster.
            _miniMapLayoutImage = CreateImage(_miniMapGeometryRoot, "Live Color Layout",
                new TabletRect(0f, 0f, 158f, 158f), new Color(1f, 1f, 1f, 0.50f));
            _miniMapLayoutImage.sprite = _miniMapLayoutSprite;
            // preserveAspect keeps the square sprite from stretching if the 158×158 rect is ever
            // resized unevenly.
            _miniMapLayoutImage.preserveAspect = true;
            // Runs only after the image has its sprite, so the raster is cleared before the page
            // can first be shown.
            ClearMiniMapRaster();

            // The peer overlay is bound to the viewport, so its drawing follows the viewport rect.
            // ShowMiniMapPage binds it again in case it was replaced.
            _miniMapPeerOverlay = new MiniMapPeerOverlay();
            _miniMapPeerOverlay.Bind(_miniMapViewport);

            // Sixteen peer visual slots are allocated up front. _miniMapPeerVisuals holds exactly
            // that many after one build.
            for (var i = 0; i < 16; i++)
                _miniMapPeerVisuals.Add(new MiniMapPeerVisual());

            // Markers live on the page, not inside the masked viewport, so they are never clipped
            // by the circle. Their root copies the viewport's 160 size and (0, -1) offset, so
            // marker coordinates share the map's centre.
            var markerRoot = new GameObject("Live Portal Markers");
            _miniMapMarkerRoot = markerRoot.AddComponent<RectTransform>();
            _miniMapMarkerRoot.SetParent(_miniMapPage.transform, false);
            _miniMapMarkerRoot.anchorMin = _miniMapMarkerRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _miniMapMarkerRoot.sizeDelta = new Vector2(160f, 160f);
            _miniMapMarkerRoot.anchoredPosition = new Vector2(0f, -1f);
            // Two portal dots are created hidden. Something else has to place and activate them.
            for (var i = 0; i < 2; i++)
            {
                var pulse = CreateText(_miniMapMarkerRoot, "◉", new TabletRect(0, 0, 12, 12),
                    9f, new Color(0.94f, 0.32f, 1f, 1f), TextAlignmentOptions.Center, FontStyles.Bold).gameObject;
                pulse.SetActive(false);
                _miniMapPortalDots.Add(pulse);
            }
            // Raises the markers above the backdrop and viewport already built. The call is made
            // again later, because every text and button added afterwards becomes a later sibling
            // and would draw over them.
            _miniMapMarkerRoot.SetAsLastSibling();

            // The ring is 174 units square, and the letters sit 76 units from its centre. Rotating
            // this one transform turns all four letters together around the map.
            var bearingRoot = new GameObject("Rotating Cardinal Ring");
            _miniMapBearingRoot = bearingRoot.AddComponent<RectTransform>();
            _miniMapBearingRoot.SetParent(_miniMapPage.transform, false);
            _miniMapBearingRoot.anchorMin = _miniMapBearingRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _miniMapBearingRoot.sizeDelta = new Vector2(174f, 174f);
            _miniMapBearingRoot.anchoredPosition = new Vector2(0f, -1f);
            CreateText(_miniMapBearingRoot, "N", new TabletRect(0, 76, 16, 12), 8f, Cyan,
                TextAlignmentOptions.Center, FontStyles.Bold);
            CreateText(_miniMapBearingRoot, "E", new TabletRect(76, 0, 16, 12), 8f, Cyan,
                TextAlignmentOptions.Center, FontStyles.Bold);
            CreateText(_miniMapBearingRoot, "S", new TabletRect(0, -76, 16, 12), 8f, Cyan,
                TextAlignmentOptions.Center, FontStyles.Bold);
            CreateText(_miniMapBearingRoot, "W", new TabletRect(-76, 0, 16, 12), 8f, Cyan,
                TextAlignmentOptions.Center, FontStyles.Bold);

            // The heading text starts as "N  000°", a letter and a three-digit degree. It is kept
            // in a field for later updates.
            _miniMapHeading = CreateText(_miniMapPage.transform, "N  000°",
                new TabletRect(76f, 91f, 64f, 15f), 9f, Cyan, TextAlignmentOptions.Center, FontStyles.Bold);
            // Two status lines sit under the map at y -91 and -101. The second uses Cyan at 78%
            // alpha, so it reads as secondary.
            _miniMapRangeText = CreateText(_miniMapPage.transform, "0 SQUAD • SAME LEVEL",
                new TabletRect(0f, -91f, 142f, 11f), 6.8f, Color.white, TextAlignmentOptions.Center,
                FontStyles.Bold);
            _miniMapScanText = CreateText(_miniMapPage.transform, "LIVE FLOOR SCAN",
                new TabletRect(0f, -101f, 142f, 9f), 5.3f, new Color(Cyan.r, Cyan.g, Cyan.b, 0.78f),
                TextAlignmentOptions.Center, FontStyles.Bold);

            CreateButton(_browser, _miniMapPage.transform, "HOME", new Vector3(-0.132f, 0.091f, 0.008f),
                new Vector3(0.040f, 0.021f, 0.014f), DimCyan, ShowHub, 7f);
            // The mode button is stored so its "TRACK UP" label can be changed when the mode
            // toggles.
            _miniMapModeButton = CreateButton(_browser, _miniMapPage.transform, "TRACK UP",
                new Vector3(-0.112f, -0.091f, 0.008f), new Vector3(0.066f, 0.021f, 0.014f), DimCyan,
                ToggleMiniMapMode, 6.5f);
            CreateButton(_browser, _miniMapPage.transform, "−", new Vector3(0.078f, -0.091f, 0.008f),
                new Vector3(0.027f, 0.021f, 0.014f), DimCyan, () => AdjustMiniMapRange(-1), 10f);
            // The range value sits between the "−" (x 0.078) and "+" (x 0.138) buttons, at text x
            // 108 on the shared 1000:1 scale.
            _miniMapRangeValue = CreateText(_miniMapPage.transform, "25 M",
                new TabletRect(108f, -91f, 34f, 18f), 7.5f, Color.white, TextAlignmentOptions.Center,
                FontStyles.Bold);
            CreateButton(_browser, _miniMapPage.transform, "+", new Vector3(0.138f, -0.091f, 0.008f),
                new Vector3(0.027f, 0.021f, 0.014f), DimCyan, () => AdjustMiniMapRange(1), 10f);
            CreateButton(_browser, _miniMapPage.transform, "X", new Vector3(0.137f, 0.091f, 0.008f),
                new Vector3(0.027f, 0.021f, 0.014f), Red, Close, 13f);

            // Second raise, after the last buttons and texts are added, so the portal markers draw
            // above every other page child.
            _miniMapMarkerRoot.SetAsLastSibling();

            // The capture camera's mask leaves out the UI layer when that layer exists. Moving the
            // whole page onto it keeps the tablet's own map page out of the capture. When no UI
            // layer is defined, NameToLayer returns -1 and layers are left as built.
            var uiLayer = LayerMask.NameToLayer("UI");
            if (uiLayer >= 0)
                SetMiniMapLayer(_miniMapPage.transform, uiLayer);
            _miniMapPage.SetActive(false);
        }

        /// <summary>
        /// Creates two same-size render textures and a RawImage that shows the first. It also
        /// creates a disabled orthographic camera that targets the second. Because the camera and
        /// image refer to different textures, the image does not show the target the camera writes
        /// into.
        /// </summary>
        private void BuildMiniMapSceneCapture(Transform parent)
        {
            // Constrained rendering picks the smaller capture size. Both textures use the same
            // resolution, so they stay interchangeable.
            var resolution = _constrainedRendering ? MiniMapConstrainedCaptureSize : MiniMapCaptureSize;
            _miniMapCaptureTexture = CreateMiniMapRenderTexture(resolution,
                "QuavaDor Actual Level Map A");
            _miniMapCaptureBackTexture = CreateMiniMapRenderTexture(resolution,
                "QuavaDor Actual Level Map B");

            var imageObject = new GameObject("Actual Level Colors");
            imageObject.transform.SetParent(parent, false);
            _miniMapSceneImage = imageObject.AddComponent<RawImage>();
            _miniMapSceneImage.texture = _miniMapCaptureTexture;
            _miniMapSceneImage.color = Color.white;
            _miniMapSceneImage.raycastTarget = false;
            SetRect(_miniMapSceneImage.rectTransform, new TabletRect(0f, 0f, 158f, 158f));

            _miniMapCaptureObject = new GameObject("QuavaDor Cached Map Camera");
            // The camera object is not parented under the page and survives scene loads. It
            // outlives the level whose map it draws, unless it is destroyed explicitly.
            UnityEngine.Object.DontDestroyOnLoad(_miniMapCaptureObject);
            _miniMapCaptureCamera = _miniMapCaptureObject.AddComponent<Camera>();
            // A disabled camera is not rendered by Unity's normal loop. It draws only when Render
            // is called on it.
            _miniMapCaptureCamera.enabled = false;
            _miniMapCaptureCamera.orthographic = true;
            // The orthographic size is half the view height in world units. With a range of 25 and
            // aspect 1, the capture covers a 50×50 area.
            _miniMapCaptureCamera.orthographicSize = (int)_preferences.MiniMapRange;
            _miniMapCaptureCamera.aspect = 1f;
            // Only geometry from 0.05 to 12 units in front of the camera is drawn. Anything
            // farther along its view direction is cut away.
            _miniMapCaptureCamera.nearClipPlane = 0.05f;
            _miniMapCaptureCamera.farClipPlane = 12f;
            _miniMapCaptureCamera.clearFlags = CameraClearFlags.SolidColor;
            _miniMapCaptureCamera.backgroundColor = new Color(0.004f, 0.012f, 0.022f, 1f);
            _miniMapCaptureCamera.allowHDR = false;
            _miniMapCaptureCamera.allowMSAA = false;
            _miniMapCaptureCamera.useOcclusionCulling = true;
            // None keeps the camera from rendering to a headset eye. It targets only its render
            // texture.
            _miniMapCaptureCamera.stereoTargetEye = StereoTargetEyeMask.None;
            // Depth -100 orders it before higher-depth cameras whenever Unity sorts cameras by
            // depth.
            _miniMapCaptureCamera.depth = -100f;
            _miniMapCaptureCamera.cullingMask = ResolveMiniMapCameraMask();
            _miniMapCaptureCamera.targetTexture = _miniMapCaptureBackTexture;
        }

        /// <summary>
        /// Creates and allocates a square ARGB32 render texture with a 16-bit depth buffer, no
        /// mipmaps and no multisampling. Create allocates it on the GPU at once, rather than on
        /// first use.
        /// </summary>
        private static RenderTexture CreateMiniMapRenderTexture(int resolution, string name)
        {
            var texture = new RenderTexture(resolution, resolution, 16, RenderTextureFormat.ARGB32)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                autoGenerateMips = false,
                antiAliasing = 1,
            };
            texture.Create();
            return texture;
        }

        /// <summary>
        /// Starts from -1, every layer bit set, and clears the bit of each named layer that exists.
        /// For example, if "UI" resolves to layer 5, mask &amp;= ~(1 &lt;&lt; 5) removes only bit
        /// 5. Names the project does not define return -1 and are skipped, so they change nothing.
        /// </summary>
        private static int ResolveMiniMapCameraMask()
        {
            var mask = -1;
            foreach (var name in new[] { "UI", "Ignore Raycast", "Player", "PlayerOnly", "Avatar", "Hand" })
            {
                var layer = LayerMask.NameToLayer(name);
                if (layer >= 0)
                    mask &= ~(1 << layer);
            }
            return mask;
        }

        /// <summary>
        /// Turns off every enabled renderer under each peer's rig and records the ones it turned
        /// off. It starts by restoring the previous batch, so repeated calls never leave renderers
        /// hidden from an earlier call. Each call must be followed by
        /// RestoreMiniMapPlayerRenderers, or those rigs stay invisible.
        /// </summary>
        private void SuppressMiniMapPlayerRenderers()
        {
            RestoreMiniMapPlayerRenderers();
            foreach (var peer in _miniMapPeers)
            {
                var root = peer.RigRoot;
                if (root == null) continue;
                Renderer[] renderers;
                // The true argument includes inactive children. A rig whose lookup throws is
                // skipped, so other peers are still processed.
                try { renderers = root.GetComponentsInChildren<Renderer>(true); }
                catch { continue; }
                foreach (var renderer in renderers)
                {
                    // Renderers already disabled are left alone and not recorded, so a restore
                    // never enables something that was off beforehand. The Contains check stops a
                    // renderer shared by two rigs from being recorded twice.
                    if (renderer == null || !renderer.enabled || _miniMapSuppressedRenderers.Contains(renderer))
                        continue;
                    renderer.enabled = false;
                    _miniMapSuppressedRenderers.Add(renderer);
                }
            }
        }

        /// <summary>
        /// Re-enables only the renderers recorded by the last suppress. A failure on one renderer
        /// is swallowed so the rest are still restored. The list is cleared whatever happens.
        /// </summary>
        private void RestoreMiniMapPlayerRenderers()
        {
            foreach (var renderer in _miniMapSuppressedRenderers)
            {
                try { if (renderer != null) renderer.enabled = true; }
                catch { }
            }
            _miniMapSuppressedRenderers.Clear();
        }

        /// <summary>
        /// Sets the layer on root and then, depth first, on every descendant. It is called after
        /// all children are built so none is missed.
        /// </summary>
        private static void SetMiniMapLayer(Transform root, int layer)
        {
            root.gameObject.layer = layer;
            for (var i = 0; i < root.childCount; i++) SetMiniMapLayer(root.GetChild(i), layer);
        }

        /// <summary>
        /// Creates the spawnables page: mode, search, favorite and close buttons, a preview
        /// silhouette with name, details, position and status texts, and previous/next arrows. It
        /// also adds spawn-ahead, spawn-in-hand, delete-mode and rotate actions, then hides the
        /// page.
        /// </summary>
        private void BuildSpawnablesPage()
        {
            if (_browser == null || _canvasRoot == null)
                return;

            _spawnablesPage = new GameObject("QuavaDorOS Spawnables App");
            _spawnablesPage.transform.SetParent(_canvasRoot.transform, false);
            CreateImage(_spawnablesPage.transform, "Spawnables Glass", new TabletRect(0f, 0f, 300f, 188f),
                new Color(0.005f, 0.026f, 0.038f, 0.96f));
            CreateText(_spawnablesPage.transform, "SPAWNABLES", new TabletRect(-5f, 78f, 86f, 22f),
                16f, Color.white, TextAlignmentOptions.MidlineLeft, FontStyles.Bold);
            CreateButton(_browser, _spawnablesPage.transform, "HOME", new Vector3(-0.128f, 0.078f, 0.008f),
                new Vector3(0.044f, 0.024f, 0.014f), DimCyan, ShowHub, 8f);
            // The mode button starts labelled "ALL" and is stored so CycleSpawnableMode can update
            // its label.
            _spawnableModeButton = CreateButton(_browser, _spawnablesPage.transform, "ALL", new Vector3(-0.083f, 0.078f, 0.008f),
                new Vector3(0.040f, 0.024f, 0.014f), DimCyan, CycleSpawnableMode, 7f);
            CreateButton(_browser, _spawnablesPage.transform, "SEARCH", new Vector3(0.050f, 0.078f, 0.008f),
                new Vector3(0.050f, 0.024f, 0.014f), DimCyan, OpenSpawnableKeyboard, 7f);
            CreateButton(_browser, _spawnablesPage.transform, "X", new Vector3(0.135f, 0.078f, 0.008f),
                new Vector3(0.026f, 0.024f, 0.014f), Red, Close, 15f);
            // The FAV button is created last in the header but sits at x 0.098, between SEARCH
            // (0.050) and X (0.135).
            _spawnableFavoriteButton = CreateButton(_browser, _spawnablesPage.transform, "FAV",
                new Vector3(0.098f, 0.078f, 0.008f), new Vector3(0.030f, 0.024f, 0.014f),
                new Color(0.34f, 0.25f, 0.05f), ToggleSpawnableFavorite, 7f);

            // The preview is a silhouette placed at x -0.07, scaled to 70%, left of the text
            // column centred at x 54 (0.054).
            _spawnablePreview = CreateSilhouette(_spawnablesPage.transform);
            _spawnablePreview.name = "Safe Native Spawn Preview";
            _spawnablePreview.transform.localPosition = new Vector3(-0.07f, 0.005f, 0.010f);
            _spawnablePreview.transform.localScale = Vector3.one * 0.70f;
            _spawnableName = CreateText(_spawnablesPage.transform, "Scanning installed crates…",
                new TabletRect(54f, 42f, 132f, 32f), 13f, Color.white, TextAlignmentOptions.Center,
                FontStyles.Bold);
            _spawnableDetails = CreateText(_spawnablesPage.transform, string.Empty,
                new TabletRect(54f, 5f, 132f, 34f), 9f, Cyan, TextAlignmentOptions.Center);
            _spawnablePosition = CreateText(_spawnablesPage.transform, "0 / 0",
                new TabletRect(54f, -23f, 90f, 16f), 9f, Cyan, TextAlignmentOptions.Center,
                FontStyles.Bold);
            _spawnableStatus = CreateText(_spawnablesPage.transform, "Safe preview only • confirm to spawn",
                new TabletRect(0f, -72f, 250f, 13f), 8f, new Color(0.70f, 0.82f, 0.88f),
                TextAlignmentOptions.Center);

            CreateButton(_browser, _spawnablesPage.transform, "<", new Vector3(-0.135f, 0.005f, 0.008f),
                new Vector3(0.030f, 0.038f, 0.014f), DimCyan, () => MoveSpawnable(-1), 18f);
            CreateButton(_browser, _spawnablesPage.transform, ">", new Vector3(0.135f, 0.005f, 0.008f),
                new Vector3(0.030f, 0.038f, 0.014f), DimCyan, () => MoveSpawnable(1), 18f);
            // The main action button is stored, so its "POINT" label can be changed. It triggers
            // SpawnSelectedAhead.
            _spawnActionButton = CreateButton(_browser, _spawnablesPage.transform, "POINT",
                new Vector3(0.025f, -0.048f, 0.008f), new Vector3(0.068f, 0.030f, 0.014f), Green,
                SpawnSelectedAhead, 10f);
            CreateButton(_browser, _spawnablesPage.transform, "IN HAND", new Vector3(0.102f, -0.048f, 0.008f),
                new Vector3(0.048f, 0.030f, 0.014f), new Color(0.35f, 0.24f, 0.06f), SpawnSelectedInHand, 8f);
            _spawnDeleteButton = CreateButton(_browser, _spawnablesPage.transform, "DELETE", new Vector3(-0.108f, -0.048f, 0.008f),
                new Vector3(0.056f, 0.026f, 0.014f), Red, ToggleSpawnDelete, 7f);
            // Each ROT press passes a fixed 15 and 0 to AdjustSpawnPlacement.
            CreateButton(_browser, _spawnablesPage.transform, "ROT", new Vector3(-0.060f, -0.048f, 0.008f),
                new Vector3(0.035f, 0.026f, 0.014f), DimCyan, () => AdjustSpawnPlacement(15f, 0f), 7f);
            _spawnablesPage.SetActive(false);
        }

        /// <summary>
        /// Creates a notification page with a single multi-line text area, HOME and close buttons,
        /// and a DOWNLOADS button that opens the downloads page. The page is then hidden.
        /// </summary>
        private void BuildNotificationCenter()
        {
            if (_browser == null || _canvasRoot == null) return;
            _notificationsPage = new GameObject("QuavaDorOS Notification Center");
            _notificationsPage.transform.SetParent(_canvasRoot.transform, false);
            CreateImage(_notificationsPage.transform, "Notification Glass", new TabletRect(0f, 0f, 250f, 160f),
                new Color(0.005f, 0.026f, 0.040f, 0.97f));
            CreateText(_notificationsPage.transform, "NOTIFICATIONS", new TabletRect(0f, 61f, 120f, 22f),
                15f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
            _notificationText = CreateText(_notificationsPage.transform, "System ready",
                new TabletRect(0f, 3f, 210f, 80f), 10f, Cyan, TextAlignmentOptions.Center);
            CreateButton(_browser, _notificationsPage.transform, "HOME", new Vector3(-0.087f, 0.061f, 0.008f),
                new Vector3(0.044f, 0.023f, 0.014f), DimCyan, ShowHub, 8f);
            CreateButton(_browser, _notificationsPage.transform, "DOWNLOADS", new Vector3(0f, -0.060f, 0.008f),
                new Vector3(0.082f, 0.026f, 0.014f), new Color(0.35f, 0.22f, 0.04f), ShowDownloadsPage, 8f);
            CreateButton(_browser, _notificationsPage.transform, "X", new Vector3(0.087f, 0.061f, 0.008f),
                new Vector3(0.026f, 0.023f, 0.014f), Red, Close, 14f);
            _notificationsPage.SetActive(false);
        }

        /// <summary>
        /// Shows the mod-app page, zeroes the next-scan time and forces a full refresh with
        /// RefreshCodeMods(true), so the list is rebuilt on every open.
        /// </summary>
        private void ShowCodeModsPage()
        {
            ShowWristOsPage(_codeModsPage, AvatarBrowserViewState.CodeMods);
            _nextLoadedCodeModScan = 0f;
            RefreshCodeMods(true);
            _log.Msg("QuavaDorOS Mod Apps opened.");
        }
        private void ShowMiniMapPage()
        {
            // Zeroing the refresh, render and recovery schedules and clearing the diagnostic and
            // recovering flags means each open starts with no delay carried over from an earlier
            // session.
            ShowWristOsPage(_miniMapPage, AvatarBrowserViewState.MiniMap);
            _nextMiniMapPeerRefresh = 0f;
            _nextMiniMapOverlayRender = 0f;
            _nextMiniMapOverlayRecovery = 0f;
            _miniMapOverlayDiagnosticLogged = false;
            _miniMapOverlayRecovering = false;
            // The overlay is recreated if missing, rebound to the current viewport and cleared, so
            // peer markers from the last time the page was open are not shown. If the viewport was
            // never built, the overlay is left untouched.
            if (_miniMapViewport != null)
            {
                if (_miniMapPeerOverlay == null) _miniMapPeerOverlay = new MiniMapPeerOverlay();
                _miniMapPeerOverlay.Bind(_miniMapViewport);
                _miniMapPeerOverlay.Clear();
            }
            // -1 is not a degree the heading can read, so the stored last value cannot equal the
            // next reading. The heading label is therefore rewritten after reopening.
            _lastMiniMapDegree = -1;
            RefreshMiniMapLabels();
            _log.Msg("QuavaDorOS Mini Map app opened.");
        }
        private void ShowSpawnablesPage()
        {
            ShowWristOsPage(_spawnablesPage, AvatarBrowserViewState.Spawnables);
            RefreshSpawnables(true);
            _log.Msg("QuavaDorOS Spawnables app opened.");
        }

        private void ShowNotificationCenter()
        {
            // The router's "notifications" drawer is opened before the page is shown. The text is
            // refreshed after, so it is current once visible.
            _osRouter.OpenDrawer("notifications");
            ShowWristOsPage(_notificationsPage, AvatarBrowserViewState.Notifications);
            RefreshNotificationCenter();
        }

        /// <summary>
        /// Returns from options to the hub when the options were opened from it, otherwise to the
        /// scope page.
        /// </summary>
        private void BackFromOptions()
        {
            if (_optionsReturnToHub)
            {
                // The flag is cleared before leaving, so it applies to one return only. A later
                // back press without the flag set goes to ShowScopePage.
                _optionsReturnToHub = false;
                ShowHub();
                return;
            }
            ShowScopePage();
        }
    }
}
