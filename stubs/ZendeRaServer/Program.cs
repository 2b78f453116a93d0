// Stands in for the ZendeRa server so the sync host can be run and tested on this machine.
// It is not the real server: entries live in memory only and the file bytes in the --data folder.

using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;

// Serves the file-entry routes of the ZendeRa API that the sync host calls, behind a middleware
// that answers 401 to any request whose Authorization header is not exactly the bearer token.
// Every route reads and changes one id-keyed dictionary of entries under a single lock, and new
// ids come from a counter that starts at 1. Uploads are hashed with SHA-256 and their bytes stored
// under the entry's id. Trashing marks only the named entry, and the parent-chain walk makes
// everything below a trashed folder count as gone. Permanent deletion removes the entry, every
// entry below it, and their stored bytes.
WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
string token = builder.Configuration["token"] is { Length: > 0 } configuredToken
    ? configuredToken
    : throw new InvalidOperationException("--token is required");
string dataDir = Path.GetFullPath(builder.Configuration["data"] is { Length: > 0 } configuredData
    ? configuredData
    : throw new InvalidOperationException("--data is required"));
Directory.CreateDirectory(dataDir);

// The sync host sends a whole file in one request; the default 30 MB / 128 MB caps would turn
// ordinary large files away.
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = null);
builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = long.MaxValue);

WebApplication app = builder.Build();

// Entries are snake_case on the wire; the wrapper keys ("fileEntry", "folder") are dictionary keys,
// which the naming policy leaves alone.
JsonSerializerOptions snake = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
FileExtensionContentTypeProvider contentTypes = new();
Lock gate = new();
Dictionary<int, Entry> entries = [];
int nextId = 1;

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization.ToString() != "Bearer " + token)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next(context);
});

RouteGroupBuilder api = app.MapGroup("/api/v1");

api.MapGet("/drive/file-entries", (int? parentIds, int? page, int? perPage) =>
{
    int pageNo = Math.Max(page ?? 1, 1);
    int size = Math.Clamp(perPage ?? 50, 1, 1000);
    lock (gate)
    {
        if (parentIds is int parent && !IsLiveFolder(parent))
        {
            return Results.NotFound();
        }
        // Below a live parent only the entries' own deleted_at can hide them.
        List<Entry> children = entries.Values
            .Where(entry => entry.ParentId == parentIds && entry.DeletedAt is null)
            .OrderBy(entry => entry.Id)
            .ToList();
        int skip = (int)Math.Min((long)(pageNo - 1) * size, int.MaxValue);
        List<EntryJson> data = children.Skip(skip).Take(size).Select(ToJson).ToList();
        int? nextPage = (long)pageNo * size < children.Count ? pageNo + 1 : null;
        return Results.Json(new Page(data, pageNo, nextPage), snake);
    }
});

api.MapPost("/folders", (NewFolder body) =>
{
    if (string.IsNullOrWhiteSpace(body.Name))
    {
        return NameRequired();
    }
    lock (gate)
    {
        if (body.ParentId is int parent && !IsLiveFolder(parent))
        {
            return Results.NotFound();
        }
        DateTime now = DateTime.UtcNow;
        Entry folder = new() { Id = nextId++, Name = body.Name, ParentId = body.ParentId, IsFolder = true, CreatedAt = now, UpdatedAt = now };
        entries[folder.Id] = folder;
        return Wrap("folder", ToJson(folder));
    }
});

// The form is read by hand: an IFormFile parameter would pull in the antiforgery checks.
api.MapPost("/uploads", async (HttpRequest request) =>
{
    if (!request.HasFormContentType)
    {
        return Results.BadRequest();
    }
    IFormCollection form = await request.ReadFormAsync();
    IFormFile? file = form.Files["file"];
    if (file is null)
    {
        return Results.BadRequest();
    }
    string name = file.FileName;
    if (string.IsNullOrWhiteSpace(name))
    {
        return NameRequired();
    }
    int? parentId = null;
    if (form["parentId"].ToString() is { Length: > 0 } rawParent)
    {
        if (!int.TryParse(rawParent, out int parsed))
        {
            return Results.BadRequest();
        }
        parentId = parsed;
    }
    string mime = file.ContentType;
    if (string.IsNullOrEmpty(mime) || mime == "application/octet-stream")
    {
        mime = contentTypes.TryGetContentType(name, out string? guessed) ? guessed : "application/octet-stream";
    }

    // The body streams into a temporary file first so the lock is not held during the transfer.
    string temp = Path.Combine(dataDir, "upload-" + Guid.NewGuid().ToString("N"));
    string hash;
    await using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.ReadWrite))
    {
        await file.CopyToAsync(stream);
        stream.Position = 0;
        hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
    }

    lock (gate)
    {
        if (parentId is int parent && !IsLiveFolder(parent))
        {
            File.Delete(temp);
            return Results.NotFound();
        }
        DateTime now = DateTime.UtcNow;
        Entry entry = new()
        {
            Id = nextId++, Name = name, ParentId = parentId, Size = file.Length, Mime = mime, Hash = hash,
            Extension = ExtensionOf(name), CreatedAt = now, UpdatedAt = now,
        };
        // Ids start at 1 on every run, so bytes left over from an earlier run are overwritten.
        File.Move(temp, BytesPath(entry.Id), overwrite: true);
        entries[entry.Id] = entry;
        return Wrap("fileEntry", ToJson(entry));
    }
});

api.MapPut("/file-entries/{id:int}", (int id, Rename body) =>
{
    if (string.IsNullOrWhiteSpace(body.Name))
    {
        return NameRequired();
    }
    lock (gate)
    {
        if (!entries.TryGetValue(id, out Entry? entry))
        {
            return Results.NotFound();
        }
        entry.Name = body.Name;
        if (!entry.IsFolder)
        {
            entry.Extension = ExtensionOf(body.Name);
        }
        entry.UpdatedAt = DateTime.UtcNow;
        return Wrap("fileEntry", ToJson(entry));
    }
});

api.MapPost("/file-entries/move", (Move body) =>
{
    List<int> ids = (body.EntryIds ?? []).Distinct().ToList();
    lock (gate)
    {
        if ((body.DestinationId is int destination && !IsLiveFolder(destination)) || ids.Any(id => !entries.ContainsKey(id)))
        {
            return Results.NotFound();
        }
        // A folder moved into itself or below itself would make a loop no path could walk.
        if (body.DestinationId is int target && ids.Any(id => IsSameOrBelow(target, id)))
        {
            return Results.UnprocessableEntity(new { message = "A folder cannot be moved into itself." });
        }
        DateTime now = DateTime.UtcNow;
        foreach (int id in ids)
        {
            entries[id].ParentId = body.DestinationId;
            entries[id].UpdatedAt = now;
        }
        return Wrap("entries", ids.Select(id => ToJson(entries[id])).ToList());
    }
});

api.MapPost("/file-entries/delete", (Delete body) =>
{
    List<int> ids = body.EntryIds ?? [];
    lock (gate)
    {
        if (ids.Any(id => !entries.ContainsKey(id)))
        {
            return Results.NotFound();
        }
        DateTime now = DateTime.UtcNow;
        foreach (int id in ids)
        {
            // An earlier id in the same request may already have removed this one as a descendant.
            if (!entries.TryGetValue(id, out Entry? entry))
            {
                continue;
            }
            if (!body.DeleteForever)
            {
                entry.DeletedAt = now;
                entry.UpdatedAt = now;
                continue;
            }
            foreach (Entry gone in entries.Values.Where(candidate => IsSameOrBelow(candidate.Id, id)).ToList())
            {
                entries.Remove(gone.Id);
                File.Delete(BytesPath(gone.Id));
            }
        }
        return Results.Json(new { });
    }
});

api.MapGet("/file-entries/{id:int}", (int id, bool? thumbnail) =>
{
    lock (gate)
    {
        if (!entries.TryGetValue(id, out Entry? entry) || entry.IsFolder)
        {
            return Results.NotFound();
        }
        // An image is its own thumbnail; other files have none.
        if (thumbnail == true && !IsImage(entry))
        {
            return Results.NotFound();
        }
        return Results.File(BytesPath(id), entry.Mime ?? "application/octet-stream", enableRangeProcessing: true);
    }
});

app.Run();

IResult NameRequired() => Results.UnprocessableEntity(new { message = "The name must not be empty." });

IResult Wrap(string key, object value) => Results.Json(new Dictionary<string, object> { [key] = value }, snake);

string BytesPath(int id) => Path.Combine(dataDir, id.ToString());

string? ExtensionOf(string name) => Path.GetExtension(name) is { Length: > 1 } extension ? extension[1..] : null;

bool IsImage(Entry entry) => entry.Mime?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true;

// Trashing marks only the named entry; everything below it is hidden through that ancestor.
bool IsLiveFolder(int id) =>
    entries.TryGetValue(id, out Entry? folder) && folder.IsFolder
    && !Chain(folder).Any(entry => entry.DeletedAt is not null);

bool IsSameOrBelow(int id, int ancestorId) =>
    entries.TryGetValue(id, out Entry? entry) && Chain(entry).Any(link => link.Id == ancestorId);

IEnumerable<Entry> Chain(Entry entry)
{
    for (Entry? current = entry; current is not null; current = current.ParentId is int parent ? entries.GetValueOrDefault(parent) : null)
    {
        yield return current;
    }
}

EntryJson ToJson(Entry entry) => new(
    entry.Id, entry.Name, entry.ParentId, entry.Size,
    entry.IsFolder ? "folder" : IsImage(entry) ? "image" : "file",
    entry.Mime, entry.Hash, entry.Extension, null, 0,
    entry.DeletedAt?.ToString("O"), entry.CreatedAt.ToString("O"), entry.UpdatedAt.ToString("O"),
    string.Join("/", Chain(entry).Reverse().Select(link => link.Id)));

sealed class Entry
{
    public int Id { get; init; }
    public string Name { get; set; } = "";
    public int? ParentId { get; set; }
    public bool IsFolder { get; init; }
    public long Size { get; init; }
    public string? Mime { get; init; }
    public string? Hash { get; init; }
    public string? Extension { get; set; }
    public DateTime? DeletedAt { get; set; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; set; }
}

record EntryJson(
    int Id, string Name, int? ParentId, long FileSize, string Type, string? Mime, string? Hash, string? Extension,
    string? Thumbnail, int WorkspaceId, string? DeletedAt, string CreatedAt, string UpdatedAt, string Path);

record Page(List<EntryJson> Data, int CurrentPage, int? NextPage);

record NewFolder(string? Name, int? ParentId);

record Rename(string? Name);

record Move(List<int>? EntryIds, int? DestinationId);

record Delete(List<int>? EntryIds, bool DeleteForever);
