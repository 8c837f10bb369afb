/*
 * Stages of registering and announcing an avatar for sharing, including failure states.
 */
namespace TeldeTec.Interaction;

public enum AvatarSharingState
{
    Unregistered,
    Registering,
    Ready,
    Announced,
    PlatformLimited,
    Failed
}
