using System.Text.Json;

namespace ZendeRa.VirtualFiles;

/// <summary>
/// Writes the manifest that the thumbnail handler reads to map a local path to its remote entry.
/// </summary>
internal sealed class ThumbnailManifestWriter
{
    private readonly VirtualFilesConfig config;
    /// <summary>
    /// Pulls and uploads write the manifest from different threads; one writer at a time keeps the
    /// file whole.
    /// </summary>
    private readonly object gate = new();

    public ThumbnailManifestWriter(VirtualFilesConfig config)
    {
        this.config = config;
    }

    public void Write(IEnumerable<RemotePlaceholderEntry> placeholders)
    {
        // Folders have no thumbnail, so only file placeholders are listed.
        var manifest = new ThumbnailManifest
        {
            SyncRootPath = config.SyncRootPath,
            GeneratedAt = DateTimeOffset.UtcNow.ToString("O"),
            Entries = placeholders
                .Where(placeholder => !placeholder.IsFolder)
                .Select(placeholder => new ThumbnailManifestEntry
                {
                    EntryId = placeholder.Entry.Id,
                    RelativePath = placeholder.RelativePath,
                    WorkspaceId = placeholder.Entry.WorkspaceId,
                    Hash = placeholder.Entry.Hash,
                    Mime = placeholder.Entry.Mime,
                    UpdatedAt = placeholder.Entry.UpdatedAt,
                })
                .ToList(),
        };

        var path = ProviderPaths.GetManifestPath(config);
        lock (gate)
        {
            // Explorer reads the manifest from another process at any time, so it is replaced
            // whole rather than rewritten in place.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(manifest));
            File.Move(path + ".tmp", path, overwrite: true);
        }
    }
}
