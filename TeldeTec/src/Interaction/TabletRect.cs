/*
 * Edges derive from the centre and half the size, with Top the larger Y. IsInside allows shared
 * edges; Overlaps does not, so rects that merely touch don't overlap.
 */
namespace TeldeTec.Interaction;

/// <summary>A centered rectangle in tablet design space.</summary>
public readonly record struct TabletRect(float X, float Y, float Width, float Height)
{
    public float Left => X - Width * 0.5f;
    public float Right => X + Width * 0.5f;
    public float Bottom => Y - Height * 0.5f;
    public float Top => Y + Height * 0.5f;

    public bool IsInside(TabletRect parent) =>
        Left >= parent.Left && Right <= parent.Right && Bottom >= parent.Bottom && Top <= parent.Top;

    public bool Overlaps(TabletRect other) =>
        Left < other.Right && Right > other.Left && Bottom < other.Top && Top > other.Bottom;
}
