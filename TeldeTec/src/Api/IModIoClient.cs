/*
 * Declares the catalogue calls: paged mod search, one mod, a mod's files (all or for one
 * platform), one file, dependencies, and streaming a file's binary into a caller's stream with a
 * byte limit and optional progress. Every call takes an optional cancellation token.
 */
using TeldeTec.Models;

namespace TeldeTec.Api;

/// <summary>The avatar catalog operations that downloads, file resolution and the service use.</summary>
public interface IModIoClient
{
    Task<ModIoPage<ModIoMod>> SearchAsync(ModSearchRequest request, CancellationToken cancellationToken = default);
    Task<ModIoFile> GetFileAsync(long modId, long fileId, CancellationToken cancellationToken = default);
    Task<ModIoPage<ModIoFile>> GetFilesAsync(long modId, CancellationToken cancellationToken = default);
    Task<ModIoPage<ModIoFile>> GetFilesAsync(long modId, string platform, CancellationToken cancellationToken = default);
    Task<ModIoMod> GetModAsync(long modId, CancellationToken cancellationToken = default);
    Task<ModIoPage<ModIoDependency>> GetDependenciesAsync(long modId, CancellationToken cancellationToken = default);
    Task DownloadAsync(Uri binaryUri, Stream destination, long maximumBytes, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
}
