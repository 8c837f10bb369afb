/*
 * Keeps a process-wide, case-insensitive registry of QuavaDor apps and a single attached host, and
 * lets apps reach that host. Apps register through QuavaDorApi, get a QuavaDorApp handle, and
 * build a tree of pages and controls under its Root. Every change to an app, page or control, and
 * every attach or removal, funnels into one callback that raises AppsChanged, so observers can
 * re-read the registry. The registry and host reference are read and written under one lock.
 * Events and host calls run after that lock is released, and an exception from any one of them is
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace QuavaDor.SDK;

public static class QuavaDorApi
{
    /// <summary>
    /// Stamped into the Unavailable runtime info, so callers see this SDK's API level even when no
    /// host is attached.
    /// </summary>
    public const int ApiVersion = 2;

    /// <summary>
    /// Guards both Apps and _host; every read or write of either takes this lock.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Keys compare ignoring case, so registering "Foo" after "foo" is rejected as a duplicate.
    /// </summary>
    private static readonly Dictionary<string, QuavaDorApp> Apps = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null means no host is attached. AttachHost overwrites it, and DetachHost clears it only for
    /// the same instance.
    /// </summary>
    private static IQuavaDorHost? _host;

    public static bool IsQuavaDorAvailable
    {
        get
        {
            lock (Sync)
            {
                return _host is not null;
            }
        }
    }

    public static QuavaDorRuntimeInfo Runtime
    {
        get
        {
            lock (Sync)
            {
                // Without a host this yields the Unavailable defaults instead of null.
                return _host?.Runtime ?? QuavaDorRuntimeInfo.Unavailable;
            }
        }
    }

    public static int RegisteredAppCount
    {
        get
        {
            lock (Sync)
            {
                return Apps.Count;
            }
        }
    }

    /// <summary>
    /// Raised through SafeRaise after the lock is released, so handlers may call back into this
    /// class.
    /// </summary>
    public static event Action? AppsChanged;
    public static event Action<QuavaDorRuntimeInfo>? RuntimeChanged;

    public static QuavaDorApp RegisterApp(QuavaDorAppDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Validation happens before taking the lock. ValidateToken rejects whitespace in the id,
        // so the untrimmed definition.Id used as the key equals the trimmed app.Id that Unregister
        // later looks up.
        definition.Validate();

        QuavaDorApp app;
        lock (Sync)
        {
            if (Apps.ContainsKey(definition.Id))
            {
                throw new InvalidOperationException($"A QuavaDor app with id '{definition.Id}' is already registered.");
            }

            // The app receives OnAppChanged and Unregister, so edits to it raise AppsChanged and
            // disposing it removes it from Apps.
            app = new QuavaDorApp(definition, OnAppChanged, Unregister);
            Apps.Add(definition.Id, app);
        }

        SafeRaise(AppsChanged);
        return app;
    }

    public static QuavaDorApp RegisterApp(
        string id,
        string name,
        string author,
        string version,
        string description = "",
        string icon = "APP")
    {
        return RegisterApp(new QuavaDorAppDefinition(id, name, author, version, description, icon));
    }

    /// <summary>
    /// Returns a sorted snapshot taken under the lock. Apps registered or removed afterwards do not
    /// show up in it.
    /// </summary>
    public static IReadOnlyList<QuavaDorApp> GetRegisteredApps()
    {
        lock (Sync)
        {
            return new ReadOnlyCollection<QuavaDorApp>(
                Apps.Values.OrderBy(app => app.Name, StringComparer.OrdinalIgnoreCase).ToArray());
        }
    }

    public static void Notify(string appId, string message, QuavaDorNotificationKind kind = QuavaDorNotificationKind.Info)
    {
        // Blank or null messages are dropped before the host is consulted.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // The host is copied under the lock and called outside it, so host code never runs while
        // Sync is held. With no host the call does nothing.
        IQuavaDorHost? host;
        lock (Sync)
        {
            host = _host;
        }

        try
        {
            // A null appId is passed on as an empty string.
            host?.Notify(appId?.Trim() ?? string.Empty, message.Trim(), kind);
        }
        catch
        {
        }
    }

    public static void OpenApp(string appId)
    {
        IQuavaDorHost? host;
        lock (Sync)
        {
            host = _host;
        }

        try
        {
            // Same pattern as Notify: no host means no effect, a null id becomes empty, and host
            // exceptions are discarded.
            host?.RequestOpen(appId?.Trim() ?? string.Empty);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces any current host without detaching it. RuntimeChanged fires before AppsChanged, so
    /// observers learn the new runtime before re-reading apps.
    /// </summary>
    internal static void AttachHost(IQuavaDorHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        lock (Sync)
        {
            _host = host;
        }

        SafeRaise(RuntimeChanged, host.Runtime);
        SafeRaise(AppsChanged);
    }

    internal static void DetachHost(IQuavaDorHost host)
    {
        lock (Sync)
        {
            // A detach from a host that has already been replaced is ignored. For example,
            // attaching A, then B, then detaching A leaves B attached and raises nothing.
            if (!ReferenceEquals(_host, host))
            {
                return;
            }

            _host = null;
        }

        SafeRaise(RuntimeChanged, QuavaDorRuntimeInfo.Unavailable);
    }

    private static void Unregister(QuavaDorApp app)
    {
        lock (Sync)
        {
            // Removes only when the stored entry is this exact instance, so a different app under
            // the same id is never removed.
            if (Apps.TryGetValue(app.Id, out var found) && ReferenceEquals(found, app))
            {
                Apps.Remove(app.Id);
            }
        }

        // Fires even when nothing was removed.
        SafeRaise(AppsChanged);
    }

    private static void OnAppChanged()
    {
        SafeRaise(AppsChanged);
    }

    private static void SafeRaise(Action? callback)
    {
        if (callback is null)
        {
            return;
        }

        // Each subscriber is invoked on its own, so one that throws does not stop later
        // subscribers from running.
        foreach (Action subscriber in callback.GetInvocationList())
        {
            try
            {
                subscriber();
            }
            catch
            {
                // A bad observer must not prevent QuavaDor or other mods from receiving live updates.
            }
        }
    }

    private static void SafeRaise<T>(Action<T>? callback, T value)
    {
        if (callback is null)
        {
            return;
        }

        foreach (Action<T> subscriber in callback.GetInvocationList())
        {
            try
            {
                subscriber(value);
            }
            catch
            {
                // Runtime observers are advisory. Keep delivery going even if one listener throws.
            }
        }
    }
}

public readonly record struct QuavaDorRuntimeInfo(
    bool Available,
    bool IsQuest,
    bool IsFusionConnected,
    string Theme,
    int ApiVersion)
{
    /// <summary>
    /// Builds a fresh value on every read: not available, not Quest, not connected, theme "Cyan".
    /// </summary>
    public static QuavaDorRuntimeInfo Unavailable => new(false, false, false, "Cyan", QuavaDorApi.ApiVersion);
}

public sealed record QuavaDorCommunityProfile(
    QuavaDorCommunityCategory Category,
    string Summary,
    string Homepage = "",
    string SupportContact = "",
    IReadOnlyList<string>? Tags = null)
{
    /// <summary>
    /// Summary is required and may have up to 160 characters. Homepage and SupportContact may be
    /// empty. At most 8 tags are allowed, each non-blank and up to 24 characters. Lengths are
    /// checked before any trimming.
    /// </summary>
    internal void Validate()
    {
        QuavaDorAppDefinition.ValidateText(Summary, nameof(Summary), 160);
        ValidateOptional(Homepage, nameof(Homepage), 240);
        ValidateOptional(SupportContact, nameof(SupportContact), 96);

        if (Tags is not null && Tags.Count > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(Tags));
        }

        if (Tags is not null)
        {
            foreach (string tag in Tags)
            {
                QuavaDorAppDefinition.ValidateText(tag, nameof(Tags), 24);
            }
        }
    }

    /// <summary>
    /// Null or empty passes; only an overlong value fails.
    /// </summary>
    private static void ValidateOptional(string? value, string name, int length)
    {
        if (!string.IsNullOrEmpty(value) && value.Length > length)
        {
            throw new ArgumentOutOfRangeException(name);
        }
    }
}

public sealed record QuavaDorAppDefinition(
    string Id,
    string Name,
    string Author,
    string Version,
    string Description = "",
    string Icon = "APP")
{
    /// <summary>
    /// Id up to 64, Name and Author up to 48, and Version up to 24 characters. A null Description
    /// or Icon passes here and is normalised by QuavaDorApp.
    /// </summary>
    internal void Validate()
    {
        ValidateToken(Id, nameof(Id), 64);
        ValidateText(Name, nameof(Name), 48);
        ValidateText(Author, nameof(Author), 48);
        ValidateText(Version, nameof(Version), 24);

        if (Description?.Length > 240)
        {
            throw new ArgumentOutOfRangeException(nameof(Description));
        }

        if (Icon?.Length > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(Icon));
        }
    }

    internal static void ValidateToken(string value, string name, int length)
    {
        ValidateText(value, name, length);
        // "my-mod.v2" passes, while "my mod" fails because of the space.
        if (value.Any(static character => !(char.IsLetterOrDigit(character) || character is '-' or '.' or '_')))
        {
            throw new ArgumentException("Use only letters, numbers, dots, dashes, and underscores.", name);
        }
    }

    internal static void ValidateText(string value, string name, int length)
    {
        // A whitespace-only value counts as missing.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Value is required.", name);
        }

        if (value.Length > length)
        {
            throw new ArgumentOutOfRangeException(name);
        }
    }
}

public sealed class QuavaDorApp : IDisposable
{
    private readonly Action _changed;
    private readonly Action<QuavaDorApp> _dispose;
    /// <summary>
    /// Stored as an int so Dispose can flip it atomically with Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    internal QuavaDorApp(QuavaDorAppDefinition definition, Action changed, Action<QuavaDorApp> dispose)
    {
        Id = definition.Id.Trim();
        Name = definition.Name.Trim();
        Author = definition.Author.Trim();
        Version = definition.Version.Trim();
        Description = definition.Description?.Trim() ?? string.Empty;
        // A blank or null icon falls back to "APP".
        Icon = string.IsNullOrWhiteSpace(definition.Icon) ? "APP" : definition.Icon.Trim();

        _changed = changed;
        _dispose = dispose;
        // The root page shares the registry's change callback, and child pages inherit it, so an
        // edit anywhere in the tree raises AppsChanged.
        Root = new QuavaDorPage("root", Name, null, changed);
    }

    public string Id { get; }
    public string Name { get; }
    public string Author { get; }
    public string Version { get; }
    public string Description { get; }
    public string Icon { get; }
    public QuavaDorPage Root { get; }

    public bool IsDisposed => _disposed != 0;
    public Func<bool>? IsAvailable { get; set; }
    public Func<int>? NotificationCount { get; set; }
    public QuavaDorCommunityProfile? Community { get; private set; }

    public bool Available
    {
        get
        {
            try
            {
                // False once disposed or if the callback throws. True when no callback is set.
                return !IsDisposed && (IsAvailable?.Invoke() ?? true);
            }
            catch
            {
                return false;
            }
        }
    }

    public int Notifications
    {
        get
        {
            try
            {
                // Clamped to 0..99: a callback returning 150 shows 99, and one returning -3 or
                // throwing shows 0.
                return Math.Clamp(NotificationCount?.Invoke() ?? 0, 0, 99);
            }
            catch
            {
                return 0;
            }
        }
    }

    public QuavaDorApp PublishToCommunity(QuavaDorCommunityProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        profile.Validate();
        // Stores a trimmed copy and leaves the caller's record unchanged. Tags are trimmed, then
        // de-duplicated ignoring case, keeping the first: ["Fun", " fun "] becomes ["Fun"].
        Community = profile with
        {
            Summary = profile.Summary.Trim(),
            Homepage = profile.Homepage?.Trim() ?? string.Empty,
            SupportContact = profile.SupportContact?.Trim() ?? string.Empty,
            Tags = profile.Tags?.Select(static tag => tag.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
        };
        _changed();
        return this;
    }

    public void RemoveFromCommunity()
    {
        // Removing an app that was never published raises no change.
        if (Community is null)
        {
            return;
        }

        Community = null;
        _changed();
    }

    public void Refresh()
    {
        _changed();
    }

    public void Dispose()
    {
        // Only the first Dispose call, even among concurrent calls, runs the unregister callback.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _dispose(this);
    }
}

public sealed class QuavaDorPage
{
    private readonly Action _changed;
    private readonly object _sync = new();
    private readonly List<QuavaDorControl> _controls = new();

    /// <summary>
    /// The page id must be a token of up to 64 characters. The title must be non-blank and may have
    /// up to 64 characters.
    /// </summary>
    internal QuavaDorPage(string id, string title, QuavaDorPage? parent, Action changed)
    {
        QuavaDorAppDefinition.ValidateToken(id, nameof(id), 64);
        QuavaDorAppDefinition.ValidateText(title, nameof(title), 64);
        Id = id.Trim();
        Title = title.Trim();
        Parent = parent;
        _changed = changed;
    }

    public string Id { get; }
    public string Title { get; set; }
    public QuavaDorPage? Parent { get; }

    public IReadOnlyList<QuavaDorControl> Controls
    {
        get
        {
            lock (_sync)
            {
                // Returns a copy, so callers can iterate while other threads add or remove
                // controls.
                return _controls.ToArray();
            }
        }
    }

    public QuavaDorPage AddPage(string id, string title, string description = "")
    {
        // The child shares this page's change callback. If the id is already used on this page,
        // Add throws and the child is never returned.
        var child = new QuavaDorPage(id, title, this, _changed);
        Add(new QuavaDorPageLink(id, title, child, description));
        return child;
    }

    public QuavaDorAction AddButton(string id, string label, Action action, string description = "", QuavaDorAccent accent = QuavaDorAccent.Theme)
    {
        return Add(new QuavaDorAction(id, label, action, description, accent));
    }

    public QuavaDorToggle AddToggle(string id, string label, Func<bool> read, Action<bool> write, string description = "")
    {
        return Add(new QuavaDorToggle(id, label, read, write, description));
    }

    public QuavaDorSlider AddSlider(string id, string label, double minimum, double maximum, double step, Func<double> read, Action<double> write, string description = "")
    {
        return Add(new QuavaDorSlider(id, label, minimum, maximum, step, read, write, description));
    }

    public QuavaDorChoice AddChoice(string id, string label, IReadOnlyList<string> choices, Func<int> read, Action<int> write, string description = "")
    {
        return Add(new QuavaDorChoice(id, label, choices, read, write, description));
    }

    public QuavaDorTextInput AddText(string id, string label, Func<string> read, Action<string> write, string description = "")
    {
        return Add(new QuavaDorTextInput(id, label, read, write, description));
    }

    public QuavaDorColorInput AddColor(
        string id,
        string label,
        Func<QuavaDorColorValue> read,
        Action<QuavaDorColorValue> write,
        IReadOnlyList<QuavaDorColorValue>? palette = null,
        string description = "")
    {
        return Add(new QuavaDorColorInput(id, label, read, write, palette, description));
    }

    public QuavaDorLabel AddLabel(string id, string label, Func<string> read, string description = "")
    {
        return Add(new QuavaDorLabel(id, label, read, description));
    }

    /// <summary>
    /// Ids must be unique on this page, ignoring case, but may repeat on other pages. The change
    /// callback runs outside the page lock.
    /// </summary>
    public T Add<T>(T control) where T : QuavaDorControl
    {
        ArgumentNullException.ThrowIfNull(control);

        lock (_sync)
        {
            if (_controls.Any(existing => existing.Id.Equals(control.Id, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"Control id '{control.Id}' already exists on page '{Id}'.");
            }

            _controls.Add(control);
        }

        _changed();
        return control;
    }

    public bool Remove(string id)
    {
        bool removed;
        lock (_sync)
        {
            // Removes every control whose id matches ignoring case. A null id matches nothing, so
            // the result is false and no change is raised.
            removed = _controls.RemoveAll(control => control.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) > 0;
        }

        if (removed)
        {
            _changed();
        }

        return removed;
    }
}

public abstract class QuavaDorControl
{
    /// <summary>
    /// Ids and labels are validated like page ids and titles. A null description becomes empty.
    /// </summary>
    protected QuavaDorControl(string id, string label, string description, QuavaDorAccent accent = QuavaDorAccent.Theme)
    {
        QuavaDorAppDefinition.ValidateToken(id, nameof(id), 64);
        QuavaDorAppDefinition.ValidateText(label, nameof(label), 64);
        Id = id.Trim();
        Label = label.Trim();
        Description = description?.Trim() ?? string.Empty;
        Accent = accent;
    }

    public string Id { get; }
    public string Label { get; set; }
    public string Description { get; set; }
    public QuavaDorAccent Accent { get; set; }
    public Func<bool>? IsEnabled { get; set; }

    public bool Enabled
    {
        get
        {
            try
            {
                // Enabled by default. A throwing predicate disables the control rather than
                // propagating the exception.
                return IsEnabled?.Invoke() ?? true;
            }
            catch
            {
                return false;
            }
        }
    }
}

public sealed class QuavaDorAction : QuavaDorControl
{
    private readonly Action _action;

    internal QuavaDorAction(string id, string label, Action action, string description, QuavaDorAccent accent)
        : base(id, label, description, accent)
    {
        // The action is required at construction, so Invoke never needs to check it for null.
        _action = action ?? throw new ArgumentNullException(nameof(action));
    }

    public void Invoke()
    {
        _action();
    }
}

public sealed class QuavaDorToggle : QuavaDorControl
{
    private readonly Func<bool> _read;
    private readonly Action<bool> _write;

    internal QuavaDorToggle(string id, string label, Func<bool> read, Action<bool> write, string description)
        : base(id, label, description)
    {
        _read = read;
        _write = write;
    }

    public bool Value => _read();
    /// <summary>
    /// Calls the read delegate each time and writes its negation, so the toggle holds no state of
    /// its own.
    /// </summary>
    public void Toggle() => _write(!Value);
}
