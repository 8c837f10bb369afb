/*
 * Pages a list four rows at a time, wrapping between first and last page; an empty list still
 * counts as one page.
 */
namespace TeldeTec.Interaction;

public sealed class FourRowPageCursor
{
    public const int RowsPerPage = 4;

    public int Page { get; private set; }
    public int Count { get; private set; }
    /// <summary>
    /// Ceiling division: 9 items give (9 + 3) / 4 = 3 pages.
    /// </summary>
    public int PageCount => Math.Max(1, (Count + RowsPerPage - 1) / RowsPerPage);
    public string PositionText => $"{Page + 1} / {PageCount}";

    public int Reset(int count)
    {
        Count = Math.Max(0, count);
        Page = 0;
        return Page;
    }

    public int Keep(int count)
    {
        Count = Math.Max(0, count);
        // The page stays unchanged unless the list shrank below it.
        Page = Math.Clamp(Page, 0, PageCount - 1);
        return Page;
    }

    public int Move(int direction)
    {
        if (PageCount <= 1 || direction == 0)
            return Page;
        Page = (Page + Math.Sign(direction) + PageCount) % PageCount;
        return Page;
    }
}
