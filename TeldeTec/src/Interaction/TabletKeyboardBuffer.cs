/*
 * Edits search text of up to 64 characters from a virtual keyboard: letters follow the shift
 * toggle, control characters are dropped, spaces never double, and VisibleValue shows the tail
 * when too long.
 */
namespace TeldeTec.Interaction;

public sealed class TabletKeyboardBuffer
{
    public const int MaximumLength = 64;
    public string Value { get; private set; } = string.Empty;
    public bool Shifted { get; private set; }

    public void Set(string? value)
    {
        var text = value ?? string.Empty;
        // Set truncates to the first 64 characters and, unlike Append, keeps case and control
        // characters as given.
        Value = text.Length <= MaximumLength ? text : text[..MaximumLength];
    }

    public bool Append(char character)
    {
        if (Value.Length >= MaximumLength || char.IsControl(character))
            return false;
        var normalized = Shifted ? char.ToUpperInvariant(character) : char.ToLowerInvariant(character);
        Value += normalized;
        return true;
    }

    public bool AppendSpace()
    {
        if (Value.Length >= MaximumLength || Value.EndsWith(' '))
            return false;
        Value += ' ';
        return true;
    }

    public bool Backspace()
    {
        if (Value.Length == 0)
            return false;
        Value = Value[..^1];
        return true;
    }

    public void Clear() => Value = string.Empty;
    public void ToggleShift() => Shifted = !Shifted;

    public string VisibleValue(int maximumCharacters = 36)
    {
        var maximum = Math.Clamp(maximumCharacters, 4, MaximumLength);
        // Keeps the last maximum − 1 characters behind an ellipsis: 40 characters at the default
        // 36 show "…" plus the final 35.
        return Value.Length <= maximum ? Value : "…" + Value[^(maximum - 1)..];
    }
}
