/*
 * Supports touch handling with a box containment test, a one-shot touch detector and per-signature
 * rate limiting for error logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeldeTec.Interaction;

public readonly record struct TouchBounds(float CenterX, float CenterY, float CenterZ, float HalfX, float HalfY, float HalfZ)
{
    /// <summary>
    /// Negative half-extents are clamped to zero, which collapses that axis to the centre, and
    /// points on the boundary count as inside.
    /// </summary>
    public bool Contains(float x, float y, float z) =>
        Math.Abs(x - CenterX) <= Math.Max(0f, HalfX) &&
        Math.Abs(y - CenterY) <= Math.Max(0f, HalfY) &&
        Math.Abs(z - CenterZ) <= Math.Max(0f, HalfZ);
}

public sealed class TouchDebounce
{
    public bool Latched { get; private set; }

    /// <summary>
    /// Returns true only on the first touching call after a non-touching one, and releasing resets
    /// the latch.
    /// </summary>
    public bool Update(bool touching)
    {
        if (!touching)
        {
            Latched = false;
            return false;
        }

        if (Latched)
            return false;

        Latched = true;
        return true;
    }
}

public sealed class ErrorLogThrottle
{
    private readonly Dictionary<string, double> _lastLogged = new(StringComparer.Ordinal);

    public bool ShouldLog(string signature, double nowSeconds, double intervalSeconds = 5.0)
    {
        if (string.IsNullOrWhiteSpace(signature))
            signature = "unknown";

        // Repeats within the interval are suppressed, with the interval floored at 0.1 s. For
        // example, if a signature was logged at 10, a call at 12 with a 5 s interval is dropped.
        if (_lastLogged.TryGetValue(signature, out double lastLogged) &&
            nowSeconds - lastLogged < Math.Max(0.1, intervalSeconds))
            return false;

        _lastLogged[signature] = nowSeconds;

        if (_lastLogged.Count > 64)
        {
            // Past 64 entries, signatures idle for longer than four intervals or 30 s, whichever
            // is longer, are removed.
            double cutoff = nowSeconds - Math.Max(30.0, intervalSeconds * 4.0);
            foreach (string key in _lastLogged.Where(item => item.Value < cutoff).Select(item => item.Key).ToArray())
                _lastLogged.Remove(key);
        }

        return true;
    }
}
