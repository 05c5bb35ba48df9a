/*
 * Shows a building plot's construction stages as a list in which earlier stages are marked done,
 * and only the current stage shows its materials, a skill warning and a build button. Open
 * rebuilds the list from the plot name, the zero-based current stage, the player's skill and the
 * given stage records, then makes the panel visible; _Ready must have built the layout first. The
 * build button only raises BuildRequested with no arguments, so the listener decides what to
 * build. The close button just hides the panel.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Zenratro.Client.UI;

/// <summary>Etap budowy – nazwa, wymagany poziom Budownictwa i materiały.</summary>
public sealed record BuildStage(string Name, int Level,
    List<(ushort Item, int Need, int Have)> Materials);

/// <summary>Stan postępu budowy – etap, wymagane materiały, przyciski. Bez autorytetu – zgłasza BuildRequested.</summary>
public partial class BuildPanel : PanelContainer
{
    /// <summary>
    /// Item icon atlas loaded once in _Ready and passed to CraftUi.Icon together with each
    /// material's item id.
    /// </summary>
    Texture2D _items;
    Label _title;
    Label _skill;
    VBoxContainer _body;
    public event Action BuildRequested;

    public override void _Ready()
    {
        _items = GD.Load<Texture2D>("res://assets/items.png");
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.97f));
        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 8);
        AddChild(v);
        var head = new HBoxContainer();
        _title = Ui.Label("", 17, CraftUi.Gold);
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(_title);
        var close = new Button { Text = "×", FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(28, 26) };
        close.Pressed += () => Visible = false;
        head.AddChild(close);
        v.AddChild(head);
        _skill = Ui.Label("", 13, CraftUi.Dim);
        v.AddChild(_skill);
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _body = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _body.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_body);
        v.AddChild(scroll);
    }

    public void Open(string plot, int stage, int skill, List<BuildStage> stages)
    {
        _title.Text = plot;
        // The displayed stage number is capped at the stage count, so with 3 stages and stage 3
        // (all built) it reads 3 of 3, not 4 of 3.
        _skill.Text = $"Budownictwo: {skill}  ·  etap {Math.Min(stage + 1, stages.Count)} z {stages.Count}";
        // Old lines are queued for freeing so each Open replaces the whole list.
        foreach (var child in _body.GetChildren()) child.QueueFree();
        for (int i = 0; i < stages.Count; i++)
        {
            var st = stages[i];
            // Stages before the index count as done; an index at or past the end marks every stage
            // done and none current.
            bool done = i < stage, current = i == stage;
            _body.AddChild(Ui.Label(
                $"{(done ? "✔" : current ? "▶" : "·")} {i + 1}. {st.Name}  (Budownictwo {st.Level})", current ? 15 : 13,
                done ? CraftUi.Green : current ? CraftUi.Gold : CraftUi.Dim));
            if (!current) continue;
            // ok starts from the skill check and is cleared by any material whose have is below
            // need, so the button is enabled only when skill and every material suffice.
            bool ok = skill >= st.Level;
            foreach (var (item, need, have) in st.Materials)
            {
                var line = new HBoxContainer();
                line.AddThemeConstantOverride("separation", 6);
                line.AddChild(new TextureRect { Texture = CraftUi.Icon(_items, item), CustomMinimumSize = new Vector2(24, 24),
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    TextureFilter = CanvasItem.TextureFilterEnum.Nearest });
                line.AddChild(Ui.Label($"{CraftUi.Name(item)}  {have}/{need}", 13, have >= need ? CraftUi.Green : CraftUi.Red));
                _body.AddChild(line);
                if (have < need) ok = false;
            }
            if (skill < st.Level)
                _body.AddChild(Ui.Label($"Za niskie Budownictwo (potrzeba {st.Level}). Trenuj przy piecu do cegieł, tartaku i stołach.",
                    12, CraftUi.Red));
            var btn = new Button { Text = "Buduj", FocusMode = FocusModeEnum.None, Disabled = !ok,
                CustomMinimumSize = new Vector2(140, 30), SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
            btn.Pressed += () => BuildRequested?.Invoke();
            _body.AddChild(btn);
        }
        // A finished house shows this closing message and has no build button.
        if (stage >= stages.Count)
            _body.AddChild(Ui.Label("Dom ukończony. Meble wyrabia się przy warsztacie stolarskim; stawia się je, używając z plecaka (/zabierz – zabiera mebel sprzed ciebie).",
                13, CraftUi.Green));
        Visible = true;
    }
}
