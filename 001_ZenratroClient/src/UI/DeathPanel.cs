/*
 * Full-screen translucent overlay with a centred panel holding a title, a wrapped message set by
 * ShowDeath, and a button. The button only raises RespawnRequested; the panel never hides itself.
 */
using System;
using Godot;

namespace Zenratro.Client.UI;

/// <summary>Ekran śmierci z przyciskiem odrodzenia.</summary>
public partial class DeathPanel : ColorRect
{
    /// <summary>
    /// A field initializer creates the label, so ShowDeath can set its text whether or not _Ready
    /// has run yet.
    /// </summary>
    readonly Label _text = Ui.Label("", 15);
    public event Action RespawnRequested;

    public override void _Ready()
    {
        Color = new Color(0.15f, 0f, 0f, 0.55f);
        // FullRect anchoring stretches the overlay over the whole parent area.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var center = new CenterContainer { }; center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect); AddChild(center);
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(440, 0) };
        panel.AddThemeStyleboxOverride("panel", Ui.PanelStyle(.92f)); center.AddChild(panel);
        var v = new VBoxContainer(); v.AddThemeConstantOverride("separation", 12); panel.AddChild(v);
        var title = Ui.Label("Nie żyjesz", 32, new Color("e05a4a"));
        title.HorizontalAlignment = HorizontalAlignment.Center; v.AddChild(title);
        // A fixed 420 px minimum width plus word wrapping keeps long messages inside the 440 px
        // panel.
        _text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _text.CustomMinimumSize = new Vector2(420, 0); v.AddChild(_text);
        var b = new Button { Text = "Odródź się w świątyni Garum" };
        b.Pressed += () => RespawnRequested?.Invoke();
        v.AddChild(b);
    }

    public void ShowDeath(string text) { _text.Text = text; Visible = true; }
}
