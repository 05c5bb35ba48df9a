/*
 * Keeps 40 shortcut entries, each a key, an action string prefixed spell:, item: or text:, and an
 * aim flag, and shows a window of them as a row of HotkeyCell controls. A cell's absolute entry
 * index is the page times entries-per-page plus the cell's slot. FitWidth decides how many cells
 * fit and so how many pages exist, while the mouse wheel, page buttons and SetPage move the
 * window. Every change from dragging, the context menu, the settings page or key capture writes
 * the entry, then runs Save, RebuildSettings and Redraw in that order. Load must run first to set
 * the per-character save path, and a bound key or a click raises Triggered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Godot;
using Zenratro.Client.Game;
using Zenratro.Client.World;
using Zenratro.Shared.Game;
using Rules = Zenratro.Shared.Game.Rules;

namespace Zenratro.Client.UI;

/// <summary>Pasek skrotow: czary, przedmioty i tekst na czat pod klawiszami.</summary>
public partial class HotkeyBar : VBoxContainer
{
    /// <summary>
    /// Number of entries; every array, loop and the save file cover exactly this many.
    /// </summary>
    public const int Count = 40;
    public const int PageSize = 10;                    // skroty na jednej stronie
    /// <summary>
    /// Four with the constants above; one page button is built per page, so no more than four pages
    /// can be shown.
    /// </summary>
    private const int MaxPages = Count / PageSize;     // strony A/B/C/D

    /// <summary>
    /// Current page, kept between 0 and Pages - 1 by SetPage.
    /// </summary>
    private int _page;
    /// <summary>Ile skrotow miesci sie na jednej stronie paska – ustawiane przez FitWidth wedlug szerokosci.</summary>
    private int _per = PageSize;
    /// <summary>
    /// Ceiling division: with _per 10 this is 4 pages, with 15 it is 3 (40/15 rounds up), and with
    /// 40 it is 1.
    /// </summary>
    private int Pages => (Count + _per - 1) / _per;
    /// <summary>Rozmiar pola skrotu w pikselach (wybiera ustawienie „rozmiar skrótów")</summary>
    public int Cell { get; private set; } = CellSizes[0];
    /// <summary>Klawiatura: pokazuje na polach skrotow, ktory klawisz je odpala.</summary>
    public bool ShowKeys { get; set; } = true;
    public static readonly int[] CellSizes = { 34, 40, 46 };
    /// <summary>
    /// Read by CanAim for self-targeted heals; being static, it is shared by every bar.
    /// </summary>
    public static int MyVocation;

    /// <summary>
    /// One shortcut; its place in _entries is the slot number, so keys stay with the position while
    /// Dropped swaps only Action and Aim.
    /// </summary>
    private sealed class Entry
    {
        public Key Key;
        public string Action = "";   // spell:sana / item:key / text:tekst
        public bool Aim;             // wskaz cel kursorem zamiast automatycznego
    }

    /// <summary>
    /// Filled with distinct Entry objects up front, so no element is ever null.
    /// </summary>
    private readonly Entry[] _entries = Enumerable.Range(0, Count).Select(_ => new Entry()).ToArray();
    private readonly List<Button> _pageButtons = new();
    private Texture2D _items;
    private readonly List<HotkeyCell> _cells = new();
    private VBoxContainer _rows;
    private PopupMenu _menu;
    /// <summary>
    /// Absolute entry index the popup menu was opened for; OnMenu acts on it later.
    /// </summary>
    private int _menuIndex;
    /// <summary>
    /// Index of the entry waiting for a key press on the settings page, or -1 when no capture runs;
    /// while set, TryHandle swallows keys and _Input records the next one.
    /// </summary>
    private int _capturing = -1;
    /// <summary>
    /// Null until Load runs, and Save does nothing while it is null.
    /// </summary>
    private string _savePath;
    public ClientWorld World { get; set; }
    /// <summary>
    /// Last width given to FitWidth, kept only to skip repeated work.
    /// </summary>
    private float _fitW;
    private GridContainer _pages;

    // klawisze zajete przez gre – nie da sie ich przypisac do skrotu
    private static readonly HashSet<Key> Reserved = new() { Key.Enter, Key.KpEnter, Key.Escape };

    /// <summary>Czy cel da sie wskazac kursorem (czary celowane i przedmioty wymagajace celu – runa, ladunek)</summary>
    public static bool CanAim(string action)
    {
        // The prefix is six characters, so action[6..] is the spell words; an unknown spell gives
        // null and the pattern test fails.
        if (action.StartsWith("spell:"))
        {
            SpellDef sp = GameData.Default.Spells.GetValueOrDefault(action[6..]);
            // Spell shapes that act on a place or creature can be aimed; a self-shaped heal is
            // aimable only when Rules.HealsOthers allows it for MyVocation.
            return sp is { Shape: "target" or "charge" or "area" or "cone" or "line" or "leap" or "mark" or "wall" or "ally" or "front" or "dashBack" }
                || (sp is { Shape: "self", Heal: true } && Rules.HealsOthers(MyVocation));  // ⚯ lecz wskazany sojusznika
        }
        if (action.StartsWith("item:"))
        {
            ItemDef d = GameData.Default.ItemsByKey.GetValueOrDefault(action[5..]);
            // Items qualify when they carry a rune or restore health or mana instantly; an unknown
            // key gives false.
            return d != null && (d.Rune != null || d.InstantHp > 0 || d.InstantMana > 0);
        }
        return false;
    }

    /// <summary>Skrot czaru, dla ktorego istnieje runa, zamienia na skrot tej runy (przedmiot).</summary>
    private static string RuneItemAction(string action)
    {
        if (!action.StartsWith("spell:"))
        {
            return action;
        }
        string words = action[6..];
        SpellDef spell = GameData.Default.Spells.GetValueOrDefault(words);
        // Matches an item whose Rune equals the spell words or, for a rune-only spell, equals that
        // spell's Words; the first match wins. Load runs every saved action through this, so a
        // stored spell shortcut with a rune comes back as the rune item.
        ItemDef rune = GameData.Default.Items.Values.FirstOrDefault(i => i.Rune != null && (i.Rune == words || (spell != null && spell.RuneOnly && i.Rune == spell.Words)));
        return rune == null ? action : "item:" + rune.Key;
    }

    /// <summary>Po wpisanym tekscie znajduje skrot (czar/przedmiot/zwykly tekst)</summary>
    public static string ParseText(string text)
    {
        // Text that is empty after trimming clears the shortcut. Otherwise a spell match beats an
        // item match and anything else becomes chat text, so " Sana " becomes spell: plus the
        // spell's own Words when a non-rune-only spell has those words in any case.
        text = text.Trim();
        if (text.Length == 0)
        {
            return "";
        }
        SpellDef spell = GameData.Default.SpellList.FirstOrDefault(s => !s.RuneOnly && s.Words.Equals(text, StringComparison.OrdinalIgnoreCase));
        if (spell != null)
        {
            return "spell:" + spell.Words;
        }
        // Item names are compared ignoring case, and the stored action uses the item key, not the
        // typed name.
        ItemDef item = GameData.Default.Items.Values.FirstOrDefault(i => i.Name.Equals(text, StringComparison.OrdinalIgnoreCase));
        if (item != null)
        {
            return "item:" + item.Key;
        }
        return "text:" + text;
    }

    /// <summary>
    /// Gives the editable text of a spell or chat action; item actions and anything else give an
    /// empty string.
    /// </summary>
    private static string TextOf(string action) => action.StartsWith("spell:") ? action[6..] : action.StartsWith("text:") ? action[5..] : "";

    /// <summary>Czy klawisz jest przypisany do jakiegos skrotu</summary>
    public bool IsBound(Key key) => key != Key.None && Array.Exists(_entries, e => e.Key == key);

    /// <summary>
    /// Builds the whole bar once: all 40 cells are created here and FitWidth later only hides or
    /// shows them.
    /// </summary>
    public override void _Ready()
    {
        _items = GD.Load<Texture2D>("res://assets/items.png");

        // The container passes mouse events through; only the cells stop them.
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 4);

        _menu = new PopupMenu();
        _menu.IdPressed += OnMenu;
        AddChild(_menu);

        // Jeden rzad: przyciski stron ulozone kratka 2x2, potem pola skrotow
        HBoxContainer row = new() { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 3);
        AddChild(row);
        // Two columns for four pages makes the 2x2 grid, and _pages keeps it so FitWidth can hide
        // it.
        GridContainer pageButtons = new() { Columns = MaxPages / 2, MouseFilter = MouseFilterEnum.Ignore };
        pageButtons.AddThemeConstantOverride("h_separation", 0);
        pageButtons.AddThemeConstantOverride("v_separation", 0);
        for (int i = 0; i < MaxPages; i++)
        {
            // Copied so each lambda keeps its own page number instead of the shared loop variable.
            int page = i;
            Button button = new()
            {
                Text = (i + 1).ToString(),
                ToggleMode = true,
                FocusMode = FocusModeEnum.None,
                TooltipText = $"Strona skrótów {i + 1} (pola {i * PageSize + 1}–{(i + 1) * PageSize})",
            };
            Ui.Compact(button, 1);
            button.AddThemeFontSizeOverride("font_size", 9);
            button.Pressed += () => SetPage(page);
            _pageButtons.Add(button);
            pageButtons.AddChild(button);
        }
        row.AddChild(pageButtons);
        _pages = pageButtons;

        // Cells hold a slot number within the visible page; the entry they show is worked out each
        // time from _page and _per.
        for (int i = 0; i < Count; i++)
        {
            int slot = i;
            HotkeyCell cell = new(this, slot) { MouseFilter = MouseFilterEnum.Stop };
            // Computed at draw time, so a change of page or of _per needs only a redraw, not new
            // handlers.
            cell.Draw += () => DrawCell(cell, _page * _per + slot);
            cell.GuiInput += ev =>
            {
                // Left clicks are handled in HotkeyCell._GuiInput so they can be told apart from
                // drags; this handler reacts only to presses of other buttons.
                if (ev is not InputEventMouseButton mb || !mb.Pressed)
                {
                    return;
                }
                int idx = _page * _per + slot;
                // CTRL is checked first because a plain right click opens the quick menu.
                if (mb.ButtonIndex == MouseButton.Right && mb.CtrlPressed)
                {
                    SettingsRequested?.Invoke();   // CTRL+PPM na skrocie – ustawienia
                }
                else if (mb.ButtonIndex == MouseButton.Right)
                {
                    ShowMenu(idx, cell);
                }
                else if (mb.ButtonIndex == MouseButton.WheelUp)
                {
                    // Adding Pages - 1 before the modulo wraps backwards without a negative
                    // result: from page 0 with 4 pages it goes to 3.
                    SetPage((_page + Pages - 1) % Pages);
                }
                else if (mb.ButtonIndex == MouseButton.WheelDown)
                {
                    SetPage((_page + 1) % Pages);
                }
            };
            _cells.Add(cell);
            row.AddChild(cell);
        }

        // Sizes and page are set before SetDefaults, and SetPage clamps with the initial _per of
        // 10.
        SetCellSize(Cell);
        SetPage(0);
        SetDefaults();
    }

    /// <summary>Ile skrotow miesci sie na pasku szerokosci <paramref name="width"/> – od 10 do 40.
    /// Gdy miesci sie tylko jedna strona, znika rzad przyciskow stron</summary>
    public void FitWidth(float width)
    {
        // A zero or negative width, such as before layout, keeps the current count.
        if (width <= 0)
        {
            return;
        }
        // The page grid takes 34 px only while visible, so hiding it can let one more cell fit on
        // a later call.
        float togglesW = _pages?.Visible ?? false ? 34 : 0;   // szerokosc kratki przyciskow stron
        // Each cell needs Cell plus 3 px spacing, and the +3 covers the missing gap after the last
        // one. With width 600, visible grid and Cell 34: (600 - 34 + 3) / 37 = 15 cells, so 3
        // pages; the result stays between 10 and 40.
        int per = Math.Clamp((int)((width - togglesW + 3) / (Cell + 3)), PageSize, Count);
        // Nothing changes when both the count and the width repeat.
        if (per == _per && _fitW == width)
        {
            return;
        }
        _fitW = width;
        _per = per;
        if (_pages != null)
        {
            _pages.Visible = Pages > 1;
        }
        for (int i = 0; i < _pageButtons.Count; i++)
        {
            int page = i;
            // Only buttons for existing pages stay visible, and none when everything fits on one
            // page.
            _pageButtons[i].Visible = Pages > 1 && i < Pages;
            // Tooltip ranges follow _per and the last one stops at 40; with 15 per page the third
            // reads 31–40.
            _pageButtons[i].TooltipText = $"Strona skrótów {page + 1} (pola {page * _per + 1}–{Math.Min(Count, (page + 1) * _per)})";
        }
        // Re-clamps the current page, since fewer pages may exist now.
        SetPage(Math.Min(_page, Pages - 1));
    }

    public void SetCellSize(int size)
    {
        Cell = size;
        foreach (HotkeyCell cell in _cells)
        {
            cell.CustomMinimumSize = new Vector2(size, size);
        }
        foreach (Button button in _pageButtons)
        {
            // Two stacked page buttons at half height match one cell's height.
            button.CustomMinimumSize = new Vector2(16, size / 2f);
        }
        Redraw();
    }

    // ---- przeciaganie i upuszczanie ----

    private void Clicked(int slot) => Activate(_page * _per + slot);

    /// <summary>
    /// Accepts two payloads: a string from another bar cell starting with hk:, or an integer slot
    /// code that resolves to a non-empty item.
    /// </summary>
    private bool CanTake(Variant data)
    {
        if (data.VariantType == Variant.Type.String)
        {
            return ((string)data).StartsWith("hk:");
        }
        if (data.VariantType == Variant.Type.Int && World != null)
        {
            int r = (int)data;
            ItemSlotData? item = ItemAt(r);
            return item != null && !item.Value.IsEmpty;
        }
        return false;
    }

    /// <summary>
    /// Maps a slot code to an item: 0 up to the backpack length is a backpack slot, 2000–2014 the
    /// equipment slot r - 2000, 2100–2104 the quiver slot r - 2100; any other code, or no world,
    /// gives null.
    /// </summary>
    private ItemSlotData? ItemAt(int r)
    {
        if (World == null)
        {
            return null;
        }
        if (r >= 0 && r < World.Backpack.Length)
        {
            return World.Backpack[r];
        }
        if (r is >= Rules.EquipRef and < Rules.EquipRef + Rules.EquipSlotCount)
        {
            return World.Equipment[r - Rules.EquipRef];
        }
        if (r is >= Rules.QuiverRef and < Rules.QuiverRef + Rules.QuiverSize)
        {
            return World.Quiver[r - Rules.QuiverRef];
        }
        return null;
    }

    private void Dropped(int slot, Variant data)
    {
        // The target index uses the page shown at drop time.
        int index = _page * _per + slot;
        if (data.VariantType == Variant.Type.String)
        {
            string s = (string)data;
            // The text after hk: is the source's absolute index, written by
            // HotkeyCell._GetDragData.
            int from = int.Parse(s[3..]);
            // Dropping a cell onto itself does nothing; otherwise the two entries swap Action and
            // Aim while each keeps its own key.
            if (from == index)
            {
                return;
            }
            (_entries[index].Action, _entries[from].Action) = (_entries[from].Action, _entries[index].Action);
            (_entries[index].Aim, _entries[from].Aim) = (_entries[from].Aim, _entries[index].Aim);
        }
        else
        {
            ItemSlotData? item = ItemAt((int)data);
            // Empty slots and ids without an item definition are ignored without saving.
            if (item == null || item.Value.IsEmpty || GameData.Default.Item(item.Value.Id) is not { } def)
            {
                return;
            }
            // The item is stored by its key, so the shortcut follows that item type rather than
            // the inventory slot; aim resets to automatic.
            _entries[index].Action = "item:" + def.Key;
            _entries[index].Aim = false;
        }
        // Every edit follows the same order: write the file, refresh the settings rows, then
        // repaint the cells.
        Save();
        RebuildSettings();
        Redraw();
    }

    /// <summary>Przeciagniety skrot puszczony poza paskiem – kasuje skrot (jak w tibijce)</summary>
    private void DragEnded(int slot, bool success)
    {
        // A drop onto a bar cell was already handled by Dropped on the target, which swaps instead
        // of clearing.
        if (success)
        {
            return;
        }
        int index = _page * _per + slot;
        // An entry that is already empty skips the save.
        if (_entries[index].Action.Length == 0)
        {
            return;
        }
        _entries[index].Action = "";
        _entries[index].Aim = false;
        Save();
        RebuildSettings();
        Redraw();
    }

    // ---- strony i szybkie menu ----

    private void ShowMenu(int index, Control cell)
    {
        // Stored for OnMenu, which runs only when the user picks an item.
        _menuIndex = index;
        _menu.Clear();
        Entry entry = _entries[index];
        // Menu ids: 1 opens settings, 2 and 3 set the aim mode, 4 clears the entry.
        _menu.AddItem("Ustaw skróty… (CTRL+K)", 1);
        // The aim choice appears only for actions CanAim accepts, with the radio mark on the
        // current mode.
        if (CanAim(entry.Action))
        {
            _menu.AddRadioCheckItem("Cel: automatycznie", 2);
            _menu.AddRadioCheckItem("Cel: wskaż kursorem", 3);
            _menu.SetItemChecked(_menu.GetItemIndex(2), !entry.Aim);
            _menu.SetItemChecked(_menu.GetItemIndex(3), entry.Aim);
        }
        if (entry.Action.Length > 0)
        {
            _menu.AddItem("Wyczyść pole", 4);
        }
        // Placed above the cell: the menu's content height plus 4 px is subtracted from the cell's
        // screen position.
        _menu.Position = (Vector2I)(cell.GetScreenPosition() + new Vector2(0, -_menu.GetContentsMinimumSize().Y - 4));
        _menu.ResetSize();
        _menu.Popup();
    }

    private void OnMenu(long id)
    {
        Entry entry = _entries[_menuIndex];
        switch (id)
        {
            // Opening settings changes no entry, so it returns before saving.
            case 1:
                SettingsRequested?.Invoke();                // patrz: CTRL+PPM wyzej
                return;
            case 2:
                entry.Aim = false;
                break;
            case 3:
                entry.Aim = true;                           // runa – wskaz cel
                break;
            case 4:
                entry.Action = "";
                entry.Aim = false;
                break;
        }
        Save();
        RebuildSettings();
        Redraw();
    }

    private void SetPage(int page)
    {
        // Clamped so wheel or button input can never select a page past Pages - 1.
        _page = Math.Clamp(page, 0, Pages - 1);
        for (int i = 0; i < _pageButtons.Count; i++)
        {
            // Only the current page's button shows pressed; setting it without a signal keeps its
            // Pressed handler from calling SetPage again.
            _pageButtons[i].SetPressedNoSignal(i == _page);
        }
        for (int i = 0; i < _cells.Count; i++)
        {
            // Cells past the per-page count, or past field 40 on the last page, stay created but hidden.
            _cells[i].Visible = i < _per && _page * _per + i < Count;
        }
        Redraw();
    }

    /// <summary>Podpis pola listy ustawien (numer, wybrany klawisz i opis akcji)</summary>
    public string SlotLabel(int i)
    {
        Entry e = _entries[i];
        // Empty entries read puste; spells and items show their display names, falling back to the
        // raw words or key when the definition is missing, and the number shown is i + 1.
        string action = e.Action.Length == 0
            ? "puste"
            : e.Action.StartsWith("spell:") ? GameData.Default.Spells.GetValueOrDefault(e.Action[6..])?.Name ?? e.Action[6..]
            : e.Action.StartsWith("item:") ? GameData.Default.ItemsByKey.GetValueOrDefault(e.Action[5..])?.Name ?? e.Action[5..]
            : TextOf(e.Action);
        return $"{i + 1}. [{(e.Key == Key.None ? "—" : OS.GetKeycodeString(e.Key))}] {action}";
    }

    /// <summary>
    /// Returns -1 when all 40 entries are in use.
    /// </summary>
    public int FirstFree() => Array.FindIndex(_entries, e => e.Action.Length == 0);

    /// <summary>Numer pola paska z przypisana akcja (-1 gdy brak)</summary>
    public int SlotOf(string action) => Array.FindIndex(_entries, e => e.Action == action);

    /// <summary>Przypisuje skrot do pola paska</summary>
    public void Assign(int index, string action)
    {
        // Out-of-range indexes are ignored without saving.
        if (index < 0 || index >= Count)
        {
            return;
        }
        _entries[index].Action = action;
        // An existing cursor-aim flag is kept only if the new action can still be aimed.
        if (!CanAim(action))
        {
            _entries[index].Aim = false;
        }
        Save();
        RebuildSettings();
        Redraw();
    }

    /// <summary>Zmienila sie lista czarow – odswieza pasek</summary>
    public void SpellsChanged()
    {
        Redraw();
    }

    // ---- plik skrotow (per postac) ----

    /// <summary>Domyslne skroty: klawisze 1–9 i 0 na polach pierwszej strony, wszystkie bez akcji.</summary>
    private void SetDefaults()
    {
        for (int i = 0; i < Count; i++)
        {
            _entries[i].Key = i < 9 ? Key.Key1 + i : i == 9 ? Key.Key0 : Key.None;
            _entries[i].Action = "";
            _entries[i].Aim = false;
        }
    }

    public void Load(string host, string character)
    {
        // Characters invalid in file names are removed, spaces become underscores and the result
        // is lower case, so host srv and character A b give srv_a_b.cfg.
        string clean = string.Concat((host + "_" + character).Split(Path.GetInvalidFileNameChars())).Replace(' ', '_').ToLowerInvariant();
        DirAccess.MakeDirRecursiveAbsolute("user://skroty");
        _savePath = "user://skroty/" + clean + ".cfg";
        // Defaults are set first so a missing file or a missing key falls back to them.
        SetDefaults();
        ConfigFile cfg = new();
        if (cfg.Load(_savePath) == Error.Ok)
        {
            for (int i = 0; i < Count; i++)
            {
                // Keys are stored as long integers and cast back to Key.
                _entries[i].Key = (Key)(long)cfg.GetValue("skroty", "klawisz" + i, (long)_entries[i].Key);
                // Each loaded action goes through RuneItemAction, so spell shortcuts with a
                // matching rune become item shortcuts.
                _entries[i].Action = RuneItemAction((string)cfg.GetValue("skroty", "akcja" + i, _entries[i].Action));
                _entries[i].Aim = (bool)cfg.GetValue("skroty", "kursor" + i, false);   // automatyczny cel to domyslne zachowanie
            }
        }
        RebuildSettings();
        Redraw();
    }

    private void Save()
    {
        if (_savePath == null)
        {
            return;
        }
        // A fresh ConfigFile is filled with all 40 entries, so the file is rewritten whole each
        // time.
        ConfigFile cfg = new();
        for (int i = 0; i < Count; i++)
        {
            cfg.SetValue("skroty", "klawisz" + i, (long)_entries[i].Key);
            cfg.SetValue("skroty", "akcja" + i, _entries[i].Action);
            cfg.SetValue("skroty", "kursor" + i, _entries[i].Aim);
        }
        cfg.Save(_savePath);
    }

    // ---- klawiatura i akcje ----

    /// <summary>Odpala skrot przypisany do klawisza</summary>
    public bool TryHandle(Key key)
    {
        // While a key is being captured every key counts as handled, so no shortcut fires.
        if (_capturing >= 0)
        {
            return true;
        }
        for (int i = 0; i < Count; i++)
        {
            // Key.None never fires; the first entry in slot order with the key wins.
            if (_entries[i].Key == key && _entries[i].Key != Key.None)
            {
                Activate(i);
                return true;
            }
        }
        return false;
    }

    public override void _Input(InputEvent ev)
    {
        // Active only during capture, and ignores releases and key repeats.
        if (_capturing < 0 || ev is not InputEventKey key || !key.Pressed || key.Echo)
        {
            return;
        }
        // Marks the press handled so it does not reach the rest of the game.
        GetViewport().SetInputAsHandled();
        // Escape cancels the capture and leaves the old key in place.
        if (key.Keycode == Key.Escape)
        {
            _capturing = -1;
            RebuildSettings();
            return;
        }
        // Delete or Backspace unbinds the entry; reserved keys and lone modifiers are ignored and
        // the capture keeps waiting.
        if (key.Keycode is Key.Delete or Key.Backspace)
        {
            _entries[_capturing].Key = Key.None;
        }
        else if (Reserved.Contains(key.Keycode) || key.Keycode is >= Key.Shift and <= Key.Alt /*Shift/Ctrl/Meta/Alt*/)
        {
            return;
        }
        else
        {
            // Any other entry holding the new key loses it, so a captured key ends up bound to one
            // entry only.
            foreach (Entry other in _entries)
            {
                if (other.Key == key.Keycode)
                {
                    other.Key = Key.None;   // ten sam klawisz nie bedzie przypisany dwa razy
                }
            }
            _entries[_capturing].Key = key.Keycode;
        }
        // Capture ends after unbinding or binding, then the change is saved and shown.
        _capturing = -1;
        Save();
        RebuildSettings();
        Redraw();
    }

    private void Activate(int index)
    {
        Entry entry = _entries[index];
        if (entry.Action.Length > 0)
        {
            // A stored aim flag is passed as true only while CanAim still accepts the action;
            // empty entries raise nothing.
            Triggered?.Invoke(entry.Action, entry.Aim && CanAim(entry.Action));
        }
    }

    /// <summary>Uzyto skrotu: akcja i czy cel wskazuje sie kursorem</summary>
    public event Action<string, bool> Triggered;
    /// <summary>Zakladka „Skroty klawiszowe" w oknie Ustawienia (CTRL+K albo CTRL+PPM na skrocie)</summary>
    public event Action SettingsRequested;
    /// <summary>Otwiera ustawienia skrotow</summary>
    public void ShowSettings() => SettingsRequested?.Invoke();

    public Control BuildSettingsPage()
    {
        VBoxContainer page = new() { Name = "Skróty klawiszowe" };
        page.AddThemeConstantOverride("separation", 6);
        page.AddChild(Ui.Label("Klawisz: kliknij przycisk i naciśnij dowolny klawisz (Delete – usuń, Esc – anuluj). Przypisany klawisz zastępuje domyślne sterowanie.\nAkcja: wpisz słowa czaru (np. „sana”, „sana amicum Imię” – leczenie gracza) albo dowolny tekst – wtedy pójdzie na czat.\nPrzedmiot: przeciągnij go z plecaka na pole paska (pole pokaże, ile sztuk masz). Prawy klik na polu paska – szybkie menu.", 11, new Color(1, 1, 1, 0.65f)));
        ScrollContainer scroll = new() { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, SizeFlagsVertical = SizeFlags.ExpandFill };
        // _rows exists only from here on; before this, RebuildSettings returns at once.
        _rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _rows.AddThemeConstantOverride("separation", 3);
        scroll.AddChild(_rows);
        page.AddChild(scroll);
        RebuildSettings();
        return page;
    }

    public void SettingsClosed()
    {
        // Closing the settings cancels a pending capture so keys reach the game again.
        if (_capturing < 0)
        {
            return;
        }
        _capturing = -1;
        RebuildSettings();
    }

    private void RebuildSettings()
    {
        if (_rows == null)
        {
            return;
        }
        // QueueFree removes old rows at the end of the frame, so they still exist briefly while
        // new ones are added.
        foreach (Node n in _rows.GetChildren())
        {
            n.QueueFree();
        }
        for (int i = 0; i < Count; i++)
        {
            int index = i;
            // A heading before each block of 10 entries, such as Pola 11–20 before index 10.
            if (i % PageSize == 0)
            {
                _rows.AddChild(Ui.Label($"Pola {i + 1}–{i + PageSize}", 13, new Color("f2d16b")));
            }
            Entry e = _entries[i];
            HBoxContainer row = new();
            row.AddThemeConstantOverride("separation", 6);
            Label number = Ui.Label($"{i + 1}.", 12);
            number.CustomMinimumSize = new Vector2(26, 0);
            row.AddChild(number);

            Button keyButton = new()
            {
                Text = _capturing == i ? "naciśnij klawisz…" : KeyName(e.Key),
                CustomMinimumSize = new Vector2(120, 0),
                FocusMode = FocusModeEnum.None,
            };
            // Starting a capture rebuilds the rows so this button reads naciśnij klawisz…, and
            // _Input then takes the next key.
            keyButton.Pressed += () => { _capturing = index; RebuildSettings(); };
            row.AddChild(keyButton);

            // Item shortcuts get a fixed icon, name and remove button instead of an editable text
            // field.
            if (e.Action.StartsWith("item:") && GameData.Default.ItemsByKey.GetValueOrDefault(e.Action[5..]) is { } item)
            {
                HBoxContainer line = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
                line.AddChild(new TextureRect
                {
                    Texture = new AtlasTexture { Atlas = _items, Region = ItemIcons.Src(item.Id) },
                    CustomMinimumSize = new Vector2(28, 28),
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                });
                Label name = Ui.Label("Przedmiot: " + item.Name, 13);
                name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                line.AddChild(name);
                Button remove = new() { Text = "✕", FocusMode = FocusModeEnum.None, TooltipText = "Usuń przedmiot z pola" };
                // Removal follows the same save, rebuild and redraw order as the other edits.
                remove.Pressed += () => { _entries[index].Action = ""; _entries[index].Aim = false; Save(); RebuildSettings(); Redraw(); };
                line.AddChild(remove);
                row.AddChild(line);
            }
            else
            {
                LineEdit text = new()
                {
                    Text = TextOf(e.Action),
                    PlaceholderText = "słowa czaru albo tekst na czat",
                    SizeFlagsHorizontal = SizeFlags.ExpandFill,
                    CustomMinimumSize = new Vector2(260, 0),
                    TooltipText = e.Action.StartsWith("spell:") && GameData.Default.Spells.GetValueOrDefault(e.Action[6..]) is { } sp
                        ? $"Zaklęcie: {sp.Name} ({sp.Mana} many)"
                        : e.Action.StartsWith("text:") ? "Tekst – wysyłany na czat (słowa czaru z imieniem też zadziałają)"
                        : "",
                };
                // Enter applies the text and then drops focus, which fires FocusExited and a
                // second ApplyText; that call finds the action unchanged and returns.
                text.TextSubmitted += _ => { ApplyText(); text.ReleaseFocus(); };
                text.FocusExited += () => ApplyText();
                row.AddChild(text);

                void ApplyText()
                {
                    // ParseText decides the kind again, so typing an item name turns the row into
                    // an item row after rebuilding.
                    string action = ParseText(text.Text);
                    if (action == _entries[index].Action)
                    {
                        return;
                    }
                    _entries[index].Action = action;
                    if (!CanAim(action))
                    {
                        _entries[index].Aim = false;
                    }
                    Save();
                    Redraw();
                    // Deferred so the rows are not rebuilt while the LineEdit's own signal is
                    // still being handled.
                    Callable.From(RebuildSettings).CallDeferred();  // bez wyscigu z FocusExited przy tej samej klatce
                }
            }
            OptionButton aim = new() { CustomMinimumSize = new Vector2(180, 0), FocusMode = FocusModeEnum.None };
            aim.AddItem("Cel: automatycznie");
            aim.AddItem("Cel: wskaż kursorem");
            // Item 1 means cursor aim; the control is disabled when the action has no target.
            aim.Selected = e.Aim ? 1 : 0;
            aim.Disabled = !CanAim(e.Action);
            aim.TooltipText = aim.Disabled
                ? "Ta akcja nie potrzebuje celu."
                : "Automatycznie – w zaznaczonego potwora (leczenie – na siebie).\nKursorem – po wciśnięciu skrótu kursor zmienia się w krzyżyk: kliknij pole, potwora albo gracza (prawy przycisk / Esc anuluje).";
            // Choosing a mode saves and repaints without rebuilding the rows.
            aim.ItemSelected += sel => { _entries[index].Aim = sel == 1; Save(); Redraw(); };
            row.AddChild(aim);
            _rows.AddChild(row);
        }
    }

    private static string KeyName(Key key) => key == Key.None ? "— brak —" : OS.GetKeycodeString(key);

    public void Redraw()
    {
        foreach (HotkeyCell cell in _cells)
        {
            cell.QueueRedraw();
        }
    }

    /// <summary>
    /// Repainting every frame keeps cooldown counters and item counts current.
    /// </summary>
    public override void _Process(double delta) => Redraw();   // odliczanie cooldownow i ilosci przedmiotow odswiezaja pasek

    /// <summary>
    /// Centres a 32 px icon: Cell 34 gives (1, 1) and Cell 46 gives (7, 8), since y gains 1 px
    /// above 36.
    /// </summary>
    private Rect2 IconRect => new((Cell - 32) / 2f, (Cell - 32) / 2f + (Cell > 36 ? 1 : 0), 32, 32);   // ikona 32 px na srodku pola

    /// <summary>Cooldown czaru na polu skrotu (z ClientWorld.SpellReady): ciemny pas zmniejsza sie wraz z uplywem czasu,
    /// na srodku odliczane sekundy</summary>
    private void DrawSpellCooldown(Control cell, string action, Font font)
    {
        if (World == null)
        {
            return;
        }
        // Picks the cooldown key: spell words for spells, one shared #runa key for any rune item,
        // and for chat text the words of a spell that the trimmed lower-case text equals or starts
        // with plus a space, so sana amicum x matches a spell with words sana amicum. Other
        // actions have no cooldown.
        string words = action.StartsWith("spell:") ? action[6..]
            : action.StartsWith("item:") && GameData.Default.ItemsByKey.GetValueOrDefault(action[5..]) is { Rune: not null } ? "#runa"   // runy: wspolny cooldown
            : action.StartsWith("text:") ? GameData.Default.Spells.Values.FirstOrDefault(s => { string t = action[5..].Trim().ToLowerInvariant(); return t == s.Words || t.StartsWith(s.Words + " "); })?.Words
            : null;
        if (words == null || !World.SpellReady.TryGetValue(words, out (double Until, double Total) rest))
        {
            return;
        }
        // Remaining time; a finished cooldown draws nothing.
        double left = rest.Until - Entity.Now;
        if (left <= 0)
        {
            return;
        }
        // Share of the cooldown left, from 0 to 1; Total is floored at 1 so it never divides by
        // zero.
        float share = (float)Math.Clamp(left / Math.Max(1, rest.Total), 0.0, 1.0);
        // The band fills the bottom share of the inner square: with Cell 34 and half the time left
        // it starts at y 17 and is 15 px high.
        cell.DrawRect(new Rect2(2, 2 + (Cell - 4) * (1 - share), Cell - 4, (Cell - 4) * share), new Color(0, 0, 0, 0.55f));   // ciemny pas, zostaje dolem
        cell.DrawRect(new Rect2(2, 2, Cell - 4, Cell - 4), new Color(0, 0, 0, 0.25f));   // lekkie przyciemnienie calego pola

        // From 1000 upward the label is whole units rounded up, so 2300 gives 3; below that it
        // shows tenths with a comma, so 450 gives 0,5.
        string label = left >= 1000 ? ((int)Math.Ceiling(left / 1000.0)).ToString() : $"{left / 1000.0:0.0}".Replace('.', ',');
        // 18 px text when the cell is 40 or 46 px, 15 px at 34.
        int fs = Cell >= 40 ? 18 : 15;   // wieksze pole – wiekszy licznik
        Vector2 size = font.GetStringSize(label, HorizontalAlignment.Left, -1, fs);
        Vector2 origin = new((Cell - size.X) / 2f, (Cell + size.Y) / 2f - 3);
        cell.DrawStringOutline(font, origin, label, HorizontalAlignment.Left, -1, fs, 4, Colors.Black);
        cell.DrawString(font, origin, label, HorizontalAlignment.Left, -1, fs, Colors.White);
    }

    private void DrawCell(Control cell, int index)
    {
        Entry entry = _entries[index];
        Rect2 rect = new(Vector2.Zero, cell.CustomMinimumSize);
        cell.DrawStyleBox(UiTheme.Box(UiTheme.Slot, UiTheme.LineHi, 8), rect);
        Font font = ThemeDB.FallbackFont;
        if (entry.Action.StartsWith("item:"))
        {
            if (GameData.Default.ItemsByKey.GetValueOrDefault(entry.Action[5..]) is { } def)
            {
                // Counts the item across backpack, equipment and quiver; with no world the count
                // is 0 and the icon is drawn faded.
                int count = World == null ? 0 : World.Backpack.Concat(World.Equipment).Concat(World.Quiver).Where(s => s.Id == def.Id).Sum(s => s.Count);
                Color tint = count > 0 ? Colors.White : new Color(1, 1, 1, 0.3f);
                cell.DrawTextureRectRegion(_items, IconRect, ItemIcons.Src(def.Id), tint);
                // For timed items the largest backpack stack's Count is read as seconds.
                int liveSec = def.Timed ? (World?.Backpack.Where(s => s.Id == def.Id).Select(s => s.Count).DefaultIfEmpty().Max() ?? 0) : 0;
                int fullSec = liveSec;   // napoj czasowy z licznikiem 0/1 – pokaz pelny czas dzialania
                // A reading of 0 or 1 while the item is owned shows the item's full duration
                // instead.
                if (def.Timed && fullSec <= 1 && count > 0)
                {
                    fullSec = def.FullSec;
                }
                // Timed items show m:ss, so 125 gives 2:05, or 0 when none are owned; other items
                // show the total count.
                string sub = def.Timed ? count > 0 ? $"{fullSec / 60}:{fullSec % 60:00}" : "0" : count.ToString();
                if (def.Timed)
                {
                    // For the tooltip only, count becomes the number of backpack slots holding the
                    // item.
                    count = World?.Backpack.Count(s => s.Id == def.Id) ?? 0;   // do podpowiedzi: ile sztuk w plecaku (napoj nie sklada sie)
                }
                // The font size passed is 10, and the number sits 2 px in from the
                // bottom-right corner.
                Vector2 size = font.GetStringSize(sub, HorizontalAlignment.Left, -1, 10);
                cell.DrawStringOutline(font, new Vector2(Cell - size.X - 2, Cell - 2), sub, HorizontalAlignment.Left, -1, 10, 3, Colors.Black);
                cell.DrawString(font, new Vector2(Cell - size.X - 2, Cell - 2), sub, HorizontalAlignment.Left, -1, 10, Colors.White);
                cell.TooltipText = $"{def.Name} ({count} w plecaku)";
            }
        }
        else if (entry.Action.StartsWith("spell:"))
        {
            string words = entry.Action[6..];
            SpellDef spell = GameData.Default.Spells.GetValueOrDefault(words);
            // Ring colour: orange for an unknown spell, green for heals, otherwise by the spell's
            // Voc, with pale yellow outside 1 to 5.
            Color ring = spell == null ? new Color("ff8a5a")
                : spell.Heal ? new Color("7af0a8")
                : spell.Voc switch { 1 => new Color("e8e8f0"), 2 => new Color("c8e07a"), 3 => new Color("ff8a5a"), 4 => new Color("7ad0ff"), 5 => new Color("c79aff"), _ => new Color("fff2a0") };
            // Spells with a Craft whose rune item exists are drawn as that rune, with the count of
            // the crafting stone in the backpack.
            if (spell?.Craft is { } ck && GameData.Default.ItemsByKey.GetValueOrDefault(ck.Rune) is { } rune)
            {
                // Stones are matched by the id of the Craft's Stone key; if that key is unknown
                // the id is null, nothing matches and the count is 0.
                int n = World == null ? 0 : World.Backpack.Where(x => x.Id == GameData.Default.ItemsByKey.GetValueOrDefault(ck.Stone)?.Id).Sum(x => x.Count);
                cell.DrawTextureRectRegion(_items, IconRect, ItemIcons.Src(rune.Id), n > 0 ? Colors.White : new Color(1, 1, 1, 0.35f));
                // A small cross in the ring colour marks the top-left corner.
                Vector2 d = new(9, 9);   // znaczek kolorem szkoly czaru
                cell.DrawCircle(d, 6, new Color(0, 0, 0, 0.7f));
                cell.DrawLine(d - new Vector2(3.5f, 0), d + new Vector2(3.5f, 0), ring, 1.6f);
                cell.DrawLine(d - new Vector2(0, 3.5f), d + new Vector2(0, 3.5f), ring, 1.6f);
                string sub = n.ToString();
                Vector2 size = font.GetStringSize(sub, HorizontalAlignment.Left, -1, 10);
                cell.DrawStringOutline(font, new Vector2(Cell - size.X - 2, Cell - 2), sub, HorizontalAlignment.Left, -1, 10, 3, Colors.Black);
                cell.DrawString(font, new Vector2(Cell - size.X - 2, Cell - 2), sub, HorizontalAlignment.Left, -1, 10, Colors.White);
                cell.TooltipText = $"{spell.Name} – {spell.Mana} many\n{spell.Desc}\nKamienie runiczne w plecaku: {n}";
            }
            else
            {
                cell.DrawCircle(new Vector2(Cell / 2f, Cell / 2f + 3), 12, new Color(ring, 0.25f));
                // Unknown spells show their words with the first letter upper-cased.
                string label = spell?.Name ?? char.ToUpper(words[0]) + words[1..];
                // Names of up to 6 characters are shown whole; longer ones keep the first two
                // words cut to 3 letters, so Magic Shield becomes Mag Shi.
                string text = label.Length <= 6 ? label : string.Join(' ', label.Split(' ').Take(2).Select(w => w.Length > 3 ? w[..3] : w));
                Vector2 size = font.GetStringSize(text, HorizontalAlignment.Left, -1, 10);
                cell.DrawStringOutline(font, new Vector2((Cell - size.X) / 2f, Cell / 2f + 8), text, HorizontalAlignment.Left, -1, 10, 3, Colors.Black);
                cell.DrawString(font, new Vector2((Cell - size.X) / 2f, Cell / 2f + 8), text, HorizontalAlignment.Left, -1, 10, ring);
                cell.TooltipText = spell == null ? "Zaklęcie " + text : $"{spell.Name} – {spell.Mana} many\n{spell.Desc}";
            }
        }
        else if (entry.Action.StartsWith("text:"))
        {
            string txt = entry.Action[5..];
            cell.DrawCircle(new Vector2(Cell / 2f, Cell / 2f + 3), Cell * 0.3f, new Color(0.6f, 0.8f, 1f, 0.18f));
            // Texts over 6 characters keep 5 and an ellipsis, so hello world becomes hello….
            string shown = txt.Length <= 6 ? txt : txt[..5] + "…";
            Vector2 size = font.GetStringSize(shown, HorizontalAlignment.Left, -1, 10);
            cell.DrawStringOutline(font, new Vector2((Cell - size.X) / 2f, Cell / 2f + 8), shown, HorizontalAlignment.Left, -1, 10, 3, Colors.Black);
            cell.DrawString(font, new Vector2((Cell - size.X) / 2f, Cell / 2f + 8), shown, HorizontalAlignment.Left, -1, 10, new Color("bfe0ff"));
            cell.TooltipText = "„" + txt + "”\nWysyłane na czat (słowa czaru z imieniem gracza rzucają czar).";
        }
        else
        {
            cell.TooltipText = "Pusty skrót – przeciągnij tu przedmiot z plecaka albo ustaw w Ustawieniach (CTRL+K).";
        }
        // The menu and drag hint is added for spells and items, not for chat text or empty cells.
        if (!entry.Action.StartsWith("text:") && entry.Action.Length > 0)
        {
            cell.TooltipText += "\nPrawy klik – menu, przeciągnij poza pasek – usuń.";
        }
        // A red crosshair in the top-right corner marks cursor aiming, shown only while the action
        // can still be aimed.
        if (entry.Aim && CanAim(entry.Action))
        {
            Vector2 c = new(Cell - 8, 8);
            Color red = new("ff6a5a");
            cell.DrawArc(c, 4.5f, 0, Mathf.Tau, 12, red, 1.5f);
            cell.DrawLine(c - new Vector2(7, 0), c + new Vector2(7, 0), red, 1.2f);
            cell.DrawLine(c - new Vector2(0, 7), c + new Vector2(0, 7), red, 1.2f);
        }
        // Drawn after the icon so the overlay darkens it, and before the key label so the key
        // stays readable.
        DrawSpellCooldown(cell, entry.Action, font);
        if (entry.Key != Key.None && ShowKeys)
        {
            string key = OS.GetKeycodeString(entry.Key);
            // Long key names are cut to 5 characters to fit the corner.
            if (key.Length > 5)
            {
                key = key[..5];
            }
            cell.DrawStringOutline(font, new Vector2(3, 11), key, HorizontalAlignment.Left, -1, 10, 3, Colors.Black);
            cell.DrawString(font, new Vector2(3, 11), key, HorizontalAlignment.Left, -1, 10, new Color("f2d16b"));
        }
    }

    /// <summary>Jedno pole paska skrotow – interfejs przeciagania (plecak→pasek→pasek).</summary>
    public partial class HotkeyCell : Control
    {
        private readonly HotkeyBar _bar;
        private readonly int _slot;
        /// <summary>
        /// _pressed marks a left press inside this cell; _dragging marks that a drag started from
        /// it, so the release is not taken as a click.
        /// </summary>
        private bool _pressed;
        private bool _dragging;

        public HotkeyCell(HotkeyBar bar, int slot)
        {
            _bar = bar;
            _slot = slot;
        }

        public override void _GuiInput(InputEvent ev)
        {
            if (ev is not InputEventMouseButton mb || mb.ButtonIndex != MouseButton.Left)
            {
                return;
            }
            if (mb.Pressed)
            {
                _pressed = true;
                _dragging = false;
            }
            else if (_pressed)
            {
                _pressed = false;
                // A release counts as a click only after a press in this cell and when no drag
                // started in between.
                if (!_dragging)
                {
                    _bar.Clicked(_slot);
                }
            }
        }

        public override Variant _GetDragData(Vector2 atPosition)
        {
            // Reads the bar's private page state, which a nested class may do, to find the
            // absolute index.
            int index = _bar._page * _bar._per + _slot;
            if (_bar._entries[index].Action.Length == 0)
            {
                // Returning an empty Variant means no drag starts from an empty entry.
                return default;
            }
            _dragging = true;
            _pressed = false;
            Label label = new() { Text = "⚡" };
            label.Modulate = new Color(1, 1, 1, 0.8f);
            SetDragPreview(label);
            // The absolute index, not the slot, is sent, and Dropped parses it after the hk:
            // prefix.
            return "hk:" + index;
        }

        public override void _Notification(int what)
        {
            // Drag-end notifications reach every control, so only the cell that started the drag
            // reacts; the viewport reports whether a target accepted the drop.
            if (what == NotificationDragEnd && _dragging)
            {
                _dragging = false;
                _bar.DragEnded(_slot, GetViewport().GuiIsDragSuccessful());
            }
        }

        /// <summary>
        /// Both drop hooks hand the payload to the bar, which checks and applies it.
        /// </summary>
        public override bool _CanDropData(Vector2 atPosition, Variant data) => _bar.CanTake(data);
        public override void _DropData(Vector2 atPosition, Variant data) => _bar.Dropped(_slot, data);
    }
}
