namespace TeldeTec.Models;

/// <summary>
/// A resolved install plan for a <see cref="ModIoMod"/>: the mod itself plus every
/// transitive dependency, ordered so dependencies come first, ready to hand to the installer.
/// </summary>
/// <param name="Root">The mod the user asked to install.</param>
/// <param name="OrderedMods">
/// <see cref="Root"/> and all its dependencies, topologically ordered (deepest dependencies
/// first, <see cref="Root"/> last).
/// </param>
/// <param name="AlreadyInstalledIds">
/// Ids of mods in <see cref="OrderedMods"/> that are already present on disk, so the caller
/// can skip those downloads.
/// </param>
public sealed record ModInstallPlan(
    ModIoMod Root,
    IReadOnlyList<ModIoMod> OrderedMods,
    IReadOnlyList<long> AlreadyInstalledIds);
