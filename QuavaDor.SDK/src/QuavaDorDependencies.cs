namespace QuavaDor.SDK;

/// <summary>
/// Severity passed with a host notification.
/// </summary>
public enum QuavaDorNotificationKind
{
    Info,
    Success,
    Warning,
    Error,
}

/// <summary>Host capabilities consumed by SDK controls and lifecycle contexts.</summary>
internal interface IQuavaDorHost
{
    QuavaDorRuntimeInfo Runtime { get; }

    /// <summary>
    /// Delivery is up to the host; the app id names the sender.
    /// </summary>
    void Notify(string appId, string message, QuavaDorNotificationKind kind);

    void RequestOpen(string appId);
}
