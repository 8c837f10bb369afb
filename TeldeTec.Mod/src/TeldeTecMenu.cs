/*
 * Builds and maintains the BoneMenu pages for an avatar mod manager: a home page, mod.io setup,
 * search with paged results, favorites, a download queue, the installed library with repair,
 * update and uninstall actions, and comfort settings for the wrist watch and hologram browser.
 * Menu callbacks run slow service calls on Task.Run workers. Each worker hands its UI changes back
 * through the shared `_mainThread` action queue, so pages are only rebuilt from queued actions or
 * direct menu callbacks. Outside code reports downloads, installs, avatar scans and equip results
 * through the public On* methods, and each one redraws the affected pages. Most pages are cleared
 * with RemoveAll and rebuilt in full from current state rather than patched.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TeldeTec.Downloads;
using TeldeTec.Models;
using TeldeTec.Persistence;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace TeldeTec.Mod;

/// <summary>
/// Owns the menu page references and the small UI state (search inputs, job list, per-mod status
/// lines) that the rebuild methods read. Dispose releases only the thumbnail cache.
/// </summary>
internal sealed class TeldeTecMenu : IDisposable
{
    /// <summary>
    /// Source of mod.io readiness, search, install, favorites, preferences and installed records;
    /// most actions here end in a call on it.
    /// </summary>
    private readonly TeldeTecService _service;
    /// <summary>
    /// Queue of actions that worker tasks fill so that page rebuilds and watch status changes run
    /// outside the Task.Run threads.
    /// </summary>
    private readonly ConcurrentQueue<Action> _mainThread;
    private readonly TeldeTecWristWatch _watch;
    private readonly TeldeTecRuntime _runtime;
    private readonly TeldeTecAvatarBrowser _browser;
    private readonly string _platformName;
    private readonly MelonLogger.Instance _log;
    private readonly TeldeTecThumbnailCache _thumbnails;
    private readonly LobbyAvatarSharingBridge _sharing;

    /// <summary>
    /// Page references stay null until Create or CreateSimpleMenu builds them, so every rebuild
    /// method returns early when its page is null.
    /// </summary>
    private Page? _root;
    private Page? _home;
    private Page? _discover;
    private Page? _setup;
    private Page? _results;
    private Page? _downloads;
    private Page? _installed;
    private Page? _favorites;
    private Page? _updates;
    /// <summary>
    /// Search inputs are edited by the Discover page widgets and read by RunSearch when it builds a
    /// request.
    /// </summary>
    private ModSort _sort = ModSort.Trending;
    /// <summary>
    /// Last request sent, used by ShowResults as a fallback when the returned page lacks a usable
    /// offset or limit.
    /// </summary>
    private ModSearchRequest? _lastSearch;
    /// <summary>
    /// Latest snapshot of each download job, keyed by job id and overwritten on every progress
    /// report.
    /// </summary>
    private readonly Dictionary<Guid, DownloadJob> _jobs = new();
    /// <summary>
    /// Job ids in the order they were first reported; RebuildDownloads walks it backwards so the
    /// newest jobs are listed first.
    /// </summary>
    private readonly List<Guid> _jobOrder = new();
    /// <summary>
    /// Detail sub-pages created under the installed page, kept so the next rebuild can remove them
    /// before creating new ones.
    /// </summary>
    private readonly List<Page> _installedDetailPages = new();
    /// <summary>
    /// Per-mod status line (update check, repair, uninstall progress or error) shown on that mod's
    /// installed detail page until replaced or removed.
    /// </summary>
    private readonly Dictionary<long, string> _maintenanceStatus = new();
    /// <summary>
    /// Mod ids whose avatar should be opened in the browser once its avatars are reported;
    /// OnAvatarsChanged consumes each id once.
    /// </summary>
    private readonly HashSet<long> _projectAfterInstall = new();
    /// <summary>
    /// Result of the last update scan, replaced as a whole when a scan finishes; starts empty so
    /// the update page shows no entries before the first scan.
    /// </summary>
    private IReadOnlyList<ModUpdateInfo> _availableUpdates = Array.Empty<ModUpdateInfo>();
    /// <summary>
    /// Status line shown on the installed page, set by runtime, equip and uninstall events.
    /// </summary>
    private string _runtimeStatus = "Asset Warehouse initializing";
    private string _query = string.Empty;
    private string _creator = string.Empty;
    private bool _avatarsOnly = true;

    public TeldeTecMenu(
        TeldeTecService service,
        ConcurrentQueue<Action> mainThread,
        TeldeTecWristWatch watch,
        TeldeTecRuntime runtime,
        TeldeTecAvatarBrowser browser,
        TeldeTecThumbnailCache thumbnails,
        string platformName,
        MelonLogger.Instance log,
        LobbyAvatarSharingBridge? sharing = null)
    {
        // The optional sharing bridge falls back to a new instance built from the same logger, so
        // `_sharing` is never null after construction.
        _service = service;
        _mainThread = mainThread;
        _watch = watch;
        _runtime = runtime;
        _browser = browser;
        _platformName = platformName;
        _log = log;
        _thumbnails = thumbnails;
        _sharing = sharing ?? new LobbyAvatarSharingBridge(log);
    }
    /// <summary>
    /// Sends the user to setup while mod.io is not ready and the setup page exists, otherwise to
    /// home, and finally to the root page. If none of the pages has been built yet, nothing opens.
    /// </summary>
    public void Open()
    {
        if (!_service.ModIoReady && _setup is not null) Menu.OpenPage(_setup);
        else if (_home is not null) Menu.OpenPage(_home);
        else if (_root is not null) Menu.OpenPage(_root);
    }

    /// <summary>
    /// Both shortcuts go to the avatar browser rather than to menu pages: Discover opens its search
    /// view, Installed opens its normal view.
    /// </summary>
    public void OpenDiscover() => _browser.OpenSearch();
    public void OpenInstalled() => _browser.Open();

    /// <summary>
    /// Rebuilds first so the page shows the current job list when it opens.
    /// </summary>
    public void OpenDownloads()
    {
        RebuildDownloads();
        if (_downloads is not null) Menu.OpenPage(_downloads);
    }

    /// <summary>
    /// Builds the menu tree. CreateSimpleMenu runs first and assigns the root page; the fuller tree
    /// below runs only when the root is still null after that call.
    /// </summary>
    public void Create()
    {
        CreateSimpleMenu();
        if (_root is not null) return;

        // The root is created under BoneMenu's global root; the other pages below hang off it or
        // off its children.
        _root = TeldeTecTheme.Style(Page.Root.CreatePage(TeldeTecTheme.Brand("QuavaDor // Holo Link"), TeldeTecTheme.Cyan, 0, true),
            root: true, width: 0.91f);
        _home = TeldeTecTheme.Style(_root.CreatePage(TeldeTecTheme.PageTitle("◈", "Home"), TeldeTecTheme.Cyan, 0, true), root: true, width: 0.88f);

        var settings = TeldeTecTheme.Style(_root.CreatePage(TeldeTecTheme.PageTitle("⚙", "Settings"), TeldeTecTheme.Violet, 0, true), width: 0.88f);
        // Setup sits under Settings here, while CreateSimpleMenu puts it directly under the root.
        _setup = TeldeTecTheme.Style(settings.CreatePage(TeldeTecTheme.PageTitle("◇", "mod.io Setup"), TeldeTecTheme.Amber, 0, true), width: 0.88f);
        RebuildSetup();

        _discover = TeldeTecTheme.Style(_root.CreatePage(TeldeTecTheme.PageTitle("⌕", "Search"), TeldeTecTheme.Cyan, 0, true), width: 0.88f);
        // Title rows use an empty callback so they render as non-interactive labels.
        _discover.CreateFunction(TeldeTecTheme.Brand("Find a BONELAB avatar"), Color.white, () => { });
        // Text input is trimmed and null becomes empty, so RunSearch always receives a non-null
        // query.
        _discover.CreateString(TeldeTecTheme.Label("Name", "Type an avatar name"), TeldeTecTheme.Cyan, _query, value => _query = value?.Trim() ?? string.Empty);
        _discover.CreateString(TeldeTecTheme.Label("Creator", "Optional"), TeldeTecTheme.Blue, _creator, value => _creator = value?.Trim() ?? string.Empty);
        _discover.CreateBool(TeldeTecTheme.Label("Avatars only", "Recommended"), TeldeTecTheme.Blue, _avatarsOnly, value => _avatarsOnly = value);
        // The enum widget reports a boxed Enum, which is cast back to ModSort.
        _discover.CreateEnum(TeldeTecTheme.Label("Sort", "Choose order"), TeldeTecTheme.Violet, _sort, value => _sort = (ModSort)value);
        _discover.CreateFunction(TeldeTecTheme.PrimaryAction("Search avatars"), TeldeTecTheme.Cyan, RunSearch);
        // Both shortcuts clear the name text but keep the creator and avatars-only filters, then
        // search from offset 0.
        _discover.CreateFunction(TeldeTecTheme.SecondaryAction("View trending"), TeldeTecTheme.Blue, () => { _query = string.Empty; _sort = ModSort.Trending; RunSearch(); });
        _discover.CreateFunction(TeldeTecTheme.SecondaryAction("Browse new releases"), TeldeTecTheme.Violet, () => { _query = string.Empty; _sort = ModSort.Newest; RunSearch(); });
        // Results is a child of Discover so the search flow stays inside one branch; ShowResults
        // and ShowError redraw it in place.
        _results = TeldeTecTheme.Style(_discover.CreatePage(TeldeTecTheme.PageTitle("◫", "Results"), TeldeTecTheme.Blue, 0, true), width: 0.88f);
        _results.CreateFunction(TeldeTecTheme.Status("Ready to search", TeldeTecTheme.BodyHex), TeldeTecTheme.Muted, () => { });

        _downloads = TeldeTecTheme.Style(_root.CreatePage(TeldeTecTheme.PageTitle("↓", "Downloads"), TeldeTecTheme.Cyan, 0, true), width: 0.88f);
        RebuildDownloads();
        _installed = TeldeTecTheme.Style(_root.CreatePage(TeldeTecTheme.PageTitle("✓", "My Avatars"), TeldeTecTheme.Green, 0, true), width: 0.88f);
        RebuildInstalled();
        _updates = TeldeTecTheme.Style(_installed.CreatePage(TeldeTecTheme.PageTitle("↻", "Updates"), TeldeTecTheme.Blue, 0, true), width: 0.88f);
        RebuildUpdateCenter();
        // Saved favorites are also created under Discover. The loading placeholder is drawn before
        // the asynchronous load so the page is never empty while it waits.
        _favorites = TeldeTecTheme.Style(_discover.CreatePage(TeldeTecTheme.PageTitle("★", "Saved"), TeldeTecTheme.Amber, 0, true), width: 0.88f);
        RebuildFavoritesLoading();
        LoadFavorites();

        settings.CreateFunction(TeldeTecTheme.Brand("Simple controls"), Color.white, () => { });
        // The connection row is evaluated once at build time, so it does not change after setup
        // completes; Home and Setup are redrawn by their own rebuilds.
        settings.CreateFunction(TeldeTecTheme.Status(_service.ModIoReady ? "mod.io connected" : "mod.io setup required",
            _service.ModIoReady ? TeldeTecTheme.GoodHex : TeldeTecTheme.WarnHex), _service.ModIoReady ? TeldeTecTheme.Green : TeldeTecTheme.Amber,
            () => { if (_setup is not null) Menu.OpenPage(_setup); });
        settings.CreateFunction(TeldeTecTheme.Label("Platform", _platformName), TeldeTecTheme.Blue, () => { });
        settings.CreateFunction(TeldeTecTheme.Label("Cache", "30 min · offline fallback"), TeldeTecTheme.Cyan, () => { });
        settings.CreateFunction(TeldeTecTheme.Label("Installer", "Verified safe mode"), TeldeTecTheme.Green, () => { });
        settings.CreateFunction(TeldeTecTheme.Label("Fusion", _runtime.FusionStatus), TeldeTecTheme.Green, () => { });
        settings.CreateFunction(TeldeTecTheme.Label("Performance", "Tablet previews use no Marrow grips"), TeldeTecTheme.Blue, () => { });
        // Picking a preset overwrites several watch and hologram values at once through
        // ApplyComfortPreset.
        settings.CreateEnum(TeldeTecTheme.Label("Comfort preset", "Apply a complete layout preset"), TeldeTecTheme.Violet,
            _service.Preferences.ComfortPreset, value => ApplyComfortPreset((TeldeTecComfortPreset)value));
        // Each setting writes the value straight into the watch or preferences object, then starts
        // an asynchronous save; saves are not debounced, so every slider step writes once.
        settings.CreateBool(TeldeTecTheme.Label("Wrist watch", "Enabled"), TeldeTecTheme.Cyan, _watch.Enabled, value => { _watch.Enabled = value; SavePreferences(); });
        settings.CreateBool(TeldeTecTheme.Label("Clock wake", "Look to show time"), TeldeTecTheme.Blue, _watch.RaiseToOpen, value => { _watch.RaiseToOpen = value; SavePreferences(); });
        settings.CreateBool(TeldeTecTheme.Label("Wrist", "Use left hand"), TeldeTecTheme.Cyan, _watch.UseLeftWrist, value => { _watch.UseLeftWrist = value; SavePreferences(); });
        // The float arguments are increment, minimum and maximum: the watch scale moves in steps
        // of 0.05 between 0.65 and 1.6.
        settings.CreateFloat(TeldeTecTheme.Label("Watch size", "Scale"), TeldeTecTheme.Blue, _watch.WatchScale, 0.05f, 0.65f, 1.6f,
            value => { _watch.WatchScale = value; SavePreferences(); });
        // Minimum and maximum are both 1, so this slider holds the wake delay at one second.
        settings.CreateFloat(TeldeTecTheme.Label("Watch wake", "1 second"), TeldeTecTheme.Violet, _watch.DwellSeconds, 0.25f, 1f, 1f,
            value => { _watch.DwellSeconds = value; SavePreferences(); });
        settings.CreateFloat(TeldeTecTheme.Label("Wrist height", "Outward offset"), TeldeTecTheme.Cyan, _watch.OutwardOffset, 0.002f, 0.015f, 0.06f,
            value => { _watch.OutwardOffset = value; SavePreferences(); });
        settings.CreateFloat(TeldeTecTheme.Label("Wrist position", "Finger offset"), TeldeTecTheme.Blue, _watch.FingerOffset, 0.002f, -0.055f, 0.025f,
            value => { _watch.FingerOffset = value; SavePreferences(); });
        settings.CreateFloat(TeldeTecTheme.Label("Watch along arm", "Elbow to hand"), TeldeTecTheme.Cyan, _watch.ForearmOffset, 0.005f, -0.08f, 0.03f,
            value => { _watch.ForearmOffset = value; SavePreferences(); });
        // Settings that change how the hologram browser looks also call Refresh so the open
        // browser redraws with the new value before it is saved.
        settings.CreateBool(TeldeTecTheme.Label("Motion", "Reduced"), TeldeTecTheme.Violet, _watch.ReducedMotion, value => { _watch.ReducedMotion = value; _browser.Refresh(); SavePreferences(); });
        settings.CreateFunction(TeldeTecTheme.SecondaryAction("Recenter wrist watch"), TeldeTecTheme.Cyan, _watch.Recenter);
        settings.CreateFunction(TeldeTecTheme.Label("Instant equip", "Patch 6 guarded runtime"), TeldeTecTheme.Green, () => { });
        settings.CreateFunction(TeldeTecTheme.Label("Avatar Browser", "Safe grip or pinch controls"), TeldeTecTheme.Cyan, _browser.Open);
        settings.CreateBool(TeldeTecTheme.Label("Hologram effects", "Scan lines and energy rings"), TeldeTecTheme.Cyan, _service.Preferences.HologramEffects,
            value => { _service.Preferences.HologramEffects = value; _browser.Refresh(); SavePreferences(); });
        settings.CreateBool(TeldeTecTheme.Label("Controller feedback", "Haptics"), TeldeTecTheme.Blue, _service.Preferences.HapticsEnabled,
            value => { _service.Preferences.HapticsEnabled = value; SavePreferences(); });
        settings.CreateBool(TeldeTecTheme.Label("Wardrobe audio", "Spatial UI sounds"), TeldeTecTheme.Violet, _service.Preferences.SoundsEnabled,
            value => { _service.Preferences.SoundsEnabled = value; SavePreferences(); });
        // Projection distance steps by 0.05 between 0.45 and 0.95; the label gives the unit as
        // metres from the headset.
        settings.CreateFloat(TeldeTecTheme.Label("Projection distance", "Meters from headset"), TeldeTecTheme.Cyan, _service.Preferences.CarouselDistance, 0.05f, 0.45f, 0.95f,
            value => { _service.Preferences.CarouselDistance = value; _browser.Refresh(); SavePreferences(); });
        settings.CreateFloat(TeldeTecTheme.Label("Projection size", "Avatar and rack scale"), TeldeTecTheme.Blue, _service.Preferences.HologramScale, 0.05f, 0.7f, 1.4f,
            value => { _service.Preferences.HologramScale = value; _browser.Refresh(); SavePreferences(); });
        settings.CreateFloat(TeldeTecTheme.Label("Equip zone", "Chest target size"), TeldeTecTheme.Violet, _service.Preferences.EquipZoneScale, 0.05f, 0.7f, 1.6f,
            value => { _service.Preferences.EquipZoneScale = value; _browser.Refresh(); SavePreferences(); });
        settings.CreateFloat(TeldeTecTheme.Label("Hologram glow", "Brightness"), TeldeTecTheme.Cyan, _service.Preferences.HologramBrightness, 0.05f, 0.35f, 1.5f,
            value => { _service.Preferences.HologramBrightness = value; _browser.Refresh(); SavePreferences(); });
        // Restores the hologram preference values and leaves the watch placement settings
        // untouched.
        settings.CreateFunction(TeldeTecTheme.SecondaryAction("Reset hologram comfort settings"), TeldeTecTheme.Muted, ResetHologramPreferences);
        // Home is drawn last because it links to pages built above.
        RebuildHome();
    }

    /// <summary>
    /// Builds the compact root with a browser launcher, Downloads, Settings and mod.io setup. It
    /// always assigns `_root`, which Create checks right after calling it.
    /// </summary>
    private void CreateSimpleMenu()
    {
        _root = TeldeTecTheme.Style(Page.Root.CreatePage(TeldeTecTheme.Brand("QuavaDor // Avatar Browser"), TeldeTecTheme.Cyan, 0, true),
            root: true, width: 0.91f);
        // Wrapped in a lambda, so the browser instance is resolved when the button is pressed.
        _root.CreateFunction(TeldeTecTheme.PrimaryAction("Open Avatar Browser"), TeldeTecTheme.Cyan, () => _browser.Open());
        _downloads = TeldeTecTheme.Style(_root.CreatePage(TeldeTecTheme.PageTitle("↓", "Downloads"), TeldeTecTheme.Blue, 0, true), width: 0.88f);
        RebuildDownloads();

        var settings = TeldeTecTheme.Style(_root.CreatePage(TeldeTecTheme.PageTitle("⚙", "Settings"), TeldeTecTheme.Violet, 0, true), width: 0.88f);
        settings.CreateBool(TeldeTecTheme.Label("Wrist launcher", "Enabled"), TeldeTecTheme.Cyan, _watch.Enabled,
            value => { _watch.Enabled = value; SavePreferences(); });
        settings.CreateBool(TeldeTecTheme.Label("Clock wake", "Look at wrist for 1 second"), TeldeTecTheme.Blue, _watch.RaiseToOpen,
            value => { _watch.RaiseToOpen = value; SavePreferences(); });
        settings.CreateBool(TeldeTecTheme.Label("Wrist side", "Use left wrist"), TeldeTecTheme.Cyan, _watch.UseLeftWrist,
            value => { _watch.UseLeftWrist = value; SavePreferences(); });
        // Labelled as the scale for both wrist and browser, but it writes only the watch scale;
        // the browser reads it through the watch if at all.
        settings.CreateFloat(TeldeTecTheme.Label("UI scale", "Wrist and browser"), TeldeTecTheme.Blue, _watch.WatchScale, 0.05f, 0.65f, 1.6f,
            value => { _watch.WatchScale = value; SavePreferences(); });
        settings.CreateFloat(TeldeTecTheme.Label("Wrist height", "Outward offset"), TeldeTecTheme.Cyan, _watch.OutwardOffset, 0.002f, 0.015f, 0.06f,
            value => { _watch.OutwardOffset = value; SavePreferences(); });
        settings.CreateFloat(TeldeTecTheme.Label("Wrist position", "Finger offset"), TeldeTecTheme.Blue, _watch.FingerOffset, 0.002f, -0.055f, 0.025f,
            value => { _watch.FingerOffset = value; SavePreferences(); });
        settings.CreateFloat(TeldeTecTheme.Label("Watch along arm", "Elbow to hand"), TeldeTecTheme.Cyan, _watch.ForearmOffset, 0.005f, -0.08f, 0.03f,
            value => { _watch.ForearmOffset = value; SavePreferences(); });
        // Unlike the matching setting in Create, this one does not call `_browser.Refresh`, so the
        // browser picks up the change on its next redraw.
        settings.CreateBool(TeldeTecTheme.Label("Reduced motion", "Simpler transitions"), TeldeTecTheme.Violet, _watch.ReducedMotion,
            value => { _watch.ReducedMotion = value; SavePreferences(); });
        settings.CreateBool(TeldeTecTheme.Label("Touch haptics", "One pulse per press"), TeldeTecTheme.Blue, _service.Preferences.HapticsEnabled,
            value => { _service.Preferences.HapticsEnabled = value; SavePreferences(); });
        settings.CreateFloat(TeldeTecTheme.Label("Equip zone", "Chest target size"), TeldeTecTheme.Cyan, _service.Preferences.EquipZoneScale, 0.05f, 0.7f, 1.6f,
            value => { _service.Preferences.EquipZoneScale = value; SavePreferences(); });
        settings.CreateFunction(TeldeTecTheme.SecondaryAction("Reattach wrist UI"), TeldeTecTheme.Cyan, _watch.Recenter);

        _setup = TeldeTecTheme.Style(_root.CreatePage(TeldeTecTheme.PageTitle("◇", "mod.io Setup"), TeldeTecTheme.Amber, 0, true), width: 0.88f);
        RebuildSetup();
        // A Discover page is created without entries. RebuildSetup checks it before showing its
        // Continue button, and the search widgets are added to it only in the fuller tree.
        _discover = TeldeTecTheme.Style(_root.CreatePage("Avatar Search Keyboard", TeldeTecTheme.Cyan, 0, false), width: 0.88f);
    }

    /// <summary>
    /// Redraws the home summary. The avatar count comes from the runtime at call time, so
    /// OnAvatarsChanged and SaveApiKey call this again to keep it current.
    /// </summary>
    private void RebuildHome()
    {
        if (_home is null) return;
        _home.RemoveAll();
        int local = _runtime.GetAllAvatars().Count;
        _home.CreateFunction(TeldeTecTheme.Brand("Suit up without leaving VR"), Color.white, () => { });
        // The status row doubles as a shortcut to setup and stays pressable even after the
        // connection is ready.
        _home.CreateFunction(TeldeTecTheme.Status(_service.ModIoReady ? "Ready" : "Finish mod.io setup", _service.ModIoReady ? TeldeTecTheme.GoodHex : TeldeTecTheme.WarnHex),
            _service.ModIoReady ? TeldeTecTheme.Green : TeldeTecTheme.Amber, () => { if (_setup is not null) Menu.OpenPage(_setup); });
        _home.CreateFunction(TeldeTecTheme.Label("Wrist link", "Look 1 sec for time - tap watch to open"), TeldeTecTheme.Cyan, () => { });
        _home.CreateFunction(TeldeTecTheme.Label("Avatar library", $"{local} ready"), TeldeTecTheme.Blue, () => { });
        _home.CreateFunction(TeldeTecTheme.Label("Multiplayer", _runtime.FusionStatus), TeldeTecTheme.Green, () => { });
        _home.CreateFunction(TeldeTecTheme.Hint("QuavaDorV4 — running on QuavaDorOS"), TeldeTecTheme.Muted, () => { });
        _home.CreateFunction(TeldeTecTheme.PrimaryAction("My avatars"), TeldeTecTheme.Green, OpenInstalled);
        _home.CreateFunction(TeldeTecTheme.PrimaryAction("Search mod.io"), TeldeTecTheme.Cyan, OpenDiscover);
        _home.CreateFunction(TeldeTecTheme.SecondaryAction("Downloads"), TeldeTecTheme.Blue, OpenDownloads);
    }

    /// <summary>
    /// Redraws setup with an optional feedback line. `error` switches that line to the danger
    /// colours; a null or blank status adds no line at all.
    /// </summary>
    private void RebuildSetup(string? status = null, bool error = false)
    {
        if (_setup is null) return;
        _setup.RemoveAll();
        _setup.CreateFunction(TeldeTecTheme.Brand("mod.io connection"), Color.white, () => { });
        _setup.CreateFunction(TeldeTecTheme.Status(_service.ModIoReady ? "Connected" : "One-time setup", _service.ModIoReady ? TeldeTecTheme.GoodHex : TeldeTecTheme.WarnHex),
            _service.ModIoReady ? TeldeTecTheme.Green : TeldeTecTheme.Amber, () => { });
        _setup.CreateFunction(TeldeTecTheme.Body("Online search works automatically. A personal read-only mod.io key can be saved locally as an optional backup."), Color.white, () => { });
        // The field starts empty, so a stored key is never shown back; submitting a value goes
        // straight to SaveApiKey.
        _setup.CreateString(TeldeTecTheme.Label("API key", "Input is saved locally"), TeldeTecTheme.Cyan, string.Empty, SaveApiKey);
        // Shows at most 52 characters of the key file path, cut by Truncate.
        _setup.CreateFunction(TeldeTecTheme.Hint("File · " + Truncate(_service.ApiKeyFilePath, 52)), TeldeTecTheme.Muted, () => { });
        if (!string.IsNullOrWhiteSpace(status)) _setup.CreateFunction(TeldeTecTheme.Status(status, error ? TeldeTecTheme.BadHex : TeldeTecTheme.GoodHex), error ? TeldeTecTheme.Danger : TeldeTecTheme.Green, () => { });
        // Continue is offered only when the key is accepted and the Discover page exists.
        if (_service.ModIoReady && _discover is not null)
            _setup.CreateFunction(TeldeTecTheme.PrimaryAction("Continue to Discover"), TeldeTecTheme.Cyan, OpenDiscover);
    }

    /// <summary>
    /// Shows an interim status at once, then saves the key on a worker. Success updates the watch,
    /// the setup status and the home page; failure shows the exception message cut to 48 characters
    /// in red. Neither branch touches pages directly from the worker.
    /// </summary>
    private void SaveApiKey(string value)
    {
        RebuildSetup("Saving securely…");
        _ = Task.Run(async () =>
        {
            try
            {
                await _service.ConfigureApiKeyAsync(value).ConfigureAwait(false);
                _mainThread.Enqueue(() => { _watch.SetStatus("MOD.IO CONNECTED", false, true); RebuildSetup("API key saved · restart not required"); RebuildHome(); });
            }
            catch (Exception ex)
            {
                _mainThread.Enqueue(() => { RebuildSetup(Truncate(ex.Message, 48), true); });
            }
        });
    }

    /// <summary>
    /// Parameterless overload so the method group can be passed to CreateFunction; every fresh
    /// search starts at offset 0.
    /// </summary>
    private void RunSearch()
    {
        RunSearch(0);
    }

    /// <summary>
    /// Starts a search page at `offset`. Without mod.io ready it redirects to setup. Otherwise it
    /// shows a placeholder, opens Results at once, and fetches on a worker; ShowResults or
    /// ShowError later replaces the placeholder.
    /// </summary>
    private void RunSearch(int offset)
    {
        if (!_service.ModIoReady)
        {
            RebuildSetup("Add an API key before searching", true);
            if (_setup is not null) Menu.OpenPage(_setup);
            return;
        }
        if (_results is null) return;
        _results.RemoveAll();
        _results.CreateFunction(TeldeTecTheme.Brand("Searching mod.io"), Color.white, () => { });
        _results.CreateFunction(TeldeTecTheme.Status("Finding the best matches", TeldeTecTheme.WarnHex), TeldeTecTheme.Amber, () => { });
        // A fixed 35% bar is only a busy indicator; no real progress is reported.
        _results.CreateFunction(TeldeTecTheme.ProgressBar(0.35), TeldeTecTheme.Cyan, () => { });
        Menu.OpenPage(_results);
        // Page size is fixed at 20. A negative offset is clamped to 0, the "Avatar" tag filter is
        // applied only while avatars-only is on, and a blank creator becomes null so no creator
        // filter is sent.
        var request = new ModSearchRequest(_query, _avatarsOnly ? "Avatar" : null,
            string.IsNullOrWhiteSpace(_creator) ? null : _creator, _sort, Math.Max(0, offset), 20);
        // Saved before the request is sent, so ShowResults can fall back to it for offset and
        // limit.
        _lastSearch = request;
        // Logs only the query length and offset, not the query text.
        _log.Msg($"Searching the BONELAB mod.io catalog (query length {request.Query?.Length ?? 0}, offset {request.Offset}).");
        _ = Task.Run(async () =>
        {
            try
            {
                var page = await _service.SearchAsync(request).ConfigureAwait(false);
                _mainThread.Enqueue(() => ShowResults(page));
            }
            catch (Exception ex) { _mainThread.Enqueue(() => ShowError(ex.Message)); }
        });
    }

    /// <summary>
    /// Renders one page of mod.io results as a row of detail sub-pages with paging buttons. An
    /// empty page gets a short no-match message and no paging.
    /// </summary>
    private void ShowResults(ModIoPage<ModIoMod> page)
    {
        if (_results is null) return;
        _log.Msg($"QuavaDor search returned {page.Data.Count} visible results out of {page.ResultTotal} matches.");
        _results.RemoveAll();
        if (page.Data.Count == 0)
        {
            _results.CreateFunction(TeldeTecTheme.Brand("Search complete"), Color.white, () => { });
            _results.CreateFunction(TeldeTecTheme.Status("No matches found", TeldeTecTheme.BodyHex), TeldeTecTheme.Muted, () => { });
            _results.CreateFunction(TeldeTecTheme.Hint("Try a shorter name or a different creator."), TeldeTecTheme.Muted, () => { });
            return;
        }

        _results.CreateFunction(TeldeTecTheme.Brand($"{page.ResultTotal} matches"), Color.white, () => { });
        _results.CreateFunction(TeldeTecTheme.PrimaryAction("Open results on wrist tablet"), TeldeTecTheme.Cyan, () =>
        {
            _browser.Open();
            _browser.SetQuery(_query);
        });
        // Prefers the server's offset and limit and falls back to the last request, then to 20.
        // For offset 40, limit 20 and 95 matches: page 40/20+1 = 3 of ceil(95/20) = 5, Previous
        // goes to offset 20 and Next to 60 because 60 < 95.
        int currentOffset = page.ResultOffset >= 0 ? page.ResultOffset : _lastSearch?.Offset ?? 0;
        int pageSize = page.ResultLimit > 0 ? page.ResultLimit : _lastSearch?.Limit ?? 20;
        // Math.Max guards the division when the page size is 0; pageCount is at least 1 even when
        // the total is 0.
        int displayedPage = currentOffset / Math.Max(1, pageSize) + 1;
        int pageCount = Math.Max(1, (int)Math.Ceiling(page.ResultTotal / (double)Math.Max(1, pageSize)));
        _results.CreateFunction(TeldeTecTheme.Hint($"Page {displayedPage} of {pageCount}"), TeldeTecTheme.Muted, () => { });
        // Each mod gets its own sub-page; the lambdas capture that iteration's mod and details
        // page.
        foreach (var mod in page.Data)
        {
            // Green ● marks mods already installed and accent ○ marks the rest; the choice also
            // decides the action buttons further down.
            bool installed = _service.IsInstalled(mod.Id);
            string marker = installed ? "<color=#" + TeldeTecTheme.GoodHex + ">●</color>" : "<color=#" + TeldeTecTheme.AccentHex + ">○</color>";
            var details = TeldeTecTheme.Style(_results.CreatePage(marker + "  <b>" + TeldeTecTheme.Escape(Truncate(mod.Name, 25)) + "</b>",
                installed ? TeldeTecTheme.Green : TeldeTecTheme.Cyan, 0, true), width: 0.88f);
            // The thumbnail loads asynchronously and its callback sets the page logo later, so the
            // page can appear before its icon does.
            _thumbnails.Load(mod.Logo.Thumbnail, texture => details.Logo = texture);
            details.CreateFunction(TeldeTecTheme.Brand(installed ? "Installed" : "mod.io"), Color.white, () => { });
            details.CreateFunction(TeldeTecTheme.Label("TITLE", Truncate(mod.Name, 34)), Color.white, () => { });
            details.CreateFunction(TeldeTecTheme.Label("CREATOR", Truncate(mod.Author.DisplayName, 30)), TeldeTecTheme.Blue, () => { });
            details.CreateFunction(TeldeTecTheme.Label("DOWNLOADS", TeldeTecTheme.CompactNumber(mod.Stats.DownloadsTotal)), TeldeTecTheme.Cyan, () => { });
            details.CreateFunction(TeldeTecTheme.Stars(mod.Stats.Rating), TeldeTecTheme.Amber, () => { });
            // Shows only the first three tag names, joined with slashes.
            if (mod.Tags.Count > 0) details.CreateFunction(TeldeTecTheme.Label("TAGS", string.Join("  /  ", mod.Tags.Take(3).Select(tag => tag.Name))), TeldeTecTheme.Violet, () => { });
            details.CreateFunction(TeldeTecTheme.Body(Truncate(mod.Summary, 52)), Color.white, () => { });
            // The favorite state is read when the page is built. The button sends the opposite
            // state, and the page is not rebuilt afterwards, so its label keeps its old wording
            // until the next search.
            bool favorite = _service.IsFavorite(mod.Id);
            details.CreateFunction(TeldeTecTheme.SecondaryAction(favorite ? "Remove from favorites" : "Save to favorites"), TeldeTecTheme.Amber,
                () => ToggleFavorite(mod.Id, !favorite));
            if (installed)
            {
                // Only the first avatar of an installed mod is passed to the browser; the browser
                // opens selected at it.
                var avatars = _runtime.GetAvatars(mod.Id);
                if (avatars.Count > 0)
                {
                    var firstAvatar = avatars[0];
                    details.CreateFunction(TeldeTecTheme.PrimaryAction("Open installed avatars"), TeldeTecTheme.Cyan,
                        () => OpenAvatar(firstAvatar));
                }
                details.CreateFunction(TeldeTecTheme.SecondaryAction("Check for update"), TeldeTecTheme.Blue,
                    () => CheckForUpdate(mod.Id));
            }
            else
            {
                // "Download + project" marks the mod in `_projectAfterInstall`, so its first
                // avatar opens once the install is scanned.
                details.CreateFunction(TeldeTecTheme.PrimaryAction("Download + project"), TeldeTecTheme.Green,
                    () => QueueInstall(mod, projectAfterInstall: true));
                details.CreateFunction(TeldeTecTheme.SecondaryAction("Download only"), TeldeTecTheme.Blue,
                    () => QueueInstall(mod, projectAfterInstall: false));
            }
        }
        // Previous is shown only away from the first page, and its target offset is clamped at 0.
        if (currentOffset > 0)
            _results.CreateFunction(TeldeTecTheme.SecondaryAction("Previous page"), TeldeTecTheme.Blue,
                () => RunSearch(Math.Max(0, currentOffset - pageSize)));
        // Next is shown only while results remain past this page.
        if (currentOffset + pageSize < page.ResultTotal)
            _results.CreateFunction(TeldeTecTheme.PrimaryAction("Next page"), TeldeTecTheme.Cyan,
                () => RunSearch(currentOffset + pageSize));
    }

    /// <summary>
    /// Replaces the results page with a failure notice and logs the full message. The
    /// null-conditional calls let it run before the page exists; the shown text is cut to 58
    /// characters.
    /// </summary>
    private void ShowError(string message)
    {
        _results?.RemoveAll();
        _results?.CreateFunction(TeldeTecTheme.Brand("Connection issue"), Color.white, () => { });
        _results?.CreateFunction(TeldeTecTheme.Status("Search failed", TeldeTecTheme.BadHex), TeldeTecTheme.Danger, () => { });
        _results?.CreateFunction("<color=#" + TeldeTecTheme.BadBodyHex + ">" + TeldeTecTheme.Escape(Truncate(message, 58)) + "</color>", TeldeTecTheme.Danger, () => { });
        _log.Error(message);
    }

    /// <summary>
    /// Changes one favorite on a worker, then reloads the whole favorites page; a failure is only
    /// logged and the list is left as it was.
    /// </summary>
    private void ToggleFavorite(long modId, bool favorite)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await _service.SetFavoriteAsync(modId, favorite).ConfigureAwait(false);
                _mainThread.Enqueue(LoadFavorites);
            }
            catch (Exception ex) { _mainThread.Enqueue(() => _log.Error("Could not update favorites: " + ex.Message)); }
        });
    }

    /// <summary>
    /// Placeholder drawn before and during every favorites load.
    /// </summary>
    private void RebuildFavoritesLoading()
    {
        if (_favorites is null) return;
        _favorites.RemoveAll();
        _favorites.CreateFunction(TeldeTecTheme.Brand("Your collection"), Color.white, () => { });
        _favorites.CreateFunction(TeldeTecTheme.Status("Loading saved mods", TeldeTecTheme.WarnHex), TeldeTecTheme.Amber, () => { });
    }

    /// <summary>
    /// Reloads favorites on a worker. On failure it shows the error with a Try again button that
    /// calls this method again.
    /// </summary>
    private void LoadFavorites()
    {
        if (_favorites is null) return;
        RebuildFavoritesLoading();
        _ = Task.Run(async () =>
        {
            try
            {
                var favorites = await _service.GetFavoriteModsAsync().ConfigureAwait(false);
                _mainThread.Enqueue(() => ShowFavorites(favorites));
            }
            catch (Exception ex)
            {
                _mainThread.Enqueue(() =>
                {
                    if (_favorites is null) return;
                    _favorites.RemoveAll();
                    _favorites.CreateFunction(TeldeTecTheme.Brand("Your collection"), Color.white, () => { });
                    _favorites.CreateFunction(TeldeTecTheme.Status("Could not refresh favorites", TeldeTecTheme.BadHex), TeldeTecTheme.Danger, () => { });
                    _favorites.CreateFunction(TeldeTecTheme.Hint(Truncate(ex.Message, 48)), TeldeTecTheme.Danger, () => { });
                    _favorites.CreateFunction(TeldeTecTheme.SecondaryAction("Try again"), TeldeTecTheme.Cyan, LoadFavorites);
                });
            }
        });
    }

    /// <summary>
    /// Lists at most 10 favorites, each as an install row and a remove row, plus a note with the
    /// full count when more than 10 are saved.
    /// </summary>
    private void ShowFavorites(IReadOnlyList<ModIoMod> favorites)
    {
        if (_favorites is null) return;
        _favorites.RemoveAll();
        _favorites.CreateFunction(TeldeTecTheme.Brand("Your collection"), Color.white, () => { });
        _favorites.CreateFunction(TeldeTecTheme.Label("Saved", $"{favorites.Count} mods"), TeldeTecTheme.Amber, () => { });
        if (favorites.Count == 0)
        {
            _favorites.CreateFunction(TeldeTecTheme.Status("Nothing saved yet", TeldeTecTheme.BodyHex), TeldeTecTheme.Muted, () => { });
            _favorites.CreateFunction(TeldeTecTheme.Hint("Save a mod from any result page."), TeldeTecTheme.Muted, () => { });
            return;
        }

        foreach (var mod in favorites.Take(10))
        {
            // Captured per iteration so each button acts on its own mod.
            var selectedMod = mod;
            // Installed mods are labelled Update, but both labels trigger the same QueueInstall
            // with project-after-install on.
            string action = _service.IsInstalled(mod.Id) ? "Update" : "Download";
            _favorites.CreateFunction("<color=#" + TeldeTecTheme.WarnHex + ">★</color>  <b>" + TeldeTecTheme.Escape(Truncate(mod.Name, 25)) + "</b>   <color=#" + TeldeTecTheme.BodyHex + ">" + action + "</color>",
                TeldeTecTheme.Amber, () => QueueInstall(selectedMod, true));
            _favorites.CreateFunction(TeldeTecTheme.SecondaryAction("Remove " + Truncate(mod.Name, 22)), TeldeTecTheme.Muted, () => ToggleFavorite(selectedMod.Id, false));
        }
        if (favorites.Count > 10) _favorites.CreateFunction(TeldeTecTheme.Hint($"Showing 10 of {favorites.Count} saved mods."), TeldeTecTheme.Muted, () => { });
    }

    /// <summary>
    /// Called for each job report. A new id is appended to the order list only once, so jobs keep
    /// their first-seen position while their snapshot is replaced.
    /// </summary>
    public void OnDownloadChanged(DownloadJob job)
    {
        if (!_jobs.ContainsKey(job.Id)) _jobOrder.Add(job.Id);
        _jobs[job.Id] = job;
        RebuildDownloads();
        // The installed page is rebuilt only when a job reaches Completed, not on every progress
        // tick.
        if (job.State == DownloadState.Completed) RebuildInstalled();
    }

    /// <summary>
    /// Pushes the service's installed records into the runtime before redrawing, so the avatar
    /// lists read by RebuildInstalled are current.
    /// </summary>
    public void OnInstalledChanged()
    {
        _runtime.RegisterInstalled(_service.Installed);
        RebuildInstalled();
    }
    /// <summary>
    /// Updates the status text from the runtime's total avatar count, for example 1 gives "1
    /// downloaded avatar ready" and 0 gives "No downloaded avatar crates found". If this mod was
    /// queued with project-after-install, Remove consumes the flag and the first reported avatar is
    /// opened.
    /// </summary>
    public void OnAvatarsChanged(long modId, IReadOnlyList<TeldeTecAvatar> avatars)
    {
        int count = _runtime.GetAllAvatars().Count;
        _runtimeStatus = count > 0 ? $"{count} downloaded avatar{(count == 1 ? string.Empty : "s")} ready" : "No downloaded avatar crates found";
        if (_projectAfterInstall.Remove(modId))
        {
            // An install flagged for projection that yields no avatars overrides the count text
            // with a warning and shows an error on the watch.
            if (avatars.Count > 0)
            {
                _runtimeStatus = "Projecting " + avatars[0].Title;
                _watch.SetStatus("HOLOGRAM READY", false, true);
                OpenAvatar(avatars[0]);
            }
            else
            {
                _runtimeStatus = "Installed, but no avatar crate was found";
                _watch.SetStatus("NO AVATAR FOUND", true, false);
            }
        }
        RebuildInstalled();
        RebuildHome();
    }

    /// <summary>
    /// Resolves and queues a mod with its dependencies on a worker. The projection flag is set
    /// before the work starts and cleared again if planning fails, so a failed plan never opens an
    /// avatar later.
    /// </summary>
    private void QueueInstall(ModIoMod mod, bool projectAfterInstall)
    {
        if (!_service.ModIoReady)
        {
            RebuildSetup("Add an API key before downloading", true);
            if (_setup is not null) Menu.OpenPage(_setup);
            return;
        }
        if (projectAfterInstall) _projectAfterInstall.Add(mod.Id);
        _watch.SetStatus("RESOLVING DEPENDENCIES", false, false);
        _ = Task.Run(async () =>
        {
            try
            {
                var jobs = await _service.InstallWithDependenciesAsync(mod).ConfigureAwait(false);
                _mainThread.Enqueue(() =>
                {
                    // The job list's count includes the requested mod itself, so the log below
                    // subtracts one to report only dependencies, clamped at 0.
                    _watch.SetStatus(jobs.Count > 1 ? $"QUEUED {jobs.Count} MODS" : "DOWNLOAD QUEUED", false, false);
                    _log.Msg($"Queued {mod.Name} with {Math.Max(0, jobs.Count - 1)} dependencies.");
                    RebuildDownloads();
                });
            }
            catch (Exception ex)
            {
                _mainThread.Enqueue(() =>
                {
                    _projectAfterInstall.Remove(mod.Id);
                    _watch.SetStatus("INSTALL PLAN FAILED", true, false);
                    ShowError(ex.Message);
                });
            }
        });
    }

    /// <summary>
    /// Redraws the update page from the last scan: one row per available update showing installed
    /// and latest file ids, an install button when at least one is available, and the scan button.
    /// </summary>
    private void RebuildUpdateCenter(string? status = null)
    {
        if (_updates is null) return;
        _updates.RemoveAll();
        _updates.CreateFunction(TeldeTecTheme.Brand("Verified updates"), Color.white, () => { });
        _updates.CreateFunction(TeldeTecTheme.Status(status ?? "Ready to scan", TeldeTecTheme.BodyHex), TeldeTecTheme.Muted, () => { });
        // Only entries flagged UpdateAvailable are listed; up-to-date mods in the scan result are
        // not shown.
        foreach (var update in _availableUpdates.Where(item => item.UpdateAvailable))
            _updates.CreateFunction(TeldeTecTheme.Label(Truncate(update.Mod.Name, 28), $"file {update.InstalledFileId} → {update.LatestFileId}"), TeldeTecTheme.Blue, () => { });
        int availableCount = _availableUpdates.Count(item => item.UpdateAvailable);
        if (availableCount > 0)
            _updates.CreateFunction(TeldeTecTheme.PrimaryAction($"Install {availableCount} reviewed update{(availableCount == 1 ? string.Empty : "s")}"),
                TeldeTecTheme.Green, InstallReviewedUpdates);
        _updates.CreateFunction(TeldeTecTheme.SecondaryAction("Scan installed library"), TeldeTecTheme.Cyan, ScanForUpdates);
    }

    /// <summary>
    /// Scans every installed mod on a worker. The result replaces `_availableUpdates` in a queued
    /// action, and the status line reports how many updates are ready.
    /// </summary>
    private void ScanForUpdates()
    {
        if (!_service.ModIoReady)
        {
            RebuildSetup("Add an API key before checking updates", true);
            if (_setup is not null) Menu.OpenPage(_setup);
            return;
        }
        RebuildUpdateCenter("Scanning platform-compatible files…");
        _ = Task.Run(async () =>
        {
            try
            {
                var updates = await _service.CheckAllUpdatesAsync().ConfigureAwait(false);
                _mainThread.Enqueue(() =>
                {
                    _availableUpdates = updates;
                    int available = updates.Count(item => item.UpdateAvailable);
                    RebuildUpdateCenter(available > 0 ? $"{available} update{(available == 1 ? string.Empty : "s")} ready for review" : "Everything is current");
                });
            }
            catch (Exception ex) { _mainThread.Enqueue(() => RebuildUpdateCenter("Scan failed · " + Truncate(ex.Message, 40))); }
        });
    }

    /// <summary>
    /// Copies the available updates to an array before starting, so a later scan cannot change the
    /// list mid-run. Installs run one after another, and the first failure stops the rest and
    /// reports it.
    /// </summary>
    private void InstallReviewedUpdates()
    {
        var updates = _availableUpdates.Where(item => item.UpdateAvailable).ToArray();
        RebuildUpdateCenter($"Queueing {updates.Length} reviewed updates…");
        _ = Task.Run(async () =>
        {
            try
            {
                foreach (var update in updates) await _service.InstallWithDependenciesAsync(update.Mod).ConfigureAwait(false);
                _mainThread.Enqueue(() => RebuildUpdateCenter("Reviewed updates queued"));
            }
            catch (Exception ex) { _mainThread.Enqueue(() => RebuildUpdateCenter("Queue failed · " + Truncate(ex.Message, 40))); }
        });
    }

    /// <summary>
    /// A failed equip uses the supplied error text when there is one, otherwise a generic message;
    /// the same text goes to the watch with the error or success flag.
    /// </summary>
    public void OnEquipFinished(TeldeTecAvatar avatar, bool success, string? error)
    {
        _runtimeStatus = success ? "Equipped " + avatar.Title : error ?? "Could not equip " + avatar.Title;
        _watch.SetStatus(_runtimeStatus, !success, success);
        RebuildInstalled();
    }

    public void OnRuntimeStatusChanged(string status)
    {
        _runtimeStatus = status;
        RebuildInstalled();
    }

    /// <summary>
    /// Redraws the newest six jobs, newest first. Progress is a 0–1 fraction shown as a rounded
    /// percentage (0.456 → 46%). The colour follows the state: green when completed, red when
    /// failed, muted when cancelled, cyan otherwise.
    /// </summary>
    private void RebuildDownloads()
    {
        if (_downloads is null) return;
        _downloads.RemoveAll();
        _downloads.CreateFunction(TeldeTecTheme.Brand("Transfer queue"), Color.white, () => { });
        if (_jobOrder.Count == 0)
        {
            _downloads.CreateFunction(TeldeTecTheme.Status("Queue is empty", TeldeTecTheme.BodyHex), TeldeTecTheme.Muted, () => { });
            _downloads.CreateFunction(TeldeTecTheme.Hint("Downloads continue quietly while you play."), TeldeTecTheme.Muted, () => { });
            return;
        }
        foreach (var id in _jobOrder.AsEnumerable().Reverse().Take(6))
        {
            var job = _jobs[id];
            var progress = (int)Math.Round(job.Progress * 100);
            var color = job.State == DownloadState.Completed ? TeldeTecTheme.Green
                : job.State == DownloadState.Failed ? TeldeTecTheme.Danger
                : job.State == DownloadState.Cancelled ? TeldeTecTheme.Muted : TeldeTecTheme.Cyan;
            var hex = job.State == DownloadState.Completed ? TeldeTecTheme.GoodHex
                : job.State == DownloadState.Failed ? TeldeTecTheme.BadHex
                : job.State == DownloadState.Cancelled ? TeldeTecTheme.BodyHex : TeldeTecTheme.AccentHex;
            _downloads.CreateFunction("<color=#" + hex + ">●</color>  <b>" + TeldeTecTheme.Escape(Truncate(job.Mod.Name, 26)) + "</b>   <color=#" + TeldeTecTheme.BodyHex + ">" + job.State + " · " + progress + "%</color>", color, () => { });
            _downloads.CreateFunction(TeldeTecTheme.ProgressBar(job.Progress) + "   <color=#" + TeldeTecTheme.BodyHex + ">" + progress + "%</color>", color, () => { });
            // Cancel is offered only for jobs that are not in a terminal state.
            if (job.State is not (DownloadState.Completed or DownloadState.Failed or DownloadState.Cancelled))
            {
                // The id is copied so the cancel lambda holds only the id, not the job snapshot.
                var jobId = job.Id;
                _downloads.CreateFunction(TeldeTecTheme.SecondaryAction("Cancel transfer"), TeldeTecTheme.Muted, () => _service.CancelDownload(jobId));
            }
            if (!string.IsNullOrWhiteSpace(job.Error)) _downloads.CreateFunction("<color=#" + TeldeTecTheme.BadBodyHex + ">" + TeldeTecTheme.Escape(Truncate(job.Error, 50)) + "</color>", TeldeTecTheme.Danger, () => { });
        }
    }

    /// <summary>
    /// Rebuilds the library page: runtime avatars first (up to 18 buttons), then an undo row, then
    /// up to 20 installed records sorted by name, each with its own detail and confirm sub-pages.
    /// Old detail pages are removed explicitly before RemoveAll, and errors from that removal are
    /// ignored.
    /// </summary>
    private void RebuildInstalled()
    {
        if (_installed is null) return;
        foreach (var detailPage in _installedDetailPages.ToArray())
        {
            try { _installed.RemovePage(detailPage); }
            catch { }
        }
        _installedDetailPages.Clear();
        _installed.RemoveAll();
        // Avatars come from the runtime, so this count can include avatars that have no installed
        // record here.
        var avatars = _runtime.GetAllAvatars();
        _installed.CreateFunction(TeldeTecTheme.Brand($"{avatars.Count} avatars ready"), Color.white, () => { });
        _installed.CreateFunction(TeldeTecTheme.Status(_runtimeStatus, _runtime.WarehouseReady ? TeldeTecTheme.GoodHex : TeldeTecTheme.WarnHex),
            _runtime.WarehouseReady ? TeldeTecTheme.Green : TeldeTecTheme.Amber, () => { });
        if (avatars.Count > 0)
        {
            _installed.CreateFunction(TeldeTecTheme.PrimaryAction("Open Avatar Browser"), TeldeTecTheme.Cyan, _browser.Open);
            foreach (var avatar in avatars.Take(18))
            {
                var selectedAvatar = avatar;
                _installed.CreateFunction(TeldeTecTheme.SecondaryAction(Truncate(avatar.Title, 29)), TeldeTecTheme.Blue, () => OpenAvatar(selectedAvatar));
            }
            if (avatars.Count > 18)
                _installed.CreateFunction(TeldeTecTheme.Hint($"Open Avatar Browser to browse all {avatars.Count} avatars."), TeldeTecTheme.Muted, () => { });
        }
        // Only the most recent trashed mod can be restored, through UndoLastUninstall.
        var trashed = _service.LastTrashed;
        if (trashed is not null)
            _installed.CreateFunction(TeldeTecTheme.SecondaryAction("Undo uninstall · " + Truncate(trashed.Mod.Name, 24)), TeldeTecTheme.Amber, UndoLastUninstall);
        foreach (var item in _service.Installed.OrderBy(static record => record.Name).Take(20))
        {
            // Runs a health check for each record on every rebuild; unhealthy records get a red
            // marker, up to three problem lines, and a Repair label on the reinstall button.
            var health = _service.VerifyInstalled(item.ModId);
            string marker = health.Healthy ? "<color=#" + TeldeTecTheme.GoodHex + ">●</color>" : "<color=#" + TeldeTecTheme.BadHex + ">●</color>";
            var detail = TeldeTecTheme.Style(_installed.CreatePage(marker + "  <b>" + TeldeTecTheme.Escape(Truncate(item.Name, 27)) + "</b>",
                health.Healthy ? TeldeTecTheme.Green : TeldeTecTheme.Danger, 0, true), width: 0.88f);
            _installedDetailPages.Add(detail);
            detail.CreateFunction(TeldeTecTheme.Brand("Installed content"), Color.white, () => { });
            detail.CreateFunction(TeldeTecTheme.Label("Version", string.IsNullOrWhiteSpace(item.Version) ? "Unknown" : item.Version), TeldeTecTheme.Blue, () => { });
            detail.CreateFunction(TeldeTecTheme.Status(health.Healthy ? "Installation verified" : "Repair recommended", health.Healthy ? TeldeTecTheme.GoodHex : TeldeTecTheme.BadHex),
                health.Healthy ? TeldeTecTheme.Green : TeldeTecTheme.Danger, () => { });
            foreach (var problem in health.Problems.Take(3))
                detail.CreateFunction(TeldeTecTheme.Hint(problem), TeldeTecTheme.Danger, () => { });
            // Shows any pending status from CheckForUpdate, RepairOrUpdate or Uninstall for this
            // mod.
            if (_maintenanceStatus.TryGetValue(item.ModId, out var maintenance))
                detail.CreateFunction(TeldeTecTheme.Hint(maintenance), TeldeTecTheme.Amber, () => { });
            var avatarsForMod = _runtime.GetAvatars(item.ModId);
            if (avatarsForMod.Count > 0)
            {
                detail.CreateFunction(TeldeTecTheme.Section($"Avatars · {avatarsForMod.Count}"), TeldeTecTheme.Cyan, () => { });
                foreach (var avatar in avatarsForMod.Take(12))
                {
                    var selectedAvatar = avatar;
                    detail.CreateFunction(TeldeTecTheme.PrimaryAction("Open " + Truncate(avatar.Title, 23)), TeldeTecTheme.Cyan, () => OpenAvatar(selectedAvatar));
                }
            }
            else
            {
                detail.CreateFunction(TeldeTecTheme.Hint("No loaded avatar crates are associated with this pallet yet."), TeldeTecTheme.Muted, () => { });
            }
            detail.CreateFunction(TeldeTecTheme.SecondaryAction("Check for update"), TeldeTecTheme.Blue, () => CheckForUpdate(item.ModId));
            detail.CreateFunction(TeldeTecTheme.SecondaryAction(health.Healthy ? "Reinstall or update" : "Repair installation"), TeldeTecTheme.Green, () => RepairOrUpdate(item.ModId));
            // Uninstall sits behind its own confirmation sub-page, so it takes one extra step to
            // reach.
            var confirm = TeldeTecTheme.Style(detail.CreatePage(TeldeTecTheme.PageTitle("!", "Move to QuavaDor Trash"), TeldeTecTheme.Danger, 0, true), width: 0.88f);
            confirm.CreateFunction(TeldeTecTheme.Brand("Recoverable uninstall"), Color.white, () => { });
            confirm.CreateFunction(TeldeTecTheme.Body(item.Name + " will be moved out of BONELAB's active Mods folder."), Color.white, () => { });
            confirm.CreateFunction(TeldeTecTheme.Hint("You can restore the most recent uninstall from Installed."), TeldeTecTheme.Muted, () => { });
            confirm.CreateFunction(TeldeTecTheme.PrimaryAction("Confirm uninstall"), TeldeTecTheme.Danger, () => Uninstall(item.ModId));
        }
        // The empty-library prompt appears only when there are neither installed records nor
        // runtime avatars; avatars without records get a short explanatory hint instead.
        if (_service.Installed.Count == 0 && avatars.Count == 0)
        {
            _installed.CreateFunction(TeldeTecTheme.Status("Library is empty", TeldeTecTheme.BodyHex), TeldeTecTheme.Muted, () => { });
            _installed.CreateFunction(TeldeTecTheme.SecondaryAction("Discover your first avatar"), TeldeTecTheme.Cyan, OpenDiscover);
        }
        else if (_service.Installed.Count == 0)
        {
            _installed.CreateFunction(TeldeTecTheme.Hint("Existing BONELAB avatars are ready above. QuavaDor management actions appear for new QuavaDor downloads."), TeldeTecTheme.Muted, () => { });
        }
    }

    /// <summary>
    /// Sets a checking status, redraws at once, then replaces that status with the result or the
    /// error from the worker.
    /// </summary>
    private void CheckForUpdate(long modId)
    {
        _maintenanceStatus[modId] = "Checking mod.io for an update…";
        RebuildInstalled();
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await _service.CheckForUpdateAsync(modId).ConfigureAwait(false);
                _mainThread.Enqueue(() =>
                {
                    _maintenanceStatus[modId] = result.UpdateAvailable ? "Update available · choose Reinstall or update" : "You have the latest live file";
                    RebuildInstalled();
                });
            }
            catch (Exception ex)
            {
                _mainThread.Enqueue(() =>
                {
                    _maintenanceStatus[modId] = "Update check failed · " + Truncate(ex.Message, 42);
                    RebuildInstalled();
                });
            }
        });
    }

    /// <summary>
    /// Same status pattern as CheckForUpdate; success means only that the repair or update was
    /// queued, and download progress then arrives through OnDownloadChanged.
    /// </summary>
    private void RepairOrUpdate(long modId)
    {
        _maintenanceStatus[modId] = "Preparing a verified replacement…";
        RebuildInstalled();
        _ = Task.Run(async () =>
        {
            try
            {
                await _service.RepairOrUpdateAsync(modId).ConfigureAwait(false);
                _mainThread.Enqueue(() =>
                {
                    _maintenanceStatus[modId] = "Repair or update queued";
                    RebuildInstalled();
                });
            }
            catch (Exception ex)
            {
                _mainThread.Enqueue(() =>
                {
                    _maintenanceStatus[modId] = "Could not queue repair · " + Truncate(ex.Message, 40);
                    RebuildInstalled();
                });
            }
        });
    }
    /// <summary>
    /// Moves a mod to trash on a worker. A subscribed mod is unsubscribed first, and if that fails
    /// the method throws before anything is deleted. Any failure after a successful unsubscribe
    /// resubscribes it. The status set here is not drawn until the next rebuild.
    /// </summary>
    private void Uninstall(long modId)
    {
        _maintenanceStatus[modId] = "Moving content to QuavaDor Trash…";
        _ = Task.Run(async () =>
        {
            // Subscription state is read before any change so the catch block knows whether to
            // resubscribe.
            bool wasSubscribed = _sharing.IsSubscribed(modId);
            try
            {
                if (wasSubscribed && !_sharing.Unsubscribe(modId))
                    throw new InvalidOperationException("Could not unsubscribe this mod. Nothing was deleted.");
                // Name and directories come from the installed record when one exists; without
                // one, nulls are passed to the service.
                var record = _service.Installed.FirstOrDefault(item => item.ModId == modId);
                await _service.UninstallSubscribedAsync(
                    modId,
                    record?.Name,
                    record?.InstalledDirectories,
                    wasSubscribed).ConfigureAwait(false);
                // Sharing is refreshed from the worker before the UI update is queued.
                _sharing.RequestRefresh(true);
                _mainThread.Enqueue(() =>
                {
                    // On success the per-mod status is dropped and the installed page is reopened,
                    // since the mod's detail page no longer exists.
                    _maintenanceStatus.Remove(modId);
                    _runtimeStatus = "Mod moved to QuavaDor Trash";
                    RebuildInstalled();
                    if (_installed is not null) Menu.OpenPage(_installed);
                });
            }
            catch (Exception ex)
            {
                if (wasSubscribed) _sharing.Subscribe(modId);
                _mainThread.Enqueue(() =>
                {
                    _maintenanceStatus[modId] = "Uninstall failed · " + Truncate(ex.Message, 42);
                    RebuildInstalled();
                });
            }
        });
    }

    /// <summary>
    /// Restores the last trashed mod. The subscription flag is read before the undo call and, when
    /// set, the restored mod is subscribed again.
    /// </summary>
    private void UndoLastUninstall()
    {
        _runtimeStatus = "Restoring the last uninstalled mod…";
        RebuildInstalled();
        _ = Task.Run(async () =>
        {
            bool wasSubscribed = _service.LastTrashed?.WasSubscribed ?? false;
            try
            {
                var restored = await _service.UndoLastUninstallAsync().ConfigureAwait(false);
                if (wasSubscribed) _sharing.Subscribe(restored.ModId);
                _sharing.RequestRefresh(true);
                _mainThread.Enqueue(() =>
                {
                    _runtimeStatus = "Restored " + restored.Name;
                    RebuildInstalled();
                });
            }
            catch (Exception ex)
            {
                _mainThread.Enqueue(() =>
                {
                    _runtimeStatus = "Restore failed · " + Truncate(ex.Message, 44);
                    RebuildInstalled();
                });
            }
        });
    }

    /// <summary>
    /// Resets hologram preferences to fixed values (distance 0.62, scale, zone and brightness 1,
    /// effects, haptics and sound on) and leaves the watch settings untouched.
    /// </summary>
    private void ResetHologramPreferences()
    {
        _service.Preferences.HologramEffects = true;
        _service.Preferences.HapticsEnabled = true;
        _service.Preferences.SoundsEnabled = true;
        _service.Preferences.CarouselDistance = 0.62f;
        _service.Preferences.HologramScale = 1f;
        _service.Preferences.EquipZoneScale = 1f;
        _service.Preferences.HologramBrightness = 1f;
        _browser.Refresh();
        SavePreferences();
    }

    /// <summary>
    /// Stores the preset and overwrites the values it covers. The default branch handles any preset
    /// not listed and resets the full layout. The other presets change only some values:
    /// ReducedMotion leaves scale and brightness as they were. Afterwards the browser is refreshed,
    /// the watch recentred and the change saved.
    /// </summary>
    private void ApplyComfortPreset(TeldeTecComfortPreset preset)
    {
        _service.Preferences.ComfortPreset = preset;
        switch (preset)
        {
            case TeldeTecComfortPreset.Seated:
                _watch.WatchScale = 1.15f; _watch.DwellSeconds = 3f;
                _service.Preferences.CarouselDistance = 0.54f; _service.Preferences.HologramScale = 1.12f;
                _service.Preferences.EquipZoneScale = 1.35f; break;
            case TeldeTecComfortPreset.LargeTargets:
                _watch.WatchScale = 1.28f; _watch.DwellSeconds = 3f;
                _service.Preferences.CarouselDistance = 0.58f; _service.Preferences.HologramScale = 1.25f;
                _service.Preferences.EquipZoneScale = 1.55f; _service.Preferences.HologramBrightness = 1.2f; break;
            case TeldeTecComfortPreset.ReducedMotion:
                _watch.ReducedMotion = true; _service.Preferences.HologramEffects = false;
                _service.Preferences.CarouselDistance = 0.58f; _service.Preferences.EquipZoneScale = 1.3f; break;
            default:
                _watch.WatchScale = 1f;
                _watch.DwellSeconds = 3f; _watch.ReducedMotion = false; _service.Preferences.HologramEffects = true;
                _service.Preferences.CarouselDistance = 0.62f; _service.Preferences.HologramScale = 1f;
                _service.Preferences.EquipZoneScale = 1f; _service.Preferences.HologramBrightness = 1f; break;
        }
        _browser.Refresh();
        _watch.Recenter();
        SavePreferences();
    }

    /// <summary>
    /// Starts a save without waiting for it; the guarded wrapper logs failures so a failed save is
    /// never left as an unobserved task exception.
    /// </summary>
    private void SavePreferences()
    {
        _ = SavePreferencesGuardedAsync();
    }

    private async Task SavePreferencesGuardedAsync()
    {
        try
        {
            await _service.SavePreferencesAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Error("Could not save QuavaDor preferences: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns "(none)" for null or blank text. Longer text keeps `length - 1` characters plus an
    /// ellipsis, so the result never exceeds `length`: "Hello World" with length 5 becomes "Hell…".
    /// </summary>
    private static string Truncate(string value, int length)
    {
        if (string.IsNullOrWhiteSpace(value)) return "(none)";
        return value.Length <= length ? value : value.Substring(0, length - 1) + "…";
    }

    /// <summary>Opens the Avatar Browser at the requested crate.</summary>
    private void OpenAvatar(TeldeTecAvatar avatar)
    {
        // The browser is opened before Select so the selection applies to the open browser; the
        // avatar is passed as its entry identity.
        _browser.Open();
        _browser.Select(avatar.ToEntry().Identity);
    }
    public void Tick()
    {
    }

    /// <summary>
    /// Only the thumbnail cache is released; the other dependencies passed in are not disposed
    /// here.
    /// </summary>
    public void Dispose() => _thumbnails.Dispose();
}
