using System.Buffers.Binary;
using System.IO.Compression;
using Bridge.Kit.Services;
using Xunit;

namespace Bridge.Dock.Tests;

public sealed class IconsTests
{
    [Fact]
    public async Task A_3x2_image_is_encoded_as_a_3x2_RGBA_PNG()
    {
        // BGRA: the first pixel is pure red, half transparent.
        var bits = new byte[3 * 2 * 4];
        bits[2] = 255;
        bits[3] = 128;
        var uri = await Icons.Encode((bits, 3, 2));
        Assert.StartsWith("data:image/png;base64,", uri);
        var png = Convert.FromBase64String(uri!["data:image/png;base64,".Length..]);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10], png[..8]);
        Assert.Equal("IHDR", System.Text.Encoding.ASCII.GetString(png, 12, 4));
        Assert.Equal(3, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(2, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));

        // The image data follows IHDR's 13 bytes and CRC: a row starts with its filter, then RGBA.
        var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(33));
        using var rows = new ZLibStream(new MemoryStream(png, 41, length), CompressionMode.Decompress);
        var first = new byte[5];
        rows.ReadExactly(first);
        Assert.Equal([0, 255, 0, 0, 128], first);
    }
}
