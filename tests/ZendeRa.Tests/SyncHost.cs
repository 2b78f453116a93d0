using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using VirtualFiles.Cloud;
using ZendeRa.VirtualFiles;

namespace ZendeRa.Tests;

/// <summary>
/// Runs the built program with `start --config` as a user does on Linux: its own home folder, the
/// Windows stand-in on LD_LIBRARY_PATH and the server stand-in on a free loopback port.
/// </summary>
internal sealed class SyncHost : IAsyncDisposable
{
    private readonly List<string> lines = [];
    private readonly string folder;
    private Process? process;

    private SyncHost(ServerStandIn server, string folder)
    {
        Server = server;
        this.folder = folder;
        Api = new ZendeRaApi(server.Config());
    }

    internal ServerStandIn Server { get; }

    internal ZendeRaApi Api { get; }

    internal string Home => Path.Combine(folder, "home");

    internal string Root => Path.Combine(folder, "ZendeRa");

    internal string ConfigPath => Path.Combine(Home, ".config", "zendera-desktop", "zendera-desktop", "virtual-files-config.json");

    internal string Output
    {
        get
        {
            lock (lines)
            {
                return string.Join('\n', lines);
            }
        }
    }

    internal static async Task<SyncHost> PrepareAsync()
    {
        string folder = Directory.CreateTempSubdirectory("zendera-host-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "home"));
        return new SyncHost(await ServerStandIn.StartAsync(), folder);
    }

    /// <summary>
    /// Starts the program and waits until its first pull is done and it watches the folder.
    /// </summary>
    internal async Task StartAsync(int refreshIntervalSeconds = 1, bool deleteFromCloudOnLocalDelete = true, string[]? ignoredPatterns = null)
    {
        VirtualFilesConfig config = Server.Config(Root) with
        {
            RefreshIntervalSeconds = refreshIntervalSeconds,
            DeleteFromCloudOnLocalDelete = deleteFromCloudOnLocalDelete,
            IgnoredPatterns = ignoredPatterns ?? [],
        };
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        await File.WriteAllTextAsync(ConfigPath, JsonSerializer.Serialize(config, JsonSerializerOptions.Web));

        process = Process.Start(StartInfo("dotnet", ProgramRun.ProgramPath, "start", "--config", ConfigPath))!;
        process.OutputDataReceived += (_, line) => Append(line.Data);
        process.ErrorDataReceived += (_, line) => Append(line.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await WaitUntilAsync(() => Output.Contains("Tryk Ctrl+C for at stoppe."));
    }

    /// <summary>
    /// Ctrl+C, as a user stops it; killed only if it does not stop.
    /// </summary>
    internal async Task StopAsync()
    {
        if (process is null)
        {
            return;
        }

        kill(process.Id, 2);
        try
        {
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (TimeoutException)
        {
            process.Kill(entireProcessTree: true);
        }

        process.Dispose();
        process = null;
    }

    /// <summary>
    /// What Explorer or an application does to a file: open, delete or free, through the stand-in.
    /// </summary>
    internal Task<ProgramRun> ApplicationRequestAsync(string verb, string relativePath)
    {
        string cfapp = Path.Combine(ServerStandIn.RepositoryRoot, "stubs", "Windows", "cfapp");
        return ProgramRun.RunAsync(StartInfo(cfapp, verb, LocalPath(relativePath)));
    }

    internal Task<ProgramRun> UnregisterAsync()
    {
        return ProgramRun.RunAsync(StartInfo("dotnet", ProgramRun.ProgramPath, "unregister", "--path", Root));
    }

    internal string LocalPath(string relativePath)
    {
        return Path.Combine(Root, relativePath);
    }

    internal bool IsPlaceholder(string relativePath)
    {
        return File.GetAttributes(LocalPath(relativePath)).HasFlag(FileAttributes.ReparsePoint);
    }

    internal async Task<RemoteFileEntry> UploadAsync(string name, string content, int? parentId = null)
    {
        string upload = Path.Combine(folder, Path.GetRandomFileName());
        await File.WriteAllTextAsync(upload, content);
        return await Api.UploadFileAsync(upload, name, parentId, (_, _) => { }, CancellationToken.None);
    }

    internal async Task<List<string>> RemotePathsAsync()
    {
        return (await Api.ListPlaceholdersAsync(null, CancellationToken.None)).Select(entry => entry.RelativePath).ToList();
    }

    internal async Task<string> RemoteContentAsync(string relativePath)
    {
        RemotePlaceholderEntry entry = (await Api.ListPlaceholdersAsync(null, CancellationToken.None)).Single(entry => entry.RelativePath == relativePath);
        var content = new MemoryStream();
        await Api.DownloadFileRangeAsync(entry.Entry.Id, 0, 0, null, (buffer, offset, count, _) => content.Write(buffer, offset, count), (_, _) => { }, CancellationToken.None);
        return System.Text.Encoding.UTF8.GetString(content.ToArray());
    }

    /// <summary>
    /// Writes the file beside the root and moves it in, as editors save, so the watcher sees one
    /// whole new file.
    /// </summary>
    internal void WriteLocal(string relativePath, string content)
    {
        string temporary = Path.Combine(folder, Path.GetRandomFileName());
        File.WriteAllText(temporary, content);
        File.Move(temporary, LocalPath(relativePath), overwrite: true);
    }

    internal static async Task WaitUntilAsync(Func<bool> condition)
    {
        await WaitUntilAsync(() => Task.FromResult(condition()));
    }

    internal static async Task WaitUntilAsync(Func<Task<bool>> condition)
    {
        // A file or entry may be missing for a moment while the program replaces it, so a failing
        // look is tried again until the deadline.
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                if (await condition())
                {
                    return;
                }
            }
            catch (Exception) when (DateTime.UtcNow < deadline)
            {
            }

            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("Condition not met in 30 seconds.");
            }

            await Task.Delay(200);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        Api.Dispose();
        Server.Dispose();
        Directory.Delete(folder, recursive: true);
    }

    private ProcessStartInfo StartInfo(string fileName, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        startInfo.Environment["HOME"] = Home;
        startInfo.Environment["LD_LIBRARY_PATH"] = Path.Combine(ServerStandIn.RepositoryRoot, "stubs", "Windows", "bin", "native");
        // The thumbnail tests point these at their own folders while they run.
        startInfo.Environment.Remove("XDG_CONFIG_HOME");
        startInfo.Environment.Remove("XDG_DATA_HOME");
        return startInfo;
    }

    private void Append(string? line)
    {
        if (line is not null)
        {
            lock (lines)
            {
                lines.Add(line);
            }
        }
    }

    [DllImport("libc", SetLastError = true)]
    internal static extern int kill(int pid, int signal);
}

/// <summary>
/// Each test gets its own program, server stand-in and folders.
/// </summary>
public abstract class SyncHostTests : IAsyncLifetime
{
    /// <summary>
    /// The host ignores watcher events and deletes for paths it changed itself during the last 5
    /// seconds, so a test that acts on a fresh placeholder waits this long first.
    /// </summary>
    private protected static readonly TimeSpan ProviderManagedWindow = TimeSpan.FromSeconds(5.5);

    private protected SyncHost host = null!;

    public async Task InitializeAsync()
    {
        host = await SyncHost.PrepareAsync();
    }

    public async Task DisposeAsync()
    {
        await host.DisposeAsync();
    }
}
