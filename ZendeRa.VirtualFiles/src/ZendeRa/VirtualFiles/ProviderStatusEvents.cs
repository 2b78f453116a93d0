/*
 * Emits status events as single stdout lines: a fixed prefix, then a JSON object. A reading
 * process can pick these lines out of other console output. Each public method serializes an
 * anonymous object whose property names, written here in camelCase, become the JSON keys as-is.
 * The "type" field tells scan, transfer and conflict events apart.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZendeRa.VirtualFiles;

internal static class ProviderStatusEvents
{
    private const string Prefix = "BB_EVENT ";

    /// <summary>
    /// Null values are omitted, so optional fields such as pendingFolders, id or message simply
    /// vanish from the JSON instead of appearing as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static void Scan(string phase, int knownItems, int? pendingFolders = null)
    {
        Write(new
        {
            type = "scan",
            phase,
            knownItems,
            pendingFolders,
        });
    }

    public static void Transfer(
        string phase,
        string direction,
        string? id,
        string name,
        string relativePath,
        long? bytesDone,
        long? bytesTotal,
        string? message = null
    )
    {
        Write(new
        {
            type = "transfer",
            phase,
            direction,
            id,
            name,
            relativePath,
            bytesDone,
            bytesTotal,
            message,
        });
    }

    public static void Conflict(
        string id,
        string name,
        string relativePath,
        string message
    )
    {
        Write(new
        {
            type = "conflict",
            id,
            name,
            relativePath,
            message,
        });
    }

    /// <summary>
    /// Serialization and the write happen in one WriteLine call, so each event stays on one line.
    /// </summary>
    private static void Write<T>(T payload)
    {
        Console.WriteLine($"{Prefix}{JsonSerializer.Serialize(payload, JsonOptions)}");
    }
}
