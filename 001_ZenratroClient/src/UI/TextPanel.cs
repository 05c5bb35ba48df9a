/*
 * Scrollable read-only text window. Show fills the title and body, scrolls back to the top and
 * makes it visible. The × button, the close button and Esc all simply hide it again.
 */
using Godot;

namespace Zenratro.Client.UI;

/// <summary>Okno z przewijalnym tekstem (np. odczyt książki).</summary>
public partial class TextPanel : PanelContainer
{
    private readonly Label _title = Ui.Label("", 16, new Color("f2d16b"));
    /// <summary>
    /// BBCode is off, so the text is shown literally, brackets included. Active scrolling with
    /// FitContent off keeps the 440×300 box fixed and scrolls long text inside it.
    /// </summary>
    private readonly RichTextLabel _text = new()
    {
        BbcodeEnabled = false, ScrollActive = true, FitContent = false,
        CustomMinimumSize = new Vector2(440, 300), SizeFlagsVertical = SizeFlags.ExpandFill,
    };

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(.97f));
        var v = new VBoxContainer(); v.AddThemeConstantOverride("separation", 8); AddChild(v);
        var head = new HBoxContainer();
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(_title);
        // FocusMode None stops the buttons from taking keyboard focus.
        var x = new Button { Text = "×", FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(28, 26) };
        x.Pressed += () => Visible = false;
        head.AddChild(x);
        v.AddChild(head);
        _text.AddThemeFontSizeOverride("normal_font_size", 14);
        _text.AddThemeColorOverride("default_color", new Color("efe6d2"));
        v.AddChild(_text);
        var close = new Button { Text = "Zamknij", FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ShrinkEnd };
        close.Pressed += () => Visible = false;
        v.AddChild(close);
    }

    public void Show(string title, string text)
    {
        _title.Text = title;
        _text.Text = text;
        // Without this reset, a newly shown text would open at the previous text's scroll
        // position.
        _text.ScrollToLine(0);
        Visible = true;
    }

    /// <summary>
    /// Runs as unhandled input, so Esc closes the panel only if no control consumed it first.
    /// </summary>
    public override void _UnhandledInput(InputEvent e)
    {
        if (!Visible) return;
        if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape)
        {
            Visible = false;
            GetViewport().SetInputAsHandled();
        }
    }
}
