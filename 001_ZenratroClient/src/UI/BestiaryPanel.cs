/*
 * Builds a creature encyclopedia window and keeps it in step with a kill-count map pushed in from
 * outside. SetKills replaces the counts, rebuilds the filtered list and reselects a creature.
 * Select then fills the detail side: a portrait, star rating, a progress bar toward the next
 * threshold, stats and loot. How much it reveals grows with the knowledge stage, which is the
 * number of thresholds the kill count has reached. The search box and list clicks feed the same
 * Refill and Select path, and the track button only raises an event for an outside handler.
 */
using Godot;
using Zenratro.Client.World;
using Zenratro.Shared.Game;

namespace Zenratro.Client.UI;

/// <summary>Klienckie okno bestiariusza: każde stworzenie odkrywa wiedzę w trzech progach –
/// opis i łup, potem szanse łupu i bonus obrażeń, na końcu pełna wiedza z większym bonusem.
/// Dane przychodzą jako mapa ukończeń z serwera; „Śledź cel” dodaje wpis do panelu z pasków
/// postępu do następnego progu wiedzy.</summary>
public partial class BestiaryPanel : PanelContainer
{
    static readonly Color Gold = new("f2d16b");
    static readonly Color Dim = new(1f, 1f, 1f, 0.5f);
    /// <summary>
    /// Monster id to kill count, cleared and refilled on every SetKills; ids missing from it count
    /// as zero kills.
    /// </summary>
    readonly Dictionary<ushort, int> _kills = new();
    /// <summary>
    /// Mirrors the visible rows in order, so list index i always refers to _shown[i].
    /// </summary>
    List<MonsterDef> _shown = new();

    ItemList _list;
    LineEdit _filter;
    TextureRect _portrait;
    Label _title, _count, _stage, _bonus;
    ProgressBar _bar;
    RichTextLabel _info;
    GridContainer _loot;
    Texture2D _items;
    /// <summary>
    /// Zero means nothing is selected yet, which lets SetKills pick a default entry.
    /// </summary>
    ushort _selected;

    public HashSet<ushort> Tracked { get; } = new();
    Button _track;

    public event System.Action<string> TrackToggled;

    public override void _Ready()
    {
        _items = GD.Load<Texture2D>("res://assets/items.png");
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.97f));

        var vb = new VBoxContainer();
        vb.AddThemeConstantOverride("separation", 8);
        AddChild(vb);
        var head = new HBoxContainer();
        var title = Ui.Label("📖 Bestiariusz", 16, Gold);
        title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        head.AddChild(title);
        var close = new Button { Text = "×", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(28, 26) };
        close.Pressed += () => Visible = false;
        head.AddChild(close);
        vb.AddChild(head);

        var body = new HBoxContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 12);
        vb.AddChild(body);

        var left = new VBoxContainer { CustomMinimumSize = new Vector2(350, 0) };
        _filter = new LineEdit { PlaceholderText = "Szukaj stworzenia…", ClearButtonEnabled = true };
        _filter.TextChanged += _ => Refill();
        left.AddChild(_filter);
        _list = new ItemList
        {
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            FocusMode = Control.FocusModeEnum.None,
            FixedIconSize = new Vector2I(28, 28),
        };
        _list.AddThemeFontSizeOverride("font_size", 13);
        _list.ItemSelected += i =>
        {
            // The index arrives as a long and is bounds-checked against _shown before it is used
            // to look up the creature id.
            if (i >= 0 && i < _shown.Count) Select(_shown[(int)i].Id);
        };
        left.AddChild(_list);
        body.AddChild(left);

        var right = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        right.AddThemeConstantOverride("separation", 6);
        body.AddChild(right);

        // portret + nazwa + etapy wiedzy + pasek postępu do następnego progu
        var top = new HBoxContainer();
        top.AddThemeConstantOverride("separation", 10);
        _portrait = new TextureRect
        {
            CustomMinimumSize = new Vector2(104, 104),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
        };
        var portraitFrame = new PanelContainer();
        portraitFrame.AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.5f));
        portraitFrame.AddChild(_portrait);
        top.AddChild(portraitFrame);
        var names = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _title = Ui.Label("", 18, Gold);
        _count = Ui.Label("", 13);
        _stage = Ui.Label("", 13, new Color("ffd76a"));
        _bar = Ui.Bar(new Color("c9a24a"));
        _bar.CustomMinimumSize = new Vector2(0, 10);
        _bonus = Ui.Label("", 12, new Color("9be07a"));
        _bonus.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        names.AddChild(_title);
        names.AddChild(_count);
        names.AddChild(_stage);
        names.AddChild(_bar);
        names.AddChild(_bonus);
        _track = Ui.Compact(new Button
        {
            Text = "Śledź cel",
            FocusMode = Control.FocusModeEnum.None,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            TooltipText = "Dodaj do okna „Cele bestiariusza” – pasek postępu do następnego progu wiedzy",
        }, 6);
        // Raises the event with the creature's key rather than its id; ids with no definition are
        // ignored.
        _track.Pressed += () => { if (GameData.Default.Monsters.TryGetValue(_selected, out var def)) TrackToggled?.Invoke(def.Key); };
        names.AddChild(_track);
        top.AddChild(names);
        right.AddChild(top);
        _info = new RichTextLabel { BbcodeEnabled = true, FitContent = true, ScrollActive = false, CustomMinimumSize = new Vector2(0, 90) };
        _info.AddThemeFontSizeOverride("normal_font_size", 13);
        right.AddChild(_info);

        right.AddChild(Ui.Label("Łup", 14, Gold));
        var loot = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _loot = new GridContainer { Columns = 2, SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _loot.AddThemeConstantOverride("h_separation", 12);
        _loot.AddThemeConstantOverride("v_separation", 4);
        loot.AddChild(_loot);
        right.AddChild(loot);

        vb.AddChild(Ui.Label(
            $"Progi wiedzy: {Rules.BestiaryStages[0]} – opis i łup, {Rules.BestiaryStages[1]} – szanse łupu i " +
            $"+3% obrażeń, {Rules.BestiaryStages[2]} – +6% obrażeń i −5% otrzymywanych. Bossowie: 1, 2 i 3 " +
            "pokonania.", 11, Dim));
    }

    /// <summary>Pełna, autorytatywna mapa ukończeń (rozmiar bestiariusza, nie obserwowane stworzenia).</summary>
    public void SetKills(IEnumerable<(ushort Id, int Kills)> kills)
    {
        _kills.Clear();
        foreach (var (id, n) in kills) _kills[id] = n;
        // Refill runs before Select so that _shown is current when the default entry is chosen.
        Refill();
        // With nothing selected, the first listed creature with at least one kill is chosen,
        // otherwise the first listed one; an existing selection is redrawn with the new counts.
        if (_selected == 0 && _shown.Count > 0)
            Select((_shown.FirstOrDefault(m => Kills(m) > 0) ?? _shown[0]).Id);
        else if (_selected != 0)
            Select(_selected);
    }

    int Kills(MonsterDef m) => _kills.GetValueOrDefault(m.Id);

    /// <summary>
    /// Counts how many thresholds n has reached, giving a stage from 0 up; with thresholds 5, 25
    /// and 100, n = 30 meets two of them and yields stage 2.
    /// </summary>
    static int StageOf(MonsterDef m, int n) => Rules.BestiaryStagesFor(m).Count(t => n >= t);

    /// <summary>
    /// Town animals and creatures that give no experience are left out, and the rest are ordered by
    /// experience, then by name.
    /// </summary>
    static IEnumerable<MonsterDef> All() => GameData.Default.Monsters.Values
        .Where(m => !m.TownAnimal && m.Exp > 0)
        .OrderBy(m => m.Exp).ThenBy(m => m.Name);

    void Refill()
    {
        // Returns early when called before _Ready has built the controls.
        if (_list == null) return;
        var f = _filter.Text.Trim().ToLowerInvariant();
        // The filter is trimmed and lowercased to match names case-insensitively; an empty filter
        // keeps every creature.
        _shown = All().Where(m => f == "" || m.Name.ToLowerInvariant().Contains(f)).ToList();
        _list.Clear();
        foreach (var m in _shown)
        {
            var n = Kills(m);
            var knowledge = StageOf(m, n);
            // Filled stars equal the stage and hollow stars fill the rest of the three.
            var stars = new string('★', knowledge) + new string('☆', 3 - knowledge);
            var i = _list.AddItem($"{m.Name}   {stars}  {n}", null, true);
            var portrait = Portrait(m);
            if (portrait != null) _list.SetItemIcon(i, portrait);
            // Creatures never defeated get dimmed text and a darkened icon.
            if (n == 0)
            {
                _list.SetItemCustomFgColor(i, Dim);
                _list.SetItemIconModulate(i, new Color(0, 0, 0, 0.7f));
            }
            // Clear drops the highlight, so the selected creature is highlighted again when it is
            // still among the filtered rows.
            if (m.Id == _selected) _list.Select(i, true);
        }
    }

    /// <summary>
    /// Returns null when the creature has no sprite sheet, and callers then show no icon.
    /// </summary>
    static Texture2D Portrait(MonsterDef m)
    {
        var sheet = SpriteBank.ByKey(m.Key);
        if (sheet == null) return null;
        // sylwetka całego stwora we własnej klatce: od głowy (top-2) do stóp (footY+3)
        var ty = System.Math.Max(0, sheet.TopY - 2);
        // The crop is taken from the third row of cells and is clamped to the cell height; for
        // Cell 64, TopY 10 and FootY 50, ty is 8 and h is min(56, 45) = 45, so the region is (0,
        // 136, 64, 45).
        var h = System.Math.Min(sheet.Cell - ty, sheet.FootY - ty + 3);
        return new AtlasTexture { Atlas = sheet.Texture, Region = new Rect2(0, 2 * sheet.Cell + ty, sheet.Cell, h) };
    }

    /// <summary>
    /// Redraws only the open panel so the track button label follows the current contents of
    /// Tracked.
    /// </summary>
    public void TrackedChanged()
    {
        if (_selected != 0 && Visible) Select(_selected);
    }

    void Select(ushort id)
    {
        if (!GameData.Default.Monsters.TryGetValue(id, out var m)) return;
        _selected = id;
        var n = Kills(m);
        var stage = StageOf(m, n);
        _portrait.Texture = Portrait(m);
        // A creature never defeated is shown as a dark silhouette.
        _portrait.Modulate = n == 0 ? new Color(0, 0, 0, 0.8f) : Colors.White;
        _title.Text = m.Name;
        _track.Text = Tracked.Contains(id) ? "Nie śledź" : "Śledź cel";

        _count.Text = n == 0 ? "Jeszcze nie pokonany." : $"Pokonano: {n}";
        var stages = Rules.BestiaryStagesFor(m);
        _stage.Text = "Wiedza: " + new string('★', stage) + new string('☆', 3 - stage) +
                      (stage >= 3 ? "   (pełna)" : $"   (następny próg: {stages[stage]})");
        // The bar measures progress within the current band; with thresholds 5, 25 and 100 and n =
        // 12, the stage is 1, prev is 5 and next is 25, so the bar reads 7 of 20.
        var prev = stage == 0 ? 0 : stages[stage - 1];
        var next = stage < 3 ? stages[stage] : prev;
        // At full knowledge next equals prev, and the floor of 1 keeps the maximum above zero so
        // the bar can be drawn full.
        _bar.MaxValue = Math.Max(1, next - prev);
        _bar.Value = stage < 3 ? n - prev : _bar.MaxValue;
        _bonus.Text = stage >= 3
            ? "Premia: +6% obrażeń i −5% otrzymywanych od tego stworzenia."
            : stage == 2 ? "Premia: +3% obrażeń przeciw temu stworzeniu." : "";

        // Until the first threshold, stats stay hidden, and only a hint is shown; bosses get
        // wording without a count.
        if (stage == 0)
        {
            _info.Text = m.IsBoss
                ? "[color=#ffffff88]Pokonaj tego bossa, żeby poznać jego siłę, odporności i łup.[/color]"
                : $"[color=#ffffff88]Pokonaj {stages[0]} takich stworzeń, żeby poznać ich siłę, odporności i łup.[/color]";
        }
        else
        {
            var lines = new List<string>
            {
                $"Życie: [b]{m.Hp}[/b]    Obrażenia: [b]{m.DamageMin}–{m.DamageMax}[/b]    Pancerz: [b]{m.Armor}[/b]",
                $"Doświadczenie: [b]{Rules.MonsterExp(m.Exp)}[/b]" + (m.Aggressive ? "    [color=#ff9a7a]atakuje pierwszy[/color]" : "    [color=#9be07a]spokojny[/color]"),
            };
            if (m.Ranged != null) lines.Add($"Atakuje z dystansu (do {m.Ranged.Range} pól, {Element(m.Ranged.Element)}).");
            if (m.FleeHpPercent > 0) lines.Add($"Ucieka przy {m.FleeHpPercent}% życia.");
            // Resistances are listed from highest to lowest; positive values get a plus sign and a
            // warm colour, while zero and negative values use a cool colour.
            if (m.Resist.Count > 0)
                lines.Add("Odporności: " + string.Join(", ", m.Resist.OrderByDescending(r => r.Value).Select(r =>
                    $"[color={(r.Value > 0 ? "#ffb07a" : "#7ad0ff")}]{Element(r.Key)} {(r.Value > 0 ? "+" : "")}{r.Value}%[/color]")));
            _info.Text = string.Join("\n", lines);
        }

        // QueueFree removes the old loot rows at the end of the frame, while the new rows are
        // added straight away.
        foreach (var c in _loot.GetChildren()) c.QueueFree();
        if (stage == 0)
        {
            _loot.AddChild(Ui.Label("???", 13, Dim));
            return;
        }
        // Loot is listed from the most likely drop down, and entries whose item key is not in the
        // item table are skipped.
        foreach (var entry in m.Loot.OrderByDescending(l => l.Chance))
        {
            if (!GameData.Default.ItemsByKey.TryGetValue(entry.Item, out var item)) continue;
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            row.AddChild(new TextureRect
            {
                Texture = new AtlasTexture { Atlas = _items, Region = ItemIcons.Src(item.Id) },
                CustomMinimumSize = new Vector2(32, 32),
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            });
            // A quantity range is shown only when more than one item can drop.
            var qty = entry.Max > 1 ? $" ×{entry.Min}–{entry.Max}" : "";
            // Drop chances appear from stage 2 onward; a chance of 0.125 is shown as 12.5%.
            var pct = stage >= 2 ? $"  [{entry.Chance * 100:0.#}%]" : "";
            row.AddChild(Ui.Label($"{item.Name}{qty}{pct}", 12));
            _loot.AddChild(row);
        }
    }

    /// <summary>
    /// Turns element keys into Polish labels, and any unknown key is shown as it is.
    /// </summary>
    static string Element(string e) => e switch
    {
        "fire" => "ogień",
        "ice" => "lód",
        "energy" => "energia",
        "earth" => "ziemia",
        "death" => "śmierć",
        "poison" => "trucizna",
        "physical" => "fizyczne",
        "boulder" => "głazy",
        _ => e,
    };
}
