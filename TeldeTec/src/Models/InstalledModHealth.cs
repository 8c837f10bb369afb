namespace TeldeTec.Models;

/// <summary>
/// The result of sanity-checking an installed mod's files on disk.
/// </summary>
/// <param name="Healthy">True when every bundle the install reported is present on disk.</param>
/// <param name="Problems">Human-readable descriptions of anything missing, empty when healthy.</param>
public sealed record InstalledModHealth(bool Healthy, IReadOnlyList<string> Problems);
