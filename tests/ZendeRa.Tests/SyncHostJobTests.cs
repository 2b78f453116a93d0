/*
 * Runs end-to-end checks of the sync host's main jobs through the inherited host. Each test seeds
 * the server through host.Api or host.UploadAsync, starts the program, and then waits on the local
 * disk, on the remote path list or on the program's output. Most tests seed before StartAsync, so
 * the first pull already sees those entries. Tests that edit, move or delete an already synced
 * file wait ProviderManagedWindow after start before touching it. The open, delete and free
 * requests run as separate program runs whose exit code and output are checked.
 */
using System.Text.Json;
using ZendeRa.VirtualFiles;

namespace ZendeRa.Tests;

/// <summary>
/// One test a job of the sync host, run as a user runs it: the program started with `start
/// --config`, driven through the folder and the stand-in's application requests, and checked on the
/// server and on disk.
/// </summary>
public sealed class SyncHostJobTests : SyncHostTests
{
    [Fact]
    public async Task StartPullsTheRemoteTreeIntoPlaceholders()
    {
        // Seeds a folder holding a 20-byte file, plus a root Thumbs.db that must end up neither on
        // disk nor among the remote paths after the first pull.
        RemoteFileEntry docs = await host.Api.CreateFolderAsync("Docs", null, CancellationToken.None);
        RemoteFileEntry notes = await host.UploadAsync("notes.txt", "twenty bytes of text", docs.Id);
        await host.UploadAsync("Thumbs.db", "cache");

        await host.StartAsync();

        Assert.True(Directory.Exists(host.LocalPath("Docs")));
        Assert.True(host.IsPlaceholder("Docs/notes.txt"));
        // ResolveLinkTarget with returnFinalTarget follows the placeholder's link chain to the
        // file that holds the data, so the size and the time are checked on that target rather
        // than on the link.
        FileSystemInfo data = new FileInfo(host.LocalPath("Docs/notes.txt")).ResolveLinkTarget(returnFinalTarget: true)!;
        Assert.Equal(20, ((FileInfo)data).Length);
        // The local write time must equal the server's UpdatedAt converted to UTC, within one
        // second.
        Assert.Equal(DateTime.Parse(notes.UpdatedAt!).ToUniversalTime(), data.LastWriteTimeUtc, TimeSpan.FromSeconds(1));
        Assert.Equal(["Docs", "Docs/notes.txt"], await host.RemotePathsAsync());
        Assert.False(File.Exists(host.LocalPath("Thumbs.db")));
        // The manifest must name the sync root and hold exactly one entry, the file, so the Docs
        // folder is not recorded in it.
        string manifestPath = Path.Combine(host.Home, ".config", "zendera-desktop", "zendera-desktop", "virtual-files-manifest.json");
        ThumbnailManifest manifest = JsonSerializer.Deserialize<ThumbnailManifest>(File.ReadAllText(manifestPath))!;
        Assert.Equal(host.Root, manifest.SyncRootPath);
        Assert.Equal((notes.Id, "Docs/notes.txt"), manifest.Entries.Select(entry => (entry.EntryId, entry.RelativePath)).Single());
        // The scan events bracket the first pull: zero known items before it and two after it
        // (Docs and its file), with Thumbs.db not counted.
        Assert.Contains("BB_EVENT {\"type\":\"scan\",\"phase\":\"start\",\"knownItems\":0}", host.Output);
        Assert.Contains("BB_EVENT {\"type\":\"scan\",\"phase\":\"complete\",\"knownItems\":2}", host.Output);
    }

    [Fact]
    public async Task LaterPullsAddAndRemovePlaceholders()
    {
        RemoteFileEntry old = await host.UploadAsync("old.txt", "old");
        await host.StartAsync();
        Assert.True(host.IsPlaceholder("old.txt"));

        // After start, a later pull must pick up both a new upload and a trashed entry without a
        // restart; WaitUntilAsync polls until both show on disk.
        await host.UploadAsync("added.txt", "added");
        await host.Api.DeleteEntriesAsync([old.Id], permanentlyDelete: false, null, CancellationToken.None);

        await SyncHost.WaitUntilAsync(() => File.Exists(host.LocalPath("added.txt")) && !File.Exists(host.LocalPath("old.txt")));
        Assert.True(host.IsPlaceholder("added.txt"));
    }

    [Fact]
    public async Task OpeningAPlaceholderDownloadsItsBytes()
    {
        // The non-ASCII text checks that the content reaches the open request's output unchanged.
        await host.UploadAsync("letter.txt", "Kære kunde");
        await host.StartAsync();

        ProgramRun open = await host.ApplicationRequestAsync("open", "letter.txt");

        Assert.Equal(0, open.ExitCode);
        Assert.Equal("Kære kunde", open.Output);
        // The download event is looked for in the host's own output, not in the output of the open
        // request.
        Assert.Contains("\"type\":\"transfer\",\"phase\":\"complete\",\"direction\":\"download\"", host.Output);
    }

    [Fact]
    public async Task ANewLocalFileAndFolderAreUploaded()
    {
        await host.StartAsync();

        Directory.CreateDirectory(host.LocalPath("Reports"));
        host.WriteLocal("report.txt", "local bytes");

        // The wait ends only once both entries exist remotely and the local file has turned into a
        // placeholder.
        await SyncHost.WaitUntilAsync(async () => (await host.RemotePathsAsync()).Count == 2 && host.IsPlaceholder("report.txt"));
        Assert.Equal(["Reports", "report.txt"], await host.RemotePathsAsync());
        Assert.Equal("local bytes", await host.RemoteContentAsync("report.txt"));
    }

    [Fact]
    public async Task AChangedFileReplacesTheRemoteOne()
    {
        await host.UploadAsync("draft.txt", "first");
        await host.StartAsync();
        // The edit must replace the remote content in place, so the listing still holds a single
        // entry and no copy.
        await Task.Delay(ProviderManagedWindow);

        host.WriteLocal("draft.txt", "second");

        await SyncHost.WaitUntilAsync(async () => await host.RemoteContentAsync("draft.txt") == "second" && host.IsPlaceholder("draft.txt"));
        Assert.Equal(["draft.txt"], await host.RemotePathsAsync());
    }

    [Fact]
    public async Task ALocalRenameAndMoveAreDoneOnTheServer()
    {
        await host.Api.CreateFolderAsync("Archive", null, CancellationToken.None);
        await host.UploadAsync("a.txt", "a");
        await host.StartAsync();
        await Task.Delay(ProviderManagedWindow);

        // The rename is confirmed on the server before the move starts, so the two steps reach the
        // host as separate changes. The final listing must hold no leftover a.txt or b.txt at the
        // root.
        File.Move(host.LocalPath("a.txt"), host.LocalPath("b.txt"));
        await SyncHost.WaitUntilAsync(async () => (await host.RemotePathsAsync()).Contains("b.txt"));
        await Task.Delay(ProviderManagedWindow);
        File.Move(host.LocalPath("b.txt"), host.LocalPath("Archive/b.txt"));

        await SyncHost.WaitUntilAsync(async () => (await host.RemotePathsAsync()).SequenceEqual(["Archive", "Archive/b.txt"]));
    }

    [Fact]
    public async Task ALocalDeleteGoesToTheServersTrash()
    {
        RemoteFileEntry file = await host.UploadAsync("old.txt", "old");
        // The refresh interval is set to 300 seconds here, far longer than the test runs.
        await host.StartAsync(refreshIntervalSeconds: 300);
        await Task.Delay(ProviderManagedWindow);

        ProgramRun delete = await host.ApplicationRequestAsync("delete", "old.txt");

        Assert.Equal(0, delete.ExitCode);
        Assert.False(File.Exists(host.LocalPath("old.txt")));
        Assert.Empty(await host.RemotePathsAsync());
        // Trashed, not deleted for good: the server keeps its bytes.
        Assert.True(File.Exists(Path.Combine(host.Server.DataPath, file.Id.ToString())));
    }

    [Fact]
    public async Task FreeingUpSpaceDropsTheDataAndKeepsTheSize()
    {
        await host.UploadAsync("movie.bin", "not really a movie");
        await host.StartAsync();
        // Opening first downloads the bytes, so the free request has local data to drop.
        Assert.Equal("not really a movie", (await host.ApplicationRequestAsync("open", "movie.bin")).Output);

        ProgramRun free = await host.ApplicationRequestAsync("free", "movie.bin");

        Assert.Equal(0, free.ExitCode);
        // "not really a movie" is 18 bytes long. After freeing, the file keeps that length of 18,
        // but its contents read back as 18 zeros.
        Assert.Equal(new byte[18], await File.ReadAllBytesAsync(host.LocalPath("movie.bin")));
        await SyncHost.WaitUntilAsync(() => host.Output.Contains("Lokal data frigjort for " + host.LocalPath("movie.bin")));
    }

    [Fact]
    public async Task UnregisterRemovesTheRootAndItsRegistryEntriesOnce()
    {
        await host.StartAsync();
        // The host is stopped first; unregistering then runs as its own program run.
        await host.StopAsync();
        string registry = Path.Combine(host.Home, ".cfapi-standin", "registry.json");
        // JSON escapes the backslash in the key SyncRootManager\ZendeRa.0, so the file holds it
        // doubled, and the C# literal doubles each of those again.
        Assert.Contains("SyncRootManager\\\\ZendeRa.0", File.ReadAllText(registry));

        // Unregistering runs twice. The first run exits 0 and removes the registry key. The
        // second, with nothing left to remove, must exit non-zero and write its failure to
        // standard error.
        ProgramRun first = await host.UnregisterAsync();
        ProgramRun second = await host.UnregisterAsync();

        Assert.Equal(0, first.ExitCode);
        Assert.Contains("Afregistrerede sync-root: " + host.Root, first.Output);
        Assert.DoesNotContain("SyncRootManager\\\\ZendeRa.0", File.ReadAllText(registry));
        Assert.NotEqual(0, second.ExitCode);
        Assert.Contains("Kunne ikke afregistrere sync-root", second.Error);
    }
}
