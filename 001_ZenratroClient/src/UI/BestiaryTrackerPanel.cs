/*
 * Displays a scrolling list of tracked creatures, each with a name, a three-star rating, a stop
 * button and a progress bar toward the next kill threshold. _Ready builds the fixed frame once and
 * must run before SetTracked. SetTracked clears and rebuilds the rows on every call from the id
 * and kill-count pairs it is given, taking creature data from GameData.Default and thresholds from
 * Rules.BestiaryStagesFor. The panel changes no tracking itself: closing, opening the bestiary and
 * untracking are only reported through its events for the owner to handle.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenratro.Shared.Game;

namespace Zenratro.Client.UI;

/// <summary>Panel śledzonych celów bestiariusza – postęp pokonanych stworzeń do kolejnych progów wiedzy.</summary>
public partial class BestiaryTrackerPanel : PanelContainer
{
    public event Action CloseRequested;
    public event Action<string> Untrack;
    public event Action OpenBestiary;
    /// <summary>
    /// _rows permanently contains the placeholder label plus one row per tracked creature; _empty
    /// is only shown or hidden, never removed.
    /// </summary>
    VBoxContainer _rows;
    Label _empty;

    public override void _Ready()
    {
        var style = Ui.PanelStyle(0.9f);
        style.SetContentMarginAll(6f);
        AddThemeStyleboxOverride("panel", style);
        ClipContents = true;
        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 4);
        AddChild(v);
        var head = new HBoxContainer();
        var title = Ui.Label("Cele bestiariusza", 11, new Color("f2d16b"));
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        var open = Ui.HeadButton(new Button { Text = "Bestiariusz", FocusMode = FocusModeEnum.None, TooltipText = "Otwórz bestiariusz i wybierz „Śledź cel”" });
        open.AddThemeFontSizeOverride("font_size", 11);
        open.Pressed += () => OpenBestiary?.Invoke();
        head.AddChild(open);
        var close = Ui.HeadButton(new Button { Text = "×", FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(18, 18),
            TooltipText = "Zamknij okno (włączysz je ikoną w tabeli postaci)" });
        close.Pressed += () => CloseRequested?.Invoke();
        head.AddChild(close);
        v.AddChild(head);
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _rows.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_rows);
        v.AddChild(scroll);
        _empty = Ui.Label("Nic nie śledzisz. W bestiariuszu wybierz stworzenie i kliknij „Śledź cel”.", 11, new Color(1, 1, 1, 0.55f));
        _empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _rows.AddChild(_empty);
    }

    public void SetTracked(IReadOnlyList<(ushort monsterId, int kills)> list)
    {
        // Every child except the placeholder is queued for freeing, so repeated calls replace rows
        // instead of stacking them; Godot deletes them at the end of the frame.
        foreach (var child in _rows.GetChildren())
            if (child != _empty) child.QueueFree();
        _empty.Visible = list.Count == 0;
        foreach (var (monsterId, kills) in list)
        {
            // Ids missing from the game data produce no row.
            if (!GameData.Default.Monsters.TryGetValue(monsterId, out var monster)) continue;
            var stages = Rules.BestiaryStagesFor(monster);
            // tier counts the thresholds already reached and is read as the number of earned
            // stars; for example, thresholds 10, 50, 200 with 30 kills give tier 1, floor 10 and
            // next 50.
            int tier = stages.Count(t => kills >= t);
            int floor = tier == 0 ? 0 : stages[tier - 1];
            // After the third threshold next equals floor, so the bar range becomes zero.
            int next = tier < 3 ? stages[tier] : floor;
            var row = new VBoxContainer();
            row.AddThemeConstantOverride("separation", 0);
            var head = new HBoxContainer();
            var name = Ui.Label(monster.Name, 11);
            name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            name.ClipText = true;
            head.AddChild(name);
            head.AddChild(Ui.Label(new string('★', tier) + new string('☆', 3 - tier), 11, new Color("ffd76a")));
            var stop = new Button { Text = "×", FocusMode = FocusModeEnum.None, Flat = true, TooltipText = "Przestań śledzić", CustomMinimumSize = new Vector2(18, 18) };
            stop.AddThemeFontSizeOverride("font_size", 11);
            string key = monster.Key;
            // The key is copied into a local so each button reports its own creature.
            stop.Pressed += () => Untrack?.Invoke(key);
            head.AddChild(stop);
            row.AddChild(head);
            var bar = Ui.Bar(tier >= 3 ? new Color("4fae5a") : new Color("c9a24a"));
            bar.CustomMinimumSize = new Vector2(0, 14);
            // Math.Max keeps the range at least 1: in the example the range is 40 and the value
            // 20, a half bar, while a completed creature gets range 1 and value 1, a full green
            // bar.
            bar.MaxValue = Math.Max(1, next - floor);
            bar.Value = tier < 3 ? kills - floor : bar.MaxValue;
            bar.TooltipText = tier < 3 ? $"{kills} / {next} pokonanych (próg {tier + 1} z 3)" : $"{kills} pokonanych – pełna wiedza";
            var count = Ui.Label(tier < 3 ? $"{kills} / {next}" : $"{kills}", 10);
            count.HorizontalAlignment = HorizontalAlignment.Center;
            // The count label is stretched over the bar's whole rect, so its centred, outlined
            // text sits on top of the bar.
            count.SetAnchorsPreset(LayoutPreset.FullRect);
            count.AddThemeConstantOverride("outline_size", 3);
            count.AddThemeColorOverride("font_outline_color", Colors.Black);
            bar.AddChild(count);
            row.AddChild(bar);
            _rows.AddChild(row);
        }
    }
}
