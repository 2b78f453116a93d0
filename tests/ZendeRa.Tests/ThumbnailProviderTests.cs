using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using VirtualFiles.Cloud;
using ZendeRa.VirtualFiles;

namespace ZendeRa.Tests;

/// <summary>
/// The thumbnail handler called the way Explorer calls it (create, Initialize with a shell item,
/// GetThumbnail), against the server stand-in and the manifest the sync host writes.
/// The config, the log and the thumbnail cache live under XDG_CONFIG_HOME and XDG_DATA_HOME, which
/// are process-wide, so every test that sets them must stay in this one class (run one at a time).
/// </summary>
public sealed class ThumbnailProviderTests : IAsyncLifetime
{
    private const int EFail = unchecked((int)0x80004005);
    private static readonly string[] IsolatedVariables = ["XDG_CONFIG_HOME", "XDG_DATA_HOME"];

    private readonly Dictionary<string, string?> savedVariables = IsolatedVariables.ToDictionary(name => name, Environment.GetEnvironmentVariable);
    private readonly List<RemotePlaceholderEntry> placeholders = [];
    private string home = null!;
    private string syncRoot = null!;
    private ServerStandIn? server;
    private ZendeRaApi api = null!;
    private VirtualFilesConfig config = null!;

    private string LogText
    {
        get
        {
            string path = Path.Combine(home, "data", "zendera-desktop", "thumbnail-provider.log");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }

    public async Task InitializeAsync()
    {
        home = Directory.CreateTempSubdirectory("zendera-thumbnail-").FullName;
        // GetFolderPath answers "" for a folder that does not exist, so both are created first.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        syncRoot = Path.Combine(home, "ZendeRa");
        server = await ServerStandIn.StartAsync();
        // An explicit manifest path: a program another test class starts meanwhile inherits these
        // variables and could write its manifest to the default place under them.
        config = server.Config(syncRoot) with { ThumbnailManifestPath = Path.Combine(home, "manifest.json") };
        api = new ZendeRaApi(config);
        WriteConfig(config);
    }

    public Task DisposeAsync()
    {
        api.Dispose();
        server?.Dispose();
        foreach (var (name, value) in savedVariables)
        {
            Environment.SetEnvironmentVariable(name, value);
        }

        Directory.Delete(home, recursive: true);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task AnImageWithAlphaIsScaledToTheRequestedWidth()
    {
        string path = await PlaceImageAsync();

        int result = GetThumbnail(path, 256, out Size size, out WtsAlphaType alphaType);

        Assert.Equal(0, result);
        Assert.Equal(new Size(256, 128), size);
        Assert.Equal(WtsAlphaType.Argb, alphaType);
    }

    [Fact]
    public async Task ASecondRequestIsServedFromTheCacheWithoutTheServer()
    {
        string path = await PlaceImageAsync();
        Assert.Equal(0, GetThumbnail(path, 256, out _, out _));
        server!.Dispose();
        server = null;

        int result = GetThumbnail(path, 256, out Size size, out _);

        Assert.Equal(0, result);
        Assert.Equal(new Size(256, 128), size);
    }

    [Fact]
    public async Task NonImageAnswersOutsidePathsAndAMissingInitializeFailWithEFail()
    {
        string image = await PlaceImageAsync();
        string text = await PlaceAsync("Noter/readme.txt", Encoding.UTF8.GetBytes("intet billede"));

        // The stand-in has no thumbnail for a text file: 404, turned into E_FAIL by EnsureSuccessStatusCode.
        Assert.Equal(EFail, GetThumbnail(text, 256, out _, out _));
        Assert.Contains("404", LogText);
        // A base URL that answers with a web page: the non-image Content-Type is refused.
        using (AnswerWithWebPage(out string webPage))
        {
            WriteConfig(config with { BaseUrl = webPage });
            Assert.Equal(EFail, GetThumbnail(image, 256, out _, out _));
            Assert.Contains("ZendeRa returnerede ikke et billede: text/html", LogText);
        }

        WriteConfig(config);
        // Outside the root, in a sibling folder whose name starts with the root's.
        Assert.Equal(EFail, GetThumbnail(syncRoot + "2" + image[syncRoot.Length..], 256, out _, out _));
        Assert.Equal(EFail, new ZendeRaThumbnailProvider().GetThumbnail(256, out IntPtr bitmap, out _));
        Assert.Equal(IntPtr.Zero, bitmap);
    }

    /// <summary>
    /// Explorer's part: the handler frees the path string, as it would free the shell's.
    /// </summary>
    private static int GetThumbnail(string path, uint width, out Size size, out WtsAlphaType alphaType)
    {
        var provider = new ZendeRaThumbnailProvider();
        size = Size.Empty;
        alphaType = WtsAlphaType.Unknown;
        int result = provider.Initialize(new PathShellItem(path), 0);
        if (result != 0)
        {
            return result;
        }

        result = provider.GetThumbnail(width, out IntPtr bitmap, out alphaType);
        if (bitmap != IntPtr.Zero)
        {
            using Image image = Image.FromHbitmap(bitmap);
            size = image.Size;
        }

        return result;
    }

    /// <summary>
    /// A 1024x512 PNG, left half opaque, right half transparent, as a placeholder in a subfolder.
    /// </summary>
    private Task<string> PlaceImageAsync()
    {
        using var bitmap = new Bitmap(1024, 512, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Transparent);
            graphics.FillRectangle(Brushes.SteelBlue, 0, 0, 512, 512);
        }

        var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        return PlaceAsync("Billeder/photo.png", png.ToArray());
    }

    /// <summary>
    /// Uploads the bytes into a new remote folder and writes the manifest the way the sync host
    /// does; returns the placeholder's local path.
    /// </summary>
    private async Task<string> PlaceAsync(string relativePath, byte[] bytes)
    {
        string upload = Path.Combine(home, Path.GetRandomFileName());
        await File.WriteAllBytesAsync(upload, bytes);
        RemoteFileEntry folder = await api.CreateFolderAsync(Path.GetDirectoryName(relativePath)!, null, CancellationToken.None);
        RemoteFileEntry file = await api.UploadFileAsync(upload, relativePath, folder.Id, (_, _) => { }, CancellationToken.None);
        placeholders.Add(new RemotePlaceholderEntry(folder, folder.Name));
        placeholders.Add(new RemotePlaceholderEntry(file, relativePath));
        new ThumbnailManifestWriter(config).Write(placeholders);
        return Path.Combine(syncRoot, relativePath);
    }

    private static void WriteConfig(VirtualFilesConfig values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ProviderPaths.ConfigPath)!);
        File.WriteAllText(ProviderPaths.ConfigPath, JsonSerializer.Serialize(values, JsonSerializerOptions.Web));
    }

    /// <summary>
    /// Answers one request with a small HTML page, as a wrong base URL such as a login page does.
    /// </summary>
    private static HttpListener AnswerWithWebPage(out string baseUrl)
    {
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        baseUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        var listener = new HttpListener { Prefixes = { baseUrl } };
        listener.Start();
        _ = Task.Run(async () =>
        {
            HttpListenerContext context = await listener.GetContextAsync();
            context.Response.ContentType = "text/html";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("<html><body>Log ind</body></html>"));
            context.Response.Close();
        });
        return listener;
    }
}
