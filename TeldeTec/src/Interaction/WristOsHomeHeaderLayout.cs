using System.Collections.Generic;

namespace TeldeTec.Interaction;

/// <summary>
/// Home header: download, settings and close controls, with a wordmark,
/// an OS mark and an accent rail.
/// </summary>
public static class WristOsHomeHeaderLayout
{
    /// <summary>
    /// Controls in the home header share Y = 70; the accent rail under them is 1.5 units thick.
    /// </summary>
    public static readonly TabletRect Download = new(-86, 70, 28, 23);
    public static readonly TabletRect Wordmark = new(-25, 70, 88, 20);
    public static readonly TabletRect OsMark = new(31, 70, 20, 20);
    public static readonly TabletRect AccentRail = new(-19, 56, 120, 1.5f);
    public static readonly TabletRect Settings = new(66, 70, 28, 23);
    public static readonly TabletRect Close = new(106, 70, 24, 24);
    /// <summary>
    /// Only these three take input; the wordmark, OS mark and rail are decoration.
    /// </summary>
    public static IReadOnlyList<TabletRect> InteractiveControls => [Download, Settings, Close];
}
