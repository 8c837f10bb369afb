/*
 * Three performance tiers for hologram effects, from Full down to Minimal.
 */
namespace TeldeTec.Interaction;

public enum HoloPerformanceTier
{
    Full,
    Balanced,
    Minimal
}
