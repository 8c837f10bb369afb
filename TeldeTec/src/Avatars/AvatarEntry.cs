/*
 * Immutable avatar row built from installed or mod.io data. Download progress changes by copying
 * through WithDownload. Identity gives a dedupe key that prefers the barcode over the mod id.
 */
using System;
using TeldeTec.Models;

namespace TeldeTec.Avatars;

public sealed record AvatarEntry(
    long ModId,
    string Barcode,
    string AvatarName,
    string ModName,
    string Creator,
    string? Description,
    string? ThumbnailUrl,
    bool Installed,
    bool Compatible = true,
    AvatarDownloadState DownloadState = AvatarDownloadState.None,
    double DownloadProgress = 0,
    string? Status = null)
{
    /// <summary>
    /// Barcode keys ignore case and surrounding spaces, so " Crate.A " becomes avatar:crate.a.
    /// FromOnline leaves the barcode empty, so those entries key as mod:42.
    /// </summary>
    public string Identity => string.IsNullOrWhiteSpace(Barcode)
        ? "mod:" + ModId
        : "avatar:" + Barcode.Trim().ToLowerInvariant();

    /// <summary>
    /// Progress is clamped to 0..1, so 1.4 is stored as 1. Omitting status clears the previous
    /// message.
    /// </summary>
    public AvatarEntry WithDownload(AvatarDownloadState state, double progress = 0, string? status = null) =>
        this with { DownloadState = state, DownloadProgress = Math.Clamp(progress, 0, 1), Status = status };

    /// <summary>
    /// Uses the thumbnail logo and falls back to the original image only when the thumbnail is
    /// blank.
    /// </summary>
    public static AvatarEntry FromOnline(ModIoMod mod, bool installed) => new(
        mod.Id,
        string.Empty,
        mod.Name,
        mod.Name,
        mod.Author.DisplayName,
        mod.Summary,
        string.IsNullOrWhiteSpace(mod.Logo.Thumbnail) ? mod.Logo.Original : mod.Logo.Thumbnail,
        installed,
        DownloadState: installed ? AvatarDownloadState.Installed : AvatarDownloadState.None);
}
