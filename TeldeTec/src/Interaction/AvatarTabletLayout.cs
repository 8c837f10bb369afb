using System.Collections.Generic;

namespace TeldeTec.Interaction;

/// <summary>
/// Explicit avatar-tablet layout.
/// </summary>
public static class AvatarTabletLayout
{
    /// <summary>
    /// The design-space frame that every rect below is centered in.
    /// </summary>
    public static readonly TabletRect Tablet = new(0, 0, 340, 210);

    // Header: search field and close.
    public static readonly TabletRect Search = new(-34, 82, 150, 30);
    public static readonly TabletRect Close = new(148, 82, 30, 30);

    // Body: artwork, primary details, adjacent avatar paging.
    public static readonly TabletRect Artwork = new(-66, -4, 124, 128);
    public static readonly TabletRect Details = new(65, 3, 126, 112);
    public static readonly TabletRect Previous = new(-151, 14, 26, 54);
    public static readonly TabletRect Next = new(151, 14, 26, 54);

    // Footer row one: action. Row two: trash and progress.
    public static readonly TabletRect Action = new(65, -69, 126, 30);
    public static readonly TabletRect Trash = new(-66, -91, 116, 18);
    public static readonly TabletRect Progress = new(65, -91, 126, 14);

    /// <summary>
    /// A new list is built on each access.
    /// </summary>
    public static IReadOnlyList<TabletRect> ContentRects =>
    [
        Search, Close, Artwork, Details, Previous, Next, Action, Trash, Progress
    ];

    /// <summary>A larger invisible collider for ordinary press contact while keeping the painted control unchanged.</summary>
    public static TabletRect PhysicalTouchRect(TabletRect rect)
        => new(rect.X, rect.Y, rect.Width * 1.1f, rect.Height * 1.2f);
}
