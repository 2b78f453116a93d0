/*
 * Defines records for the remote listing JSON, mapping snake_case keys through JsonPropertyName.
 * Timestamps stay as strings and are parsed later by ToFileTime, which tolerates missing or odd
 * values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZendeRa.VirtualFiles;

internal sealed record RemoteEntriesPage
{
    /// <summary>
    /// Defaults to an empty list, so a response without "data" yields no entries instead of null.
    /// </summary>
    [JsonPropertyName("data")]
    public List<RemoteFileEntry> Data { get; init; } = [];

    [JsonPropertyName("current_page")]
    public int? CurrentPage { get; init; }

    [JsonPropertyName("next_page")]
    public int? NextPage { get; init; }
}

internal sealed record RemoteFileEntry
{
    [JsonPropertyName("id")]
    public int Id { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("parent_id")]
    public int? ParentId { get; init; }

    [JsonPropertyName("file_size")]
    public long? FileSize { get; init; }

    [JsonPropertyName("type")]
    public string Type { get; init; } = "";

    [JsonPropertyName("mime")]
    public string? Mime { get; init; }

    [JsonPropertyName("hash")]
    public string? Hash { get; init; }

    [JsonPropertyName("extension")]
    public string? Extension { get; init; }

    /// <summary>
    /// Kept as a raw JsonElement because its JSON shape is not bound to a type. It is later stored
    /// as text in the placeholder identity.
    /// </summary>
    [JsonPropertyName("thumbnail")]
    public JsonElement? Thumbnail { get; init; }

    [JsonPropertyName("workspace_id")]
    public int? WorkspaceId { get; init; }

    [JsonPropertyName("deleted_at")]
    public string? DeletedAt { get; init; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; init; }

    [JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; init; }

    /// <summary>
    /// Mapped from the "path" key.
    /// </summary>
    [JsonPropertyName("path")]
    public string? RemotePath { get; init; }
}
