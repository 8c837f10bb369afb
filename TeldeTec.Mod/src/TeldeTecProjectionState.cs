/*
 * Lists the projection's lifecycle phases with explicit values, from Charging at 0 to Hidden at 9.
 */
using UnityEngine;

namespace TeldeTec.Mod;

internal enum TeldeTecProjectionState
{
    Charging = 0,
    RingExpansion = 1,
    SideAvatarAssembly = 2,
    CenterAvatarAssembly = 3,
    Stable = 4,
    CarouselTransition = 5,
    PanelTransition = 6,
    Collapsing = 7,
    TrackingGrace = 8,
    Hidden = 9
}
