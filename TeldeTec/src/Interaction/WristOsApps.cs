/*
 * Routes a wrist menu through hidden, opening, home, app, drawer and closing states over apps
 * registered by id. Every route change but BeginOpen closes the active app first, and Tick and
 * Back reach that app only while the state is App.
 */
namespace TeldeTec.Interaction;

public readonly record struct WristOsNotification(string Source, string Message, bool IsError = false);

public sealed class WristOsRouter
{
    private readonly Dictionary<WristOsAppId, IWristOsApp> _apps = [];

    public WristOsRouteState State { get; private set; }
    public WristOsAppId? ActiveApp { get; private set; }
    public string? ActiveDrawer { get; private set; }

    public IReadOnlyCollection<IWristOsApp> Apps => _apps.Values;

    public void Register(IWristOsApp app)
    {
        ArgumentNullException.ThrowIfNull(app);
        // A second app with the same Id replaces the first without closing it.
        _apps[app.Id] = app;
    }

    public void BeginOpen() => State = WristOsRouteState.Opening;

    public void ShowHome()
    {
        CloseActiveApp();
        ActiveDrawer = null;
        State = WristOsRouteState.Home;
    }

    public bool OpenApp(WristOsAppId id)
    {
        // An unknown or unavailable app returns false and leaves the route untouched; reopening
        // the active id closes and reopens it.
        if (!_apps.TryGetValue(id, out var app) || !app.IsAvailable)
            return false;

        CloseActiveApp();
        ActiveDrawer = null;
        ActiveApp = id;
        app.Open();
        State = WristOsRouteState.App;
        return true;
    }

    public void OpenDrawer(string id)
    {
        CloseActiveApp();
        ActiveDrawer = string.IsNullOrWhiteSpace(id) ? "system" : id.Trim();
        State = WristOsRouteState.SystemDrawer;
    }

    public bool Back()
    {
        // The app gets first refusal on Back; only when it declines, or no app is showing, does
        // the router go home and return false.
        if (State == WristOsRouteState.App && ActiveApp is { } appId && _apps.TryGetValue(appId, out var app) && app.HandleBack())
            return true;

        ShowHome();
        return false;
    }

    public void BeginClose()
    {
        CloseActiveApp();
        ActiveDrawer = null;
        State = WristOsRouteState.Closing;
    }

    public void Hide()
    {
        CloseActiveApp();
        ActiveDrawer = null;
        State = WristOsRouteState.Hidden;
    }

    public void Tick(double nowSeconds)
    {
        if (State == WristOsRouteState.App
            && ActiveApp is { } appId
            && _apps.TryGetValue(appId, out var app))
        {
            app.Tick(nowSeconds);
        }
    }

    private void CloseActiveApp()
    {
        if (ActiveApp is { } appId && _apps.TryGetValue(appId, out var app))
            app.Close();
        ActiveApp = null;
    }
}
