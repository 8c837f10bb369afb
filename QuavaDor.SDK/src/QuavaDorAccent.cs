/*
 * Named accent tones that hosts can use to style controls.
 */
namespace QuavaDor.SDK;

public enum QuavaDorAccent
{
    Theme,
    Neutral,
    Success,
    Warning,
    Danger,
}
