/*
 * Focus progress for an installed pack, including waiting for its pallet and timing out.
 */
namespace TeldeTec.Interaction;

public enum InstalledPackFocusState
{
    None,
    Downloading,
    WaitingForPallet,
    Ready,
    TimedOut
}
