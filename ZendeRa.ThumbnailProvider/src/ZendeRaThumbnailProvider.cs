/*
 * Thumbnail handler called by Explorer. The shell first calls Initialize with the item, which
 * stores its file system path. It then calls GetThumbnail, which resolves that path through a
 * freshly loaded ThumbnailStore, reads or downloads the image and returns it as an HBITMAP.
 * GetThumbnail before a successful Initialize returns E_FAIL. Exceptions are caught, logged and
 * turned into E_FAIL so none reach the COM caller.
 */
using System;
using System.Runtime.InteropServices;

[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
[Guid(ComIds.ThumbnailProviderClsid)]
public sealed class ZendeRaThumbnailProvider : IInitializeWithItem, IThumbnailProvider
{
    private const int SOk = 0;
    private const int EFail = unchecked((int)0x80004005);
    private const int EInvalidArg = unchecked((int)0x80070057);
    /// <summary>
    /// Set only by Initialize. GetThumbnail refuses to run while it is null or blank.
    /// </summary>
    private string? localPath;

    public int Initialize(IShellItem item, uint mode)
    {
        if (item is null)
        {
            return EInvalidArg;
        }

        var result = item.GetDisplayName(Sigdn.FileSystemPath, out var pathPointer);
        // A failure HRESULT from GetDisplayName is passed back unchanged, and success with a null
        // pointer becomes E_FAIL.
        if (result != SOk || pathPointer == IntPtr.Zero)
        {
            if (result != SOk)
            {
                return result;
            }

            return EFail;
        }

        try
        {
            localPath = Marshal.PtrToStringUni(pathPointer);
            return string.IsNullOrWhiteSpace(localPath) ? EFail : SOk;
        }
        catch (Exception exception)
        {
            ThumbnailLog.Write("Initialize failed: " + exception.Message);
            return EFail;
        }
        finally
        {
            // Runs on both success and failure, freeing the shell-allocated string once it has
            // been copied into localPath.
            Marshal.FreeCoTaskMem(pathPointer);
        }
    }

    public int GetThumbnail(uint width, out IntPtr bitmap, out WtsAlphaType alphaType)
    {
        bitmap = IntPtr.Zero;
        alphaType = WtsAlphaType.Unknown;

        if (string.IsNullOrWhiteSpace(localPath))
        {
            return EFail;
        }

        try
        {
            // Loading here rather than in Initialize means each thumbnail request sees the current
            // config and manifest.
            var store = ThumbnailStore.Load();
            if (!store.TryGetEntryForPath(localPath, out var entry))
            {
                return EFail;
            }

            var bytes = store.GetThumbnailBytes(entry);
            bitmap = ThumbnailBitmap.CreateHBitmap(bytes, width, out alphaType);
            // On S_OK the HBITMAP handle passes to the caller, which becomes responsible for
            // deleting it.
            return bitmap == IntPtr.Zero ? EFail : SOk;
        }
        catch (Exception exception)
        {
            ThumbnailLog.Write("GetThumbnail failed for " + localPath + ": " + exception.Message);
            return EFail;
        }
    }
}
