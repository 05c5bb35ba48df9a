/*
 * Builds the character-select screen in code and reports what the player chooses through events.
 * The constructor lays out the widgets once. SetCharacters then rebuilds one toggle button per
 * entry with MakeRow. Select keeps _selected, the toggled rows and the Play button in step, and
 * Play is raised with the chosen entry's Id. Create validates the name and locks the panel with
 * SetBusy(true). Only SetBusy(false), or a later SetCharacters call, unlocks it again.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zenratro.Shared;
using Zenratro.Shared.Game;

namespace Zenratro.Client.UI;

/// <summary>🎮 Wybór postaci z konta: lista z awatarem, poziomem i profesją oraz tworzenie nowej postaci.</summary>
public partial class CharacterSelectPanel : CenterContainer
{
    /// <summary>
    /// Carries Entry.Id and is raised from the Play button, from a double-click or Enter on a row,
    /// and from PlayIndex.
    /// </summary>
    public event Action<int>? Play;
    /// <summary>
    /// Receives the trimmed name, which is always at least 3 characters long.
    /// </summary>
    public event Action<string>? CreateRequested;
    public event Action? LogoutRequested;

    /// <summary>
    /// Look indexes Rules.Outfits. Any non-zero value in Colors switches the avatar to a dyed
    /// preview. A Vocation of 0 or below is shown as no vocation.
    /// </summary>
    public sealed record Entry(int Id, string Name, int Level, int Vocation, int Look, int[] Colors);

    private readonly VBoxContainer _list = new();
    private readonly Label _title, _error, _empty, _email;
    private readonly LineEdit _newName;
    private readonly Button _play, _create;
    /// <summary>
    /// Positions in this list are the indices used by _selected, Select and PlayIndex, and the ones
    /// captured by each row's handlers.
    /// </summary>
    private readonly List<(Button Button, Entry Entry)> _rows = new();
    /// <summary>
    /// -1 means nothing is selected, and the Play button then stays disabled.
    /// </summary>
    private int _selected = -1;
    /// <summary>
    /// The shared group makes the row toggles mutually exclusive, like radio buttons.
    /// </summary>
    private readonly ButtonGroup _group = new();

    public CharacterSelectPanel()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(520, 0) };
        var style = UiTheme.Glass(0.9f);
        style.ContentMarginLeft = style.ContentMarginRight = 24;
        style.ContentMarginTop = style.ContentMarginBottom = 20;
        panel.AddThemeStyleboxOverride("panel", style);
        AddChild(panel);
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 10);
        panel.AddChild(col);

        _title = Ui.Label("Twoje postacie", 26, UiTheme.Accent);
        _title.AddThemeFontOverride("font", UiTheme.Heading);
        _title.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(_title);
        _email = Ui.Label("", 13, UiTheme.TextDim);
        _email.HorizontalAlignment = HorizontalAlignment.Center;
        col.AddChild(_email);

        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(0, 330), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _list.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _list.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_list);
        col.AddChild(scroll);

        _empty = Ui.Label("Na tym koncie nie ma jeszcze postaci. Wpisz nazwę poniżej i utwórz pierwszą.", 13, new Color(1, 1, 1, 0.6f));
        _empty.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _list.AddChild(_empty);

        _play = new Button { Text = "Graj", CustomMinimumSize = new Vector2(0, 40), Disabled = true };
        // Sends the Id of the selected row, never its list index.
        _play.Pressed += () => { if (_selected >= 0) Play?.Invoke(_rows[_selected].Entry.Id); };
        col.AddChild(_play);

        col.AddChild(new HSeparator());
        col.AddChild(Ui.Label("Nowa postać", 14, UiTheme.Accent));
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        _newName = new LineEdit { PlaceholderText = $"Nazwa postaci, np. Rycerz Zbigniew", MaxLength = GameConstants.MaxNameLength, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Pressing Enter in the name field follows the same validation path as the button.
        _newName.TextSubmitted += _ => Create();
        row.AddChild(_newName);
        _create = new Button { Text = "Utwórz postać" };
        _create.Pressed += Create;
        row.AddChild(_create);
        col.AddChild(row);

        _error = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(460, 0) };
        _error.AddThemeColorOverride("font_color", new Color("ff7a6b"));
        col.AddChild(_error);

        // With focus disabled, keyboard navigation stays on the rows and the name field.
        var logout = new LinkButton { Text = "Wyloguj z konta", SizeFlagsHorizontal = SizeFlags.ShrinkCenter, FocusMode = Control.FocusModeEnum.None };
        logout.Pressed += () => LogoutRequested?.Invoke();
        col.AddChild(logout);
    }

    void Create()
    {
        var name = _newName.Text.Trim();
        // For example, "  Al  " trims to "Al", which has length 2, so it is rejected here without
        // entering the busy state.
        if (name.Length < GameConstants.MinNameLength)
        {
            _error.Text = "Nazwa musi mieć co najmniej 3 litery.";
            return;
        }
        _error.Text = "Tworzenie postaci…";
        SetBusy(true);
        CreateRequested?.Invoke(name);
    }

    public void SetBusy(bool busy)
    {
        _create.Disabled = busy;
        // Even when not busy, Play stays disabled until a row is selected.
        _play.Disabled = busy || _selected < 0;
        foreach (var r in _rows) r.Button.Disabled = busy;
    }

    public void ShowError(string text) => _error.Text = text;

    /// <summary>Odświeża listę postaci konta i zaznacza preferowaną (lub pierwszą).</summary>
    public void SetCharacters(string email, List<Entry> entries, string error, string preferred)
    {
        _email.Text = email.Length > 0 ? "Konto: " + email : "";
        // QueueFree removes the old rows only at the end of the frame. The _empty label is not in
        // _rows, so it survives every rebuild.
        foreach (var r in _rows) r.Button.QueueFree();
        _rows.Clear();
        // The index is reset before the rebuild so that a stale index from the old list is never
        // used.
        _selected = -1;
        _empty.Visible = entries.Count == 0;

        foreach (var e in entries)
            _rows.Add((MakeRow(e), e));

        // The match ignores case. If nothing matches, the result is -1 and the first row is
        // selected instead.
        int preferredIndex = _rows.FindIndex(r => r.Entry.Name.Equals(preferred, StringComparison.OrdinalIgnoreCase));
        if (_rows.Count > 0)
            Select(preferredIndex >= 0 ? preferredIndex : 0);

        _error.Text = error;
        // Runs after Select, so the Play button's enabled state reflects the new selection.
        SetBusy(false);
        if (entries.Count == 0)
            _newName.GrabFocus();
        else if (_selected >= 0)
            _rows[_selected].Button.GrabFocus();
    }

    Button MakeRow(Entry e)
    {
        var btn = new Button
        {
            ToggleMode = true,
            ButtonGroup = _group,
            CustomMinimumSize = new Vector2(0, 72),
            FocusMode = Control.FocusModeEnum.All
        };
        var box = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        box.SetAnchorsPreset(LayoutPreset.FullRect);
        box.OffsetLeft = 8;
        box.AddThemeConstantOverride("separation", 12);

        // awatar: kafelek stroju + barwienie jak w grze (OutfitDye.Preview) 🎨
        var avatar = new TextureRect
        {
            CustomMinimumSize = new Vector2(64, 64),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        // An out-of-range Look leaves the avatar empty instead of throwing.
        if (e.Look >= 0 && e.Look < Rules.Outfits.Length)
        {
            var sm = World.SpriteBank.ByKey(Rules.Outfits[e.Look].Item1);
            if (sm != null)
            {
                // Takes the first cell of the third row of the sprite sheet. For example, with
                // Cell = 32 the region is (0, 64, 32, 32).
                var region = new Rect2I(0, 2 * sm.Cell, sm.Cell, sm.Cell);
                // When all Colors are zero, the raw atlas cell is shown without dyeing.
                avatar.Texture = Array.Exists(e.Colors, c => c != 0)
                    ? World.OutfitDye.Preview(Rules.Outfits[e.Look].Item1, sm, region, e.Colors)
                    : new AtlasTexture { Atlas = sm.Texture, Region = region };
            }
        }
        box.AddChild(avatar);

        var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        var name = Ui.Label(e.Name, 17, UiTheme.Accent);
        name.AddThemeFontOverride("font", UiTheme.Bold);
        name.MouseFilter = Control.MouseFilterEnum.Ignore;
        col.AddChild(name);
        string vocation = e.Vocation > 0 ? Rules.VocationName(e.Vocation) : "bez profesji";
        var sub = Ui.Label($"Poziom {e.Level} · {vocation}", 13, new Color(1, 1, 1, 0.75f));
        sub.MouseFilter = Control.MouseFilterEnum.Ignore;
        col.AddChild(sub);
        box.AddChild(col);

        btn.AddChild(box);
        // MakeRow runs inside _rows.Add in SetCharacters, so the current Count equals this row's
        // future position in _rows.
        int index = _rows.Count;
        btn.Pressed += () => Select(index);
        btn.GuiInput += ev =>
        {
            // A left double-click or Enter/keypad Enter on a row selects it and enters the game at
            // once, without going through the Play button; not while the panel is busy, and not
            // again for a held key's echo.
            if (!btn.Disabled && ((ev is InputEventMouseButton mb && mb.DoubleClick && mb.ButtonIndex == MouseButton.Left)
                || (ev is InputEventKey k && k.Pressed && !k.Echo && (k.Keycode == Key.Enter || k.Keycode == Key.KpEnter))))
            {
                Select(index);
                Play?.Invoke(e.Id);
            }
        };
        _list.AddChild(btn);
        return btn;
    }

    void Select(int index)
    {
        _selected = index;
        // Every row's pressed state is set explicitly, so the visuals match _selected even when
        // selection comes from PlayIndex or SetCharacters rather than a click.
        for (int i = 0; i < _rows.Count; i++)
            _rows[i].Button.ButtonPressed = i == index;
        _play.Disabled = false;
        _play.Text = "Graj: " + _rows[index].Entry.Name;
    }

    /// <summary>Wejście w postać o numerze index. False gdy na koncie nie ma tylu postaci.</summary>
    public bool PlayIndex(int index)
    {
        // An out-of-range index returns false and leaves the selection and events untouched.
        if (index < 0 || index >= _rows.Count) return false;
        Select(index);
        Play?.Invoke(_rows[index].Entry.Id);
        return true;
    }
}
