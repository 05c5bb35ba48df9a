// Plain stand-in of the Godot API for building and running the client without the engine:
// Theme holds its items by name and type; ThemeDB gives the default theme and fallback font.
#nullable disable
namespace Godot;

public partial class Theme : Resource
{
    private readonly Dictionary<(string Type, string Name), Color> _colors = new();
    private readonly Dictionary<(string Type, string Name), int> _constants = new();
    private readonly Dictionary<(string Type, string Name), Font> _fonts = new();
    private readonly Dictionary<(string Type, string Name), int> _fontSizes = new();
    private readonly Dictionary<(string Type, string Name), Texture2D> _icons = new();
    private readonly Dictionary<(string Type, string Name), StyleBox> _styleboxes = new();

    public Font DefaultFont { get; set; }
    public int DefaultFontSize { get; set; } = -1;

    public void SetColor(StringName name, StringName themeType, Color color) => _colors[(themeType, name)] = color;
    public void SetConstant(StringName name, StringName themeType, int constant) => _constants[(themeType, name)] = constant;
    public void SetFont(StringName name, StringName themeType, Font font) => _fonts[(themeType, name)] = font;
    public void SetFontSize(StringName name, StringName themeType, int fontSize) => _fontSizes[(themeType, name)] = fontSize;
    public void SetIcon(StringName name, StringName themeType, Texture2D texture) => _icons[(themeType, name)] = texture;
    public void SetStylebox(StringName name, StringName themeType, StyleBox texture) => _styleboxes[(themeType, name)] = texture;

    public bool HasStylebox(StringName name, StringName themeType) => _styleboxes.ContainsKey((themeType, name));
    /// <summary>
    /// A name and type that were never set give null in this stub, unlike Godot, which returns the
    /// engine's fallback style box for a missing item.
    /// </summary>
    public StyleBox GetStylebox(StringName name, StringName themeType) => _styleboxes.GetValueOrDefault((themeType, name));

    /// <summary>Adds the other theme's items, replacing those of the same name and type.</summary>
    public void MergeWith(Theme other)
    {
        foreach (var (k, v) in other._colors) _colors[k] = v;
        foreach (var (k, v) in other._constants) _constants[k] = v;
        foreach (var (k, v) in other._fonts) _fonts[k] = v;
        foreach (var (k, v) in other._fontSizes) _fontSizes[k] = v;
        foreach (var (k, v) in other._icons) _icons[k] = v;
        foreach (var (k, v) in other._styleboxes) _styleboxes[k] = v;
    }
}

public static class ThemeDB
{
    /// <summary>
    /// The default theme starts with no items here, unlike Godot's, which holds the engine's
    /// built-in look for every standard control.
    /// </summary>
    private static readonly Theme _default = new();

    public static Font FallbackFont { get; set; } = new FontFile();

    public static Theme GetDefaultTheme() => _default;
}
