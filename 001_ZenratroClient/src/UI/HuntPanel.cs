/*
 * Collects hunt statistics that callers push in through SetExp, Kill, Loot, Supply, Damage and
 * Heal, and shows them in _Process at most every 500 ms while the panel is visible. _Ready builds
 * one value label per statistic, stored in _values by key, adds the three lists, and then calls
 * Reset so the session clock starts. Per-hour rates divide by the hours elapsed since Reset, with
 * a floor of one minute. The three lists are rebuilt only after a recording method has marked them
 * dirty, so frames with no new kills, loot or supplies reuse the existing labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenratro.Client.Game;
using G = Zenratro.Shared.Game.GameData;

namespace Zenratro.Client.UI;

/// <summary>
/// Okno analizatora polowań. Liczy zabite potwory, łup (wg cen NPC) i zużyte
/// zapasy (mikstury, runy, strzały) oraz podaje obrażenia, leczenie i doświadczenie na godzinę.
/// Stan jest wyzerowany przy starcie — "Od nowa" zeruje sesję.
/// </summary>
public partial class HuntPanel : PanelContainer
{
    double _start;        // godzina zerowania (ms)
    long   _expStart = -1; // doświadczenie przy zerowaniu (-1 = jeszcze nie widziano)
    long   _expGain;      // ile doświadczenia zdobyto od zerowania
    /// <summary>
    /// Reset does not clear this value; it keeps whatever the last SetExp call derived.
    /// </summary>
    long   _expToLevel;   // ile brakuje do następnego poziomu
    long   _loot;         // wartość podniesionego łupu (monety)
    long   _supplies;     // wydane na zapasy (monety)
    long   _damage, _healing;
    readonly Dictionary<string, int> _kills = [];
    readonly Dictionary<ushort, int> _items = [], _used = [];
    readonly Dictionary<string, Label> _values = [];

    readonly VBoxContainer _killList = new(), _itemList = new(), _usedList = new();
    /// <summary>
    /// Starts true so the first refresh fills each empty list with its "brak" placeholder.
    /// </summary>
    bool _listsDirty = true;
    /// <summary>
    /// Tick time in milliseconds; zero makes the next _Process refresh immediately.
    /// </summary>
    double _nextRefresh;

    public event System.Action? CloseRequested;

    public override void _Ready()
    {
        var panel = Ui.PanelStyle(0.9f);
        panel.SetContentMarginAll(6);
        AddThemeStyleboxOverride("panel", panel);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 2);
        AddChild(root);

        var head = new HBoxContainer();
        var title = Ui.Label("Analizator", 11, new Color("f2d16b"));
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        var resetBtn = new Button { Text = "Od nowa", FocusMode = FocusModeEnum.None, TooltipText = "Wyzeruj sesję analizatora" };
        Ui.HeadButton(resetBtn);
        resetBtn.Pressed += Reset;
        head.AddChild(resetBtn);
        var close = Ui.HeadButton(new Button
        {
            Text = "×", FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(18, 18),
            TooltipText = "Zamknij okno (włączysz je ikoną w tabeli postaci)",
        });
        close.Pressed += () => CloseRequested?.Invoke();
        head.AddChild(close);
        root.AddChild(head);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        var content = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        content.AddThemeConstantOverride("separation", 1);
        scroll.AddChild(content);
        root.AddChild(scroll);

        // Each key must match a lookup in _Process, because a missing key would throw
        // KeyNotFoundException there.
        foreach (var (key, caption, tip) in new[] {
            ("time", "Sesja", ""),
            ("exp", "Doświadczenie", ""),
            ("exph", "Dośw./h", ""),
            ("next", "Do poziomu", "Szacowany czas do następnego poziomu przy obecnym tempie (dośw./h)"),
            ("loot", "Łup", "Wartość łupu podniesionego z ciał potworów do plecaka, po cenach skupu NPC (monety po swojej wartości)"),
            ("supplies", "Zapasy", "Zużyte mikstury, runy i amunicja po cenach sklepów NPC"),
            ("balance", "Bilans", "Podniesiony łup minus zapasy (w nawiasie na godzinę)"),
            ("dmg", "Obrażenia", "Obrażenia zadane potworom"),
            ("dmgh", "Obrażenia/h", ""),
            ("heal", "Leczenie", "Czary leczące i mikstury"),
            ("healh", "Leczenie/h", ""),
        })
        {
            // Pass on the row and its labels lets hover reach the row, so its tooltip also shows
            // over the text.
            var row = new HBoxContainer { TooltipText = tip, MouseFilter = MouseFilterEnum.Pass };
            var name = Ui.Label(caption + ":", 11, new Color(0.8f, 0.78f, 0.72f));
            name.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            name.MouseFilter = MouseFilterEnum.Pass;
            row.AddChild(name);
            var value = Ui.Label("0", 11, new Color(0.95f, 0.95f, 0.92f));
            value.HorizontalAlignment = HorizontalAlignment.Right;
            value.MouseFilter = MouseFilterEnum.Pass;
            row.AddChild(value);
            _values[key] = value;
            content.AddChild(row);
        }

        foreach (var (cap, list) in new[] {
            ("Zabite potwory:", _killList), ("Zebrane przedmioty:", _itemList), ("Zużyte zapasy:", _usedList),
        })
        {
            content.AddChild(Ui.Label(cap, 11, new Color("f2d16b")));
            list.AddThemeConstantOverride("separation", 0);
            content.AddChild(list);
        }

        Reset();
    }

    /// <summary>Zeruje zebrane dane i rozpoczyna nowe polowanie.</summary>
    public void Reset()
    {
        _start = Time.GetTicksMsec(); _expStart = -1;
        _expGain = _loot = _supplies = _damage = _healing = 0;
        _kills.Clear(); _items.Clear(); _used.Clear(); _listsDirty = true;
        _nextRefresh = 0;
    }

    /// <summary>Doświadczenie gracza (wywoływane przy każdej aktualizacji statystyk).</summary>
    public void SetExp(long exp, long nextLevelExp = 0)
    {
        // With the default nextLevelExp of 0 this clamps to 0, which makes _Process show
        // "--:--:--".
        _expToLevel = Math.Max(0, nextLevelExp - exp);
        if (_expStart < 0 || exp < _expStart) _expStart = exp; // pierwszy odczyt po zerowaniu
        _expGain = Math.Max(_expGain, exp - _expStart);
    }

    /// <summary>Zabójstwo potwora.</summary>
    public void Kill(string name)
    {
        _kills[name] = _kills.GetValueOrDefault(name) + 1;
        _listsDirty = true;
    }

    /// <summary>Podniesienie łupu; <paramref name="unit"/> = cena wg NPC za sztukę (0 gdy nieznana).</summary>
    public void Loot(ushort id, int count, int unit)
    {
        _items[id] = _items.GetValueOrDefault(id) + count;
        // The cast to long comes before the multiply, so count × unit cannot overflow int; a unit
        // of 0 still counts the item but adds no value.
        _loot += (long)count * unit;
        _listsDirty = true;
    }

    /// <summary>Zużycie zapasów (mikstura, runa, strzała).</summary>
    public void Supply(ushort id, int count, int unit)
    {
        _used[id] = _used.GetValueOrDefault(id) + count;
        _supplies += (long)count * unit;
        _listsDirty = true;
    }

    public void Damage(int n) => _damage += n;
    public void Heal(int n) => _healing += n;

    public override void _Process(double delta)
    {
        double now = Time.GetTicksMsec();
        // Recording continues while the panel is hidden; only the display refresh is skipped.
        if (!IsVisibleInTree() || now < _nextRefresh) return;
        _nextRefresh = now + 500;
        // The one-minute floor damps early rates: 300 experience after 20 s shows 18 000/h instead
        // of 54 000/h.
        double hours = Math.Max(1.0 / 60.0, (now - _start) / 3_600_000.0);
        var t = TimeSpan.FromMilliseconds(now - _start);
        // Using TotalHours lets sessions longer than a day show, for example, 25:03:07 instead of
        // wrapping to 01:03:07.
        _values["time"].Text = $"{(int)t.TotalHours:00}:{t.Minutes:00}:{t.Seconds:00}";
        _values["exp"].Text = Fmt(_expGain);
        _values["exph"].Text = Fmt((long)(_expGain / hours));
        double expPerHour = _expGain / hours;
        // The ETA in seconds is remaining ÷ rate × 3600, capped at 3 599 999 s (999:59:59): 50 000
        // left at 20 000/h gives 02:30:00.
        _values["next"].Text = expPerHour >= 1 && _expToLevel > 0
            ? ((Func<string>)(() => { var e = TimeSpan.FromSeconds(Math.Min(_expToLevel / expPerHour * 3600, 3_599_999)); return $"{(int)e.TotalHours:00}:{e.Minutes:00}:{e.Seconds:00}"; }))()
            : "--:--:--";
        _values["loot"].Text = Fmt(_loot) + " zł";
        _values["supplies"].Text = Fmt(_supplies) + " zł";
        long profit = _loot - _supplies;
        // The hourly balance is truncated toward zero by the cast, the same as the other rates.
        _values["balance"].Text = Fmt(profit) + " zł (" + Fmt((long)(profit / hours)) + "/h)";
        _values["balance"].AddThemeColorOverride("font_color", profit >= 0 ? new Color(0.45f, 0.95f, 0.45f) : new Color(1f, 0.45f, 0.4f));
        _values["dmg"].Text = Fmt(_damage);
        _values["dmgh"].Text = Fmt((long)(_damage / hours));
        _values["heal"].Text = Fmt(_healing);
        _values["healh"].Text = Fmt((long)(_healing / hours));

        // Fill frees and recreates every label, so it runs only when a kill, loot or supply has
        // been recorded since the last fill.
        if (!_listsDirty) return;
        _listsDirty = false;
        Fill(_killList, _kills.OrderByDescending(k => k.Value).Select(k => $"{k.Value}× {k.Key}"));
        // Lists are ordered by count, largest first; an id that Item resolves to null is shown as
        // "?".
        Fill(_itemList, _items.OrderByDescending(k => k.Value).Select(k => $"{k.Value}× {G.Default.Item(k.Key)?.Name ?? "?"}"));
        Fill(_usedList, _used.OrderByDescending(k => k.Value).Select(k => $"{k.Value}× {G.Default.Item(k.Key)?.Name ?? "?"}"));
    }

    static void Fill(VBoxContainer list, IEnumerable<string> lines)
    {
        // QueueFree removes the old labels at the end of the frame, so the new labels are appended
        // beside them until then.
        foreach (var c in list.GetChildren()) c.QueueFree();
        bool any = false;
        foreach (var line in lines)
        {
            any = true;
            var l = Ui.Label("  " + line, 11, new Color(0.88f, 0.88f, 0.84f));
            l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            list.AddChild(l);
        }
        // An empty source gets a dimmed "brak" line, so the heading is never left without an
        // entry.
        if (!any) list.AddChild(Ui.Label("  brak", 11, new Color(0.55f, 0.53f, 0.5f)));
    }

    /// <summary>
    /// The invariant "#,0" format groups thousands with commas, which are then turned into spaces:
    /// 1234567 becomes "1 234 567", and a minus sign is kept.
    /// </summary>
    static string Fmt(long n) => n.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", " ");
}
