/*
 * Builds the left status panel and the shared control factories it uses, and provides a
 * transparent drop layer over the game world. The static helpers produce labels, compact and icon
 * buttons and thin progress bars; each copies the theme's flat styleboxes before changing them.
 * StatusPanel builds its rows and button grid in _Ready, and Refresh then rewrites them from the
 * ClientWorld stats, skills, equipment bonuses and conditions. Each icon button raises one of the
 * panel's events for the owner to handle. WorldDropZone catches mouse input only while a drag is
 * in progress and reports each accepted drop as a source code with a canvas-global point.
 */
using System;
using System.Linq;
using Godot;
using Zenratro.Client.World;
using Rules = Zenratro.Shared.Game.Rules;

namespace Zenratro.Client.UI;

/// <summary>Wspólne pomocnicze elementy interfejsu.</summary>
internal static class Ui
{
    /// <summary>Rozmiar czcionki nagłówków.</summary>
    public const int HeadFont = 11;
    /// <summary>
    /// The alpha is raised to at least 0.9, so the default 0.72 and a passed 0.5 both become 0.9,
    /// while the panel's 0.95 passes through unchanged.
    /// </summary>
    public static StyleBoxFlat PanelStyle(float alpha = 0.72f) => UiTheme.Glass(Math.Max(alpha, 0.9f));

    /// <summary>
    /// The font face is chosen once, at creation, from the starting size; changing the size later
    /// keeps that face.
    /// </summary>
    public static Label Label(string text, int size = 14, Color? color = null)
    {
        var l = new Label { Text = text };
        l.AddThemeFontSizeOverride("font_size", size);
        // dwie grubości: od 20 px krój nagłówków, od 15 px pogrubiony
        if (size >= 20) l.AddThemeFontOverride("font", UiTheme.Heading);
        else if (size >= 15) l.AddThemeFontOverride("font", UiTheme.Bold);
        if (color != null) l.AddThemeColorOverride("font_color", color.Value);
        return l;
    }

    /// <summary>
    /// Each theme stylebox is duplicated before its margins change, so the shared theme resource is
    /// left untouched; states without a StyleBoxFlat are skipped.
    /// </summary>
    public static T Compact<T>(T b, int side = 5) where T : Button
    {
        foreach (var k in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
        {
            if (b.GetThemeStylebox(k, "Button") is not StyleBoxFlat src) continue;
            var s = (StyleBoxFlat)src.Duplicate();
            s.ContentMarginLeft = s.ContentMarginRight = side;
            s.ContentMarginTop = s.ContentMarginBottom = 3;
            b.AddThemeStyleboxOverride(k, s);
        }
        b.AddThemeFontSizeOverride("font_size", 13);
        return b;
    }

    /// <summary>Przycisk w nagłówku: stała wysokość 18 px, węższe marginesy i czcionka 10 px.</summary>
    public static Button HeadButton(Button b)
    {
        // Compact runs first so that the loop below reads its overrides back and only narrows top
        // and bottom to 1 px, keeping the 4 px sides; the 13 px font is then replaced by 10 px.
        Compact(b, 4);
        foreach (var k in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
        {
            if (b.GetThemeStylebox(k, "Button") is not StyleBoxFlat src) continue;
            var s = (StyleBoxFlat)src.Duplicate();
            s.ContentMarginTop = s.ContentMarginBottom = 1;
            b.AddThemeStyleboxOverride(k, s);
        }
        b.AddThemeFontSizeOverride("font_size", 10);
        // Only the height is fixed; the width keeps whatever minimum the button already had.
        b.CustomMinimumSize = new Vector2(b.CustomMinimumSize.X, 18);
        return b;
    }

    /// <summary>Przycisk-ikona: grafika z zestawu ikon interfejsu; bez grafiki awaryjny tekst.</summary>
    public static Button IconButton(string icon, string fallback, string tip, int size = 34, bool toggle = false)
    {
        var b = new Button { FocusMode = Control.FocusModeEnum.None, TooltipText = tip };
        b.ToggleMode = toggle;
        b.CustomMinimumSize = new Vector2(size, size);
        if (UiIcons.Get(icon) is { } t)
        {
            b.Icon = t;
            b.ExpandIcon = true;
            b.IconAlignment = HorizontalAlignment.Center;
            b.VerticalIconAlignment = VerticalAlignment.Center;
            // Worked values: 34 px and up gives 1 px, 26 to 33 px gives 2 px, and smaller buttons,
            // such as the 22 px ones in the status panel, also get 1 px.
            int margin = size >= 34 ? 1 : (size >= 26 ? 2 : 1);   // od 34 px wypełnienie 1 px
            foreach (var key in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
            {
                if (b.GetThemeStylebox(key, "Button") is not StyleBoxFlat src) continue;
                var sb = (StyleBoxFlat)src.Duplicate();
                sb.SetContentMarginAll(margin);
                b.AddThemeStyleboxOverride(key, sb);
            }
            if (toggle)
            {
                // The accented stylebox is applied to both pressed and hover_pressed, so a toggled
                // button keeps its 2 px border while the pointer is over it.
                if ((b.GetThemeStylebox("pressed", "Button") as StyleBoxFlat)?.Duplicate() is StyleBoxFlat pressed)
                {
                    pressed.BorderColor = UiTheme.Accent;
                    pressed.SetBorderWidthAll(2);
                    b.AddThemeStyleboxOverride("pressed", pressed);
                    b.AddThemeStyleboxOverride("hover_pressed", pressed);
                }
            }
        }
        else
        {
            // Without an icon texture the button shows the fallback text with 2 px side margins
            // instead.
            b.Text = fallback;
            Compact(b, 2);
        }
        return b;
    }

    public static ProgressBar Bar(Color fill)
    {
        // Antialiasing is turned off on both boxes, and the fill gets a 1 px top edge in a colour
        // 30% lighter than the fill.
        var bar = new ProgressBar { ShowPercentage = false, CustomMinimumSize = new Vector2(0, 12) };
        var bg = UiTheme.Box(new Color(0, 0, 0, 0.5f), UiTheme.Line, 3);
        bg.AntiAliasing = false;
        var fg = UiTheme.Box(fill, fill.Lightened(0.3f), 3, borderW: 0);
        fg.AntiAliasing = false;
        fg.BorderWidthTop = 1;
        bar.AddThemeStyleboxOverride("background", bg);
        bar.AddThemeStyleboxOverride("fill", fg);
        return bar;
    }
}

/// <summary>Lewy pasek: suwaki HP/MP i umiejętności bohatera.</summary>
public partial class StatusPanel : PanelContainer
{
    private readonly Label _name = Ui.Label("", 15, new Color("f2d16b"));
    private readonly Label _combat = Ui.Label("", 12, new Color("c8c0b0"));   // profesja, atak i obrona
    private readonly Label _conditions = Ui.Label("", 12, new Color("9be07a"));
    /// <summary>
    /// Keyed by the row's display name; Set, Refresh and Bonused look rows up by the same strings,
    /// so a name that does not match one created in _Ready throws at lookup.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, (Label value, ProgressBar bar)> _rows = new();

    // siatka przycisków-ikon bohatera
    public readonly GridContainer Buttons = new() { Columns = 3 };

    /// <summary>Przyciski-ikony pasa po kluczu grafiki (np. „btn_news”), żeby zewnętrzne okno
    /// mogło podświetlić wybrany przycisk bez przechodzenia po dzieciach pasa.</summary>
    public readonly System.Collections.Generic.Dictionary<string, Button> ButtonsByIcon = new();

    /// <summary>
    /// Each event is raised from a button press through ?.Invoke, so a press with no subscriber
    /// does nothing.
    /// </summary>
    public event Action? AchievementsRequested;
    public event Action? OutfitRequested;
    public event Action? BestiaryRequested;
    public event Action? QuestLogRequested;
    public event Action? ReputationRequested;
    public event Action? TalentsRequested;
    public event Action? WeeklyRequested;
    public event Action? RecipeBookRequested;
    public event Action? LogoutRequested;
    public event Action? SettingsRequested;
    public event Action? NewsRequested;

    private GridContainer _grid = null!;

    public override void _Ready()
    {
        // The 0.95 alpha is above the 0.9 floor in PanelStyle, so it is used as given.
        var style = Ui.PanelStyle(0.95f);
        style.SetContentMarginAll(5);
        AddThemeStyleboxOverride("panel", style);
        // The panel and its column ignore the mouse, so only the buttons and the skill labels
        // switched to Pass in Refresh take pointer input.
        MouseFilter = MouseFilterEnum.Ignore;

        var col = new VBoxContainer();
        col.MouseFilter = MouseFilterEnum.Ignore;
        col.AddThemeConstantOverride("separation", 3);
        AddChild(col);

        // The label was built at 15 px and so already got the bold face; shrinking it to 11 px
        // keeps that face.
        _name.AddThemeFontSizeOverride("font_size", 11);
        col.AddChild(_name);

        // Three columns match the three children added by each Row (name, value, bar) and by
        // Separator, keeping every entry on one line.
        _grid = new GridContainer { Columns = 3, MouseFilter = MouseFilterEnum.Ignore };
        _grid.AddThemeConstantOverride("h_separation", 5);
        _grid.AddThemeConstantOverride("v_separation", 1);
        col.AddChild(_grid);
        Row("Poziom", "8e6fd1"); Row("Życie", "c0392b"); Row("Mana", "2f6fd0");
        Separator();
        Row("Miecz", "c9a24a"); Row("Topór", "c9a24a"); Row("Obrona", "c9a24a");
        Row("Magia", "8e6fd1"); Row("Dystans", "c9a24a");

        _combat.AddThemeFontSizeOverride("font_size", 11);
        _combat.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _combat.CustomMinimumSize = new Vector2(10, 0);
        _name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        _name.CustomMinimumSize = new Vector2(10, 0);
        col.AddChild(_combat);

        // przyciski bohatera — ikony zamiast tekstu, po 7 w rzędzie
                Buttons.AddThemeConstantOverride("h_separation", 3);
        Buttons.AddThemeConstantOverride("v_separation", 3);
        // Seven columns replace the three from the field initializer, so the eleven buttons fill a
        // row of seven and a row of four; the 2 px spacings set next replace the 3 px ones.
        Buttons.Columns = 7;
        Buttons.AddThemeConstantOverride("h_separation", 2);
        Buttons.AddThemeConstantOverride("v_separation", 2);
        // tooltip: nazwa przycisku i opis
        void Add(string icon, string text, string tip, Action act)
        { Button b = Ui.IconButton(icon, text, text + "\n" + tip, 22); b.Pressed += act; Buttons.AddChild(b); ButtonsByIcon[icon] = b; }
        // Each tooltip joins the button's name and its description with a newline.
        Add("btn_achievements", "Osiągnięcia", "Zdobyte osiągnięcia i tytuły", () => AchievementsRequested?.Invoke());

        Add("btn_outfit", "Wygląd", "Stroje i wierzchowce", () => OutfitRequested?.Invoke());
        Add("btn_bestiary", "Bestiariusz", "Pokonane stworzenia, ich siła i łup", () => BestiaryRequested?.Invoke());
        Add("btn_quests", "Zadania", "Quest Log: zadania w toku i zakończone", () => QuestLogRequested?.Invoke());
                Add("btn_recipes", "Receptury", "Księga receptur – rzemiosło: poziomy, znane i nieznane receptury", () => RecipeBookRequested?.Invoke());
        Add("btn_reputation", "Reputacja", "Frakcje: poziomy reputacji i nagrody", () => ReputationRequested?.Invoke());
        Add("btn_talents", "Talenty", "Awans profesji (poz. 100) i talenty", () => TalentsRequested?.Invoke());
        Add("btn_weekly", "Wyzwania", "Wyzwania tygodnia i zlecenie dnia (Odznaki Taberny)", () => WeeklyRequested?.Invoke());
        Add("btn_news", "Co nowego", "Historia aktualizacji gry: numer, data i lista zmian", () => NewsRequested?.Invoke());
        Add("btn_settings", "Ustawienia", "Ustawienia klienta: skróty klawiszowe (CTRL+K), interfejs, dźwięk i muzyka", () => SettingsRequested?.Invoke());
        Add("btn_logout", "Wyloguj", "Wyjście do okna logowania (CTRL+Q albo CTRL+L)", () => LogoutRequested?.Invoke());

        _conditions.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(_conditions);
    }

    private void Separator()
    {
        // lekka przerwa między parametrami bytu a umiejętnościami
        for (int i = 0; i < 3; i++) _grid.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4) });
    }

    private void Row(string name, string color)
    {
        _grid.AddChild(Ui.Label(name, 11, new Color("d8c9a8")));
        var v = Ui.Label("", 11);
        v.HorizontalAlignment = HorizontalAlignment.Right;
        v.CustomMinimumSize = new Vector2(50, 0);
        _grid.AddChild(v);
        var bar = Ui.Bar(new Color(color));
        bar.CustomMinimumSize = new Vector2(0, 9);                // cieńsze paski w rzędach
        bar.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        bar.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        _grid.AddChild(bar);
        _rows[name] = (v, bar);
    }

    /// <summary>
    /// MaxValue is at least 1, so a maximum of 0 cannot give an empty range; value is clamped into
    /// 0..MaxValue, so HP 120 of a max 100 shows a full bar while the text still reads 120/100.
    /// </summary>
    private void Set(string row, string text, double value, double max, string? tip = null)
    {
        var (label, bar) = _rows[row];
        label.Text = text;
        bar.MaxValue = Math.Max(1, max);
        bar.Value = Math.Clamp(value, 0, bar.MaxValue);
        if (tip != null) bar.TooltipText = tip;
    }

    /// <summary>
    /// Expects _Ready to have created the rows first.
    /// </summary>
    public void Refresh(string name, ClientWorld world)
    {
        var s = world.Stats;
        _name.Text = name;
                // Worked example: ExpThisLevel 1000, ExpNextLevel 1500, Exp 1250 gives span 500
                // and have 250, so the bar is half full and the tooltip says 50%, computed in
                // integer arithmetic on longs.
                long span = Math.Max(1, s.ExpNextLevel - s.ExpThisLevel);
        long have = Math.Clamp(s.Exp - s.ExpThisLevel, 0, span);
        Set("Poziom", s.Level.ToString(), have, span);
        _rows["Poziom"].bar.TooltipText = $"Doświadczenie {s.Exp} / {s.ExpNextLevel} ({have * 100 / span}%)";
        Set("Życie", $"{s.Hp}/{s.MaxHp}", s.Hp, s.MaxHp);
        Set("Mana", $"{s.Mana}/{s.MaxMana}", s.Mana, s.MaxMana);
        var sk = world.Skills;
        void Bonused(string row, Zenratro.Shared.Game.SkillType t)
        {
            // The number shown is the base level plus the equipment bonus, while the bar shows
            // only progress toward the next level on a 0 to 100 scale; skill 40 with bonus −3
            // shows 37 and a tooltip starting "40 − 3 z ekwipunku".
            int skill = sk[(int)t].Level;
            int bonus = world.SkillBonus[(int)t];
            // procent do następnego poziomu
            string tip = $"{sk[(int)t].Progress}% do następnego poziomu";
            if (bonus != 0)
                tip = $"{skill} {(bonus > 0 ? "+" : "−")} {Math.Abs(bonus)} z ekwipunku\n" + tip;
            Set(row, (skill + bonus).ToString(), sk[(int)t].Progress, 100, tip);
            // zielony = bonus z ekwipunku, czerwony = kara
            var lbl = _rows[row].value;
            lbl.TooltipText = tip;
            lbl.MouseFilter = MouseFilterEnum.Pass;   // tooltip pokazuje się też na sam napis, nie tylko na suwak
            if (bonus > 0) lbl.AddThemeColorOverride("font_color", new Color(0.45f, 0.9f, 0.45f));
            else if (bonus < 0) lbl.AddThemeColorOverride("font_color", new Color(0.95f, 0.45f, 0.4f));
            else lbl.RemoveThemeColorOverride("font_color");
        }
        Bonused("Miecz", Zenratro.Shared.Game.SkillType.Sword);
        Bonused("Topór", Zenratro.Shared.Game.SkillType.Axe);
        Bonused("Obrona", Zenratro.Shared.Game.SkillType.Defense);
        Bonused("Magia", Zenratro.Shared.Game.SkillType.Magic);
        Bonused("Dystans", Zenratro.Shared.Game.SkillType.Distance);
        // profesja, wolne punkty talentów, atak i obrona
        _combat.Text = $"{Zenratro.Shared.Game.Rules.VocationName(s.Vocation, s.Promoted)}" +
            (s.TalentPoints > 0 ? $"   ·   ✦ {s.TalentPoints} pkt talentów" : "")
            + $"\nAtak {s.Attack}   ·   Obrona {s.Armor}";
        // GetTicksMsec counts milliseconds since engine start, and EndsAt is compared directly in
        // those units.
        double now = Godot.Time.GetTicksMsec();
        // Expired conditions are removed from the world's own list, not just hidden, so any other
        // code reading world.Conditions sees them gone after a refresh.
        world.Conditions.RemoveAll(c => c.EndsAt <= now);
        _conditions.Text = string.Join("   ", world.Conditions.Select(c =>
        {
            string cname = c.Type == Zenratro.Shared.Game.ConditionType.Fed
                ? "Sytość"
                : Zenratro.Shared.Game.GameData.Default.Conditions[c.Type].Name;
            // The remaining time is rounded up, so 1500 ms left shows as 2 s and 1 ms left shows
            // as 1 s.
            return $"{cname}: {Math.Ceiling((c.EndsAt - now) / 1000)} s";
        }));
        // Hiding the label when nothing is active keeps an empty line out of the column.
        _conditions.Visible = world.Conditions.Count > 0;
    }
}

/// <summary>Wierzchnia warstwa świata: upuszczenie przedmiotu z ekwipunku na ziemię.</summary>
public partial class WorldDropZone : Control
{
    public event Action<int, Vector2>? Dropped;   // (kod źródła, punkt zrzutu)

    /// <summary>
    /// Ignoring the mouse by default lets clicks and hovers pass through to the world beneath.
    /// </summary>
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Notification(int what)
    {
        // The layer becomes a drop target only between the start and end of a drag anywhere in the
        // viewport, then goes back to ignoring the mouse.
        if (what == NotificationDragBegin) MouseFilter = MouseFilterEnum.Stop;
        else if (what == NotificationDragEnd) MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// Only integer payloads are accepted: codes below 3000, or codes that ItemSlot.IsGround
    /// accepts.
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data) =>
        data.VariantType == Variant.Type.Int && ((int)data < Rules.StorageRef || ItemSlot.IsGround((int)data));

    /// <summary>
    /// The drop position is local to this control; multiplying by the canvas transform turns it
    /// into a canvas-global point for the Dropped handler.
    /// </summary>
    public override void _DropData(Vector2 atPosition, Variant data) =>
        Dropped?.Invoke((int)data, GetGlobalTransformWithCanvas() * atPosition);
}
