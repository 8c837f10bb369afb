/*
 * Theme colors and comfort presets for persisted appearance settings.
 */
namespace TeldeTec.Persistence;

public enum QuavaDorTheme
{
    Cyan,
    Graphite,
    Crimson,
    Emerald,
    Violet,
    Amber
}

public enum TeldeTecComfortPreset
{
    Default,
    Seated,
    LargeTargets,
    ReducedMotion
}
