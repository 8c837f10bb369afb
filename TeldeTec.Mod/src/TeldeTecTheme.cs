using System;
using System.Globalization;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;

namespace TeldeTec.Mod;

/// <summary>
/// Colours and TextMeshPro rich text shared by every BoneMenu page. Builders escape the text they
/// are given, so catalogue names cannot inject tags.
/// </summary>
internal static class TeldeTecTheme
{
    public static readonly Color Cyan = new(.08f, .82f, 1f, 1f);
    public static readonly Color Blue = new(.27f, .55f, 1f, 1f);
    public static readonly Color Green = new(.32f, .9f, .62f, 1f);
    public static readonly Color Amber = new(1f, .67f, .22f, 1f);
    public static readonly Color Violet = new(.64f, .47f, 1f, 1f);
    public static readonly Color Muted = new(.65f, .74f, .8f, 1f);
    public static readonly Color Danger = new(1f, .38f, .46f, 1f);

    public const string GoodHex = "52E69E";
    public const string WarnHex = "FFAB38";
    public const string BadHex = "FF6175";
    public const string BodyHex = "A7BDCC";
    public const string BadBodyHex = "FFB8C1";
    public const string AccentHex = "79DCF2";

    private const int BarCells = 12;

    /// <summary>
    /// No backdrop ships with the mod; the tablet draws its own placeholder instead.
    /// </summary>
    public static Texture2D? Background => null;

    /// <summary>
    /// Nothing to load: the theme is built from the constants here.
    /// </summary>
    public static void Initialize(MelonLogger.Instance log)
    {
    }

    /// <summary>
    /// BoneMenu pages carry a name and a colour. The title is kept to the given share of the panel
    /// width (TextMeshPro's width tag), and root pages centre it.
    /// </summary>
    public static Page Style(Page page, bool root = false, float width = .88f)
    {
        page.Name = $"<width={Math.Round(width * 100)}%>{(root ? "<align=center>" : string.Empty)}{page.Name}";
        return page;
    }

    public static string Escape(string? text) => (text ?? string.Empty).Replace('<', '‹').Replace('>', '›');

    public static string Brand(string text) => $"<b><color=#{AccentHex}>{Escape(text)}</color></b>";

    public static string PageTitle(string icon, string title) => $"<color=#{AccentHex}>{Escape(icon)}</color>  <b>{Escape(title)}</b>";

    public static string Label(string name, string value) => $"<b>{Escape(name)}</b>  <color=#{BodyHex}>{Escape(value)}</color>";

    public static string PrimaryAction(string text) => $"<b>▸ {Escape(text)}</b>";

    public static string SecondaryAction(string text) => $"▹ {Escape(text)}";

    /// <summary>
    /// Smaller and italic, in the element's own colour (callers pass muted, amber or danger).
    /// </summary>
    public static string Hint(string text) => $"<size=80%><i>{Escape(text)}</i></size>";

    public static string Body(string text) => $"<color=#{BodyHex}>{Escape(text)}</color>";

    public static string Section(string text) => $"<size=85%><b>{Escape(text).ToUpperInvariant()}</b></size>";

    public static string Status(string text, string hex) => $"<color=#{hex}>●  {Escape(text)}</color>";

    /// <summary>
    /// A 0–1 rating as five stars and a percentage; 0.87 shows as ★★★★☆ 87%.
    /// </summary>
    public static string Stars(double rating)
    {
        var fraction = Fraction(rating);
        var filled = (int)Math.Round(fraction * 5);
        return new string('★', filled) + new string('☆', 5 - filled) + $"  <color=#{BodyHex}>{Math.Round(fraction * 100)}%</color>";
    }

    public static string ProgressBar(double fraction)
    {
        var filled = (int)Math.Round(Fraction(fraction) * BarCells);
        return $"<color=#{AccentHex}>{new string('█', filled)}</color><color=#{BodyHex}>{new string('░', BarCells - filled)}</color>";
    }

    /// <summary>
    /// Truncates to one decimal so 999,950 reads 999.9K rather than 1000K: 1,234 is 1.2K, 3,400,000 is 3.4M.
    /// </summary>
    public static string CompactNumber(long value)
    {
        if (value < 1000) return value.ToString(CultureInfo.InvariantCulture);
        var (scale, suffix) = value switch { < 1_000_000 => (1e3, "K"), < 1_000_000_000 => (1e6, "M"), _ => (1e9, "B") };
        return (Math.Truncate(value / scale * 10) / 10).ToString("0.#", CultureInfo.InvariantCulture) + suffix;
    }

    private static double Fraction(double value) => double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
}
