namespace TeldeTec.Interaction;

/// <summary>
/// Immutable platform availability facts for one API avatar. Zero and negative IDs
/// are deliberately treated as absent so an incomplete API payload cannot masquerade
/// as a valid file on a specific build target.
/// </summary>
public readonly record struct AvatarPlatformAvailability(
    long? WindowsFileId,
    long? AndroidFileId)
{
    /// <summary>
    /// Null, zero and negative IDs all count as absent.
    /// </summary>
    public bool HasWindows => WindowsFileId is > 0L;
    public bool HasAndroid => AndroidFileId is > 0L;
    public bool HasAny => HasWindows || HasAndroid;
    /// <summary>
    /// True when exactly one platform has a file. No files at all is not limited, and the badge
    /// then shows LOCAL ONLY.
    /// </summary>
    public bool IsLimited => HasAny && (!HasWindows || !HasAndroid);

    public string Badge
    {
        get
        {
            if (HasWindows && HasAndroid) return "PC + QUEST";
            if (HasWindows) return "PC ONLY";
            if (HasAndroid) return "QUEST ONLY";
            return "LOCAL ONLY";
        }
    }
}
