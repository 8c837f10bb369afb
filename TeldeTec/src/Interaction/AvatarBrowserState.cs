/*
 * Defines how the avatar browser starts up and which screen it shows. The view states cover
 * library, pack, search, download, option and error screens, plus other wrist panels.
 */
namespace TeldeTec.Interaction;

public enum BrowserStartupMode { RememberLast, AllInstalled, Groups }

public enum AvatarBrowserViewState
{
    PushPrompt,
    Hub,
    Library,
    Pack,
    Downloads,
    Compass,
    CodeMods,
    MiniMap,
    Portals,
    PortalLevels,
    FusionServers,
    FusionPlayers,
    Spawnables,
    Notifications,
    PackOptions,
    Options,
    WatchPlacement,
    Keyboard,
    Searching,
    SearchResults,
    Result,
    Downloading,
    PreparingPreview,
    Error
}
