/*
 * Builds the crafting window once in _Ready, then shows it for a station each time Open supplies
 * the skill, level, progress and known recipes and upgrades. Refill fills the left list from
 * whichever of the two lists the current tab shows and keeps a valid selection. ShowCard rebuilds
 * the right-hand card for that selection. The panel never crafts anything itself: the card's
 * buttons only raise CraftRequested or UpgradeRequested. World is read on each rebuild to count
 * what the player holds, so its counts follow the data at rebuild time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenratro.Client.Net;
using Zenratro.Client.World;
using Zenratro.Shared.Game;

namespace Zenratro.Client.UI;

/// <summary>
/// Okno robót rzemieślniczych, otwierane przy stacji: lista recept
/// (z ikonami i składnikami), pasek postępu umiejętności i „Wyrób”.
/// Ulepszanie broni: oddzielna zakładka (tylko przy kowadle). Karta
/// pokazuje statystyki przed/po, materiały i ryzyko porażki.
/// </summary>
public partial class CraftPanel : PanelContainer
{
    /// <summary>
    /// Until a caller replaces it, World returns null, and that null is what Refill and ShowCard
    /// pass on to CraftUi.Have and IngredientRow.
    /// </summary>
    public Func<ClientWorld?> World = () => null;
    /// <summary>
    /// CraftRequested carries the recipe Key and the spin box quantity, and UpgradeRequested
    /// carries the upgrade's Slot; whoever subscribes does the actual work.
    /// </summary>
    public event Action<string, int>? CraftRequested;
    public event Action<int>? UpgradeRequested;
    private Texture2D? _items;
    private Label? _title;
    private Label? _skill;
    private string _stationName = "";
    private ProgressBar? _bar;
    private ItemList? _list;
    private VBoxContainer? _card;
    private TabBar? _tabs;
    private List<CraftRecipe> _recipes = [];
    private List<CraftUpgrade> _upgrades = [];
    /// <summary>
    /// _selected indexes whichever list the current tab shows, and -1 means nothing is selected.
    /// </summary>
    private int _skillIndex, _level, _selected = -1;
    /// <summary>
    /// A new SpinBox is created on every recipe card and the old one is queued for freeing, so any
    /// read of _qty is guarded by IsInstanceValid.
    /// </summary>
    private SpinBox? _qty;

    public void Open(int skill, int level, int pct, List<CraftRecipe> recipes,
                     List<CraftUpgrade> upgrades, string stationName = "")
    {
        // same is computed before the fields are overwritten, so reopening the same station while
        // the window is still visible keeps the current selection; a hidden window always starts
        // again from the first entry.
        bool same = Visible && skill == _skillIndex && stationName == _stationName;
        _stationName = stationName;
        _skillIndex = skill; _level = level; _recipes = recipes; _upgrades = upgrades;
        // A station name wins; otherwise the skill index picks a default title, with 3 or any
        // unlisted index falling to Kuchnia.
        string where = stationName != "" ? stationName
            : skill switch { 0 => "Kowadło", 1 => "Stół krawiecki", 2 => "Kocioł alchemiczny", 4 => "Warsztat budowlany", _ => "Kuchnia" };
        // Clamping sends an out-of-range skill to the first or last entry instead of throwing.
        _title!.Text = $"{CraftUi.Icons[Math.Clamp(skill, 0, Rules.CraftSkills.Length - 1)]} {where}";
        _skill!.Text = $"{Rules.CraftSkillNames[Math.Clamp(skill, 0, Rules.CraftSkills.Length - 1)]}: {level}";
        _bar!.Value = pct;
        _bar.TooltipText = $"{pct}% do poziomu {level + 1}";
        // Only the anvil (skill 0) shows the tabs. Other stations force tab 0, so the next anvil
        // visit opens on recipes.
        _tabs!.Visible = skill == 0;
        if (skill != 0) _tabs.CurrentTab = 0;
        if (!same) _selected = -1;
        Visible = true;
        Refill();
    }

    /// <summary>
    /// Every nullable field is assigned here and later used with !, so Open must not be called
    /// before the node is ready.
    /// </summary>
    public override void _Ready()
    {
        _items = GD.Load<Texture2D>("res://assets/items.png");
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.97f));
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);
        AddChild(col);
        // Tytuł z nazwą stacji i przycisk zamknięcia.
        var head = new HBoxContainer();
        _title = Ui.Label("", 17, CraftUi.Gold);
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(_title);
        var close = new Button { Text = "×", FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(28, 26) };
        // Closing only hides the window; the next Open sees Visible false and resets the
        // selection.
        close.Pressed += () => Visible = false;
        head.AddChild(close);
        col.AddChild(head);
        var skillRow = new HBoxContainer(); skillRow.AddThemeConstantOverride("separation", 10);
        _skill = Ui.Label("");
        skillRow.AddChild(_skill);
        _bar = new ProgressBar { MaxValue = 100, ShowPercentage = false,
            CustomMinimumSize = new Vector2(0, 10), SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter };
        skillRow.AddChild(_bar);
        col.AddChild(skillRow);
        _tabs = new TabBar { FocusMode = FocusModeEnum.None };
        _tabs.AddTab("Wyroby"); _tabs.AddTab("Ulepszanie broni");
        // Indexes from one tab mean nothing on the other, so the selection is cleared and Refill
        // then picks the first entry.
        _tabs.TabChanged += _ => { _selected = -1; Refill(); };
        col.AddChild(_tabs);
        var body = new HBoxContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        body.AddThemeConstantOverride("separation", 12);
        col.AddChild(body);
        _list = new ItemList
        {
            CustomMinimumSize = new Vector2(290, 0), SizeFlagsVertical = SizeFlags.ExpandFill,
            FocusMode = FocusModeEnum.None, FixedIconSize = new Vector2I(28, 28),
        };
        _list.AddThemeFontSizeOverride("font_size", 13);
        // Placeholder rows are added only when their list is empty, so a selectable index always
        // matches the data list.
        _list.ItemSelected += i => { _selected = (int)i; ShowCard(); };
        body.AddChild(_list);
        var scroll = new ScrollContainer
        { SizeFlagsHorizontal = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _card = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _card.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_card);
        body.AddChild(scroll);
    }

    /// <summary>
    /// True only at the anvil with the second tab open; every list and card decision branches on
    /// this.
    /// </summary>
    private bool Upgrades => _skillIndex == 0 && _tabs!.CurrentTab == 1;

    private void Refill()
    {
        _list!.Clear();
        var world = World();
        if (Upgrades)
        {
            foreach (var u in _upgrades)
            {
                int idx = _list.AddItem($"{CraftUi.Name(u.From)} → +{GameData.Default.Item(u.To)?.Upgrade}",
                    CraftUi.Icon(_items!, u.From), true);
                // Upgrade rows are dimmed only for too low a level; materials are checked on the
                // card, not here.
                if (_level < u.Level) _list.SetItemCustomFgColor(idx, CraftUi.Dim);
            }
            if (_upgrades.Count == 0)
                _list.AddItem("Brak broni do ulepszenia w plecaku.", selectable: false);
        }
        else
        {
            foreach (var r in _recipes)
            {
                // A recipe counts as craftable once only if every ingredient covers one batch and
                // the level is enough; a recipe with no ingredients passes All.
                bool can = r.Ingredients.All(g => CraftUi.Have(world, g.Item) >= g.Need) && _level >= r.Level;
                int idx = _list.AddItem(
                    (r.Count > 1 ? $"{r.Count}× " : "") + CraftUi.Name(r.Result) + $"  ({r.Level})",
                    CraftUi.Icon(_items!, r.Result), true);
                if (!can) _list.SetItemCustomFgColor(idx, CraftUi.Dim);
            }
            if (_recipes.Count == 0)
                _list.AddItem("Nie znasz jeszcze receptur – naucz się u mistrza.", selectable: false);
        }
        // The selection is clamped to the new list. For example, if a list shrinks from 5 to 3
        // entries with entry 4 selected, it drops to -1 and then moves to 0. An empty list keeps
        // -1, and the card stays blank.
        int count = Upgrades ? _upgrades.Count : _recipes.Count;
        if (_selected >= count) _selected = -1;
        if (_selected < 0 && count > 0) _selected = 0;
        if (_selected >= 0) _list.Select(_selected);
        ShowCard();
    }

    private void ShowCard()
    {
        // QueueFree removes the old children only at the end of the frame, so the previous spin
        // box can still be read below.
        foreach (var c in _card!.GetChildren()) c.QueueFree();
        var world = World();
        if (Upgrades)
        {
            if (_selected < 0 || _selected >= _upgrades.Count) return;
            var u = _upgrades[_selected];
            var to = GameData.Default.Item(u.To);
            var from = GameData.Default.Item(u.From);
            // Karta ulepszenia: jaka broń , jaka z niej będzie.
            Header(u.To, to?.Name ?? "?");
            _card.AddChild(Ui.Label($"Atak: {from?.Attack} → {to?.Attack}", 13));
            _card.AddChild(Ui.Label($"Wymaga: Kowalstwo {u.Level}", 13,
                _level >= u.Level ? CraftUi.Green : CraftUi.Red));
            // An upgrade failure keeps the weapon but loses the materials, which differs from the
            // recipe failure text below.
            _card.AddChild(Ui.Label(u.FailPct > 0
                ? $"Ryzyko porażki: {u.FailPct}% (broń zostaje, materiały przepadają)"
                : "Bez ryzyka porażki.", 13, u.FailPct > 0 ? CraftUi.Red : CraftUi.Green));
            _card.AddChild(Ui.Label("Materiały:", 13, CraftUi.Dim));
            foreach (var (item, need) in u.Ingredients)
                _card.AddChild(CraftUi.IngredientRow(_items!, world, item, need, 1));
            _card.AddChild(Ui.Label($"Opłata: {u.Gold} zł (z plecaka albo z banku)", 13));
            var doIt = new Button { Text = $"Ulepsz do +{to?.Upgrade}", FocusMode = FocusModeEnum.None, Disabled = _level < u.Level };
            doIt.Pressed += () => UpgradeRequested?.Invoke(u.Slot);
            _card.AddChild(doIt);
            return;
        }

        if (_selected < 0 || _selected >= _recipes.Count) return;
        var r = _recipes[_selected];
        Header(r.Result, (r.Count > 1 ? $"{r.Count}× " : "") + CraftUi.Name(r.Result));
        var desc = GameData.Default.Item(r.Result)?.Desc;
        if (!string.IsNullOrEmpty(desc))
        {
            var lore = Ui.Label(desc!, 12, CraftUi.Dim);
            lore.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _card.AddChild(lore);
        }
        _card.AddChild(Ui.Label($"Wymaga: {Rules.CraftSkillNames[Math.Clamp(r.Skill, 0, Rules.CraftSkills.Length - 1)]} {r.Level}", 13,
            _level >= r.Level ? CraftUi.Green : CraftUi.Red));
        _card.AddChild(Ui.Label($"Szansa porażki: {r.FailPct}% (przepada połowa składników)", 13,
            r.FailPct > 0 ? new Color("f0b860") : CraftUi.Green));
        // The master-quality chance appears only above level 80: (20 + level − 80) / 10, so level
        // 95 gives 3.5% and level 81 gives 2.1%.
        if (r.QualityPct > 0)
            _card.AddChild(Ui.Label($"Szansa na ★ Wyborną jakość: {r.QualityPct}%" +
                (_level > 80
                    ? $", ★★ Mistrzowską: {(20 + _level - 80) / 10.0:0.#}%" : ""),
                13, new Color("ffd24a")));
        _card.AddChild(Ui.Label("Składniki:", 13, CraftUi.Dim));
        // This keeps the quantity from the previous card. If that spin box is already freed, for
        // example after an upgrade card, it falls back to 1.
        int qty = _qty != null && GodotObject.IsInstanceValid(_qty) ? (int)_qty.Value : 1;
        // The number of batches the player can afford is the smallest have/need across
        // ingredients, and Need is floored at 1 to avoid dividing by zero. Holding 7 of a need of
        // 3 and 10 of a need of 2 gives min(2, 5) = 2.
        int max = r.Ingredients.Count == 0 ? 1 :
            r.Ingredients.Min(g => CraftUi.Have(world, g.Item) / Math.Max(1, g.Need));
        // The rows show the quantity the spin box below will hold.
        qty = Math.Clamp(qty, 1, Math.Clamp(max, 1, 100));
        foreach (var (it, need) in r.Ingredients)
            _card.AddChild(CraftUi.IngredientRow(_items!, world, it, need, qty));

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        row.AddChild(Ui.Label("Ile razy:"));
        // The spin box never goes below 1 or above 100, so with max 0 it still shows 1, but the
        // button below is disabled.
        _qty = new SpinBox { MinValue = 1, MaxValue = Math.Clamp(max, 1, 100), Value = Math.Clamp(qty, 1, Math.Clamp(max, 1, 100)),
            CustomMinimumSize = new Vector2(90, 0) };
        // The rebuild is deferred until after the signal returns, and it redraws the ingredient
        // rows scaled by the new quantity.
        _qty.ValueChanged += _ => CallDeferred(nameof(ShowCard));
        row.AddChild(_qty);
        var go = new Button { Text = "Wyrób", FocusMode = FocusModeEnum.None,
            Disabled = max < 1 || _level < r.Level, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // The quantity is read when the button is pressed, not when the card was built.
        go.Pressed += () => CraftRequested?.Invoke(r.Key, (int)_qty!.Value);
        row.AddChild(go);
        _card.AddChild(row);
    }

    /// <summary>Nagłówek karty: ikona wytworu + nazwa wyśrodkowana w pionie.</summary>
    private void Header(ushort item, string name)
    {
        // The header is added first, so it sits at the top of the card above the details.
        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 10);
        head.AddChild(new TextureRect
        {
            Texture = CraftUi.Icon(_items!, item), CustomMinimumSize = new Vector2(48, 48),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
        });
        var nm = Ui.Label(name, 16, CraftUi.Gold);
        nm.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(nm);
        _card!.AddChild(head);
    }
}
