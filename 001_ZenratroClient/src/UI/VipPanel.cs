/*
 * Shows a friends list: a header with the online count, an add button and a close button, a hidden
 * name field, and a scrolling column of rows, each with a status dot and a name. The panel never
 * edits its own list. It raises Changed, InviteRequested, PrivateRequested or CloseRequested, and
 * rows change only when SetList is called again. _Ready builds the layout and finishes with an
 * empty SetList, so the hint shows until real data arrives.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Zenratro.Client.UI;

/// <summary>
/// Lista znajomych (VIP): kółko obok imienia – zielone, gdy gracz jest w grze,
/// czerwone, gdy nie. Dodawanie przez „+” z wpisaniem imienia (także osoby
/// niezalogowanej od dawna). Wejście do VIP – ikona w pasku nicków postaci.
/// </summary>
public partial class VipPanel : PanelContainer
{
    public event Action? CloseRequested;
    /// <summary>
    /// The flag is true when a name comes from the input field and false when it comes from the
    /// menu's remove item.
    /// </summary>
    public event Action<string, bool>? Changed;        // (login, dodać)
    public event Action<string>? InviteRequested;      // (login)
    public event Action<string>? PrivateRequested;     // (login)

    private readonly VBoxContainer _rows = new();
    /// <summary>
    /// _input, _count and _menu are created in the constructor, so they are non-null before _Ready
    /// places them in the layout.
    /// </summary>
    private readonly LineEdit _input;
    private readonly Label _count;
    private readonly PopupMenu _menu;
    /// <summary>
    /// Name of the row that last opened the menu. It is set just before Popup and read by the
    /// IdPressed handler, and stays empty until a menu is first opened.
    /// </summary>
    private string _menuName = "";

    public VipPanel()
    {
        _input = new LineEdit { PlaceholderText = "Imię postaci + Enter", Visible = false };
        _count = Ui.Label("", 11, new Color("b9a98a"));
        _menu = new PopupMenu();
    }

    public override void _Ready()
    {
        var box = Ui.PanelStyle(0.9f);
        box.SetContentMarginAll(6);
        AddThemeStyleboxOverride("panel", box);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 4);
        AddChild(col);

        var head = new HBoxContainer();
        head.AddChild(Ui.Label("VIP", 11, new Color("f2d16b")));
        head.AddChild(_count);
        _count.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _count.VerticalAlignment = VerticalAlignment.Center;
        var add = Ui.HeadButton(new Button
        {
            Text = "+ Dodaj",
            FocusMode = FocusModeEnum.None,
            TooltipText = "Dodaj gracza po nicku (także niezalogowanego)",
        });
        add.AddThemeFontSizeOverride("font_size", 11);
        add.AddThemeColorOverride("font_color", new Color(0.55f, 0.95f, 0.55f));
        // Toggles the field; focus is grabbed only when showing it.
        add.Pressed += () => { _input.Visible = !_input.Visible; if (_input.Visible) _input.GrabFocus(); };
        head.AddChild(add);

        var close = Ui.HeadButton(new Button
        {
            Text = "×",
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(18, 18),
            TooltipText = "Zamknij okno (włączysz je ikoną w tabeli postaci)",
        });
        close.Pressed += () => CloseRequested?.Invoke();
        head.AddChild(close);
        col.AddChild(head);

        _input.TextSubmitted += t =>
        {
            // Blank or whitespace-only text raises nothing, but the field is cleared and hidden
            // either way. For example, "  Rogue " raises Changed("Rogue", true).
            if (t.Trim().Length > 0) Changed?.Invoke(t.Trim(), true);
            _input.Text = "";
            _input.Visible = false;
            _input.ReleaseFocus();
        };
        col.AddChild(_input);

        // Horizontal scrolling is off, so long names can't widen the list.
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _rows.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _rows.AddThemeConstantOverride("separation", 1);
        scroll.AddChild(_rows);
        col.AddChild(scroll);

        _menu.AddItem("Zaproś do drużyny", 0);
        _menu.AddItem("Usuń z VIP", 1);
        _menu.AddItem("Napisz prywatną wiadomość", 2);
        // Any id other than 0 or 2 falls to the last branch, so item 1 raises Changed(name,
        // false).
        _menu.IdPressed += id =>
        {
            if (id == 0) InviteRequested?.Invoke(_menuName);
            else if (id == 2) PrivateRequested?.Invoke(_menuName);
            else Changed?.Invoke(_menuName, false);
        };
        AddChild(_menu);

        SetList(Array.Empty<(string, bool)>());
    }

    public void SetList(IReadOnlyList<(string Name, bool Online)> list)
    {
        // QueueFree deletes the old rows at the end of the frame, so they remain children of _rows
        // next to the new ones until then.
        foreach (Node child in _rows.GetChildren()) child.QueueFree();
        int on = 0;
        foreach ((string name, bool online) in list)
        {
            if (online) on++;
            var row = new HBoxContainer
            {
                MouseFilter = Control.MouseFilterEnum.Stop,
                TooltipText = online
                    ? $"{name} – w grze (dwa kliki: prywatna wiadomość, CTRL + prawy klik: menu)"
                    : $"{name} – poza grą (dwa kliki: prywatna wiadomość, CTRL + prawy klik: menu)",
            };
            row.AddThemeConstantOverride("separation", 6);
            // The dot and label ignore the mouse, so clicks reach the row, whose filter is Stop.
            row.AddChild(new Dot { On = online, CustomMinimumSize = new Vector2(12, 18), MouseFilter = Control.MouseFilterEnum.Ignore });
            Label lab = Ui.Label(name, 11, online ? new Color(0.92f, 0.95f, 0.90f) : new Color(0.62f, 0.60f, 0.58f));
            lab.MouseFilter = Control.MouseFilterEnum.Ignore;
            row.AddChild(lab);
            // Each row's handler keeps the name of its own row.
            string capture = name;
            row.GuiInput += ev =>
            {
                if (ev is InputEventMouseButton dbl && dbl.Pressed && dbl.ButtonIndex == MouseButton.Left && dbl.DoubleClick)
                {
                    PrivateRequested?.Invoke(capture);
                    return;
                }
                // The menu opens only on a right-button press with Ctrl held; a plain right click
                // does nothing.
                if (ev is not InputEventMouseButton mb || !mb.Pressed || mb.ButtonIndex != MouseButton.Right || !mb.CtrlPressed) return;
                _menuName = capture;
                _menu.SetItemDisabled(0, false);
                // The popup appears at the mouse position, converted to whole pixels.
                _menu.Position = (Vector2I)GetGlobalMousePosition();
                _menu.Popup();
            };
            _rows.AddChild(row);
        }
        if (list.Count == 0)
        {
            var hint = Ui.Label("Pusto. Dodaj znajomych „+” albo CTRL + prawy przycisk na graczu.", 11, new Color("8a8f98"));
            hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            _rows.AddChild(hint);
        }
        // For example, three entries with two online give "  2/3 w grze"; an empty list blanks the
        // count.
        _count.Text = list.Count > 0 ? $"  {on}/{list.Count} w grze" : "";
    }

    /// <summary>Kółko: zielone = w grze, czerwone = poza.</summary>
    private partial class Dot : Control
    {
        /// <summary>
        /// Read only in _Draw; SetList builds a new Dot for every row, so the value is set before
        /// the first draw.
        /// </summary>
        public bool On;

        public override void _Draw()
        {
            // The centre of the control: (6, 9) at its 12×18 minimum size. A 5.5-radius dark
            // circle under the 4.5-radius fill leaves a 1-pixel outline, and a small light circle
            // offset up and left adds a highlight.
            var c = new Vector2(Size.X / 2f, Size.Y / 2f);
            Color fill = On ? new Color(0.25f, 0.85f, 0.30f) : new Color(0.85f, 0.20f, 0.18f);
            DrawCircle(c, 5.5f, new Color(0, 0, 0, 0.8f));
            DrawCircle(c, 4.5f, fill);
            DrawCircle(c + new Vector2(-1.4f, -1.4f), 1.6f, new Color(1, 1, 1, 0.45f));
        }
    }
}
