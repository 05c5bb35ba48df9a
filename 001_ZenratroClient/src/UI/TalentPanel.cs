/*
 * Shows talent ranks and raises spend and reset requests without changing any points itself.
 * _Ready builds the fixed frame once. Each Open call discards the previous rows, rewrites the info
 * text, creates one row per TalentInfo, decides whether spending and resetting are offered, and
 * then shows the window. Row wires each + button to SpendRequested with that talent's key, while
 * the reset button raises ResetRequested and the close button only hides the panel.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zenratro.Client.UI;

/// <summary>
/// Rank is compared with Max to pick the row colour and to disable spending at the cap.
/// </summary>
public sealed record TalentInfo(string Key, string Name, string Desc, int Rank, int Max);

/// <summary>
/// Okno talentów: licznik wolnych/łącznych punktów, wiersz na każdy talent z paskiem i przyciskiem +.
/// </summary>
public partial class TalentPanel : PanelContainer
{
    public event Action<string> SpendRequested;
    public event Action ResetRequested;

    private VBoxContainer _rows;
    private Label _info;
    private Button _reset;

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.97f));
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 8);
        AddChild(root);

        var header = new HBoxContainer();
        var title = Ui.Label("✦ Talenty", 17, CraftUi.Gold);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);
        var close = new Button { Text = "×", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(28, 26) };
        // Closing only hides the window and raises no event, so listeners are not told.
        close.Pressed += () => Visible = false;
        header.AddChild(close);
        root.AddChild(header);

        _info = Ui.Label("", 13, CraftUi.Dim);
        _info.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        root.AddChild(_info);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _rows.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_rows);
        root.AddChild(scroll);

        _reset = Ui.Compact(new Button { FocusMode = Control.FocusModeEnum.None }, 5);
        _reset.SizeFlagsHorizontal = SizeFlags.ShrinkEnd;
        _reset.Pressed += () => ResetRequested?.Invoke();
        root.AddChild(_reset);
    }

    public void Open(bool promoted, int free, int total, int resetCost, List<TalentInfo> talents)
    {
        // QueueFree frees the old rows at the end of the frame, so repeated Open calls replace the
        // rows instead of stacking them.
        foreach (var child in _rows.GetChildren()) child.QueueFree();
        _info.Text = promoted
            ? $"Wolne punkty: {free} z {total}. Każdy poziom powyżej 100 daje punkt talentu."
            : "Talenty odblokowuje awans w cechu – na 100. poziomie porozmawiaj z Lucją w świątyni Garum (250 000 zł).";
        // Spending is offered only after promotion and only while free points remain.
        foreach (var t in talents) _rows.AddChild(Row(t, promoted && free > 0));
        // N0 groups thousands using the current culture, whose separator may be a non-breaking
        // space; that is replaced with a plain space, so 250000 may read "250 000".
        _reset.Text = $"Rozdaj od nowa ({resetCost:N0} zł)".Replace('\u00A0', ' ');
        // Shown only when points have been spent: a total of 5 with 2 free leaves 3 spent, so the
        // button appears.
        _reset.Visible = promoted && total - free > 0;
        Visible = true;
    }

    private Control Row(TalentInfo t, bool canSpend)
    {
        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", UiTheme.Box(new Color(1f, 0.85f, 0.4f, 0.07f),
            new Color(1f, 0.85f, 0.4f, 0.35f), radius: 6, borderW: 1, margin: 6));
        var hb = new HBoxContainer();
        hb.AddThemeConstantOverride("separation", 8);
        panel.AddChild(hb);
        var texts = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        hb.AddChild(texts);

        var head = new HBoxContainer();
        var name = Ui.Label(t.Name, 15, Colors.White);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(name);
        // Gold at the cap, green when partly ranked, dim at rank 0; for example, 2 / 5 is green.
        head.AddChild(Ui.Label($"{t.Rank} / {t.Max}", 14, t.Rank >= t.Max ? CraftUi.Gold : t.Rank > 0 ? CraftUi.Green : CraftUi.Dim));
        texts.AddChild(head);
        texts.AddChild(Ui.Label(t.Desc, 12, CraftUi.Dim));
        var bar = Ui.Bar(CraftUi.Gold);
        bar.MaxValue = t.Max;
        bar.Value = t.Rank;
        texts.AddChild(bar);

        // Disabled when spending is not allowed or the talent is already at Max, whatever the free
        // points.
        var spend = new Button { Text = "+", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(34, 34), Disabled = !canSpend || t.Rank >= t.Max, TooltipText = "Wydaj punkt talentu" };
        spend.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        spend.Pressed += () => SpendRequested?.Invoke(t.Key);
        hb.AddChild(spend);
        return panel;
    }
}
