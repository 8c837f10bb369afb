/*
 * Fixed centered rectangles for a 300 × 190 dashboard: a central stage flanked by two wings of
 * buttons, with text rows above and below the stage. TouchControls gathers the pressable rects,
 * leaving out the stage, the wings and the text fields other than Action.
 */
using System.Collections.Generic;

namespace TeldeTec.Interaction;

/// <summary>
/// Logical layout dimensions for the horizontal arc dashboard.
/// </summary>
public static class ArcDashboardLayout
{
    /// <summary>
    /// Centered at the origin, so it spans x −150…150 and y −95…95, in the same coordinates as
    /// every other rect here.
    /// </summary>
    public static readonly TabletRect Presentation = new(0, 0, 300, 190);

    // Central stage for the artwork.
    public static readonly TabletRect Stage = new(0, 7, 170, 124);

    // Side wings holding the controls below.
    public static readonly TabletRect LeftWing = new(-122, 16, 50, 146);
    public static readonly TabletRect RightWing = new(122, 16, 50, 146);

    /// <summary>
    /// Left column of buttons on the LeftWing centre line x = −122; the right column below mirrors
    /// it at x = 122 with the same heights.
    /// </summary>
    public static readonly TabletRect Back = new(-122, 72, 42, 22);
    public static readonly TabletRect Search = new(-122, 44, 46, 24);
    public static readonly TabletRect Previous = new(-122, 7, 42, 42);
    public static readonly TabletRect Scope = new(-122, -35, 46, 25);

    public static readonly TabletRect Close = new(122, 72, 30, 26);
    public static readonly TabletRect Pack = new(122, 44, 46, 24);
    public static readonly TabletRect Next = new(122, 7, 42, 42);
    public static readonly TabletRect Options = new(122, -35, 46, 25);

    // Text fields above and below the stage; Action and Progress share one place.
    public static readonly TabletRect Name = new(0, 82, 166, 20);
    public static readonly TabletRect Creator = new(-45, 65, 78, 14);
    public static readonly TabletRect PackName = new(45, 65, 92, 14);
    public static readonly TabletRect Height = new(-54, -53, 94, 16);
    public static readonly TabletRect Position = new(0, -53, 48, 16);
    public static readonly TabletRect Status = new(54, -53, 94, 18);
    public static readonly TabletRect Action = new(0, -80, 116, 28);
    /// <summary>
    /// Holds a copy of Action's value, so the progress display takes exactly the action button's
    /// place.
    /// </summary>
    public static readonly TabletRect Progress = Action;

    /// <summary>
    /// Builds a new list on each read; Progress is not listed separately because its rect equals
    /// Action's.
    /// </summary>
    public static IReadOnlyList<TabletRect> TouchControls =>
        [Back, Search, Previous, Scope, Close, Pack, Next, Options, Action];
}
