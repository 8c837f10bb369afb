/*
 * Debounces library refreshes: Request sets an earliest time, and TryConsume succeeds once after
 * that time has passed.
 */
namespace TeldeTec.Interaction;

public sealed class LibraryRefreshGate(bool initiallyPending = true)
{
    /// <summary>
    /// Starting pending with NotBeforeSeconds at 0 lets the first TryConsume succeed at once.
    /// </summary>
    public bool Pending { get; private set; } = initiallyPending;
    public double NotBeforeSeconds { get; private set; }
    public void Request(double nowSeconds, double debounceSeconds = .35)
    {
        var deadline = nowSeconds + Math.Max(0, debounceSeconds);
        // While a refresh is pending, a later request can only push the time back: requests at 1.0
        // and 1.1 with 0.35 both resolve to 1.45.
        NotBeforeSeconds = Pending ? Math.Max(NotBeforeSeconds, deadline) : deadline;
        Pending = true;
    }
    public bool TryConsume(double nowSeconds)
    {
        if (!Pending || nowSeconds < NotBeforeSeconds) return false;
        Pending = false;
        NotBeforeSeconds = 0;
        return true;
    }
}
