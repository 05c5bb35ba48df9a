/*
 * Shows the state of one hive, chosen by Open: a line with the bee count, a five-column grid with
 * one button per capacity slot, a wax row and a live countdown. Each Open call rebuilds the grid
 * and the wax row from the numbers passed in and stores the hive's coordinates. Every button only
 * raises Take with those coordinates and a kind code, so the panel never changes the counts
 * itself. It shows new numbers only when Open runs again. _Process refreshes the countdown each
 * frame while the panel is visible, measured from the moment Open ran.
 */
using System;
using Godot;
using Zenratro.Shared.Game;

namespace Zenratro.Client.UI;

/// <summary>
/// Ul: podgląd miodu i wosku, zbieranie miodu/wosku, stan pracy pszczół, odliczanie.
/// Odliczanie do następnego miodu liczone jest lokalnie od chwili otwarcia panelu.
/// </summary>
public partial class BeehivePanel : PanelContainer
{
    /// <summary>
    /// Handlers receive the coordinates stored by the latest Open, because the button lambdas read
    /// _x and _y when pressed, not when created.
    /// </summary>
    public event Action<int, int, int>? Take; // x, y, rodzaj (1 wszystko · 2 miód · 3 wosk)

    private Texture2D _items = null!;
    private Label _bees = null!;
    private Label _timer = null!;
    private Label _info = null!;
    private GridContainer _grid = null!;
    private HBoxContainer _waxRow = null!;
    private Button _all = null!;
    /// <summary>
    /// _secs holds the seconds left to the next honey as passed to Open, and _openedAt holds the
    /// engine uptime in seconds at that call; UpdateTimer needs both to count down without further
    /// input.
    /// </summary>
    private int _x, _y, _secs;
    private double _openedAt;

    public override void _Ready()
    {
        _items = GD.Load<Texture2D>("res://assets/items.png");
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.97f));

        var lay = new VBoxContainer();
        lay.AddThemeConstantOverride("separation", 8);
        AddChild(lay);

        var head = new HBoxContainer();
        var title = Ui.Label("Ul", 17, CraftUi.Gold);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        var close = new Button { Text = "×", FocusMode = FocusModeEnum.None,
                             CustomMinimumSize = new Vector2(28, 26) };
        // Closing only hides the panel; the stored coordinates and the built slots stay until the
        // next Open.
        close.Pressed += () => Visible = false;
        head.AddChild(close);
        lay.AddChild(head);

        _bees = Ui.Label("", 14, CraftUi.Gold);
        lay.AddChild(_bees);
        _timer = Ui.Label("", 13, CraftUi.Dim);
        lay.AddChild(_timer);

        _grid = new GridContainer { Columns = 5 };
        _grid.AddThemeConstantOverride("h_separation", 4);
        _grid.AddThemeConstantOverride("v_separation", 4);
        lay.AddChild(_grid);

        _waxRow = new HBoxContainer();
        _waxRow.AddThemeConstantOverride("separation", 6);
        lay.AddChild(_waxRow);

        _info = Ui.Label("", 12, CraftUi.Dim);
        _info.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        lay.AddChild(_info);

        _all = new Button { Text = "Wyjmij wszystko", FocusMode = FocusModeEnum.None,
                            CustomMinimumSize = new Vector2(160, 30),
                            SizeFlagsHorizontal = SizeFlags.ShrinkBegin };
        _all.Pressed += () => Take?.Invoke(_x, _y, 1);
        lay.AddChild(_all);
    }

    private TextureRect IconRect(string key, float size)
    {
        // An unknown key falls back to id 0 rather than throwing.
        ushort id = GameData.Default.ItemsByKey.TryGetValue(key, out ItemDef? def) ? def.Id : (ushort)0;
        return new TextureRect
        {
            Texture = CraftUi.Icon(_items, id), CustomMinimumSize = new Vector2(size, size),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = MouseFilterEnum.Ignore,
        };
    }

    public void Open(int x, int y, int bees, int needBees, int honey, int cap, int wax, int secs)
    {
        _x = x; _y = y; _secs = secs; _openedAt = Time.GetTicksMsec() / 1000.0;
        _bees.Text = bees >= needBees
            ? $"🐝 Pszczoły: {bees}/{needBees} – ul pracuje"
            : $"🐝 Pszczoły: {bees}/{needBees} – ul jeszcze nie pracuje";

        // QueueFree removes the old slots only at the end of the frame, so they are still children
        // of the grid while the new ones are added.
        foreach (Node child in _grid.GetChildren())
            child.QueueFree();
        for (int i = 0; i < cap; i++)
        {
            // Slots below the honey count are full: with honey 3 and cap 10, slots 0–2 hold honey
            // and slots 3–9 are disabled. Honey above cap still shows only cap slots.
            bool full = i < honey;
            var slot = new Button { FocusMode = FocusModeEnum.None,
                                    CustomMinimumSize = new Vector2(44, 44), Disabled = !full,
                                    TooltipText = full ? "Miód – kliknij, żeby wyjąć jeden" : "Pusty plaster" };
            if (full)
            {
                TextureRect icon = IconRect("honey", 32);
                icon.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
                // Insets the icon 6 px on every side of the 44 px button, leaving a 32 px area.
                icon.OffsetLeft = icon.OffsetTop = 6; icon.OffsetRight = icon.OffsetBottom = -6;
                slot.AddChild(icon);
                slot.Pressed += () => Take?.Invoke(_x, _y, 2);
            }
            _grid.AddChild(slot);
        }

        foreach (Node child in _waxRow.GetChildren())
            child.QueueFree();
        _waxRow.AddChild(IconRect("beeswax", 24));
        _waxRow.AddChild(Ui.Label($"Wosk: {wax}", 13, wax > 0 ? CraftUi.Green : CraftUi.Dim));
        if (wax > 0)
        {
            var btn = new Button { Text = "Wyjmij wosk", FocusMode = FocusModeEnum.None };
            btn.Pressed += () => Take?.Invoke(_x, _y, 3);
            _waxRow.AddChild(btn);
        }

        // A shortage of bees takes priority over a full hive, and the production rate shows only
        // when neither applies.
        _info.Text = bees < needBees
            ? $"Złap siatką jeszcze {needBees - bees} pszczół (roje krążą nad kwiatami) " +
              "i użyj ich z plecaka, stojąc obok ula."
            : honey >= cap ? "Ul jest pełny – pszczoły czekają, aż wyjmiesz miód."
            : "Co 5 minut przybywa 1 miód, " +
              "co 5 miodów trochę wosku.";
        // Take-all is disabled only when both honey and wax are zero.
        _all.Disabled = honey + wax == 0;
        UpdateTimer();
        Visible = true;
    }

    private void UpdateTimer()
    {
        // Zero or negative seconds means there is no countdown, so the label is cleared.
        if (_secs <= 0)
        {
            _timer.Text = "";
            return;
        }
        // With secs 125 and 5.5 s elapsed, the cast truncates the elapsed time to 5, so left is
        // 120 and the label shows 2:00. Max keeps the value at 0 or above, and at 0 a prompt to
        // reopen appears, because the panel does not learn of new honey by itself.
        int left = Math.Max(0, _secs - (int)(Time.GetTicksMsec() / 1000.0 - _openedAt));
        _timer.Text = left > 0 ? $"Następny miód za {left / 60}:{left % 60:00}" : "Miód gotowy – otwórz ul ponownie.";
    }

    public override void _Process(double delta)
    {
        if (Visible)
            UpdateTimer();
    }
}
