/*
 * Declares the COM interfaces, CLSID and enums the thumbnail handler uses to talk to the Windows
 * shell. PreserveSig makes each method return its HRESULT as an int instead of throwing, and the
 * member order in each interface must match the native vtable order, so members must not be
 * reordered or removed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal static class ComIds
{
    /// <summary>
    /// CLSID of the provider class, applied through its Guid attribute. The braced constant holds
    /// the same value in {…} form.
    /// </summary>
    internal const string ThumbnailProviderClsid = "D15E6B08-78CC-4D4A-B326-AB660A7726B4";
    internal const string ThumbnailProviderClsidWithBraces = "{" + ThumbnailProviderClsid + "}";
}

[ComImport]
[Guid("7F73BE3F-FB79-493C-A6C7-7EE14E245841")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IInitializeWithItem
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Initialize(IShellItem item, uint mode);
}

[ComImport]
[Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IShellItem
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int BindToHandler(IntPtr bindContext, ref Guid handlerId, ref Guid interfaceId, out nint interfacePointer);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetParent(out IShellItem? shellItem);

    /// <summary>
    /// The returned string is allocated with CoTaskMemAlloc, and the caller must free it with
    /// CoTaskMemFree.
    /// </summary>
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetDisplayName(Sigdn sigdnName, out nint name);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetAttributes(uint mask, out uint attributes);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Compare(IShellItem shellItem, uint hint, out int order);
}

[ComImport]
[Guid("E357FCCD-A995-4576-B01F-234630154E96")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IThumbnailProvider
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetThumbnail(uint width, out IntPtr bitmap, out WtsAlphaType alphaType);
}

public enum Sigdn : uint
{
    FileSystemPath = 0x80058000,
}

/// <summary>
/// Mirrors WTS_ALPHATYPE, which tells the shell whether the returned bitmap's alpha channel should
/// be used.
/// </summary>
public enum WtsAlphaType
{
    Unknown = 0,
    Rgb = 1,
    Argb = 2,
}
