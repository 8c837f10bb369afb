/*
 * Keeps a moving average of frame times and switches between the Balanced and Minimal tiers with
 * hysteresis. An unconstrained governor ignores all samples and stays at Full.
 */
namespace TeldeTec.Interaction;

public sealed class HoloPerformanceGovernor(bool constrained)
{
    private readonly bool _constrained = constrained;
    private double _averageFrameMs;
    private int _slowSamples, _fastSamples;
    public HoloPerformanceTier Tier { get; private set; } = constrained ? HoloPerformanceTier.Balanced : HoloPerformanceTier.Full;
    public int RendererLimit => Tier switch { HoloPerformanceTier.Full => 64, HoloPerformanceTier.Balanced => 24, _ => 12 };
    public bool EffectsAllowed => Tier is not HoloPerformanceTier.Minimal;
    public double AverageFrameMs => _averageFrameMs;
    public bool Sample(double frameMilliseconds)
    {
        if (!_constrained || double.IsNaN(frameMilliseconds) || double.IsInfinity(frameMilliseconds)) return false;
        var frame = Math.Clamp(frameMilliseconds, 1, 100);
        // The first valid sample seeds the average; after that each frame carries a 6% weight, so
        // a 30 ms frame against a 10 ms average moves it to 11.2.
        _averageFrameMs = _averageFrameMs <= 0 ? frame : _averageFrameMs * 0.94 + frame * 0.06;
        // In the band between 15.5 and 21 ms, both counters lose one per sample instead of
        // resetting.
        if (_averageFrameMs >= 21) { _slowSamples++; _fastSamples = 0; }
        else if (_averageFrameMs <= 15.5) { _fastSamples++; _slowSamples = 0; }
        else { _slowSamples = Math.Max(0, _slowSamples - 1); _fastSamples = Math.Max(0, _fastSamples - 1); }
        // Dropping a tier takes 45 slow samples with no fast sample in between, and recovering
        // takes 240 fast ones; Sample returns true only on a tier change, and the counter that
        // triggered it is reset.
        if (Tier == HoloPerformanceTier.Balanced && _slowSamples >= 45) { Tier = HoloPerformanceTier.Minimal; _slowSamples = 0; return true; }
        if (Tier == HoloPerformanceTier.Minimal && _fastSamples >= 240) { Tier = HoloPerformanceTier.Balanced; _fastSamples = 0; return true; }
        return false;
    }
}
