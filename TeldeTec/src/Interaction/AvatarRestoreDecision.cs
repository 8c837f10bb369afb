namespace TeldeTec.Interaction;

/// <summary>
/// NativeSaveOwnsSelection is zero, so a default decision reads as native ownership, not NoRestore.
/// </summary>
public enum AvatarRestoreDecision
{
    /// <summary>The barcode is already the authenticated native selected avatar.</summary>
    NativeSaveOwnsSelection,
    /// <summary>A private preview is pending; avoid a duplicate switch.</summary>
    WaitForNativeSave,
    /// <summary>A private preview is still the resolved current identity.</summary>
    RestorePrivateFallback,
    /// <summary>There is no QuavaDor-owned identity to restore.</summary>
    NoRestore
}
