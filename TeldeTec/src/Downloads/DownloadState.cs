/*
 * Stages of a download job, ending in Completed, Failed or Cancelled.
 */
namespace TeldeTec.Downloads;

public enum DownloadState
{
    Queued,
    Resolving,
    Downloading,
    Verifying,
    Installing,
    Completed,
    Failed,
    Cancelled
}
