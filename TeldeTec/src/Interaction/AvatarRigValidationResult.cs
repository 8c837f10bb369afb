namespace TeldeTec.Interaction;

/// <summary>
/// Distinguishes a deterministic pass from a best-effort allowance such as a temporarily
/// unreadable Bonelab player controller. Hard invalid results still prevent mutation.
/// </summary>
public readonly record struct AvatarRigValidationResult(
    AvatarRigCompatibility Compatibility,
    string Reason)
{
    /// <summary>
    /// Unverified-allowed results still permit equipping. Only Invalid blocks it.
    /// </summary>
    public bool CanEquip => Compatibility != AvatarRigCompatibility.Invalid;
    public bool IsVerified => Compatibility == AvatarRigCompatibility.Verified;

    /// <summary>
    /// A verified result carries an empty reason. Allow and Reject keep the caller's reason text.
    /// </summary>
    public static AvatarRigValidationResult Ready()
        => new(AvatarRigCompatibility.Verified, string.Empty);

    public static AvatarRigValidationResult Allow(string reason)
        => new(AvatarRigCompatibility.UnverifiedAllowed, reason);

    public static AvatarRigValidationResult Reject(string reason)
        => new(AvatarRigCompatibility.Invalid, reason);
}
