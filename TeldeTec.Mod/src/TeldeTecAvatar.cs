using TeldeTec.Avatars;

namespace TeldeTec.Mod;

internal sealed record TeldeTecAvatar(
    long ModId,
    string Barcode,
    string Title,
    string ModName,
    string Author,
    string Description,
    string ThumbnailUrl)
{
    /// <summary>
    /// Catalogued avatars are always listed as installed and compatible, with no download
    /// progress and no error.
    /// </summary>
    public AvatarEntry ToEntry() => new(
        ModId,
        Barcode,
        Title,
        ModName,
        Author,
        Description,
        ThumbnailUrl,
        Installed: true,
        Compatible: true,
        AvatarDownloadState.Installed,
        DownloadProgress: 0,
        Status: null);
}
