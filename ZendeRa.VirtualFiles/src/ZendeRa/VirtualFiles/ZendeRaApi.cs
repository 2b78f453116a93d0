using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZendeRa.VirtualFiles;

/// <summary>
/// Client for the ZendeRa file-entry API. Every request carries the bearer token, and a failed
/// request throws an HttpRequestException with its status code.
/// </summary>
internal sealed class ZendeRaApi : IDisposable
{
    private const int PageSize = 100;
    /// <summary>
    /// A multiple of 4 KiB, because Windows only accepts TRANSFER_DATA chunks of that size except
    /// at the end of the file.
    /// </summary>
    private const int DownloadChunkSize = 64 * 1024;

    private readonly HttpClient httpClient;

    public ZendeRaApi(VirtualFilesConfig config)
    {
        // Uploads of large files may take longer than any fixed timeout; the host watches them for
        // stalls instead.
        httpClient = new HttpClient
        {
            BaseAddress = new Uri(config.BaseUrl.TrimEnd('/') + "/api/v1/"),
            Timeout = Timeout.InfiniteTimeSpan,
        };
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.AccessToken);
    }

    /// <summary>
    /// Lists the whole tree below the folder, level by level, so parents always come before their
    /// children. Relative paths are slash-separated and start below the folder.
    /// </summary>
    public async Task<IReadOnlyList<RemotePlaceholderEntry>> ListPlaceholdersAsync(int? folderId, CancellationToken cancellationToken)
    {
        var placeholders = new List<RemotePlaceholderEntry>();
        var pendingFolders = new Queue<(int? Id, string RelativePath)>();
        pendingFolders.Enqueue((folderId, ""));

        while (pendingFolders.TryDequeue(out var folder))
        {
            foreach (RemoteFileEntry entry in await ListChildrenAsync(folder.Id, cancellationToken))
            {
                var placeholder = new RemotePlaceholderEntry(
                    entry,
                    string.IsNullOrEmpty(folder.RelativePath) ? entry.Name : folder.RelativePath + "/" + entry.Name);
                placeholders.Add(placeholder);
                if (placeholder.IsFolder)
                {
                    pendingFolders.Enqueue((entry.Id, placeholder.RelativePath));
                }
            }
        }

        return placeholders;
    }

    /// <summary>
    /// Returns null when the parent holds no folder of that name, even if it holds a file of it.
    /// </summary>
    public async Task<RemoteFileEntry?> FindFolderByNameAsync(string name, int? parentId, CancellationToken cancellationToken)
    {
        IReadOnlyList<RemoteFileEntry> children = await ListChildrenAsync(parentId, cancellationToken);
        return children.FirstOrDefault(entry =>
            string.Equals(entry.Type, "folder", StringComparison.OrdinalIgnoreCase)
            && string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<RemoteFileEntry> CreateFolderAsync(string name, int? parentId, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await httpClient.PostAsJsonAsync("folders", new { name, parentId }, cancellationToken);
        return await ReadEntryAsync(response, "folder", cancellationToken);
    }

    /// <summary>
    /// The remote name is taken from the relative path, so a conflict copy can upload the local
    /// file under another name.
    /// </summary>
    public async Task<RemoteFileEntry> UploadFileAsync(
        string fullPath,
        string relativePath,
        int? parentId,
        Action<long, long> onProgress,
        CancellationToken cancellationToken)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new ProgressFileContent(fullPath, onProgress), "file", Path.GetFileName(relativePath));
        if (parentId is not null)
        {
            form.Add(new StringContent(parentId.Value.ToString()), "parentId");
        }

        using HttpResponseMessage response = await httpClient.PostAsync("uploads", form, cancellationToken);
        return await ReadEntryAsync(response, "fileEntry", cancellationToken);
    }

    /// <summary>
    /// Downloads length bytes from offset, or the rest of the file when length is 0, and hands each
    /// chunk on with its file offset. Returns the number of bytes handed on.
    /// </summary>
    public async Task<long> DownloadFileRangeAsync(
        int entryId,
        long offset,
        long length,
        long? expectedBytes,
        Action<byte[], int, int, long> onChunk,
        Action<long, long?> onProgress,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"file-entries/{entryId}?workspaceId=0");
        request.Headers.Range = new RangeHeaderValue(offset, length > 0 ? offset + length - 1 : null);
        using HttpResponseMessage response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();

        long? bytesTotal = length > 0 ? length : expectedBytes - offset;
        await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var buffer = new byte[DownloadChunkSize];
        long written = 0;
        int read;
        // Whole chunks are read before they are handed on, so only the last one can be short.
        while ((read = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken)) > 0)
        {
            onChunk(buffer, 0, read, offset + written);
            written += read;
            onProgress(written, bytesTotal);
        }

        return written;
    }

    public async Task<RemoteFileEntry> UpdateEntryAsync(int entryId, string name, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await httpClient.PutAsJsonAsync($"file-entries/{entryId}", new { name }, cancellationToken);
        return await ReadEntryAsync(response, "fileEntry", cancellationToken);
    }

    /// <summary>
    /// A null destination moves the entries to the top level.
    /// </summary>
    public async Task<IReadOnlyList<RemoteFileEntry>> MoveEntriesAsync(IEnumerable<int> entryIds, int? destinationId, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await httpClient.PostAsJsonAsync("file-entries/move", new { entryIds, destinationId }, cancellationToken);
        JsonElement body = await ReadJsonAsync(response, cancellationToken);
        return body.GetProperty("entries").Deserialize<List<RemoteFileEntry>>() ?? [];
    }

    /// <summary>
    /// Without permanentlyDelete the entries go to the trash, from where they can be restored.
    /// </summary>
    public async Task DeleteEntriesAsync(IEnumerable<int> entryIds, bool permanentlyDelete, int? workspaceId, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await httpClient.PostAsJsonAsync(
            $"file-entries/delete?workspaceId={workspaceId ?? 0}",
            new { entryIds, deleteForever = permanentlyDelete },
            cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        httpClient.Dispose();
    }

    private async Task<IReadOnlyList<RemoteFileEntry>> ListChildrenAsync(int? parentId, CancellationToken cancellationToken)
    {
        var entries = new List<RemoteFileEntry>();
        int? page = 1;
        // Pages are followed until the server reports no next page.
        while (page is not null)
        {
            string parentQuery = parentId is null ? "" : $"parentIds={parentId}&";
            RemoteEntriesPage result = await httpClient.GetFromJsonAsync<RemoteEntriesPage>(
                $"drive/file-entries?{parentQuery}page={page}&perPage={PageSize}",
                cancellationToken) ?? new RemoteEntriesPage();
            entries.AddRange(result.Data);
            page = result.NextPage;
        }

        return entries;
    }

    private static async Task<RemoteFileEntry> ReadEntryAsync(HttpResponseMessage response, string propertyName, CancellationToken cancellationToken)
    {
        JsonElement body = await ReadJsonAsync(response, cancellationToken);
        return body.GetProperty(propertyName).Deserialize<RemoteFileEntry>()
            ?? throw new InvalidOperationException("ZendeRa returnerede ingen fil: " + propertyName);
    }

    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
    }

    /// <summary>
    /// Streams the file into the request and reports every block sent, which is what the host's
    /// stall watchdog counts as progress.
    /// </summary>
    private sealed class ProgressFileContent : HttpContent
    {
        private readonly string path;
        private readonly Action<long, long> onProgress;

        public ProgressFileContent(string path, Action<long, long> onProgress)
        {
            this.path = path;
            this.onProgress = onProgress;
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            return SerializeToStreamAsync(stream, context, CancellationToken.None);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
        {
            await using FileStream file = File.OpenRead(path);
            var buffer = new byte[81920];
            long sent = 0;
            int read;
            onProgress(0, file.Length);
            while ((read = await file.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                sent += read;
                onProgress(sent, file.Length);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            // Taken from the opened file, as the body is, so a linked file reports its data's size.
            using FileStream file = File.OpenRead(path);
            length = file.Length;
            return true;
        }
    }
}
