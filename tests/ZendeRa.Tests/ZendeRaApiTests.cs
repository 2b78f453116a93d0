/*
 * Exercises the API client directly against a server started for each test. InitializeAsync starts
 * the server and builds a client from its config, and DisposeAsync disposes the client and then
 * the server. The tests cover the full tree listing and a listing from a subfolder, an upload
 * followed by a ranged download, and rename, move, trash and folder lookup. They also check the
 * status code carried by a request that fails.
 */
using System.Net;
using VirtualFiles.Cloud;
using ZendeRa.VirtualFiles;

namespace ZendeRa.Tests;

/// <summary>
/// ZendeRaApi against the server stand-in, called the way VirtualSyncRootHost calls it.
/// </summary>
public sealed class ZendeRaApiTests : IAsyncLifetime
{
    private ServerStandIn server = null!;
    private ZendeRaApi api = null!;

    public async Task InitializeAsync()
    {
        server = await ServerStandIn.StartAsync();
        api = new ZendeRaApi(server.Config());
    }

    public Task DisposeAsync()
    {
        api.Dispose();
        server.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public async Task ListsTheWholeTreeAcrossPagesWithParentsFirst()
    {
        RemoteFileEntry docs = await api.CreateFolderAsync("Docs", null, CancellationToken.None);
        RemoteFileEntry inner = await api.CreateFolderAsync("Inner", docs.Id, CancellationToken.None);
        // The 101 subfolders under Inner, plus Docs and Inner themselves, make the 103 entries
        // expected below.
        for (int index = 0; index < 101; index++)
        {
            await api.CreateFolderAsync($"Sub{index:000}", inner.Id, CancellationToken.None);
        }

        IReadOnlyList<RemotePlaceholderEntry> tree = await api.ListPlaceholdersAsync(null, CancellationToken.None);
        List<string> paths = tree.Select(entry => entry.RelativePath).ToList();

        Assert.Equal(103, paths.Count);
        // Parents come before their children. Sub000 follows Inner directly, and Sub100 comes
        // last.
        Assert.Equal(["Docs", "Docs/Inner", "Docs/Inner/Sub000"], paths.Take(3));
        Assert.Equal("Docs/Inner/Sub100", paths[^1]);
        // Listing from docs.Id gives paths relative to Docs, so Inner appears without the Docs
        // prefix.
        Assert.Equal(["Inner"], (await api.ListPlaceholdersAsync(docs.Id, CancellationToken.None)).Select(entry => entry.RelativePath).Take(1));
    }

    [Fact]
    public async Task UploadThenRangedDownloadReturnsThoseBytes()
    {
        // The upload source lives in the parent of the server's data folder, not inside it.
        string localPath = Path.Combine(server.DataPath, "..", Path.GetRandomFileName());
        // 200,000 bytes cycle through 0 to 250 (index mod 251), so the range checked below must
        // match byte for byte.
        byte[] bytes = Enumerable.Range(0, 200_000).Select(index => (byte)(index % 251)).ToArray();
        await File.WriteAllBytesAsync(localPath, bytes);
        long reported = 0;

        // The entry is named after the last segment of the given relative path, report.bin. The
        // last done value passed to the progress callback must equal the full length.
        RemoteFileEntry uploaded = await api.UploadFileAsync(localPath, "Docs/report.bin", null, (done, _) => reported = done, CancellationToken.None);
        var received = new MemoryStream();
        long firstOffset = -1;
        // Requests 150,000 bytes from offset 1000 of the 200,000-byte file, which is bytes 1000
        // through 150,999. onChunk receives each piece together with its file offset.
        long written = await api.DownloadFileRangeAsync(
            uploaded.Id,
            1000,
            150_000,
            bytes.Length,
            onChunk: (buffer, offset, count, fileOffset) =>
            {
                // Only the first chunk's offset is kept; later chunks leave it unchanged.
                firstOffset = firstOffset < 0 ? fileOffset : firstOffset;
                received.Write(buffer, offset, count);
            },
            onProgress: (_, _) => { },
            CancellationToken.None);

        Assert.Equal("report.bin", uploaded.Name);
        Assert.Equal(bytes.Length, reported);
        Assert.Equal(150_000, written);
        Assert.Equal(1000, firstOffset);
        Assert.Equal(bytes.AsSpan(1000, 150_000).ToArray(), received.ToArray());
    }

    [Fact]
    public async Task RenameMoveTrashAndFindFolder()
    {
        RemoteFileEntry archive = await api.CreateFolderAsync("Archive", null, CancellationToken.None);
        RemoteFileEntry draft = await api.CreateFolderAsync("Draft", null, CancellationToken.None);
        await api.CreateFolderAsync("Below", draft.Id, CancellationToken.None);
        string localPath = Path.Combine(server.DataPath, "..", Path.GetRandomFileName());
        await File.WriteAllTextAsync(localPath, "x");
        await api.UploadFileAsync(localPath, "Notes", archive.Id, (_, _) => { }, CancellationToken.None);

        RemoteFileEntry renamed = await api.UpdateEntryAsync(draft.Id, "Final", CancellationToken.None);
        IReadOnlyList<RemoteFileEntry> moved = await api.MoveEntriesAsync([draft.Id], archive.Id, CancellationToken.None);

        Assert.Equal("Final", renamed.Name);
        Assert.Equal(archive.Id, Assert.Single(moved).ParentId);
        // Parents come first: Archive, then its children Final and Notes, then Below, one level
        // deeper.
        Assert.Equal(
            ["Archive", "Archive/Final", "Archive/Notes", "Archive/Final/Below"],
            (await api.ListPlaceholdersAsync(null, CancellationToken.None)).Select(entry => entry.RelativePath));
        // "final" finds Final regardless of case. Notes gives null because it is a file, not a
        // folder.
        Assert.Equal(draft.Id, (await api.FindFolderByNameAsync("final", archive.Id, CancellationToken.None))?.Id);
        Assert.Null(await api.FindFolderByNameAsync("Notes", archive.Id, CancellationToken.None));

        // Trashing Final also removes its child Below from the listing.
        await api.DeleteEntriesAsync([draft.Id], permanentlyDelete: false, null, CancellationToken.None);

        Assert.Equal(
            ["Archive", "Archive/Notes"],
            (await api.ListPlaceholdersAsync(null, CancellationToken.None)).Select(entry => entry.RelativePath));
    }

    [Fact]
    public async Task WrongTokenFailsWith401()
    {
        // The copy of the server config changes only the token. The failure must come back as an
        // HttpRequestException carrying status 401.
        using var wrongTokenApi = new ZendeRaApi(server.Config() with { AccessToken = "wrong" });

        HttpRequestException failure = await Assert.ThrowsAsync<HttpRequestException>(
            () => wrongTokenApi.ListPlaceholdersAsync(null, CancellationToken.None));

        Assert.Equal(HttpStatusCode.Unauthorized, failure.StatusCode);
    }
}
