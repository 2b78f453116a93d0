/*
 * Runs a Windows Cloud Filter sync root that mirrors a remote folder tree as placeholders and
 * sends local changes back through the `api` client. `RunAsync` registers and connects the root,
 * does one pull, then starts a file watcher and queues any local files and folders that are not
 * yet known. After that it pulls again on each refresh interval. Watcher events go through a
 * per-path debounce into folder or file uploads, with retries and backoff on failure, while static
 * Cloud Filter callbacks forward hydration, dehydration and delete notifications to the single
 * `current` instance. Shared concurrent maps (`knownPlaceholders`, the pending, active and failure
 * sets, and the provider-managed and suppressed-delete sets) let the pull loop, the upload tasks
 * and the callbacks skip paths that one of the others is changing.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;

internal sealed class VirtualSyncRootHost : IDisposable
{
    /// <summary>
    /// Provider GUID passed in every sync-root registration built by `RegisterSyncRoot`.
    /// </summary>
    private static readonly Guid ProviderId = Guid.Parse("6b1f2b23-c8f8-4899-b56a-55c8ecfef712");
    /// <summary>
    /// A file hydrated within this window is left hydrated by `EnsureCloudState`, so a file the
    /// user just opened is not dehydrated by the next pull.
    /// </summary>
    private static readonly TimeSpan OpenFileDehydrateDelay = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Quiet period after the last watcher event for a path before its upload starts; each new
    /// event for the same path restarts it.
    /// </summary>
    private static readonly TimeSpan LocalUploadDebounceDelay = TimeSpan.FromMilliseconds(1200);
    /// <summary>
    /// Pause between size and timestamp probes in `WaitForStableLocalFileAsync`.
    /// </summary>
    private static readonly TimeSpan LocalUploadStableProbeDelay = TimeSpan.FromMilliseconds(700);
    /// <summary>
    /// Upper bound on waiting for a file to stop changing before the upload attempt fails with a
    /// `TimeoutException`.
    /// </summary>
    private static readonly TimeSpan LocalUploadMaxWait = TimeSpan.FromHours(6);
    /// <summary>
    /// An upload whose reported byte count has not moved for this long is cancelled by the stall
    /// watchdog and rethrown as a `TimeoutException`.
    /// </summary>
    private static readonly TimeSpan UploadProgressStallTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// First retry delay. It doubles with each consecutive failure until it reaches
    /// `UploadRetryMaxDelay`.
    /// </summary>
    private static readonly TimeSpan UploadRetryBaseDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan UploadRetryMaxDelay = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Full path to the UTC time of its last hydration. It is static because the static
    /// `EnsureCloudState` and `EnsureOpenFileState` read and write it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> RecentlyOpenedFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A suppression older than this no longer counts in `TryTakeSuppressedDelete`, and
    /// `CleanupSuppressedDeletes` drops it.
    /// </summary>
    private static readonly TimeSpan SuppressedDeleteLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Entry ids whose local placeholders the host deletes itself after a remote delete. A matching
    /// delete callback is then not sent back to the cloud.
    /// </summary>
    private static readonly ConcurrentDictionary<int, DateTimeOffset> SuppressedRemoteDeleteEntryIds = new();
    /// <summary>
    /// Same suppression keyed by relative path. It also covers local placeholders found on disk
    /// that have no known entry id.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> SuppressedRemoteDeletePaths = new(StringComparer.OrdinalIgnoreCase);

    private const uint FileReadDataAccess = 1;
    private const uint FileWriteDataAccess = 2;
    private const uint FileReadWriteAttributesAccess = 384;
    /// <summary>
    /// Combined access mask passed to `CreateFileW` for handles used by pin-state, in-sync and
    /// dehydrate calls.
    /// </summary>
    private const uint FileCloudOperationAccess = FileReadDataAccess | FileWriteDataAccess | FileReadWriteAttributesAccess;
    private const uint FileShareAll = 7;
    private const uint OpenExisting = 3;
    private const uint FileFlagBackupSemantics = 0x02000000;
    private const uint FileFlagOpenReparsePoint = 0x00200000;
    /// <summary>
    /// Status values sent back through `CfExecute` to report success or failure of a fetch,
    /// dehydrate or delete operation.
    /// </summary>
    private const int NtStatusSuccess = 0;
    private const int NtStatusUnsuccessful = unchecked((int)0xC0000001);

    /// <summary>
    /// The Cloud Filter callbacks are static, so they reach the running host through this field.
    /// Set in `RunAsync` and cleared in `Dispose` only when it still points at this instance.
    /// </summary>
    private static VirtualSyncRootHost? current;

    private readonly VirtualFilesConfig config;
    private readonly ZendeRaApi api;
    private readonly ThumbnailManifestWriter thumbnailManifestWriter;
    /// <summary>
    /// Relative path (forward slashes, no leading or trailing slash, case-insensitive) to the last
    /// remote entry the host knows for it. Pulls, uploads, renames and callbacks all update it.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemotePlaceholderEntry> knownPlaceholders = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Debounce token source per relative path for uploads that are queued but not yet running. A
    /// newer event for the path cancels and replaces the source.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> pendingLocalUploads = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Uploads in progress. Files are keyed by their local relative path and folders by "folder:"
    /// plus the path, so a second attempt for the same item returns at once.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> activeLocalUploads = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Consecutive failure count per path, which sets the retry backoff. While a path is present,
    /// `EnsurePlaceholder` leaves its local state alone.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> localUploadFailureCounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths the host itself is creating, deleting or converting. Watcher events and delete
    /// callbacks for these paths are ignored until `ReleaseProviderManagedPathLater` clears them.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> providerManagedLocalPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Cloud paths the user deleted locally while cloud deletion is off. Pulls skip these paths and
    /// everything below them.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> locallyHiddenCloudPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Serialises remote folder creation, so two uploads into the same new folder do not each
    /// create it.
    /// </summary>
    private readonly SemaphoreSlim remoteFolderLock = new(1, 1);
    private FileSystemWatcher? localUploadWatcher;
    private CF_CONNECTION_KEY connectionKey;
    private bool isConnected;
    /// <summary>
    /// The disk scan for stale local placeholders in `RemoveStalePlaceholders` runs only on the
    /// first pull.
    /// </summary>
    private bool hasScannedLocalPlaceholders;

    public VirtualSyncRootHost(VirtualFilesConfig config)
    {
        this.config = config;
        this.api = new ZendeRaApi(config);
        this.thumbnailManifestWriter = new ThumbnailManifestWriter(config);
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Set before connecting, so callbacks raised as soon as the root is connected find this
        // instance.
        current = this;

        Directory.CreateDirectory(config.SyncRootPath);
        RegisterSyncRoot();
        ShellIntegrationRegistrar.Register(config.SyncRootPath, config.ThumbnailProviderComHostPath, config.ShellIconPath);
        // Connecting and the first pull come before the watcher and the scan of existing files, so
        // `knownPlaceholders` is filled and existing placeholders are not queued as new uploads.
        ConnectSyncRoot();
        await PullRemoteChangesAsync(cancellationToken);
        StartLocalUploadWatcher(cancellationToken);
        QueueExistingLocalUploads(cancellationToken);

        Console.WriteLine("Virtuel ZendeRa-mappe kører på: " + config.SyncRootPath);
        Console.WriteLine("Tryk Ctrl+C for at stoppe.");

        // A failed pull is logged and the loop waits for the next interval. Only cancellation ends
        // the loop.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(config.RefreshIntervalSeconds), cancellationToken);
                await PullRemoteChangesAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Opdatering fejlede: " + ex.Message);
            }
        }
    }

    public void Dispose()
    {
        localUploadWatcher?.Dispose();
        localUploadWatcher = null;

        // Cancelling each debounce source stops its upload before it starts. A task already past
        // the delay still holds the token and sees the cancellation at its next check.
        foreach (var pendingUpload in pendingLocalUploads)
        {
            pendingUpload.Value.Cancel();
            pendingUpload.Value.Dispose();
        }

        pendingLocalUploads.Clear();

        if (isConnected)
        {
            // Disconnecting stops further callbacks for this connection key. The flag keeps a
            // second `Dispose` from disconnecting twice.
            PInvoke.CfDisconnectSyncRoot(connectionKey);
            isConnected = false;
        }

        api.Dispose();

        // Cleared only when this host is still the active one, so disposing an older instance
        // cannot detach a newer host's callbacks.
        if (ReferenceEquals(current, this))
        {
            current = null;
        }
    }

    private unsafe void RegisterSyncRoot()
    {
        CF_SYNC_POLICIES policies = CloudFilterHelpers.BuildPolicies();
        byte[] identity = CloudFilterHelpers.BuildSyncRootIdentity(config);

        // The identity, provider name and version are pinned, because the registration struct
        // holds raw pointers to them during the native call.
        fixed (byte* identityPointer = identity)
        fixed (char* providerNamePointer = config.ProviderName)
        fixed (char* providerVersionPointer = config.ProviderVersion)
        {
            CF_SYNC_REGISTRATION registration = new()
            {
                StructSize = (uint)Unsafe.SizeOf<CF_SYNC_REGISTRATION>(),
                ProviderName = providerNamePointer,
                ProviderVersion = providerVersionPointer,
                SyncRootIdentity = identityPointer,
                SyncRootIdentityLength = checked((uint)identity.Length),
                FileIdentity = null,
                FileIdentityLength = 0,
                ProviderId = ProviderId
            };

            // On-demand population is disabled on the root because pulls create every placeholder
            // up front. The root is also marked in sync on registration.
            CF_REGISTER_FLAGS flags =
                CF_REGISTER_FLAGS.CF_REGISTER_FLAG_DISABLE_ON_DEMAND_POPULATION_ON_ROOT |
                CF_REGISTER_FLAGS.CF_REGISTER_FLAG_MARK_IN_SYNC_ON_ROOT;

            // The first call fails when the path is already registered. The retry adds the update
            // flag to refresh that registration, and only the result of the retry is thrown on.
            HRESULT registerResult = PInvoke.CfRegisterSyncRoot(config.SyncRootPath, registration, policies, flags);
            if (registerResult.Failed)
            {
                // If this root is already registered, update that registration instead.
                registerResult = PInvoke.CfRegisterSyncRoot(
                    config.SyncRootPath,
                    registration,
                    policies,
                    flags | CF_REGISTER_FLAGS.CF_REGISTER_FLAG_UPDATE);
            }

            CloudFilterHelpers.ThrowOnFailure(registerResult, "Kunne ikke registrere sync-root: " + config.SyncRootPath);
        }
    }

    private unsafe void ConnectSyncRoot()
    {
        // `CfConnectSyncRoot` writes the key through this pointer into the field, and `Dispose`
        // later uses that key to disconnect.
        fixed (CF_CONNECTION_KEY* connectionKeyPointer = &connectionKey)
        {
            // Full paths and process info are requested in callbacks. Implicit hydration by this
            // process is blocked, so the host's own reads of a placeholder do not start a fetch.
            CloudFilterHelpers.ThrowOnFailure(
                PInvoke.CfConnectSyncRoot(
                    config.SyncRootPath,
                    CallbackRegistrationState.CallbackTable,
                    null,
                    CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO |
                    CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH |
                    CF_CONNECT_FLAGS.CF_CONNECT_FLAG_BLOCK_SELF_IMPLICIT_HYDRATION,
                    connectionKeyPointer),
                "Kunne ikke forbinde sync-root: " + config.SyncRootPath);
        }

        isConnected = true;
    }

    /// <summary>
    /// One pull: list the remote tree, repair names, duplicates and ignored files on the remote
    /// side, then create or refresh local placeholders and remove stale ones. Each repair step may
    /// re-list, so later steps see the repaired listing.
    /// </summary>
    private async Task PullRemoteChangesAsync(CancellationToken cancellationToken)
    {
        ProviderStatusEvents.Scan("start", knownPlaceholders.Count);
        // The root's own pin and in-sync state are refreshed on every pull.
        EnsureCloudState(config.SyncRootPath, isDirectory: true);

        // An entry that a local upload adds while the pull runs is missing from the listing, yet
        // not stale.
        HashSet<string> knownBeforeListing = knownPlaceholders.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<RemotePlaceholderEntry> remoteEntries = await api.ListPlaceholdersAsync(config.RemoteFolderId, cancellationToken);
        remoteEntries = await RenameMimeEncodedRemoteEntriesAsync(remoteEntries, cancellationToken);
        remoteEntries = await RepairSameNameRemoteDuplicatesAsync(remoteEntries, cancellationToken);
        remoteEntries = await RemoveIgnoredRemoteArtifactsAsync(remoteEntries, cancellationToken);
        // Paths the user deleted locally with cloud deletion off are dropped here. They get no
        // placeholders and, because they are missing from the listing, `RemoveStalePlaceholders`
        // removes their known entries.
        remoteEntries = remoteEntries
            .Where(entry => !IsLocallyHidden(entry.RelativePath))
            .ToArray();

        foreach (RemotePlaceholderEntry entry in remoteEntries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Placeholders are created in listing order. `CreatePlaceholder` skips an entry whose
            // parent folder does not exist yet, and the next pull creates it once the parent is
            // there.
            EnsurePlaceholder(entry);
        }

        ProviderStatusEvents.Scan("progress", knownPlaceholders.Count);
        // Stale removal runs after all current entries are placed. Only paths that were known
        // before the listing count as stale.
        RemoveStalePlaceholders(remoteEntries, knownBeforeListing);
        RemoveIgnoredLocalArtifacts();
        RemoveEmptySameNameLocalDuplicateFolders();
        CleanupSuppressedDeletes();
        WriteThumbnailManifest();
        ProviderStatusEvents.Scan("complete", knownPlaceholders.Count);
    }

    /// <summary>
    /// A failed manifest write is logged and never fails the pull or upload that called it.
    /// </summary>
    private void WriteThumbnailManifest()
    {
        try
        {
            thumbnailManifestWriter.Write(knownPlaceholders.Values);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Kunne ikke skrive thumbnail-manifest: " + ex.Message);
        }
    }

    /// <summary>
    /// Watches the whole tree for new, changed and renamed files and folders. Deletes are not
    /// watched, because the delete callback covers placeholders. Calling this twice keeps the first
    /// watcher.
    /// </summary>
    private void StartLocalUploadWatcher(CancellationToken cancellationToken)
    {
        if (localUploadWatcher is not null)
        {
            return;
        }

        localUploadWatcher = new FileSystemWatcher(config.SyncRootPath)
        {
            IncludeSubdirectories = true,
            NotifyFilter =
                NotifyFilters.FileName |
                NotifyFilters.DirectoryName |
                NotifyFilters.Size |
                NotifyFilters.LastWrite |
                NotifyFilters.CreationTime,
            EnableRaisingEvents = true
        };

        // Created and Changed events both go through the debounced queue, so a burst of writes to
        // one path results in a single upload.
        localUploadWatcher.Created += (_, eventArgs) => QueueLocalUpload(eventArgs.FullPath, cancellationToken);
        localUploadWatcher.Changed += (_, eventArgs) => QueueLocalUpload(eventArgs.FullPath, cancellationToken);
        localUploadWatcher.Renamed += (_, eventArgs) => QueueLocalRename(eventArgs.OldFullPath, eventArgs.FullPath, cancellationToken);
    }

    private void QueueExistingLocalUploads(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(config.SyncRootPath))
        {
            return;
        }

        // Directories are queued shortest path first, so a parent is queued before its children.
        // Folder creation is serialised by `remoteFolderLock` whichever runs first.
        IReadOnlyList<string> directories = Directory
            .EnumerateDirectories(config.SyncRootPath, "*", SearchOption.AllDirectories)
            .OrderBy(path => path.Length)
            .ToArray();

        foreach (string directory in directories)
        {
            // Items already known and already placeholders are skipped. Plain local files, even at
            // known paths, are queued.
            if (!IsKnownReparsePlaceholder(directory))
            {
                QueueLocalUpload(directory, cancellationToken);
            }
        }

        IReadOnlyList<string> files = Directory
            .EnumerateFiles(config.SyncRootPath, "*", SearchOption.AllDirectories)
            .ToArray();

        foreach (string file in files)
        {
            if (!IsKnownReparsePlaceholder(file))
            {
                QueueLocalUpload(file, cancellationToken);
            }
        }
    }

    private bool IsKnownReparsePlaceholder(string fullPath)
    {
        string relativePath = GetRelativePath(fullPath);
        // A path counts as a known placeholder only if both hold. A regular file sitting at a
        // known path, for example after a local save replaced the placeholder, is still queued for
        // upload.
        return knownPlaceholders.ContainsKey(relativePath) && IsReparsePoint(fullPath);
    }

    /// <summary>
    /// A rename of a known entry becomes a remote move or rename. A rename of anything else is
    /// handled as a new upload at the new path. Renames the host makes itself are ignored through
    /// `providerManagedLocalPaths`.
    /// </summary>
    private void QueueLocalRename(string oldFullPath, string newFullPath, CancellationToken hostCancellationToken)
    {
        if (hostCancellationToken.IsCancellationRequested)
        {
            return;
        }

        string oldRelativePath = GetRelativePath(oldFullPath);
        string newRelativePath = GetRelativePath(newFullPath);

        if (string.IsNullOrWhiteSpace(oldRelativePath)
            || string.IsNullOrWhiteSpace(newRelativePath)
            || string.Equals(oldRelativePath, newRelativePath, StringComparison.OrdinalIgnoreCase)
            || providerManagedLocalPaths.ContainsKey(oldRelativePath)
            || providerManagedLocalPaths.ContainsKey(newRelativePath))
        {
            return;
        }

        // An old path that was never synced has no remote entry to move, so the item is uploaded
        // fresh at its new path.
        if (!knownPlaceholders.ContainsKey(oldRelativePath))
        {
            QueueLocalUpload(newFullPath, hostCancellationToken);
            return;
        }

        // The remote move runs in the background so the watcher thread is not blocked. Failures
        // are only logged and nothing retries them.
        _ = Task.Run(async () =>
        {
            try
            {
                await ApplyLocalRenameAsync(oldRelativePath, newRelativePath, newFullPath, hostCancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Rename fejlede for {oldRelativePath} -> {newRelativePath}: {ex.Message}");
            }
        });
    }

    private async Task ApplyLocalRenameAsync(
        string oldRelativePath,
        string newRelativePath,
        string newFullPath,
        CancellationToken cancellationToken)
    {
        // The old key is removed before the remote calls, so a pull during the rename does not
        // treat the entry as current at its old path. The catch below puts it back if any step
        // fails.
        if (!knownPlaceholders.TryRemove(oldRelativePath, out RemotePlaceholderEntry? existingEntry))
        {
            QueueLocalUpload(newFullPath, cancellationToken);
            return;
        }

        // Both paths are marked so watcher events and delete callbacks caused by the placeholder
        // rebuild below are ignored.
        MarkProviderManagedPath(oldRelativePath);
        MarkProviderManagedPath(newRelativePath);

        try
        {
            RemoteFileEntry updatedEntry = existingEntry.Entry;
            // May create missing remote folders along the new path. A move is needed only when the
            // new parent differs from the entry's current parent.
            int? parentId = await EnsureRemoteParentFolderAsync(newRelativePath, cancellationToken);

            if (updatedEntry.ParentId != parentId)
            {
                IReadOnlyList<RemoteFileEntry> moved = await api.MoveEntriesAsync(new[] { updatedEntry.Id }, parentId, cancellationToken);
                // If the move response does not include the entry, the old entry with the new
                // parent id is used.
                updatedEntry = moved.FirstOrDefault(entry => entry.Id == updatedEntry.Id) ?? updatedEntry with { ParentId = parentId };
            }

            string newName = Path.GetFileName(newRelativePath);
            if (!string.Equals(updatedEntry.Name, newName, StringComparison.Ordinal))
            {
                updatedEntry = await api.UpdateEntryAsync(updatedEntry.Id, newName, cancellationToken);
            }

            RemotePlaceholderEntry newEntry = new(updatedEntry, NormalizeRelativePath(newRelativePath));
            knownPlaceholders[newEntry.RelativePath] = newEntry;
            locallyHiddenCloudPaths.TryRemove(newEntry.RelativePath, out _);

            // The file is rebuilt as a placeholder from the updated entry, so the identity it
            // carries matches the new path and id. Folders keep their existing local state.
            if (!newEntry.IsFolder && File.Exists(newFullPath))
            {
                ReplaceLocalFileWithPlaceholder(newEntry, newFullPath);
            }

            WriteThumbnailManifest();
        }
        catch
        {
            knownPlaceholders[oldRelativePath] = existingEntry;
            throw;
        }
        finally
        {
            ReleaseProviderManagedPathLater(oldRelativePath);
            ReleaseProviderManagedPathLater(newRelativePath);
        }
    }

    /// <summary>
    /// Starts the debounced upload of one local path. The path is skipped when it is ignored or
    /// being handled already; otherwise it replaces any pending upload of the same path. The upload
    /// task picks the folder or file path once the delay ends.
    /// </summary>
    private void QueueLocalUpload(string fullPath, CancellationToken hostCancellationToken)
    {
        if (hostCancellationToken.IsCancellationRequested)
        {
            return;
        }

        string relativePath = GetRelativePath(fullPath);
        if (string.IsNullOrWhiteSpace(relativePath) || ShouldIgnoreLocalUpload(fullPath, relativePath))
        {
            return;
        }

        CancellationTokenSource debounce = CancellationTokenSource.CreateLinkedTokenSource(hostCancellationToken);
        // The token is taken now, because a newer request for the same path may dispose the source
        // before the task below starts.
        CancellationToken debounceToken = debounce.Token;
        // `AddOrUpdate` cancels and disposes the older pending source and stores the new one. If
        // the stored value is not this source, a concurrent call won the race, so this call stops
        // and leaves the work to it.
        if (!ReferenceEquals(
                pendingLocalUploads.AddOrUpdate(
                    relativePath,
                    debounce,
                    (_, existing) =>
                    {
                        existing.Cancel();
                        existing.Dispose();
                        return debounce;
                    }),
                debounce))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // The delay is the debounce. A later event for the same path cancels this token,
                // so only the last event in a burst uploads.
                await Task.Delay(LocalUploadDebounceDelay, debounceToken);

                // Checked after the delay, because the path may have become a folder or
                // disappeared in the meantime. A missing path goes to the file branch, which
                // returns without uploading.
                if (Directory.Exists(fullPath))
                {
                    await UploadLocalFolderAsync(relativePath, debounceToken);
                }
                else
                {
                    await UploadLocalFileAsync(relativePath, debounceToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Upload fejlede for " + relativePath + ": " + ex.Message);
                // Any failure other than cancellation schedules a retry with the host token. The
                // debounce token cannot be reused, because the finally block disposes it.
                ScheduleLocalUploadRetry(fullPath, relativePath, hostCancellationToken);
            }
            finally
            {
                // Removes the entry only if it still holds this source. A newer request's source
                // is left in place, and disposing it is that request's job.
                if (pendingLocalUploads.TryRemove(new KeyValuePair<string, CancellationTokenSource>(relativePath, debounce)))
                {
                    debounce.Dispose();
                }
            }
        });
    }

    /// <summary>
    /// Retries a failed upload after an exponential backoff. For example, failures 1 to 4 wait 30,
    /// 60, 120 and 240 seconds, failure 5 waits 480, and failure 6 (960) is capped at 600. The
    /// count itself stops at 8.
    /// </summary>
    private void ScheduleLocalUploadRetry(string fullPath, string relativePath, CancellationToken hostCancellationToken)
    {
        // A path that no longer exists, or a host that is stopping, ends the retry chain and
        // resets the failure count.
        if (hostCancellationToken.IsCancellationRequested || (!File.Exists(fullPath) && !Directory.Exists(fullPath)))
        {
            localUploadFailureCounts.TryRemove(relativePath, out _);
            return;
        }

        int failureCount = localUploadFailureCounts.AddOrUpdate(relativePath, 1, (_, current) => Math.Min(current + 1, 8));
        double retryDelaySeconds = Math.Min(
            UploadRetryBaseDelay.TotalSeconds * Math.Pow(2, failureCount - 1),
            UploadRetryMaxDelay.TotalSeconds);
        TimeSpan retryDelay = TimeSpan.FromSeconds(retryDelaySeconds);

        Console.WriteLine($"Uploader igen om {retryDelay.TotalSeconds:0} sekunder: {relativePath}");

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(retryDelay, hostCancellationToken);
                // The retry goes through the normal queue, so the ignore checks and debounce apply
                // again.
                QueueLocalUpload(fullPath, hostCancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// Decides whether a watcher event or scan hit needs no upload. It returns true for missing
    /// paths, ignored artifacts (a file artifact is also deleted), paths the host is changing,
    /// duplicate nested folders, folders that are already known placeholders, unknown reparse
    /// points, and temporary or partial download names.
    /// </summary>
    private bool ShouldIgnoreLocalUpload(string fullPath, string relativePath)
    {
        string normalizedRelativePath = NormalizeRelativePath(relativePath);
        bool exists = File.Exists(fullPath);
        bool isDirectory = Directory.Exists(fullPath);
        bool known = knownPlaceholders.TryGetValue(normalizedRelativePath, out RemotePlaceholderEntry? knownEntry);

        if (!exists && !isDirectory)
        {
            return true;
        }

        if (IsIgnoredSyncArtifact(normalizedRelativePath))
        {
            if (exists)
            {
                TryDeleteIgnoredLocalArtifact(fullPath, normalizedRelativePath);
            }

            return true;
        }

        // The file-style key is checked here. A folder upload in progress uses a "folder:" key, so
        // this check does not match folder uploads.
        if (providerManagedLocalPaths.ContainsKey(normalizedRelativePath)
            || activeLocalUploads.ContainsKey(normalizedRelativePath))
        {
            return true;
        }

        if (isDirectory)
        {
            // A new folder inside a known folder of the same name counts as a duplicate import. It
            // is removed if empty and never uploaded.
            if (IsSameNameNestedFolderImport(fullPath, normalizedRelativePath))
            {
                TryDeleteEmptyDuplicateNestedFolder(fullPath, normalizedRelativePath);
                return true;
            }

            // A plain local folder at a known folder path still returns false, so its upload
            // converts it into a placeholder.
            return IsReparsePoint(fullPath) && known && knownEntry!.IsFolder;
        }

        bool knownFile = known && !knownEntry!.IsFolder;
        if (!exists
            || providerManagedLocalPaths.ContainsKey(normalizedRelativePath)
            || activeLocalUploads.ContainsKey(normalizedRelativePath)
            || (IsReparsePoint(fullPath) && !knownFile))
        {
            return true;
        }

        // Office lock files (leading "~") and partial or temporary downloads (.tmp, .part,
        // .crdownload) are never uploaded.
        string fileName = Path.GetFileName(normalizedRelativePath);
        return string.IsNullOrWhiteSpace(fileName)
            || fileName.StartsWith("~", StringComparison.Ordinal)
            || fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".part", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".crdownload", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Makes sure the remote folder path exists, creating any missing segment. The local folder is
    /// then turned into a placeholder that points at it. A successful run clears the path's failure
    /// count.
    /// </summary>
    private async Task UploadLocalFolderAsync(string relativePath, CancellationToken cancellationToken)
    {
        string normalizedRelativePath = NormalizeRelativePath(relativePath);
        string fullPath = Path.Combine(config.SyncRootPath, normalizedRelativePath.Replace('/', Path.DirectorySeparatorChar));
        // Checked again here, because the folder may have become a duplicate nested import during
        // the debounce delay.
        if (IsSameNameNestedFolderImport(fullPath, normalizedRelativePath))
        {
            TryDeleteEmptyDuplicateNestedFolder(fullPath, normalizedRelativePath);
            return;
        }

        string activeKey = "folder:" + normalizedRelativePath;

        if (!activeLocalUploads.TryAdd(activeKey, 0))
        {
            return;
        }

        try
        {
            if (!Directory.Exists(fullPath))
            {
                return;
            }

            // Returns the deepest folder entry. Each segment is also made a local placeholder
            // along the way.
            RemotePlaceholderEntry? placeholder = await EnsureRemoteFolderPathAsync(normalizedRelativePath, cancellationToken);
            if (placeholder is not null)
            {
                EnsureLocalFolderPlaceholder(placeholder);
                WriteThumbnailManifest();
                localUploadFailureCounts.TryRemove(normalizedRelativePath, out _);
            }
        }
        finally
        {
            activeLocalUploads.TryRemove(activeKey, out _);
        }
    }

    /// <summary>
    /// Uploads one local file as a new remote entry and replaces the local file with a dehydrated
    /// placeholder. If the remote copy changed since it was last known, the local file is uploaded
    /// as a conflict copy instead. A previous remote version is permanently deleted only after the
    /// new upload succeeds.
    /// </summary>
    private async Task UploadLocalFileAsync(string relativePath, CancellationToken cancellationToken)
    {
        string normalizedRelativePath = NormalizeRelativePath(relativePath);
        // A file inside a same-name nested folder is uploaded to the flattened path, for example
        // "Photos/Photos/a.jpg" to "Photos/a.jpg". The active key stays on the local path.
        string uploadRelativePath = TryFlattenSameNameNestedImportPath(normalizedRelativePath, out string flattenedRelativePath)
            ? flattenedRelativePath
            : normalizedRelativePath;
        if (!activeLocalUploads.TryAdd(normalizedRelativePath, 0))
        {
            return;
        }

        string fullPath = Path.Combine(config.SyncRootPath, normalizedRelativePath.Replace('/', Path.DirectorySeparatorChar));
        string transferId = "upload:" + uploadRelativePath;

        try
        {
            // False means the file disappeared while waiting, so nothing is uploaded.
            if (!await WaitForStableLocalFileAsync(fullPath, cancellationToken))
            {
                return;
            }

            var fileInfo = new FileInfo(fullPath);
            bool knownFile = knownPlaceholders.TryGetValue(uploadRelativePath, out RemotePlaceholderEntry? knownPlaceholder) && !knownPlaceholder.IsFolder;
            // Rechecked after the wait, because the file may have gone or been replaced by a
            // placeholder the host does not know.
            if (!fileInfo.Exists || (IsReparsePoint(fullPath) && !knownFile))
            {
                return;
            }

            ProviderStatusEvents.Transfer("start", "upload", transferId, Path.GetFileName(uploadRelativePath), uploadRelativePath, 0, fileInfo.Length);

            RemotePlaceholderEntry? existingPlaceholder = null;
            if (knownPlaceholders.TryGetValue(uploadRelativePath, out RemotePlaceholderEntry? existing) && !existing.IsFolder)
            {
                existingPlaceholder = existing;
                RemotePlaceholderEntry? currentRemote = await FindCurrentRemotePlaceholderAsync(uploadRelativePath, cancellationToken);
                // The remote entry differs from the one last pulled, so someone else changed it.
                // The remote version is kept and the local edit is saved as a conflict copy.
                if (currentRemote is not null && HasRemoteChanged(existing, currentRemote))
                {
                    await UploadConflictCopyAsync(fullPath, uploadRelativePath, currentRemote, fileInfo.Length, cancellationToken);
                    ProviderStatusEvents.Transfer("complete", "upload", transferId, Path.GetFileName(uploadRelativePath), uploadRelativePath, fileInfo.Length, fileInfo.Length);
                    return;
                }
            }

            int? parentId = await EnsureRemoteParentFolderAsync(uploadRelativePath, cancellationToken);

            using CancellationTokenSource uploadTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            DateTimeOffset lastProgressAt = DateTimeOffset.UtcNow;
            long lastBytesDone = -1;
            // The watchdog first checks after one stall timeout and then every 30 seconds. It
            // cancels only when the time since the last byte-count change exceeds the timeout, so
            // a slow upload that is still moving is not cancelled.
            using var stallWatchdog = new Timer(_ =>
            {
                if (!uploadTimeout.IsCancellationRequested
                    && DateTimeOffset.UtcNow - lastProgressAt > UploadProgressStallTimeout)
                {
                    Console.Error.WriteLine($"Upload uden fremdrift i {UploadProgressStallTimeout.TotalMinutes:0} minutter: {uploadRelativePath}");
                    uploadTimeout.Cancel();
                }
            }, null, UploadProgressStallTimeout, TimeSpan.FromSeconds(30));

            RemoteFileEntry uploaded;
            try
            {
                uploaded = await api.UploadFileAsync(
                    fullPath,
                    uploadRelativePath,
                    parentId,
                    (bytesDone, bytesTotal) =>
                {
                    // Only a change in the byte count resets the stall clock. Repeated reports of
                    // the same count do not.
                    if (bytesDone != lastBytesDone)
                    {
                        lastBytesDone = bytesDone;
                        lastProgressAt = DateTimeOffset.UtcNow;
                    }

                    ProviderStatusEvents.Transfer("progress", "upload", transferId, Path.GetFileName(uploadRelativePath), uploadRelativePath, bytesDone, bytesTotal);
                    },
                    uploadTimeout.Token);
            }
            catch (OperationCanceledException canceledEx) when (!cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException("Upload gik i staa uden fremdrift: " + uploadRelativePath, canceledEx);
            }

            if (existingPlaceholder is not null)
            {
                // The old remote entry is permanently deleted only after the new upload succeeded,
                // so a failed upload leaves it, and the pull keeps the local file.
                await api.DeleteEntriesAsync(new[] { existingPlaceholder.Entry.Id }, permanentlyDelete: true, existingPlaceholder.Entry.WorkspaceId, cancellationToken);
            }

            string desiredName = Path.GetFileName(uploadRelativePath);
            // The server may store a different name than the one requested, so the entry is
            // renamed to the local file name.
            if (!string.Equals(uploaded.Name, desiredName, StringComparison.Ordinal))
            {
                uploaded = await api.UpdateEntryAsync(uploaded.Id, desiredName, cancellationToken);
            }

            // The local file was deleted during the upload, so the new remote entry is moved to
            // the trash. No placeholder is made and the transfer is still reported complete.
            if (!File.Exists(fullPath))
            {
                try
                {
                    await api.DeleteEntriesAsync(new[] { uploaded.Id }, permanentlyDelete: false, uploaded.WorkspaceId, cancellationToken);
                }
                catch (Exception cleanupEx)
                {
                    Console.Error.WriteLine("Kunne ikke flytte slettet upload til papirkurv: " + uploadRelativePath + ". " + cleanupEx.Message);
                }

                ProviderStatusEvents.Transfer("complete", "upload", transferId, Path.GetFileName(uploadRelativePath), uploadRelativePath, uploaded.FileSize ?? fileInfo.Length, uploaded.FileSize ?? fileInfo.Length);
                localUploadFailureCounts.TryRemove(normalizedRelativePath, out _);
                return;
            }

            // The entry is recorded before the modification check, so the retry finds it as a
            // known file and replaces it in turn.
            RemotePlaceholderEntry entry = new(uploaded, NormalizeRelativePath(uploadRelativePath));
            knownPlaceholders[entry.RelativePath] = entry;
            locallyHiddenCloudPaths.TryRemove(entry.RelativePath, out _);
            // A save during the upload was ignored while the path was active, so the newer file is
            // kept and the retry uploads it over the entry just uploaded.
            if (File.GetLastWriteTimeUtc(fullPath) != fileInfo.LastWriteTimeUtc)
            {
                throw new IOException("Filen blev aendret under upload og uploades igen: " + uploadRelativePath);
            }

            // Deletes the full local file and creates a dehydrated placeholder for the uploaded
            // entry in its place.
            ReplaceLocalFileWithPlaceholder(entry, fullPath);
            WriteThumbnailManifest();
            localUploadFailureCounts.TryRemove(normalizedRelativePath, out _);
            ProviderStatusEvents.Transfer("complete", "upload", transferId, entry.FileName, entry.RelativePath, uploaded.FileSize ?? fileInfo.Length, uploaded.FileSize ?? fileInfo.Length);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ProviderStatusEvents.Transfer("error", "upload", transferId, Path.GetFileName(uploadRelativePath), uploadRelativePath, null, null, ex.Message);
            throw;
        }
        finally
        {
            // Always released, so a later event for this path can queue a new upload.
            activeLocalUploads.TryRemove(normalizedRelativePath, out _);
        }
    }

    /// <summary>
    /// Polls the file until two probes in a row, after the first one, see the same length and write
    /// time, and it can be opened for read while others keep write and delete access. That takes at
    /// least three probes, about 1.4 seconds apart in total. Returns false if the file disappears
    /// and throws after `LocalUploadMaxWait`.
    /// </summary>
    private async Task<bool> WaitForStableLocalFileAsync(string fullPath, CancellationToken cancellationToken)
    {
        DateTimeOffset deadline = DateTimeOffset.UtcNow + LocalUploadMaxWait;
        long? lastLength = null;
        DateTime? lastWriteTime = null;
        int stableReads = 0;

        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var info = new FileInfo(fullPath);
                if (!info.Exists)
                {
                    return false;
                }

                // The open-and-close probe fails with an IO error while another process holds the
                // file without read sharing. That resets the stable count.
                await using (FileStream stream = new(
                    fullPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete,
                    bufferSize: 1,
                    options: FileOptions.Asynchronous))
                {
                }

                // On the first probe the last values are null, so the else branch records them.
                // Two more equal probes are needed before the file counts as stable.
                if (lastLength == info.Length && lastWriteTime == info.LastWriteTimeUtc)
                {
                    stableReads++;
                    if (stableReads >= 2)
                    {
                        return true;
                    }
                }
                else
                {
                    stableReads = 0;
                    lastLength = info.Length;
                    lastWriteTime = info.LastWriteTimeUtc;
                }
            }
            catch (IOException)
            {
                stableReads = 0;
            }
            catch (UnauthorizedAccessException)
            {
                stableReads = 0;
            }

            await Task.Delay(LocalUploadStableProbeDelay, cancellationToken);
        }

        throw new TimeoutException($"Filen blev ikke klar til upload inden for {LocalUploadMaxWait.TotalSeconds:0} sekunder.");
    }

    /// <summary>
    /// True when a folder has the same name as its parent and that parent is a known remote folder.
    /// For example "Photos/Photos" is a duplicate when "Photos" is known. Top-level folders have no
    /// parent and never match.
    /// </summary>
    private bool IsSameNameNestedFolderImport(string fullPath, string normalizedRelativePath)
    {
        if (!Directory.Exists(fullPath))
        {
            return false;
        }

        string? parentRelativePath = Path.GetDirectoryName(normalizedRelativePath)?.Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(parentRelativePath) || parentRelativePath == ".")
        {
            return false;
        }

        string folderName = Path.GetFileName(normalizedRelativePath);
        string parentName = Path.GetFileName(parentRelativePath);
        return string.Equals(folderName, parentName, StringComparison.OrdinalIgnoreCase)
            && knownPlaceholders.TryGetValue(parentRelativePath, out RemotePlaceholderEntry? parentEntry)
            && parentEntry.IsFolder;
    }

    /// <summary>
    /// Looks for any segment equal to the one before it where the path up to the earlier segment is
    /// a known folder. For example "A/B/B/x.txt" matches when "A/B" is known. The last segment is
    /// never compared, so a file named like its folder does not count.
    /// </summary>
    private bool IsInsideSameNameNestedFolderImport(string normalizedRelativePath)
    {
        string[] parts = normalizedRelativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
        {
            return false;
        }

        for (int index = 1; index < parts.Length - 1; index++)
        {
            if (!string.Equals(parts[index], parts[index - 1], StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string containingFolder = string.Join('/', parts.Take(index));
            if (knownPlaceholders.TryGetValue(containingFolder, out RemotePlaceholderEntry? entry) && entry.IsFolder)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Drops the first repeated segment under a known folder. For example "Docs/Docs/sub/a.txt"
    /// with "Docs" known becomes "Docs/sub/a.txt". Returns false and the original path when there
    /// is no such repeat.
    /// </summary>
    private bool TryFlattenSameNameNestedImportPath(string normalizedRelativePath, out string flattenedRelativePath)
    {
        flattenedRelativePath = normalizedRelativePath;
        string[] parts = normalizedRelativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
        {
            return false;
        }

        for (int index = 1; index < parts.Length - 1; index++)
        {
            if (!string.Equals(parts[index], parts[index - 1], StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string containingFolder = string.Join('/', parts.Take(index));
            if (!knownPlaceholders.TryGetValue(containingFolder, out RemotePlaceholderEntry? entry) || !entry.IsFolder)
            {
                continue;
            }

            string remainingPath = string.Join('/', parts.Skip(index + 1));
            if (string.IsNullOrWhiteSpace(remainingPath))
            {
                return false;
            }

            flattenedRelativePath = NormalizeRelativePath(containingFolder + "/" + remainingPath);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Deletes the folder only when it is empty. Marking the path first keeps the resulting watcher
    /// event and delete callback from being handled as a user action. Failures are logged.
    /// </summary>
    private void TryDeleteEmptyDuplicateNestedFolder(string fullPath, string normalizedRelativePath)
    {
        MarkProviderManagedPath(normalizedRelativePath);
        try
        {
            if (!Directory.Exists(fullPath) || Directory.EnumerateFileSystemEntries(fullPath).Any())
            {
                return;
            }

            Directory.Delete(fullPath, recursive: false);
            // Removed from the known map as well, so a later pull recreates it as a placeholder if
            // the remote still has it.
            knownPlaceholders.TryRemove(normalizedRelativePath, out _);
            Console.WriteLine("Fjernede tom dubletmappe: " + normalizedRelativePath);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Kunne ikke fjerne tom dubletmappe: " + normalizedRelativePath + ". " + ex.Message);
        }
        finally
        {
            ReleaseProviderManagedPathLater(normalizedRelativePath);
        }
    }

    /// <summary>
    /// Returns the remote id of a path's parent folder, creating missing folders along the way. A
    /// top-level path, or a parent that resolves to nothing, uses the configured root folder id.
    /// </summary>
    private async Task<int?> EnsureRemoteParentFolderAsync(string relativePath, CancellationToken cancellationToken)
    {
        string? parentRelativePath = Path.GetDirectoryName(NormalizeRelativePath(relativePath))?.Replace('\\', '/');
        if (string.IsNullOrWhiteSpace(parentRelativePath) || parentRelativePath == ".")
        {
            return config.RemoteFolderId;
        }

        RemotePlaceholderEntry? placeholder = await EnsureRemoteFolderPathAsync(parentRelativePath, cancellationToken);
        return placeholder?.Entry.Id ?? config.RemoteFolderId;
    }

    /// <summary>
    /// Takes `remoteFolderLock` around the walk, so concurrent uploads do not both create the same
    /// missing folder. An empty path returns null without locking.
    /// </summary>
    private async Task<RemotePlaceholderEntry?> EnsureRemoteFolderPathAsync(string folderRelativePath, CancellationToken cancellationToken)
    {
        string normalizedFolderRelativePath = NormalizeRelativePath(folderRelativePath);
        if (string.IsNullOrWhiteSpace(normalizedFolderRelativePath))
        {
            return null;
        }

        await remoteFolderLock.WaitAsync(cancellationToken);
        try
        {
            return await EnsureRemoteFolderPathLockedAsync(normalizedFolderRelativePath, cancellationToken);
        }
        finally
        {
            remoteFolderLock.Release();
        }
    }

    private async Task<RemotePlaceholderEntry?> EnsureRemoteFolderPathLockedAsync(string folderRelativePath, CancellationToken cancellationToken)
    {
        // Walks the path one segment at a time from the root folder id, reusing known folders.
        // Otherwise it finds a remote folder with that name under the current parent, or creates
        // one. Each folder is also made a local placeholder.
        string[] parts = NormalizeRelativePath(folderRelativePath).Split('/', StringSplitOptions.RemoveEmptyEntries);
        int? parentId = config.RemoteFolderId;
        string currentPath = "";
        RemotePlaceholderEntry? placeholder = null;

        foreach (string part in parts)
        {
            // The remote side does not accept folder names shorter than 3 characters, so for
            // example "A1/Reports" fails at "A1" before any remote call is made for it.
            if (part.Length < 3)
            {
                throw new InvalidOperationException("ZendeRa kraever mindst 3 tegn i mappenavne. Rename folder \"" + part + "\" and try again.");
            }

            currentPath = NormalizeRelativePath(string.IsNullOrWhiteSpace(currentPath) ? part : currentPath + "/" + part);
            if (knownPlaceholders.TryGetValue(currentPath, out RemotePlaceholderEntry? existing) && existing.IsFolder)
            {
                parentId = existing.Entry.Id;
                placeholder = existing;
                EnsureLocalFolderPlaceholder(existing);
                continue;
            }

            // Looking up by name first reuses a folder that exists remotely but has not reached
            // this host's map yet, instead of creating a second folder with the same name.
            RemoteFileEntry folder = await api.FindFolderByNameAsync(part, parentId, cancellationToken)
                ?? await api.CreateFolderAsync(part, parentId, cancellationToken);
            RemotePlaceholderEntry entry = new(folder, currentPath);
            knownPlaceholders[currentPath] = entry;
            // Uploading into a hidden path makes it visible again, so later pulls include it.
            locallyHiddenCloudPaths.TryRemove(currentPath, out _);
            parentId = folder.Id;
            placeholder = entry;
            EnsureLocalFolderPlaceholder(entry);
        }

        return placeholder;
    }

    /// <summary>
    /// Re-lists the whole remote tree to get the entry's current state just before uploading over
    /// it. Returns null when the path no longer exists remotely.
    /// </summary>
    private async Task<RemotePlaceholderEntry?> FindCurrentRemotePlaceholderAsync(string relativePath, CancellationToken cancellationToken)
    {
        IReadOnlyList<RemotePlaceholderEntry> remoteEntries = await api.ListPlaceholdersAsync(config.RemoteFolderId, cancellationToken);
        return remoteEntries.FirstOrDefault(entry => string.Equals(entry.RelativePath, relativePath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any difference in id, hash, size or update time counts as a remote change. The strings are
    /// compared ordinally.
    /// </summary>
    private static bool HasRemoteChanged(RemotePlaceholderEntry known, RemotePlaceholderEntry current)
    {
        return known.Entry.Id != current.Entry.Id
            || !string.Equals(known.Entry.Hash, current.Entry.Hash, StringComparison.Ordinal)
            || known.Entry.FileSize != current.Entry.FileSize
            || !string.Equals(known.Entry.UpdatedAt, current.Entry.UpdatedAt, StringComparison.Ordinal);
    }

    /// <summary>
    /// Uploads the local file as "name (conflict stamp).ext" next to the original and keeps the
    /// remote version at the original path. The local file is replaced by a placeholder of the
    /// remote version, so the local edits stay only in the conflict copy.
    /// </summary>
    private async Task UploadConflictCopyAsync(
        string fullPath,
        string originalRelativePath,
        RemotePlaceholderEntry currentRemote,
        long localFileSize,
        CancellationToken cancellationToken)
    {
        string conflictRelativePath = BuildConflictRelativePath(originalRelativePath);
        string conflictName = Path.GetFileName(conflictRelativePath);
        int? conflictParentId = await EnsureRemoteParentFolderAsync(conflictRelativePath, cancellationToken);
        string transferId = "upload-conflict:" + conflictRelativePath;

        ProviderStatusEvents.Transfer("start", "upload", transferId, conflictName, conflictRelativePath, 0, localFileSize);
        RemoteFileEntry uploaded = await api.UploadFileAsync(
            fullPath,
            conflictRelativePath,
            conflictParentId,
            (bytesDone, bytesTotal) => ProviderStatusEvents.Transfer("progress", "upload", transferId, conflictName, conflictRelativePath, bytesDone, bytesTotal),
            cancellationToken);

        if (!string.Equals(uploaded.Name, conflictName, StringComparison.Ordinal))
        {
            uploaded = await api.UpdateEntryAsync(uploaded.Id, conflictName, cancellationToken);
        }

        RemotePlaceholderEntry conflictEntry = new(uploaded, conflictRelativePath);
        // The known entry is advanced to the current remote version, so the next save of this file
        // is not seen as a conflict again.
        knownPlaceholders[currentRemote.RelativePath] = currentRemote;
        knownPlaceholders[conflictEntry.RelativePath] = conflictEntry;
        ReplaceLocalFileWithPlaceholder(currentRemote, fullPath);

        string conflictFullPath = Path.Combine(config.SyncRootPath, conflictRelativePath.Replace('/', Path.DirectorySeparatorChar));
        // A placeholder for the conflict copy is created only if nothing exists at that path
        // locally.
        if (!File.Exists(conflictFullPath) && !Directory.Exists(conflictFullPath))
        {
            MarkProviderManagedPath(conflictRelativePath);
            try
            {
                CreatePlaceholder(conflictEntry, conflictFullPath);
            }
            finally
            {
                ReleaseProviderManagedPathLater(conflictRelativePath);
            }
        }

        WriteThumbnailManifest();

        string message = "Conflict saved as " + conflictRelativePath + ". Remote version was kept.";
        ProviderStatusEvents.Conflict("conflict:" + conflictRelativePath, conflictName, conflictRelativePath, message);
        ProviderStatusEvents.Transfer("complete", "upload", transferId, conflictName, conflictRelativePath, uploaded.FileSize ?? localFileSize, uploaded.FileSize ?? localFileSize);
    }

    /// <summary>
    /// Builds "report (conflict yyyy-MM-dd HH-mm-ss).pdf" in the same folder from local time.
    /// Without an extension the stamp ends the name.
    /// </summary>
    private static string BuildConflictRelativePath(string relativePath)
    {
        string? parent = Path.GetDirectoryName(relativePath)?.Replace('\\', '/');
        string extension = Path.GetExtension(relativePath);
        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(relativePath);
        string stamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH-mm-ss");
        string conflictName = string.IsNullOrWhiteSpace(extension)
            ? $"{fileNameWithoutExtension} (conflict {stamp})"
            : $"{fileNameWithoutExtension} (conflict {stamp}){extension}";
        return NormalizeRelativePath(string.IsNullOrWhiteSpace(parent) || parent == "." ? conflictName : parent + "/" + conflictName);
    }

    /// <summary>
    /// Replaces a full local file with a placeholder for the entry. The target path may differ from
    /// the file's path when the upload was flattened. In that case the now-empty duplicate folder
    /// left behind is removed afterwards.
    /// </summary>
    private void ReplaceLocalFileWithPlaceholder(RemotePlaceholderEntry entry, string fullPath)
    {
        string oldRelativePath = GetRelativePath(fullPath);
        string targetRelativeFilePath = entry.RelativePath;
        string targetFullPath = Path.Combine(config.SyncRootPath, targetRelativeFilePath.Replace('/', Path.DirectorySeparatorChar));
        // Both paths are marked before the delete and create, so the resulting watcher events and
        // delete callback are ignored.
        MarkProviderManagedPath(targetRelativeFilePath);
        if (!string.Equals(oldRelativePath, targetRelativeFilePath, StringComparison.OrdinalIgnoreCase))
        {
            MarkProviderManagedPath(oldRelativePath);
        }

        try
        {
            if (File.Exists(fullPath))
            {
                // The full file must be gone before `CfCreatePlaceholders` can create an item with
                // the same name.
                File.Delete(fullPath);
            }

            // When flattened, an older item at the target path is deleted so the new placeholder
            // can take its place.
            if (!string.Equals(fullPath, targetFullPath, StringComparison.OrdinalIgnoreCase) && File.Exists(targetFullPath))
            {
                File.Delete(targetFullPath);
            }

            CreatePlaceholder(entry, targetFullPath);
        }
        finally
        {
            ReleaseProviderManagedPathLater(targetRelativeFilePath);
            if (!string.Equals(oldRelativePath, targetRelativeFilePath, StringComparison.OrdinalIgnoreCase))
            {
                string? oldParentFullPath = Path.GetDirectoryName(fullPath);
                string? oldParentRelativePath = Path.GetDirectoryName(oldRelativePath)?.Replace('\\', '/');
                if (!string.IsNullOrWhiteSpace(oldParentFullPath) && !string.IsNullOrWhiteSpace(oldParentRelativePath))
                {
                    TryDeleteEmptyDuplicateNestedFolder(oldParentFullPath, oldParentRelativePath);
                }

                ReleaseProviderManagedPathLater(oldRelativePath);
            }
        }
    }

    /// <summary>
    /// Brings a remote folder's local copy into placeholder form. If it is missing, it is created
    /// as a placeholder; if it is already a reparse point, only its state is refreshed; if it is a
    /// plain folder, it is converted in place. Files are ignored.
    /// </summary>
    private void EnsureLocalFolderPlaceholder(RemotePlaceholderEntry entry)
    {
        if (!entry.IsFolder)
        {
            return;
        }

        string fullPath = Path.Combine(config.SyncRootPath, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
        if (!Directory.Exists(fullPath))
        {
            MarkProviderManagedPath(entry.RelativePath);
            try
            {
                CreatePlaceholder(entry, fullPath);
            }
            finally
            {
                ReleaseProviderManagedPathLater(entry.RelativePath);
            }
            return;
        }

        if (IsReparsePoint(fullPath))
        {
            // Existing placeholders only get their cloud state refreshed.
            EnsureCloudState(fullPath, isDirectory: true);
            return;
        }

        // A plain local folder with the same path as a remote folder is converted in place,
        // keeping its contents, instead of being deleted and recreated.
        ConvertLocalFolderToPlaceholder(entry, fullPath);
    }

    /// <summary>
    /// Converts an existing directory into an in-sync placeholder carrying the entry's identity.
    /// Errors are logged, not thrown, so a failed conversion does not abort a pull or upload.
    /// </summary>
    private unsafe void ConvertLocalFolderToPlaceholder(RemotePlaceholderEntry entry, string fullPath)
    {
        MarkProviderManagedPath(entry.RelativePath);
        try
        {
            byte[] identity = CloudFilterHelpers.BuildIdentityBytes(entry);
            using SafeFileHandle handle = OpenDirectoryHandle(fullPath);
            fixed (byte* identityPointer = identity)
            {
                long convertUsn = 0;
                CloudFilterHelpers.ThrowOnFailure(
                    PInvoke.CfConvertToPlaceholder(
                        handle,
                        identity.Length == 0 ? null : identityPointer,
                        checked((uint)identity.Length),
                        CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC,
                        &convertUsn,
                        null),
                    "Kunne ikke konvertere lokal mappe til placeholder: " + fullPath);
            }

            EnsureCloudState(fullPath, isDirectory: true);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Kunne ikke konvertere lokal mappe til cloud-placeholder: " + fullPath + ". " + ex.Message);
        }
        finally
        {
            ReleaseProviderManagedPathLater(entry.RelativePath);
        }
    }

    /// <summary>
    /// Records the remote entry and ensures its local placeholder. Files missing locally are
    /// created. Existing files are marked in sync and dehydrated unless an upload for the path is
    /// pending, running or waiting for a retry.
    /// </summary>
    private void EnsurePlaceholder(RemotePlaceholderEntry entry)
    {
        // Recorded before any local work, so a failed placeholder create still leaves the entry
        // known for stale checks and conflict detection.
        knownPlaceholders[entry.RelativePath] = entry;
        string fullPath = Path.Combine(config.SyncRootPath, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));

        if (entry.IsFolder)
        {
            EnsureLocalFolderPlaceholder(entry);
            return;
        }

        if (!File.Exists(fullPath) && !Directory.Exists(fullPath))
        {
            MarkProviderManagedPath(entry.RelativePath);
            try
            {
                CreatePlaceholder(entry, fullPath);
            }
            finally
            {
                ReleaseProviderManagedPathLater(entry.RelativePath);
            }
        }

        // A file with an upload queued, running or waiting for its retry holds local edits, which
        // marking it in sync and dehydrating it would discard.
        if ((File.Exists(fullPath) || Directory.Exists(fullPath))
            && !pendingLocalUploads.ContainsKey(entry.RelativePath)
            && !activeLocalUploads.ContainsKey(entry.RelativePath)
            && !localUploadFailureCounts.ContainsKey(entry.RelativePath))
        {
            EnsureCloudState(fullPath, entry.IsFolder);
        }
    }

    /// <summary>
    /// Renames remote entries whose names are MIME encoded words to the decoded text. If any rename
    /// succeeded the tree is listed again so later steps see the new names. A failed rename is
    /// logged and the old name is kept.
    /// </summary>
    private async Task<IReadOnlyList<RemotePlaceholderEntry>> RenameMimeEncodedRemoteEntriesAsync(
        IReadOnlyList<RemotePlaceholderEntry> remoteEntries,
        CancellationToken cancellationToken)
    {
        bool repairedAny = false;

        foreach (RemotePlaceholderEntry entry in remoteEntries.ToArray())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!TryDecodeMimeEncodedName(entry.Entry.Name, out string decodedName)
                || string.Equals(decodedName, entry.Entry.Name, StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                await api.UpdateEntryAsync(entry.Entry.Id, decodedName, cancellationToken);
                repairedAny = true;
                Console.WriteLine("Rettede remote navn: " + entry.Entry.Name + " -> " + decodedName);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Kunne ikke rette remote navn: " + entry.Entry.Name + ". " + ex.Message);
            }
        }

        return repairedAny
            ? await api.ListPlaceholdersAsync(config.RemoteFolderId, cancellationToken)
            : remoteEntries;
    }

    /// <summary>
    /// Repairs remote folders named like their parent, for example "Photos/Photos". Their children
    /// move up into the parent and the duplicate goes to the trash. Deepest duplicates come first,
    /// so an inner duplicate is emptied before the one that contains it.
    /// </summary>
    private async Task<IReadOnlyList<RemotePlaceholderEntry>> RepairSameNameRemoteDuplicatesAsync(
        IReadOnlyList<RemotePlaceholderEntry> remoteEntries,
        CancellationToken cancellationToken)
    {
        RemotePlaceholderEntry[] duplicates = remoteEntries
            .Where(IsSameNameRemoteFolderDuplicate)
            .OrderByDescending(entry => entry.RelativePath.Length)
            .ToArray();

        if (duplicates.Length == 0)
        {
            return remoteEntries;
        }

        bool repairedAny = false;
        foreach (RemotePlaceholderEntry duplicate in duplicates)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A duplicate whose parent folder is not in the listing is left alone.
            RemotePlaceholderEntry? parentEntry = remoteEntries.FirstOrDefault(entry =>
                entry.IsFolder
                && string.Equals(entry.RelativePath, duplicate.ParentRelativePath, StringComparison.OrdinalIgnoreCase));
            if (parentEntry is null)
            {
                continue;
            }

            RemotePlaceholderEntry[] children = remoteEntries
                .Where(child => string.Equals(child.ParentRelativePath, duplicate.RelativePath, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            // Marked so the delete callback raised when the local copy disappears is not sent back
            // as a user deletion.
            MarkProviderManagedPath(duplicate.RelativePath);
            try
            {
                if (children.Length > 0)
                {
                    await api.MoveEntriesAsync(children.Select(child => child.Entry.Id).ToArray(), parentEntry.Entry.Id, cancellationToken);
                }

                await api.DeleteEntriesAsync(new[] { duplicate.Entry.Id }, permanentlyDelete: false, duplicate.Entry.WorkspaceId, cancellationToken);
                knownPlaceholders.TryRemove(duplicate.RelativePath, out _);
                repairedAny = true;
                Console.WriteLine("Reparerede remote dubletmappe: " + duplicate.RelativePath);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Kunne ikke reparere remote dubletmappe: " + duplicate.RelativePath + ". " + ex.Message);
            }
            finally
            {
                ReleaseProviderManagedPathLater(duplicate.RelativePath);
            }
        }

        // Re-listed after any repair, because moved children now have new relative paths.
        return repairedAny
            ? await api.ListPlaceholdersAsync(config.RemoteFolderId, cancellationToken)
            : remoteEntries;
    }

    /// <summary>
    /// Decodes UTF-8 Base64 encoded words of the form "=?utf-8?B?...?=" anywhere in the name and
    /// trims the result. Any other encoded form is left as it is. Invalid Base64 returns false and
    /// the original name.
    /// </summary>
    private static bool TryDecodeMimeEncodedName(string value, out string decodedName)
    {
        decodedName = value;
        if (!value.Contains("=?", StringComparison.Ordinal) || !value.Contains("?=", StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            decodedName = Regex.Replace(
                value,
                @"=\?utf-8\?B\?([^?]+)\?=",
                match => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(match.Groups[1].Value)),
                RegexOptions.IgnoreCase);
            decodedName = decodedName.Trim();
            // Succeeds only if decoding produced a non-blank name that differs from the input.
            return !string.IsNullOrWhiteSpace(decodedName) && !string.Equals(decodedName, value, StringComparison.Ordinal);
        }
        catch
        {
            decodedName = value;
            return false;
        }
    }

    /// <summary>
    /// True for a folder whose name matches its parent's name, ignoring case. Top-level folders
    /// never match.
    /// </summary>
    private static bool IsSameNameRemoteFolderDuplicate(RemotePlaceholderEntry entry)
    {
        if (!entry.IsFolder || string.IsNullOrWhiteSpace(entry.ParentRelativePath))
        {
            return false;
        }

        return string.Equals(entry.FileName, Path.GetFileName(entry.ParentRelativePath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Permanently deletes remote items matching the ignore patterns and drops them from the
    /// listing. An item whose delete fails is logged and stays in the listing, so it still gets a
    /// placeholder on this pull.
    /// </summary>
    private async Task<IReadOnlyList<RemotePlaceholderEntry>> RemoveIgnoredRemoteArtifactsAsync(
        IReadOnlyList<RemotePlaceholderEntry> remoteEntries,
        CancellationToken cancellationToken)
    {
        RemotePlaceholderEntry[] ignoredEntries = remoteEntries
            .Where(entry => IsIgnoredSyncArtifact(entry.RelativePath))
            .ToArray();

        if (ignoredEntries.Length == 0)
        {
            return remoteEntries;
        }

        var removedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (RemotePlaceholderEntry entry in ignoredEntries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                await api.DeleteEntriesAsync(new[] { entry.Entry.Id }, permanentlyDelete: true, entry.Entry.WorkspaceId, cancellationToken);
                removedPaths.Add(entry.RelativePath);
                knownPlaceholders.TryRemove(entry.RelativePath, out _);
                Console.WriteLine("Ignoreret systemfil fjernet fra ZendeRa: " + entry.RelativePath);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Kunne ikke fjerne ignoreret systemfil fra ZendeRa: " + entry.RelativePath + ". " + ex.Message);
            }
        }

        return removedPaths.Count == 0
            ? remoteEntries
            : remoteEntries
                .Where(entry => !removedPaths.Contains(entry.RelativePath))
                .ToArray();
    }

    /// <summary>
    /// Deletes local files matching the ignore patterns anywhere under the root. Folders are not
    /// checked.
    /// </summary>
    private void RemoveIgnoredLocalArtifacts()
    {
        if (!Directory.Exists(config.SyncRootPath))
        {
            return;
        }

        foreach (string fullPath in Directory.EnumerateFiles(config.SyncRootPath, "*", SearchOption.AllDirectories))
        {
            string relativePath = GetRelativePath(fullPath);
            if (IsIgnoredSyncArtifact(relativePath))
            {
                TryDeleteIgnoredLocalArtifact(fullPath, relativePath);
            }
        }
    }

    private void RemoveEmptySameNameLocalDuplicateFolders()
    {
        if (!Directory.Exists(config.SyncRootPath))
        {
            return;
        }

        // Longest paths first, so an inner duplicate folder is removed before its outer one is
        // checked for emptiness.
        string[] directories = Directory
            .EnumerateDirectories(config.SyncRootPath, "*", SearchOption.AllDirectories)
            .OrderByDescending(path => path.Length)
            .ToArray();

        foreach (string fullPath in directories)
        {
            string relativePath = NormalizeRelativePath(GetRelativePath(fullPath));
            if (IsSameNameNestedFolderImport(fullPath, relativePath))
            {
                TryDeleteEmptyDuplicateNestedFolder(fullPath, relativePath);
            }
        }
    }

    /// <summary>
    /// Deletes local placeholders for entries that were known before the listing but are no longer
    /// remote. On the first pull only, it also deletes reparse points on disk that have no remote
    /// path. Every such delete is suppressed first, so the delete callback does not delete anything
    /// remotely.
    /// </summary>
    private void RemoveStalePlaceholders(IReadOnlyList<RemotePlaceholderEntry> remoteEntries, IReadOnlySet<string> knownBeforeListing)
    {
        HashSet<string> remotePaths = remoteEntries.Select(entry => entry.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        RemotePlaceholderEntry[] staleEntries = knownPlaceholders.Values
            .Where(entry => !remotePaths.Contains(entry.RelativePath) && knownBeforeListing.Contains(entry.RelativePath))
            .OrderByDescending(entry => entry.RelativePath.Count(character => character == '/'))
            .ThenByDescending(entry => entry.RelativePath.Length)
            .ToArray();

        // Suppression is recorded for all entries before any deletion starts. Each delete callback
        // then finds its mark by entry id or by path.
        foreach (RemotePlaceholderEntry entry in staleEntries)
        {
            SuppressedRemoteDeleteEntryIds[entry.Entry.Id] = DateTimeOffset.UtcNow;
            SuppressedRemoteDeletePaths[entry.RelativePath] = DateTimeOffset.UtcNow;
        }

        IReadOnlyList<string> staleLocalPaths = hasScannedLocalPlaceholders
            ? Array.Empty<string>()
            : FindLocalStalePlaceholderPaths(remotePaths);

        hasScannedLocalPlaceholders = true;
        foreach (string relativePath in staleLocalPaths)
        {
            SuppressedRemoteDeletePaths[relativePath] = DateTimeOffset.UtcNow;
        }

        foreach (RemotePlaceholderEntry entry in staleEntries)
        {
            string fullPath = Path.Combine(config.SyncRootPath, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                // The known entry is removed only after the local delete succeeds. A failed delete
                // leaves it known, and the next pull tries again.
                DeleteLocalPlaceholder(fullPath, entry.IsFolder);
                knownPlaceholders.TryRemove(entry.RelativePath, out _);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Kunne ikke fjerne lokal placeholder efter remote sletning: " + entry.RelativePath + ". " + ex.Message);
            }
        }

        foreach (string relativePath in staleLocalPaths)
        {
            string fullPath = Path.Combine(config.SyncRootPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                DeleteLocalPlaceholder(fullPath, Directory.Exists(fullPath));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Kunne ikke fjerne ukendt lokal placeholder efter remote sletning: " + relativePath + ". " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Same stale removal limited to the direct children of one parent path. Children are matched
    /// against the given listing and deleted longest path first, each suppressed before deletion.
    /// </summary>
    private void RemoveStaleDirectPlaceholders(string parentRelativePath, IReadOnlyList<RemotePlaceholderEntry> remoteEntries)
    {
        var remotePaths = remoteEntries.Select(entry => entry.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        RemotePlaceholderEntry[] staleEntries = knownPlaceholders.Values
            .Where(entry => string.Equals(entry.ParentRelativePath, parentRelativePath, StringComparison.OrdinalIgnoreCase))
            .Where(entry => !remotePaths.Contains(entry.RelativePath))
            .OrderByDescending(entry => entry.RelativePath.Length)
            .ToArray();

        foreach (RemotePlaceholderEntry entry in staleEntries)
        {
            SuppressedRemoteDeleteEntryIds[entry.Entry.Id] = DateTimeOffset.UtcNow;
            SuppressedRemoteDeletePaths[entry.RelativePath] = DateTimeOffset.UtcNow;

            string fullPath = Path.Combine(config.SyncRootPath, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                DeleteLocalPlaceholder(fullPath, entry.IsFolder);
                knownPlaceholders.TryRemove(entry.RelativePath, out _);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Kunne ikke fjerne lokal placeholder efter remote sletning: " + entry.RelativePath + ". " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Finds reparse points under the root whose relative path is not in the remote listing,
    /// deepest first, for the first-pull cleanup of placeholders left from an earlier run.
    /// </summary>
    private IReadOnlyList<string> FindLocalStalePlaceholderPaths(IReadOnlySet<string> remotePaths)
    {
        if (!Directory.Exists(config.SyncRootPath))
        {
            return Array.Empty<string>();
        }

        IEnumerable<string> localPaths = Directory.EnumerateFileSystemEntries(config.SyncRootPath, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(config.SyncRootPath, path).Replace('\\', '/'))
            .Where(relativePath => !remotePaths.Contains(relativePath))
            .Where(relativePath => IsReparsePoint(Path.Combine(config.SyncRootPath, relativePath.Replace('/', Path.DirectorySeparatorChar))));

        return localPaths
            .OrderByDescending(relativePath => relativePath.Count(character => character == '/'))
            .ThenByDescending(relativePath => relativePath.Length)
            .ToArray();
    }

    /// <summary>
    /// Checks the file case first, then the directory case. A path that exists as neither returns
    /// false.
    /// </summary>
    private static bool IsReparsePoint(string path)
    {
        if (File.Exists(path))
        {
            return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }

        return Directory.Exists(path)
            && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
    }

    /// <summary>
    /// Matches a path against the configured ignore patterns. When none are configured,
    /// "desktop.ini", "Thumbs.db" and ".DS_Store" are used.
    /// </summary>
    private bool IsIgnoredSyncArtifact(string relativePath)
    {
        string normalizedRelativePath = NormalizeRelativePath(relativePath);
        string fileName = Path.GetFileName(normalizedRelativePath);
        string[] ignoredPatterns = config.IgnoredPatterns.Length > 0
            ? config.IgnoredPatterns
            : new[] { "desktop.ini", "Thumbs.db", ".DS_Store" };

        return ignoredPatterns.Any(pattern => MatchesIgnorePattern(normalizedRelativePath, fileName, pattern));
    }

    private static bool MatchesIgnorePattern(string relativePath, string fileName, string pattern)
    {
        string normalizedPattern = NormalizeRelativePath(pattern.Trim());
        if (string.IsNullOrWhiteSpace(normalizedPattern))
        {
            return false;
        }

        if (normalizedPattern.EndsWith("/**", StringComparison.Ordinal))
        {
            string folderPath = normalizedPattern[..^3].TrimEnd('/');
            return string.Equals(relativePath, folderPath, StringComparison.OrdinalIgnoreCase)
                || relativePath.StartsWith(folderPath + "/", StringComparison.OrdinalIgnoreCase);
        }

        string value = normalizedPattern.Contains('/') ? relativePath : fileName;
        return WildcardMatch(value, normalizedPattern);
    }

    /// <summary>
    /// Turns a glob into an anchored, case-insensitive regex. `*` matches any run of characters and
    /// `?` matches one, so "*.log" becomes "^.*\.log$". Everything else is escaped and matched
    /// literally.
    /// </summary>
    private static bool WildcardMatch(string value, string pattern)
    {
        string regex = "^" + Regex.Escape(pattern)
            .Replace(@"\*", ".*", StringComparison.Ordinal)
            .Replace(@"\?", ".", StringComparison.Ordinal) + "$";

        return Regex.IsMatch(value, regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    private bool IsLocallyHidden(string relativePath)
    {
        string normalizedRelativePath = NormalizeRelativePath(relativePath);
        // Matches the hidden path itself or anything below it. The added "/" keeps "Docs" from
        // hiding "Docs2".
        return locallyHiddenCloudPaths.Keys.Any(hiddenPath =>
            string.Equals(normalizedRelativePath, hiddenPath, StringComparison.OrdinalIgnoreCase)
            || normalizedRelativePath.StartsWith(hiddenPath + "/", StringComparison.OrdinalIgnoreCase));
    }

    private void TryDeleteIgnoredLocalArtifact(string fullPath, string relativePath)
    {
        string normalizedRelativePath = NormalizeRelativePath(relativePath);
        MarkProviderManagedPath(normalizedRelativePath);
        try
        {
            if (!File.Exists(fullPath))
            {
                return;
            }

            // Attributes are reset first, because read-only, hidden or system attributes on such
            // files would make the delete fail.
            File.SetAttributes(fullPath, FileAttributes.Normal);
            File.Delete(fullPath);
            knownPlaceholders.TryRemove(normalizedRelativePath, out _);
            Console.WriteLine("Ignoreret systemfil fjernet lokalt: " + normalizedRelativePath);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Kunne ikke fjerne ignoreret systemfil lokalt: " + normalizedRelativePath + ". " + ex.Message);
        }
        finally
        {
            ReleaseProviderManagedPathLater(normalizedRelativePath);
        }
    }

    /// <summary>
    /// Marks a path as being changed by the host itself, so watcher events, rename handling and the
    /// delete callback leave it alone.
    /// </summary>
    private void MarkProviderManagedPath(string relativePath)
    {
        providerManagedLocalPaths[NormalizeRelativePath(relativePath)] = 0;
    }

    /// <summary>
    /// Releases the mark 5 seconds later instead of at once, so watcher events and callbacks that
    /// arrive after the host's own change are still ignored.
    /// </summary>
    private void ReleaseProviderManagedPathLater(string relativePath)
    {
        string normalizedRelativePath = NormalizeRelativePath(relativePath);
        _ = Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(
            _ => providerManagedLocalPaths.TryRemove(normalizedRelativePath, out byte _),
            TaskScheduler.Default);
    }

    private string GetRelativePath(string fullPath)
    {
        return NormalizeRelativePath(Path.GetRelativePath(config.SyncRootPath, fullPath));
    }

    /// <summary>
    /// Converts backslashes to "/" and trims leading and trailing slashes, so "\\a\\b\\" becomes
    /// "a/b". All map keys use this form.
    /// </summary>
    private static string NormalizeRelativePath(string value)
    {
        return value.Replace('\\', '/').Trim('/');
    }

    /// <summary>
    /// Folders are deleted recursively. A missing path is not an error.
    /// </summary>
    private static void DeleteLocalPlaceholder(string fullPath, bool isFolder)
    {
        if (isFolder)
        {
            if (Directory.Exists(fullPath))
            {
                Directory.Delete(fullPath, recursive: true);
            }

            return;
        }

        if (File.Exists(fullPath))
        {
            File.Delete(fullPath);
        }
    }

    /// <summary>
    /// Creates one placeholder from the remote entry, marked in sync, inside its parent folder. It
    /// returns without creating anything when the parent does not exist locally yet. A failed
    /// create is logged and skipped.
    /// </summary>
    private unsafe void CreatePlaceholder(RemotePlaceholderEntry entry, string fullPath)
    {
        string parentPath = string.IsNullOrWhiteSpace(entry.ParentRelativePath)
            ? config.SyncRootPath
            : Path.Combine(config.SyncRootPath, entry.ParentRelativePath.Replace('/', Path.DirectorySeparatorChar));

        if (!Directory.Exists(parentPath))
        {
            return;
        }

        CF_FS_METADATA metadata = CloudFilterHelpers.BuildMetadata(entry);
        CF_PLACEHOLDER_CREATE_FLAGS createFlags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC;
        if (entry.IsFolder)
        {
            // Folder placeholders do not request on-demand population, because pulls create their
            // children directly.
            createFlags |= CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION;
        }

        byte[] identity = CloudFilterHelpers.BuildIdentityBytes(entry);
        fixed (char* fileNamePointer = entry.FileName)
        fixed (byte* identityPointer = identity)
        {
            CF_PLACEHOLDER_CREATE_INFO info = new()
            {
                RelativeFileName = fileNamePointer,
                FsMetadata = metadata,
                FileIdentity = identity.Length == 0 ? null : identityPointer,
                FileIdentityLength = checked((uint)identity.Length),
                Flags = createFlags
            };

            // `CfCreatePlaceholders` takes an array of create infos. One element is passed on the
            // stack while the name and identity stay pinned.
            Span<CF_PLACEHOLDER_CREATE_INFO> infoSpan = stackalloc[] { info };
            uint processed = 0;
            HRESULT result = PInvoke.CfCreatePlaceholders(parentPath, infoSpan, CF_CREATE_FLAGS.CF_CREATE_FLAG_NONE, &processed);

            if (result.Failed)
            {
                Console.Error.WriteLine($"Placeholder sprang over for {entry.RelativePath}: {result}");
                return;
            }
        }

        // The new placeholder gets the same unpin, in-sync and dehydrate treatment as one found on
        // a pull.
        EnsureCloudState(fullPath, entry.IsFolder);
    }

    /// <summary>
    /// Unpins a path (recursively for folders) and marks it in sync. Files are also dehydrated
    /// unless they were hydrated within `OpenFileDehydrateDelay`. The shell is notified afterwards.
    /// Errors are logged and never thrown.
    /// </summary>
    private static void EnsureCloudState(string path, bool isDirectory)
    {
        try
        {
            using SafeFileHandle handle = OpenCloudHandle(path, isDirectory);
            SetPinState(handle, path, isDirectory, CF_PIN_STATE.CF_PIN_STATE_UNPINNED);
            SetInSyncState(handle, path);
            if (!isDirectory && CanDehydrateFile(path))
            {
                DehydratePlaceholder(handle, path);
                // Marked in sync again after dehydration, so the placeholder shows as in sync once
                // its data is freed.
                SetInSyncState(handle, path);
            }

            ShellIntegrationRegistrar.NotifyPathUpdated(path, isDirectory);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Kunne ikke markere som kun online/i sync: " + path + ". " + ex.Message);
        }
    }

    /// <summary>
    /// Used after a successful hydration. The file is unpinned and marked in sync but not
    /// dehydrated, and its open time is recorded so pulls within the next two minutes leave its
    /// data in place.
    /// </summary>
    private static void EnsureOpenFileState(string path)
    {
        try
        {
            RememberOpenFile(path);
            using SafeFileHandle handle = OpenCloudHandle(path, isDirectory: false);
            SetPinState(handle, path, isDirectory: false, CF_PIN_STATE.CF_PIN_STATE_UNPINNED);
            SetInSyncState(handle, path);
            ShellIntegrationRegistrar.NotifyPathUpdated(path, isDirectory: false);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Kunne ikke markere aabnet fil som i sync: " + path + ". " + ex.Message);
        }
    }

    private static void RememberOpenFile(string path)
    {
        RecentlyOpenedFiles[path] = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// A file never recorded, or recorded at least two minutes ago, may be dehydrated, and the
    /// stale record is dropped. For example, a file hydrated 30 seconds ago returns false, and one
    /// hydrated 3 minutes ago returns true.
    /// </summary>
    private static bool CanDehydrateFile(string path)
    {
        if (!RecentlyOpenedFiles.TryGetValue(path, out DateTimeOffset openedAt))
        {
            return true;
        }

        if (DateTimeOffset.UtcNow - openedAt < OpenFileDehydrateDelay)
        {
            return false;
        }

        RecentlyOpenedFiles.TryRemove(path, out _);
        return true;
    }

    private static unsafe void SetPinState(SafeFileHandle handle, string path, bool isDirectory, CF_PIN_STATE pinState)
    {
        // Folders recurse so their children share the pin state.
        CF_SET_PIN_FLAGS flags = isDirectory ? CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_RECURSE : CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE;
        CloudFilterHelpers.ThrowOnFailure(PInvoke.CfSetPinState(handle, pinState, flags, null), "Kunne ikke saette pin-state: " + path);
    }

    private static unsafe void SetInSyncState(SafeFileHandle handle, string path)
    {
        CloudFilterHelpers.ThrowOnFailure(
            PInvoke.CfSetInSyncState(handle, CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC, CF_SET_IN_SYNC_FLAGS.CF_SET_IN_SYNC_FLAG_NONE, null),
            "Kunne ikke markere som i sync: " + path);
    }

    private static unsafe void DehydratePlaceholder(SafeFileHandle handle, string path)
    {
        CloudFilterHelpers.ThrowOnFailure(
            PInvoke.CfDehydratePlaceholder(handle, 0, -1, CF_DEHYDRATE_FLAGS.CF_DEHYDRATE_FLAG_NONE, null),
            "Kunne ikke frigoere lokal data: " + path);
    }

    private static void EnsureRemoteOnlyState(string path)
    {
        try
        {
            bool isDirectory = Directory.Exists(path);
            SetPinState(path, isDirectory, CF_PIN_STATE.CF_PIN_STATE_UNPINNED);
            ShellIntegrationRegistrar.NotifyPathUpdated(path, isDirectory);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Kunne ikke markere som kun online: " + path + ". " + ex.Message);
        }
    }

    /// <summary>
    /// Path-based variant that opens its own handle. Unlike the handle-based overload it never
    /// recurses into folders.
    /// </summary>
    private static unsafe void SetPinState(string path, bool isDirectory, CF_PIN_STATE pinState)
    {
        using SafeFileHandle handle = isDirectory ? OpenDirectoryHandle(path) : File.OpenHandle(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        CloudFilterHelpers.ThrowOnFailure(
            PInvoke.CfSetPinState(handle, pinState, CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE, null),
            "Kunne ikke sætte pin-state: " + path);
    }

    /// <summary>
    /// Marks a single path in sync with its own handle and notifies the shell. Errors are logged.
    /// </summary>
    private static unsafe void EnsurePathInSyncState(string path, bool isDirectory)
    {
        try
        {
            using SafeFileHandle handle = isDirectory ? OpenDirectoryHandle(path) : File.OpenHandle(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
            CloudFilterHelpers.ThrowOnFailure(
                PInvoke.CfSetInSyncState(handle, CF_IN_SYNC_STATE.CF_IN_SYNC_STATE_IN_SYNC, CF_SET_IN_SYNC_FLAGS.CF_SET_IN_SYNC_FLAG_NONE, null),
                "Kunne ikke markere som i sync: " + path);
            ShellIntegrationRegistrar.NotifyPathUpdated(path, isDirectory);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Kunne ikke markere sti som i sync: " + path + ". " + ex.Message);
        }
    }

    /// <summary>
    /// Serves a fetch-data callback. The remote file id and relative path are read from the
    /// placeholder identity, the requested range is downloaded, and each chunk is written with a
    /// `TRANSFER_DATA` operation. If anything fails, a failing status is sent so the reading
    /// process gets an error instead of waiting.
    /// </summary>
    private unsafe void HandleFetchData(CF_CALLBACK_INFO* callbackInfo, CF_CALLBACK_PARAMETERS* callbackParameters)
    {
        // A copy of the callback info is taken for the chunk callback, which builds an operation
        // info for each write.
        CF_CALLBACK_INFO callbackInfoValue = *callbackInfo;
        FileIdentityPayload? payload = null;
        string transferId = "";
        string transferName = "";

        try
        {
            payload = CloudFilterHelpers.ParseIdentity(callbackInfo->FileIdentity, callbackInfo->FileIdentityLength);
            // Marked so watcher events caused by the hydration writes do not queue an upload.
            MarkProviderManagedPath(payload.RelativePath);
            string fullPath = Path.Combine(
                config.SyncRootPath,
                payload.RelativePath.Replace('/', Path.DirectorySeparatorChar));

            transferId = $"download:{payload.EntryId}";
            transferName = Path.GetFileName(payload.RelativePath);
            long? expectedBytes = knownPlaceholders.TryGetValue(payload.RelativePath, out RemotePlaceholderEntry? knownPlaceholder)
                ? knownPlaceholder.Entry.FileSize
                : null;

            ProviderStatusEvents.Transfer("start", "download", transferId, transferName, payload.RelativePath, 0, expectedBytes);

            // Negative offsets or lengths are clamped to 0 before the range download.
            long requiredOffset = callbackParameters->Anonymous.FetchData.RequiredFileOffset;
            long requestedLength = callbackParameters->Anonymous.FetchData.RequiredLength;
            if (requiredOffset < 0)
            {
                requiredOffset = 0;
            }

            if (requestedLength < 0)
            {
                requestedLength = 0;
            }

            // Blocks the callback thread until the range is written. The callback must answer
            // before the waiting reader can continue.
            long writtenBytes = api.DownloadFileRangeAsync(
                    payload.EntryId,
                    requiredOffset,
                    requestedLength,
                    expectedBytes,
                    onChunk: (buffer, bufferOffset, byteCount, fileOffset) =>
                    {
                        unsafe
                        {
                            fixed (byte* bufferPointer = buffer)
                            {
                                CF_OPERATION_INFO operationInfo = CloudFilterHelpers.BuildOperationInfo(callbackInfoValue, CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA);
                                CF_OPERATION_PARAMETERS operation = CloudFilterHelpers.BuildTransferDataOperation(
                                    bufferPointer + bufferOffset,
                                    fileOffset,
                                    byteCount,
                                    new NTSTATUS(NtStatusSuccess));

                                CloudFilterHelpers.ThrowOnFailure(PInvoke.CfExecute(in operationInfo, ref operation), "Hydrering fejlede for " + payload.RelativePath);
                            }
                        }
                    },
                    onProgress: (bytesDone, bytesTotal) => ProviderStatusEvents.Transfer("progress", "download", transferId, transferName, payload.RelativePath, bytesDone, bytesTotal ?? expectedBytes),
                    CancellationToken.None)
                .GetAwaiter()
                .GetResult();

            // A short read fails only when it also ends before the known file size. For example, a
            // 1000-byte file requested as 4096 bytes from offset 0 and returning 1000 bytes is
            // complete.
            if (requestedLength > 0 && writtenBytes < requestedLength && (!expectedBytes.HasValue || requiredOffset + writtenBytes < expectedBytes.Value))
            {
                throw new EndOfStreamException($"ZendeRa returnerede kun {writtenBytes} byte for {payload.RelativePath}.");
            }

            // The just-hydrated file is recorded as open, so the next pull does not dehydrate it
            // straight away.
            EnsureOpenFileState(fullPath);
            ProviderStatusEvents.Transfer("complete", "download", transferId, transferName, payload.RelativePath, expectedBytes ?? requiredOffset + writtenBytes, expectedBytes ?? requiredOffset + writtenBytes);
        }
        catch (Exception ex)
        {
            if (payload is not null)
            {
                ProviderStatusEvents.Transfer("error", "download", string.IsNullOrWhiteSpace(transferId) ? $"download:{payload.EntryId}" : transferId, string.IsNullOrWhiteSpace(transferName) ? Path.GetFileName(payload.RelativePath) : transferName, payload.RelativePath, null, null, ex.Message);
            }

            Console.Error.WriteLine("Hydrering fejlede: " + ex.Message);
            unsafe
            {
                CF_OPERATION_INFO operationInfo = CloudFilterHelpers.BuildOperationInfo(callbackInfoValue, CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA);
                // Reporting failure with zero bytes completes the fetch with an error for the
                // waiting process.
                CF_OPERATION_PARAMETERS operation = CloudFilterHelpers.BuildTransferDataOperation(null, 0, 0, new NTSTATUS(NtStatusUnsuccessful));
                PInvoke.CfExecute(in operationInfo, ref operation);
            }
        }
        finally
        {
            if (payload is not null)
            {
                ReleaseProviderManagedPathLater(payload.RelativePath);
            }
        }
    }

    /// <summary>
    /// Static entry point registered with the Cloud Filter API. Does nothing when no host is
    /// running.
    /// </summary>
    private static unsafe void OnFetchData(CF_CALLBACK_INFO* callbackInfo, CF_CALLBACK_PARAMETERS* callbackParameters)
    {
        current?.HandleFetchData(callbackInfo, callbackParameters);
    }

    /// <summary>
    /// Only logs the cancelled range. An ongoing download is not stopped by this callback.
    /// </summary>
    private static unsafe void OnCancelFetchData(CF_CALLBACK_INFO* callbackInfo, CF_CALLBACK_PARAMETERS* callbackParameters)
    {
        long length = callbackParameters->Anonymous.Cancel.Anonymous.FetchData.Length;
        long offset = callbackParameters->Anonymous.Cancel.Anonymous.FetchData.FileOffset;
        Console.WriteLine($"Hydrering annulleret for {callbackInfo->NormalizedPath} ved offset {offset} længde {length}.");
    }

    /// <summary>
    /// Every dehydration request is approved. A failure status is sent only when the approval
    /// itself throws.
    /// </summary>
    private unsafe void HandleDehydrate(CF_CALLBACK_INFO* callbackInfo)
    {
        try
        {
            AckDehydrate(callbackInfo, new NTSTATUS(NtStatusSuccess));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Kunne ikke godkende frigoer lokal plads: " + ex.Message);
            try
            {
                AckDehydrate(callbackInfo, new NTSTATUS(NtStatusUnsuccessful));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Acknowledges a dehydration, echoing the file identity from the callback.
    /// </summary>
    private static unsafe void AckDehydrate(CF_CALLBACK_INFO* callbackInfo, NTSTATUS status)
    {
        CF_OPERATION_INFO operationInfo = CloudFilterHelpers.BuildOperationInfo(*callbackInfo, CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DEHYDRATE);
        CF_OPERATION_PARAMETERS operation = CloudFilterHelpers.BuildAckDehydrateOperation(
            callbackInfo->FileIdentity,
            callbackInfo->FileIdentityLength,
            status);

        CloudFilterHelpers.ThrowOnFailure(PInvoke.CfExecute(in operationInfo, ref operation), "Kunne ikke svare paa frigoer lokal plads");
    }

    private static unsafe void OnNotifyDehydrate(CF_CALLBACK_INFO* callbackInfo, CF_CALLBACK_PARAMETERS* callbackParameters)
    {
        current?.HandleDehydrate(callbackInfo);
    }

    private static unsafe void OnNotifyDehydrateCompletion(CF_CALLBACK_INFO* callbackInfo, CF_CALLBACK_PARAMETERS* callbackParameters)
    {
        Console.WriteLine($"Lokal data frigjort for {callbackInfo->NormalizedPath}.");
    }

    /// <summary>
    /// Handles a local delete of a placeholder. Undeletes, paths the host is changing, and deletes
    /// it recently suppressed leave remote data alone. Other deletes either trash the remote entry
    /// or hide the path locally, depending on configuration. The delete is always acknowledged with
    /// success unless the handling throws.
    /// </summary>
    private unsafe void HandleDelete(CF_CALLBACK_INFO* callbackInfo, CF_CALLBACK_PARAMETERS* callbackParameters)
    {
        try
        {
            CF_CALLBACK_DELETE_FLAGS flags = callbackParameters->Anonymous.Delete.Flags;
            if ((flags & CF_CALLBACK_DELETE_FLAGS.CF_CALLBACK_DELETE_FLAG_IS_UNDELETE) == 0)
            {
                FileIdentityPayload payload = CloudFilterHelpers.ParseIdentity(callbackInfo->FileIdentity, callbackInfo->FileIdentityLength);
                if (!providerManagedLocalPaths.ContainsKey(payload.RelativePath)
                    && !TakeSuppressedRemoteDelete(payload.EntryId, payload.RelativePath))
                {
                    if (config.DeleteFromCloudOnLocalDelete)
                    {
                        try
                        {
                            // Blocks until the remote trash call ends. A failure is logged and the
                            // local delete still goes ahead.
                            api.DeleteEntriesAsync(new[] { payload.EntryId }, permanentlyDelete: false, payload.WorkspaceId, CancellationToken.None).GetAwaiter().GetResult();
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine("Cloud-sletning fejlede og synkroniseres igen senere: " + payload.RelativePath + ". " + ex.Message);
                        }
                    }
                    else
                    {
                        // A hidden path leaves this set only when a local item is uploaded or
                        // renamed to it. Until then the entry and everything below it stays out
                        // of local sync.
                        locallyHiddenCloudPaths[payload.RelativePath] = 0;
                        Console.WriteLine("Lokal sletning uden cloud-sletning: " + payload.RelativePath);
                    }

                    // Forgotten in both cases. When the remote item survives, the next pull
                    // recreates the placeholder unless the path is hidden.
                    knownPlaceholders.TryRemove(payload.RelativePath, out _);
                }
            }

            // The local delete proceeds only after this success acknowledgement is sent.
            AckDelete(callbackInfo, new NTSTATUS(NtStatusSuccess));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Sletning blev afvist: " + ex.Message);
            try
            {
                AckDelete(callbackInfo, new NTSTATUS(NtStatusUnsuccessful));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Consumes a suppression by entry id, else by path. When the id matches, the path mark stays
    /// until cleanup expires it.
    /// </summary>
    private static bool TakeSuppressedRemoteDelete(int entryId, string relativePath)
    {
        return TryTakeSuppressedDelete(SuppressedRemoteDeleteEntryIds, entryId)
            || TryTakeSuppressedDelete(SuppressedRemoteDeletePaths, relativePath);
    }

    /// <summary>
    /// Each suppression is single-use: it is removed when looked up, and it counts only if it is at
    /// most `SuppressedDeleteLifetime` old.
    /// </summary>
    private static bool TryTakeSuppressedDelete<TKey>(ConcurrentDictionary<TKey, DateTimeOffset> suppressedDeletes, TKey key)
        where TKey : notnull
    {
        if (!suppressedDeletes.TryRemove(key, out DateTimeOffset suppressedAt))
        {
            return false;
        }

        return DateTimeOffset.UtcNow - suppressedAt <= SuppressedDeleteLifetime;
    }

    /// <summary>
    /// Drops suppressions older than the lifetime whose delete callback never came.
    /// </summary>
    private static void CleanupSuppressedDeletes()
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        foreach (KeyValuePair<int, DateTimeOffset> suppressed in SuppressedRemoteDeleteEntryIds)
        {
            if (now - suppressed.Value > SuppressedDeleteLifetime)
            {
                SuppressedRemoteDeleteEntryIds.TryRemove(suppressed.Key, out _);
            }
        }

        foreach (KeyValuePair<string, DateTimeOffset> suppressed in SuppressedRemoteDeletePaths)
        {
            if (now - suppressed.Value > SuppressedDeleteLifetime)
            {
                SuppressedRemoteDeletePaths.TryRemove(suppressed.Key, out _);
            }
        }
    }

    private static unsafe void AckDelete(CF_CALLBACK_INFO* callbackInfo, NTSTATUS status)
    {
        CF_OPERATION_INFO operationInfo = CloudFilterHelpers.BuildOperationInfo(*callbackInfo, CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DELETE);
        CF_OPERATION_PARAMETERS operation = CloudFilterHelpers.BuildAckDeleteOperation(status);
        CloudFilterHelpers.ThrowOnFailure(PInvoke.CfExecute(in operationInfo, ref operation), "Kunne ikke svare paa sletning");
    }

    private static unsafe void OnNotifyDelete(CF_CALLBACK_INFO* callbackInfo, CF_CALLBACK_PARAMETERS* callbackParameters)
    {
        current?.HandleDelete(callbackInfo, callbackParameters);
    }

    private static unsafe void OnNotifyDeleteCompletion(CF_CALLBACK_INFO* callbackInfo, CF_CALLBACK_PARAMETERS* callbackParameters)
    {
        Console.WriteLine($"Lokal placeholder slettet for {callbackInfo->NormalizedPath}.");
    }

    private static unsafe void IgnoreCallback(CF_CALLBACK_INFO* callbackInfo, CF_CALLBACK_PARAMETERS* callbackParameters)
    {
    }

    /// <summary>
    /// Picks a file or directory handle. Both open the reparse point itself rather than what it
    /// points to.
    /// </summary>
    private static SafeFileHandle OpenCloudHandle(string path, bool isDirectory)
    {
        if (!isDirectory)
        {
            return OpenFileHandle(path);
        }

        return OpenDirectoryHandle(path);
    }

    /// <summary>
    /// Opens the placeholder with cloud-operation access and full sharing, without following the
    /// reparse point. An invalid handle throws using the last Win32 error.
    /// </summary>
    private static SafeFileHandle OpenFileHandle(string path)
    {
        SafeFileHandle handle = CreateFileW(
            path,
            FileCloudOperationAccess,
            FileShareAll,
            System.IntPtr.Zero,
            OpenExisting,
            FileFlagOpenReparsePoint,
            System.IntPtr.Zero);

        if (handle.IsInvalid)
        {
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        return handle;
    }

    /// <summary>
    /// Backup semantics are required by `CreateFileW` to open a directory handle.
    /// </summary>
    private static SafeFileHandle OpenDirectoryHandle(string path)
    {
        SafeFileHandle handle = CreateFileW(
            path,
            FileCloudOperationAccess,
            FileShareAll,
            System.IntPtr.Zero,
            OpenExisting,
            FileFlagBackupSemantics | FileFlagOpenReparsePoint,
            System.IntPtr.Zero);

        if (handle.IsInvalid)
        {
            Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
        }

        return handle;
    }

    /// <summary>
    /// `SetLastError` lets `GetHRForLastWin32Error` report why the open failed.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        nint lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        nint hTemplateFile);

    /// <summary>
    /// Holds the callback delegates in static readonly fields, which keep them reachable for as
    /// long as native code may call through the registration table.
    /// </summary>
    private static class CallbackRegistrationState
    {
        internal static readonly unsafe CF_CALLBACK FetchDataCallback = OnFetchData;
        internal static readonly unsafe CF_CALLBACK CancelFetchDataCallback = OnCancelFetchData;
        internal static readonly unsafe CF_CALLBACK DehydrateCallback = OnNotifyDehydrate;
        internal static readonly unsafe CF_CALLBACK DehydrateCompletionCallback = OnNotifyDehydrateCompletion;
        internal static readonly unsafe CF_CALLBACK DeleteCallback = OnNotifyDelete;
        internal static readonly unsafe CF_CALLBACK DeleteCompletionCallback = OnNotifyDeleteCompletion;
        internal static readonly unsafe CF_CALLBACK TerminalCallback = IgnoreCallback;

        /// <summary>
        /// Table passed to `CfConnectSyncRoot`. Fetch data, its cancellation, dehydration and
        /// deletion each get a handler. The final NONE entry marks the end of the table, as the
        /// Cloud Filter API expects.
        /// </summary>
        internal static readonly CF_CALLBACK_REGISTRATION[] CallbackTable =
        {
            new()
            {
                Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA,
                Callback = FetchDataCallback
            },
            new()
            {
                Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA,
                Callback = CancelFetchDataCallback
            },
            new()
            {
                Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE,
                Callback = DehydrateCallback
            },
            new()
            {
                Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DEHYDRATE_COMPLETION,
                Callback = DehydrateCompletionCallback
            },
            new()
            {
                Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DELETE,
                Callback = DeleteCallback
            },
            new()
            {
                Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DELETE_COMPLETION,
                Callback = DeleteCompletionCallback
            },
            new()
            {
                Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NONE,
                Callback = TerminalCallback
            }
        };
    }
}
