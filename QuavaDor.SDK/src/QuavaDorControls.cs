/*
 * Watch-facing controls that hold no value of their own: each wraps read and write delegates given
 * to its internal constructor, so every read of Value calls back into the caller's state. Adjust
 * methods use only the sign of their direction argument. The slider steps and clamps to its range,
 * while choices and colors wrap around in a cycle. Text, color and label values are passed through
 * with light normalisation, such as turning null text into an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuavaDor.SDK;

/// <summary>A bounded numeric value shown and adjusted from the watch.</summary>
public sealed class QuavaDorSlider : QuavaDorControl
{
    private readonly Func<double> _read;
    private readonly Action<double> _write;

    internal QuavaDorSlider(string id, string label, double min, double max, double step,
        Func<double> read, Action<double> write, string? description)
        : base(id, label, description)
    {
        // NaN or infinite bounds are rejected, as is an empty or inverted range, so max equal to
        // min also throws, reported against max.
        if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min)
        {
            throw new ArgumentOutOfRangeException(nameof(max));
        }

        // A zero, negative or non-finite step is rejected.
        if (!double.IsFinite(step) || step <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(step));
        }

        Minimum = min;
        Maximum = max;
        Step = step;
        _read = read;
        _write = write;
    }

    public double Minimum { get; }

    public double Maximum { get; }

    public double Step { get; }

    /// <summary>
    /// The stored value is clamped on every read, so an out-of-range value reads as the nearest
    /// bound: with a range of 0 to 10, a read of 12 gives 10.
    /// </summary>
    public double Value => Math.Clamp(_read(), Minimum, Maximum);

    /// <summary>
    /// With Value 9.5, Step 1 and direction 5, the sign is 1, so 10.5 is clamped and 10 is written;
    /// direction 0 writes the clamped current value back.
    /// </summary>
    public void Adjust(int direction) => _write(Math.Clamp(Value + (Math.Sign(direction) * Step), Minimum, Maximum));
}

/// <summary>A cyclic choice snapshot with stable string values.</summary>
public sealed class QuavaDorChoice : QuavaDorControl
{
    private readonly Func<int> _read;
    private readonly Action<int> _write;

    internal QuavaDorChoice(string id, string label, IReadOnlyList<string> choices,
        Func<int> read, Action<int> write, string? description)
        : base(id, label, description)
    {
        // Blank entries are dropped and the rest trimmed, so Choices can be shorter than the input
        // and the indices used by read and write refer to this filtered list; a null list throws
        // ArgumentNullException.
        Choices = choices?.Where(choice => !string.IsNullOrWhiteSpace(choice)).Select(choice => choice.Trim()).ToArray()
            ?? throw new ArgumentNullException(nameof(choices));
        // A list made only of blank entries throws here.
        if (Choices.Count == 0)
        {
            throw new ArgumentException("At least one choice is required.", nameof(choices));
        }

        _read = read;
        _write = write;
    }

    public IReadOnlyList<string> Choices { get; }

    /// <summary>
    /// An out-of-range stored index reads as the first or last choice.
    /// </summary>
    public int Index => Math.Clamp(_read(), 0, Choices.Count - 1);

    public string Value => Choices[Index];

    /// <summary>
    /// Count is added before the modulo to keep the result non-negative: with 3 choices, index 0
    /// and direction -1 gives (0 - 1 + 3) % 3 = 2, and index 2 and direction +1 gives 0.
    /// </summary>
    public void Adjust(int direction) => _write((Index + Math.Sign(direction) + Choices.Count) % Choices.Count);
}

/// <summary>A short text value, edited through the reusable watch keyboard.</summary>
public sealed class QuavaDorTextInput : QuavaDorControl
{
    private readonly Func<string> _read;
    private readonly Action<string> _write;

    internal QuavaDorTextInput(string id, string label,
        Func<string> read, Action<string> write, string? description)
        : base(id, label, description)
    {
        _read = read;
        _write = write;
    }

    /// <summary>
    /// A null from the delegate reads as an empty string.
    /// </summary>
    public string Value => _read() ?? string.Empty;

    /// <summary>Sets the complete text value.</summary>
    public void Set(string value) => _write(value ?? string.Empty);
}

/// <summary>A displayable, comparable RGBA color value.</summary>
public readonly record struct QuavaDorColorValue(byte Red, byte Green, byte Blue, byte Alpha = 255)
{
    /// <summary>Uppercase #RRGGBBAA representation.</summary>
    public string Hex => $"#{Red:X2}{Green:X2}{Blue:X2}{Alpha:X2}";

    /// <summary>
    /// Each preset is opaque through the default Alpha of 255, and each access builds a new value.
    /// </summary>
    public static QuavaDorColorValue Cyan => new(38, 221, 255);
    public static QuavaDorColorValue Graphite => new(173, 184, 194);
    public static QuavaDorColorValue Crimson => new(255, 61, 79);
    public static QuavaDorColorValue Emerald => new(61, 240, 140);
    public static QuavaDorColorValue Violet => new(173, 107, 255);
    public static QuavaDorColorValue Amber => new(255, 168, 46);
}

/// <summary>A palette-backed color setting with a custom swatch for the host UI.</summary>
public sealed class QuavaDorColorInput : QuavaDorControl
{
    /// <summary>
    /// This fallback is used when the palette passed in is null or empty.
    /// </summary>
    private static readonly QuavaDorColorValue[] DefaultPalette =
    {
        QuavaDorColorValue.Cyan, QuavaDorColorValue.Graphite, QuavaDorColorValue.Crimson,
        QuavaDorColorValue.Emerald, QuavaDorColorValue.Violet, QuavaDorColorValue.Amber,
    };

    private readonly Func<QuavaDorColorValue> _read;
    private readonly Action<QuavaDorColorValue> _write;

    internal QuavaDorColorInput(string id, string label,
        Func<QuavaDorColorValue> read, Action<QuavaDorColorValue> write,
        IReadOnlyList<QuavaDorColorValue>? palette, string? description)
        : base(id, label, description)
    {
        _read = read;
        _write = write;
        // A non-empty palette is copied into an array, so later changes to the caller's list do
        // not alter it.
        Palette = palette is { Count: > 0 } ? palette.ToArray() : DefaultPalette;
    }

    public IReadOnlyList<QuavaDorColorValue> Palette { get; }

    public QuavaDorColorValue Value => _read();

    /// <summary>Sets a custom color, such as one selected from a watch/phone picker.</summary>
    public void Set(QuavaDorColorValue value) => _write(value);

    public void Adjust(int direction)
    {
        QuavaDorColorValue current = Value;
        var index = -1;
        for (var candidate = 0; candidate < Palette.Count; candidate++)
        {
            // Record struct equality compares all four channels, so a color that differs from an
            // entry only in alpha does not match it.
            if (Palette[candidate] == current)
            {
                index = candidate;
                break;
            }
        }

        // A custom color not found in the palette leaves index at -1, which is treated as 0: with
        // 6 entries, direction +1 writes entry 1, -1 writes entry 5, and 0 replaces the custom
        // color with entry 0.
        index = (Math.Max(0, index) + Math.Sign(direction) + Palette.Count) % Palette.Count;
        _write(Palette[index]);
    }
}

/// <summary>Read-only status text. Hosts decide where and how to refresh it.</summary>
public sealed class QuavaDorLabel : QuavaDorControl
{
    private readonly Func<string> _read;

    /// <summary>
    /// The label always passes the Neutral accent to the base constructor.
    /// </summary>
    internal QuavaDorLabel(string id, string label, Func<string> read, string? description)
        : base(id, label, description, QuavaDorAccent.Neutral) => _read = read;

    /// <summary>
    /// A null from the delegate reads as an empty string.
    /// </summary>
    public string Value => _read() ?? string.Empty;
}

/// <summary>A real navigation entry to a child page on the same watch.</summary>
public sealed class QuavaDorPageLink : QuavaDorControl
{
    /// <summary>
    /// The link stores the child page as given, and the page is exposed through Page.
    /// </summary>
    internal QuavaDorPageLink(string id, string label, QuavaDorPage page, string? description)
        : base(id, label, description) => Page = page;

    public QuavaDorPage Page { get; }
}
