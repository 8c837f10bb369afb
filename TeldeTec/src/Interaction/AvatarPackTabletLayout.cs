using System.Collections.Generic;
using System.Linq;

namespace TeldeTec.Interaction;

/// <summary>
/// Avatar-pack tablet layout in the 340 × 210 design space.
/// </summary>
public static class AvatarPackTabletLayout
{
    // Header controls, 28 px high, with close at the far right.
    public static readonly IReadOnlyList<TabletRect> HeaderControls =
    [
        new(-145, 83, 42, 28), // Page/View chip at left
        new(-90, 83, 64, 28), // Count chip
        new(-34, 83, 46, 28), // Search
        new(25, 83, 68, 28), // Sort
        new(148, 83, 26, 28)  // Close (far right)
    ];

    // Four row bodies (228 × 30) at a 34 px pitch, each with a delete slot at its right.
    public static readonly IReadOnlyList<TabletRect> Rows =
        Enumerable.Range(0, 4).Select(index => new TabletRect(-36, 50 - (index * 34), 228, 30)).ToArray();
    /// <summary>
    /// Delete slots sit on the same Y values as Rows, so row i and delete i line up.
    /// </summary>
    public static readonly IReadOnlyList<TabletRect> DeleteRows =
        Enumerable.Range(0, 4).Select(index => new TabletRect(125, 50 - (index * 34), 52, 30)).ToArray();

    // Status line above the footer.
    public static readonly TabletRect Status = new(0, -72, 250, 10);

    // Footer: back, page indicator, and the Set/Unset action.
    public static readonly IReadOnlyList<TabletRect> FooterControls =
    [
        new(-135, -91, 50, 26), // Back
        new(0, -91, 90, 24), // Page indicator, a metric rather than an action
        new(135, -91, 50, 26)   // Set/Unset, the pack-selection commit
    ];

    /// <summary>
    /// Status and the page indicator are included even though they are not actions.
    /// </summary>
    public static IReadOnlyList<TabletRect> AllControls =>
        [.. HeaderControls, .. Rows, .. DeleteRows, Status, .. FooterControls];
}
