/*
 * Turns how long a wrist has been observed into ring progress and an activation flag, and blocks
 * re-activation until the wrist has been out of view long enough.
 */
namespace TeldeTec.Interaction;

public readonly record struct WristActivationState(bool Armed, double RingProgress, bool Activate);

public static class WristActivationMath
{
    public const double ActivationSeconds = 1.0;

    public static WristActivationState Evaluate(double observedSeconds, double armSeconds)
    {
        double elapsed = Math.Max(0.0, observedSeconds);
        // Zero, negative or non-finite arm times fall back to one second; e.g. 0.5 s observed over
        // a 2 s arm gives progress 0.25.
        double arm = double.IsFinite(armSeconds) && armSeconds > 0.0 ? armSeconds : ActivationSeconds;
        double progress = Math.Clamp(elapsed / arm, 0.0, 1.0);
        return new WristActivationState(elapsed > 0.0, progress, progress >= 1.0);
    }
}

public sealed class WristRearmGate
{
    public const double RequiredLookAwaySeconds = .25;

    private double _lookAwaySeconds;

    public bool RequiresLookAway { get; private set; }

    public void RequireLookAway()
    {
        RequiresLookAway = true;
        _lookAwaySeconds = 0.0;
    }

    public bool Update(bool observed, double deltaSeconds)
    {
        if (!RequiresLookAway)
            return true;

        // Any observed frame restarts the count, so the 0.25 s of look-away must be continuous.
        if (observed)
            _lookAwaySeconds = 0.0;
        else
            _lookAwaySeconds += Math.Max(0.0, deltaSeconds);

        if (_lookAwaySeconds >= RequiredLookAwaySeconds)
        {
            RequiresLookAway = false;
            _lookAwaySeconds = 0.0;
        }
        return !RequiresLookAway;
    }
}
