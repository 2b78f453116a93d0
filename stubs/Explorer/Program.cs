// Does Explorer's part for the thumbnail handler, standing in for Explorer on this machine: create
// ZendeRaThumbnailProvider, Initialize it with an IShellItem for a path, GetThumbnail, save the bitmap.
// It is not Explorer: no COM activation, no registry lookup, no thumbnail cache of its own.
// Usage: dotnet run --project stubs/Explorer -- PATH WIDTH OUT.png

using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

if (args.Length != 3 || !uint.TryParse(args[1], out uint width))
{
    Console.Error.WriteLine("Usage: Explorer PATH WIDTH OUT.png");
    return 2;
}

// Without COM the handler is created as a plain object; Explorer would go through CoCreateInstance.
var provider = new ZendeRaThumbnailProvider();
int result = provider.Initialize(new PathShellItem(Path.GetFullPath(args[0])), 0);
WtsAlphaType alphaType = WtsAlphaType.Unknown;
IntPtr bitmap = IntPtr.Zero;
if (result >= 0)
{
    result = provider.GetThumbnail(width, out bitmap, out alphaType);
}

Console.WriteLine($"HRESULT 0x{result:X8}, alpha {alphaType}");
if (result < 0)
{
    return 1;
}

// Explorer owns the returned bitmap; this process ends right after, so the handle is not freed.
using (Image image = Image.FromHbitmap(bitmap))
{
    image.Save(args[2], ImageFormat.Png);
    Console.WriteLine($"{image.Width}x{image.Height} -> {args[2]}");
}

return 0;

/// <summary>
/// The shell item Explorer hands over: only the file-system path is asked for, returned as a
/// CoTaskMem string that the handler frees.
/// </summary>
sealed class PathShellItem(string path) : IShellItem
{
    private const int ENotImpl = unchecked((int)0x80004001);

    public int GetDisplayName(Sigdn sigdnName, out nint name)
    {
        name = sigdnName == Sigdn.FileSystemPath ? Marshal.StringToCoTaskMemUni(path) : 0;
        return name == 0 ? ENotImpl : 0;
    }

    public int BindToHandler(IntPtr bindContext, ref Guid handlerId, ref Guid interfaceId, out nint interfacePointer)
    {
        interfacePointer = 0;
        return ENotImpl;
    }

    public int GetParent(out IShellItem? shellItem)
    {
        shellItem = null;
        return ENotImpl;
    }

    public int GetAttributes(uint mask, out uint attributes)
    {
        attributes = 0;
        return ENotImpl;
    }

    public int Compare(IShellItem shellItem, uint hint, out int order)
    {
        order = 0;
        return ENotImpl;
    }
}
