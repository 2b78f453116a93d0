/*
 * Declares native entry points of the Cloud Files library (cldapi.dll) and KERNEL32 CloseHandle,
 * each returning its raw status, alongside managed overloads of the same names. Each overload pins
 * its managed arguments (strings, in/ref structs, spans) with fixed statements, or takes an extra
 * reference on a SafeHandle, then forwards to the extern of the same name and returns its HRESULT
 * unchanged. Pinning lasts only while the fixed block runs, so any pointer the native side keeps
 * after returning no longer points at pinned memory. Callers read failure from the returned
 * HRESULT, whose Failed property tests the sign bit; CloseHandle reports a BOOL instead.
 */
namespace Windows.Win32
{
    /// <summary>
    /// Marked unsafe because most signatures pass raw pointers; every member is static and
    /// internal, so the class holds no state between calls.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.183+73e6125f79.RR")]
    internal static unsafe class PInvoke
    {
        /// <summary>
        /// ExactSpelling makes the runtime bind to this exact export name without probing for A or
        /// W suffixes, and the search-path attribute limits loading to the System32 directory. The
        /// SupportedOSPlatform attribute makes the platform analyzer warn at call sites that do not
        /// first check for that Windows build.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("cldapi.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static extern global::Windows.Win32.Foundation.HRESULT CfRegisterSyncRoot(global::Windows.Win32.Foundation.PCWSTR SyncRootPath, global::Windows.Win32.Storage.CloudFilters.CF_SYNC_REGISTRATION* Registration, global::Windows.Win32.Storage.CloudFilters.CF_SYNC_POLICIES* Policies, global::Windows.Win32.Storage.CloudFilters.CF_REGISTER_FLAGS RegisterFlags);

        /// <summary>
        /// Takes only the sync root path; the managed overload below supplies it as a pinned,
        /// null-terminated string.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("cldapi.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static extern global::Windows.Win32.Foundation.HRESULT CfUnregisterSyncRoot(global::Windows.Win32.Foundation.PCWSTR SyncRootPath);

        /// <summary>
        /// Takes the connection key by value, the key that CfConnectSyncRoot writes through its
        /// ConnectionKey pointer.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("cldapi.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static extern global::Windows.Win32.Foundation.HRESULT CfDisconnectSyncRoot(global::Windows.Win32.Storage.CloudFilters.CF_CONNECTION_KEY ConnectionKey);

        /// <summary>
        /// The callback table is marshalled as a pointer to its first element; no element count is
        /// passed, so the native side finds the table's end from its own entries, not from the
        /// array length. CallbackContext is marked optional and may be null; ConnectionKey must
        /// point at writable storage for the key.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("cldapi.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static extern global::Windows.Win32.Foundation.HRESULT CfConnectSyncRoot(global::Windows.Win32.Foundation.PCWSTR SyncRootPath, [global::System.Runtime.InteropServices.MarshalAs(global::System.Runtime.InteropServices.UnmanagedType.LPArray)] global::Windows.Win32.Storage.CloudFilters.CF_CALLBACK_REGISTRATION[] CallbackTable, [global::System.Runtime.InteropServices.Optional] void* CallbackContext, global::Windows.Win32.Storage.CloudFilters.CF_CONNECT_FLAGS ConnectFlags, global::Windows.Win32.Storage.CloudFilters.CF_CONNECTION_KEY* ConnectionKey);

        /// <summary>
        /// PlaceholderCount tells the native side how many entries PlaceholderArray holds;
        /// EntriesProcessed is optional and may be null when the caller does not need the processed
        /// count.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("cldapi.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static extern global::Windows.Win32.Foundation.HRESULT CfCreatePlaceholders(global::Windows.Win32.Foundation.PCWSTR BaseDirectoryPath, global::Windows.Win32.Storage.CloudFilters.CF_PLACEHOLDER_CREATE_INFO* PlaceholderArray, uint PlaceholderCount, global::Windows.Win32.Storage.CloudFilters.CF_CREATE_FLAGS CreateFlags, [global::System.Runtime.InteropServices.Optional] uint* EntriesProcessed);

        /// <summary>
        /// FileIdentity is an optional blob of FileIdentityLength bytes; ConvertUsn and Overlapped
        /// are optional pointers and may be null.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("cldapi.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static extern global::Windows.Win32.Foundation.HRESULT CfConvertToPlaceholder(global::Windows.Win32.Foundation.HANDLE FileHandle, [global::System.Runtime.InteropServices.Optional] void* FileIdentity, uint FileIdentityLength, global::Windows.Win32.Storage.CloudFilters.CF_CONVERT_FLAGS ConvertFlags, [global::System.Runtime.InteropServices.Optional] long* ConvertUsn, [global::System.Runtime.InteropServices.Optional] global::System.Threading.NativeOverlapped* Overlapped);

        /// <summary>
        /// Unlike its neighbours, this declaration carries no SupportedOSPlatform attribute, so the
        /// platform analyzer raises no warning at its call sites. StartingOffset and Length are
        /// 64-bit byte values passed straight through.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("cldapi.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        internal static extern global::Windows.Win32.Foundation.HRESULT CfDehydratePlaceholder(global::Windows.Win32.Foundation.HANDLE FileHandle, long StartingOffset, long Length, global::Windows.Win32.Storage.CloudFilters.CF_DEHYDRATE_FLAGS DehydrateFlags, [global::System.Runtime.InteropServices.Optional] global::System.Threading.NativeOverlapped* Overlapped);

        [global::System.Runtime.InteropServices.DllImport("cldapi.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static extern global::Windows.Win32.Foundation.HRESULT CfSetPinState(global::Windows.Win32.Foundation.HANDLE FileHandle, global::Windows.Win32.Storage.CloudFilters.CF_PIN_STATE PinState, global::Windows.Win32.Storage.CloudFilters.CF_SET_PIN_FLAGS PinFlags, [global::System.Runtime.InteropServices.Optional] global::System.Threading.NativeOverlapped* Overlapped);

        /// <summary>
        /// InSyncUsn is optional and may be null.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("cldapi.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static extern global::Windows.Win32.Foundation.HRESULT CfSetInSyncState(global::Windows.Win32.Foundation.HANDLE FileHandle, global::Windows.Win32.Storage.CloudFilters.CF_IN_SYNC_STATE InSyncState, global::Windows.Win32.Storage.CloudFilters.CF_SET_IN_SYNC_FLAGS InSyncFlags, [global::System.Runtime.InteropServices.Optional] long* InSyncUsn);

        /// <summary>
        /// Both structures travel by pointer, so the native side reads them from, and may write
        /// into, the caller's memory.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("cldapi.dll", ExactSpelling = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static extern global::Windows.Win32.Foundation.HRESULT CfExecute(global::Windows.Win32.Storage.CloudFilters.CF_OPERATION_INFO* OpInfo, global::Windows.Win32.Storage.CloudFilters.CF_OPERATION_PARAMETERS* OpParams);

        /// <summary>
        /// SetLastError makes the marshaller save the thread's last Win32 error right after the
        /// call, so Marshal.GetLastWin32Error can read it later. The returned BOOL converts to
        /// false only when its value is zero.
        /// </summary>
        [global::System.Runtime.InteropServices.DllImport("KERNEL32.dll", ExactSpelling = true, SetLastError = true)]
        [global::System.Runtime.InteropServices.DefaultDllImportSearchPaths(global::System.Runtime.InteropServices.DllImportSearchPath.System32)]
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
        internal static extern global::Windows.Win32.Foundation.BOOL CloseHandle(global::Windows.Win32.Foundation.HANDLE hObject);

        /// <summary>
        /// The in parameters let callers pass these structures by reference without copying; the
        /// body takes their addresses and pins the path string before forwarding.
        /// </summary>
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static global::Windows.Win32.Foundation.HRESULT CfRegisterSyncRoot(string SyncRootPath, in global::Windows.Win32.Storage.CloudFilters.CF_SYNC_REGISTRATION Registration, in global::Windows.Win32.Storage.CloudFilters.CF_SYNC_POLICIES Policies, global::Windows.Win32.Storage.CloudFilters.CF_REGISTER_FLAGS RegisterFlags)
        {
            // The three fixed statements stay in force together, so every pointer is valid for the
            // whole native call; their order has no effect.
            fixed (global::Windows.Win32.Storage.CloudFilters.CF_SYNC_POLICIES* Policies2 = &Policies)
            fixed (global::Windows.Win32.Storage.CloudFilters.CF_SYNC_REGISTRATION* Registration2 = &Registration)
            fixed (char* SyncRootPath2 = SyncRootPath)
            {
                // Resolves to the pointer-taking extern because the arguments are now char* and
                // struct pointers, not a string and in references.
                return CfRegisterSyncRoot(SyncRootPath2, Registration2, Policies2, RegisterFlags);
            }
        }

        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static global::Windows.Win32.Foundation.HRESULT CfUnregisterSyncRoot(string SyncRootPath)
        {
            // Pinning a .NET string yields a pointer to its first character, and the runtime keeps
            // a terminating null after the last character, so the pointer is a valid
            // null-terminated path. A null string yields a null pointer that is passed through
            // unchanged.
            fixed (char* SyncRootPath2 = SyncRootPath)
            {
                return CfUnregisterSyncRoot(SyncRootPath2);
            }
        }

        /// <summary>
        /// Only the path needs pinning here; the callback table is marshalled by the extern, and
        /// CallbackContext and ConnectionKey are already raw pointers passed through as given.
        /// </summary>
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static global::Windows.Win32.Foundation.HRESULT CfConnectSyncRoot(string SyncRootPath, global::Windows.Win32.Storage.CloudFilters.CF_CALLBACK_REGISTRATION[] CallbackTable, void* CallbackContext, global::Windows.Win32.Storage.CloudFilters.CF_CONNECT_FLAGS ConnectFlags, global::Windows.Win32.Storage.CloudFilters.CF_CONNECTION_KEY* ConnectionKey)
        {
            fixed (char* SyncRootPath2 = SyncRootPath)
            {
                return CfConnectSyncRoot(SyncRootPath2, CallbackTable, CallbackContext, ConnectFlags, ConnectionKey);
            }
        }

        /// <summary>
        /// The span overload derives the placeholder count from the span instead of taking it as an
        /// argument.
        /// </summary>
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static global::Windows.Win32.Foundation.HRESULT CfCreatePlaceholders(string BaseDirectoryPath, global::System.ReadOnlySpan<global::Windows.Win32.Storage.CloudFilters.CF_PLACEHOLDER_CREATE_INFO> PlaceholderArray, global::Windows.Win32.Storage.CloudFilters.CF_CREATE_FLAGS CreateFlags, uint* EntriesProcessed)
        {
            // On an empty span GetPinnableReference returns a null reference, so the pinned
            // pointer is null and the count passed below is 0. For a span of 3 entries the pointer
            // addresses the first entry and the count is 3.
            fixed (global::Windows.Win32.Storage.CloudFilters.CF_PLACEHOLDER_CREATE_INFO* PlaceholderArray2 = &PlaceholderArray.GetPinnableReference())
            fixed (char* BaseDirectoryPath2 = BaseDirectoryPath)
            {
                // Span lengths are never negative, so the cast to uint keeps the value; 3 stays 3.
                return CfCreatePlaceholders(BaseDirectoryPath2, PlaceholderArray2, (uint)PlaceholderArray.Length, CreateFlags, EntriesProcessed);
            }
        }

        /// <summary>
        /// Accepts a SafeHandle and keeps it alive for the duration of the native call through a
        /// reference count.
        /// </summary>
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static global::Windows.Win32.Foundation.HRESULT CfConvertToPlaceholder(global::System.Runtime.InteropServices.SafeHandle FileHandle, void* FileIdentity, uint FileIdentityLength, global::Windows.Win32.Storage.CloudFilters.CF_CONVERT_FLAGS ConvertFlags, long* ConvertUsn, global::System.Threading.NativeOverlapped* Overlapped)
        {
            // Records whether DangerousAddRef took a reference, so the finally block releases only
            // a reference that was actually taken.
            bool FileHandleAddRefd = false;
            try
            {
                if (FileHandle is not null)
                {
                    // Raises the handle's reference count so that another thread disposing the
                    // SafeHandle cannot close the underlying OS handle while the native call runs;
                    // if the handle is already closed, this throws and the flag stays false.
                    FileHandle.DangerousAddRef(ref FileHandleAddRefd);
                }
                else
                {
                    // Thrown inside the try, so the finally block runs with the flag still false
                    // and releases nothing.
                    throw new global::System.ArgumentNullException(nameof(FileHandle));
                }

                // DangerousGetHandle returns the raw nint, which the explicit operator wraps as a
                // HANDLE pointer.
                global::Windows.Win32.Foundation.HANDLE FileHandle2 = (global::Windows.Win32.Foundation.HANDLE)FileHandle.DangerousGetHandle();
                return CfConvertToPlaceholder(FileHandle2, FileIdentity, FileIdentityLength, ConvertFlags, ConvertUsn, Overlapped);
            }
            finally
            {
                // Pairs with the earlier DangerousAddRef and runs even if the native call throws,
                // so each taken reference is released exactly once.
                if (FileHandleAddRefd)
                    FileHandle.DangerousRelease();
            }
        }

        /// <summary>
        /// Applies the same add-ref, forward, release sequence as CfConvertToPlaceholder; like its
        /// extern, it has no platform attribute.
        /// </summary>
        internal static global::Windows.Win32.Foundation.HRESULT CfDehydratePlaceholder(global::System.Runtime.InteropServices.SafeHandle FileHandle, long StartingOffset, long Length, global::Windows.Win32.Storage.CloudFilters.CF_DEHYDRATE_FLAGS DehydrateFlags, global::System.Threading.NativeOverlapped* Overlapped)
        {
            bool FileHandleAddRefd = false;
            try
            {
                if (FileHandle is not null)
                {
                    FileHandle.DangerousAddRef(ref FileHandleAddRefd);
                }
                else
                {
                    throw new global::System.ArgumentNullException(nameof(FileHandle));
                }

                global::Windows.Win32.Foundation.HANDLE FileHandle2 = (global::Windows.Win32.Foundation.HANDLE)FileHandle.DangerousGetHandle();
                return CfDehydratePlaceholder(FileHandle2, StartingOffset, Length, DehydrateFlags, Overlapped);
            }
            finally
            {
                if (FileHandleAddRefd)
                    FileHandle.DangerousRelease();
            }
        }

        /// <summary>
        /// Applies the same SafeHandle reference sequence; PinState and PinFlags pass straight
        /// through to the extern.
        /// </summary>
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static global::Windows.Win32.Foundation.HRESULT CfSetPinState(global::System.Runtime.InteropServices.SafeHandle FileHandle, global::Windows.Win32.Storage.CloudFilters.CF_PIN_STATE PinState, global::Windows.Win32.Storage.CloudFilters.CF_SET_PIN_FLAGS PinFlags, global::System.Threading.NativeOverlapped* Overlapped)
        {
            bool FileHandleAddRefd = false;
            try
            {
                if (FileHandle is not null)
                {
                    FileHandle.DangerousAddRef(ref FileHandleAddRefd);
                }
                else
                {
                    throw new global::System.ArgumentNullException(nameof(FileHandle));
                }

                global::Windows.Win32.Foundation.HANDLE FileHandle2 = (global::Windows.Win32.Foundation.HANDLE)FileHandle.DangerousGetHandle();
                return CfSetPinState(FileHandle2, PinState, PinFlags, Overlapped);
            }
            finally
            {
                if (FileHandleAddRefd)
                    FileHandle.DangerousRelease();
            }
        }

        /// <summary>
        /// Applies the same SafeHandle reference sequence; InSyncUsn stays a raw pointer and may be
        /// null.
        /// </summary>
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static global::Windows.Win32.Foundation.HRESULT CfSetInSyncState(global::System.Runtime.InteropServices.SafeHandle FileHandle, global::Windows.Win32.Storage.CloudFilters.CF_IN_SYNC_STATE InSyncState, global::Windows.Win32.Storage.CloudFilters.CF_SET_IN_SYNC_FLAGS InSyncFlags, long* InSyncUsn)
        {
            bool FileHandleAddRefd = false;
            try
            {
                if (FileHandle is not null)
                {
                    FileHandle.DangerousAddRef(ref FileHandleAddRefd);
                }
                else
                {
                    throw new global::System.ArgumentNullException(nameof(FileHandle));
                }

                global::Windows.Win32.Foundation.HANDLE FileHandle2 = (global::Windows.Win32.Foundation.HANDLE)FileHandle.DangerousGetHandle();
                return CfSetInSyncState(FileHandle2, InSyncState, InSyncFlags, InSyncUsn);
            }
            finally
            {
                if (FileHandleAddRefd)
                    FileHandle.DangerousRelease();
            }
        }

        /// <summary>
        /// OpInfo is taken as in, for read-only use; OpParams is taken as ref, so any write the
        /// native side makes through the pointer lands in the caller's own variable.
        /// </summary>
        [global::System.Runtime.Versioning.SupportedOSPlatform("windows10.0.16299")]
        internal static global::Windows.Win32.Foundation.HRESULT CfExecute(in global::Windows.Win32.Storage.CloudFilters.CF_OPERATION_INFO OpInfo, ref global::Windows.Win32.Storage.CloudFilters.CF_OPERATION_PARAMETERS OpParams)
        {
            // Taking the address of the in and ref parameters pins the caller's storage, not a
            // copy, for the duration of the native call.
            fixed (global::Windows.Win32.Storage.CloudFilters.CF_OPERATION_PARAMETERS* OpParams2 = &OpParams)
            fixed (global::Windows.Win32.Storage.CloudFilters.CF_OPERATION_INFO* OpInfo2 = &OpInfo)
            {
                return CfExecute(OpInfo2, OpParams2);
            }
        }
    }
}
