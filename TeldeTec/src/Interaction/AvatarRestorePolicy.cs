namespace TeldeTec.Interaction;

/// <summary>
/// Startup restore must prefer the game's own save authority. Our private fallback
/// remains a bounded bridge for first launch/copy failures, but it cannot overwrite a
/// readable native selection with stale mod-local state.
/// </summary>
public static class AvatarRestorePolicy
{
    /// <summary>
    /// A readable native save always wins. The private fallback is used only after the wait expires
    /// and only when a non-blank barcode exists.
    /// </summary>
    public static AvatarRestoreDecision Decide(bool nativeSaveReadable, bool nativeSaveWaitExpired,
        string privateFallbackBarcode)
    {
        if (nativeSaveReadable)
            return AvatarRestoreDecision.NativeSaveOwnsSelection;
        if (!nativeSaveWaitExpired)
            return AvatarRestoreDecision.WaitForNativeSave;
        if (!string.IsNullOrWhiteSpace(privateFallbackBarcode))
            return AvatarRestoreDecision.RestorePrivateFallback;
        return AvatarRestoreDecision.NoRestore;
    }
}
