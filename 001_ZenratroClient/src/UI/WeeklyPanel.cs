/*
 * A Godot panel builds its whole widget tree in code in _Ready: a title bar with a close button,
 * two toggle tabs, a daily page with one wrapped label, and a weekly page. The weekly page holds a
 * deadline label, a badge count, a scrolling list of challenge cards, a bonus line and a fixed
 * tip. Apply pushes fresh data in: it sets the labels, discards the old cards, builds one card per
 * challenge through Row, and counts finished ones for the bonus line. Reroll buttons only raise
 * RerollRequested with the challenge key, and the panel redraws only on the next Apply.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zenratro.Client.UI;

/// <summary>Wyzwanie tygodnia nagradzane odznakami Taberny.</summary>
public sealed record WeeklyChallenge(string Key, string Kind, string Name, int Have, int Need, int Badges, bool Done);

public partial class WeeklyPanel : PanelContainer
{
    /// <summary>
    /// Carries the Key of the challenge whose reroll button was pressed; the panel changes nothing
    /// itself and waits for the next Apply.
    /// </summary>
    public event Action<string>? RerollRequested;

    private Button _tabDaily = null!, _tabWeekly = null!;
    private Control _dailyPage = null!, _weeklyPage = null!;
    private Label _dailyText = null!, _until = null!, _badges = null!, _bonus = null!;
    private VBoxContainer _rows = null!;
    /// <summary>
    /// Reroll count from the last Apply; Row offers reroll buttons only while it is above zero.
    /// </summary>
    private int _rerolls;

    /// <summary>
    /// Kinds missing here fall back to a bullet in Row.
    /// </summary>
    private static readonly Dictionary<string, string> KindIcons = new()
    {
        ["Łowy"] = "⚔", ["Boss"] = "☠", ["Kraina"] = "🧭", ["Arena"] = "🏟",
        ["Zbieractwo"] = "🌿", ["Rzemiosło"] = "🔨", ["Drużyna"] = "👥",
    };

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.97f));

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 8);
        AddChild(root);

        // Pasek tytułowy z ×
        var head = new HBoxContainer();
        var title = Ui.Label("📜 Tablica ogłoszeń", 17, CraftUi.Gold);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        var close = new Button { Text = "×", FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(28, 26) };
        // Closing only hides the panel, so all nodes and the last applied data stay in place.
        close.Pressed += () => Visible = false;
        head.AddChild(close);
        root.AddChild(head);

        var tabs = new HBoxContainer();
        tabs.AddThemeConstantOverride("separation", 6);
        _tabDaily = new Button { Text = "Zlecenie dnia", ToggleMode = true, FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _tabWeekly = new Button { Text = "Wyzwania tygodnia", ToggleMode = true, FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // A second press on a toggle button would unpress it, so ShowTab sets ButtonPressed again
        // and the active tab stays pressed.
        _tabDaily.Pressed += () => ShowTab(0);
        _tabWeekly.Pressed += () => ShowTab(1);
        tabs.AddChild(_tabDaily);
        tabs.AddChild(_tabWeekly);
        root.AddChild(tabs);

        // Zakładka: zlecenie dnia
        var daily = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        _dailyText = Ui.Label("", 14, Colors.White);
        _dailyText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        daily.AddChild(_dailyText);
        _dailyPage = daily;
        root.AddChild(daily);

        // Zakładka: tygodniowe wyzwania
        var week = new VBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        week.AddThemeConstantOverride("separation", 6);
        var info = new HBoxContainer();
        _until = Ui.Label("", 12, CraftUi.Dim);
        _until.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        info.AddChild(_until);
        _badges = Ui.Label("", 13, CraftUi.Gold);
        info.AddChild(_badges);
        week.AddChild(info);
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _rows.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_rows);
        week.AddChild(scroll);
        _bonus = Ui.Label("", 13, CraftUi.Green);
        _bonus.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        week.AddChild(_bonus);
        var tip = Ui.Label("Odznaki Taberny wymienisz u Kwatermistrza w świątyni Garum albo Kesh'Ar (stroje, wierzchowiec, ozdoby domu, eliksiry). Nie wypadają przy śmierci i nie da się nimi handlować.", 12, CraftUi.Dim);
        tip.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        week.AddChild(tip);
        _weeklyPage = week;
        root.AddChild(week);

        // Must run after both pages and both tab buttons exist, since ShowTab touches all four.
        ShowTab(1);   // domyślnie tygodniowe wyzwania
    }

    private void ShowTab(int tab)
    {
        // A tab value other than 0 or 1 hides both pages and unpresses both tabs.
        _dailyPage.Visible = tab == 0;
        _weeklyPage.Visible = tab == 1;
        _tabDaily.ButtonPressed = tab == 0;
        _tabWeekly.ButtonPressed = tab == 1;
    }

    public void Apply(bool open, int tab, string daily, string until, int rerolls, int badges,
                      List<WeeklyChallenge> list, bool bonusDone, int bonusBadges)
    {
        _dailyText.Text = daily;
        _until.Text = until;
        _badges.Text = $"🏅 {badges} odznak";
        // Set before the rows are rebuilt because Row reads it.
        _rerolls = rerolls;
        // QueueFree removes the old cards only at the end of the frame, so until then _rows holds
        // them next to the new ones.
        foreach (var child in _rows.GetChildren()) child.QueueFree();
        foreach (var c in list) _rows.AddChild(Row(c));

        int done = 0;
        foreach (var c in list)
            if (c.Done) done++;
        // Example: 2 of 3 challenges done with bonusBadges 50 gives "Komplet (2/3): dodatkowo 50
        // odznak…"; an empty list gives 0/0.
        _bonus.Text = bonusDone
            ? "✔ Komplet wyzwań wykonany – premia i skrzynka tygodniowa odebrane."
            : $"Komplet ({done}/{list.Count}): dodatkowo {bonusBadges} odznak i Skrzynka tygodniowa.";
        // The not-yet-earned bonus is drawn in white at 80% opacity.
        _bonus.AddThemeColorOverride("font_color", bonusDone ? CraftUi.Green : new Color(1f, 1f, 1f, 0.8f));

        // When open is false, the texts and cards still update, but visibility and the current tab
        // are left as they were.
        if (open)
        {
            ShowTab(tab);
            Visible = true;
        }
    }

    private Control Row(WeeklyChallenge c)
    {
        var accent = c.Done ? CraftUi.Green : CraftUi.Gold;
        var card = new PanelContainer();
        var box = UiTheme.Box(new Color(accent, 0.10f), new Color(accent, 0.6f), 8, 1, 8);
        box.BorderWidthLeft = 5;              // pionowy pasek akcentu po lewej
        card.AddThemeStyleboxOverride("panel", box);
        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 4);
        card.AddChild(v);

        var head = new HBoxContainer();
        var name = Ui.Label($"{KindIcons.GetValueOrDefault(c.Kind, "•")} {c.Name}", 14, Colors.White);
        name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        head.AddChild(name);
        head.AddChild(Ui.Label($"🏅 {c.Badges}", 14, CraftUi.Gold));
        v.AddChild(head);

        var prog = new HBoxContainer();
        prog.AddThemeConstantOverride("separation", 8);
        var bar = Ui.Bar(accent);
        // MaxValue is at least 1, so a Need of 0 or below still gives a valid range. Value is
        // capped at Need, so Have 7 of Need 5 shows a full bar while the label reads 7/5.
        bar.MaxValue = Math.Max(1, c.Need);
        bar.Value = Math.Min(c.Have, c.Need);
        bar.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        bar.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        prog.AddChild(bar);
        prog.AddChild(Ui.Label(c.Done ? "✔ wykonane" : $"{c.Have}/{c.Need}", 12, c.Done ? CraftUi.Green : CraftUi.Dim));
        // Finished challenges never get a reroll button, whatever the count.
        if (!c.Done && _rerolls > 0)
        {
            // Ponowne losowanie wyzwania (raz w tygodniu, postęp przepada).
            var btn = Ui.Compact(new Button { Text = "↻ Losuj ponownie", FocusMode = FocusModeEnum.None,
                                              TooltipText = "Zamień to wyzwanie na inne (raz w tygodniu, postęp przepada)" }, 5);
            // The handler captures only the key string, so each button reports its own challenge.
            var key = c.Key;
            btn.Pressed += () => RerollRequested?.Invoke(key);
            prog.AddChild(btn);
        }
        v.AddChild(prog);

        // The raw Kind text is shown under the bar even when the icon fell back to a bullet.
        v.AddChild(Ui.Label(c.Kind, 11, CraftUi.Dim));
        return card;
    }
}
