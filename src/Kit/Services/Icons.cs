using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Bridge.Kit.Services;

/// <summary>
/// Pictures of files as PNG data URIs, and the shell's COM objects, which run on one long-lived
/// single-threaded worker.
/// </summary>
internal static class Icons
{
    private static readonly BlockingCollection<Action> Work = new();

    private static readonly uint[] CrcTable = [.. Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    })];

    [StructLayout(LayoutKind.Sequential)] private struct SIZE { public int cx, cy; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public nint bmBits; }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(SIZE size, int flags, out nint bitmap);
    }

    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        // The first method of the interface; the ones after it are not called.
        [PreserveSig] int GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, nint findData, uint flags);
    }

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, nint bindContext, in Guid iid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);
    [DllImport("gdi32.dll")] private static extern int GetObjectW(nint o, int size, out BITMAP bm);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(nint dc, nint bmp, uint start, uint lines, byte[] bits, ref BITMAPINFOHEADER bi, uint usage);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint o);
    [DllImport("user32.dll")] private static extern nint GetDC(nint h);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint h, nint dc);

    static Icons()
    {
        var worker = new Thread(() => { foreach (var job in Work.GetConsumingEnumerable()) job(); })
        { IsBackground = true, Name = "shell sta" };
        // The shell's objects want a single-threaded apartment. Where the system has no
        // apartments, as on Linux, the same thread serves without one.
        worker.TrySetApartmentState(ApartmentState.STA);
        worker.Start();
    }

    /// <summary>Runs the work on the shell's worker thread; an exception goes to the task.</summary>
    public static Task<T> Sta<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Work.Add(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    /// <summary>
    /// The shell's picture of a file, a shortcut or a <c>shell:AppsFolder\&lt;AUMID&gt;</c> name,
    /// fitted in size x size; null when the shell has none.
    /// </summary>
    public static async Task<string?> Png(string path, int size) =>
        await Sta(() => Image(path, size)) is { } image ? await Encode(image) : null;

    private static (byte[] Bits, int Width, int Height)? Image(string path, int size)
    {
        if (SHCreateItemFromParsingName(path, 0, typeof(IShellItemImageFactory).GUID, out var factory) != 0)
            return null;
        try
        {
            // Flags 0 is SIIGBF_RESIZETOFIT: a thumbnail where the file has one, else its icon.
            if (factory.GetImage(new SIZE { cx = size, cy = size }, 0, out var bitmap) != 0) return null;
            try { return Read(bitmap); }
            finally { DeleteObject(bitmap); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }

    /// <summary>A bitmap's pixels as top-down BGRA rows with straight alpha.</summary>
    private static (byte[] Bits, int Width, int Height)? Read(nint bitmap)
    {
        if (GetObjectW(bitmap, Marshal.SizeOf<BITMAP>(), out var bm) == 0) return null;
        int w = bm.bmWidth, h = Math.Abs(bm.bmHeight);
        // A negative height asks for the rows top-down; 40 is the size of this header.
        var info = new BITMAPINFOHEADER { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
        var bits = new byte[w * h * 4];
        var dc = GetDC(0);
        try { if (GetDIBits(dc, bitmap, 0, (uint)h, bits, ref info, 0) == 0) return null; }
        finally { ReleaseDC(0, dc); }
        // An icon drawn without an alpha channel has every alpha at 0 and is opaque, not invisible.
        var opaque = true;
        for (var i = 3; i < bits.Length; i += 4) if (bits[i] != 0) { opaque = false; break; }
        for (var i = 0; i < bits.Length; i += 4)
        {
            if (opaque) { bits[i + 3] = 255; continue; }
            // The shell's colours are premultiplied by alpha; PNG's are not.
            var a = bits[i + 3];
            if (a is 0 or 255) continue;
            for (var c = 0; c < 3; c++) bits[i + c] = (byte)Math.Min(255, bits[i + c] * 255 / a);
        }
        return (bits, w, h);
    }

    /// <summary>
    /// Top-down 32-bit BGRA rows as a <c>data:image/png;base64,...</c> URI: 8-bit RGBA, no filter.
    /// </summary>
    public static Task<string?> Encode((byte[] Bits, int Width, int Height) image) => Task.Run<string?>(() =>
    {
        var (bits, w, h) = image;
        var rows = new MemoryStream();
        using (var z = new ZLibStream(rows, CompressionLevel.Optimal, leaveOpen: true))
        {
            // Each row starts with its filter type, 0 for none.
            var row = new byte[1 + w * 4];
            for (var y = 0; y < h; y++)
            {
                for (var x = 0; x < w; x++)
                {
                    int from = (y * w + x) * 4, to = 1 + x * 4;
                    row[to] = bits[from + 2];
                    row[to + 1] = bits[from + 1];
                    row[to + 2] = bits[from];
                    row[to + 3] = bits[from + 3];
                }
                z.Write(row);
            }
        }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, w);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
        header[8] = 8;   // bits per channel
        header[9] = 6;   // colour type: RGBA
        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", rows.ToArray());
        Chunk(png, "IEND", []);
        return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
    });

    /// <summary>A chunk: its length, its type and data, and the CRC-32 of type and data.</summary>
    private static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. data];
        var number = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typed);
        var crc = 0xFFFFFFFF;
        foreach (var b in typed) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        BinaryPrimitives.WriteUInt32BigEndian(number, crc ^ 0xFFFFFFFF);
        png.Write(number);
    }

    /// <summary>
    /// Where a shortcut points; null when it points at no file, as a packaged app's shortcut
    /// doesn't, or can't be read. Call it on the worker (<see cref="Sta{T}"/>).
    /// </summary>
    public static string? LinkTarget(string lnk)
    {
        object? link = null;
        try
        {
            link = new ShellLink();
            ((IPersistFile)link).Load(lnk, 0);   // STGM_READ
            var path = new StringBuilder(260);
            return ((IShellLinkW)link).GetPath(path, path.Capacity, 0, 0) == 0 && path.Length > 0
                ? path.ToString() : null;
        }
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException) { return null; }
        finally { if (link is not null) Marshal.ReleaseComObject(link); }
    }
}
