/*
 * Tracks one search prompt at a time: each Open bumps Generation and returns it, and only a
 * TrySubmit or Cancel carrying that latest number closes the prompt.
 */
namespace TeldeTec.Interaction;

public sealed class AvatarSearchInputSession
{
    public int Generation { get; private set; }
    public bool IsOpen { get; private set; }
    public string InitialValue { get; private set; } = string.Empty;

    public int Open(string? initialValue)
    {
        InitialValue = initialValue?.Trim() ?? string.Empty;
        IsOpen = true;
        return ++Generation;
    }

    public bool TrySubmit(int generation, string? value, out string query)
    {
        // The query is trimmed even when the submit is refused.
        query = value?.Trim() ?? string.Empty;
        if (!IsOpen || generation != Generation)
            return false;
        IsOpen = false;
        return true;
    }

    public bool Cancel(int generation)
    {
        if (!IsOpen || generation != Generation)
            return false;
        IsOpen = false;
        return true;
    }
}
