/*
 * Pairs a remote entry with its relative path and derives the folder flag, file name and
 * slash-normalized parent path from them.
 */
namespace VirtualFiles.Cloud;

internal sealed record RemotePlaceholderEntry(RemoteFileEntry Entry, string RelativePath)
{
	public bool IsFolder => string.Equals(Entry.Type, "folder", StringComparison.OrdinalIgnoreCase);

	public string ParentRelativePath
	{
		get
		{
			// Parent "docs\sub" becomes "docs/sub"; a top-level "a.txt" or "./a.txt" yields "" or
			// ".", both mapped to empty.
			var parentRelativePath = Path.GetDirectoryName(RelativePath)?.Replace('\\', '/');
			return string.IsNullOrWhiteSpace(parentRelativePath) || parentRelativePath == "."
				? string.Empty
				: parentRelativePath;
		}
	}

	public string FileName => Path.GetFileName(RelativePath);
}
