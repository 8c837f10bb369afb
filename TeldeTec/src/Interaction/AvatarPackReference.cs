/*
 * Browse scope, pack sort order and a three-level rig compatibility result for avatar packs.
 */
namespace TeldeTec.Interaction;

public enum AvatarBrowseScope { AllInstalled, Groups }
public enum AvatarPackSort { RecentlyUsed, Name, Creator }

public enum AvatarRigCompatibility
{
    UnverifiedAllowed,
    Verified,
    Invalid
}
