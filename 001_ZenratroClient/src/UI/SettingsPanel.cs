/*
 * Builds a top-level settings window with four tabs and keeps no settings of its own. The
 * interface tab reads values through GetInterface/GetSideBars and writes them through
 * SetInterface/SetSideBars, which the owner must assign. The sound tab writes straight into
 * AudioManager. Toggle refreshes the controls from the getters before showing the window, every
 * change is pushed out at once, and Close saves the audio settings.
 */
namespace Zenratro.Client.UI;

using System;
using Godot;
using Zenratro.Client;
using Zenratro.Client.Audio;

// Ustawienia klienta: skróty, opcje interfejsu, sterowanie i dźwięk. „Zamknij"
// zamyka panel – wszystkie zmiany działają od razu.
public partial class SettingsPanel : PanelContainer
{
    /// <summary>
    /// Receives (left, right) whenever either extra side-bar checkbox changes; while it is null
    /// those changes go nowhere.
    /// </summary>
    public Action<bool, bool> SetSideBars;
    private TabContainer _tabs;
    private ControlsPage _controls;
    private readonly HotkeyBar _hotkeys;
    private CheckBox _vip, _hunt, _keys, _extraL, _extraR;
    private OptionButton _cell, _action;
    /// <summary>
    /// Argument order is (vip, hunt, cell index, key labels, action index), the same order
    /// ApplyIface sends and GetInterface returns.
    /// </summary>
    public Action<bool, bool, int, bool, int> SetInterface;

    /// <summary>
    /// Default until the owner replaces it: both extra bars off.
    /// </summary>
    public Func<(bool l, bool r)> GetSideBars = () => (false, false);
    /// <summary>
    /// Default until replaced: VIP and hunt sections shown, small cells, key labels on, action on
    /// the right button only.
    /// </summary>
    public Func<(bool vip, bool hunt, int cell, bool keys, int action)> GetInterface = () => (true, true, 0, true, 0);

    /// <summary>
    /// The hotkey bar supplies the first tab's page and is told when the window closes.
    /// </summary>
    public SettingsPanel(HotkeyBar hotkeys) { _hotkeys = hotkeys; }

    public override void _Ready()
    {
        // TopLevel stops the window from inheriting its parent's transform, and ZIndex draws it
        // above lower nodes. It stays hidden until Toggle.
        TopLevel = true;
        ZIndex = 60;
        Visible = false;
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.97f));
        var outer = new VBoxContainer();
        outer.AddThemeConstantOverride("separation", 8);
        AddChild(outer);
        var head = new HBoxContainer();
        var title = Ui.Label("Ustawienia", 20, new Color("f2d16b"));
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        var x = new Button { Text = "×", FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(28, 26) };
        x.Pressed += Close;
        head.AddChild(x);
        outer.AddChild(head);

        _tabs = new TabContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        outer.AddChild(_tabs);
        // Child order fixes the tab indices that Toggle takes: 0 hotkeys, 1 interface, 2 controls,
        // 3 sound.
        _tabs.AddChild(_hotkeys.BuildSettingsPage());   // „Skróty"
        _tabs.AddChild(BuildInterfacePage());           // „Interfejs": boczne paski, dodatkowe paski
        _tabs.AddChild(_controls = new ControlsPage()); // „Sterowanie"
        // The sound page reads the AudioManager values only once, when it is built here.
        _tabs.AddChild(SoundSettings.BuildPage());      // „Dźwięk": głośności kategorii

        var close = new Button { Text = "Zamknij", FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(120, 30),
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        close.Pressed += Close;
        outer.AddChild(close);
    }

    // Zakładka „Interfejs": przycisk akcji myszy, sekcje bocznego pasa,
    // dodatkowe boczne paski oraz pola paska skrótów.
    private Control BuildInterfacePage()
    {
        var page = new VBoxContainer { Name = "Interfejs" };
        page.AddThemeConstantOverride("separation", 8);

        var actRow = new HBoxContainer();
        actRow.AddThemeConstantOverride("separation", 8);
        actRow.AddChild(Ui.Label("Przycisk akcji myszy:"));
        _action = new OptionButton
        {
            FocusMode = FocusModeEnum.None,
            TooltipText = "Przycisk akcji atakuje potwory, rozmawia z NPC, używa obiektów i otwiera ciała.\nLewy przycisk, jeśli nie jest przyciskiem akcji, służy tylko do chodzenia."
        };
        // Item position is the action index sent out: 0 right, 1 left, 2 both.
        _action.AddItem("prawy (lewy tylko chodzi)");
        _action.AddItem("lewy");
        _action.AddItem("prawy i lewy");
        // Every handler sends the full interface state, not only the field that changed.
        _action.ItemSelected += _ => ApplyIface();
        actRow.AddChild(_action);
        page.AddChild(actRow);
        // Widoczność sekcji bocznego paska.
        _vip = new CheckBox { Text = "Lista VIP w bocznym pasie", FocusMode = FocusModeEnum.None };
        _vip.Toggled += _ => ApplyIface();
        page.AddChild(_vip);
        _hunt = new CheckBox { Text = "Analizator polowania w bocznym pasie", FocusMode = FocusModeEnum.None };
        _hunt.Toggled += _ => ApplyIface();
        page.AddChild(_hunt);

        _extraL = new CheckBox { Text = "Dodatkowy lewy pasek (na okna: plecaki, ciała, VIP…)", FocusMode = FocusModeEnum.None };
        // The extra bars use their own delegate, so toggling them never calls SetInterface.
        _extraL.Toggled += _ => ApplySideBars();
        page.AddChild(_extraL);
        _extraR = new CheckBox { Text = "Dodatkowy prawy pasek", FocusMode = FocusModeEnum.None };
        _extraR.Toggled += _ => ApplySideBars();
        page.AddChild(_extraR);

        var cellRow = new HBoxContainer();
        cellRow.AddThemeConstantOverride("separation", 8);
        cellRow.AddChild(Ui.Label("Pola paska skrótów:"));
        _cell = new OptionButton { FocusMode = FocusModeEnum.None };
        // Index 0 small, 1 medium, 2 large is sent as the cell value.
        _cell.AddItem("małe");
        _cell.AddItem("średnie");
        _cell.AddItem("duże");
        _cell.ItemSelected += _ => ApplyIface();
        cellRow.AddChild(_cell);
        page.AddChild(cellRow);
        _keys = new CheckBox { Text = "Nazwy klawiszy na polach skrótów", FocusMode = FocusModeEnum.None };
        _keys.Toggled += _ => ApplyIface();
        page.AddChild(_keys);
        page.AddChild(new HSeparator());
        page.AddChild(Ui.Label("Klawisze ruchu, okien i łupu: zakładka „Sterowanie”. Pełny ekran: F11.",
            12, new Color(1, 1, 1, 0.6f)));
        return page;
    }
    public void SyncInterface()
    {
        // The checkboxes exist only after _Ready builds the interface page, so an earlier call
        // does nothing.
        if (_vip == null) return;
        var i = GetInterface();
        _action.Selected = i.action;
        // Setting values without signals keeps Toggled from calling ApplyIface halfway through.
        // Otherwise setting _vip first would push the old hunt value back to the owner.
        _vip.SetPressedNoSignal(i.vip); _hunt.SetPressedNoSignal(i.hunt);
        _cell.Selected = i.cell; _keys.SetPressedNoSignal(i.keys);
        var sb = GetSideBars();
        _extraL.SetPressedNoSignal(sb.l); _extraR.SetPressedNoSignal(sb.r);
    }

    public void Toggle(int tab)
    {
        // Asking for the tab already showing closes the window; asking for another tab switches to
        // it and keeps the window open.
        if (Visible && _tabs.CurrentTab == tab) { Close(); return; }
        _tabs.CurrentTab = tab;
        SyncInterface();
        _controls?.Refresh();
        var vp = GetViewportRect().Size;
        // The size is capped at 820x640 and kept 40 pixels under the viewport. For a 1280x720
        // viewport that gives 820x640 at position (230, 40).
        var size = new Vector2(Mathf.Min(820, vp.X - 40), Mathf.Min(640, vp.Y - 40));
        Size = size;
        Position = ((vp - size) / 2).Floor();
        Visible = true;
    }

    /// Zamyka panel; zmiany działają już wcześniej, ustawienia dźwięku są zapisywane.
    public void Close()
    {
        Visible = false;
        // Stops capture on the controls page, tells the hotkey bar it is closed, then saves audio.
        // Saving happens on every close, even when nothing changed.
        _controls?.StopCapture();
        _hotkeys.SettingsClosed();
        AudioManager.Instance?.Save();
    }

    // ── Interfejs ────────────────────────────────────────────────────────────
    private void ApplyIface()
        => SetInterface?.Invoke(_vip.ButtonPressed, _hunt.ButtonPressed, _cell.Selected, _keys.ButtonPressed, _action.Selected);
    private void ApplySideBars() => SetSideBars?.Invoke(_extraL.ButtonPressed, _extraR.ButtonPressed);
}

/// <summary>Zakładka „Dźwięk": głośność, wyciszenie, odgłosy kroków.</summary>
public static class SoundSettings
{
    public static Control BuildPage()
    {
        var a = AudioManager.Instance;
        var page = new VBoxContainer { Name = "Dźwięk" };
        page.AddThemeConstantOverride("separation", 10);
        // Without an AudioManager the tab holds only a notice, and no sliders are created.
        if (a == null)
        {
            page.AddChild(Ui.Label("Dźwięk jest niedostępny."));
            return page;
        }
        var grid = new GridContainer { Columns = 3 };
        grid.AddThemeConstantOverride("h_separation", 12);
        grid.AddThemeConstantOverride("v_separation", 8);
        page.AddChild(grid);
        // Each call adds three cells to the three-column grid, so every volume gets one row: name,
        // slider, percent.
        Slider("Ogólna", a.Master, x => a.Master = x);
        Slider("Muzyka", a.Music, x => a.Music = x);
        Slider("Otoczenie", a.Ambient, x => a.Ambient = x);
        Slider("Efekty", a.Effects, x => a.Effects = x);
        var steps = new CheckBox { Text = "Odgłosy kroków", ButtonPressed = a.Footsteps, FocusMode = Control.FocusModeEnum.None };
        steps.Toggled += on => a.Footsteps = on;
        page.AddChild(steps);
        var mute = new CheckBox { Text = "Wycisz wszystko", ButtonPressed = a.Muted, FocusMode = Control.FocusModeEnum.None };
        // Mute reapplies volumes immediately; the footsteps toggle only stores its flag.
        mute.Toggled += on => { a.Muted = on; a.ApplyVolumes(); };
        page.AddChild(mute);
        return page;

        // Etykieta + poziomy suwak (0-100%) + wartość.
        void Slider(string name, float value, Action<float> set)
        {
            grid.AddChild(Ui.Label(name));
            var s = new HSlider
            {
                MinValue = 0,
                MaxValue = 100,
                Step = 1,
                Value = value * 100f,
                CustomMinimumSize = new Vector2(260, 24),
                FocusMode = Control.FocusModeEnum.None,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            };
            // The cast truncates, so a stored 0.357 is labelled 35%.
            var val = Ui.Label($"{(int)(value * 100f)}%", 13, new Color(1, 1, 1, 0.7f));
            val.CustomMinimumSize = new Vector2(44, 0);
            // Each slider step writes the value, relabels and reapplies volumes: 42 stores 0.42
            // and shows "42%".
            s.ValueChanged += x => { set((float)x / 100f); val.Text = $"{(int)x}%"; a.ApplyVolumes(); };
            grid.AddChild(s);
            grid.AddChild(val);
        }
    }
}
