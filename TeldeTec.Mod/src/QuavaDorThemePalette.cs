/*
 * Maps a theme to an opaque accent color, and Dim derives its darker shade from that accent, so
 * changing one accent also changes its dim shade.
 */
using TeldeTec.Persistence;
using UnityEngine;

namespace TeldeTec.Mod;

internal static class QuavaDorThemePalette
{
    public static Color Accent(QuavaDorTheme theme)
    {
        // Any theme value not listed, including an undefined enum value, falls to the last arm.
        return theme switch
        {
            QuavaDorTheme.Graphite => new Color(0.68f, 0.72f, 0.76f, 1f),
            QuavaDorTheme.Crimson => new Color(1f, 0.24f, 0.31f, 1f),
            QuavaDorTheme.Emerald => new Color(0.24f, 0.94f, 0.55f, 1f),
            QuavaDorTheme.Violet => new Color(0.68f, 0.42f, 1f, 1f),
            QuavaDorTheme.Amber => new Color(1f, 0.66f, 0.18f, 1f),
            _ => new Color(0.20f, 0.90f, 1f, 1f)
        };
    }

    /// <summary>
    /// Darker tint of the accent, with blue kept most; example: Crimson's accent gives (0.24, 0.067,
    /// 0.093).
    /// </summary>
    public static Color Dim(QuavaDorTheme theme)
    {
        var accent = Accent(theme);
        // Alpha stays 1 rather than being scaled; for example, Amber (1, 0.66, 0.18) becomes
        // (0.24, 0.185, 0.054).
        return new Color(
            accent.r * 0.24f,
            accent.g * 0.28f,
            accent.b * 0.30f,
            1f);
    }
}
