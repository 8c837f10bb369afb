/*
 * Describes button icons as short lists of vector primitives (lines, rings, discs and boxes) and
 * tests whether a point falls inside one of them. It also paints and caches two circular mini-map
 * sprites and builds the hidden portal and Fusion server pages on the tablet canvas. Icon geometry
 * sits in coordinates centred on the origin, and IconContains works with DistanceToSegment to
 * decide coverage for a single primitive. Both generated textures go into _buttonIconTextures and
 * their sprites are kept in fields, so DisposeButtonIconSprites can destroy everything and reset
 * the caches. The page builders need _browser and _canvasRoot, create each page inactive, and
 * BuildPortalsPage also builds the levels and Fusion server pages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Utilities;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using TeldeTec.Interaction;
namespace TeldeTec.Mod
{
    internal sealed partial class TeldeTecAvatarBrowser : IDisposable
    {
        /// <summary>
        /// Returns the primitives for one icon kind, centred on the origin with most coordinates
        /// within ±0.72; the Avatar box reaches down to -0.855. Any kind not listed yields an empty
        /// array, so an unknown kind produces no shapes rather than an exception.
        /// </summary>
        static IReadOnlyList<IconPrimitive> IconShapes(ButtonIconKind kind)
        {
            return kind switch
            {
                ButtonIconKind.Back => new[] { Line(0.45f, 0.52f, -0.35f, 0f), Line(-0.35f, 0f, 0.45f, -0.52f) },
                ButtonIconKind.Forward => new[] { Line(-0.45f, 0.52f, 0.35f, 0f), Line(0.35f, 0f, -0.45f, -0.52f) },
                ButtonIconKind.Close => new[] { Line(-0.48f, 0.48f, 0.48f, -0.48f), Line(0.48f, 0.48f, -0.48f, -0.48f) },
                ButtonIconKind.Search => new[] { Ring(-0.12f, 0.12f, 0.44f, 0.095f), Line(0.2f, -0.2f, 0.58f, -0.58f, 0.12f) },
                ButtonIconKind.Settings => new[] { Ring(0f, 0f, 0.30f, 0.11f), Ring(0f, 0f, 0.58f, 0.10f), Line(0f, 0.48f, 0f, 0.72f), Line(0f, -0.48f, 0f, -0.72f), Line(0.48f, 0f, 0.72f, 0f), Line(-0.48f, 0f, -0.72f, 0f), Line(0.34f, 0.34f, 0.51f, 0.51f), Line(-0.34f, 0.34f, -0.51f, 0.51f), Line(0.34f, -0.34f, 0.51f, -0.51f), Line(-0.34f, -0.34f, -0.51f, -0.51f) },
                ButtonIconKind.Download => new[] { Line(0f, 0.62f, 0f, -0.24f), Line(-0.34f, 0.08f, 0f, -0.28f), Line(0f, -0.28f, 0.34f, 0.08f), Line(-0.54f, -0.58f, 0.54f, -0.58f) },
                ButtonIconKind.Avatar => new[] { Disc(0f, 0.34f, 0.24f), Ring(0f, -0.42f, 0.48f, 0.16f), Box(0f, -0.68f, 1f, 0.35f) },
                ButtonIconKind.Equip => new[] { Disc(-0.28f, 0.34f, 0.20f), Ring(-0.28f, -0.36f, 0.40f, 0.14f), Line(0.10f, -0.10f, 0.32f, -0.34f, 0.12f), Line(0.32f, -0.34f, 0.68f, 0.30f, 0.12f) },
                ButtonIconKind.Apps => new[] { Box(-0.32f, 0.32f, 0.42f, 0.42f), Box(0.32f, 0.32f, 0.42f, 0.42f), Box(-0.32f, -0.32f, 0.42f, 0.42f), Box(0.32f, -0.32f, 0.42f, 0.42f) },
                ButtonIconKind.Map => new[] { Line(-0.58f, 0.48f, -0.20f, 0.12f), Line(-0.20f, 0.12f, 0.18f, 0.34f), Line(0.18f, 0.34f, 0.58f, -0.48f), Disc(-0.58f, 0.48f, 0.14f), Disc(0.58f, -0.48f, 0.14f) },
                ButtonIconKind.Compass => new[] { Ring(0f, 0f, 0.67f, 0.095f), Line(-0.20f, -0.44f, 0.20f, 0.44f, 0.15f), Disc(0.20f, 0.44f, 0.13f) },
                ButtonIconKind.Portal => new[] { Ring(0f, 0f, 0.65f, 0.11f), Ring(0f, 0f, 0.42f, 0.065f), Line(-0.18f, -0.36f, 0.22f, 0.38f, 0.07f) },
                ButtonIconKind.Fusion => new[] { Ring(-0.18f, 0f, 0.42f, 0.12f), Ring(0.18f, 0f, 0.42f, 0.12f), Disc(0f, 0f, 0.12f) },
                ButtonIconKind.Players => new[] { Disc(-0.28f, 0.28f, 0.22f), Disc(0.30f, 0.22f, 0.18f), Ring(-0.28f, -0.42f, 0.40f, 0.14f), Ring(0.30f, -0.42f, 0.32f, 0.13f) },
                ButtonIconKind.Gamemode => new[] { Ring(0f, 0f, 0.64f, 0.09f), Disc(0f, 0f, 0.18f), Line(-0.56f, 0f, -0.25f, 0f), Line(0.25f, 0f, 0.56f, 0f), Line(0f, 0.25f, 0f, 0.56f), Line(0f, -0.25f, 0f, -0.56f) },
                ButtonIconKind.QuickJoin => new[] { Line(-0.62f, 0.25f, 0.05f, 0.25f), Line(0.05f, 0.25f, 0.58f, -0.20f), Line(0.58f, -0.20f, 0.18f, -0.20f), Line(0.18f, -0.20f, 0.18f, -0.58f) },
                ButtonIconKind.Home => new[] { Line(-0.62f, 0.02f, 0f, 0.6f), Line(0f, 0.6f, 0.62f, 0.02f), Line(-0.46f, 0.05f, -0.46f, -0.58f), Line(-0.46f, -0.58f, 0.46f, -0.58f), Line(0.46f, -0.58f, 0.46f, 0.05f) },
                ButtonIconKind.Refresh => new[] { Ring(0f, 0f, 0.56f, 0.1f), Line(0.26f, 0.5f, 0.62f, 0.52f), Line(0.62f, 0.52f, 0.54f, 0.18f) },
                ButtonIconKind.Delete => new[] { Line(-0.50f, 0.44f, 0.50f, 0.44f), Line(-0.25f, 0.62f, 0.25f, 0.62f), Line(-0.38f, 0.34f, -0.28f, -0.62f), Line(-0.28f, -0.62f, 0.28f, -0.62f), Line(0.28f, -0.62f, 0.38f, 0.34f) },
                ButtonIconKind.Join => new[] { Line(-0.60f, 0f, 0.46f, 0f), Line(0.10f, 0.42f, 0.52f, 0f), Line(0.52f, 0f, 0.10f, -0.42f) },
                _ => Array.Empty<IconPrimitive>()
            };

            // A disc needs only a centre and radius; IconContains never reads the second vector or
            // the stroke for this type.
            IconPrimitive Disc(float x, float y, float radius) =>
                new IconPrimitive(IconPrimitiveType.Disc, new Vector2(x, y), default(Vector2), radius, 0f);

            // A box stores its centre in A and its full width and height in B, and IconContains
            // halves B, so Box(0.32, 0.32, 0.42, 0.42) covers x and y from 0.11 to 0.53.
            IconPrimitive Box(float x, float y, float width, float height) =>
                new IconPrimitive(IconPrimitiveType.Box, new Vector2(x, y), new Vector2(width, height), 0f, 0f);
        }

        /// <summary>
        /// Tests one primitive at a time. Line and Ring treat Stroke as a half-width, so a ring of
        /// radius 0.44 with stroke 0.095 covers distances 0.345 to 0.535 from its centre. Unknown
        /// types never contain a point.
        /// </summary>
        static bool IconContains(IconPrimitive shape, Vector2 point) => shape.Type switch
        {
            IconPrimitiveType.Line =>
                DistanceToSegment(point, shape.A, shape.B) <= shape.Stroke,
            IconPrimitiveType.Ring =>
                Mathf.Abs(Vector2.Distance(point, shape.A) - shape.Radius) <= shape.Stroke,
            IconPrimitiveType.Disc =>
                Vector2.Distance(point, shape.A) <= shape.Radius,
            IconPrimitiveType.Box =>
                Mathf.Abs(point.x - shape.A.x) <= shape.B.x * .5f && Mathf.Abs(point.y - shape.A.y) <= shape.B.y * .5f,
            _ => false
        };

        /// <summary>
        /// Finds the nearest point on the segment by projecting onto it and clamping the projection
        /// to the two ends. For start (0,0), end (1,0) and point (2,1), the raw progress of 2
        /// clamps to 1, giving a distance of √2 to (1,0).
        /// </summary>
        static float DistanceToSegment(Vector2 point, Vector2 start, Vector2 end)
        {
            Vector2 segment = end - start;
            float lengthSquared = segment.sqrMagnitude;
            // Segments shorter than 0.01 count as a single point, which also avoids dividing by a
            // near-zero squared length.
            if (lengthSquared <= .0001f)
                return Vector2.Distance(point, start);
            float progress = Mathf.Clamp01(Vector2.Dot(point - start, segment) / lengthSquared);
            return Vector2.Distance(point, start + segment * progress);
        }

        /// <summary>
        /// Builds the sprite once and then returns the cached one. The 128 by 128 texture is pure
        /// white, with the notched ring near the edge held entirely in the alpha channel.
        /// </summary>
        Sprite GetMiniMapRingSprite()
        {
            if (_miniMapRingSprite != null) return _miniMapRingSprite;
            const int size = 128;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "QuavaDor Tactical Map Ring",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Maps pixel centres into the range -1 to 1, so pixel 0 gives -0.992 and pixel
                    // 127 gives 0.992.
                    float nx = ((x + .5f) / size) * 2f - 1f;
                    float ny = ((y + .5f) / size) * 2f - 1f;
                    float radius = Mathf.Sqrt(nx * nx + ny * ny);
                    // Alpha falls linearly from 1 at radius 0.93 to 0 at a distance of 0.026, so
                    // the band spans radius 0.904 to 0.956 and is transparent everywhere else.
                    float ringBand = Mathf.Clamp01(1f - Mathf.Abs(radius - .93f) / .026f);
                    float angle = Mathf.Atan2(ny, nx) * Mathf.Rad2Deg + 180f;
                    // Adding 180 shifts atan2's -180..180 range into 0..360, and repeating every
                    // 15 degrees splits the ring into 24 segments.
                    float segmentWave = Mathf.Repeat(angle, 15f);
                    // Within 1.1 degrees of each segment boundary the alpha drops to 15%, leaving
                    // a dim notch about 2.2 degrees wide between segments.
                    float gap = segmentWave > 1.1f && segmentWave < 13.9f ? 1f : .15f;
                    pixels[y * size + x] = new Color(1f, 1f, 1f, ringBand * gap);
                }
            }
            texture.SetPixels(pixels);
            // No mipmaps are built and the CPU-side copy is released, so the pixels can no longer
            // be read or changed after this call.
            texture.Apply(false, true);
            // Pixels per unit equal the texture size, so the sprite is one unit across with its
            // pivot at the centre.
            _miniMapRingSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(.5f, .5f), size);
            _miniMapRingSprite.name = "QuavaDor Tactical Ring";
            // Registering the texture lets DisposeButtonIconSprites destroy it together with the
            // sprite.
            _buttonIconTextures.Add(texture);
            return _miniMapRingSprite;
        }

        /// <summary>
        /// Cached in the same way as the ring sprite. It produces a white disc whose alpha is 1
        /// inside the circle and 0 in the corners.
        /// </summary>
        Sprite GetMiniMapMaskSprite()
        {
            if (_miniMapMaskSprite != null) return _miniMapMaskSprite;
            const int size = 128;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "QuavaDor Circular Map Mask",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontUnloadUnusedAsset
            };
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float nx = ((x + 0.5f) / size) * 2f - 1f;
                    float ny = ((y + 0.5f) / size) * 2f - 1f;
                    float radius = Mathf.Sqrt(nx * nx + ny * ny);
                    // Multiplying by half the size (64) converts the distance from the edge into
                    // pixels, because one pixel spans 2/128 of the normalised range. Alpha
                    // therefore fades over the last pixel before radius 1; for example, radius
                    // 0.992 gives about 0.51, and radii past 1 clamp to 0.
                    float alpha = Mathf.Clamp01((1f - radius) * size * 0.5f);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            _miniMapMaskSprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(.5f, .5f), size);
            _miniMapMaskSprite.name = "QuavaDor Circular Map Mask";
            _buttonIconTextures.Add(texture);
            return _miniMapMaskSprite;
        }

        /// <summary>
        /// Each destroy is wrapped on its own so that one failure does not stop the rest. The ring
        /// and mask sprites are destroyed explicitly because they live in fields, not in
        /// _buttonIconSprites, while their textures are covered by the _buttonIconTextures loop.
        /// </summary>
        void DisposeButtonIconSprites()
        {
            try { if (_miniMapRingSprite != null) UnityEngine.Object.Destroy(_miniMapRingSprite); } catch { }
            try { if (_miniMapMaskSprite != null) UnityEngine.Object.Destroy(_miniMapMaskSprite); } catch { }
            foreach (Sprite sprite in _buttonIconSprites.Values)
                try { if (sprite != null) UnityEngine.Object.Destroy(sprite); } catch { }
            foreach (Texture2D texture in _buttonIconTextures)
                try { if (texture != null) UnityEngine.Object.Destroy(texture); } catch { }
            // Clearing the collections and nulling the cached fields makes the next
            // GetMiniMapRingSprite or GetMiniMapMaskSprite call build a fresh texture instead of
            // returning a destroyed object.
            _buttonIconSprites.Clear();
            _buttonIconTextures.Clear();
            _miniMapRingSprite = null;
            _miniMapMaskSprite = null;
        }

        /// <summary>
        /// Creates the portals page under the canvas root and stores its mode text, status text and
        /// action buttons in fields. It leaves the page inactive, then builds the levels and Fusion
        /// server pages that its MAPS and FUSION SERVERS buttons open.
        /// </summary>
        void BuildPortalsPage()
        {
            // Without the browser or the canvas nothing is built, and that includes the two
            // sub-pages built at the end of this method.
            if (_browser == null || _canvasRoot == null) return;

            _portalsPage = new GameObject("QuavaDorOS Portals App");
            _portalsPage.transform.SetParent(_canvasRoot.transform, false);
            CreateImage(_portalsPage.transform, "Portal Glass", new TabletRect(0f, 0f, 258f, 174f), new Color(0.004f, 0.025f, 0.040f, 0.96f));
            CreateText(_portalsPage.transform, "PORTALS", new TabletRect(0f, 66f, 112f, 24f), 17f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
            _portalModeText = CreateText(_portalsPage.transform, "POINT WITH CONTROLLER  •  TRIGGER TO PLACE", new TabletRect(0f, 42f, 230f, 14f), 8f, Cyan, TextAlignmentOptions.Center, FontStyles.Bold);

            _portalLocalButton = CreateButton(_browser, _portalsPage.transform, "LOCAL LINK", new Vector3(-0.061f, 0.010f, 0.008f), new Vector3(0.098f, 0.036f, 0.014f), DimCyan, BeginLocalPortalPlacement, 10f);
            _portalWorldButton = CreateButton(_browser, _portalsPage.transform, "WORLD GATE", new Vector3(0.061f, 0.010f, 0.008f), new Vector3(0.098f, 0.036f, 0.014f), new Color(0.08f, 0.35f, 0.45f, 1f), BeginWorldPortalPlacement, 10f);
            _portalRemoveButton = CreateButton(_browser, _portalsPage.transform, "REMOVE PORTAL", new Vector3(0f, -0.030f, 0.008f), new Vector3(0.112f, 0.027f, 0.014f), Red, RemovePortal, 8f);
            _portalLevelsButton = CreateButton(_browser, _portalsPage.transform, "MAPS", new Vector3(-0.053f, -0.030f, 0.009f), new Vector3(0.088f, 0.027f, 0.014f), new Color(0.08f, 0.34f, 0.44f, 1f), ShowPortalLevelsPage, 8f);
            _portalServersButton = CreateButton(_browser, _portalsPage.transform, "FUSION SERVERS", new Vector3(0.053f, -0.030f, 0.009f), new Vector3(0.088f, 0.027f, 0.014f), new Color(0.19f, 0.28f, 0.48f, 1f), ShowFusionServersPage, 6.5f);
            // The status text starts with two lines of instructions, one for each placement button
            // above.
            _portalStatus = CreateText(_portalsPage.transform, "LOCAL LINK: place entrance, then exit\nWORLD GATE: choose LEVELS, then place", new TabletRect(0f, -62f, 230f, 34f), 8f, Cyan, TextAlignmentOptions.Center, FontStyles.Normal);

            CreateButton(_browser, _portalsPage.transform, "HOME", new Vector3(-0.102f, 0.068f, 0.008f), new Vector3(0.044f, 0.023f, 0.014f), DimCyan, ShowHub, 8f);
            CreateButton(_browser, _portalsPage.transform, "X", new Vector3(0.102f, 0.068f, 0.008f), new Vector3(0.026f, 0.023f, 0.014f), Red, Close, 14f);

            _portalsPage.SetActive(false);
            BuildPortalLevelsPage();
            BuildFusionServersPage();
        }

        /// <summary>
        /// Builds two inactive pages under the canvas root: a paged list with four fixed row slots,
        /// and a details page for a single lobby.
        /// </summary>
        void BuildFusionServersPage()
        {
            if (_browser == null || _canvasRoot == null) return;
            _fusionServersPage = new GameObject("QuavaDorOS Fusion Server Browser");
            _fusionServersPage.transform.SetParent(_canvasRoot.transform, false);
            CreateImage(_fusionServersPage.transform, "Server Glass", new TabletRect(0f, 0f, 320f, 216f), new Color(0.004f, 0.025f, 0.040f, 0.97f));
            CreateText(_fusionServersPage.transform, "FUSION SERVERS", new TabletRect(-37f, 88f, 120f, 22f), 14f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
            CreateButton(_browser, _fusionServersPage.transform, "BACK", new Vector3(-0.137f, 0.088f, 0.008f), new Vector3(0.044f, 0.023f, 0.014f), DimCyan, ShowFusionHomePage, 8f);
            CreateButton(_browser, _fusionServersPage.transform, "JOIN CODE", new Vector3(0.051f, 0.088f, 0.008f), new Vector3(0.052f, 0.023f, 0.014f), new Color(0.08f, 0.40f, 0.55f, 1f), OpenFusionServerCodeKeyboard, 6.5f);
            CreateButton(_browser, _fusionServersPage.transform, "REFRESH", new Vector3(0.103f, 0.088f, 0.008f), new Vector3(0.048f, 0.023f, 0.014f), DimCyan, RefreshFusionServers, 6.5f);
            CreateButton(_browser, _fusionServersPage.transform, "X", new Vector3(0.143f, 0.088f, 0.008f), new Vector3(0.024f, 0.023f, 0.014f), Red, Close, 14f);
            // Clearing first keeps list indices equal to slot numbers if the page is rebuilt.
            // SelectFusionServerRow receives the slot, and _fusionServerRowArtwork holds the
            // matching image at that same index.
            _fusionServerRows.Clear();
            _fusionServerRowArtwork.Clear();
            for (int slot = 0; slot < 4; slot++)
            {
                // The slot is copied on each iteration because a for-loop variable is shared
                // across iterations, so a lambda capturing slot directly would see 4 once the loop
                // ends.
                int capturedSlot = slot;
                // Rows step down by 0.037 from 0.052, giving centres at 0.052, 0.015, -0.022 and
                // -0.059.
                float slotOffset = 0.052f - slot * 0.037f;
                TouchButton row = CreateButton(_browser, _fusionServersPage.transform, string.Empty, new Vector3(0f, slotOffset, 0.008f), new Vector3(0.276f, 0.032f, 0.014f), new Color(0.025f, .16f, .22f, .96f), () => SelectFusionServerRow(capturedSlot), 7.5f);
                row.Label.alignment = TextAlignmentOptions.MidlineLeft;
                // The label is moved right to x 22 and narrowed to 218, which leaves the left end
                // of the 276-wide row free for the cover image at x -119.
                SetRect(row.Label.rectTransform, new TabletRect(22f, 0f, 218f, 27f));
                _fusionServerRows.Add(row);
                // TabletRect units are 1000 times the button offsets, so slot 0's offset of 0.052
                // puts its artwork at y 52, level with the row. Texture2D.whiteTexture is used
                // when _placeholderTexture is null.
                RawImage rowArtwork = CreateRawImage(_fusionServersPage.transform, $"Fusion Lobby {slot + 1} Cover", new TabletRect(-119f, slotOffset * 1000f, 34f, 26f), _placeholderTexture ?? Texture2D.whiteTexture, Color.white);
                // Excluded from UI raycasts, so the image itself cannot catch pointer hits over
                // the row.
                rowArtwork.raycastTarget = false;
                _fusionServerRowArtwork.Add(rowArtwork);
            }
            // PREV and NEXT pass -1 and +1 to MoveFusionServerPage; the position text below starts
            // at 1 / 1.
            CreateButton(_browser, _fusionServersPage.transform, "PREV", new Vector3(-0.118f, -0.091f, 0.008f), new Vector3(0.052f, 0.024f, 0.014f), DimCyan, () => MoveFusionServerPage(-1), 7f);
            CreateButton(_browser, _fusionServersPage.transform, "NEXT", new Vector3(0.118f, -0.091f, 0.008f), new Vector3(0.052f, 0.024f, 0.014f), DimCyan, () => MoveFusionServerPage(1), 7f);
            _fusionServerListPosition = CreateText(_fusionServersPage.transform, "1 / 1", new TabletRect(0f, -91f, 68f, 16f), 8f, Cyan, TextAlignmentOptions.Center, FontStyles.Bold);
            _fusionServerListStatus = CreateText(_fusionServersPage.transform, "Searching public Fusion lobbies…", new TabletRect(0f, -72f, 260f, 15f), 7f, Color.white, TextAlignmentOptions.Center, FontStyles.Normal);
            _fusionServersPage.SetActive(false);

            // The details page is a separate sibling object under the canvas root, not a child of
            // the list page, and it also starts inactive.
            _fusionServerDetailsPage = new GameObject("QuavaDorOS Fusion Server Details");
            _fusionServerDetailsPage.transform.SetParent(_canvasRoot.transform, false);
            CreateImage(_fusionServerDetailsPage.transform, "Lobby Details Glass", new TabletRect(0f, 0f, 320f, 216f), new Color(0.004f, 0.025f, 0.040f, 0.98f));
            CreateButton(_browser, _fusionServerDetailsPage.transform, "SERVERS", new Vector3(-0.130f, 0.088f, 0.008f), new Vector3(0.058f, 0.023f, 0.014f), DimCyan, ShowFusionServersPage, 7f);
            CreateText(_fusionServerDetailsPage.transform, "LOBBY DETAILS", new TabletRect(0f, 88f, 150f, 22f), 13f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
            CreateButton(_browser, _fusionServerDetailsPage.transform, "X", new Vector3(0.143f, 0.088f, 0.008f), new Vector3(0.024f, 0.023f, 0.014f), Red, Close, 14f);
            // This darker well is 8 units larger than the cover image drawn over it, so it frames
            // the cover by 4 units on each side.
            CreateImage(_fusionServerDetailsPage.transform, "Fusion Lobby Cover Well", new TabletRect(-85f, 29f, 112f, 92f), new Color(0.006f, .055f, .075f, .98f));
            _fusionServerArtwork = CreateRawImage(_fusionServerDetailsPage.transform, "Fusion Lobby Cover", new TabletRect(-85f, 29f, 104f, 84f), _placeholderTexture ?? Texture2D.whiteTexture, Color.white);
            _fusionServerArtwork.raycastTarget = false;
            _fusionServerName = CreateText(_fusionServerDetailsPage.transform, "Fusion Lobby", new TabletRect(46f, 58f, 132f, 30f), 12f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
            _fusionServerDetails = CreateText(_fusionServerDetailsPage.transform, string.Empty, new TabletRect(46f, 18f, 132f, 48f), 7.5f, Cyan, TextAlignmentOptions.Center, FontStyles.Normal);
            _fusionServerDescription = CreateText(_fusionServerDetailsPage.transform, "No description", new TabletRect(0f, -31f, 278f, 35f), 7f, Color.white, TextAlignmentOptions.Center, FontStyles.Normal);
            _fusionServerMembers = CreateText(_fusionServerDetailsPage.transform, string.Empty, new TabletRect(0f, -55f, 278f, 18f), 6.5f, Cyan, TextAlignmentOptions.Center, FontStyles.Normal);
            _fusionServerPosition = CreateText(_fusionServerDetailsPage.transform, "0 / 0", new TabletRect(0f, -72f, 80f, 13f), 7f, Cyan, TextAlignmentOptions.Center, FontStyles.Bold);
            _fusionServerStatus = CreateText(_fusionServerDetailsPage.transform, "Choose an action", new TabletRect(0f, -87f, 120f, 13f), 6.5f, Color.white, TextAlignmentOptions.Center, FontStyles.Normal);
            // The join and action buttons are stored in fields, while the PLAYERS button created
            // below is not kept.
            _fusionServerJoinButton = CreateButton(_browser, _fusionServerDetailsPage.transform, "JOIN", new Vector3(-0.102f, -0.101f, 0.008f), new Vector3(0.083f, 0.027f, 0.014f), Green, JoinSelectedFusionServer, 8f);
            _fusionServerActionButton = CreateButton(_browser, _fusionServerDetailsPage.transform, "PORTAL", new Vector3(0f, -0.101f, 0.008f), new Vector3(0.083f, 0.027f, 0.014f), new Color(0.08f, 0.40f, 0.55f, 1f), BeginFusionServerPortalPlacement, 7.5f);
            CreateButton(_browser, _fusionServerDetailsPage.transform, "PLAYERS", new Vector3(0.102f, -0.101f, 0.008f), new Vector3(0.083f, 0.027f, 0.014f), new Color(0.14f, 0.31f, 0.50f, 1f), ShowSelectedFusionPlayers, 7f);
            _fusionServerDetailsPage.SetActive(false);
        }

    }
}
