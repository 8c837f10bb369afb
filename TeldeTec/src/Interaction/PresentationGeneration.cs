namespace TeldeTec.Interaction;

/// <summary>
/// Invalidates asynchronous UI work after hide or page replacement.
/// </summary>
public sealed class PresentationGeneration
{
    /// <summary>
    /// Bumped on every hide or page change; work captured with an older value is stale.
    /// </summary>
    public int Value { get; private set; }

    /// <summary>Invalidates work captured for an earlier presentation.</summary>
    public int Next() => ++Value;

    public bool IsCurrent(int generation) => generation == Value;
}
