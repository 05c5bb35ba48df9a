// Plain stand-in of the Godot API for building and running the client without the engine:
// fonts are plain objects; text is measured with a fixed advance per character, nothing is
// rasterised.
#nullable disable
namespace Godot;

public partial class Font : Resource
{
    public Godot.Collections.Array<Font> Fallbacks { get; set; } = new();

    /// <summary>
    /// The size of a single line of text: each character advances 0.6 of the font size, and the
    /// line is 1.4 font sizes high (a plain measure; no glyphs are read).
    /// </summary>
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1,
        int fontSize = 16, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound,
        TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) =>
        new(MathF.Ceiling(text.Length * fontSize * 0.6f), GetHeight(fontSize));

    /// <summary>Line height (ascent plus descent) at the size.</summary>
    public float GetHeight(int fontSize = 16) => MathF.Ceiling(fontSize * 1.4f);
}

public partial class FontFile : Font
{
    public TextServer.FontAntialiasing Antialiasing { get; set; } = TextServer.FontAntialiasing.Gray;
    public bool GenerateMipmaps { get; set; }
    public TextServer.Hinting Hinting { get; set; } = TextServer.Hinting.Light;
    public bool MultichannelSignedDistanceField { get; set; }
    public TextServer.SubpixelPositioning SubpixelPositioning { get; set; } = TextServer.SubpixelPositioning.Auto;
}
