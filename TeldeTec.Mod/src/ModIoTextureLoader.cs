using System;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;

namespace TeldeTec.Mod;

/// <summary>
/// Downloads a catalogue image and decodes it into a texture the caller owns; null on failure.
/// </summary>
internal static class ModIoTextureLoader
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static async Task<Texture2D?> LoadAsync(string url)
    {
        try { return Decode(await DownloadAsync(url)); }
        catch { return null; }
    }

    internal static Task<byte[]> DownloadAsync(string url) => Http.GetByteArrayAsync(url);

    /// <summary>
    /// Must run on the main thread, like any texture creation.
    /// </summary>
    internal static Texture2D? Decode(byte[] bytes)
    {
        var texture = new Texture2D(2, 2);
        if (ImageConversion.LoadImage(texture, bytes)) return texture;
        UnityEngine.Object.Destroy(texture);
        return null;
    }
}
