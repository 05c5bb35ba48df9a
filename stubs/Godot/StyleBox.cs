// Plain stand-in of the Godot API for building and running the client without the engine:
// style boxes hold their properties; nothing is drawn.
#nullable disable
namespace Godot;

public partial class StyleBox : Resource
{
    /// <summary>Content margins; -1 (the default) means the box's own margin (a flat box's border).</summary>
    public float ContentMarginLeft { get; set; } = -1;
    public float ContentMarginTop { get; set; } = -1;
    public float ContentMarginRight { get; set; } = -1;
    public float ContentMarginBottom { get; set; } = -1;

    public void SetContentMarginAll(float offset) =>
        ContentMarginLeft = ContentMarginTop = ContentMarginRight = ContentMarginBottom = offset;

    /// <summary>The size the content margins take: left+right by top+bottom.</summary>
    public Vector2 GetMinimumSize() => new(
        Margin(ContentMarginLeft, 0) + Margin(ContentMarginRight, 2),
        Margin(ContentMarginTop, 1) + Margin(ContentMarginBottom, 3));

    private float Margin(float content, int side) => content >= 0 ? content : StyleMargin(side);

    /// <summary>The box's own margin on a side (0 left, 1 top, 2 right, 3 bottom).</summary>
    private protected virtual float StyleMargin(int side) => 0;
}

public partial class StyleBoxFlat : StyleBox
{
    public bool AntiAliasing { get; set; } = true;
    public Color BgColor { get; set; } = new(0.6f, 0.6f, 0.6f);
    public Color BorderColor { get; set; } = new(0.8f, 0.8f, 0.8f);
    public int BorderWidthLeft { get; set; }
    public int BorderWidthTop { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthBottom { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public Color ShadowColor { get; set; } = new(0, 0, 0, 0.6f);
    public Vector2 ShadowOffset { get; set; }
    public int ShadowSize { get; set; }

    public void SetBorderWidthAll(int width) => BorderWidthLeft = BorderWidthTop = BorderWidthRight = BorderWidthBottom = width;

    public void SetCornerRadiusAll(int radius) =>
        CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomRight = CornerRadiusBottomLeft = radius;

    private protected override float StyleMargin(int side) => side switch
    {
        0 => BorderWidthLeft,
        1 => BorderWidthTop,
        2 => BorderWidthRight,
        _ => BorderWidthBottom,
    };
}

public partial class StyleBoxLine : StyleBox
{
    public Color Color { get; set; } = new(0, 0, 0);
    public int Thickness { get; set; } = 1;
}
