/*
 * Registers and removes the Explorer integration for one sync root: a SyncRootManager entry under
 * HKLM, a per-user namespace CLSID that pins a shell folder targeting the sync root path, and an
 * optional thumbnail provider COM class. Register resolves the user SID and icon first, then
 * writes these three areas in that order and broadcasts an association change so Explorer rereads
 * them. Unregister deletes the same fixed keys and broadcasts again. Sync root and namespace keys
 * go into both the 64-bit and 32-bit registry views, while thumbnail keys go only into the 64-bit
 * view. NotifyPathUpdated refreshes a single item and its parent folder in the shell.
 */
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VirtualFiles.Cloud;

internal static class ShellIntegrationRegistrar
{
	/// <summary>
	/// Register and removal both build the key path from this name, so changing it leaves entries
	/// written under the old name in place.
	/// </summary>
	private const string SyncRootRegistryKeyName = "ZendeRa.0";
	private const string DisplayName = "ZendeRa Virtual";
	private const string FallbackIconResource = "%SystemRoot%\\system32\\imageres.dll,-1043";
	private const int SyncRootFlags = 34;
	private const int SortOrderIndex = 66;
	private const int InitPropertyBagAttributes = 17;
	private const int ShellFolderValueFlags = 40;
	/// <summary>
	/// unchecked is required because 0xF080004D exceeds int.MaxValue; the same bit pattern is
	/// stored as a DWORD.
	/// </summary>
	private const int ShellFolderAttributes = unchecked((int)0xF080004D);
	private const string NamespaceClsid = "{2D54D0F3-683A-44CA-B904-FF766BC9C967}";
	private const string ShellFolderInstanceClsid = "{0E5AAE11-A475-4C5B-AB00-C66DE400274E}";
	private const string ThumbnailProviderClsid = ComIds.ThumbnailProviderClsidWithBraces;
	private const string ThumbnailProviderAppId = "{E4F8948A-A91D-48F1-9A2C-32D86A8FCF64}";
	private const string ThumbnailProviderName = "ZendeRa Thumbnail Provider";
	private const string ThumbnailProviderAppName = "ZendeRa Thumbnail Shell Extension";
	private const int ShcneUpdatedir = 0x00001000;
	private const int ShcneUpdateitem = 0x00002000;
	private const int ShcneAssocChanged = 0x08000000;
	private const uint ShcnfPathW = 0x00000005;
	/// <summary>
	/// SHCNF_PATHW combined with SHCNF_FLUSH, so the call returns only after the shell has
	/// processed the notification.
	/// </summary>
	private const uint ShcnfPathWFlush = 0x00001005;
	/// <summary>
	/// Sync root and namespace keys are written to and deleted from each view in turn.
	/// </summary>
	private static readonly RegistryView[] RegistryViews =
	[
		RegistryView.Registry64,
		RegistryView.Registry32
	];

	/// <summary>
	/// Strings are marshaled as UTF-16, matching the SHCNF_PATHW flag used with path arguments.
	/// </summary>
	[DllImport("shell32.dll", EntryPoint = "SHChangeNotify")]
	private static extern void SHChangeNotify(
		int wEventId,
		uint uFlags,
		[MarshalAs(UnmanagedType.LPWStr)] string? dwItem1,
		[MarshalAs(UnmanagedType.LPWStr)] string? dwItem2
	);

	/// <summary>
	/// A blank path or unreadable SID throws before any registry write; a later step that throws
	/// does not undo the keys already written.
	/// </summary>
	public static void Register(string syncRootPath, string thumbnailProviderComHostPath, string? shellIconPath)
	{
		if (string.IsNullOrWhiteSpace(syncRootPath))
		{
			throw new InvalidOperationException("Sync root path mangler til Shell-registrering.");
		}

		var sid = GetCurrentUserSid();
		var iconResource = ResolveIconResource(shellIconPath);
		RegisterSyncRootManager(syncRootPath, sid, thumbnailProviderComHostPath, iconResource);
		RegisterNamespaceClsid(syncRootPath, iconResource);
		RegisterThumbnailProviderClsid(thumbnailProviderComHostPath);
		NotifyShell();
	}

	/// <summary>
	/// Every deletion passes false for throwOnMissingSubKey or throwOnMissingValue, so this runs
	/// cleanly when nothing is registered.
	/// </summary>
	public static void Unregister()
	{
		RemoveSyncRootManager();
		RemoveNamespaceClsid();
		RemoveThumbnailProviderClsid();
		NotifyShell();
	}

	/// <summary>
	/// A blank path is ignored. For file "C:\Sync\docs\a.txt" it flushes an item update, then
	/// queues a directory update for "C:\Sync\docs"; a drive root has no parent, so only the first
	/// call runs.
	/// </summary>
	public static void NotifyPathUpdated(string? path, bool isDirectory)
	{
		if (string.IsNullOrWhiteSpace(path))
		{
			return;
		}

		SHChangeNotify(
			isDirectory ? ShcneUpdatedir : ShcneUpdateitem,
			ShcnfPathWFlush,
			path,
			null);

		var parentPath = Path.GetDirectoryName(path);
		if (!string.IsNullOrWhiteSpace(parentPath))
		{
			SHChangeNotify(ShcneUpdatedir, ShcnfPathW, parentPath, null);
		}
	}

	/// <summary>
	/// Per view, it throws if the SyncRootManager or UserSyncRoots key cannot be created, and
	/// records this user's SID mapped to the sync root path.
	/// </summary>
	private static void RegisterSyncRootManager(
		string syncRootPath,
		string sid,
		string thumbnailProviderComHostPath,
		string iconResource
	)
	{
		foreach (var registryView in RegistryViews)
		{
			using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
			using var syncRootManager = localMachine.CreateSubKey(
				$"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\SyncRootManager\\{SyncRootRegistryKeyName}",
				true
			)
				?? throw new InvalidOperationException("Kunne ikke oprette SyncRootManager-nøgle.");

			syncRootManager.SetValue("NamespaceCLSID", NamespaceClsid, RegistryValueKind.String);
			syncRootManager.SetValue("DisplayNameResource", DisplayName, RegistryValueKind.String);
			syncRootManager.SetValue("IconResource", iconResource, RegistryValueKind.ExpandString);
			syncRootManager.SetValue("Flags", SyncRootFlags, RegistryValueKind.DWord);
			// The provider CLSID is listed only when the COM host file exists; otherwise any value
			// left by an earlier Register call is deleted.
			if (IsUsableThumbnailProvider(thumbnailProviderComHostPath))
			{
				syncRootManager.SetValue("ThumbnailProvider", ThumbnailProviderClsid, RegistryValueKind.String);
			}
			else
			{
				syncRootManager.DeleteValue("ThumbnailProvider", false);
			}
			// CustomStates is only created empty; the null-conditional covers a null return from
			// CreateSubKey.
			syncRootManager.CreateSubKey("CustomStates", true)?.Dispose();

			using var userSyncRoots = syncRootManager.CreateSubKey("UserSyncRoots", true)
				?? throw new InvalidOperationException("Kunne ikke oprette UserSyncRoots-nøgle.");
			userSyncRoots.SetValue(sid, syncRootPath, RegistryValueKind.String);
		}
	}

	/// <summary>
	/// When the COM host is missing, the CLSID and AppID keys are removed rather than left pointing
	/// at a nonexistent file.
	/// </summary>
	private static void RegisterThumbnailProviderClsid(string thumbnailProviderComHostPath)
	{
		if (!IsUsableThumbnailProvider(thumbnailProviderComHostPath))
		{
			RemoveThumbnailProviderClsid();
			return;
		}

		using var currentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
		using var clsidKey = currentUser.CreateSubKey(
			$"Software\\Classes\\CLSID\\{ThumbnailProviderClsid}",
			true
		) ?? throw new InvalidOperationException("Kunne ikke oprette thumbnail CLSID-nøgle.");
		clsidKey.SetValue(string.Empty, ThumbnailProviderName, RegistryValueKind.String);
		clsidKey.SetValue("AppID", ThumbnailProviderAppId, RegistryValueKind.String);

		using var inprocServer = clsidKey.CreateSubKey("InprocServer32", true)
			?? throw new InvalidOperationException("Kunne ikke oprette thumbnail InprocServer32-nøgle.");
		// Stored as ExpandString so environment variables in the host path expand when COM loads
		// it.
		inprocServer.SetValue(string.Empty, thumbnailProviderComHostPath, RegistryValueKind.ExpandString);
		inprocServer.SetValue("ThreadingModel", "Apartment", RegistryValueKind.String);

		using var appIdKey = currentUser.CreateSubKey(
			$"Software\\Classes\\AppID\\{ThumbnailProviderAppId}",
			true
		) ?? throw new InvalidOperationException("Kunne ikke oprette thumbnail AppID-nøgle.");
		appIdKey.SetValue(string.Empty, ThumbnailProviderAppName, RegistryValueKind.String);
		// An empty DllSurrogate makes COM host the in-process server in the default surrogate
		// process.
		appIdKey.SetValue("DllSurrogate", string.Empty, RegistryValueKind.String);
	}

	/// <summary>
	/// Per view it writes the CLSID with shell32 as server and an Instance whose property bag sets
	/// TargetFolderPath to the sync root; subkeys that come back null skip their values without
	/// error.
	/// </summary>
	private static void RegisterNamespaceClsid(string syncRootPath, string iconResource)
	{
		foreach (var registryView in RegistryViews)
		{
			using var currentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, registryView);
			using var clsidKey = currentUser.CreateSubKey(
				$"Software\\Classes\\CLSID\\{NamespaceClsid}",
				true
			) ?? throw new InvalidOperationException("Kunne ikke oprette CLSID-nøgle.");
			clsidKey.SetValue(string.Empty, DisplayName, RegistryValueKind.String);
			clsidKey.SetValue("System.IsPinnedToNamespaceTree", 1, RegistryValueKind.DWord);
			clsidKey.SetValue("SortOrderIndex", SortOrderIndex, RegistryValueKind.DWord);

			using var defaultIcon = clsidKey.CreateSubKey("DefaultIcon", true);
			defaultIcon?.SetValue(string.Empty, iconResource, RegistryValueKind.ExpandString);

			using var inprocServer = clsidKey.CreateSubKey("InProcServer32", true);
			inprocServer?.SetValue(string.Empty, "%SystemRoot%\\system32\\shell32.dll", RegistryValueKind.ExpandString);

			using var instance = clsidKey.CreateSubKey("Instance", true);
			instance?.SetValue("CLSID", ShellFolderInstanceClsid, RegistryValueKind.String);

			using var initPropertyBag = clsidKey.CreateSubKey("Instance\\InitPropertyBag", true);
			initPropertyBag?.SetValue(
				"Attributes",
				InitPropertyBagAttributes,
				RegistryValueKind.DWord
			);
			initPropertyBag?.SetValue(
				"TargetFolderPath",
				syncRootPath,
				RegistryValueKind.ExpandString
			);

			using var shellFolder = clsidKey.CreateSubKey("ShellFolder", true);
			shellFolder?.SetValue(
				"FolderValueFlags",
				ShellFolderValueFlags,
				RegistryValueKind.DWord
			);
			shellFolder?.SetValue(
				"Attributes",
				ShellFolderAttributes,
				RegistryValueKind.DWord
			);
		}

		// The Desktop NameSpace entry and the desktop-hiding value are written once, in the
		// process's default view, not per view.
		using var namespaceKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
		using var explorerNamespaceKey = namespaceKey.CreateSubKey(
			$"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Desktop\\NameSpace\\{NamespaceClsid}",
			true
		);
		explorerNamespaceKey?.SetValue(string.Empty, DisplayName, RegistryValueKind.String);

		using var hideDesktopIconsKey = namespaceKey.CreateSubKey(
			"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\HideDesktopIcons\\NewStartPanel",
			true
		);
		// Value 1 under HideDesktopIcons\NewStartPanel keeps the namespace entry off the desktop
		// while it stays in the navigation tree.
		hideDesktopIconsKey?.SetValue(NamespaceClsid, 1, RegistryValueKind.DWord);
	}

	/// <summary>
	/// Deletes the whole SyncRootManager subtree, including UserSyncRoots entries for every SID, in
	/// both views.
	/// </summary>
	private static void RemoveSyncRootManager()
	{
		foreach (var registryView in RegistryViews)
		{
			using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
			localMachine.DeleteSubKeyTree(
				$"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\SyncRootManager\\{SyncRootRegistryKeyName}",
				false
			);
		}
	}

	private static void RemoveNamespaceClsid()
	{
		foreach (var registryView in RegistryViews)
		{
			using var currentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, registryView);
			currentUser.DeleteSubKeyTree($"Software\\Classes\\CLSID\\{NamespaceClsid}", false);
		}

		using var namespaceKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
		namespaceKey.DeleteSubKeyTree(
			$"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Desktop\\NameSpace\\{NamespaceClsid}",
			false
		);

		// OpenSubKey rather than CreateSubKey, so removal never creates the key; a missing key
		// yields null and the delete is skipped.
		using var hideDesktopIconsKey = namespaceKey.OpenSubKey(
			"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\HideDesktopIcons\\NewStartPanel",
			true
		);
		hideDesktopIconsKey?.DeleteValue(NamespaceClsid, false);
	}

	private static void RemoveThumbnailProviderClsid()
	{
		using var currentUser = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
		currentUser.DeleteSubKeyTree(
			$"Software\\Classes\\CLSID\\{ThumbnailProviderClsid}",
			false
		);
		currentUser.DeleteSubKeyTree(
			$"Software\\Classes\\AppID\\{ThumbnailProviderAppId}",
			false
		);
	}

	/// <summary>
	/// Expands environment variables only for the existence check; the unexpanded path is what gets
	/// stored in the registry.
	/// </summary>
	private static bool IsUsableThumbnailProvider(string thumbnailProviderComHostPath)
	{
		return !string.IsNullOrWhiteSpace(thumbnailProviderComHostPath)
			&& File.Exists(Environment.ExpandEnvironmentVariables(thumbnailProviderComHostPath));
	}

	/// <summary>
	/// Returns the expanded icon path when that file exists, otherwise the imageres.dll fallback,
	/// so IconResource and DefaultIcon always receive a value.
	/// </summary>
	private static string ResolveIconResource(string? shellIconPath)
	{
		if (!string.IsNullOrWhiteSpace(shellIconPath))
		{
			var expandedPath = Environment.ExpandEnvironmentVariables(shellIconPath);
			if (File.Exists(expandedPath))
			{
				return expandedPath;
			}
		}

		return FallbackIconResource;
	}

	/// <summary>
	/// Reads the SID string from the current process token; a token without a user SID throws.
	/// </summary>
	private static string GetCurrentUserSid()
	{
		var sid = WindowsIdentity.GetCurrent().User?.Value;
		if (sid is null)
		{
			throw new InvalidOperationException("Kunne ikke læse brugerens SID.");
		}

		return sid;
	}

	/// <summary>
	/// SHCNE_ASSOCCHANGED with no items tells the shell to reload registration data globally.
	/// </summary>
	private static void NotifyShell()
	{
		SHChangeNotify(ShcneAssocChanged, 0, null, null);
	}
}
