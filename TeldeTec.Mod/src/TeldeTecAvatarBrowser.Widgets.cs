/*
 * Holds helpers for the wrist tablet: leaving the on-screen keyboard, paging through avatar
 * entries, keeping the hologram carousel and detached preview in step with the selection, and
 * building UI widgets in code. Navigation selects by identity string rather than by index, so
 * _entries, _selectedIdentity and _carouselIdentity must agree when a page refreshes. Widgets are
 * placed on world-space canvases scaled by 0.001, so tablet units are thousandths of a parent
 * unit. CreateButton multiplies world centers and sizes by 1000 for its visuals, PixelCenter and
 * PixelSize divide by 1000, and every button is added to _buttons.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppTMPro;
using MelonLoader;
using System.Collections.Concurrent;
using BoneLib;
using UnityEngine;
using UnityEngine.UI;
using TeldeTec.Avatars;
using TeldeTec.Interaction;
using TeldeTec.Persistence;
using System.Linq;
using UObject = UnityEngine.Object;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : IDisposable
{
    /// <summary>
    /// Keyboard purposes for code mods, SDK text, spawnables, portal levels and Fusion server codes
    /// go back to their own pages without touching _viewState. Any other purpose restores the view
    /// state saved when the keyboard opened and picks the hub, the detail page or, failing both,
    /// the scope page.
    /// </summary>
    private void CancelKeyboard()
    {
        _keyboardPage?.SetActive(false);
        if (_wristKeyboardPurpose == WristKeyboardPurpose.CodeMods
            || _wristKeyboardPurpose == WristKeyboardPurpose.CodeModString
            || _wristKeyboardPurpose == WristKeyboardPurpose.SdkText)
        {
            ShowCodeModsPage();
            return;
        }
        if (_wristKeyboardPurpose == WristKeyboardPurpose.Spawnables)
        {
            ShowSpawnablesPage();
            return;
        }
        if (_wristKeyboardPurpose == WristKeyboardPurpose.PortalLevels)
        {
            ShowPortalLevelsPage();
            return;
        }
        if (_wristKeyboardPurpose == WristKeyboardPurpose.FusionServerCode)
        {
            ShowFusionServersPage();
            return;
        }
        // The view state must be restored before the Show call so that the page being drawn sees
        // the state it belongs to.
        _viewState = _viewStateBeforeKeyboard;
        if (_viewStateBeforeKeyboard == AvatarBrowserViewState.Hub)
        {
            ShowHub();
            return;
        }
        if (_viewStateBeforeKeyboard == AvatarBrowserViewState.Result)
        {
            ShowDetailPage();
            return;
        }
        ShowScopePage();
        // Only the scope-page fallback reaches this log line, because every earlier branch returns
        // first.
        _log.Msg("QuavaDor tablet keyboard cancelled.");
    }
    /// <summary>
    /// The cursor turns the direction into an index into _entries, and the selection is then stored
    /// as that entry's identity. An empty list does nothing. Any exception switches to the Error
    /// view and shows a retry message instead of propagating.
    /// </summary>
    private void MoveFocused(int direction)
    {
        if (_entries.Count == 0) return;
        try
        {
            // Clears any pending delete confirmation so it cannot carry over to the newly focused
            // avatar.
            ResetTrashConfirmation();
            int next = _cursor.Move(direction);
            _selectedIdentity = _entries[next].Identity;
            RefreshFocusedResult();
        }
        catch (Exception ex)
        {
            _viewState = AvatarBrowserViewState.Error;
            SetStatus("Could not change avatar. Try again.", Red);
            _log.Error($"Avatar paging failed: {ex}");
        }
    }
    /// <summary>
    /// Matches with case-sensitive string equality and returns null when the list is empty or no
    /// identity matches.
    /// </summary>
    private AvatarEntry? Selected() => _entries.FirstOrDefault(entry => entry.Identity == _selectedIdentity);

    /// <summary>
    /// Builds a key for what the carousel shows and returns early when it equals _carouselIdentity,
    /// so repeated refreshes do not look up avatars again. With no selection or fewer than two
    /// entries, the key is the selected identity alone and both side slots are cleared. Otherwise
    /// the key is "previous|selected|next". For example, with entries A, B and C and B selected,
    /// the key is "A|B|C".
    /// </summary>
    private void RefreshHologramCarousel(AvatarEntry? selected)
    {
        if (_hologramCarousel is null) return;
        var selectedIdentity = selected?.Identity ?? string.Empty;
        if (selected is null || _entries.Count < 2)
        {
            if (string.Equals(_carouselIdentity, selectedIdentity, StringComparison.OrdinalIgnoreCase)) return;
            _carouselIdentity = selectedIdentity;
            _hologramProjection?.SetSelection(selectedIdentity);
            // This path falls back to Full when there is no projection. The populated path below
            // uses Balanced under constrained rendering.
            _hologramCarousel.SetSelection(null, null, _hologramProjection?.PerformanceTier
                ?? HoloPerformanceTier.Full, false, false);
            return;
        }

        // IndexOf returns 0 for an unknown identity, so the neighbours are then taken around the
        // first entry.
        var selectedIndex = IndexOf(selectedIdentity);
        var previousEntry = _entries[HologramCarouselPresentation.Wrap(selectedIndex - 1, _entries.Count)];
        var nextEntry = _entries[HologramCarouselPresentation.Wrap(selectedIndex + 1, _entries.Count)];
        var adjacentIdentity = $"{previousEntry.Identity}|{selectedIdentity}|{nextEntry.Identity}";
        if (string.Equals(_carouselIdentity, adjacentIdentity, StringComparison.OrdinalIgnoreCase)) return;
        _carouselIdentity = adjacentIdentity;
        _hologramProjection?.SetSelection(selectedIdentity);
        // A blank barcode skips the runtime lookup and leaves that side slot empty.
        var previousAvatar = string.IsNullOrWhiteSpace(previousEntry.Barcode) ? null : _runtime.FindAvatar(previousEntry.Barcode);
        var nextAvatar = string.IsNullOrWhiteSpace(nextEntry.Barcode) ? null : _runtime.FindAvatar(nextEntry.Barcode);
        _hologramCarousel.SetSelection(previousAvatar, nextAvatar,
            _hologramProjection?.PerformanceTier ?? (_constrainedRendering ? HoloPerformanceTier.Balanced : HoloPerformanceTier.Full),
            true, true);
    }
    /// <summary>
    /// Does a linear search that ignores case and returns 0 both when nothing matches and when the
    /// list is empty. Callers therefore cannot tell "first entry" apart from "not found".
    /// </summary>
    private int IndexOf(string identity)
    {
        for (var i = 0; i < _entries.Count; i++)
            if (string.Equals(_entries[i].Identity, identity, StringComparison.OrdinalIgnoreCase)) return i;
        return 0;
    }
    /// <summary>
    /// The offset is in the root's local space, so the slot follows the wrist's position, rotation
    /// and scale. Without a root it returns the world origin.
    /// </summary>
    private Vector3 PreviewSlot()
    {
        if (_root == null) return Vector3.zero;
        return _root.transform.TransformPoint(new Vector3(0f, -0.006f, -0.03f));
    }

    /// <summary>
    /// Places the point below the head and slightly ahead of it, both scaled by menu size. At a
    /// scale of 1 it is 0.34 below and 0.05 along the head's forward direction, so tilting the head
    /// moves the point. It returns the origin when there is no head.
    /// </summary>
    private static Vector3 ChestPosition()
    {
        if (Player.Head == null) return Vector3.zero;
        var uiScale = AvatarUiScaleMath.ResolveMenuScale(CurrentPlayerHeight());
        return Player.Head.position - Vector3.up * (0.34f * uiScale) + Player.Head.forward * (0.05f * uiScale);
    }

    /// <summary>
    /// The base radius is multiplied by the user's equip-zone scale and by the height-based menu
    /// scale. For example, a zone scale of 1.5 and a menu scale of 1 give 1.5 × ChestRadius.
    /// </summary>
    private float ChestInteractionRadius()
    {
        return ChestRadius * _preferences.EquipZoneScale
            * AvatarUiScaleMath.ResolveMenuScale(CurrentPlayerHeight());
    }

    /// <summary>
    /// Scale is set before the position and rotation, so the preview appears at its final size on
    /// the same frame it snaps to the slot.
    /// </summary>
    private void PlacePreviewImmediately()
    {
        if (_previewShell == null || _root == null) return;
        UpdateDetachedPreviewScale();
        _previewShell.transform.SetPositionAndRotation(PreviewSlot(), _root.transform.rotation);
    }

    /// <summary>
    /// Uses the absolute x of the wrist's lossy scale so that a mirrored wrist does not flip the
    /// preview. While hologram effects are on and the preview is neither held nor returning, the
    /// size grows with the projection's center progress. For example, a progress of 0.5 gives
    /// Lerp(0.08, 1, 0.5) = 0.54 of the full content scale. A missing projection counts as a
    /// progress of 1.
    /// </summary>
    private void UpdateDetachedPreviewScale()
    {
        if (_previewShell == null || _root == null) return;
        var wristScale = Mathf.Abs(_root.transform.lossyScale.x);
        var holoProgress = !_preferences.HologramEffects || _previewHeld || _previewReturning
            ? 1f
            : Mathf.Lerp(0.08f, 1f, _hologramProjection?.CenterAvatarProgress ?? 1f);
        var contentScale = AvatarUiScaleMath.ResolveDetachedContentScale(wristScale) * holoProgress;
        _previewShell.transform.localScale = Vector3.one * contentScale;
    }

    /// <summary>
    /// Destroys the preview model and every mesh recorded as owned by it, empties that list, and
    /// shows the fallback object again so the shell is never blank.
    /// </summary>
    private void ClearPreviewModel()
    {
        if (_previewModel != null) UObject.Destroy(_previewModel);
        _previewModel = null;
        foreach (var mesh in _ownedPreviewMeshes)
            if (mesh != null) UObject.Destroy(mesh);
        _ownedPreviewMeshes.Clear();
        if (_previewFallback != null) _previewFallback.SetActive(true);
    }

    /// <summary>
    /// Ends any drag first, with false, and then resets all preview tracking: the generation
    /// counter is bumped, both barcodes are emptied, the pending avatar is cleared, the ready flags
    /// are lowered and the source is set to Unavailable. Only after that is the model destroyed and
    /// the shell hidden.
    /// </summary>
    private void DeactivateAvatarPreview()
    {
        if (_previewHeld) EndPreviewDrag(false);
        _previewGeneration++;
        _loadedPreviewBarcode = string.Empty;
        _requestedPreviewBarcode = string.Empty;
        _pendingPreviewAvatar = null;
        _previewReady = false;
        _previewInteractionReady = false;
        _previewVisualSource = AvatarPreviewVisualSource.Unavailable;
        ClearPreviewModel();
        if (_previewShell != null) _previewShell.SetActive(false);
    }

    /// <summary>
    /// The label takes the exact color. Ruler graphics, including inactive children, only ever
    /// become Green, Red or DimCyan, and any other color maps to DimCyan.
    /// </summary>
    private void SetHeight(string value, Color color)
    {
        if (_heightText != null) { _heightText.text = value; _heightText.color = color; }
        if (_heightRuler == null) return;
        var graphics = _heightRuler.GetComponentsInChildren<Graphic>(true);
        foreach (var graphic in graphics) graphic.color = color == Green ? Green : color == Red ? Red : DimCyan;
    }

    /// <summary>
    /// Builds a simple figure from four primitives without colliders, in the parent's local units:
    /// a sphere head above a box body, and two legs offset by ±0.02 on x.
    /// </summary>
    private GameObject CreateSilhouette(Transform parent)
    {
        var root = new GameObject("Clean Avatar Silhouette"); root.transform.SetParent(parent, false);
        CreatePanel(root.transform, "Head", new Vector3(0f, .060f, 0f), new Vector3(.043f, .043f, .025f), Cyan, PrimitiveType.Sphere);
        CreatePanel(root.transform, "Body", new Vector3(0f, 0f, 0f), new Vector3(.070f, .080f, .028f), DimCyan, PrimitiveType.Cube);
        CreatePanel(root.transform, "Leg L", new Vector3(-.020f, -.065f, 0f), new Vector3(.022f, .060f, .020f), DimCyan, PrimitiveType.Cube);
        CreatePanel(root.transform, "Leg R", new Vector3(.020f, -.065f, 0f), new Vector3(.022f, .060f, .020f), DimCyan, PrimitiveType.Cube);
        return root;
    }

    /// <summary>
    /// Returns the button and keeps it in _buttons. Its touch half-extents are 55% of the width and
    /// 60% of the height, with a depth of at least 0.009, so the touch zone is slightly larger than
    /// the visual. For example, a size of (0.06, 0.02, 0.01) gives Half = (0.033, 0.012, 0.009),
    /// because 0.0065 is raised to 0.009.
    /// </summary>
    private TouchButton CreateButton(Transform space, Transform visualParent, string label, Vector3 center,
        Vector3 size, Color color, Action action, float fontSize, bool keyboardKey = false)
    {
        // The sign of z is forced negative so that the button always sits on the same side of the
        // panel, whichever sign the caller passes.
        center = new Vector3(center.x, center.y, -Mathf.Abs(center.z));
        var root = new GameObject("Button - " + label); root.transform.SetParent(visualParent, false);
        // Converts to canvas units. A center of (0.05, -0.02) with a size of 0.06 × 0.02 becomes
        // TabletRect(50, -20, 60, 20).
        var bounds = new TabletRect(center.x * 1000f, center.y * 1000f, size.x * 1000f, size.y * 1000f);
        var panel = root.AddComponent<Image>();
        if (_roundedSprite != null) { panel.sprite = _roundedSprite; panel.type = Image.Type.Sliced; }
        // The alpha is raised to at least 0.94, so even translucent input colors give a nearly
        // opaque button.
        panel.color = new Color(color.r, color.g, color.b, Mathf.Max(.94f, color.a)); panel.raycastTarget = false;
        SetRect(panel.rectTransform, bounds);
        // The outline color is the fill moved 45% toward white, at an alpha of 0.34.
        var outline = root.AddComponent<Outline>(); outline.effectColor = new Color(Mathf.Lerp(color.r, 1f, .45f), Mathf.Lerp(color.g, 1f, .45f), Mathf.Lerp(color.b, 1f, .45f), .34f); outline.effectDistance = new Vector2(1.1f, -1.1f); outline.useGraphicAlpha = true;
        CreateImage(root.transform, "Button Top Highlight", new TabletRect(0f, bounds.Height * .34f, Mathf.Max(4f, bounds.Width - 8f), Mathf.Clamp(bounds.Height * .1f, 1.2f, 2.2f)), new Color(1f, 1f, 1f, .11f)).raycastTarget = false;
        CreateImage(root.transform, "Button Lower Depth", new TabletRect(0f, -bounds.Height * .39f, Mathf.Max(4f, bounds.Width - 8f), Mathf.Clamp(bounds.Height * .08f, 1f, 1.8f)), new Color(0f, .020f, .035f, .32f)).raycastTarget = false;
        var icon = ResolveButtonIcon(label);
        var normalized = label.Trim().ToUpperInvariant();
        // Keyboard keys never count as icon-only, so a key labelled "X" or "<" keeps its text.
        bool iconOnly = !keyboardKey && normalized is "DL" or "SET" or "âš™" or "<" or ">" or "X" or "⚙";
        // A text-and-icon button needs a height of at least 18 and a width of at least 48. An
        // icon-only button needs only the height. For example, a 20 × 20 "<" shows its icon, while
        // a 40 × 20 "BACK" shows text alone.
        bool showIcon = icon != ButtonIconKind.None && bounds.Height >= 18f && (bounds.Width >= 48f || iconOnly);
        // When both text and icon are shown, the text box moves right by min(10, 10% of width) and
        // narrows by min(28, 30% of width). For a width of 100, the text sits at x = 10 and is 72
        // wide.
        var textBounds = showIcon && !iconOnly
            ? new TabletRect(Mathf.Min(10f, bounds.Width * .10f), 0f, bounds.Width - Mathf.Min(28f, bounds.Width * .30f), bounds.Height - 5f)
            : new TabletRect(0f, 0f, bounds.Width - 9f, bounds.Height - 5f);
        var text = CreateText(root.transform, iconOnly && showIcon ? string.Empty : label, textBounds, fontSize,
            new Color(.96f, .985f, 1f, 1f), TextAlignmentOptions.Center,
            FontStyles.Bold);
        text.outlineWidth = .08f; text.outlineColor = new Color32(0, 10, 18, 185);
        if (showIcon)
        {
            // Beside text, the icon sits in from the left edge by clamp(0.56 × height, 9, 14). For
            // a 100 × 20 button that is -50 + 11.2 = -38.8, and the icon size is clamp(8.4, 6.5,
            // 11) = 8.4.
            var iconX = iconOnly ? 0f : -bounds.Width * .5f + Mathf.Clamp(bounds.Height * .56f, 9f, 14f);
            CreateButtonIcon(root.transform, icon, iconX, 0f, Mathf.Clamp(bounds.Height * .42f, 6.5f, 11f),
                new Color(Mathf.Lerp(color.r, 1f, .62f), Mathf.Lerp(color.g, 1f, .62f), Mathf.Lerp(color.b, 1f, .62f), .96f));
        }
        var touchButton = new TouchButton { Space = space, Root = root, Panel = panel, Label = text,
            Center = center, Half = new Vector3(size.x * .55f, size.y * .6f, Mathf.Max(.009f, size.z * .65f)), Action = action };
        _buttons.Add(touchButton); return touchButton;
    }

    /// <summary>
    /// Checks run in order and the first match wins. For example, "EQUIP AVATAR" gives Equip,
    /// "DOWNLOAD MAP" gives Download, "PORTAL MAP" gives Map, and "JOIN FUSION" gives Fusion.
    /// "HOME" must match exactly, and DISCONNECT reuses the Close icon.
    /// </summary>
    private static ButtonIconKind ResolveButtonIcon(string label)
    {
        var normalized = label.Trim().ToUpperInvariant();
        if (normalized is "X" or "CLOSE") return ButtonIconKind.Close;
        if (normalized is "<" or "BACK" or "PREV" or "SERVERS") return ButtonIconKind.Back;
        if (normalized is ">" or "NEXT") return ButtonIconKind.Forward;
        if (normalized.Contains("SEARCH", StringComparison.Ordinal)
            || normalized.Contains("BROWSE", StringComparison.Ordinal)) return ButtonIconKind.Search;
        if (normalized.Contains("OPTION", StringComparison.Ordinal)
            || normalized.Contains("SETTING", StringComparison.Ordinal)
            || normalized is "SET" or "⚙" or "âš™") return ButtonIconKind.Settings;
        if (normalized is "DL" || normalized.Contains("DOWNLOAD", StringComparison.Ordinal)) return ButtonIconKind.Download;
        if (normalized.Contains("DELETE", StringComparison.Ordinal)
            || normalized.Contains("REMOVE", StringComparison.Ordinal)) return ButtonIconKind.Delete;
        if (normalized.Contains("AVATAR", StringComparison.Ordinal)
            || normalized.Contains("EQUIP", StringComparison.Ordinal))
            return normalized.Contains("EQUIP", StringComparison.Ordinal) ? ButtonIconKind.Equip : ButtonIconKind.Avatar;
        if (normalized.Contains("MOD APP", StringComparison.Ordinal)
            || normalized.Contains("CODE MOD", StringComparison.Ordinal)
            || normalized.Contains("COMMUNITY", StringComparison.Ordinal)
            || normalized.Contains("MANAGER", StringComparison.Ordinal)
            || normalized.Contains("BONEMENU", StringComparison.Ordinal)
            || normalized.Contains("LOADED", StringComparison.Ordinal)
            || normalized.Contains("ALL APP", StringComparison.Ordinal)) return ButtonIconKind.Apps;
        if (normalized.Contains("MAP", StringComparison.Ordinal)) return ButtonIconKind.Map;
        if (normalized.Contains("COMPASS", StringComparison.Ordinal)) return ButtonIconKind.Compass;
        if (normalized.Contains("PORTAL", StringComparison.Ordinal)
            || normalized.Contains("GATE", StringComparison.Ordinal)) return ButtonIconKind.Portal;
        if (normalized.Contains("FUSION", StringComparison.Ordinal)) return ButtonIconKind.Fusion;
        if (normalized.Contains("PLAYER", StringComparison.Ordinal)) return ButtonIconKind.Players;
        if (normalized.Contains("GAMEMODE", StringComparison.Ordinal)) return ButtonIconKind.Gamemode;
        if (normalized.Contains("QUICK", StringComparison.Ordinal)) return ButtonIconKind.QuickJoin;
        if (normalized == "HOME") return ButtonIconKind.Home;
        if (normalized.Contains("REFRESH", StringComparison.Ordinal)
            || normalized.Contains("RESCAN", StringComparison.Ordinal)) return ButtonIconKind.Refresh;
        if (normalized.Contains("JOIN", StringComparison.Ordinal)
            || normalized.Contains("SPAWN", StringComparison.Ordinal)) return ButtonIconKind.Join;
        if (normalized.Contains("DISCONNECT", StringComparison.Ordinal)) return ButtonIconKind.Close;
        return ButtonIconKind.None;
    }

    /// <summary>
    /// Adds nothing when no sprite is available for the kind. The icon box is square, and
    /// preserveAspect keeps non-square sprites undistorted.
    /// </summary>
    private void CreateButtonIcon(Transform parent, ButtonIconKind kind, float centerX, float centerY, float size, Color color)
    {
        var sprite = GetButtonIconSprite(kind);
        if (sprite == null) return;
        var icon = new GameObject("Icon " + kind.ToString());
        icon.transform.SetParent(parent, false);
        var image = icon.AddComponent<Image>();
        image.sprite = sprite;
        image.type = Image.Type.Simple;
        image.preserveAspect = true;
        image.color = color;
        image.raycastTarget = false;
        SetRect(image.rectTransform, new TabletRect(centerX, centerY, size, size));
    }

    /// <summary>
    /// The 0.001 scale makes one canvas unit one thousandth of a parent unit, which matches the
    /// ×1000 conversion used for buttons. Like buttons, the canvas is pushed to negative z, and a
    /// sorting order of 100 draws it above lower-ordered canvases.
    /// </summary>
    private static GameObject CreateCanvas(Transform parent, string name, float width, float height, float z)
    {
        var root = new GameObject(name); root.transform.SetParent(parent, false);
        root.transform.localPosition = new Vector3(0f, 0f, -Mathf.Abs(z)); root.transform.localRotation = Quaternion.identity;
        root.transform.localScale = Vector3.one * 0.001f;
        var canvas = root.AddComponent<Canvas>(); canvas.renderMode = RenderMode.WorldSpace; canvas.sortingOrder = 100;
        root.GetComponent<RectTransform>().sizeDelta = new Vector2(width, height); return root;
    }

    /// <summary>
    /// Uses the rounded sprite sliced when it exists and a plain rectangle otherwise. As with every
    /// graphic built here, UI raycasts are turned off.
    /// </summary>
    private Image CreateImage(Transform parent, string name, TabletRect bounds, Color color)
    {
        var obj = new GameObject(name); obj.transform.SetParent(parent, false); var image = obj.AddComponent<Image>();
        if (_roundedSprite != null) { image.sprite = _roundedSprite; image.type = Image.Type.Sliced; }
        image.color = color; image.raycastTarget = false; SetRect(image.rectTransform, bounds); return image;
    }

    /// <summary>
    /// The full 0–1 UV rect shows the whole texture, stretched to the given bounds.
    /// </summary>
    private static RawImage CreateRawImage(Transform parent, string name, TabletRect bounds, Texture2D texture, Color color)
    {
        var obj = new GameObject(name); obj.transform.SetParent(parent, false); var image = obj.AddComponent<RawImage>();
        image.texture = texture; image.color = color; image.raycastTarget = false; image.uvRect = new Rect(0f, 0f, 1f, 1f);
        SetRect(image.rectTransform, bounds); return image;
    }

    /// <summary>
    /// Auto-sizing shrinks text from fontSize down to max(7, 0.55 × fontSize), so 12 gives a range
    /// of 7–12 and 20 gives 11–20. Wrapping is enabled only when the box is at least 1.55 lines
    /// tall, so a height of 20 wraps at size 12 (which needs 18.6) but not at size 14 (which needs
    /// 21.7). Overflow is cut off rather than spilling.
    /// </summary>
    private static TMP_Text CreateText(Transform parent, string value, TabletRect bounds, float fontSize, Color color, TextAlignmentOptions alignment, FontStyles style = FontStyles.Normal)
    {
        var obj = new GameObject("Text - " + value); obj.transform.SetParent(parent, false); var text = obj.AddComponent<TextMeshProUGUI>();
        if (TMP_Settings.defaultFontAsset != null) text.font = TMP_Settings.defaultFontAsset;
        text.text = value; text.fontSize = fontSize;
        text.enableAutoSizing = true; text.fontSizeMax = fontSize; text.fontSizeMin = Mathf.Max(7f, fontSize * .55f);
        text.fontStyle = style; text.color = color; text.alignment = alignment;
        text.enableWordWrapping = bounds.Height >= fontSize * 1.55f;
        text.overflowMode = TextOverflowModes.Truncate;
        text.raycastTarget = false; SetRect(text.rectTransform, bounds); return text;
    }

    /// <summary>
    /// Centered anchors and pivot make the rect's X and Y offsets from the parent's center. Scale
    /// and rotation are reset so that the rect inherits only the canvas scale.
    /// </summary>
    private static void SetRect(RectTransform rect, TabletRect bounds)
    {
        rect.anchorMin = new Vector2(.5f, .5f); rect.anchorMax = new Vector2(.5f, .5f); rect.pivot = new Vector2(.5f, .5f);
        rect.anchoredPosition = new Vector2(bounds.X, bounds.Y); rect.sizeDelta = new Vector2(bounds.Width, bounds.Height);
        rect.localScale = Vector3.one; rect.localRotation = Quaternion.identity;
    }
    /// <summary>
    /// These are the inverse of the ×1000 conversion back to world units, with fixed depths of
    /// 0.007 for the center and 0.014 for the size.
    /// </summary>
    private static Vector3 PixelCenter(TabletRect rect) => new(rect.X / 1000f, rect.Y / 1000f, .007f);
    private static Vector3 PixelSize(TabletRect rect) => new(rect.Width / 1000f, rect.Height / 1000f, .014f);

    /// <summary>
    /// Draws a 64 × 64 figure: a head disc of radius 8 centered at (32, 45) and a torso block over
    /// x 22–42 and y 16–37. The DontUnloadUnusedAsset flag keeps unused-asset sweeps from freeing
    /// it, and Apply(false, true) uploads it without mipmaps and makes it non-readable afterwards.
    /// </summary>
    private static Texture2D CreatePlaceholderTexture()
    {
        const int size = 64;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false); texture.name = "QuavaDor Permanent Avatar Placeholder";
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var pixels = new Color[size * size];
        var background = new Color(.020f, .075f, .105f, 1f);
        var glyph = new Color(.18f, .72f, .82f, 1f);
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            // A clean silhouette, not a debug rectangle.
            var head = (x - 32) * (x - 32) + (y - 45) * (y - 45) <= 64;
            var torso = x >= 22 && x <= 42 && y >= 16 && y <= 37;
            pixels[y * size + x] = head || torso ? glyph : background;
        }
        texture.SetPixels(pixels); texture.Apply(false, true);
        return texture;
    }
    /// <summary>
    /// The box half-size is radius + 14 = 32, the full texture, with a corner radius of 14, and
    /// alpha = 0.5 − distance gives about a one-pixel soft edge. A pixel near the center (qx = qy =
    /// -17.5) gets distance -31.5 and alpha 1. Pixel (0, 31) on an edge midpoint gets 13.5 − 14 =
    /// -0.5 and alpha 1. Corner pixel (0, 0) gets 19.09 − 14 = 5.09 and alpha 0.
    /// </summary>
    private static Texture2D CreateRoundedTexture()
    {
        const int size = 64;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false); texture.name = "QuavaDor Rounded Rectangle";
        texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        var pixels = new Color[size * size];
        var half = size * .5f;
        var radius = half - 14f;
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            // Rounded-rectangle signed distance keeps the tablet edges crisp at every scale.
            var qx = Mathf.Abs(x + .5f - half) - radius;
            var qy = Mathf.Abs(y + .5f - half) - radius;
            var distance = Mathf.Sqrt(Mathf.Max(qx, 0f) * Mathf.Max(qx, 0f) + Mathf.Max(qy, 0f) * Mathf.Max(qy, 0f))
                + Mathf.Min(Mathf.Max(qx, qy), 0f) - 14f;
            var alpha = Mathf.Clamp01(.5f - distance);
            pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
        }
        texture.SetPixels(pixels); texture.Apply(false, true);
        return texture;
    }
    /// <summary>
    /// The primitive's collider is destroyed so that decorative parts cannot block physics or
    /// touches, and the color is applied through a property block.
    /// </summary>
    private static Renderer CreatePanel(Transform parent, string name, Vector3 position, Vector3 scale, Color color, PrimitiveType primitive = PrimitiveType.Cube)
    {
        var item = GameObject.CreatePrimitive(primitive); item.name = name; item.transform.SetParent(parent, false);
        item.transform.localPosition = position; item.transform.localRotation = Quaternion.identity; item.transform.localScale = scale;
        var collider = item.GetComponent<Collider>();
        if (collider != null) UObject.Destroy(collider);
        var renderer = item.GetComponent<Renderer>(); SetColor(renderer, color); return renderer;
    }

    /// <summary>
    /// Writes both _Color and _BaseColor so shaders using either name pick up the color. Reading
    /// the existing block first keeps other properties, such as a texture set by SetTexture. A
    /// property block also leaves the shared material unchanged.
    /// </summary>
    private static void SetColor(Renderer renderer, Color color)
    {
        var block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block); block.SetColor("_Color", color); block.SetColor("_BaseColor", color); renderer.SetPropertyBlock(block);
    }
    /// <summary>
    /// Like SetColor, this sets both common texture names and merges with the renderer's existing
    /// block.
    /// </summary>
    private static void SetTexture(Renderer renderer, Texture2D texture)
    {
        var block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block); block.SetTexture("_MainTex", texture); block.SetTexture("_BaseMap", texture); renderer.SetPropertyBlock(block);
    }
    /// <summary>
    /// Does nothing without a status label. A blank or whitespace-only message shows "Ready", and
    /// other messages are trimmed.
    /// </summary>
    private void SetStatus(string value, Color color)
    {
        if (_statusText == null) return;
        _statusText.text = string.IsNullOrWhiteSpace(value) ? "Ready" : value.Trim();
        _statusText.color = color;
    }
}
