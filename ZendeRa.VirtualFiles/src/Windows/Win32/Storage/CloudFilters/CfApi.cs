/*
 * Declares tool-generated interop types for the Windows Cloud Filter API: the information record a
 * sync provider receives with each callback, and flags choosing which attributes count toward
 * in-sync state.
 */
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;
using Windows.Win32.System.CorrelationVector;

namespace Windows.Win32.Storage.CloudFilters;
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
internal unsafe struct CF_CALLBACK_INFO {
  /// <summary>
  /// Fields use C#'s default sequential struct layout, so their order and types set the native
  /// offsets; reordering or resizing any field shifts every later one.
  /// </summary>
  internal uint StructSize;
  internal CF_CONNECTION_KEY ConnectionKey;
  internal void* CallbackContext;
  internal PCWSTR VolumeGuidName;
  internal PCWSTR VolumeDosName;
  internal uint VolumeSerialNumber;
  internal long SyncRootFileId;
  internal void* SyncRootIdentity;
  internal uint SyncRootIdentityLength;
  internal long FileId;
  internal long FileSize;
  internal void* FileIdentity;
  internal uint FileIdentityLength;
  internal PCWSTR NormalizedPath;
  internal long TransferKey;
  internal byte PriorityHint;
  internal CORRELATION_VECTOR* CorrelationVector;
  internal CF_PROCESS_INFO* ProcessInfo;
  internal long RequestKey;
}
[global::System.Flags]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
internal enum CF_INSYNC_POLICY : uint {
  CF_INSYNC_POLICY_NONE = 0x0,
  CF_INSYNC_POLICY_TRACK_FILE_CREATION_TIME = 0x1,
  CF_INSYNC_POLICY_TRACK_FILE_READONLY_ATTRIBUTE = 0x2,
  CF_INSYNC_POLICY_TRACK_FILE_HIDDEN_ATTRIBUTE = 0x4,
  CF_INSYNC_POLICY_TRACK_FILE_SYSTEM_ATTRIBUTE = 0x8,
  CF_INSYNC_POLICY_TRACK_DIRECTORY_CREATION_TIME = 0x10,
  CF_INSYNC_POLICY_TRACK_DIRECTORY_READONLY_ATTRIBUTE = 0x20,
  CF_INSYNC_POLICY_TRACK_DIRECTORY_HIDDEN_ATTRIBUTE = 0x40,
  CF_INSYNC_POLICY_TRACK_DIRECTORY_SYSTEM_ATTRIBUTE = 0x80,
  CF_INSYNC_POLICY_TRACK_FILE_LAST_WRITE_TIME = 0x100,
  CF_INSYNC_POLICY_TRACK_DIRECTORY_LAST_WRITE_TIME = 0x200,
  /// <summary>
  /// FILE_ALL (0x55550F) and DIRECTORY_ALL (0xAAAAF0) share no bit, and OR-ed together they give
  /// TRACK_ALL (0xFFFFFF).
  /// </summary>
  CF_INSYNC_POLICY_TRACK_FILE_ALL = 0x55550F,
  CF_INSYNC_POLICY_TRACK_DIRECTORY_ALL = 0xAAAAF0,
  CF_INSYNC_POLICY_TRACK_ALL = 0xFFFFFF,
  /// <summary>
  /// This bit lies above the 24-bit tracking mask, so it combines with any TRACK value without
  /// overlapping it.
  /// </summary>
  CF_INSYNC_POLICY_PRESERVE_INSYNC_FOR_SYNC_ENGINE = 0x80000000,
}
