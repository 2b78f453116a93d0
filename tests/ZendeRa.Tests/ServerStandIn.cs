/*
 * Starts the ZendeRa server as a child dotnet process for tests and stops it again. StartAsync
 * picks a loopback port, makes an empty temporary data folder, and locates the server build in the
 * same configuration folder as the test build. It then polls until the server answers. Config
 * hands out settings with the shared token, Pause freezes or resumes the process, and Dispose
 * kills it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ZendeRa.Tests;

/// <summary>
/// Starts the ZendeRa server stand-in on a free loopback port with an empty data folder.
/// </summary>
internal sealed class ServerStandIn : IDisposable
{
    internal const string Token = "test-token";

    private readonly Process process;

    private ServerStandIn(Process process, string baseUrl, string dataPath)
    {
        this.process = process;
        BaseUrl = baseUrl;
        DataPath = dataPath;
    }

    internal string BaseUrl { get; }

    internal string DataPath { get; }

    /// <summary>
    /// Walks up from the test output folder until a folder holds ZendeRa.sln, so the stub builds
    /// can be found relative to the repository.
    /// </summary>
    internal static string RepositoryRoot
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "ZendeRa.sln")))
            {
                directory = directory.Parent!;
            }

            return directory.FullName;
        }
    }

    internal static async Task<ServerStandIn> StartAsync()
    {
        // Port 0 makes the system pick a free port; the listener is stopped right away so the
        // server can bind that number itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        string baseUrl = $"http://127.0.0.1:{port}";
        string dataPath = Directory.CreateTempSubdirectory("zendera-server-").FullName;
        // For a base directory like .../bin/Debug/net10.0/ the trimmed parent is .../bin/Debug, so
        // "Debug" picks the server build of the same configuration.
        string serverPath = Path.Combine(
            RepositoryRoot, "stubs", "ZendeRaServer", "bin",
            Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!),
            "net10.0", "ZendeRaServer.dll");
        var startInfo = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { serverPath, "--urls", baseUrl, "--token", Token, "--data", dataPath },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        var server = new ServerStandIn(Process.Start(startInfo)!, baseUrl, dataPath);
        // The redirected output is read and dropped, so the server does not block on a full pipe.
        server.process.BeginOutputReadLine();
        server.process.BeginErrorReadLine();

        // Ready once it answers at all: an unauthorised request gets 401.
        using var client = new HttpClient();
        // 200 tries with 100 ms between them give the server at least about 20 seconds to start.
        for (int attempt = 0; attempt < 200; attempt++)
        {
            try
            {
                await client.GetAsync(baseUrl + "/api/v1/drive/file-entries");
                return server;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(100);
            }
        }

        server.Dispose();
        throw new TimeoutException("Server stand-in did not start: " + serverPath);
    }

    internal VirtualFilesConfig Config(string syncRootPath = "")
    {
        return new VirtualFilesConfig { BaseUrl = BaseUrl, AccessToken = Token, SyncRootPath = syncRootPath };
    }

    /// <summary>
    /// Stops (SIGSTOP) or resumes (SIGCONT) the server, so a request waits as on a stalled line.
    /// </summary>
    internal void Pause(bool paused)
    {
        SyncHost.kill(process.Id, paused ? 19 : 18);
    }

    public void Dispose()
    {
        // The whole tree is killed, so any process the dotnet host started goes with it.
        process.Kill(entireProcessTree: true);
        process.WaitForExit();
        process.Dispose();
    }
}
