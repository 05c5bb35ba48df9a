/*
 * Builds and drives the trading-house window, which only raises request events and redraws itself
 * from data the host passes back. Search, a result click, a drop onto the sell slot, Buy, List and
 * Withdraw each raise an event instead of acting themselves. The host answers through ShowList,
 * ShowItem and ShowMine, each of which rebuilds its own area from scratch. Open must run first:
 * PickForSale reads the backpack through the stored ClientWorld and does nothing while it is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenratro.Client.World;
using Zenratro.Shared.Game;

namespace Zenratro.Client.UI;

/// <summary>Giełda Taberny: szukanie, wykres 30 dni, wystawianie i kupowanie.</summary>
public partial class MarketPanel : PanelContainer
{
    /// <summary>
    /// Every event is invoked with ?. so the panel runs even when no handler is attached.
    /// </summary>
    public event Action<string> SearchRequested = null!;
    public event Action<ushort> DetailsRequested = null!; // id przedmiotu
    public event Action<int, int> BuyRequested = null!;   // offerId, count
    public event Action<int, int, int> SellRequested = null!; // from, count, price
    public event Action<int> CancelRequested = null!;
    public event Action Closed = null!;

    /// <summary>
    /// Assigned as the sell slot's SlotRef in _Ready.
    /// </summary>
    public const int SellSlotRef = 5000;

    Texture2D _atlas = null!;
    readonly LineEdit _search;
    readonly ItemList _results;
    /// <summary>
    /// Holds item ids in step with the rows of _results, so a row index picks its id. The "nothing
    /// found" row has no entry here.
    /// </summary>
    readonly List<ushort> _resultIds = new();
    readonly Label _itemTitle;
    readonly Label _itemInfo;
    readonly PriceChart _chart;
    readonly VBoxContainer _offers;
    readonly VBoxContainer _mine;
    ItemSlot _sellSlot = null!;
    readonly SpinBox _sellCount;
    readonly SpinBox _sellPrice;
    /// <summary>
    /// Backpack index of the item picked for sale, or -1 when none is picked.
    /// </summary>
    int _sellFrom = -1;
    ushort _current;
    ClientWorld? _world;

    /// <summary>
    /// Only the controls kept in readonly fields are created here. The sell slot needs the atlas,
    /// so it is created in _Ready after the texture loads.
    /// </summary>
    public MarketPanel()
    {
        _search = new LineEdit { PlaceholderText = "Szukaj przedmiotu…", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _results = new ItemList { CustomMinimumSize = new Vector2(250, 300), SizeFlagsVertical = SizeFlags.ExpandFill };
        _itemTitle = Ui.Label("Wybierz przedmiot z listy", 15, new Color("f2d16b"));
        _itemInfo = Ui.Label("", 12, new Color(1, 1, 1, 0.75f));
        _chart = new PriceChart { CustomMinimumSize = new Vector2(420, 140) };
        _offers = new VBoxContainer();
        _mine = new VBoxContainer();
        _sellCount = new SpinBox { MinValue = 1, MaxValue = 1, Value = 1, Prefix = "szt.", CustomMinimumSize = new Vector2(110, 0) };
        _sellPrice = new SpinBox { MinValue = 1, MaxValue = 50_000_000, Value = 100, Suffix = "zł/szt.", CustomMinimumSize = new Vector2(150, 0) };
    }

    public override void _Ready()
    {
        _atlas = GD.Load<Texture2D>("res://assets/items.png");
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.97f));
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 8);
        AddChild(root);

        var bar = new HBoxContainer();
        bar.AddChild(Ui.Label("Giełda Taberny", 17, new Color("f2d16b")));
        bar.GetChild<Label>(0).SizeFlagsHorizontal = SizeFlags.ExpandFill;
        var x = new Button { Text = "×", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(28, 26) };
        x.Pressed += Close;
        bar.AddChild(x);
        root.AddChild(bar);

        var body = new HBoxContainer();
        body.AddThemeConstantOverride("separation", 12);
        root.AddChild(body);

        // Lewa kolumna: szukanie + wyniki.
        var left = new VBoxContainer();
        var srow = new HBoxContainer();
        srow.AddChild(_search);
        var go = new Button { Text = "Szukaj", FocusMode = Control.FocusModeEnum.None };
        go.Pressed += () => SearchRequested?.Invoke(_search.Text);
        _search.TextSubmitted += t => SearchRequested?.Invoke(t);
        srow.AddChild(go);
        left.AddChild(srow);
        // The bound check skips the "nothing found" placeholder row, which has an index but no id
        // in _resultIds.
        _results.ItemSelected += i => { if (i < _resultIds.Count) DetailsRequested?.Invoke(_resultIds[(int)i]); };
        left.AddChild(_results);
        body.AddChild(left);

        // Prawa kolumna: szczegóły przedmiotu.
        var right = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        right.AddThemeConstantOverride("separation", 6);
        right.AddChild(_itemTitle);
        right.AddChild(_itemInfo);
        right.AddChild(_chart);
        right.AddChild(Ui.Label("Oferty sprzedaży (najtańsze na górze):", 12, new Color(1, 1, 1, 0.7f)));
        var offerScroll = new ScrollContainer { CustomMinimumSize = new Vector2(420, 110), SizeFlagsVertical = SizeFlags.ExpandFill };
        _offers.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        offerScroll.AddChild(_offers);
        right.AddChild(offerScroll);
        body.AddChild(right);

        root.AddChild(new HSeparator());

        // Wystawianie: upuść przedmiot na okienko, ustal ilość i cenę.
        var sellRow = new HBoxContainer();
        sellRow.AddThemeConstantOverride("separation", 8);
        sellRow.AddChild(Ui.Label("Wystaw:", 13, new Color("f2d16b")));
        // Dropping an item here hands its source index to PickForSale. The target argument is
        // ignored.
        _sellSlot = new ItemSlot(_atlas, "przeciągnij") { SlotRef = SellSlotRef };
        _sellSlot.Moved += (from, _) => PickForSale(from);
        sellRow.AddChild(_sellSlot);
        sellRow.AddChild(_sellCount);
        sellRow.AddChild(_sellPrice);
        var sell = new Button { Text = "Wystaw na giełdę", FocusMode = Control.FocusModeEnum.None };
        sell.Pressed += () =>
        {
            // A request goes out only if a backpack item was picked. The pick and the slot are
            // cleared either way, so the next listing needs a fresh drop.
            if (_sellFrom >= 0) SellRequested?.Invoke(_sellFrom, (int)_sellCount.Value, (int)_sellPrice.Value);
            _sellFrom = -1;
            _sellSlot.SetItem(default, null);
        };
        sellRow.AddChild(sell);
        sellRow.AddChild(Ui.Label("prowizja 2%, zapłata do banku", 11, new Color(1, 1, 1, 0.55f)));
        root.AddChild(sellRow);

        root.AddChild(Ui.Label("Moje oferty:", 12, new Color(1, 1, 1, 0.7f)));
        var myScroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 70) };
        _mine.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        myScroll.AddChild(_mine);
        root.AddChild(myScroll);
    }

    public void Open(ClientWorld world)
    {
        _world = world;
        Visible = true;
    }

    void Close()
    {
        Visible = false;
        Closed?.Invoke();
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // Escape closes the panel only while it is visible. Marking the input handled stops other
        // nodes from also reacting to the same key press.
        if (Visible && e is InputEventKey { Pressed: true, Keycode: Key.Escape })
        {
            Close();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>Wybrany do wystawienia przedmiot: szykuj ilość i pokaż jego szczegóły.</summary>
    void PickForSale(int from)
    {
        // Rejects drops that arrive before Open and indexes outside the backpack.
        if (_world == null || from < 0 || from >= _world.Backpack.Length) return;
        var it = _world.Backpack[from];
        if (it.IsEmpty) return;
        _sellFrom = from;
        _sellSlot.SetItem(it, null);
        var def = GameData.Default.Item(it.Id);
        // Ilość naraz najwyżej tyle ile masz sztuk w całym plecaku.
        int have = _world.Backpack.Where(s => s.Id == it.Id).Sum(s => def?.Timed == true ? 1 : s.Count);
        // Math.Max keeps the range at least 1..1, so the spin box never gets a maximum below its
        // minimum.
        _sellCount.MaxValue = Math.Max(1, have);
        _sellCount.Value = Math.Max(1, have);
        DetailsRequested?.Invoke(it.Id);
    }

    /// <summary>
    /// A new AtlasTexture is built on every call, cropping the shared items atlas to the region
    /// ItemIcons.Src gives for the id.
    /// </summary>
    Texture2D Icon(ushort id) => new AtlasTexture { Atlas = _atlas, Region = ItemIcons.Src(id) };

    public void ShowList(List<(ushort Item, int Lowest, int Count, int NpcPrice, int Buy)> rows)
    {
        _results.Clear();
        _resultIds.Clear();
        foreach (var r in rows)
        {
            string name = GameData.Default.Item(r.Item)?.Name ?? "?";
            // A row with offers shows its lowest price and offer count. A row without offers says
            // so and adds the Buy value only when it is above zero, for example "brak ofert · skup
            // 40 zł".
            string line = r.Count > 0
                ? $"{name}\n   od {r.Lowest} zł · ofert: {r.Count}"
                : name + "\n   brak ofert" + (r.Buy > 0 ? $" · skup {r.Buy} zł" : "");
            _results.AddItem(line, Icon(r.Item));
            _resultIds.Add(r.Item);
        }
        if (rows.Count == 0)
            _results.AddItem("Nic nie znaleziono. Wpisz nazwę przedmiotu.");
    }

    /// <summary>Szczegóły: wykres, średnia, oferty (kup) i Twoje własne (wycofaj).</summary>
    public void ShowItem(ushort item, List<(int Id, string Seller, int Count, int Price, bool Mine)> offers,
        List<(int Avg, int Vol, int NpcPrice)> days)
    {
        _current = item;
        var def = GameData.Default.Item(item);
        _itemTitle.Text = def?.Name ?? "?";
        // Only days with volume count toward the 30-day turnover shown below.
        var traded = days.Where(d => d.Vol > 0).ToList();
        // Takes the last seven entries of days. A volume of 0 gives 0, which is displayed as a
        // dash.
        int a7 = AvgOf(days.TakeLast(7));
        int a30 = AvgOf(days);
        // When no day has an NPC price, LastOrDefault returns the default tuple, so last is 0 and
        // a dash is shown.
        int last = days.LastOrDefault(d => d.NpcPrice > 0).NpcPrice;
        _itemInfo.Text = $"Kurs 7 dni: {(a7 > 0 ? a7 + " zł" : "–")}   ·   30 dni: {(a30 > 0 ? a30 + " zł" : "–")}   ·   " +
                         $"obrót 30 dni: {traded.Sum(d => d.Vol)} szt.   ·   ostatni skup NPC: {(last > 0 ? last + " zł" : "–")}";
        _chart.SetData(days);

        // QueueFree deletes the old rows at the end of the frame, so each call fully replaces the
        // offer list.
        foreach (var c in _offers.GetChildren()) c.QueueFree();
        if (offers.Count == 0)
            _offers.AddChild(Ui.Label("Nikt teraz tego nie sprzedaje.", 12, new Color(1, 1, 1, 0.6f)));
        foreach (var o in offers)
        {
            var row = new HBoxContainer();
            var l = Ui.Label($"{o.Seller}  ·  {o.Count} szt.  ·  {o.Price} zł/szt.", 13);
            l.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(l);
            // Your own offers get a Withdraw button instead of a quantity box and Buy.
            if (o.Mine)
            {
                var c = new Button { Text = "Wycofaj", FocusMode = Control.FocusModeEnum.None };
                int id = o.Id;
                c.Pressed += () => CancelRequested?.Invoke(id);
                row.AddChild(c);
            }
            else
            {
                // The purchase quantity is capped at the offer's count and starts at 1.
                var count = new SpinBox { MinValue = 1, MaxValue = o.Count, Value = 1, CustomMinimumSize = new Vector2(80, 0) };
                var buy = new Button { Text = "Kup", FocusMode = Control.FocusModeEnum.None };
                int id = o.Id;
                buy.Pressed += () => BuyRequested?.Invoke(id, (int)count.Value);
                row.AddChild(count);
                row.AddChild(buy);
            }
            _offers.AddChild(row);
        }
    }

    /// <summary>
    /// Volume-weighted mean: days with avg 100 and vol 2, and avg 130 and vol 1, give (200 + 130) /
    /// 3 = 110. Integer division rounds down. The long sums keep large price times volume products
    /// from overflowing int.
    /// </summary>
    static int AvgOf(IEnumerable<(int Avg, int Vol, int NpcPrice)> days)
    {
        long vol = 0, val = 0;
        foreach (var d in days) { vol += d.Vol; val += (long)d.Avg * d.Vol; }
        return vol <= 0 ? 0 : (int)(val / vol);
    }

    public void ShowMine(List<(int Id, ushort Item, int Count, int Price)> mine)
    {
        // Rebuilt from scratch on each call, like the offer list.
        foreach (var c in _mine.GetChildren()) c.QueueFree();
        if (mine.Count == 0)
            _mine.AddChild(Ui.Label("Nie masz wystawionych przedmiotów.", 12, new Color(1, 1, 1, 0.55f)));
        foreach (var m in mine)
        {
            var row = new HBoxContainer();
            // When the item id has no definition, the name interpolates as empty text instead of
            // "?".
            var l = Ui.Label($"{GameData.Default.Item(m.Item)?.Name}  ·  {m.Count} szt.  ·  {m.Price} zł/szt.", 12);
            l.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(l);
            var b = new Button { Text = "Wycofaj", FocusMode = Control.FocusModeEnum.None };
            int id = m.Id;
            b.Pressed += () => CancelRequested?.Invoke(id);
            row.AddChild(b);
            _mine.AddChild(row);
        }
    }
}
