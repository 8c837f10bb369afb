/*
 * Builds up to three carousel slots around a selected identity. The selected slot is centered at
 * full scale, and its wrapped neighbours sit 0.105 m to either side at 0.62 scale.
 */
namespace TeldeTec.Interaction;
public readonly record struct HologramCarouselSlot(HologramCarouselRole Role, int Index, string Identity, float HorizontalOffset, float Scale, HologramAvatarMaterialMode MaterialMode, bool InteractionReady);
public static class HologramCarouselPresentation
{
    public const float SideOffsetMeters = 0.105f;
    public const float SideScale = 0.62f;
    public static IReadOnlyList<HologramCarouselSlot> Build(IReadOnlyList<string> identities, int selectedIndex)
    {
        // An empty list yields no slots, and a single identity yields only the selected slot, so
        // the side slots never point back at the selected one.
        if (identities.Count == 0) return [];
        // Out-of-range selections wrap: index 5 with 3 identities selects 2.
        var selected = Wrap(selectedIndex, identities.Count);
        if (identities.Count == 1) return [Slot(HologramCarouselRole.Selected, selected, identities[selected], 0, 1, true)];
        // With two identities, previous and next both wrap to the other index, so the same
        // identity fills both sides.
        var previous = Wrap(selected - 1, identities.Count);
        var next = Wrap(selected + 1, identities.Count);
        return [Slot(HologramCarouselRole.Previous, previous, identities[previous], -SideOffsetMeters, SideScale, false),
            Slot(HologramCarouselRole.Selected, selected, identities[selected], 0, 1, true),
            Slot(HologramCarouselRole.Next, next, identities[next], SideOffsetMeters, SideScale, false)];
    }
    public static int Wrap(int index, int count)
    {
        if (count <= 0) return 0;
        // A negative remainder is shifted up: index -1 with count 3 gives -1 + 3 = 2.
        var value = index % count;
        return value < 0 ? value + count : value;
    }
    /// <summary>
    /// Only the selected slot is interactive; side slots get the BlueHologram material and refuse
    /// input.
    /// </summary>
    private static HologramCarouselSlot Slot(HologramCarouselRole role, int index, string identity, float offset, float scale, bool interactive)
        => new(role, index, identity, offset, scale, interactive ? HologramAvatarMaterialMode.FullColor : HologramAvatarMaterialMode.BlueHologram, interactive);
}
