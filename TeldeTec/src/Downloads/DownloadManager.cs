/*
 * Runs mod downloads one at a time in the background and reports each step through JobChanged.
 * Enqueue registers one job per mod id and starts a task that waits on a single-slot semaphore.
 * That task resolves the current file, checks scan state, size, platform and free space, downloads
 * to a temporary .part file with retries, verifies its MD5, installs it, writes sharing
 * registration and finishes with an InstalledModRecord. One dictionary maps job ids to
 * cancellation sources for Cancel and Dispose; another maps mod ids to jobs to stop duplicates.
 * Both entries are removed when the job ends.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using TeldeTec.Api;
using TeldeTec.Installation;
using TeldeTec.Models;
using TeldeTec.Configuration;

namespace TeldeTec.Downloads;

public sealed class DownloadManager : IDisposable
{
    private readonly IModIoClient _client;
    private readonly SafeModInstaller _installer;
    private readonly TeldeTecOptions _options;
    /// <summary>
    /// Capacity 1 means only one job is inside RunAsync at a time; the rest wait in WaitAsync and
    /// can be cancelled while waiting.
    /// </summary>
    private readonly SemaphoreSlim _queue = new(1, 1);
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Keyed by job id; entries are removed and their sources disposed in RunGuardedAsync's finally
    /// block.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _jobCancellation = new();
    private readonly ConcurrentDictionary<long, DownloadJob> _activeByMod = new();
    /// <summary>
    /// 0 or 1, flipped with Interlocked.Exchange so the body of Dispose runs once.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// Raised inline, from the Enqueue caller and from whatever thread the background task
    /// continues on after ConfigureAwait(false).
    /// </summary>
    public event Action<DownloadJob>? JobChanged;

    public DownloadManager(IModIoClient client, SafeModInstaller installer, TeldeTecOptions options)
    {
        _client = client;
        _installer = installer;
        _options = options;
    }

    /// <summary>
    /// Returns the existing job when the mod already has one; otherwise the new job is already
    /// running when this returns and the task is not awaited.
    /// </summary>
    public DownloadJob Enqueue(ModIoMod mod, CancellationToken cancellationToken = default)
    {
        // A single active operation per mod id prevents duplicate queue entries.
        if (_activeByMod.TryGetValue(mod.Id, out var active))
        {
            return active;
        }

        var job = new DownloadJob(mod);
        var jobCancellation = new CancellationTokenSource();
        // TryAdd fails if another thread registered the same mod after the lookup above; that job
        // is returned, or, if it finished and was removed in between, registration starts over.
        if (!_activeByMod.TryAdd(mod.Id, job))
        {
            jobCancellation.Dispose();
            return _activeByMod.TryGetValue(mod.Id, out active) ? active : Enqueue(mod, cancellationToken);
        }
        // On failure the mod entry is rolled back so the mod can be enqueued again later.
        if (!_jobCancellation.TryAdd(job.Id, jobCancellation))
        {
            _activeByMod.TryRemove(mod.Id, out _);
            jobCancellation.Dispose();
            throw new InvalidOperationException("Could not register the download job.");
        }
        Notify(job);
        // The task is discarded; RunGuardedAsync catches every exception, recording it on the job.
        _ = RunGuardedAsync(job, jobCancellation, cancellationToken);
        return job;
    }

    /// <summary>
    /// True only means cancellation was requested; the job reports Cancelled later. An unknown or
    /// finished job gives false, as does one whose source was disposed between lookup and Cancel.
    /// </summary>
    public bool Cancel(Guid jobId)
    {
        if (!_jobCancellation.TryGetValue(jobId, out var cancellation)) return false;
        try
        {
            cancellation.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    private async Task RunGuardedAsync(DownloadJob job, CancellationTokenSource jobCancellation, CancellationToken callerToken)
    {
        // Cancelling the caller's token, calling Cancel or disposing the manager all cancel this
        // one token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(callerToken, jobCancellation.Token, _shutdown.Token);
        try
        {
            // WaitAsync is outside the inner try, so Release runs only after the slot was actually
            // taken.
            await _queue.WaitAsync(linked.Token).ConfigureAwait(false);
            try { await RunAsync(job, linked.Token).ConfigureAwait(false); }
            finally { _queue.Release(); }
        }
        catch (OperationCanceledException)
        {
            // Cancelled and Failed keep the last progress value so the display does not jump.
            job.Update(DownloadState.Cancelled, job.Progress);
            Notify(job);
        }
        catch (Exception exception)
        {
            job.Update(DownloadState.Failed, job.Progress, exception.Message);
            Notify(job);
        }
        finally
        {
            // Once these entries are gone, a new Enqueue for the same mod creates a fresh job.
            _jobCancellation.TryRemove(job.Id, out _);
            _activeByMod.TryRemove(job.Mod.Id, out _);
            jobCancellation.Dispose();
        }
    }

    private async Task RunAsync(DownloadJob job, CancellationToken cancellationToken)
    {
        var selectedFile = job.Mod.Modfile ?? throw new InvalidOperationException("This mod has no live file.");
        Directory.CreateDirectory(_options.DataDirectory);
        // For example mod 42 with file 7 gives "42-7-" plus the job id as 32 hex digits and
        // ".zip.part". The file id comes from the mod's listed file even if the resolver picks
        // another one.
        var archivePath = Path.Combine(_options.DataDirectory, $"{job.Mod.Id}-{selectedFile.Id}-{job.Id:N}.zip.part");
        try
        {
            ModIoFile? file = null;
            string? actualHash = null;
            // With DownloadRetryCount 3 this runs attempts 0, 1, 2 and 3.
            for (var attempt = 0; attempt <= _options.DownloadRetryCount; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    job.Update(DownloadState.Resolving, 0, attempt == 0 ? null : $"Retry {attempt} of {_options.DownloadRetryCount}");
                    Notify(job);
                    // Download links can expire, so the details are refreshed
                    // immediately before the final transfer.
                    file = await ModIoFileResolver.ResolveAsync(_client, job.Mod, _options, cancellationToken).ConfigureAwait(false);
                    ValidateFile(file);
                    // When free space cannot be read the value is null and the check is skipped.
                    var available = StorageBudget.TryGetAvailableBytes(_options.DataDirectory);
                    if (available.HasValue && !StorageBudget.HasCapacity(
                            available.Value,
                            file.FileSize,
                            file.UncompressedSize))
                    {
                        throw new InvalidOperationException("There is not enough free storage to download, verify, and install this mod safely.");
                    }
                    if (!Uri.TryCreate(file.Download.BinaryUrl, UriKind.Absolute, out var downloadUri))
                    {
                        throw new InvalidDataException("mod.io returned an invalid download URL.");
                    }

                    // Progress bands: 0.02 before download, the transfer spans 0.02 to 0.75,
                    // verifying 0.78, installing 0.84, done 1.
                    job.Update(DownloadState.Downloading, 0.02);
                    Notify(job);
                    var lastPercent = -1;
                    // The callback runs synchronously on the download's thread. The job's progress
                    // is updated on every report, but Notify fires only when the whole percent
                    // changes, e.g. 0.413 then 0.418 both give 41 and the second is not announced.
                    var progress = new InlineProgress<double>(value =>
                    {
                        job.Update(DownloadState.Downloading, 0.02 + value * 0.73);
                        var percent = (int)(value * 100);
                        if (percent == lastPercent)
                        {
                            return;
                        }
                        lastPercent = percent;
                        Notify(job);
                    });
                    // FileMode.Create truncates what a failed attempt left behind, so each retry
                    // restarts the transfer from zero.
                    await using (var destination = new FileStream(
                        archivePath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        await _client.DownloadAsync(
                            downloadUri,
                            destination,
                            _options.MaximumDownloadBytes,
                            progress,
                            cancellationToken)
                            .ConfigureAwait(false);
                    }
                    // A successful transfer leaves the loop with file set. An exception on the
                    // last attempt or one IsTransient rejects skips the retry catch and ends the
                    // job.
                    break;
                }
                catch (Exception exception) when (attempt < _options.DownloadRetryCount && IsTransient(exception, cancellationToken))
                {
                    // Transient CDN failures are retried with a fresh request;
                    // exponential backoff avoids hammering garage-grade Wi-Fi.
                    var delay = TimeSpan.FromSeconds(Math.Min(8, 1 << attempt));
                    job.Update(DownloadState.Resolving, job.Progress,
                        $"Connection interrupted; retrying in {delay.TotalSeconds:0}s");
                    Notify(job);
                    // The wait is 1 << attempt seconds capped at 8: attempts 0, 1, 2, 3 wait 1, 2,
                    // 4 and 8 s. Cancelling during the wait throws OperationCanceledException, so
                    // the job ends as Cancelled.
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
            }
            if (file is null)
            {
                throw new InvalidOperationException("Download resolution did not produce a mod file.");
            }

            ModIoFileResolver.PlatformFiles platformFiles;
            try
            {
                platformFiles = await ModIoFileResolver
                    .ResolvePlatformFilesAsync(_client, job.Mod.Id, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // If the per-platform lookup fails, the downloaded file fills the Android slot
                // when any configured platform name contains android, quest or oculus, and the
                // Windows slot otherwise.
                platformFiles = _options.CompatiblePlatforms.Any(
                        platform => platform.Contains("android", StringComparison.OrdinalIgnoreCase) ||
                                    platform.Contains("quest", StringComparison.OrdinalIgnoreCase) ||
                                    platform.Contains("oculus", StringComparison.OrdinalIgnoreCase))
                    ? new ModIoFileResolver.PlatformFiles(null, file)
                    : new ModIoFileResolver.PlatformFiles(file, null);
            }
            job.Update(DownloadState.Verifying, 0.78);
            Notify(job);
            // The hash is lowercase hex and compared case-insensitively. When the API gives no MD5
            // the comparison is skipped, but the computed hash is still stored in the record.
            actualHash = await ComputeMd5Async(archivePath, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(file.Hash.Md5) &&
                !string.Equals(actualHash, file.Hash.Md5, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Downloaded file failed its mod.io MD5 integrity check.");
            }

            job.Update(DownloadState.Installing, 0.84);
            Notify(job);
            // The installed directories returned here feed both the sharing registration and the
            // final record.
            var directories = await _installer.InstallAsync(
                    archivePath,
                    job.Mod.Id,
                    cancellationToken)
                .ConfigureAwait(false);
            ModIoSharingMetadata? sharing;
            try
            {
                sharing = await NetworkerRegistrationWriter.WriteAsync(
                        job.Mod,
                        file,
                        platformFiles,
                        directories,
                        _options.ModsDirectory,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Local installation is valuable even if a registry write is
                // unavailable. The warning makes the partial-success explicit.
                sharing = new ModIoSharingMetadata
                {
                    ModId = job.Mod.Id,
                    ModSlug = job.Mod.NameId,
                    WindowsFileId = platformFiles.Windows?.Id,
                    AndroidFileId = platformFiles.Android?.Id,
                    Warning = "Fusion sharing registration failed: " + exception.Message
                };
            }
            // Md5 is the locally computed hash, not the value reported by the API.
            var record = new InstalledModRecord
            {
                ModId = job.Mod.Id,
                FileId = file.Id,
                Name = job.Mod.Name,
                Version = file.Version,
                Md5 = actualHash,
                InstalledDirectories = directories,
                Sharing = sharing
            };
            job.Update(DownloadState.Completed, 1, result: record);
            Notify(job);
        }
        finally
        {
            // Runs on success, failure and cancellation alike; by this point installation has
            // already read the archive.
            try { if (File.Exists(archivePath)) File.Delete(archivePath); }
            catch { /* temporary file cleanup is non-critical */ }
        }
    }

    /// <summary>
    /// Network and I/O errors and API status 408, 425, 429 or 500–599 are retried; 404, for
    /// instance, is not. Nothing counts as transient once cancellation was requested.
    /// </summary>
    private static bool IsTransient(
        Exception exception,
        CancellationToken cancellationToken) =>
        !cancellationToken.IsCancellationRequested &&
        exception is not OperationCanceledException &&
        (exception is HttpRequestException ||
            exception is IOException ||
            exception is ModIoException { StatusCode: 408 or 425 or 429 or >= 500 and <= 599 });

    /// <summary>
    /// Checks run in order and the first failure throws InvalidDataException, which IsTransient
    /// does not retry.
    /// </summary>
    private void ValidateFile(ModIoFile file)
    {
        // A positive status is a security block, not a user preference.
        if (file.VirusPositive != 0)
        {
            throw new InvalidDataException("mod.io flagged this file as harmful; installation was blocked.");
        }
        // Only VirusStatus exactly 1 passes when a completed scan is required.
        if (_options.RequireCompletedVirusScan && file.VirusStatus != 1)
        {
            throw new InvalidDataException("This file has not completed mod.io virus scanning.");
        }
        if (file.FileSize > _options.MaximumDownloadBytes)
        {
            throw new InvalidDataException("This file exceeds QuavaDor's configured download limit.");
        }
        if (file.UncompressedSize > _options.MaximumExtractedBytes)
        {
            throw new InvalidDataException("This file exceeds QuavaDor's configured extracted-size limit.");
        }
        if (!ModIoFileResolver.IsCompatible(file, _options))
        {
            throw new InvalidDataException(
                $"This file is not approved for {_options.PlatformDisplayName}.");
        }
    }

    /// <summary>
    /// Returns 32 lowercase hex characters, matching the form compared against the API's MD5.
    /// </summary>
    private static async Task<string> ComputeMd5Async(string path, CancellationToken cancellationToken)
    {
        using var md5 = MD5.Create();
        await using var stream = File.OpenRead(path);
        var bytes = await md5.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private void Notify(DownloadJob job)
    {
        // Copying the delegate first means an unsubscribe between the null check and the call
        // cannot leave a null invoke.
        var handler = JobChanged;
        handler?.Invoke(job);
    }

    /// <summary>
    /// Requests cancellation of shutdown and every registered job without waiting for them; each
    /// job's own source is disposed by its task.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _shutdown.Cancel();
        foreach (var cancellation in _jobCancellation.Values)
        {
            try { cancellation.Cancel(); }
            catch (ObjectDisposedException) { /* race with natural completion */ }
        }
        // Disposing the queue while work is running could reject
        // continuations into a use-after-dispose state.
        _shutdown.Dispose();
    }

    /// <summary>
    /// Calls the callback directly on the reporting thread, where Progress&lt;T&gt; would post it
    /// to a captured context.
    /// </summary>
    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> _callback;
        public InlineProgress(Action<T> callback) => _callback = callback;
        public void Report(T value) => _callback(value);
    }
}
