/*
 * Stages of an avatar download, ending in Installed, Failed or Cancelled.
 */
namespace TeldeTec.Avatars;

public enum AvatarDownloadState
{
    None,
    Queued,
    Downloading,
    Installing,
    PreparingInstall,
    Installed,
    Failed,
    Cancelled
}
