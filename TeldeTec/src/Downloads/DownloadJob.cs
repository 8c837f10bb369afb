/*
 * Tracks one mod download as a job whose state, progress, error and installed result change
 * together through Update, plus records describing the installed release. Only code inside the
 * assembly can create or update a job, since both the constructor and Update are internal.
 */
using TeldeTec.Models;

namespace TeldeTec.Downloads;

public sealed class DownloadJob
{
    private readonly object _sync = new();

    /// <summary>
    /// Each job gets its own identifier when it is constructed, separate from the mod's id.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public ModIoMod Mod { get; }
    public DownloadState State { get; private set; }
    public double Progress { get; private set; }
    public string? Error { get; private set; }
    public InstalledModRecord? Result { get; private set; }

    internal DownloadJob(ModIoMod mod) => Mod = mod;

    /// <summary>
    /// Replaces all four fields together under the lock; an omitted error or result resets that
    /// field to null, so one call never carries an earlier error forward.
    /// </summary>
    internal void Update(
        DownloadState state,
        double progress,
        string? error = null,
        InstalledModRecord? result = null)
    {
        lock (_sync)
        {
            State = state;
            // Out-of-range values are pinned to the ends, for example 1.4 becomes 1 and -0.2
            // becomes 0.
            Progress = Math.Clamp(progress, 0, 1);
            Error = error;
            Result = result;
        }
    }
}

public sealed class InstalledModRecord
{
    public long ModId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public long FileId { get; init; }
    public string Md5 { get; init; } = string.Empty;
    public IReadOnlyList<string> InstalledDirectories { get; init; } = [];
    public ModIoSharingMetadata? Sharing { get; init; }
}

/// <summary>
/// Mod.io attribution and discovery markers owned by one installed release.
/// The manifest is sidecar metadata, not a BONELAB Pallet content manifest.
/// </summary>
public sealed class ModIoSharingMetadata
{
    public int RegistrationVersion { get; init; }
    public long ModId { get; init; }
    public string ModSlug { get; init; } = string.Empty;
    public long? WindowsFileId { get; init; }
    public long? AndroidFileId { get; init; }
    public List<string> SidecarManifestPaths { get; init; } = [];
    public List<string> PalletBarcodes { get; init; } = [];
    public string? Warning { get; init; }
}
