/*
 * Builds one Godot Theme from a shared colour palette, three fonts and a factory for flat style
 * boxes. Build() is the entry point. It reads the colour fields and font properties, makes a base
 * box per control family, derives the per-state boxes by duplicating and recolouring that base,
 * and registers everything under Godot's theme item names. Fonts are cached in static fields on
 * first read, so the first access to Body, Bold or Heading does the load and later reads reuse the
 * same Font.
 */
using Godot;

namespace Zenratro.Client.UI;

public static partial class UiTheme
{
    /// <summary>
    /// These are static readonly and shared by every caller; Color is a struct, so a reader such as
    /// Glass gets a copy and can change its alpha without touching the field.
    /// </summary>
    public static readonly Color Bg = new("0b0d12");
    public static readonly Color Panel = new(0.065f, 0.075f, 0.10f, 0.93f);
    public static readonly Color PanelHi = new("1a1f29");
    public static readonly Color Line = new(1f, 1f, 1f, 0.08f);
    public static readonly Color LineHi = new(1f, 1f, 1f, 0.16f);
    public static readonly Color Accent = new("e3b65c");
    public static readonly Color AccentSoft = new(0.89f, 0.71f, 0.36f, 0.18f);
    public static readonly Color Text = new("e9e6df");
    public static readonly Color TextDim = new(0.91f, 0.90f, 0.87f, 0.55f);
    public static readonly Color Slot = new("10131a");

    /// <summary>
    /// Each stays null until its property is first read; the ??= then stores whatever Load
    /// returned, including the fallback font, and every later read returns that same object.
    /// </summary>
    private static Font? _body, _bodyBold, _heading;

    /// <summary>Nowoczesny font interfejsu – sam pokrywa polskie znaki (Noto Sans).</summary>
    public static Font Body => _body ??= Load("NotoSans-Regular");

    /// <summary>
    /// Semibold face that Build assigns to every button-like control.
    /// </summary>
    public static Font Bold => _bodyBold ??= Load("NotoSans-SemiBold");

    /// <summary>Złotliwy font szyldów i tytułów sekcji (Cinzel pokrywa Latin Ext.).</summary>
    public static Font Heading => _heading ??= Load("Cinzel-SemiBold");

    /// <summary>
    /// Resolves a bare file name to a .ttf under the fonts folder. If the file is absent, it
    /// returns the engine's fallback font instead of failing, so text still renders.
    /// </summary>
    private static Font Load(string file)
    {
        string path = $"res://assets/fonts/{file}.ttf";
        if (!ResourceLoader.Exists(path)) return ThemeDB.FallbackFont;

        FontFile font = GD.Load<FontFile>(path);
        // Light hinting, half-pixel positioning and grayscale antialiasing are set for small UI
        // sizes; with the signed distance field and mipmaps off, glyphs are rasterised per size
        // rather than scaled.
        font.Hinting = TextServer.Hinting.Light;
        font.SubpixelPositioning = TextServer.SubpixelPositioning.OneHalf;
        font.Antialiasing = TextServer.FontAntialiasing.Gray;
        font.MultichannelSignedDistanceField = false;
        font.GenerateMipmaps = false;
        // Glify spoza set-u (symbole itp.) idą do domyślnego – nigdy tofu.
        font.Fallbacks = new Godot.Collections.Array<Font> { ThemeDB.FallbackFont };
        return font;
    }

    /// <summary>
    /// Uses one value for all four border widths, one for all corner radii and one for all content
    /// margins; callers adjust single sides afterwards. For example, Box(AccentSoft,
    /// Colors.Transparent, 6, 0, 4) gives a borderless box with radius 6 and 4 pixels of padding.
    /// </summary>
    public static StyleBoxFlat Box(Color bg, Color border, int radius = 8, int borderW = 1,
        int margin = 8)
    {
        var box = new StyleBoxFlat { BgColor = bg, BorderColor = border, AntiAliasing = true };
        box.SetBorderWidthAll(borderW);
        box.SetCornerRadiusAll(radius);
        box.SetContentMarginAll(margin);
        return box;
    }

    /// <summary>Ikona pola wyboru rysowana w kodzie: ramka 16×16, a po zaznaczeniu złoty ptaszek.</summary>
    private static Texture2D CheckIcon(bool on)
    {
        const int s = 16;
        var img = Image.CreateEmpty(s, s, false, Image.Format.Rgba8);
        // A 1-pixel border with its corners left out, over the slot colour.
        for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                bool edgeX = x == 0 || x == s - 1, edgeY = y == 0 || y == s - 1;
                if (edgeX && edgeY) continue;
                img.SetPixel(x, y, edgeX || edgeY ? (on ? Accent : LineHi) : Slot);
            }
        if (on)
        {
            // Two strokes two pixels thick: down to (6, 11), then up to (12, 4).
            for (int i = 0; i < 4; i++) { img.SetPixel(3 + i, 7 + i, Accent); img.SetPixel(3 + i, 8 + i, Accent); }
            for (int i = 0; i < 6; i++) { img.SetPixel(7 + i, 9 - i, Accent); img.SetPixel(7 + i, 10 - i, Accent); }
        }
        return ImageTexture.CreateFromImage(img);
    }

    /// <summary>Lekko przezroczysty panel na zblurowanym tle rozgrywki.</summary>
    public static StyleBoxFlat Glass(float alpha = 0.93f)
    {
        Color c = Panel;
        c.A = alpha;
        // Radius 12 and margin 12, with the default 1-pixel border in the Line colour.
        var box = Box(c, Line, radius: 12, margin: 12);
        // A half-opaque black shadow 14 pixels wide, shifted 4 pixels down so the panel appears
        // lifted.
        box.ShadowColor = new Color(0, 0, 0, 0.5f);
        box.ShadowSize = 14;
        box.ShadowOffset = new Vector2(0, 4);
        return box;
    }

    /// <summary>Bazowy motyw gry: ten sam złoty akcent w każdym oknie, elementy z
    /// zaokrąglonymi rogami, spokojna paleta pod niebiański obszar roboczy.</summary>
    public static Theme Build()
    {
        // Any control without its own override uses this font and size; buttons and tabs override
        // them below.
        var theme = new Theme { DefaultFont = Body, DefaultFontSize = 14 };
        theme.SetColor("font_color", "Label", Text);

        var button = Box(PanelHi, LineHi, margin: 6);
        // The base button has 6 pixels of padding top and bottom and 12 left and right.
        button.ContentMarginLeft = button.ContentMarginRight = 12f;

        // Duplicate gives a separate box, so recolouring hover leaves the normal box alone. Every
        // state keeps the same margins, so the label doesn't shift when the state changes.
        var buttonHover = (StyleBoxFlat)button.Duplicate();
        buttonHover.BgColor = new Color("242b38");
        buttonHover.BorderColor = Accent with { A = 0.55f };

        var buttonDown = (StyleBoxFlat)button.Duplicate();
        buttonDown.BgColor = new Color("2c2616");
        buttonDown.BorderColor = Accent;

        var buttonDisabled = (StyleBoxFlat)button.Duplicate();
        buttonDisabled.BgColor = PanelHi with { A = 0.5f };
        buttonDisabled.BorderColor = Line;

        var focus = Box(Colors.Transparent, Accent with { A = 0.7f }, margin: 6);

        // All three button types receive the same box instances, so a later change to one of those
        // objects shows on every type.
        foreach (string type in new[] { "Button", "OptionButton", "MenuButton" })
        {
            theme.SetStylebox("normal", type, button);
            theme.SetStylebox("hover", type, buttonHover);
            theme.SetStylebox("pressed", type, buttonDown);
            // Reuses the pressed box, so a toggled button under the cursor still looks pressed.
            theme.SetStylebox("hover_pressed", type, buttonDown);
            theme.SetStylebox("disabled", type, buttonDisabled);
            theme.SetStylebox("focus", type, focus);
            theme.SetColor("font_color", type, Text);
            theme.SetColor("font_hover_color", type, Colors.White);
            theme.SetColor("font_pressed_color", type, Accent);
            theme.SetColor("font_hover_pressed_color", type, Accent);
            theme.SetColor("font_disabled_color", type, TextDim);
            theme.SetFont("font", type, Bold);
        }
        // LinkButton gets only text colours here, no box.
        theme.SetColor("font_color", "LinkButton", Accent);
        theme.SetColor("font_hover_color", "LinkButton", Colors.White);

        // Fields have 7 pixels of padding on each side except the left, which has 10.
        var field = Box(new Color("0d1016"), LineHi, margin: 7);
        field.ContentMarginLeft = 10;
        var fieldFocus = (StyleBoxFlat)field.Duplicate();
        fieldFocus.BorderColor = Accent;
        foreach (string type in new[] { "LineEdit", "TextEdit" })
        {
            theme.SetStylebox("normal", type, field);
            theme.SetStylebox("focus", type, fieldFocus);
            // Read-only fields share the normal box, so they look like idle editable ones.
            theme.SetStylebox("read_only", type, field);
            theme.SetColor("font_color", type, Text);
            theme.SetColor("font_placeholder_color", type, TextDim);
            theme.SetColor("caret_color", type, Accent);
            theme.SetColor("selection_color", type, AccentSoft);
        }
        theme.SetStylebox("normal", "SpinBox", field);

        // Glass() is called once per registration, so each type owns a separate panel box.
        theme.SetStylebox("panel", "PanelContainer", Glass());
        theme.SetStylebox("panel", "Panel", Glass());
        theme.SetStylebox("panel", "TooltipPanel", Box(new Color("12161d"), Accent with { A = 0.45f }, margin: 8));
        theme.SetColor("font_color", "TooltipLabel", Text);

        theme.SetStylebox("panel", "PopupMenu", Box(new Color("12161d"), LineHi, 10, margin: 6));
        // Positional arguments: radius 6, border 0, margin 4, giving a soft borderless highlight
        // inside the menu's 6-pixel padding.
        theme.SetStylebox("hover", "PopupMenu", Box(AccentSoft, Colors.Transparent, 6, 0, 4));
        theme.SetColor("font_color", "PopupMenu", Text);
        theme.SetColor("font_hover_color", "PopupMenu", Colors.White);

        theme.SetStylebox("panel", "PopupPanel", Box(new Color("12161d"), LineHi, 10, margin: 8));

        //  Okienka: jednakowe, zaokrąglone ramki i złoty tytuł w całej grze.
        theme.SetStylebox("embedded_border", "Window", Glass());
        theme.SetStylebox("embedded_unfocused_border", "Window", Glass());
        // Reading Heading here loads and caches that font as part of Build.
        theme.SetColor("title_color", "Window", Accent);
        theme.SetFont("title_font", "Window", Heading);

        // The track has zero content margin and the fill has the same radius 6, so the fill's
        // corners follow the track.
        theme.SetStylebox("background", "ProgressBar", Box(new Color(0, 0, 0, 0.45f), Line, 6, margin: 0));
        theme.SetStylebox("fill", "ProgressBar", Box(Accent, Colors.Transparent, 6, 0, 0));

        //  Suwaki, paski przewijania, listy – cienkie i zaokrąglone.
        theme.SetStylebox("slider", "HSlider", Box(new Color(1, 1, 1, 0.1f), Colors.Transparent, 3, 0, 2));
        // The slider grabber area is partly transparent and turns fully opaque in the highlight
        // state.
        theme.SetStylebox("grabber_area", "HSlider", Box(Accent with { A = 0.8f }, Colors.Transparent, 3, 0, 2));
        theme.SetStylebox("grabber_area_highlight", "HSlider", Box(Accent, Colors.Transparent, 3, 0, 2));
        foreach (string bar in new[] { "VScrollBar", "HScrollBar" })
        {
            // The scrollbar track is almost invisible; the grabber brightens to the accent on
            // hover and press, and all of them share radius 4 and margin 3.
            theme.SetStylebox("scroll", bar, Box(new Color(1, 1, 1, 0.03f), Colors.Transparent, 4, 0, 3));
            theme.SetStylebox("grabber", bar, Box(new Color(1, 1, 1, 0.18f), Colors.Transparent, 4, 0, 3));
            theme.SetStylebox("grabber_highlight", bar, Box(Accent with { A = 0.6f }, Colors.Transparent, 4, 0, 3));
            theme.SetStylebox("grabber_pressed", bar, Box(Accent, Colors.Transparent, 4, 0, 3));
        }
        theme.SetStylebox("panel", "ItemList", Box(new Color(0, 0, 0, 0.25f), Line, 8, margin: 4));
        // Selected rows look the same whether or not the list has focus.
        theme.SetStylebox("selected", "ItemList", Box(AccentSoft, Accent with { A = 0.5f }, 6, margin: 2));
        theme.SetStylebox("selected_focus", "ItemList", Box(AccentSoft, Accent with { A = 0.5f }, 6, margin: 2));
        theme.SetStylebox("hovered", "ItemList", Box(new Color(1, 1, 1, 0.05f), Colors.Transparent, 6, 0, 2));
        theme.SetColor("font_color", "ItemList", Text);

        // A 1-pixel line in the faint Line colour.
        theme.SetStylebox("separator", "HSeparator",
            new StyleBoxLine { Color = Line, Thickness = 1 });

        theme.SetIcon("unchecked", "CheckBox", CheckIcon(false));
        theme.SetIcon("checked", "CheckBox", CheckIcon(true));

        //  Kartoteka z zakładkami (profil postaci): szklane karty zakładek.
        theme.SetStylebox("panel", "TabContainer", Glass());
        // The three tab boxes share radius 7, margin 4 and 10 pixels at the sides, and differ only
        // in fill and border, so switching tabs never resizes them.
        StyleBoxFlat tabOn = Box(AccentSoft, Accent with { A = 0.6f }, 7, margin: 4);
        tabOn.ContentMarginLeft = tabOn.ContentMarginRight = 10f;
        var tabOff = Box(new Color(1, 1, 1, 0.03f), Line, 7, margin: 4);
        tabOff.ContentMarginLeft = tabOff.ContentMarginRight = 10f;
        var tabHover = Box(new Color(1, 1, 1, 0.07f), LineHi, 7, margin: 4);
        tabHover.ContentMarginLeft = tabHover.ContentMarginRight = 10f;
        theme.SetStylebox("tab_selected", "TabBar", tabOn);
        theme.SetStylebox("tab_unselected", "TabBar", tabOff);
        theme.SetStylebox("tab_hovered", "TabBar", tabHover);
        theme.SetStylebox("button_pressed", "TabBar", Box(new Color(1, 1, 1, 0.12f), Colors.Transparent, 4, 0, 2));
        // Reddish translucent box for the highlighted TabBar button.
        theme.SetStylebox("button_highlight", "TabBar", Box(new Color(1, 0.4f, 0.35f, 0.35f), Colors.Transparent, 4, 0, 2));
        theme.SetColor("font_selected_color", "TabBar", Accent);
        theme.SetColor("font_unselected_color", "TabBar", TextDim);
        theme.SetColor("font_hovered_color", "TabBar", Text);
        // Puts 6 pixels between tabs and uses a 13-point tab font, one below the theme default of
        // 14.
        theme.SetConstant("h_separation", "TabBar", 6);
        theme.SetFontSize("font_size", "TabBar", 13);

        return theme;
    }
}
