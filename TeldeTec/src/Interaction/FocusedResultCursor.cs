/*
 * Holds a position in a result list that wraps at both ends; Reset starts at the first item, Keep
 * clamps a preferred index, and negative counts act as empty.
 */
namespace TeldeTec.Interaction;

public sealed class FocusedResultCursor
{
    public int Index { get; private set; }
    public int Count { get; private set; }
    public string PositionText => Count == 0 ? "0 / 0" : $"{Index + 1} / {Count}";
    public bool CanMovePrevious => Count > 1;
    public bool CanMoveNext => Count > 1;

    public int Reset(int count)
    {
        Count = Math.Max(0, count);
        Index = 0;
        return Index;
    }

    public int Keep(int count, int preferredIndex)
    {
        Count = Math.Max(0, count);
        Index = Count == 0 ? 0 : Math.Clamp(preferredIndex, 0, Count - 1);
        return Index;
    }

    public int Move(int direction)
    {
        if (Count <= 1 || direction == 0)
            return Index;
        // Adding Count keeps the sum non-negative before the modulo: index 0 of 5 moving back
        // gives (0 − 1 + 5) % 5 = 4.
        Index = (Index + Math.Sign(direction) + Count) % Count;
        return Index;
    }
}
