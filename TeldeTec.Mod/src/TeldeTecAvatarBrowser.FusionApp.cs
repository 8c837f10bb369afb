/*
 * Supports the wrist tablet's Fusion screens and the small helpers they share. It maps download
 * states to short card and status labels, tidies or shortens text, and pulses the controller of
 * the hand that touched a button. It builds a Fusion home page and a paged players page once, then
 * hides them until they are shown. Server lookups and thumbnail loads finish off the main thread,
 * so their results go through the _mainThread queue and are dropped when a generation counter
 * shows a newer request. Button icons are drawn into small textures on first use and cached per
 * kind.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using TeldeTec.Avatars;
using TeldeTec.Downloads;
using TeldeTec.Interaction;
using TeldeTec.Models;
using TeldeTec.Persistence;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : IDisposable
{
    private void Pulse(Hand hand)
    {
        // When haptics are turned off in preferences, touches stay silent.
        if (!_preferences.HapticsEnabled)
        {
            return;
        }

        try
        {
            // Only a match with the left hand picks the left controller, so any other Hand value
            // pulses the right one.
            Il2CppSLZ.Marrow.BaseController controller = hand == BoneLib.Player.LeftHand ? BoneLib.Player.LeftController : BoneLib.Player.RightController;
            controller?.haptor?.Haptic_Tap();
        }
        catch (Exception ex)
        {
            // A failed haptic only logs a message, so a button press still goes ahead without
            // feedback.
            _log.Msg("Touch haptic skipped: " + ex.Message);
        }
    }

    private static AvatarDownloadState Map(Downloads.DownloadState state)
    {
        switch (state)
        {
            case Downloads.DownloadState.Resolving: case Downloads.DownloadState.Queued: return AvatarDownloadState.Queued;
            // Download progress has finer steps than the card shows, so Resolving becomes Queued
            // and Verifying becomes Downloading.
            case Downloads.DownloadState.Downloading: case Downloads.DownloadState.Verifying: return AvatarDownloadState.Downloading;

            case Downloads.DownloadState.Installing: return AvatarDownloadState.Installing;
            // A finished download maps to PreparingInstall, because the pack still has to be
            // picked up after the transfer.
            case Downloads.DownloadState.Completed: return AvatarDownloadState.PreparingInstall;
            case Downloads.DownloadState.Failed: return AvatarDownloadState.Failed;
            case Downloads.DownloadState.Cancelled: return AvatarDownloadState.Cancelled;
            // Unknown states fall back to None.
            default: return AvatarDownloadState.None;
        }
    }

    private static string CardStatus(AvatarEntry entry)
    {
        // PreparingInstall and None fall through to the default arm, so those cards show INSTALLED
        // or ONLINE depending on entry.Installed.
        return entry.DownloadState switch
        {
            AvatarDownloadState.Queued => "QUEUED",
            AvatarDownloadState.Downloading => $"{Math.Round(entry.DownloadProgress * 100)}%",
            AvatarDownloadState.Installing => "INSTALLING",
            AvatarDownloadState.Failed => "RETRY",
            AvatarDownloadState.Cancelled => "CANCELLED",
            _ => entry.Installed ? "INSTALLED" : "ONLINE"
        };
    }

    private static bool IsEffectRenderer(Renderer renderer)
    {
        // The check uses the renderer's runtime type name, and any type that AvatarPreviewMath
        // does not list as visual counts as an effect.
        return !AvatarPreviewMath.IsVisualRendererType(renderer.GetType().Name);
    }

    private static string DownloadStatus(AvatarEntry entry)
    {
        return entry.DownloadState switch
        {
            AvatarDownloadState.Queued => string.Empty,
            AvatarDownloadState.Downloading => string.Empty,
            AvatarDownloadState.Installing => string.Empty,
            AvatarDownloadState.PreparingInstall => "Preparing installed avatar pack",
            AvatarDownloadState.Failed => Readable(entry.Status ?? "Download failed"),
            AvatarDownloadState.Cancelled => "Download cancelled",
            _ => entry.Compatible ? "Available on mod.io" : "Not compatible"
        };
    }

    private static string Readable(string value)
    {
        // CR and LF each become a space, so "a\r\nb" turns into "a  b" with two spaces. Only the
        // ends are trimmed, so inner spacing stays.
        return string.IsNullOrWhiteSpace(value) ? "Something went wrong. Try again." : value.Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    private static string Short(string value, int length)
    {
        string text = string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();
        // Over-long text keeps length - 1 characters plus an ellipsis, so Short("Hello world", 6)
        // returns "Hello…". For a length of 0 or 1, Math.Max still keeps one character, so the
        // result is two characters long.
        return text.Length <= length ? text : text.Substring(0, Math.Max(1, length - 1)) + "…";
    }

    private void BuildFusionExperiencePages()
    {
        // Once _fusionHomePage exists, later calls return here and the pages are built only once.
        // Missing tablet roots also stop the build until they exist.
        if (_browser == null || _canvasRoot == null || _fusionHomePage != null)
        {
            return;
        }

        // Experience selector/home: connection management happens here, then
        // the player decides whether to browse lobbies or open the roster.
        _fusionHomePage = new GameObject("QuavaDorOS Fusion App");
        _fusionHomePage.transform.SetParent(_canvasRoot.transform, false);
        CreateImage(_fusionHomePage.transform, "Fusion Glass", new TabletRect(0f, 0f, 304f, 202f),
            new Color(0.004f, 0.020f, 0.045f, 0.985f));
        CreateImage(_fusionHomePage.transform, "Fusion Accent", new TabletRect(0f, 66f, 278f, 45f),
            new Color(0.055f, 0.13f, 0.29f, 0.96f));
        _fusionHomeTitle = CreateText(_fusionHomePage.transform, "FUSION",
            new TabletRect(-58f, 84f, 112f, 22f), 15f, Color.white, TextAlignmentOptions.MidlineLeft, FontStyles.Bold);
        CreateButton(_browser, _fusionHomePage.transform, "HOME", new Vector3(-0.131f, 0.084f, 0.008f),
            new Vector3(0.046f, 0.023f, 0.014f), DimCyan, ShowHub, 7f);
        CreateButton(_browser, _fusionHomePage.transform, "X", new Vector3(0.136f, 0.084f, 0.008f),
            new Vector3(0.026f, 0.023f, 0.014f), Red, Close, 14f);
        _fusionHomeSummary = CreateText(_fusionHomePage.transform, "NOT CONNECTED",
            new TabletRect(0f, 60f, 258f, 31f), 9f, Cyan, TextAlignmentOptions.Center, FontStyles.Bold);
        CreateButton(_browser, _fusionHomePage.transform, "QUICK JOIN",
            new Vector3(-0.078f, 0.021f, 0.008f), new Vector3(0.125f, 0.030f, 0.014f),
            Green, QuickJoinFusion, 8f);
        CreateButton(_browser, _fusionHomePage.transform, "BROWSE", new Vector3(0.078f, 0.021f, 0.008f),
            new Vector3(0.125f, 0.030f, 0.014f), new Color(0.09f, 0.35f, 0.56f, 1f), ShowFusionServersPage, 8f);
        CreateButton(_browser, _fusionHomePage.transform, "JOIN CODE", new Vector3(-0.078f, -0.018f, 0.008f),
            new Vector3(0.125f, 0.030f, 0.014f), new Color(0.12f, 0.31f, 0.52f, 1f), OpenFusionServerCodeKeyboard, 7.5f);
        CreateButton(_browser, _fusionHomePage.transform, "PLAYERS", new Vector3(0.078f, -0.018f, 0.008f),
            new Vector3(0.125f, 0.030f, 0.014f), new Color(0.11f, 0.38f, 0.48f, 1f), ShowCurrentFusionPlayers, 8f);
        CreateButton(_browser, _fusionHomePage.transform, "FULL FUSION", new Vector3(-0.078f, -0.057f, 0.008f),
            new Vector3(0.125f, 0.030f, 0.014f), new Color(0.20f, 0.25f, 0.43f, 1f), OpenAdvancedFusion, 7.5f);
        // The disconnect button is stored so RefreshFusionHome can show it only while a server is
        // connected.
        _fusionDisconnectButton = CreateButton(_browser, _fusionHomePage.transform, "DISCONNECT",
            new Vector3(0.078f, -0.057f, 0.008f), new Vector3(0.125f, 0.030f, 0.014f),
            new Color(0.48f, 0.13f, 0.18f, 1f), DisconnectFusion, 7f);
        _fusionHomeStatus = CreateText(_fusionHomePage.transform, "Quick Join chooses the best available public room",
            new TabletRect(0f, -84f, 270f, 14f), 6.5f, new Color(0.67f, 0.82f, 0.90f, 1f),
            TextAlignmentOptions.Center);
        // Both pages start hidden, and ShowWristOsPage later makes them visible.
        _fusionHomePage.SetActive(false);

        _fusionPlayersPage = new GameObject("QuavaDorOS Fusion Players");
        _fusionPlayersPage.transform.SetParent(_canvasRoot.transform, false);
        CreateImage(_fusionPlayersPage.transform, "Players Glass", new TabletRect(0f, 0f, 304f, 208f),
            new Color(0.004f, 0.020f, 0.042f, 0.985f));
        CreateText(_fusionPlayersPage.transform, "PLAYERS", new TabletRect(-36f, 86f, 120f, 22f),
            14f, Color.white, TextAlignmentOptions.Center, FontStyles.Bold);
        CreateButton(_browser, _fusionPlayersPage.transform, "BACK", new Vector3(-0.132f, 0.086f, 0.008f),
            new Vector3(0.046f, 0.023f, 0.014f), DimCyan, BackFromFusionPlayers, 7f);
        CreateButton(_browser, _fusionPlayersPage.transform, "X", new Vector3(0.136f, 0.086f, 0.008f),
            new Vector3(0.026f, 0.023f, 0.014f), Red, Close, 14f);
        // Each of the four rows shows one player from the current page, matching the four-per-page
        // step used in MoveFusionPlayerPage and RefreshFusionPlayers.
        for (int i = 0; i < 4; i++)
        {
            // Rows step down 0.038 from 0.052, giving row heights of 0.052, 0.014, -0.024 and
            // -0.062.
            float y = 0.052f - i * 0.038f;
            TouchButton row = CreateButton(_browser, _fusionPlayersPage.transform, string.Empty,
                new Vector3(0.012f, y, 0.008f), new Vector3(0.248f, 0.032f, 0.014f),
                new Color(0.025f, 0.15f, 0.22f, 0.97f), () => { }, 7.5f);
            row.Label.alignment = TextAlignmentOptions.MidlineLeft;
            // The label is moved right and narrowed, leaving space on the left for the avatar
            // image.
            SetRect(row.Label.rectTransform, new TabletRect(22f, 0f, 205f, 27f));
            _fusionPlayerRows.Add(row);
            RawImage playerImage = CreateRawImage(_fusionPlayersPage.transform,
                $"Player {i + 1} Avatar",
                new TabletRect(-119f, y * 1000f, 31f, 27f),
                _placeholderTexture ?? Texture2D.whiteTexture, Color.white);
            // With raycasting off, the image does not block touches meant for the row button under
            // it.
            playerImage.raycastTarget = false;
            _fusionPlayerImages.Add(playerImage);
        }
        CreateButton(_browser, _fusionPlayersPage.transform, "PREV", new Vector3(-0.112f, -0.087f, 0.008f),
            new Vector3(0.052f, 0.024f, 0.014f), DimCyan, () => MoveFusionPlayerPage(-1), 7f);
        CreateButton(_browser, _fusionPlayersPage.transform, "NEXT", new Vector3(0.112f, -0.087f, 0.008f),
            new Vector3(0.052f, 0.024f, 0.014f), DimCyan, () => MoveFusionPlayerPage(1), 7f);
        _fusionPlayerPosition = CreateText(_fusionPlayersPage.transform, "1 / 1",
            new TabletRect(0f, -87f, 70f, 16f), 8f, Cyan, TextAlignmentOptions.Center, FontStyles.Bold);
        _fusionPlayerStatus = CreateText(_fusionPlayersPage.transform, string.Empty,
            new TabletRect(0f, -69f, 260f, 14f), 6.5f, Color.white, TextAlignmentOptions.Center);
        _fusionPlayersPage.SetActive(false);
    }

    private void ShowFusionHomePage()
    {
        // The page has to be active before the refresh, because RefreshFusionHome returns at once
        // for an inactive page.
        ShowWristOsPage(_fusionHomePage, AvatarBrowserViewState.FusionPlayers);
        RefreshFusionHome();
    }

    private void RefreshFusionHome()
    {
        if (_fusionHomePage?.activeSelf != true)
        {
            return;
        }
        FusionServerEntry current = FusionPortalBridge.GetCurrentServer();
        if (_fusionDisconnectButton != null)
        {
            _fusionDisconnectButton.Root.SetActive(current != null);
        }
        if (_fusionHomeSummary != null)
        {
            _fusionHomeSummary.text = current == null
                ? "READY TO CONNECT\nBrowse public rooms or enter a code"
                : $"{current.Name}\n{current.Level}  •  {current.PopulationLabel}  •  {current.Gamemode}";
            _fusionHomeSummary.color = current == null ? Cyan : Green;
        }
        // Status text is only replaced while connected. When disconnected, the page keeps whatever
        // message was last written there, such as a quick-join error.
        if (_fusionHomeStatus != null && current != null)
        {
            _fusionHomeStatus.text = "Connected as " + (FusionPortalBridge.IsHost ? "host" : "player") +
                "  •  code " + current.Code;
        }
    }

    private void QuickJoinFusion()
    {
        if (_fusionHomeStatus != null)
        {
            _fusionHomeStatus.text = "Finding the best public Fusion room…";
            _fusionHomeStatus.color = Cyan;
        }
        // Each request takes a new generation number, so a reply that arrives after a later
        // request is ignored.
        int requestGeneration = ++_fusionServerRequestGeneration;
        // The callback may run off the main thread, so its work is queued to _mainThread before
        // any UI is touched.
        FusionPortalBridge.RequestPublicServers(requestGeneration, (resultGeneration, servers, error) => _mainThread.Enqueue(() =>
        {
            // Replies after disposal, or replies for an older generation, are dropped without any
            // effect.
            if (_disposed || resultGeneration != _fusionServerRequestGeneration)
            {
                return;
            }
            // Full, invalid or level-less rooms are skipped. The busiest remaining room wins, with
            // ties broken by name ignoring case. For example, with A(3), B(5, full) and C(3), B is
            // excluded and A beats C by name.
            FusionServerEntry target = servers
                .Where(server => server.IsValid && !server.Full && server.HasLevel)
                .OrderByDescending(server => server.Players)
                .ThenBy(server => server.Name, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
            // When a room is found and the join succeeds, the tablet closes. A failed join with no
            // error text shows the same "no rooms" message as finding nothing.
            if (target != null && FusionPortalBridge.JoinServer(target.Code, _log))
            {
                BeginClose(true);
            }
            else if (_fusionHomeStatus != null)
            {
                _fusionHomeStatus.text = string.IsNullOrWhiteSpace(error) ? "No compatible public rooms found" : error;
                _fusionHomeStatus.color = Red;
            }
        }));
    }

    private void DisconnectFusion()
    {
        // The page only changes when the bridge reports a successful disconnect, and the refresh
        // then hides the disconnect button.
        if (FusionPortalBridge.Disconnect(_log))
        {
            if (_fusionHomeStatus != null)
            {
                _fusionHomeStatus.text = "Disconnected";
                _fusionHomeStatus.color = Cyan;
            }
            RefreshFusionHome();
        }
    }

    private void OpenAdvancedFusion()
    {
        // The chosen wrist from preferences is passed to the bridge, and the tablet closes only
        // when the native menu actually opened.
        if (FusionPortalBridge.OpenNativeFusionMenu(_preferences.UseLeftWrist, _log))
        {
            BeginClose(true);
            return;
        }
        _log.Warning("QuavaDor could not find Fusion's native menu. Verify Fusion Content is installed.");
        if (_fusionHomeSummary != null)
        {
            _fusionHomeSummary.text = "FULL FUSION MENU NOT READY\nOpen BONELAB's menu once, then retry";
            _fusionHomeSummary.color = Red;
        }
    }

    private void ShowCurrentFusionPlayers()
    {
        // The current server is taken once at open time, so the list does not follow later server
        // changes until the page is reopened.
        _fusionPlayersSource = FusionPortalBridge.GetCurrentServer();
        // Paging restarts at the first page each time the page is opened.
        _fusionPlayerPageIndex = 0;
        ShowWristOsPage(_fusionPlayersPage, AvatarBrowserViewState.FusionPlayers);
        RefreshFusionPlayers();
    }

    private void ShowSelectedFusionPlayers()
    {
        // Unlike ShowCurrentFusionPlayers, this shows the server picked in the browser list rather
        // than the one joined.
        _fusionPlayersSource = SelectedFusionServer();
        _fusionPlayerPageIndex = 0;
        ShowWristOsPage(_fusionPlayersPage, AvatarBrowserViewState.FusionPlayers);
        RefreshFusionPlayers();
    }

    private void BackFromFusionPlayers()
    {
        // Entering through a lobby returns there; entering the current lobby
        // returns to its experience home.
        if (_fusionPlayersSource != null && _fusionServers.Any(server =>
            server.Code.Equals(_fusionPlayersSource.Code, StringComparison.OrdinalIgnoreCase)))
        {
            ShowFusionServerDetailsPage();
        }
        else
        {
            ShowFusionHomePage();
        }
    }

    private void MoveFusionPlayerPage(int direction)
    {
        int count = _fusionPlayersSource?.DetailedPlayers.Count ?? 0;
        int pages = Math.Max(1, (int)Math.Ceiling(count / 4.0));
        // Adding pages before the modulo makes paging wrap both ways. With 9 players there are
        // ceil(2.25) = 3 pages, so PREV on page 0 gives (0 - 1 + 3) % 3 = 2, the last page. With
        // no players there is one page and the index stays 0.
        _fusionPlayerPageIndex = (_fusionPlayerPageIndex + direction + pages) % pages;
        RefreshFusionPlayers();
    }

    private void RefreshFusionPlayers()
    {
        if (_fusionPlayersPage?.activeSelf != true)
        {
            return;
        }
        // With no source, an empty list is used, so every row is hidden and the counter reads "1 /
        // 1".
        IReadOnlyList<FusionServerPlayer> players = _fusionPlayersSource?.DetailedPlayers ?? Array.Empty<FusionServerPlayer>();
        int pages = Math.Max(1, (int)Math.Ceiling(players.Count / 4.0));
        // Clamping fixes the index if the list shrank since the page index was last set.
        _fusionPlayerPageIndex = Math.Clamp(_fusionPlayerPageIndex, 0, pages - 1);
        if (_fusionPlayerPosition != null)
        {
            _fusionPlayerPosition.text = $"{_fusionPlayerPageIndex + 1} / {pages}";
        }
        if (_fusionPlayerStatus != null)
        {
            _fusionPlayerStatus.text = _fusionPlayersSource == null
                ? "Join a lobby to see its players"
                : $"{_fusionPlayersSource.Name}  •  {players.Count} player{(players.Count == 1 ? string.Empty : "s")}";
        }

        for (int i = 0; i < _fusionPlayerRows.Count; i++)
        {
            // Slot i shows player page * 4 + i. On page 2 with 9 players, slot 0 shows player
            // index 8 and slots 1 to 3 are hidden.
            int index = _fusionPlayerPageIndex * 4 + i;
            TouchButton row = _fusionPlayerRows[i];
            if (index >= players.Count)
            {
                row.Root.SetActive(false);
                _fusionPlayerImages[i].gameObject.SetActive(false);
                continue;
            }
            FusionServerPlayer player = players[index];
            row.Root.SetActive(true);
            row.Label.text = $"{player.Name}\n<size=70%><color=#79DCF2>{player.Role}</color>  •  {player.AvatarTitle}</size>";
            _fusionPlayerImages[i].gameObject.SetActive(true);
            RefreshFusionPlayerArtwork(i, player);
        }
    }

    private void RefreshFusionPlayerArtwork(int slot, FusionServerPlayer player)
    {
        if (slot < 0 || slot >= _fusionPlayerImages.Count)
        {
            return;
        }
        // When a slot already holds this mod id, the artwork is left alone, so refreshing the same
        // page does not reload thumbnails.
        if (_fusionPlayerImageModIds[slot] == player.AvatarModId)
        {
            return;
        }
        _fusionPlayerImageModIds[slot] = player.AvatarModId;
        // Raising the slot's generation makes any load still running for this slot discard its
        // result.
        int generation = ++_fusionPlayerImageGenerations[slot];
        // The slot's earlier thumbnail is its own, so it is destroyed when replaced.
        if (_fusionPlayerImages[slot].texture is { } previous && previous != _placeholderTexture)
            UnityEngine.Object.Destroy(previous);
        _fusionPlayerImages[slot].texture = _placeholderTexture;
        // A mod id of zero or less has no catalogue entry to fetch, so the placeholder stays.
        if (player.AvatarModId <= 0)
        {
            return;
        }
        // The load is started but not awaited, so the players page refreshes without waiting for
        // network replies.
        _ = LoadFusionPlayerArtworkAsync(slot, player.AvatarModId, generation);
    }

    private async Task LoadFusionPlayerArtworkAsync(int slot, long modId, int generation)
    {
        try
        {
            // Use mod.io's own catalogue thumbnail.
            ModIoMod mod = await _service.GetModDetailsAsync(modId).ConfigureAwait(false);
            // After ConfigureAwait(false) this may run off the main thread, so texture work is
            // queued back to _mainThread.
            string url = mod.Logo.Thumbnail;
            _mainThread.Enqueue(async () =>
            {
                Texture2D texture = await ModIoTextureLoader.LoadAsync(url);
                // A texture that arrives for a slot already moved on to another player or
                // generation is destroyed instead of being shown.
                if (_disposed
                    || slot >= _fusionPlayerImages.Count
                    || generation != _fusionPlayerImageGenerations[slot]
                    || modId != _fusionPlayerImageModIds[slot])
                {
                    if (texture != null)
                    {
                        UnityEngine.Object.Destroy(texture);
                    }
                    return;
                }
                // A null texture falls back to the placeholder.
                _fusionPlayerImages[slot].texture = texture == null
                    ? _placeholderTexture
                    : texture;
            });
        }
        catch
        {
        }
    }

    private Sprite GetButtonIconSprite(ButtonIconKind kind)
    {
        if (kind == ButtonIconKind.None)
        {
            return null;
        }
        // A cached sprite that Unity has since destroyed compares as null and is redrawn.
        if (_buttonIconSprites.TryGetValue(kind, out Sprite existing) && existing != null)
        {
            return existing;
        }

        Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false)
        {
            name = "QuavaDor Line Icon " + kind,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.DontUnloadUnusedAsset
        };
        IReadOnlyList<IconPrimitive> shapes = IconShapes(kind);
        const int size = 64;
        Color[] pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float covered = 0f;
                for (int sampleY = 0; sampleY < 3; sampleY++)
                {
                    for (int sampleX = 0; sampleX < 3; sampleX++)
                    {
                        // Each pixel takes a 3x3 grid of samples mapped to shape space from -1 to
                        // 1. Pixel x=0 with sampleX=0 lands at about -0.995.
                        Vector2 point = new Vector2(
                            (((x + (sampleX + 0.5f) / 3f) / size) - 0.5f) * 2f,
                            (((y + (sampleY + 0.5f) / 3f) / size) - 0.5f) * 2f);
                        if (shapes.Any(shape => IconContains(shape, point)))
                        {
                            covered += 1f;
                        }
                    }
                }
                // Alpha is the share of covered samples, so 4 of 9 gives about 0.44, which smooths
                // the edges of the line icon.
                float alpha = covered / 9f;
                pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
            }
        }
        texture.SetPixels(pixels);
        // Mipmaps are skipped, and the CPU pixel copy is released after upload, so the texture can
        // no longer be read back.
        texture.Apply(false, true);
        // At 64 pixels per unit, the 64-pixel sprite is exactly one unit wide.
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size),
            new Vector2(0.5f, 0.5f), 64f);
        sprite.name = "QuavaDor Icon " + kind;
        // Each texture is kept in _buttonIconTextures next to the per-kind sprite cache.
        _buttonIconTextures.Add(texture);
        _buttonIconSprites[kind] = sprite;
        return sprite;
    }
}
