/*
 * Maps a file's identity to and from JSON with fixed property names; path and MIME default to
 * empty strings, while hash, workspace and thumbnail may be null.
 */
using System.Text.Json.Serialization;

namespace VirtualFiles.Cloud;

internal sealed record FileIdentityPayload
{
	[JsonPropertyName("entryId")]
	public int EntryId { get; init; }

	[JsonPropertyName("relativePath")]
	public string RelativePath { get; init; } = "";

	[JsonPropertyName("hash")]
	public string? Hash { get; init; }

	[JsonPropertyName("mime")]
	public string Mime { get; init; } = "";

	[JsonPropertyName("workspaceId")]
	public int? WorkspaceId { get; init; }

	[JsonPropertyName("thumbnail")]
	public string? Thumbnail { get; init; }
}
