/*
 * Checks the rules that decide what the sync host renames, merges, removes, skips or uploads,
 * through the same running program. Each test seeds the server or the local root and starts the
 * host, some with options such as ignored patterns, a refresh interval or cloud deletion turned
 * off. It then waits on output text, remote paths or placeholder state. Several tests use
 * CompletedPulls to wait for two more finished pulls after an action. That way the asserted state
 * has lasted through at least one whole pull that began after the action.
 */
using System.Text;
using ZendeRa.VirtualFiles;

namespace ZendeRa.Tests;

/// <summary>
/// The rules the sync jobs rest on, through the running program as in SyncHostJobTests.
/// </summary>
public sealed class SyncHostRuleTests : SyncHostTests
{
    [Fact]
    public async Task TheFirstPullRenamesEncodedNamesAndMergesANestedSameNameFolder()
    {
        // Builds an encoded word of the form =?utf-8?B?...?= from the Base64 of the UTF-8 name.
        // The first pull must rename it on the server to the plain name Årsrapport.
        string encoded = "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Årsrapport")) + "?=";
        await host.Api.CreateFolderAsync(encoded, null, CancellationToken.None);
        RemoteFileEntry docs = await host.Api.CreateFolderAsync("Docs", null, CancellationToken.None);
        // The nested docs differs from its parent Docs only in case. After the first pull its file
        // sits directly in Docs, and the nested folder is gone both remotely and locally.
        RemoteFileEntry nested = await host.Api.CreateFolderAsync("docs", docs.Id, CancellationToken.None);
        await host.UploadAsync("inner.txt", "inner", nested.Id);

        await host.StartAsync();

        Assert.Equal(["Årsrapport", "Docs", "Docs/inner.txt"], await host.RemotePathsAsync());
        Assert.True(Directory.Exists(host.LocalPath("Årsrapport")));
        Assert.True(host.IsPlaceholder("Docs/inner.txt"));
        Assert.False(Directory.Exists(host.LocalPath("Docs/docs")));
    }

    [Fact]
    public async Task IgnoredPatternsAreRemovedRatherThanUploaded()
    {
        RemoteFileEntry build = await host.Api.CreateFolderAsync("build", null, CancellationToken.None);
        await host.UploadAsync("out.txt", "out", build.Id);
        await host.UploadAsync("desktop.ini", "[shell]");
        await host.UploadAsync("trace.log", "trace");
        await host.UploadAsync("keep.txt", "keep");

        // The patterns cover an exact file name, an extension wildcard and everything under a
        // folder. The first pull removes the matching remote entries and leaves only keep.txt.
        await host.StartAsync(ignoredPatterns: ["desktop.ini", "*.log", "build/**"]);
        Assert.Equal(["keep.txt"], await host.RemotePathsAsync());

        // The same patterns now meet new local files, which must be deleted locally instead of
        // uploaded. The wait ends when uploaded.txt alone has joined keep.txt.
        Directory.CreateDirectory(host.LocalPath("build"));
        host.WriteLocal("build/local.txt", "local");
        host.WriteLocal("debug.log", "debug");
        host.WriteLocal("desktop.ini", "[shell]");
        host.WriteLocal("uploaded.txt", "uploaded");

        await SyncHost.WaitUntilAsync(async () => (await host.RemotePathsAsync()).Count == 2);
        Assert.Equal(["keep.txt", "uploaded.txt"], await host.RemotePathsAsync());
        Assert.False(File.Exists(host.LocalPath("build/local.txt")));
        Assert.False(File.Exists(host.LocalPath("debug.log")));
        Assert.False(File.Exists(host.LocalPath("desktop.ini")));
    }

    [Fact]
    public async Task TemporariesAndShortFolderNamesAreNotUploaded()
    {
        await host.StartAsync();

        // A leading tilde or an ending of .tmp, .part or .crdownload marks an in-progress file.
        // None of these reaches the server, and save.tmp is checked to still be on disk.
        foreach (string temporary in new[] { "~report.docx", "save.tmp", "video.part", "setup.crdownload" })
        {
            host.WriteLocal(temporary, "in progress");
        }

        // "ab" has two characters, below the three-character minimum, so the host reports the
        // folder in its output instead of uploading it.
        Directory.CreateDirectory(host.LocalPath("ab"));
        host.WriteLocal("done.txt", "done");

        await SyncHost.WaitUntilAsync(() => host.Output.Contains("ZendeRa kraever mindst 3 tegn i mappenavne. Rename folder \"ab\" and try again."));
        // Once done.txt, written last, has become a placeholder, the listing must hold done.txt
        // alone.
        await SyncHost.WaitUntilAsync(() => host.IsPlaceholder("done.txt"));
        Assert.Equal(["done.txt"], await host.RemotePathsAsync());
        Assert.True(File.Exists(host.LocalPath("save.tmp")));
    }

    [Fact]
    public async Task ALocalEditAfterARemoteChangeIsSavedAsAConflictCopy()
    {
        RemoteFileEntry plan = await host.UploadAsync("plan.txt", "remote");
        await host.StartAsync(refreshIntervalSeconds: 300);
        await Task.Delay(ProviderManagedWindow);

        // Updating the entry with its unchanged name counts as a remote change. The local edit
        // written right after it must not overwrite the server's content.
        await host.Api.UpdateEntryAsync(plan.Id, "plan.txt", CancellationToken.None);
        host.WriteLocal("plan.txt", "local");

        await SyncHost.WaitUntilAsync(async () => (await host.RemotePathsAsync()).Count == 2 && host.Output.Contains("\"type\":\"conflict\""));
        string conflict = (await host.RemotePathsAsync()).Single(path => path != "plan.txt");
        // The copy is named with the base name, then " (conflict ", then a date of four, two and
        // two digits and a time of two, two and two digits, all joined by hyphens, then ")" and
        // the original extension.
        Assert.Matches(@"^plan \(conflict \d{4}-\d\d-\d\d \d\d-\d\d-\d\d\)\.txt$", conflict);
        // The local bytes go to the copy and the remote ones stay under the original name, and
        // both end up as placeholders.
        Assert.Equal("local", await host.RemoteContentAsync(conflict));
        Assert.Equal("remote", await host.RemoteContentAsync("plan.txt"));
        Assert.True(host.IsPlaceholder("plan.txt"));
        Assert.True(host.IsPlaceholder(conflict));
    }

    [Fact]
    public async Task AFileSavedAgainDuringItsUploadIsKeptForTheRetry()
    {
        await host.StartAsync(refreshIntervalSeconds: 300);
        // Larger than the socket buffers, so the upload waits on the paused server with the file open.
        host.Server.Pause(true);
        // 32 << 20 is 33,554,432, so the file holds about 32 MiB of ASCII '1' characters.
        host.WriteLocal("video.bin", new string('1', 32 << 20));
        // Waiting for the first upload progress event makes the rewrite below land while the
        // upload is still running.
        await SyncHost.WaitUntilAsync(() => host.Output.Contains("\"phase\":\"progress\",\"direction\":\"upload\",\"id\":\"upload:video.bin\""));

        host.WriteLocal("video.bin", "saved again");
        await Task.Delay(1000);
        host.Server.Pause(false);

        // Either outcome is accepted: the old upload completing, or a retry being scheduled. In
        // both cases the newer local content must survive, and the file must not have become a
        // placeholder.
        await SyncHost.WaitUntilAsync(() => host.Output.Contains("\"phase\":\"complete\",\"direction\":\"upload\",\"id\":\"upload:video.bin\"")
            || host.Output.Contains("Uploader igen om 30 sekunder: video.bin"));
        Assert.False(host.IsPlaceholder("video.bin"));
        Assert.Equal("saved again", File.ReadAllText(host.LocalPath("video.bin")));
    }

    [Fact]
    public async Task AFailedUploadOfAnEditKeepsTheRemoteEntryAndTheLocalFile()
    {
        await host.UploadAsync("budget.txt", "first");
        await host.StartAsync();
        await Task.Delay(ProviderManagedWindow);
        // Without its data folder the server stand-in fails every upload.
        Directory.Move(host.Server.DataPath, host.Server.DataPath + "-away");

        host.WriteLocal("budget.txt", "second");
        await SyncHost.WaitUntilAsync(() => host.Output.Contains("Uploader igen om 30 sekunder: budget.txt"));
        // After the retry message, two more pulls must finish without replacing the unuploaded
        // local edit and without dropping the remote entry.
        int pulls = CompletedPulls();
        await SyncHost.WaitUntilAsync(() => CompletedPulls() >= pulls + 2);

        Assert.Equal("second", File.ReadAllText(host.LocalPath("budget.txt")));
        Assert.Equal(["budget.txt"], await host.RemotePathsAsync());
    }

    [Fact]
    public async Task AFolderUploadedWhileAPullListsIsNotTakenForStale()
    {
        // Fifty root folders for the next pull to list.
        for (int folder = 0; folder < 50; folder++)
        {
            await host.Api.CreateFolderAsync("Folder " + folder, null, CancellationToken.None);
        }

        await host.StartAsync();
        // The next pull's listing is held back while the new folder is created locally; the pull
        // then lists 50 folders more while that folder's upload adds it.
        host.Server.Pause(true);
        Directory.CreateDirectory(host.LocalPath("Minutes"));
        // The .tmp file is not uploaded, but its folder is. The file must still be on disk after
        // two more pulls, which shows the pull did not remove the folder as stale.
        host.WriteLocal("Minutes/draft.tmp", "not saved yet");
        await Task.Delay(2000);
        host.Server.Pause(false);

        int pulls = CompletedPulls();
        await SyncHost.WaitUntilAsync(() => CompletedPulls() >= pulls + 2);
        Assert.Contains("Minutes", await host.RemotePathsAsync());
        Assert.True(File.Exists(host.LocalPath("Minutes/draft.tmp")));
    }

    [Fact]
    public async Task WithoutCloudDeletionALocalDeleteIsOnlyHiddenLocally()
    {
        await host.UploadAsync("keep.txt", "keep");
        // With cloud deletion off, the delete request removes only the local file. The server
        // entry must stay, and two further pulls must not bring the file back.
        await host.StartAsync(deleteFromCloudOnLocalDelete: false);
        await Task.Delay(ProviderManagedWindow);

        ProgramRun delete = await host.ApplicationRequestAsync("delete", "keep.txt");
        int pulls = CompletedPulls();
        await SyncHost.WaitUntilAsync(() => CompletedPulls() >= pulls + 2);

        Assert.Equal(0, delete.ExitCode);
        Assert.Contains("Lokal sletning uden cloud-sletning: keep.txt", host.Output);
        Assert.False(File.Exists(host.LocalPath("keep.txt")));
        Assert.Equal(["keep.txt"], await host.RemotePathsAsync());

        // A new file saved at the hidden path is uploaded and stays.
        host.WriteLocal("keep.txt", "new");
        await SyncHost.WaitUntilAsync(() => host.IsPlaceholder("keep.txt"));
        pulls = CompletedPulls();
        // Two more pulls after the upload check that the new file is not hidden again because of
        // the earlier local delete.
        await SyncHost.WaitUntilAsync(() => CompletedPulls() >= pulls + 2);
        Assert.True(host.IsPlaceholder("keep.txt"));
    }

    /// <summary>
    /// Splitting the whole host output on the pull-complete marker gives n+1 pieces for n
    /// occurrences, so Length - 1 is the count. With no occurrence, Split returns a single piece
    /// and the count is 0.
    /// </summary>
    private int CompletedPulls()
    {
        return host.Output.Split("\"phase\":\"complete\",\"knownItems\"").Length - 1;
    }
}
