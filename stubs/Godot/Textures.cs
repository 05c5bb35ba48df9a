// Plain stand-in of the Godot API for building and running the client without the engine:
// textures know their size and give their pixels as an Image; nothing is uploaded or drawn.
#nullable disable
using StbImageSharp;

namespace Godot;

public partial class Texture2D : Resource
{
    public virtual int GetWidth() => 0;
    public virtual int GetHeight() => 0;
    public Vector2 GetSize() => new(GetWidth(), GetHeight());

    /// <summary>A copy of the texture's pixels, or null if it has none.</summary>
    public virtual Image GetImage() => null;
}

/// <summary>What loading a PNG gives: its size is read from the file, its pixels on first use.</summary>
public partial class CompressedTexture2D : Texture2D
{
    private string _file = "";
    private int _width, _height;
    private Image _image;

    internal static CompressedTexture2D FromPng(string file)
    {
        using var stream = File.OpenRead(file);
        var info = ImageInfo.FromStream(stream);
        return new CompressedTexture2D { _file = file, _width = info?.Width ?? 0, _height = info?.Height ?? 0 };
    }

    public override int GetWidth() => _width;
    public override int GetHeight() => _height;
    public override Image GetImage() => (_image ??= Image.FromPngFile(_file)).Copy();
}

public partial class ImageTexture : Texture2D
{
    private Image _image;

    public static ImageTexture CreateFromImage(Image image) => new() { _image = image.Copy() };

    public override int GetWidth() => _image?.GetWidth() ?? 0;
    public override int GetHeight() => _image?.GetHeight() ?? 0;
    public override Image GetImage() => _image?.Copy();
}

/// <summary>A region of another texture.</summary>
public partial class AtlasTexture : Texture2D
{
    public Texture2D Atlas { get; set; }
    public Rect2 Region { get; set; }

    public override int GetWidth() => (int)Region.Size.X;
    public override int GetHeight() => (int)Region.Size.Y;
    public override Image GetImage() => Atlas?.GetImage()?.GetRegion((Rect2I)Region);
}

/// <summary>A viewport's picture: here a blank image of the viewport's size.</summary>
public partial class ViewportTexture : Texture2D
{
    private readonly Func<Vector2I> _size;

    /// <summary>Stand-in only: made by the viewport, which passes how to read its current size.</summary>
    internal ViewportTexture(Func<Vector2I> size) => _size = size;

    public override int GetWidth() => _size().X;
    public override int GetHeight() => _size().Y;
    public override Image GetImage() => Image.CreateEmpty(GetWidth(), GetHeight(), false, Image.Format.Rgba8);
}
