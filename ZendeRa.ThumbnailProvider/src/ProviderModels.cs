/*
 * Resolves a local file Explorer asks about to a remote thumbnail image and turns it into a GDI
 * bitmap. ProviderPaths finds and checks the JSON config and manifest. ThumbnailStore.Load reads
 * both and indexes the manifest entries by normalized relative path. It then maps a local path
 * under the sync root to an entry and fetches the image, either from a SHA-256-named disk cache or
 * from the HTTP API, caching what it downloads. ThumbnailBitmap scales those bytes down into a
 * 32-bit HBITMAP, and ThumbnailLog appends failures to a local log file without ever throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

/// <summary>
/// Settings read from the JSON config. ParseConfig only insists on BaseUrl and AccessToken, so
/// every other property keeps the default shown when its key is absent.
/// </summary>
internal sealed record VirtualFilesConfig
{
    public string BaseUrl { get; init; } = "";
    public string AccessToken { get; init; } = "";
    public string SyncRootPath { get; init; } = "";
    public string ThumbnailManifestPath { get; init; } = "";
    public string ProviderName { get; init; } = "ZendeRa";
    public string ProviderVersion { get; init; } = "1.0";
    public int? RemoteFolderId { get; init; }
    public int RefreshIntervalSeconds { get; init; } = 60;
    public string[] IgnoredPatterns { get; init; } = [];
    public bool DeleteFromCloudOnLocalDelete { get; init; }
    public string ThumbnailProviderComHostPath { get; init; } = "";
    public string? ShellIconPath { get; init; }

    /// <summary>
    /// The sync host reads the same file as the thumbnail handler, with the same rules.
    /// </summary>
    internal static async Task<VirtualFilesConfig> LoadAsync(string path)
    {
        return ProviderPaths.ParseConfig(await File.ReadAllTextAsync(path));
    }
}

/// <summary>
/// Parsed manifest file. A non-blank SyncRootPath here takes precedence over the config's
/// SyncRootPath when local paths are matched.
/// </summary>
internal sealed record ThumbnailManifest
{
    [JsonPropertyName("syncRootPath")]
    public string SyncRootPath { get; init; } = "";

    [JsonPropertyName("generatedAt")]
    public string GeneratedAt { get; init; } = "";

    [JsonPropertyName("entries")]
    public List<ThumbnailManifestEntry> Entries { get; init; } = [];
}

/// <summary>
/// One manifest row. RelativePath is the lookup key, and Hash, UpdatedAt and RelativePath, in that
/// order, decide which cache file the entry's image is stored under.
/// </summary>
internal sealed record ThumbnailManifestEntry
{
    [JsonPropertyName("entryId")]
    public int EntryId { get; init; }

    [JsonPropertyName("relativePath")]
    public string RelativePath { get; init; } = "";

    [JsonPropertyName("workspaceId")]
    public int? WorkspaceId { get; init; }

    [JsonPropertyName("hash")]
    public string? Hash { get; init; }

    [JsonPropertyName("mime")]
    public string? Mime { get; init; }

    [JsonPropertyName("updatedAt")]
    public string? UpdatedAt { get; init; }
}

internal static class ProviderPaths
{
    /// <summary>
    /// Roaming app-data folder that holds the config and the default manifest location.
    /// </summary>
    internal static string StateRoot
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "zendera-desktop",
                "zendera-desktop"
            );
        }
    }

    /// <summary>
    /// Local app-data folder for downloaded thumbnail images, kept apart from StateRoot.
    /// </summary>
    internal static string CacheRoot
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "zendera-desktop",
                "thumbnail-cache"
            );
        }
    }

    internal static string ConfigPath => Path.Combine(StateRoot, "virtual-files-config.json");

    internal static VirtualFilesConfig LoadConfig()
    {
        return ParseConfig(File.ReadAllText(ConfigPath));
    }

    internal static VirtualFilesConfig ParseConfig(string text)
    {
        // Strips a leading U+FEFF so text that still carries a byte order mark parses as JSON.
        var raw = text.TrimStart('\uFEFF');
        var config = JsonSerializer.Deserialize<VirtualFilesConfig>(raw, JsonOptions);
        // A JSON null document, or a blank BaseUrl or AccessToken, throws, because both values are
        // needed to build every thumbnail request.
        if (config is null || string.IsNullOrWhiteSpace(config.BaseUrl) || string.IsNullOrWhiteSpace(config.AccessToken))
        {
            throw new InvalidOperationException("ZendeRa thumbnail-konfiguration mangler.");
        }

        return config;
    }

    internal static string GetManifestPath(VirtualFilesConfig config)
    {
        // A non-blank ThumbnailManifestPath overrides the default file under StateRoot.
        if (!string.IsNullOrWhiteSpace(config.ThumbnailManifestPath))
        {
            return config.ThumbnailManifestPath;
        }

        return Path.Combine(StateRoot, "virtual-files-manifest.json");
    }

    internal static string NormalizeRelativePath(string relativePath)
    {
        // Example: "\Photos\a.jpg\" becomes "Photos/a.jpg". Manifest keys and looked-up paths both
        // pass through here, so the separator style and leading or trailing slashes never cause a
        // miss.
        return relativePath.Replace('\\', '/').Trim('/');
    }

    /// <summary>
    /// Case-insensitive binding, so "baseUrl" and "BaseUrl" fill the same property.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}

internal static class ThumbnailBitmap
{
    internal static IntPtr CreateHBitmap(byte[] imageBytes, uint requestedWidth, out WtsAlphaType alphaType)
    {
        alphaType = WtsAlphaType.Rgb;

        using var imageStream = new MemoryStream(imageBytes);
        using var source = Image.FromStream(imageStream, false, false);
        // The target edge is the requested width capped at 2048 and at least 1. A request of 0
        // still gives a 1-pixel bound, and the checked cast cannot overflow.
        var maxEdge = Math.Max(1, checked((int)Math.Min(requestedWidth, 2048)));
        // Scale is capped at 1, so images are only shrunk, never enlarged, and the aspect ratio is
        // kept. For example, a 4000x3000 source at width 256 gives scale 0.064 and a 256x192
        // bitmap.
        var scale = Math.Min(1d, Math.Min((double)maxEdge / source.Width, (double)maxEdge / source.Height));
        // Max(1, …) keeps a very thin image from rounding down to zero pixels on either axis.
        var width = Math.Max(1, (int)Math.Round(source.Width * scale));
        var height = Math.Max(1, (int)Math.Round(source.Height * scale));

        // A premultiplied ARGB canvas cleared to transparent, so transparent source pixels stay
        // transparent after drawing.
        using var normalized = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(normalized))
        {
            graphics.Clear(Color.Transparent);
            graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graphics.DrawImage(source, new Rectangle(0, 0, width, height));
        }

        // Alpha is judged from the source's pixel format, not from the drawn pixels. Any alpha
        // format, or a canonical 32-bit format, reports Argb; everything else reports Rgb.
        alphaType = ImageHasAlpha(source) ? WtsAlphaType.Argb : WtsAlphaType.Rgb;
        // Transparent is the background colour used when building the HBITMAP. The returned handle
        // is a separate GDI object that outlives the disposed Bitmap.
        return normalized.GetHbitmap(Color.Transparent);
    }

    private static bool ImageHasAlpha(Image image)
    {
        return Image.IsAlphaPixelFormat(image.PixelFormat) ||
            (Image.IsCanonicalPixelFormat(image.PixelFormat) && Image.GetPixelFormatSize(image.PixelFormat) == 32);
    }
}

internal static class ThumbnailLog
{
    internal static void Write(string message)
    {
        try
        {
            // The log sits beside the thumbnail cache under local app data.
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "zendera-desktop",
                "thumbnail-provider.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Serializes appends from concurrent callers in this process so log lines do not
            // interleave.
            lock (Gate)
            {
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // The Explorer callback must never crash because logging failed.
        }
    }

    private static readonly object Gate = new();
}

internal sealed class ThumbnailStore
{
    private readonly VirtualFilesConfig config;
    private readonly ThumbnailManifest manifest;
    /// <summary>
    /// Manifest entries keyed by normalized relative path and compared ignoring case.
    /// </summary>
    private readonly Dictionary<string, ThumbnailManifestEntry> entriesByPath;

    private ThumbnailStore(VirtualFilesConfig config, ThumbnailManifest manifest)
    {
        this.config = config;
        this.manifest = manifest;
        // Paths that are equal after normalization, such as "Photos\a.jpg" and "/photos/A.jpg",
        // collapse into one key, and the first entry in manifest order wins.
        entriesByPath = manifest.Entries
            .GroupBy(entry => ProviderPaths.NormalizeRelativePath(entry.RelativePath), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the config and the manifest from disk on every call, with no caching. A missing or
    /// unparsable file throws.
    /// </summary>
    internal static ThumbnailStore Load()
    {
        var config = ProviderPaths.LoadConfig();
        var manifestPath = ProviderPaths.GetManifestPath(config);
        var raw = File.ReadAllText(manifestPath).TrimStart('\uFEFF');
        var manifest = JsonSerializer.Deserialize<ThumbnailManifest>(raw, JsonOptions)
            ?? throw new InvalidOperationException("ZendeRa thumbnail-manifest mangler.");
        return new ThumbnailStore(config, manifest);
    }

    internal bool TryGetEntryForPath(string localPath, out ThumbnailManifestEntry entry)
    {
        entry = null!;
        // The manifest's root is preferred and the config's root is the fallback. With neither
        // set, no path can match.
        var syncRoot = string.IsNullOrWhiteSpace(manifest.SyncRootPath) ? config.SyncRootPath : manifest.SyncRootPath;
        if (string.IsNullOrWhiteSpace(syncRoot))
        {
            return false;
        }

        var normalizedSyncRoot = Path.GetFullPath(syncRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalizedPath = Path.GetFullPath(localPath);
        // Appending the separator stops "C:\Sync2\x" from matching the root "C:\Sync", and the
        // root folder itself never matches. The comparison ignores case, as Windows paths do.
        if (!normalizedPath.StartsWith(normalizedSyncRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Example: root "C:\Sync" and path "C:\Sync\Photos\a.jpg" give the key "Photos/a.jpg".
        var relativePath = ProviderPaths.NormalizeRelativePath(Path.GetRelativePath(normalizedSyncRoot, normalizedPath));
        return entriesByPath.TryGetValue(relativePath, out entry);
    }

    internal byte[] GetThumbnailBytes(ThumbnailManifestEntry entry)
    {
        var cachePath = GetCachePath(entry);
        // A cached file for this entry identity is returned as is, with no network call. A changed
        // Hash or UpdatedAt yields a different cache name, so older images are bypassed rather
        // than overwritten.
        if (File.Exists(cachePath))
        {
            return File.ReadAllBytes(cachePath);
        }

        // A missing workspace id is sent as 0.
        var workspaceId = entry.WorkspaceId ?? 0;
        var thumbnailUri = $"{config.BaseUrl.TrimEnd('/')}/api/v1/file-entries/{entry.EntryId}?workspaceId={workspaceId}&thumbnail=true";
        using var request = new HttpRequestMessage(HttpMethod.Get, thumbnailUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.AccessToken);
        // A blocking send, because the COM callback is synchronous. It is bounded by the client's
        // 8-second timeout, and a non-success status throws on the next line.
        using var response = HttpClient.Send(request);
        response.EnsureSuccessStatusCode();

        var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
        if (!mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("ZendeRa returnerede ikke et billede: " + mediaType);
        }

        var contentLength = response.Content.Headers.ContentLength;
        // Rejects a declared length above 10,485,760 bytes (10 MiB). A response without
        // Content-Length skips this check.
        if (contentLength is > 10_485_760)
        {
            throw new InvalidOperationException("Thumbnailen er for stor.");
        }

        var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        // Written beside it and moved in, so a concurrent request or a crash never leaves a
        // partial image under the cache name.
        var temporaryPath = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporaryPath, bytes);
        File.Move(temporaryPath, cachePath, overwrite: true);
        return bytes;
    }

    private static string GetCachePath(ThumbnailManifestEntry entry)
    {
        // The identity prefers Hash, then UpdatedAt, then RelativePath, so a new hash or timestamp
        // produces a new key.
        var identity = entry.Hash ?? entry.UpdatedAt ?? entry.RelativePath;
        var key = $"{entry.EntryId}|{identity}";
        // A key such as "42|abc" is hashed with SHA-256 into 64 lowercase hex characters, which
        // gives a fixed-length file name free of path characters.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        return Path.Combine(ProviderPaths.CacheRoot, hash + ".img");
    }

    /// <summary>
    /// One client shared by all stores and calls, so connections are reused. Timeout bounds each
    /// request.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(8),
    };

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}
