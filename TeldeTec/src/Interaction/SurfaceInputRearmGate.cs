namespace TeldeTec.Interaction;

/// <summary>
/// Once required, blocks input until contact has been clear for a configurable
/// time, against accidental immediate taps.
/// </summary>
public sealed class SurfaceInputRearmGate(double clearSeconds = 0.10)
{
    /// <summary>
    /// Negative times are treated as 0, which re-arms on the first clear frame.
    /// </summary>
    private readonly double _clearSeconds = Math.Max(0.0, clearSeconds);
    /// <summary>
    /// -1 marks that no clear period has started.
    /// </summary>
    private double _clearSince = -1;

    public bool Required { get; private set; }

    public void Require()
    {
        Required = true;
        _clearSince = -1;
    }

    public bool CanInteract(bool touchingAnyActiveControl, double nowSeconds)
    {
        if (!Required) return true;
        if (touchingAnyActiveControl)
        {
            // Any contact restarts the wait, so the clear time must be continuous.
            _clearSince = -1;
            return false;
        }

        if (_clearSince < 0)
        {
            _clearSince = nowSeconds;
            // The first clear frame only starts the timer, unless no wait is configured.
            return _clearSeconds <= 0;
        }

        if (nowSeconds - _clearSince < _clearSeconds)
            return false;
        // Once re-armed, later calls pass at once until Require is called again.
        Required = false;
        _clearSince = -1;
        return true;
    }
}
