/*
 * Runs the wrist OS app pages of the avatar browser: it switches which page object is visible,
 * ticks per-frame work, fills the notification center and builds the mod apps catalog. TickWristOs
 * runs the per-frame work: it drains the SDK notification and open-request queues, updates the hub
 * status line and refreshes whichever app page is showing. RefreshCodeMods rebuilds _codeModItems
 * from one of three sources, filtered by _codeModQuery: the controls of an open SDK page, a legacy
 * BoneMenu page, or a merged catalog of registered SDK apps, BoneMenu root entries and loaded
 * mods. RefreshCodeModRows then paints four items per page into the row widgets. The navigation
 * methods reset _codeModPageIndex and force a refresh, so the list is rebuilt at once instead of
 * waiting out the refresh throttle.
 */
using TeldeTec.Downloads;
using TeldeTec.Interaction;
using BoneLib.BoneMenu;
using LabFusion;
using Il2CppTMPro;
using UnityEngine.EventSystems;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using MelonLoader;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using UnityEngine.UI;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using QuavaDor.SDK;

namespace TeldeTec.Mod;

internal sealed partial class TeldeTecAvatarBrowser : IDisposable
{
    /// <summary>
    /// Steps back one level, checking the most specific state first. An SDK subpage goes to its
    /// parent page, and an SDK app's top page goes back to the catalog. A BoneMenu page goes to its
    /// parent; when that parent is the root, the legacy view is left entirely. The legacy root goes
    /// back to the catalog, and only the catalog itself falls through to the hub.
    /// </summary>
    private void BackCodeMods()
    {
        if (_activeSdkPage is { Parent: { } parentSdkPage })
        {
            _activeSdkPage = parentSdkPage;
            _codeModPageIndex = 0;
            RefreshCodeMods(true);
            return;
        }
        if (_activeSdkApp is not null)
        {
            _activeSdkApp = null;
            _activeSdkPage = null;
            _codeModPageIndex = 0;
            RefreshCodeMods(true);
            return;
        }
        if (_activeBoneMenuPage is not null)
        {
            // The parent is read by member name through GetMember, so this branch depends on the
            // BoneMenu page exposing a member called "Parent".
            var parent = GetMember(_activeBoneMenuPage, "Parent");
            if (parent is not null && !ReferenceEquals(parent, Page.Root))
                _activeBoneMenuPage = parent;
            else { _activeBoneMenuPage = null; _showLegacyBoneMenu = false; }
            // Each branch resets the page index and forces a refresh, so the shorter list of the
            // new level never keeps a page number from the deeper one.
            _codeModPageIndex = 0;
            RefreshCodeMods(true);
            return;
        }
        if (_showLegacyBoneMenu)
        {
            _showLegacyBoneMenu = false;
            _codeModPageIndex = 0;
            RefreshCodeMods(true);
            return;
        }
        ShowHub();
    }
    /// <summary>
    /// Clears all drill-down state first, so the forced refresh takes the catalog branch. The mode
    /// then cycles All, Community, Managers, BoneMenu, Loaded and back to All, and any other value
    /// restarts at All.
    /// </summary>
    private void ToggleCodeModCommunity()
    {
        _activeSdkApp = null;
        _activeSdkPage = null;
        _activeBoneMenuPage = null;
        _showLegacyBoneMenu = false;
        _codeModCatalogMode = _codeModCatalogMode switch
        {
            CodeModCatalogMode.All => CodeModCatalogMode.Community,
            CodeModCatalogMode.Community => CodeModCatalogMode.Managers,
            CodeModCatalogMode.Managers => CodeModCatalogMode.BoneMenu,
            CodeModCatalogMode.BoneMenu => CodeModCatalogMode.Loaded,
            _ => CodeModCatalogMode.All,
        };
        _codeModPageIndex = 0;
        RefreshCodeMods(true);
    }
    /// <summary>
    /// Does nothing unless the root, browser and target page all exist. The other pages are hidden
    /// first, with the target passed as the exception, and only then is the target shown. State,
    /// projection, presentation and input re-arming are updated last.
    /// </summary>
    private void ShowWristOsPage(GameObject page, AvatarBrowserViewState state)
    {
        if (_root == null || _browser == null || page == null) return;
        _root.SetActive(true); _hub?.SetActive(false); _browser.SetActive(true);
        HideStandardPages(); HideWristOsAppPages(page);
        page.SetActive(true); DeactivateAvatarPreview();
        _viewState = state; StartHologramProjection(); UpdatePresentationMode(); RequireInputRearm();
    }
    private void HideStandardPages() { _packPage?.SetActive(false); _detailPage?.SetActive(false); _optionsPage?.SetActive(false); _watchPlacementPage?.SetActive(false); _downloadsPage?.SetActive(false); _packOptionsPage?.SetActive(false); _keyboardPage?.SetActive(false); _deletePage?.SetActive(false); _compassPage?.SetActive(false); }
    /// <summary>
    /// Hides every wrist OS app page except the optional one passed in; with no argument, all of
    /// them are hidden.
    /// </summary>
    private void HideWristOsAppPages(GameObject? except = null)
    {
        // Portal placement is cancelled only while the portals page is actually visible and is
        // about to be hidden. This check has to run before the SetActive(false) below, because it
        // reads activeSelf.
        if (_portalsPage != null && _portalsPage != except && _portalsPage.activeSelf) CancelPortalPlacement();
        if (_codeModsPage != null && _codeModsPage != except) _codeModsPage.SetActive(false); if (_miniMapPage != null && _miniMapPage != except) _miniMapPage.SetActive(false);
        if (_portalsPage != null && _portalsPage != except) _portalsPage.SetActive(false);
        if (_portalLevelsPage != null && _portalLevelsPage != except) _portalLevelsPage.SetActive(false);
        if (_fusionServersPage != null && _fusionServersPage != except) _fusionServersPage.SetActive(false);
        if (_fusionServerDetailsPage != null && _fusionServerDetailsPage != except) _fusionServerDetailsPage.SetActive(false);
        if (_fusionHomePage != null && _fusionHomePage != except) _fusionHomePage.SetActive(false);
        if (_fusionPlayersPage != null && _fusionPlayersPage != except) _fusionPlayersPage.SetActive(false);
        if (_notificationsPage != null && _notificationsPage != except) _notificationsPage.SetActive(false);
    }
    /// <summary>
    /// When more than one page is active, the first in this fixed order wins;
    /// RefreshVisibleWristOsPage checks pages in the same order.
    /// </summary>
    private GameObject? ActiveWristOsPage() => _codeModsPage?.activeSelf == true ? _codeModsPage : _miniMapPage?.activeSelf == true ? _miniMapPage : _portalsPage?.activeSelf == true ? _portalsPage : _portalLevelsPage?.activeSelf == true ? _portalLevelsPage : _fusionServersPage?.activeSelf == true ? _fusionServersPage : _fusionServerDetailsPage?.activeSelf == true ? _fusionServerDetailsPage : _fusionHomePage?.activeSelf == true ? _fusionHomePage : _fusionPlayersPage?.activeSelf == true ? _fusionPlayersPage : _notificationsPage?.activeSelf == true ? _notificationsPage : null;
    private bool IsWristOsFocusedPageActive() => ActiveWristOsPage() != null;
    /// <summary>
    /// Refreshes only the first visible app page and reports whether one was found. The mod apps
    /// page is refreshed without force, so the 1.5-second throttle still applies there.
    /// </summary>
    private bool RefreshVisibleWristOsPage()
    {
        if (_codeModsPage?.activeSelf == true) { RefreshCodeMods(false); return true; }
        if (_miniMapPage?.activeSelf == true) { RefreshMiniMapLabels(); return true; }
        if (_portalsPage?.activeSelf == true) { RefreshPortalPage(); return true; }
        if (_portalLevelsPage?.activeSelf == true) { RefreshPortalLevelPage(); return true; }
        if (_fusionServersPage?.activeSelf == true) { RefreshFusionServerPage(); return true; }
        // The server details page reuses the server list refresh.
        if (_fusionServerDetailsPage?.activeSelf == true) { RefreshFusionServerPage(); return true; }
        if (_fusionHomePage?.activeSelf == true) { RefreshFusionHome(); return true; }
        if (_fusionPlayersPage?.activeSelf == true) { RefreshFusionPlayers(); return true; }
        if (_notificationsPage?.activeSelf == true) { RefreshNotificationCenter(); return true; }
        return false;
    }
    /// <summary>
    /// Called every tick. Queued SDK work is drained before the pages refresh, so a page shown in
    /// this tick already sees the latest notification.
    /// </summary>
    private void TickWristOs()
    {
        // The portal receivers are attached again on every tick.
        FusionPortalBridge.Attach(_portalStateReceiver, _portalRemoveReceiver);
        _osRouter.Tick(Time.unscaledTimeAsDouble);
        // Drains the whole concurrent queue. Only the last message is kept for display, but each
        // one can be logged.
        while (_sdkNotifications.TryDequeue(out var notification))
        {
            _latestSdkNotification = string.IsNullOrWhiteSpace(notification.AppId) ? notification.Message : $"{SafeSdkId(notification.AppId)}: {notification.Message}";
            // Logging is throttled per app id and kind to once per 5 seconds. TickCount64
            // milliseconds are converted to seconds for the throttle.
            if (_runtimeErrorThrottle.ShouldLog($"sdk-notification|{SafeSdkId(notification.AppId)}|{notification.Kind}", Environment.TickCount64 / 1000.0, 5.0)) _log.Msg($"QuavaDor app notification [{notification.Kind}] from {SafeSdkId(notification.AppId)}.");
        }
        while (_sdkOpenRequests.TryDequeue(out var appId)) OpenRegisteredSdkApp(appId);
        // Status priority is active downloads, then failed sharing, then the app count. A job
        // counts as active when its state is ordered below Completed. Example: one active job
        // shows "1 ACTIVE DOWNLOAD" in amber; with no jobs and three apps it shows "3 MOD APPS
        // READY" in cyan.
        if (_osStatusText != null && _hub?.activeSelf == true) { var active = _jobs.Values.Count(job => job.State < DownloadState.Completed); var mods = QuavaDorApi.RegisteredAppCount; _osStatusText.text = active > 0 ? $"{active} ACTIVE DOWNLOAD{(active == 1 ? "" : "S")}" : _sharingState == AvatarSharingState.Failed ? "FUSION SHARING NEEDS ATTENTION" : mods <= 0 ? "SYSTEM READY" : $"{mods} MOD APP{(mods == 1 ? "" : "S")} READY"; _osStatusText.color = active > 0 ? Amber : _sharingState == AvatarSharingState.Failed ? Red : Cyan; }
        // Forces a rebuild once the deadline set by the last refresh has passed, so the catalog
        // follows mods that register or unregister.
        if (_codeModsPage?.activeSelf == true && Time.unscaledTime >= _nextCodeModRefresh) RefreshCodeMods(true);
        // The minimap capture camera is switched off whenever its page is hidden, instead of being
        // left rendering.
        if (_miniMapPage?.activeSelf == true) TickMiniMap(); else if (_miniMapCaptureCamera?.enabled == true) _miniMapCaptureCamera.enabled = false;
        if (_portalPlacementStage != PortalPlacementStage.None || _activePortal != null) TickPortals();
        if (_pendingPortalLevelModId != 0L) TickPortalLevelDownload();
        // The notification center is rebuilt every tick while it is visible.
        if (_notificationsPage?.activeSelf == true) RefreshNotificationCenter();
    }
    private void RefreshNotificationCenter()
    {
        if (_notificationText == null) return;
        // A job counts as active when its state is below Completed. Failed jobs are counted apart
        // from completed ones.
        var active = _jobs.Values.Count(job => job.State < DownloadState.Completed); var completed = _jobs.Values.Count(job => job.State == DownloadState.Completed); var failed = _jobs.Values.Count(job => job.State == DownloadState.Failed);
        var sharing = _sharingState switch { AvatarSharingState.Ready or AvatarSharingState.Announced => "Fusion sharing ready", AvatarSharingState.Failed => "Fusion sharing needs a rescan", _ => "Fusion sharing idle" };
        _notificationText.text = $"{active} active download{(active == 1 ? "" : "s")}\n{completed} completed • {failed} failed\n\n{sharing}";
        if (!string.IsNullOrWhiteSpace(_latestSdkNotification)) _notificationText.text += $"\n\n{_latestSdkNotification}";
        // Red wins when any download has failed or sharing has failed; amber shows only pending
        // work.
        _notificationText.color = failed > 0 || _sharingState == AvatarSharingState.Failed ? Red : active > 0 ? Amber : Cyan;
    }
    /// <summary>
    /// Does nothing unless the mod apps page is visible. On any failure the whole rebuild is
    /// abandoned, and the error is reported under a single throttle key.
    /// </summary>
    private void RefreshCodeMods(bool force)
    {
        if (_codeModsPage?.activeSelf != true) return;
        // A non-forced call is skipped until the deadline. Every run, forced or not, pushes the
        // deadline 1.5 seconds ahead.
        if (!force && Time.unscaledTime < _nextCodeModRefresh) return;
        _nextCodeModRefresh = Time.unscaledTime + 1.5f;
        try
        {
            _codeModItems.Clear();
            // The SDK branch needs both an open app and an open page; with the app alone, the
            // catalog is built instead.
            if (_activeSdkApp is not null && _activeSdkPage is not null)
            {
                foreach (var control in _activeSdkPage.Controls)
                    try
                    {
                        if (_codeModQuery.Length > 0 && !control.Label.Contains(_codeModQuery, StringComparison.OrdinalIgnoreCase) && !control.Description.Contains(_codeModQuery, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Page links carry their target page, so choosing the row can navigate. A
                        // control that throws is logged under its own key and skipped, and the
                        // rest of the page is still listed.
                        _codeModItems.Add(new(control.Label, DescribeSdkControl(control), control is QuavaDorPageLink link ? link.Page : null, control));
                    }
                    catch (Exception ex) { ThrottledOsError("sdk-control-" + SafeSdkId(_activeSdkApp.Id) + "-" + SafeSdkId(control.Id), ex); }
            }
            else if (_showLegacyBoneMenu)
            {
                // A null page means the BoneMenu root.
                var parent = _activeBoneMenuPage ?? Page.Root;
                // Reflected custom manager controls are listed before the BoneMenu elements of the
                // same page.
                var controls = SnapshotCustomManagerControls(parent);
                if (controls.Count > 0)
                    foreach (var control in controls)
                        if (_codeModQuery.Length <= 0 || control.Label.Contains(_codeModQuery, StringComparison.OrdinalIgnoreCase) || control.Detail.Contains(_codeModQuery, StringComparison.OrdinalIgnoreCase))
                            _codeModItems.Add(new(control.Label, control.Detail, null, control));
                foreach (var element in SnapshotBoneMenuElements(parent))
                {
                    if (element is null) continue;
                    var name = GetStringMember(element, "ElementName", "Unnamed control");
                    // Entries whose name contains QuavaDor are dropped only at the root level, not
                    // on deeper pages.
                    if (_activeBoneMenuPage is null &&
                        name.Contains("QuavaDor", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (_codeModQuery.Length > 0 && !name.Contains(_codeModQuery, StringComparison.OrdinalIgnoreCase) && !DescribeBoneMenuElement(element).Contains(_codeModQuery, StringComparison.OrdinalIgnoreCase)) continue;
                    // An element with a linked page becomes a navigable row; any other element
                    // shows its own description.
                    var page = GetMember(element, "LinkedPage"); _codeModItems.Add(new(name, page is not null ? "Open legacy controls" : DescribeBoneMenuElement(element), page, element));
                }
            }
            else
            {
                // Normalized names of SDK apps and BoneMenu entries go into represented, so the
                // loaded-mods pass does not list the same mod twice.
                var represented = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var nativeCount = 0;
                foreach (var mod in QuavaDorApi.GetRegisteredApps())
                {
                    if (!mod.Available) continue;
                    // Available apps are recorded before the mode and query filters, so an app
                    // hidden by those filters still suppresses its loaded-mod duplicate.
                    represented.Add(NormalizeCodeModName(mod.Name));
                    if (_codeModCatalogMode == CodeModCatalogMode.Community && mod.Community is null)
                        continue;
                    // The is-pattern binds tighter than &&. An app is shown only in the All,
                    // Community or Managers modes, only if it is a manager mod when the mode is
                    // Managers, and only if its name or author matches the query.
                    if (_codeModCatalogMode is CodeModCatalogMode.All or CodeModCatalogMode.Community or CodeModCatalogMode.Managers &&
                        (_codeModCatalogMode != CodeModCatalogMode.Managers || IsManagerMod(mod.Name)) &&
                        (_codeModQuery.Length <= 0 || mod.Name.Contains(_codeModQuery, StringComparison.OrdinalIgnoreCase) || mod.Author.Contains(_codeModQuery, StringComparison.OrdinalIgnoreCase)))
                    {
                        var news = mod.Notifications > 0 ? $" • {mod.Notifications} new" : string.Empty;
                        var category = mod.Community is null ? string.Empty : $" • {mod.Community.Category}";
                        // Community mode shows the category and summary. Other modes show
                        // something like "By Author • v1.2 • Tools • 3 new", where the category
                        // and notice parts appear only when present.
                        var detail = _codeModCatalogMode == CodeModCatalogMode.Community && mod.Community is not null ? $"{mod.Community.Category} • {mod.Community.Summary}" : $"By {mod.Author} • v{mod.Version}{category}{news}";
                        _codeModItems.Add(new CodeModSnapshot(mod.Name, detail, mod, null)); nativeCount++;
                    }
                }
                var managerCount = 0;
                if (_codeModCatalogMode is CodeModCatalogMode.All or CodeModCatalogMode.Managers or CodeModCatalogMode.BoneMenu)
                    foreach (var element in SnapshotBoneMenuElements(Page.Root))
                    {
                        if (element is null)
                            continue;
                        var legacyName = GetStringMember(element, "ElementName", "Unnamed mod");
                        if (legacyName.Contains("QuavaDor", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (_codeModCatalogMode == CodeModCatalogMode.Managers && !IsManagerMod(legacyName))
                            continue;
                        var legacyPage = GetMember(element, "LinkedPage");
                        var legacyDetail = legacyPage is not null ? "BoneMenu app • open controls" : DescribeBoneMenuElement(element);
                        // The name is recorded even when the query later hides the entry, but
                        // entries dropped by the Managers filter are not recorded.
                        represented.Add(NormalizeCodeModName(legacyName));
                        if (_codeModQuery.Length <= 0 || legacyName.Contains(_codeModQuery, StringComparison.OrdinalIgnoreCase) || legacyDetail.Contains(_codeModQuery, StringComparison.OrdinalIgnoreCase))
                        {
                            _codeModItems.Add(new(legacyName, legacyDetail, legacyPage, element)); managerCount++;
                        }
                    }

                if (_codeModCatalogMode is CodeModCatalogMode.All or CodeModCatalogMode.Managers or CodeModCatalogMode.Loaded)
                    RefreshLoadedCodeModCache();
                if (_codeModCatalogMode is CodeModCatalogMode.All or CodeModCatalogMode.Managers or CodeModCatalogMode.Loaded)
                    foreach (var loaded in _loadedCodeMods)
                    {
                        if (loaded.Name.Contains("QuavaDor", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (_codeModCatalogMode == CodeModCatalogMode.Managers && !IsManagerMod(loaded.Name))
                            continue;
                        var loadedName = NormalizeCodeModName(loaded.Name);
                        // Each represented name is compared through CodeModNamesMatch, not by
                        // plain equality.
                        if (represented.Any(representedName => CodeModNamesMatch(representedName, loadedName)))
                            continue;
                        if (_codeModQuery.Length <= 0 || loaded.Name.Contains(_codeModQuery, StringComparison.OrdinalIgnoreCase) || loaded.Author.Contains(_codeModQuery, StringComparison.OrdinalIgnoreCase))
                        {
                            var version = string.IsNullOrWhiteSpace(loaded.Version) ? string.Empty : " • v" + loaded.Version;
                            // Loaded mods have no page or element, so their rows can be shown but
                            // lead nowhere.
                            _codeModItems.Add(new(loaded.Name, "Loaded" + version + " • no wrist controls", null, null));
                        }
                    }

                if (_codeModCatalogMode is CodeModCatalogMode.All or CodeModCatalogMode.BoneMenu)
                {
                    // This pinned entry matches a query by its own label text.
                    if (_codeModQuery.Length == 0 || "OPEN FULL BONEMENU".Contains(_codeModQuery, StringComparison.OrdinalIgnoreCase))
                    {
                        _codeModItems.Add(new("OPEN FULL BONEMENU", "Fallback for custom controls", Page.Root, null));
                    }
                }
                // The counts are taken after query filtering, so a new search can also change the
                // signature and log the catalog line again.
                var signature = $"{nativeCount}|{managerCount}|{_loadedCodeMods.Count}";
                if (!signature.Equals(_lastCodeModCatalogSignature, StringComparison.Ordinal))
                {
                    _lastCodeModCatalogSignature = signature;
                    _log.Msg(
                        $"QuavaDor Mod Apps catalog refreshed: {nativeCount} native, {managerCount} BoneMenu, {_loadedCodeMods.Count} loaded code mods.");
                }
            }

            // Adds a placeholder row with no page or element when nothing matched. Example: in
            // Loaded mode the placeholder reads "No loaded apps found".
            if (_codeModItems.Count == 0) _codeModItems.Add(new(_activeSdkApp is null ? "No " + _codeModCatalogMode.ToString().ToLowerInvariant() + " apps found" : "This page is empty", _activeSdkApp is null ? "Developers publish installed apps with QuavaDor.SDK" : "No controls match this search", null, null));
            RefreshCodeModRows();
        }
        catch (Exception ex) { ThrottledOsError("codemods-discovery", ex); }
    }
    /// <summary>
    /// Paints up to four items of the current page into the row widgets and updates the title, mode
    /// button and page counter.
    /// </summary>
    private void RefreshCodeModRows()
    {
        // Example: 9 items give ceil(2.25) = 3 pages, and the index is clamped to 0 through 2. An
        // empty list still counts as one page, so the clamp range never inverts.
        var total = Math.Max(1, (int)Math.Ceiling(_codeModItems.Count / 4.0)); _codeModPageIndex = Math.Clamp(_codeModPageIndex, 0, total - 1);
        // The title comes from the open SDK page first, then the legacy page name, then the
        // catalog mode.
        if (_codeModTitle is not null) _codeModTitle.text = _activeSdkPage?.Title ?? (_showLegacyBoneMenu ? _activeBoneMenuPage is null ? "LEGACY BONEMENU" : GetStringMember(_activeBoneMenuPage, "Name", "MOD CONTROLS") : _codeModCatalogMode switch { CodeModCatalogMode.Community => "COMMUNITY", CodeModCatalogMode.Managers => "MOD MANAGERS", CodeModCatalogMode.BoneMenu => "BONEMENU APPS", CodeModCatalogMode.Loaded => "LOADED MODS", _ => "MOD APPS" });
        // The mode button is hidden inside an SDK app or the legacy view. Its label names the mode
        // the next press will switch to, not the current one.
        if (_codeModCommunityButton is not null) { _codeModCommunityButton.Root.SetActive(_activeSdkApp is null && !_showLegacyBoneMenu); _codeModCommunityButton.Label.text = _codeModCatalogMode switch { CodeModCatalogMode.All => "COMMUNITY", CodeModCatalogMode.Community => "MANAGERS", CodeModCatalogMode.Managers => "BONEMENU", CodeModCatalogMode.BoneMenu => "LOADED", _ => "ALL APPS" }; }
        if (_codeModPosition is not null) _codeModPosition.text = $"{_codeModPageIndex + 1} / {total}";
        for (var i = 0; i < _codeModRows.Count; i++)
        {
            // Row i shows item pageIndex*4+i, which matches the four items per page used in the
            // page count.
            var row = _codeModRows[i]; var itemIndex = _codeModPageIndex * 4 + i;
            // Rows past the end are hidden and their Source is cleared, so no stale item is left
            // attached to them.
            if (itemIndex >= _codeModItems.Count) { row.Main.Root.SetActive(false); row.Minus.Root.SetActive(false); row.Plus.Root.SetActive(false); row.Source = null; continue; }
            var item = _codeModItems[itemIndex]; row.Source = item; row.Main.Root.SetActive(true); row.Main.Label.text = item.Name; row.Detail.text = item.Detail;
            row.Main.Panel.color = item.Element is QuavaDorControl control ? SdkControlColor(control) : item.Page is QuavaDorApp ? DimCyan : Surface;
            // Only sliders, choices, colour inputs, adjustable manager controls and BoneMenu int
            // or float elements get the minus and plus buttons.
            var adjustable = item.Element is QuavaDorSlider || item.Element is QuavaDorChoice || item.Element is QuavaDorColorInput || item.Element is ReflectedManagerControl { Adjustable: true } || IsBoneMenuElement(item.Element, "IntElement") || IsBoneMenuElement(item.Element, "FloatElement");
            row.Minus.Root.SetActive(adjustable); row.Plus.Root.SetActive(adjustable);
        }
    }
    /// <summary>
    /// Wraps in both directions. Adding total before the modulo keeps the value non-negative;
    /// example with 3 pages: index 0 and direction -1 gives (0-1+3)%3 = 2, the last page.
    /// </summary>
    private void MoveCodeModPage(int direction) { var total = Math.Max(1, (int)Math.Ceiling(_codeModItems.Count / 4.0)); _codeModPageIndex = (_codeModPageIndex + direction + total) % total; RefreshCodeModRows(); }
}
