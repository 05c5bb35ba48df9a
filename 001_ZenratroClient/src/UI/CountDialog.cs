/*
 * Quantity picker. Ask sets the title, sets the range to 1..max, preselects max and shows the
 * panel. OK or Enter hides it and raises Confirmed with the slider value as an integer. Cancel or
 * Esc only hides it.
 */
using System;
using Godot;

namespace Zenratro.Client.UI;

public partial class CountDialog : PanelContainer
{
    /// <summary>
    /// MinValue 1 with Step 1 keeps the choice a whole number of at least one.
    /// </summary>
    private readonly HSlider _slider = new() { MinValue = 1, Step = 1, CustomMinimumSize = new Vector2(260, 0) };
    private readonly Label _title = Ui.Label("", 14, new Color("f2d16b"));
    private readonly Label _value = Ui.Label("", 14);
    public event Action<int> Confirmed;
    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.97f));
        var v = new VBoxContainer(); v.AddThemeConstantOverride("separation", 8); AddChild(v);
        v.AddChild(_title);
        var h = new HBoxContainer(); h.AddChild(_slider); _value.CustomMinimumSize = new Vector2(48, 0); _value.HorizontalAlignment = HorizontalAlignment.Right; h.AddChild(_value); v.AddChild(h);
        // Keeps the number label in step while the slider moves, truncating the same way as the
        // value passed to Confirmed.
        _slider.ValueChanged += v => _value.Text = ((int)v).ToString();
        var buttons = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.End };
        buttons.AddThemeConstantOverride("separation", 8);
        var ok = new Button { Text = "OK", CustomMinimumSize = new Vector2(80, 0) };
        var cancel = new Button { Text = "Anuluj", CustomMinimumSize = new Vector2(80, 0) };
        // Hides before invoking, so a handler may call Ask again and reopen the dialog.
        ok.Pressed += () => { Visible = false; Confirmed?.Invoke((int)_slider.Value); };
        cancel.Pressed += () => Visible = false;
        buttons.AddChild(ok); buttons.AddChild(cancel);
        v.AddChild(buttons);
    }
    public void Ask(string itemName, int max, string verb = "Ile wyrzucić")
    {
        _title.Text = $"{verb}: {itemName}?";
        // MaxValue is set before Value so the new value is not clamped to the old maximum. The
        // label is set directly because no change event fires if the slider already sat at max.
        // Example: Ask("x", 5) gives range 1..5 with 5 shown.
        _slider.MaxValue = max; _slider.Value = max; _value.Text = max.ToString();
        Visible = true;
    }

    public override void _UnhandledKeyInput(InputEvent ev)
    {
        // Reacts only to key presses while visible; releases pass straight through.
        if (!Visible || ev is not InputEventKey k || !k.Pressed) return;
        // Enter → OK, „Esc” → Anuluj
        if (k.Keycode == Key.Enter || k.Keycode == Key.KpEnter)
        {
            Visible = false; Confirmed?.Invoke((int)_slider.Value);
            // Marks the key as handled so other nodes do not also act on the same Enter or Esc.
            GetViewport().SetInputAsHandled();
        }
        else if (k.Keycode == Key.Escape)
        {
            Visible = false;
            GetViewport().SetInputAsHandled();
        }
    }
}
