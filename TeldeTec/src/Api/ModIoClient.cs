/*
 * Reads a mod catalog over HTTP: searches, a single mod, its files or one file, its dependencies,
 * and a size-capped binary download. Each metadata call validates its arguments and builds one
 * query for the hosted service and one for the direct API. It then hands both to
 * GetWithFallbackAsync, which tries the hosted route first and falls back to the key-authenticated
 * direct API for network errors or selected status codes. GetJsonAsync sends the platform header,
 * EnsureSuccessAsync turns failed responses into ModIoException carrying the status, and JSON is
 * matched case-insensitively. One HttpClient serves every call and is disposed only if the
 * constructor created it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using TeldeTec.Configuration;
using TeldeTec.Models;

namespace TeldeTec.Api;

public sealed class ModIoClient : IModIoClient, IDisposable
{
    private readonly TeldeTecOptions _options;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the HttpClient; Dispose checks it so a
    /// caller-supplied client is left open.
    /// </summary>
    private readonly bool _ownsClient;
    /// <summary>
    /// Case-insensitive matching lets JSON property names bind to model properties whatever their
    /// letter case; the one instance is reused for every deserialization.
    /// </summary>
    private readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Validate runs first, so bad options throw before any client is created. The timeout and
    /// default headers are set on a caller-supplied client as well, so they apply to its other
    /// requests too.
    /// </summary>
    public ModIoClient(TeldeTecOptions options, HttpClient? httpClient = null)
    {
        _options = options;
        _options.Validate();
        _http = httpClient ?? new HttpClient();
        _ownsClient = httpClient == null;
        _http.Timeout = TimeSpan.FromMinutes(10);
        _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("QuavaDor/4.0.1");
    }

    /// <summary>
    /// Blank query, tag and creator become null, and BuildUri drops null entries, so they add no
    /// parameter. The direct query differs in three ways: it adds the key, defaults tags to Avatar
    /// when no tag is given, and wraps the creator in asterisks for a like-match. For example,
    /// creator " abc " becomes "*abc*".
    /// </summary>
    public Task<ModIoPage<ModIoMod>> SearchAsync(ModSearchRequest request, CancellationToken cancellationToken = default)
    {
        EnsureAvailable();
        // A limit outside 1-100 throws before any request is made; Offset is not range-checked
        // here.
        if (request.Limit is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(request), "Limit must be 1-100.");
        var hostedQuery = new Dictionary<string, string?>
        {
            ["q"] = string.IsNullOrWhiteSpace(request.Query) ? null : request.Query.Trim(),
            ["tag"] = string.IsNullOrWhiteSpace(request.Tag) ? null : request.Tag.Trim(),
            ["creator"] = string.IsNullOrWhiteSpace(request.Creator) ? null : request.Creator.Trim(),
            ["sort"] = SortValue(request.Sort),
            ["offset"] = request.Offset.ToString(),
            ["limit"] = request.Limit.ToString()
        };
        var directQuery = new Dictionary<string, string?>
        {
            ["api_key"] = _options.ApiKey,
            ["_q"] = string.IsNullOrWhiteSpace(request.Query) ? null : request.Query.Trim(),
            ["tags"] = string.IsNullOrWhiteSpace(request.Tag) ? "Avatar" : request.Tag.Trim(),
            ["submitted_by_display_name-lk"] = string.IsNullOrWhiteSpace(request.Creator) ? null : $"*{request.Creator.Trim()}*",
            ["_sort"] = SortValue(request.Sort),
            ["_offset"] = request.Offset.ToString(),
            ["_limit"] = request.Limit.ToString()
        };
        return GetWithFallbackAsync<ModIoPage<ModIoMod>>(
            "mods", hostedQuery, $"games/{_options.GameId}/mods", directQuery, _options.TargetPlatform, cancellationToken);
    }

    /// <summary>
    /// Both ids must be positive. The hosted route sends no query, while the direct route carries
    /// only the key.
    /// </summary>
    public Task<ModIoFile> GetFileAsync(long modId, long fileId, CancellationToken cancellationToken = default)
    {
        EnsureAvailable();
        if (modId <= 0) throw new ArgumentOutOfRangeException(nameof(modId));
        if (fileId <= 0) throw new ArgumentOutOfRangeException(nameof(fileId));
        return GetWithFallbackAsync<ModIoFile>(
            $"mods/{modId}/files/{fileId}",
            EmptyQuery(),
            $"games/{_options.GameId}/mods/{modId}/files/{fileId}",
            ApiKeyQuery(),
            _options.TargetPlatform,
            cancellationToken);
    }

    /// <summary>
    /// Uses the configured target platform for the platform header.
    /// </summary>
    public Task<ModIoPage<ModIoFile>> GetFilesAsync(long modId, CancellationToken cancellationToken = default)
        => GetFilesAsync(modId, _options.TargetPlatform, cancellationToken);

    /// <summary>
    /// The platform is trimmed and sent on whichever route answers. Only the direct query asks for
    /// newest files first, up to 100 per page; the hosted route gets no parameters.
    /// </summary>
    public Task<ModIoPage<ModIoFile>> GetFilesAsync(
        long modId,
        string platform,
        CancellationToken cancellationToken = default)
    {
        EnsureAvailable();
        if (modId <= 0) throw new ArgumentOutOfRangeException(nameof(modId));
        if (string.IsNullOrWhiteSpace(platform)) throw new ArgumentException("A mod.io platform is required.", nameof(platform));
        var directQuery = ApiKeyQuery();
        directQuery["_sort"] = "-date_added";
        directQuery["_limit"] = "100";
        return GetWithFallbackAsync<ModIoPage<ModIoFile>>(
            $"mods/{modId}/files",
            EmptyQuery(),
            $"games/{_options.GameId}/mods/{modId}/files",
            directQuery,
            platform.Trim(),
            cancellationToken);
    }

    public Task<ModIoMod> GetModAsync(long modId, CancellationToken cancellationToken = default)
    {
        EnsureAvailable();
        if (modId <= 0) throw new ArgumentOutOfRangeException(nameof(modId));
        return GetWithFallbackAsync<ModIoMod>(
            $"mods/{modId}",
            EmptyQuery(),
            $"games/{_options.GameId}/mods/{modId}",
            ApiKeyQuery(),
            _options.TargetPlatform,
            cancellationToken);
    }

    /// <summary>
    /// The direct query turns off recursive resolution and asks for up to 100 entries; the hosted
    /// route gets no parameters.
    /// </summary>
    public Task<ModIoPage<ModIoDependency>> GetDependenciesAsync(long modId, CancellationToken cancellationToken = default)
    {
        EnsureAvailable();
        if (modId <= 0) throw new ArgumentOutOfRangeException(nameof(modId));
        var directQuery = ApiKeyQuery();
        directQuery["recursive"] = "false";
        directQuery["_limit"] = "100";
        return GetWithFallbackAsync<ModIoPage<ModIoDependency>>(
            $"mods/{modId}/dependencies",
            EmptyQuery(),
            $"games/{_options.GameId}/mods/{modId}/dependencies",
            directQuery,
            _options.TargetPlatform,
            cancellationToken);
    }

    /// <summary>
    /// Streams the body into destination in 128 KiB chunks rather than buffering the whole file.
    /// The cap is checked against Content-Length before reading and against the running total after
    /// each read, so a missing or understated header still stops the copy. Bytes written before the
    /// throw stay in destination.
    /// </summary>
    public async Task DownloadAsync(
        Uri binaryUri,
        Stream destination,
        long maximumBytes,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Any scheme other than HTTPS throws before a request is sent.
        if (binaryUri.Scheme != Uri.UriSchemeHttps) throw new ModIoException("Refusing a non-HTTPS download URL.");
        // ResponseHeadersRead returns once the headers arrive, so the body can be read and
        // size-checked chunk by chunk.
        using var response = await _http.GetAsync(binaryUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        var length = response.Content.Headers.ContentLength;
        // With no Content-Length header the length is null, the comparison is false, and only the
        // running total guards the size.
        if (length > maximumBytes) throw new ModIoException($"Download is larger than the {maximumBytes} byte limit.");
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var buffer = new byte[128 * 1024];
        long total = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            total += read;
            // The limit is checked before writing, so the chunk that crosses it is not written.
            if (total > maximumBytes) throw new ModIoException($"Download exceeded the {maximumBytes} byte limit.");
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            // "is > 0" excludes both null and zero, which avoids dividing by zero. Progress is
            // clamped to 1; for example, 262144 of 1048576 bytes reports 0.25.
            if (length is > 0) progress?.Report(Math.Min(1, total / (double)length.Value));
        }
    }

    /// <summary>
    /// Tries the hosted service if one is configured, then the direct API if a valid key exists,
    /// and otherwise throws. A hosted failure is swallowed only when the token is not cancelled and
    /// CanUseLocalFallback accepts it. If the direct call fails, its exception propagates and the
    /// stored hosted failure is discarded.
    /// </summary>
    private async Task<T> GetWithFallbackAsync<T>(
        string hostedPath,
        IReadOnlyDictionary<string, string?> hostedQuery,
        string directPath,
        IReadOnlyDictionary<string, string?> directQuery,
        string platform,
        CancellationToken cancellationToken)
    {
        Exception? hostedFailure = null;
        if (_options.HasHostedService)
        {
            try
            {
                return await GetJsonAsync<T>(
                        BuildUri(_options.HostedServiceBaseUrl, hostedPath, hostedQuery),
                        platform,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested && CanUseLocalFallback(exception))
            {
                hostedFailure = exception;
            }
        }

        if (_options.HasValidApiKey)
        {
            return await GetJsonAsync<T>(
                    BuildUri(_options.ApiBaseUrl, directPath, directQuery),
                    platform,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Reached only when there is no usable key. A hosted ModIoException keeps its status code
        // and any other hosted exception becomes the inner exception. A null hostedFailure means
        // no hosted service was configured, so the message reports the service as not configured.
        throw hostedFailure switch
        {
            ModIoException modIo => new ModIoException(
                "QuavaDor's avatar service is temporarily unavailable. Try again shortly.",
                modIo.StatusCode,
                modIo),
            not null => new ModIoException(
                "QuavaDor's avatar service is temporarily unavailable. Try again shortly.",
                inner: hostedFailure),
            _ => new ModIoException("QuavaDor's avatar service is not configured.")
        };
    }

    /// <summary>
    /// Adds the platform header without validation, checks the status, then deserializes straight
    /// from the response stream. A JSON literal null deserializes to null and is turned into a
    /// ModIoException with no status.
    /// </summary>
    private async Task<T> GetJsonAsync<T>(Uri uri, string platform, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.TryAddWithoutValidation("X-Modio-Platform", platform);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return await JsonSerializer.DeserializeAsync<T>(stream, _json, cancellationToken).ConfigureAwait(false)
               ?? throw new ModIoException("The avatar catalog returned an empty JSON response.");
    }

    /// <summary>
    /// The body of a failed response is read and cut to 600 characters for the message. A 429 gets
    /// a fixed message without the body. Both exceptions carry the numeric status that
    /// CanUseLocalFallback inspects.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (body.Length > 600) body = body[..600];
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new ModIoException("The avatar catalog is busy; wait and try again.", (int)response.StatusCode);
        throw new ModIoException(
            $"The avatar catalog returned {(int)response.StatusCode} {response.ReasonPhrase}: {body}",
            (int)response.StatusCode);
    }

    /// <summary>
    /// Drops null-valued pairs, percent-escapes keys and values, and joins base and path with
    /// exactly one slash; "?" is added only when a parameter remains. For example, base "b/", path
    /// "/mods" and {q: null, limit: "10"} give "b/mods?limit=10".
    /// </summary>
    private static Uri BuildUri(string baseUrl, string relativePath, IReadOnlyDictionary<string, string?> values)
    {
        var query = string.Join("&", values
            .Where(pair => pair.Value is not null)
            .Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value!)}"));
        var separator = query.Length == 0 ? string.Empty : "?";
        return new Uri($"{baseUrl.TrimEnd('/')}/{relativePath.TrimStart('/')}{separator}{query}", UriKind.Absolute);
    }

    /// <summary>
    /// Returns a new dictionary on each call, so callers can add paging keys without affecting
    /// other requests.
    /// </summary>
    private Dictionary<string, string?> ApiKeyQuery() => new()
    {
        ["api_key"] = _options.ApiKey
    };

    /// <summary>
    /// A new empty dictionary for hosted routes that take no parameters.
    /// </summary>
    private static Dictionary<string, string?> EmptyQuery() => [];

    /// <summary>
    /// Metadata calls run this guard first, so they throw before any request when the options allow
    /// no route.
    /// </summary>
    private void EnsureAvailable()
    {
        if (!_options.CanUseModIo)
            throw new ModIoException(
                "QuavaDor's avatar service is unavailable. A local mod.io key can be added in Setup as a fallback.");
    }

    /// <summary>
    /// HttpRequestException, IOException, and ModIoException with status 401, 403, 408, 425, 429 or
    /// any 5xx allow the fallback. Other statuses such as 404, a ModIoException without a status,
    /// and JSON errors do not.
    /// </summary>
    private bool CanUseLocalFallback(Exception exception)
    {
        if (exception is HttpRequestException or IOException) return true;
        return exception is ModIoException { StatusCode: 401 or 403 or 408 or 425 or 429
            or >= 500 and <= 599 };
    }

    /// <summary>
    /// Trending, and any value not listed, map to "-popular"; the same string is sent on both
    /// routes.
    /// </summary>
    private static string SortValue(ModSort sort) => sort switch
    {
        ModSort.Newest => "-date_live",
        ModSort.MostDownloaded => "-downloads",
        ModSort.RecentlyUpdated => "-date_updated",
        _ => "-popular"
    };

    /// <summary>
    /// A caller-supplied HttpClient is not disposed here.
    /// </summary>
    public void Dispose()
    {
        if (_ownsClient) _http.Dispose();
    }
}

/// <summary>
/// Carries an optional HTTP status so CanUseLocalFallback and callers can branch on the numeric
/// code; it is null when none was given.
/// </summary>
public sealed class ModIoException(string message, int? statusCode = null, Exception? inner = null)
    : Exception(message, inner)
{
    public int? StatusCode { get; } = statusCode;
}
