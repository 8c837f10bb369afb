using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MelonLoader;
using UnityEngine;

namespace TeldeTec.Mod;

/// <summary>
/// Catalogue thumbnails, downloaded once into the cache folder and kept as textures for the
/// session. The cache owns the textures it hands out and destroys them on Dispose. Load and the
/// callbacks run on the main thread.
/// </summary>
internal sealed class TeldeTecThumbnailCache : IDisposable
{
    private readonly string _directory;
    private readonly ConcurrentQueue<Action> _mainThread;
    private readonly MelonLogger.Instance _log;
    private readonly Dictionary<string, Texture2D> _loaded = new();
    private bool _disposed;

    public TeldeTecThumbnailCache(string cacheDirectory, ConcurrentQueue<Action> mainThread, MelonLogger.Instance log)
    {
        _directory = cacheDirectory;
        _mainThread = mainThread;
        _log = log;
    }

    public void Load(string url, Action<Texture2D?> onLoaded)
    {
        if (_disposed || string.IsNullOrWhiteSpace(url))
        {
            onLoaded(null);
            return;
        }
        if (_loaded.TryGetValue(url, out var texture) && texture != null)
        {
            onLoaded(texture);
            return;
        }
        _ = Task.Run(() => FetchAsync(url, onLoaded));
    }

    private async Task FetchAsync(string url, Action<Texture2D?> onLoaded)
    {
        byte[]? bytes = null;
        try
        {
            var path = PathFor(url);
            if (File.Exists(path))
            {
                bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
            }
            else
            {
                bytes = await ModIoTextureLoader.DownloadAsync(url).ConfigureAwait(false);
                Directory.CreateDirectory(_directory);
                await File.WriteAllBytesAsync(path, bytes).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _log.Warning("Thumbnail could not be loaded: " + ex.Message);
        }
        _mainThread.Enqueue(() => Finish(url, bytes, onLoaded));
    }

    private void Finish(string url, byte[]? bytes, Action<Texture2D?> onLoaded)
    {
        if (_disposed) return;
        // A texture already kept for the URL is handed out again, so the cache holds one per URL.
        if (!_loaded.TryGetValue(url, out var texture) && bytes != null)
        {
            texture = ModIoTextureLoader.Decode(bytes);
            if (texture != null) _loaded[url] = texture;
        }
        onLoaded(texture);
    }

    private string PathFor(string url) =>
        Path.Combine(_directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))));

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var texture in _loaded.Values)
            if (texture != null) UnityEngine.Object.Destroy(texture);
        _loaded.Clear();
    }
}
