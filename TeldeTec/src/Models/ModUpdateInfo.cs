namespace TeldeTec.Models;

/// <summary>
/// Reports whether a locally installed mod can be updated on Mod.io, and the numeric
/// Mod.io file id involved on each side of that comparison.
/// </summary>
/// <param name="Mod">The Mod.io mod being checked.</param>
/// <param name="UpdateAvailable">True when an update is available for the mod.</param>
/// <param name="InstalledFileId">The installed Mod.io file id.</param>
/// <param name="LatestFileId">The mod's current Mod.io file id.</param>
public sealed record ModUpdateInfo(ModIoMod Mod, bool UpdateAvailable, long InstalledFileId, long LatestFileId);
