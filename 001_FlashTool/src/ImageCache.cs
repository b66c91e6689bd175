/*
 * Loads images either from files relative to the executable's folder or from HTTP URLs, and
 * returns null rather than throwing when loading fails. Remote images are cached on disk under the
 * SHA-256 of the URL, so a later request for the same URL reads the file instead of downloading
 * it. When a local path is missing, its folder gets a second, case-insensitive lookup. One
 * HttpClient serves every download until Dispose.
 */
using System;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Net.Http;
using System.Security.Cryptography;

namespace FlashTool;

public sealed class ImageCache : IDisposable
{
    private readonly string _cacheDir;
    private readonly HttpClient _http;

    /// <summary>
    /// Creates the cache folder up front so later writes need no check. Each download gets 10
    /// seconds before it fails.
    /// </summary>
    public ImageCache(string cacheDir)
    {
        _cacheDir = cacheDir;
        Directory.CreateDirectory(_cacheDir);
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// Returns null for blank input and whenever a read, download or decode fails, so callers only
    /// need a null check.
    /// </summary>
    public async Task<Image?> GetAsync(string? urlOrPath)
    {
        if (string.IsNullOrWhiteSpace(urlOrPath)) return null;

        // Si c'est un chemin local (ex: "images/pictos/...")
        if (!urlOrPath.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Résolution locale (depuis le dossier de l'exe)
                var full = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, urlOrPath));
                if (File.Exists(full))
                {
                    var bytesLocal = await File.ReadAllBytesAsync(full);
                    return Image.FromStream(new MemoryStream(bytesLocal));
                }

                // Tolérance casse: si le fichier existe mais avec une casse différente,
                // on peut se caler sur le nom réellement présent dans le dossier parent.
                var dir = Path.GetDirectoryName(full);
                var name = Path.GetFileName(full);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    // Only the file name is compared case-insensitively. The folder part must
                    // already exist as given.
                    var match = Directory.EnumerateFiles(dir)
                        .FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
                    if (match is not null)
                    {
                        var bytesCaseInsensitive = await File.ReadAllBytesAsync(match);
                        return Image.FromStream(new MemoryStream(bytesCaseInsensitive));
                    }
                }
            }
            catch
            {
                // swallow -> fallback null
            }

            return null;
        }

        // The cache name is the 64 lowercase hex characters of the URL's hash plus ".img", so URLs
        // that differ in any character, query string included, get separate files.
        var key = HashUrl(urlOrPath);
        var path = Path.Combine(_cacheDir, key + ".img");

        if (File.Exists(path))
        {
            try
            {
                var bytes = await File.ReadAllBytesAsync(path);
                return Image.FromStream(new MemoryStream(bytes));
            }
            catch
            {
                // A cached file that fails to read or decode is removed and then downloaded again
                // below.
                TryDelete(path);
            }
        }

        try
        {
            var data = await _http.GetByteArrayAsync(urlOrPath);
            // The bytes are stored before decoding. A download that is not a valid image is still
            // cached, then deleted and fetched again on the next call.
            await File.WriteAllBytesAsync(path, data);
            return Image.FromStream(new MemoryStream(data));
        }
        catch
        {
            return null;
        }
    }

    private static string HashUrl(string url)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(url));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static void TryDelete(string p) { try { File.Delete(p); } catch { } }

    public void Dispose()
    {
        _http?.Dispose();
    }
}
