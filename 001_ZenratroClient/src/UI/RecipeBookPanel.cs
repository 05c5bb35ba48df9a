/*
 * Builds a recipe and spell book entirely in code: one tab per craft skill plus a final magic tab,
 * with a list on the left and a detail card on the right. Open stores the skill levels and
 * recipes, and every tab change runs Refill, which rebuilds the list and selects its first row.
 * Selecting a row runs ShowCard, which picks the recipe card or the spell card by the current tab.
 * The magic tab reads known spells through the World delegate and shared game data, and its card
 * writes spell actions into the hotkey bar. _Ready must run before Open, because it creates the
 * tab bar, list and card that every other method uses.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenratro.Client.World;
using Zenratro.Shared.Game;

namespace Zenratro.Client.UI;

/// <summary>Okno receptur — tak, jak w Tibii. Zakładki rzemiosł z poziomem umiejętności, lista
/// poznanych i nieznanych receptur z poziomem, a po prawej składniki, szansa na wyborną jakość,
/// posiadanie i gdzie nauczyć się przepisu.</summary>
public partial class RecipeBookPanel : PanelContainer
{
    /// <summary>
    /// A delegate rather than a stored reference, so each read gets the current world; the default
    /// null makes the magic tab report that spells haven't arrived and makes spell cards treat the
    /// player level as 0.
    /// </summary>
    public Func<ClientWorld?> World = () => null;
    /// <summary>Pasek skrótów — bez niego zakładka Magia nie ma dokąd przypisywać czarów.</summary>
    public Func<HotkeyBar?> Hotkeys = () => null;
    private Texture2D? _items;
    private TabBar _tabs = null!;
    private Label _levels = null!;
    private ItemList _list = null!;
    private VBoxContainer _card = null!;
    /// <summary>
    /// Rows of the magic tab in list order; list row i is _spells[i], so the list and this field
    /// must always be rebuilt together.
    /// </summary>
    private List<SpellDef> _spells = new();
    /// <summary>
    /// The magic tab is added after all craft tabs, so its index equals the skill count; with five
    /// skills, tabs 0–4 are crafts and tab 5 is magic.
    /// </summary>
    private int MagicTab => Rules.CraftSkills.Length;
    /// <summary>
    /// _all holds every recipe given to Open; _shown is the current tab's filtered, level-sorted
    /// subset, and its indices match the list rows.
    /// </summary>
    private List<CraftRecipe> _all = new(), _shown = new();
    /// <summary>
    /// Indexed by tab index, so it must hold one entry per craft skill in Rules.CraftSkills order;
    /// Open replaces it with the caller's array.
    /// </summary>
    private (int lvl, int pct)[] _skills = new (int, int)[Rules.CraftSkills.Length];

    public override void _Ready()
    {
        _items = GD.Load<Texture2D>("res://assets/items.png");
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.97f));
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);
        AddChild(col);

        var top = new HBoxContainer();
        var title = Ui.Label("📘 Księga receptur", 17, CraftUi.Gold);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        top.AddChild(title);
        var close = new Button { Text = "×", FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(28, 26) };
        close.Pressed += () => Visible = false;
        top.AddChild(close);
        col.AddChild(top);

        _tabs = new TabBar { FocusMode = FocusModeEnum.None, ClipTabs = false };
        for (int i = 0; i < Rules.CraftSkills.Length; i++)
            _tabs.AddTab(CraftUi.Icons[i] + " " + Rules.CraftSkillNames[i]);
        _tabs.AddTab("✨ Magia");
        // Every tab switch rebuilds the list and card; OpenMagic relies on setting CurrentTab from
        // code to reach Refill this way.
        _tabs.TabChanged += _ => Refill();
        col.AddChild(_tabs);

        _levels = Ui.Label("", 13, CraftUi.Dim);
        col.AddChild(_levels);

        var body = new HBoxContainer();
        body.SizeFlagsVertical = SizeFlags.ExpandFill;
        body.AddThemeConstantOverride("separation", 12);
        col.AddChild(body);

        _list = new ItemList { CustomMinimumSize = new Vector2(290, 0),
            SizeFlagsVertical = SizeFlags.ExpandFill, FocusMode = FocusModeEnum.None,
            FixedIconSize = new Vector2I(28, 28) };
        _list.AddThemeFontSizeOverride("font_size", 13);
        // The index means a row of _shown or of _spells depending on the tab; ShowCard decides
        // which.
        _list.ItemSelected += i => ShowCard((int)i);
        body.AddChild(_list);

        var scroll = new ScrollContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _card = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _card.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_card);
        body.AddChild(scroll);
    }

    /// <summary>skills[i] = (poziom, % do następnego) — w tej samej kolejności co Rules.CraftSkills.</summary>
    public void Open((int lvl, int pct)[] skills, List<CraftRecipe> recipes)
    {
        // Only references are stored, so the caller's arrays are what the next Refill reads.
        _skills = skills;
        _all = recipes;
        Visible = true;
        Refill();
    }

    /// <summary>Przycisk „Magia” otwiera księgę od razu na tej zakładce.</summary>
    public void OpenMagic()
    {
        Visible = true;
        // Switching tabs reaches Refill through TabChanged; when the magic tab is already current,
        // Refill is called directly so the list is still rebuilt.
        if (_tabs.CurrentTab != MagicTab) _tabs.CurrentTab = MagicTab;
        else Refill();
    }

    /// <summary>Nowy czar dopisany do księgi odświeża zakładkę, którą ktoś ogląda — bez odpytywania.</summary>
    public void SpellsChanged()
    {
        // Rebuilds only while the magic tab is on screen; in any other state the next switch to
        // the tab rebuilds it anyway.
        if (Visible && _tabs.CurrentTab == MagicTab) Refill();
    }

    private void Refill()
    {
        int skill = _tabs.CurrentTab;
        if (skill == MagicTab)
        {
            RefillMagic();
            return;
        }
        var (lvl, pct) = _skills[skill];
        // Header counts for this skill, e.g. 3 known recipes out of 8 gives "3/8".
        int known = _all.Count(r => r.Skill == skill && r.Known), total = _all.Count(r => r.Skill == skill);
        _levels.Text = $"{Rules.CraftSkillNames[skill]}: poziom {lvl} ({pct}% do następnego) · " +
                       $"znane receptury: {known}/{total}";

        _list.Clear();
        // OrderBy is stable, so recipes of equal level keep their order from _all.
        _shown = _all.Where(r => r.Skill == skill).OrderBy(r => r.Level).ToList();
        foreach (var r in _shown)
        {
            int idx = _list.AddItem(r.Known ? $"{CraftUi.Name(r.Result)}  ({r.Level})"
                                            : $"???  ({r.Level})", CraftUi.Icon(_items, r.Result));
            // Unknown recipes show "???" with a darkened icon; a known recipe above the current
            // skill level gets its own colour, e.g. skill level 10 with a level-12 recipe.
            if (!r.Known)
            {
                _list.SetItemCustomFgColor(idx, CraftUi.Dim);
                _list.SetItemIconModulate(idx, new Color(0, 0, 0, .7f));
            }
            else if (r.Level > lvl)
                _list.SetItemCustomFgColor(idx, new Color("f0b860"));
        }

        // ShowCard is called explicitly after selecting row 0; with no recipes the card is emptied
        // so the previous tab's details don't remain.
        if (_shown.Count > 0) { _list.Select(0); ShowCard(0); }
        else foreach (var c in _card.GetChildren()) c.QueueFree();
    }

    /// <summary>Lista czarów, które naprawdę znasz — czary wyłącznie runiczne nie trafiają do księgi.</summary>
    private void RefillMagic()
    {
        _list.Clear();
        // The card is cleared first, so either return path leaves no stale details behind.
        foreach (var c in _card.GetChildren()) c.QueueFree();
        var known = World()?.KnownSpells;
        if (known == null)
        {
            _spells = new();
            _levels.Text = "Lista czarów jeszcze nie dotarła z serwera.";
            return;
        }
        // A spell is listed only if its words are in the known set and it isn't rune-only, sorted
        // by level and then by name.
        _spells = Zenratro.Shared.Game.GameData.Default.Spells.Values
            .Where(sp => known.Contains(sp.Words) && !sp.RuneOnly)
            .OrderBy(sp => sp.Level).ThenBy(sp => sp.Name).ToList();

        _levels.Text = $"Znane czary: {_spells.Count} · wybierz czar i przypisz go do skrótu";
        // Widać od razu, który czar stoi na którym klawiszu — inaczej trzeba by po kolei otwierać
        // wszystkie skróty, żeby się dowiedzieć, co gdzie wylądowało.
        var bar = Hotkeys();
        foreach (var sp in _spells)
        {
            // -1 when there is no bar or the spell isn't on it; the label is 1-based, so slot 0
            // shows as shortcut 1.
            int slot = bar?.SlotOf("spell:" + sp.Words) ?? -1;
            int idx = _list.AddItem($"{sp.Name}  ({sp.Level})" + (slot >= 0 ? $"  · skrót {slot + 1}" : ""));
            _list.SetItemTooltip(idx, "„" + sp.Words + "”");
            if (sp.Legacy) _list.SetItemCustomFgColor(idx, CraftUi.Dim);
        }
        // With no known spells, a hint label takes the place of the card.
        if (_spells.Count > 0) { _list.Select(0); ShowSpellCard(0); return; }
        _card.AddChild(Ui.Label("Nie znasz jeszcze żadnego czaru. Zaklęć uczą Beatrice w Garum i Makena w Kesh'Ar.",
            13, CraftUi.Dim));
    }

    /// <summary>
    /// Element keys not listed here are shown unchanged.
    /// </summary>
    private static string ElementName(string e) => e switch
    {
        "fire" => "ogień", "ice" => "lód", "energy" => "energia", "earth" => "ziemia", "death" => "śmierć",
        "holy" => "światło", "poison" => "trucizna", "physical" => "fizyczny", _ => e
    };

    private void ShowSpellCard(int i)
    {
        foreach (var c in _card.GetChildren()) c.QueueFree();
        // An out-of-range index leaves the card empty.
        if (i < 0 || i >= _spells.Count) return;
        var sp = _spells[i];
        _card.AddChild(Ui.Label("✨ " + sp.Name, 16, CraftUi.Gold));
        _card.AddChild(Ui.Label("Słowa: „" + sp.Words + "”", 13, new Color("bcd8ff")));
        // Without a world the player level counts as 0, so any spell with a positive level shows
        // its requirement in red.
        int playerLvl = World()?.Stats.Level ?? 0;
        _card.AddChild(Ui.Label($"Wymagany poziom: {sp.Level}", 13,
            playerLvl >= sp.Level ? CraftUi.Green : CraftUi.Red));

        var bits = new List<string>();
        if (sp.Mana > 0) bits.Add($"mana {sp.Mana}");
        // Milliseconds become seconds with at most one decimal: 1500 gives "1.5 s", 2000 gives "2
        // s".
        if (sp.CooldownMs > 0) bits.Add($"odnowienie {sp.CooldownMs / 1000.0:0.#} s");
        if (sp.Range > 1) bits.Add($"zasięg {sp.Range}");
        // The element is shown only for damage spells with a non-physical element.
        if (!sp.Heal && sp.Element != "physical") bits.Add("żywioł: " + ElementName(sp.Element));
        if (bits.Count > 0)
            _card.AddChild(Ui.Label(string.Join(" · ", bits), 13, CraftUi.Dim));
        if (sp.Desc.Length > 0)
        {
            var d = Ui.Label(sp.Desc, 12, CraftUi.Dim);
            d.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _card.AddChild(d);
        }

        var bar = Hotkeys();
        // Without a hotkey bar the card ends after the description and offers no assignment
        // controls.
        if (bar == null) return;
        string action = "spell:" + sp.Words;
        _card.AddChild(new HSeparator());
        int cur = bar.SlotOf(action);
        _card.AddChild(Ui.Label(cur >= 0 ? "Przypisany do skrótu: " + bar.SlotLabel(cur)
                                         : "Nie ma go jeszcze na pasku skrótów.", 13,
            cur >= 0 ? CraftUi.Green : CraftUi.Dim));

        var pick = new OptionButton { FocusMode = FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        pick.AddThemeFontSizeOverride("font_size", 12);
        // Forty slots, added in order, so the selected item index equals the slot number.
        for (int k = 0; k < HotkeyBar.Count; k++) pick.AddItem(bar.SlotLabel(k), k);
        int free = bar.FirstFree();
        // Preselects the spell's current slot, else the first free slot, else slot 0.
        pick.Selected = cur >= 0 ? cur : (free >= 0 ? free : 0);
        _card.AddChild(pick);
        var assign = new Button { Text = "⚡ Przypisz do skrótu", FocusMode = FocusModeEnum.None };
        assign.Pressed += () =>
        {
            int s = pick.Selected;
            if (s < 0) return;
            int prev = bar.SlotOf(action);
            // If the spell already sits in slot s, it is simply written there again; whatever else
            // occupied slot s is overwritten.
            if (prev >= 0 && prev != s) bar.Assign(prev, "");   // jeden czar stoi na jednym miejscu
            bar.Assign(s, action);
            // The position is taken before the rebuild; it still points to the same spell
            // afterwards as long as the known set and sort order haven't changed.
            int keep = _spells.IndexOf(sp);
            // The rebuild frees this card, including this button; QueueFree defers deletion, so
            // the handler can still reselect the row.
            RefillMagic();   // podpis z numerem skrótu musi wrócić do wiersza listy od razu
            if (keep >= 0) { _list.Select(keep); ShowSpellCard(keep); }
        };
        _card.AddChild(assign);
        _card.AddChild(Ui.Label("Skrót zapisuje się od razu w ustawieniach skrótów klawiszowych.", 11, CraftUi.Dim));
    }

    private void ShowCard(int i)
    {
        // The list's selection handler always calls ShowCard, so the magic tab is routed to the
        // spell card here.
        if (_tabs.CurrentTab == MagicTab) { ShowSpellCard(i); return; }
        foreach (var c in _card.GetChildren()) c.QueueFree();
        if (i < 0 || i >= _shown.Count) return;
        var r = _shown[i];

        var head = new HBoxContainer();
        head.AddThemeConstantOverride("separation", 10);
        var icon = new TextureRect { Texture = CraftUi.Icon(_items, r.Result),
            CustomMinimumSize = new Vector2(48, 48), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
        icon.Modulate = r.Known ? Colors.White : new Color(0, 0, 0, .7f);
        head.AddChild(icon);
        // Known recipes that yield more than one item get a count prefix, e.g. Count 3 gives "3× "
        // before the name.
        var name = Ui.Label(r.Known ? (r.Count > 1 ? $"{r.Count}× " : "") + CraftUi.Name(r.Result)
                                    : "Nieznana receptura", 16, CraftUi.Gold);
        name.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        head.AddChild(name);
        _card.AddChild(head);

        // The requirement is green when the skill level is at least the recipe level, otherwise
        // red.
        var (lvl, _) = _skills[r.Skill];
        _card.AddChild(Ui.Label($"Wymaga: {Rules.CraftSkillNames[r.Skill]} {r.Level}", 13,
            lvl >= r.Level ? CraftUi.Green : CraftUi.Red));

        // Unknown recipes show only the requirement and the source; the description, quality and
        // ingredients stay hidden.
        if (r.Known)
        {
            string? desc = GameData.Default.Item(r.Result)?.Desc;
            if (desc != null && desc.Length > 0)
            {
                var d = Ui.Label(desc, 12, CraftUi.Dim);
                d.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                _card.AddChild(d);
            }
            if (r.QualityPct > 0)
                _card.AddChild(Ui.Label($"Szansa na ★ Wyborną jakość: {r.QualityPct}%", 13,
                    new Color("ffd24a")));

            _card.AddChild(Ui.Label("Składniki:", 13, CraftUi.Dim));
            foreach (var (id, n) in r.Ingredients)
                _card.AddChild(CraftUi.IngredientRow(_items, World(), id, n, 1));
        }

        // The source is shown for every recipe, known or unknown.
        var src = Ui.Label(r.Source, 13);
        src.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _card.AddChild(src);
    }
}
