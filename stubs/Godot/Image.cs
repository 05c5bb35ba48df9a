// Plain stand-in of the Godot API for building and running the client without the engine:
// Image with real RGBA8 pixels, PNG read and write through StbImageSharp/StbImageWriteSharp.
#nullable disable
using StbImageSharp;
using StbImageWriteSharp;

namespace Godot;

public partial class Image : Resource
{
    /// <summary>Pixel formats (numbered as in the engine); pixels are always held as RGBA8 here.</summary>
    public enum Format : long
    {
        Rgba8 = 5,
    }

    private int _width, _height;
    private Format _format = Format.Rgba8;
    private byte[] _data = System.Array.Empty<byte>();

    /// <summary>
    /// useMipmaps is ignored and four bytes per pixel are allocated whatever the format, unlike
    /// Godot, which sizes the data for the format and mipmaps.
    /// </summary>
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { _width = width, _height = height, _format = format, _data = new byte[width * height * 4] };

    internal static Image FromPngFile(string file)
    {
        using var stream = File.OpenRead(file);
        var result = ImageResult.FromStream(stream, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        return new Image { _width = result.Width, _height = result.Height, _data = result.Data };
    }

    public int GetWidth() => _width;
    public int GetHeight() => _height;

    /// <summary>Uncompressed always; there is nothing to decompress.</summary>
    public bool IsCompressed() => false;
    public Error Decompress() => Error.Ok;

    /// <summary>
    /// Only the format tag changes and the bytes stay RGBA8, unlike Godot, which rewrites the pixel
    /// data into the new format.
    /// </summary>
    public void Convert(Format format) => _format = format;

    public Color GetPixel(int x, int y)
    {
        if ((uint)x >= (uint)_width || (uint)y >= (uint)_height)
        {
            GD.PushError($"Index p_x = {x}, p_y = {y} is out of bounds ({_width}x{_height}).");
            return new Color();
        }
        int o = (y * _width + x) * 4;
        return new Color(_data[o] / 255f, _data[o + 1] / 255f, _data[o + 2] / 255f, _data[o + 3] / 255f);
    }

    public void SetPixel(int x, int y, Color color)
    {
        if ((uint)x >= (uint)_width || (uint)y >= (uint)_height)
        {
            GD.PushError($"Index p_x = {x}, p_y = {y} is out of bounds ({_width}x{_height}).");
            return;
        }
        int o = (y * _width + x) * 4;
        _data[o] = ToByte(color.R);
        _data[o + 1] = ToByte(color.G);
        _data[o + 2] = ToByte(color.B);
        _data[o + 3] = ToByte(color.A);
    }

    private static byte ToByte(float v) => (byte)Math.Clamp(MathF.Round(v * 255f), 0f, 255f);

    /// <summary>A new image of the region's size holding the pixels under it; parts outside stay transparent.</summary>
    public Image GetRegion(Rect2I region)
    {
        var img = CreateEmpty(Math.Max(0, region.Size.X), Math.Max(0, region.Size.Y), false, _format);
        Rect2I clip = region.Intersection(new Rect2I(0, 0, _width, _height));
        for (int y = clip.Position.Y; y < clip.End.Y; y++)
        {
            int src = (y * _width + clip.Position.X) * 4;
            int dst = ((y - region.Position.Y) * img._width + clip.Position.X - region.Position.X) * 4;
            System.Array.Copy(_data, src, img._data, dst, clip.Size.X * 4);
        }
        return img;
    }

    internal Image Copy() => new() { _width = _width, _height = _height, _format = _format, _data = (byte[])_data.Clone() };

    public Error SavePng(string path)
    {
        try
        {
            using var stream = File.Create(ProjectSettings.GlobalizePath(path));
            new ImageWriter().WritePng(_data, _width, _height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            GD.PushError($"Can't save PNG at path: '{path}'.");
            return Error.CantCreate;
        }
    }
}
