/*
 * Decides whether an archive plus its extracted contents fits in the free space of a directory's
 * drive, keeping a fixed 128 MiB reserve. RequiredBytes computes the need, HasCapacity compares it
 * with a given amount, and TryGetAvailableBytes looks up that amount for a path.
 */
namespace TeldeTec.Installation;

/// <summary>Calculates whether an archive and its extracted contents safely fit on a disk.</summary>
public static class StorageBudget
{
    public const long SafetyReserveBytes = 128L * 1024 * 1024;

    public static long RequiredBytes(long compressedBytes, long extractedBytes)
    {
        // Negative sizes are treated as zero.
        var compressed = Math.Max(0, compressedBytes);
        var extracted = Math.Max(0, extractedBytes);
        try
        {
            // For example 10 MiB compressed and 40 MiB extracted need 178 MiB.
            return checked(compressed + extracted + SafetyReserveBytes);
        }
        catch (OverflowException)
        {
            // Saturates instead of failing, so an overflowing request fails HasCapacity unless the
            // available space is also long.MaxValue.
            return long.MaxValue;
        }
    }

    public static bool HasCapacity(long availableBytes, long compressedBytes, long extractedBytes) =>
        availableBytes >= RequiredBytes(compressedBytes, extractedBytes);

    public static long? TryGetAvailableBytes(string directory)
    {
        try
        {
            var fullPath = Path.GetFullPath(directory);
            // Picks the ready drive with the longest matching root, so a path under a nested mount
            // point gets that mount rather than its parent; it yields null when no drive matches
            // or any lookup throws.
            var drive = DriveInfo.GetDrives()
                .Where(item => item.IsReady &&
                    fullPath.StartsWith(item.RootDirectory.FullName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.RootDirectory.FullName.Length)
                .FirstOrDefault();
            return drive?.AvailableFreeSpace;
        }
        catch { return null; }
    }
}
