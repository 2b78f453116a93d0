/*
 * Translates remote entries and settings into Windows Cloud Files API structures for registering a
 * sync root, creating placeholders and answering filter callbacks. BuildIdentityBytes writes
 * FileIdentityPayload as UTF-8 JSON and ParseIdentity reads those bytes back, so both must keep
 * the same format. Each operation builder sets the struct's size field from the managed layout
 * with a checked cast. BuildOperationInfo copies the keys of a callback so a reply targets the
 * same request. ThrowOnFailure turns a failed HRESULT into an exception.
 */
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.Storage.FileSystem;

namespace ZendeRa.VirtualFiles;

internal static class CloudFilterHelpers
{
    /// <summary>
    /// Success codes return silently. On failure the message holds the context and the HRESULT, and
    /// the exception from Marshal.GetExceptionForHR is attached as the inner exception.
    /// </summary>
    public static void ThrowOnFailure(HRESULT result, string context)
    {
        if (result.Failed)
        {
            throw new InvalidOperationException(
                $"{context} ({result})",
                Marshal.GetExceptionForHR(result.Value)
            );
        }
    }

    /// <summary>
    /// DateTimeOffset.TryParse uses the current culture, so formats other than ISO may also parse.
    /// A timestamp with an offset is converted to UTC first, so "+01:00" moves it one hour earlier.
    /// A null or unparseable value falls back to the current UTC time, so the result is never an
    /// error.
    /// </summary>
    public static long ToFileTime(string? preferredIsoTimestamp)
    {
        if (DateTimeOffset.TryParse(preferredIsoTimestamp, out var parsed))
        {
            return parsed.UtcDateTime.ToFileTimeUtc();
        }

        return DateTime.UtcNow.ToFileTimeUtc();
    }

    /// <summary>
    /// A null buffer or zero length throws before parsing. A length above int.MaxValue throws
    /// OverflowException from the checked cast. Malformed JSON throws from the deserializer, and a
    /// JSON null literal throws the second exception below.
    /// </summary>
    public static unsafe FileIdentityPayload ParseIdentity(void* buffer, uint bufferLength)
    {
        if (buffer is null || bufferLength == 0)
        {
            throw new InvalidOperationException("Placeholder mangler FileIdentity.");
        }

        var payload = JsonSerializer.Deserialize<FileIdentityPayload>(
            new ReadOnlySpan<byte>(buffer, checked((int)bufferLength))
        );

        if (payload is null)
        {
            throw new InvalidOperationException("Kunne ikke læse placeholder-identitet.");
        }

        return payload;
    }

    /// <summary>
    /// Thumbnail is stored through JsonElement.ToString. That yields the plain value for a JSON
    /// string and the raw JSON text for an object or array.
    /// </summary>
    public static byte[] BuildIdentityBytes(RemotePlaceholderEntry entry)
    {
        var payload = new FileIdentityPayload
        {
            EntryId = entry.Entry.Id,
            RelativePath = entry.RelativePath,
            Hash = entry.Entry.Hash,
            Mime = entry.Entry.Mime,
            WorkspaceId = entry.Entry.WorkspaceId,
            Thumbnail = entry.Entry.Thumbnail?.ToString(),
        };

        return JsonSerializer.SerializeToUtf8Bytes(payload);
    }

    /// <summary>
    /// Folders get the directory attribute and files the archive attribute, and both are excluded
    /// from content indexing. The write time prefers UpdatedAt and the creation time prefers
    /// CreatedAt, each falling back to the other and then to now. Access and change times reuse the
    /// write time. Size is 0 for folders and for files with no size.
    /// </summary>
    public static CF_FS_METADATA BuildMetadata(RemotePlaceholderEntry entry)
    {
        var isFolder = entry.IsFolder;
        var fileAttributes = isFolder
            ? (uint)(FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_DIRECTORY | FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NOT_CONTENT_INDEXED)
            : (uint)(FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_ARCHIVE | FILE_FLAGS_AND_ATTRIBUTES.FILE_ATTRIBUTE_NOT_CONTENT_INDEXED);

        var writeTime = ToFileTime(entry.Entry.UpdatedAt ?? entry.Entry.CreatedAt);
        var creationTime = ToFileTime(entry.Entry.CreatedAt ?? entry.Entry.UpdatedAt);

        return new CF_FS_METADATA
        {
            BasicInfo = new FILE_BASIC_INFO
            {
                CreationTime = creationTime,
                LastAccessTime = writeTime,
                LastWriteTime = writeTime,
                ChangeTime = writeTime,
                FileAttributes = fileAttributes,
            },
            FileSize = isFolder ? 0 : entry.Entry.FileSize ?? 0,
        };
    }

    /// <summary>
    /// The buffer pointer is stored as given, not copied, so it must stay valid until the operation
    /// that uses these parameters has run. Offset and Length say which byte range of the file the
    /// buffer fills.
    /// </summary>
    public static unsafe CF_OPERATION_PARAMETERS BuildTransferDataOperation(
        void* buffer,
        long offset,
        long length,
        NTSTATUS status
    )
    {
        return new CF_OPERATION_PARAMETERS
        {
            ParamSize = checked((uint)Unsafe.SizeOf<CF_OPERATION_PARAMETERS>()),
            Anonymous = new CF_OPERATION_PARAMETERS._Anonymous_e__Union
            {
                TransferData = new CF_OPERATION_PARAMETERS._Anonymous_e__Union._TransferData_e__Struct
                {
                    CompletionStatus = status,
                    Buffer = buffer,
                    Offset = offset,
                    Length = length,
                },
            },
        };
    }

    /// <summary>
    /// Type defaults to transfer data, so callers building any other reply must pass the matching
    /// type. SyncStatus is left null.
    /// </summary>
    public static unsafe CF_OPERATION_INFO BuildOperationInfo(
        CF_CALLBACK_INFO callbackInfo,
        CF_OPERATION_TYPE operationType =
            CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA
    )
    {
        return new CF_OPERATION_INFO
        {
            StructSize = checked((uint)Unsafe.SizeOf<CF_OPERATION_INFO>()),
            Type = operationType,
            ConnectionKey = callbackInfo.ConnectionKey,
            TransferKey = callbackInfo.TransferKey,
            CorrelationVector = callbackInfo.CorrelationVector,
            RequestKey = callbackInfo.RequestKey,
            SyncStatus = null,
        };
    }

    /// <summary>
    /// The identity pointer is stored without copying, with no dehydrate flags.
    /// </summary>
    public static unsafe CF_OPERATION_PARAMETERS BuildAckDehydrateOperation(
        void* fileIdentity,
        uint fileIdentityLength,
        NTSTATUS status
    )
    {
        return new CF_OPERATION_PARAMETERS
        {
            ParamSize = checked((uint)Unsafe.SizeOf<CF_OPERATION_PARAMETERS>()),
            Anonymous = new CF_OPERATION_PARAMETERS._Anonymous_e__Union
            {
                AckDehydrate = new CF_OPERATION_PARAMETERS._Anonymous_e__Union._AckDehydrate_e__Struct
                {
                    Flags = CF_OPERATION_ACK_DEHYDRATE_FLAGS.CF_OPERATION_ACK_DEHYDRATE_FLAG_NONE,
                    CompletionStatus = status,
                    FileIdentity = fileIdentity,
                    FileIdentityLength = fileIdentityLength,
                },
            },
        };
    }

    /// <summary>
    /// The completion status is the only answer carried back for the delete callback.
    /// </summary>
    public static CF_OPERATION_PARAMETERS BuildAckDeleteOperation(NTSTATUS status)
    {
        return new CF_OPERATION_PARAMETERS
        {
            ParamSize = checked((uint)Unsafe.SizeOf<CF_OPERATION_PARAMETERS>()),
            Anonymous = new CF_OPERATION_PARAMETERS._Anonymous_e__Union
            {
                AckDelete = new CF_OPERATION_PARAMETERS._Anonymous_e__Union._AckDelete_e__Struct
                {
                    Flags = CF_OPERATION_ACK_DELETE_FLAGS.CF_OPERATION_ACK_DELETE_FLAG_NONE,
                    CompletionStatus = status,
                },
            },
        };
    }

    /// <summary>
    /// The text is BaseUrl and the remote folder id joined by "|", with "root" when no folder id is
    /// set: folder 7 gives "&lt;BaseUrl&gt;|7". Changing this format changes the identity written
    /// for a sync root.
    /// </summary>
    public static byte[] BuildSyncRootIdentity(VirtualFilesConfig config)
    {
        var identity = $"{config.BaseUrl}|{config.RemoteFolderId?.ToString() ?? "root"}";
        return Encoding.UTF8.GetBytes(identity);
    }

    /// <summary>
    /// Hydration is full, with streaming and automatic dehydration allowed. Population ALWAYS_FULL
    /// means the platform treats folders as already fully populated, so the provider creates
    /// placeholders itself. In-sync state is tracked for all items, and hard links are not
    /// supported.
    /// </summary>
    public static CF_SYNC_POLICIES BuildPolicies()
    {
        return new CF_SYNC_POLICIES
        {
            StructSize = checked((uint)Unsafe.SizeOf<CF_SYNC_POLICIES>()),
            Hydration = new CF_HYDRATION_POLICY
            {
                Primary = CF_HYDRATION_POLICY_PRIMARY.CF_HYDRATION_POLICY_FULL,
                Modifier =
                    CF_HYDRATION_POLICY_MODIFIER.CF_HYDRATION_POLICY_MODIFIER_STREAMING_ALLOWED
                    | CF_HYDRATION_POLICY_MODIFIER.CF_HYDRATION_POLICY_MODIFIER_AUTO_DEHYDRATION_ALLOWED,
            },
            Population = new CF_POPULATION_POLICY
            {
                Primary = CF_POPULATION_POLICY_PRIMARY.CF_POPULATION_POLICY_ALWAYS_FULL,
                Modifier = CF_POPULATION_POLICY_MODIFIER.CF_POPULATION_POLICY_MODIFIER_NONE,
            },
            InSync =
                CF_INSYNC_POLICY.CF_INSYNC_POLICY_TRACK_ALL
                | CF_INSYNC_POLICY.CF_INSYNC_POLICY_PRESERVE_INSYNC_FOR_SYNC_ENGINE,
            HardLink = CF_HARDLINK_POLICY.CF_HARDLINK_POLICY_NONE,
            PlaceholderManagement =
                CF_PLACEHOLDER_MANAGEMENT_POLICY.CF_PLACEHOLDER_MANAGEMENT_POLICY_DEFAULT,
        };
    }
}
