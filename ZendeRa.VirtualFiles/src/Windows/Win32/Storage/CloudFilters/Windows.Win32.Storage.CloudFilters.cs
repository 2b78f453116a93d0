/*
 * Declares the native-layout structs, enums and callback delegate used to talk to the Windows
 * Cloud Filter API. CF_SYNC_REGISTRATION and CF_SYNC_POLICIES describe a sync root, and
 * CF_CALLBACK_REGISTRATION pairs a callback type with a delegate the platform calls. Each callback
 * receives a CF_CALLBACK_PARAMETERS union whose valid member follows the callback type. The
 * provider answers with CF_OPERATION_INFO plus a CF_OPERATION_PARAMETERS union whose member
 * follows CF_OPERATION_TYPE. Field order and enum values mirror the native definitions, because
 * the runtime lays these structs out sequentially and the platform reads them by offset.
 */
namespace Windows.Win32.Storage.CloudFilters
{
    /// <summary>
    /// This wraps the opaque key returned by CfConnectSyncRoot and passed to CfDisconnectSyncRoot.
    /// Equality compares only the stored number.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{Value}")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal readonly struct CF_CONNECTION_KEY : global::System.IEquatable<CF_CONNECTION_KEY>
    {
        /// <summary>
        /// The key is opaque: this code only stores, compares, hashes and prints it, and never
        /// interprets the number.
        /// </summary>
        internal readonly long Value;

        internal CF_CONNECTION_KEY(long value)
        {
            Value = value;
        }

        /// <summary>
        /// Converting to long is implicit, but building a key from a long is explicit, so an
        /// arbitrary number does not silently become a key.
        /// </summary>
        public static implicit operator long(CF_CONNECTION_KEY value) => value.Value;

        public static explicit operator CF_CONNECTION_KEY(long value) => new CF_CONNECTION_KEY(value);

        /// <summary>
        /// Equality is by value, so two copies of the same key, taken from different callbacks,
        /// compare equal.
        /// </summary>
        public static bool operator ==(CF_CONNECTION_KEY left, CF_CONNECTION_KEY right) => left.Value == right.Value;

        public static bool operator !=(CF_CONNECTION_KEY left, CF_CONNECTION_KEY right) => !(left == right);

        /// <inheritdoc/>
        public bool Equals(CF_CONNECTION_KEY other) => Value == other.Value;

        /// <inheritdoc/>
        public override bool Equals(object obj) => obj is CF_CONNECTION_KEY other && Equals(other);

        /// <inheritdoc/>
        public override int GetHashCode() => Value.GetHashCode();

        /// <summary>
        /// Gets a string representation for this instance.
        /// </summary>
        /// <returns>A string that represents the current <see cref="CF_CONNECTION_KEY"/>.</returns>
        public override string ToString() => $"0x{Value:x}";
    }

    /// <summary>
    /// StructSize is checked by Windows against the 72 bytes of this layout.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal unsafe partial struct CF_SYNC_REGISTRATION
    {
        /// <summary>
        /// Nothing here sets StructSize, and a new struct starts at 0, so the caller must fill it
        /// in before passing the struct.
        /// </summary>
        internal uint StructSize;
        /// <summary>
        /// These PCWSTR fields borrow their strings, so the buffers must stay alive and fixed in
        /// place until the call that reads the struct returns.
        /// </summary>
        internal global::Windows.Win32.Foundation.PCWSTR ProviderName;
        internal global::Windows.Win32.Foundation.PCWSTR ProviderVersion;
        /// <summary>
        /// Each identity is a pointer plus a byte count that travel together; the count tells the
        /// platform how many bytes to copy from the pointer.
        /// </summary>
        internal void* SyncRootIdentity;
        internal uint SyncRootIdentityLength;
        internal void* FileIdentity;
        internal uint FileIdentityLength;
        /// <summary>
        /// The Guid sits last, after the pointer and length pairs, matching the native field order.
        /// </summary>
        internal global::System.Guid ProviderId;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal unsafe partial struct CF_SYNC_POLICIES
    {
        /// <summary>
        /// As with the registration struct, StructSize starts at 0 and must be set before the
        /// policies are passed.
        /// </summary>
        internal uint StructSize;
        /// <summary>
        /// The order Hydration, Population, InSync, HardLink, PlaceholderManagement must stay as
        /// declared, because the platform reads each policy by its offset.
        /// </summary>
        internal CF_HYDRATION_POLICY Hydration;
        internal CF_POPULATION_POLICY Population;
        internal CF_INSYNC_POLICY InSync;
        internal CF_HARDLINK_POLICY HardLink;
        internal CF_PLACEHOLDER_MANAGEMENT_POLICY PlaceholderManagement;
    }

    /// <summary>
    /// Both halves are USHORT-sized natively, so the enums below are declared as ushort.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal unsafe partial struct CF_HYDRATION_POLICY
    {
        /// <summary>
        /// Primary and Modifier are two bytes each, so the whole policy is four bytes wide.
        /// </summary>
        internal CF_HYDRATION_POLICY_PRIMARY Primary;
        internal CF_HYDRATION_POLICY_MODIFIER Modifier;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_HYDRATION_POLICY_PRIMARY : ushort
    {
        /// <summary>
        /// Only FULL is named, but any ushort fits the field, so other native values still
        /// round-trip unchanged.
        /// </summary>
        CF_HYDRATION_POLICY_FULL = 2,
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_HYDRATION_POLICY_MODIFIER : ushort
    {
        /// <summary>
        /// These are bit flags and combine with OR; for example, STREAMING_ALLOWED |
        /// AUTO_DEHYDRATION_ALLOWED gives 0x2 | 0x4 = 0x6.
        /// </summary>
        CF_HYDRATION_POLICY_MODIFIER_STREAMING_ALLOWED = 0x2,
        CF_HYDRATION_POLICY_MODIFIER_AUTO_DEHYDRATION_ALLOWED = 0x4,
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal unsafe partial struct CF_POPULATION_POLICY
    {
        internal CF_POPULATION_POLICY_PRIMARY Primary;
        internal CF_POPULATION_POLICY_MODIFIER Modifier;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_POPULATION_POLICY_PRIMARY : ushort
    {
        /// <summary>
        /// The number 3 is the native constant and must not be renumbered.
        /// </summary>
        CF_POPULATION_POLICY_ALWAYS_FULL = 3,
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_POPULATION_POLICY_MODIFIER : ushort
    {
        /// <summary>
        /// NONE is 0, so it means no modifier bits, and it is also what a new struct holds.
        /// </summary>
        CF_POPULATION_POLICY_MODIFIER_NONE = 0x0,
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_HARDLINK_POLICY : uint
    {
        CF_HARDLINK_POLICY_NONE = 0x0,
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_PLACEHOLDER_MANAGEMENT_POLICY : uint
    {
        CF_PLACEHOLDER_MANAGEMENT_POLICY_DEFAULT = 0x0,
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_REGISTER_FLAGS : uint
    {
        /// <summary>
        /// Flags combine with OR; for example, UPDATE | MARK_IN_SYNC_ON_ROOT gives 0x1 | 0x4 = 0x5.
        /// </summary>
        CF_REGISTER_FLAG_UPDATE = 0x1,
        CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT = 0x2,
        CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT = 0x4,
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_CONNECT_FLAGS : uint
    {
        /// <summary>
        /// For example, REQUIRE_PROCESS_INFO | REQUIRE_FULL_FILE_PATH gives 0x2 | 0x4 = 0x6.
        /// </summary>
        CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO = 0x2,
        CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH = 0x4,
        CF_CONNECT_FLAG_BLOCK_SELF_IMPLICIT_HYDRATION = 0x8,
    }

    /// <summary>
    /// The platform calls this on its own thread; the delegate must stay referenced for as long as
    /// the sync root is connected.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedFunctionPointer(global::System.Runtime.InteropServices.CallingConvention.Winapi)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal unsafe delegate void CF_CALLBACK(CF_CALLBACK_INFO* CallbackInfo, CF_CALLBACK_PARAMETERS* CallbackParameters);

    /// <summary>
    /// NONE ends the registration table.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_CALLBACK_TYPE : uint
    {
        /// <summary>
        /// The gaps in the numbering are deliberate: each value equals the native constant, so
        /// these members must not be renumbered.
        /// </summary>
        CF_CALLBACK_TYPE_FETCH_DATA = 0,
        CF_CALLBACK_TYPE_CANCEL_FETCH_DATA = 2,
        CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE = 7,
        CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE_COMPLETION = 8,
        CF_CALLBACK_TYPE_NOTIFY_DELETE = 9,
        CF_CALLBACK_TYPE_NOTIFY_DELETE_COMPLETION = 10,
        /// <summary>
        /// As a uint this is 4294967295, so it cannot collide with the small numbered callback
        /// types.
        /// </summary>
        CF_CALLBACK_TYPE_NONE = 0xFFFFFFFF,
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct CF_CALLBACK_REGISTRATION
    {
        /// <summary>
        /// Type decides which callback a table entry serves; the delegate in Callback is marshaled
        /// to a native function pointer.
        /// </summary>
        internal CF_CALLBACK_TYPE Type;
        internal CF_CALLBACK Callback;
    }

    /// <summary>
    /// The union keeps its native 56 bytes (FetchData is the largest variant), so ParamSize and
    /// every field offset match what the platform writes.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct CF_CALLBACK_PARAMETERS
    {
        /// <summary>
        /// ParamSize is set by the platform and tells how many bytes of the parameter block it
        /// wrote.
        /// </summary>
        internal uint ParamSize;
        /// <summary>
        /// Which union member is meaningful depends on the callback type that was delivered, and
        /// nothing in the struct records that choice.
        /// </summary>
        internal _Anonymous_e__Union Anonymous;

        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit, Size = 56)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
        internal partial struct _Anonymous_e__Union
        {
            /// <summary>
            /// All members start at offset 0 and overlap, so reading a member that does not match
            /// the callback type reinterprets another variant's bytes.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal _Cancel_e__Struct Cancel;

            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal _FetchData_e__Struct FetchData;

            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal _Delete_e__Struct Delete;

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
            internal partial struct _Cancel_e__Struct
            {
                /// <summary>
                /// Flags is four bytes, but the nested union holds longs aligned to eight, so
                /// FileOffset lands at offset 8 within Cancel after four bytes of padding.
                /// </summary>
                internal uint Flags;
                internal _Anonymous_e__Union Anonymous;

                [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
                [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
                internal partial struct _Anonymous_e__Union
                {
                    [global::System.Runtime.InteropServices.FieldOffset(0)]
                    internal _FetchData_e__Struct FetchData;

                    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
                    internal partial struct _FetchData_e__Struct
                    {
                        /// <summary>
                        /// FileOffset and Length give the byte range of the fetch request that is
                        /// being cancelled.
                        /// </summary>
                        internal long FileOffset;
                        internal long Length;
                    }
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
            internal partial struct _FetchData_e__Struct
            {
                /// <summary>
                /// With eight-byte alignment the offsets are: Flags 0, RequiredFileOffset 8,
                /// RequiredLength 16, OptionalFileOffset 24, OptionalLength 32, LastDehydrationTime
                /// 40, and LastDehydrationReason 48. That makes 52 bytes, padded to 56, which is
                /// the union size declared above.
                /// </summary>
                internal uint Flags;
                /// <summary>
                /// The required range must be served for the fetch to finish, while the optional
                /// range is extra data the provider may send along.
                /// </summary>
                internal long RequiredFileOffset;
                internal long RequiredLength;
                internal long OptionalFileOffset;
                internal long OptionalLength;
                internal long LastDehydrationTime;
                internal uint LastDehydrationReason;
            }

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
            internal partial struct _Delete_e__Struct
            {
                /// <summary>
                /// Delete carries only flags, a four-byte member overlapping the start of the
                /// larger variants.
                /// </summary>
                internal CF_CALLBACK_DELETE_FLAGS Flags;
            }
        }
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_CALLBACK_DELETE_FLAGS : uint
    {
        /// <summary>
        /// IS_UNDELETE is bit 0x2 and is tested with a bitwise AND against Flags.
        /// </summary>
        CF_CALLBACK_DELETE_FLAG_IS_UNDELETE = 0x2,
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal unsafe partial struct CF_PROCESS_INFO
    {
        /// <summary>
        /// The string fields point into memory this struct does not own; reading one with
        /// PCWSTR.ToString gives a managed copy that can outlive it.
        /// </summary>
        internal uint StructSize;
        internal uint ProcessId;
        internal global::Windows.Win32.Foundation.PCWSTR ImagePath;
        internal global::Windows.Win32.Foundation.PCWSTR PackageName;
        internal global::Windows.Win32.Foundation.PCWSTR ApplicationId;
        internal global::Windows.Win32.Foundation.PCWSTR CommandLine;
        internal uint SessionId;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal unsafe partial struct CF_FS_METADATA
    {
        /// <summary>
        /// BasicInfo comes first and FileSize second, matching the native metadata layout the
        /// platform copies into the placeholder.
        /// </summary>
        internal global::Windows.Win32.Storage.FileSystem.FILE_BASIC_INFO BasicInfo;
        internal long FileSize;
    }

    /// <summary>
    /// Result and CreateUsn are written back per entry by CfCreatePlaceholders.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal unsafe partial struct CF_PLACEHOLDER_CREATE_INFO
    {
        /// <summary>
        /// The name is relative, not absolute, and is borrowed, so its buffer must stay alive until
        /// the create call returns.
        /// </summary>
        internal global::Windows.Win32.Foundation.PCWSTR RelativeFileName;
        internal CF_FS_METADATA FsMetadata;
        internal void* FileIdentity;
        internal uint FileIdentityLength;
        /// <summary>
        /// Flags combine with OR; DISABLE_ON_DEMAND_POPULATION | MARK_IN_SYNC gives 0x1 | 0x2 =
        /// 0x3.
        /// </summary>
        internal CF_PLACEHOLDER_CREATE_FLAGS Flags;
        internal global::Windows.Win32.Foundation.HRESULT Result;
        internal long CreateUsn;
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_PLACEHOLDER_CREATE_FLAGS : uint
    {
        CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION = 0x1,
        CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC = 0x2,
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_CREATE_FLAGS : uint
    {
        /// <summary>
        /// NONE is 0 and requests no options.
        /// </summary>
        CF_CREATE_FLAG_NONE = 0x0,
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_CONVERT_FLAGS : uint
    {
        /// <summary>
        /// MARK_IN_SYNC is the only convert option named; it is bit 0x1.
        /// </summary>
        CF_CONVERT_FLAG_MARK_IN_SYNC = 0x1,
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_DEHYDRATE_FLAGS : uint
    {
        CF_DEHYDRATE_FLAG_NONE = 0x0,
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_PIN_STATE : int
    {
        /// <summary>
        /// Unpinned is the native value 2, not 0, so a new CF_PIN_STATE of 0 is a different state.
        /// </summary>
        CF_PIN_STATE_UNPINNED = 2,
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_SET_PIN_FLAGS : uint
    {
        CF_SET_PIN_FLAG_NONE = 0x0,
        /// <summary>
        /// RECURSE is bit 0x1 and asks for the pin state to be applied below a directory as well as
        /// to the directory itself.
        /// </summary>
        CF_SET_PIN_FLAG_RECURSE = 0x1,
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_IN_SYNC_STATE : int
    {
        /// <summary>
        /// IN_SYNC is the native value 1, so a new CF_IN_SYNC_STATE of 0 is not in sync.
        /// </summary>
        CF_IN_SYNC_STATE_IN_SYNC = 1,
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_SET_IN_SYNC_FLAGS : uint
    {
        CF_SET_IN_SYNC_FLAG_NONE = 0x0,
    }

    /// <summary>
    /// The keys are copied from the callback, which is how the platform matches an operation to its request.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal unsafe partial struct CF_OPERATION_INFO
    {
        /// <summary>
        /// StructSize must be set by the caller, as with the other size-prefixed structs here.
        /// </summary>
        internal uint StructSize;
        /// <summary>
        /// Type names which member of CF_OPERATION_PARAMETERS.Anonymous the platform reads, so it
        /// must match the member that was filled in.
        /// </summary>
        internal CF_OPERATION_TYPE Type;
        internal CF_CONNECTION_KEY ConnectionKey;
        internal long TransferKey;
        /// <summary>
        /// Both pointers are optional inputs the caller points at its own memory; the struct does
        /// not own them.
        /// </summary>
        internal global::Windows.Win32.System.CorrelationVector.CORRELATION_VECTOR* CorrelationVector;
        internal CF_SYNC_STATUS* SyncStatus;
        internal long RequestKey;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_OPERATION_TYPE : int
    {
        CF_OPERATION_TYPE_TRANSFER_DATA = 0,
        CF_OPERATION_TYPE_ACK_DEHYDRATE = 5,
        CF_OPERATION_TYPE_ACK_DELETE = 6,
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal unsafe partial struct CF_SYNC_STATUS
    {
        /// <summary>
        /// Each Offset and Length pair locates a string by position inside the status block rather
        /// than by a pointer.
        /// </summary>
        internal uint StructSize;
        internal uint Code;
        internal uint DescriptionOffset;
        internal uint DescriptionLength;
        internal uint DeviceIdOffset;
        internal uint DeviceIdLength;
    }

    /// <summary>
    /// The union keeps its native 40 bytes (RetrieveData, not declared here, is the largest
    /// variant), so ParamSize is the 48 bytes Windows expects.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal partial struct CF_OPERATION_PARAMETERS
    {
        /// <summary>
        /// ParamSize tells the platform how large the parameter block is.
        /// </summary>
        internal uint ParamSize;
        internal _Anonymous_e__Union Anonymous;

        [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit, Size = 40)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
        internal partial struct _Anonymous_e__Union
        {
            /// <summary>
            /// The three members overlap at offset 0, and only the one matching
            /// CF_OPERATION_INFO.Type is read.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal _TransferData_e__Struct TransferData;

            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal _AckDehydrate_e__Struct AckDehydrate;

            [global::System.Runtime.InteropServices.FieldOffset(0)]
            internal _AckDelete_e__Struct AckDelete;

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
            internal unsafe partial struct _TransferData_e__Struct
            {
                /// <summary>
                /// Offsets within TransferData are: Flags 0, CompletionStatus 4, Buffer 8, Offset
                /// 16, Length 24, which makes 32 bytes inside the 40-byte union.
                /// </summary>
                internal CF_OPERATION_TRANSFER_DATA_FLAGS Flags;
                /// <summary>
                /// CompletionStatus reports the outcome of the transfer; a status whose
                /// SeverityCode is Error marks the transfer as failed.
                /// </summary>
                internal global::Windows.Win32.Foundation.NTSTATUS CompletionStatus;
                /// <summary>
                /// Buffer is borrowed and must hold at least Length bytes until the transfer call
                /// returns.
                /// </summary>
                internal void* Buffer;
                internal long Offset;
                internal long Length;
            }

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
            internal unsafe partial struct _AckDehydrate_e__Struct
            {
                /// <summary>
                /// AckDehydrate can also replace the file identity, using the same pointer and
                /// byte-count pair as the registration and placeholder structs.
                /// </summary>
                internal CF_OPERATION_ACK_DEHYDRATE_FLAGS Flags;
                internal global::Windows.Win32.Foundation.NTSTATUS CompletionStatus;
                internal void* FileIdentity;
                internal uint FileIdentityLength;
            }

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
            internal partial struct _AckDelete_e__Struct
            {
                /// <summary>
                /// AckDelete is Flags plus CompletionStatus, eight bytes in all, and uses the
                /// status to allow or refuse the delete.
                /// </summary>
                internal CF_OPERATION_ACK_DELETE_FLAGS Flags;
                internal global::Windows.Win32.Foundation.NTSTATUS CompletionStatus;
            }
        }
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_OPERATION_TRANSFER_DATA_FLAGS : uint
    {
        /// <summary>
        /// NONE is 0, the only transfer option named here.
        /// </summary>
        CF_OPERATION_TRANSFER_DATA_FLAG_NONE = 0x0,
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_OPERATION_ACK_DEHYDRATE_FLAGS : uint
    {
        /// <summary>
        /// NONE is 0, the only dehydrate acknowledgement option named here.
        /// </summary>
        CF_OPERATION_ACK_DEHYDRATE_FLAG_NONE = 0x0,
    }

    [global::System.Flags]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal enum CF_OPERATION_ACK_DELETE_FLAGS : uint
    {
        /// <summary>
        /// NONE is 0, the only delete acknowledgement option named here.
        /// </summary>
        CF_OPERATION_ACK_DELETE_FLAG_NONE = 0x0,
    }
}
