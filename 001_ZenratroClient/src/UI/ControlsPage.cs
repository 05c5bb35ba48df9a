/*
 * Builds a scrollable key-binding page with an auto-loot checkbox, then one row per entry of
 * Keybinds.All, each row holding three slot buttons. Clicking a slot button records that action
 * and slot in _capture. _Input then waits for the next non-modifier key and writes it through
 * Keybinds.Set. Every change (a capture, a cancel or a reset) ends with Refresh, which relabels
 * all buttons from Keybinds. Auto-loot and reset call Keybinds.Save, while a captured key only
 * calls Set.
 */
using System.Collections.Generic;
using Godot;

namespace Zenratro.Client.UI;

/// <summary>Ekran ustawień: przypisywanie klawiszy akcjom gry (trzy sloty na akcję).</summary>
public partial class ControlsPage : ScrollContainer
{
    /// <summary>
    /// Keyed by action id and slot index 0–2, so that Refresh can walk every button and relabel it.
    /// </summary>
    private readonly Dictionary<(string, int), Button> _buttons = [];
    /// <summary>
    /// The one slot waiting for a key, or null when no capture is running. Starting a new capture
    /// replaces the old one.
    /// </summary>
    private (string Id, int Slot)? _capture;
    private Label _info = null!;
    private CheckBox _autoLoot = null!;

    public override void _Ready()
    {
        Name = "Sterowanie";
        HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;

        var root = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        root.AddThemeConstantOverride("separation", 4);
        AddChild(root);

        _autoLoot = new CheckBox
        {
            Text = "Auto-loot: klawisz „Weź łup z ciał” zbiera łup ze wszystkich ciał wokół postaci, bez otwierania ich",
            FocusMode = Control.FocusModeEnum.None
        };
        _autoLoot.Toggled += on =>
        {
            Keybinds.AutoLoot = on;
            Keybinds.Save();
        };
        root.AddChild(_autoLoot);

        _info = Ui.Label("Kliknij pole i naciśnij klawisz (może być z CTRL albo ALT). "
                         + "Esc – anuluj, Backspace – wyczyść. Pola paska skrótów mają pierwszeństwo.",
            12, new Color(1, 1, 1, 0.65f));
        _info.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        root.AddChild(_info);

        // A heading is added only when the group differs from the previous entry's group. Entries
        // of one group therefore need to sit together in Keybinds.All. A first entry whose group
        // is empty gets no heading.
        var group = "";
        foreach (var def in Keybinds.All)
        {
            if (def.Group != group)
            {
                group = def.Group;
                root.AddChild(Ui.Label(group, 15, new Color("f2d16b")));
            }

            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 6);
            var name = Ui.Label(def.Name, 13);
            name.CustomMinimumSize = new Vector2(240, 0);
            row.AddChild(name);
            for (var slot = 0; slot < Keybinds.Slots; slot++)
            {
                // A per-iteration copy, because every lambda would otherwise share the loop
                // variable and see 3 after the loop ends.
                var s = slot;
                var btn = new Button { FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(130, 24) };
                btn.Pressed += () =>
                {
                    _capture = (def.Id, s);
                    Refresh();
                };
                _buttons[(def.Id, s)] = btn;
                row.AddChild(btn);
            }

            root.AddChild(row);
        }

        var reset = new Button { Text = "Przywróć domyślne", FocusMode = Control.FocusModeEnum.None, SizeFlagsHorizontal = 0 };
        reset.Pressed += () =>
        {
            Keybinds.ResetDefaults();
            Keybinds.Save();
            _capture = null;
            Refresh();
        };
        root.AddChild(reset);
        Refresh();
    }

    public void Refresh()
    {
        // Refresh can be reached before _Ready has built the controls. At that point _autoLoot is
        // still null and there is nothing to update.
        if (_autoLoot == null) return;
        // Setting the state without a signal keeps the Toggled handler from firing and saving
        // again.
        _autoLoot.SetPressedNoSignal(Keybinds.AutoLoot);
        foreach (var (key, btn) in _buttons)
        {
            var (id, slot) = key;
            // The slot being captured shows a prompt, and every other slot shows the label of its
            // stored code. Get(id) is indexed by slot, so it must return at least three entries.
            btn.Text = _capture is { } c && c.Id == id && c.Slot == slot
                ? "naciśnij klawisz…"
                : Keybinds.Label(Keybinds.Get(id)[slot]);
        }
    }

    /// <summary>Anuluje przechwycenie — wołane przy zamknięciu okna opcji.</summary>
    public void StopCapture()
    {
        _capture = null;
        Refresh();
    }

    public override void _Input(InputEvent ev)
    {
        // Acts only while capturing, and ignores key releases and auto-repeat.
        if (_capture == null || ev is not InputEventKey ke || !ke.Pressed || ke.Echo) return;
        // The event is marked handled before the modifier check, so even a bare Ctrl or Alt press
        // does not reach other handlers during capture.
        GetViewport().SetInputAsHandled();
        // sam modyfikator (CTRL/ALT/SHIFT) nie kończy przechwycenia
        if (ke.Keycode is Key.Ctrl or Key.Alt or Key.Shift or Key.Meta) return;
        var (id, slot) = _capture.Value;
        if (ke.Keycode == Key.Escape) { _capture = null; Refresh(); return; }
        // Backspace and Delete store 0, which clears the slot. Any other key keeps its Ctrl and
        // Alt bits but drops the Shift bit, so Ctrl+Shift+K is stored as Ctrl+K. Escape returned
        // earlier, leaving the binding unchanged.
        var code = ke.Keycode is Key.Backspace or Key.Delete ? 0
            : (long)ke.GetKeycodeWithModifiers() & ~(long)KeyModifierMask.MaskShift;
        Keybinds.Set(id, slot, code);
        _capture = null;
        Refresh();
    }
}
