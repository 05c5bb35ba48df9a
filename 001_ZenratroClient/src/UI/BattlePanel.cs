/*
 * Builds a scrollable list of nearby entities in which each row is a clickable box holding a name
 * and an HP bar. _Ready builds the header with two filter toggles and a close button, and it must
 * run before SetEntities, which does nothing until then. SetEntities filters the given list by
 * kind, drops rows whose ids left, creates or updates rows kept in _byId, and moves them into the
 * list's order. Row borders mark the target and the followed entity, and clicks on a row raise
 * events carrying that row's current entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenratro.Client.World;
using Zenratro.Shared.Protocol;

namespace Zenratro.Client.UI;

/// <summary>Compact list of nearby players and monsters.
/// Left click on a row raises <c>EntityClicked</c>, right click raises
/// <c>EntityRightClicked</c>.</summary>
public partial class BattlePanel : PanelContainer
{
    /// <summary>
    /// Raised by the close button; the panel does not hide itself.
    /// </summary>
    public event Action? CloseRequested;
    private VBoxContainer _rows = null!;
    private Label _empty = null!;
    /// <summary>
    /// Maps entity id to its row; SetEntities adds and removes entries so it matches the rows shown
    /// after each call.
    /// </summary>
    private readonly Dictionary<int, Row> _byId = new();
    private Button _fPlayers = null!;
    private Button _fMonsters = null!;

    /// <summary>Whether players are listed.</summary>
    public bool ShowPlayers { get; private set; } = true;
    /// <summary>
    /// Whether monsters are listed; SetEntities checks this flag for every kind other than Player.
    /// </summary>
    public bool ShowMonsters { get; private set; } = true;
    /// <summary>Fires when the player adjusts a filter.</summary>
    public event Action? FiltersChanged;

    /// <summary>
    /// Widgets of one row; each row owns its own StyleBoxFlat so border and background can change
    /// per row.
    /// </summary>
    private sealed class Row
    {
        public PanelContainer Box = null!;
        public Label Name = null!;
        public ProgressBar Bar = null!;
        public StyleBoxFlat Style = null!;
        /// <summary>
        /// Overwritten on every SetEntities call, so the click handlers report the newest entity
        /// object for this id.
        /// </summary>
        public Entity E = null!;
    }

    public event Action<Entity>? EntityClicked;
    public event Action<Entity>? EntityRightClicked;

    /// <summary>
    /// Changes the filter state without raising FiltersChanged; rows are not rebuilt, so the new
    /// filters take effect on the next SetEntities call.
    /// </summary>
    public void SetFilters(bool players, bool monsters)
    {
        ShowPlayers = players;
        ShowMonsters = monsters;
        // Before _Ready the buttons are null and only the properties change; _Ready then uses them
        // as the buttons' initial pressed state.
        if (_fPlayers != null)
        {
            _fPlayers.SetPressedNoSignal(players);
            _fMonsters.SetPressedNoSignal(monsters);
        }
    }

    public override void _Ready()
    {
        var panel = Ui.PanelStyle(0.90f);
        panel.SetContentMarginAll(6);
        AddThemeStyleboxOverride("panel", panel);
        ClipContents = true;

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 4);
        AddChild(root);

        var head = new HBoxContainer();
        var title = Ui.Label("Walka", 11, new Color("f2d16b"));
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);

        // Builds a toggle whose new state is written back through set before FiltersChanged fires.
        Button Filter(string text, string tip, bool on, Action<bool> set)
        {
            var b = Ui.HeadButton(new Button { Text = text, ToggleMode = true, ButtonPressed = on, FocusMode = FocusModeEnum.None, TooltipText = tip });
            b.Toggled += v =>
            {
                set(v);
                FiltersChanged?.Invoke();
            };
            head.AddChild(b);
            return b;
        }

        // The filter buttons never take focus.
        _fPlayers = Filter("Gracze", "Pokaż / ukryj graczy", ShowPlayers, v => ShowPlayers = v);
        _fMonsters = Filter("Potwory", "Pokaż / ukryj potwory", ShowMonsters, v => ShowMonsters = v);

        // Close the panel.
        var close = Ui.HeadButton(new Button
        {
            Text = "×", FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(18, 18),
            TooltipText = "Zamknij okno (włączysz je ikoną w tabeli postaci)",
        });
        close.Pressed += () => CloseRequested?.Invoke();
        head.AddChild(close);
        root.AddChild(head);

        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        _rows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _rows.AddThemeConstantOverride("separation", 2);
        scroll.AddChild(_rows);
        root.AddChild(scroll);

        // The empty label stays as child 0 of _rows and is never removed; entity rows start at
        // index 1.
        _empty = Ui.Label("Nikogo nie widać.", 11, new Color(1, 1, 1, 0.55f));

        _rows.AddChild(_empty);
    }

    /// <summary>Refreshes rows in place: create new, update or remove missing. Rows
    /// of entities that stay are never freed and recreated, so a row under the cursor
    /// (whose <c>GuiInput</c> drives the click dispatch) is not bounced mid-tracking.</summary>
    public void SetEntities(IReadOnlyList<Entity> list, int targetId, int followId)
    {
        if (_rows == null) return;  // panel is not in the tree (e.g. not yet _Ready)
        // Players follow ShowPlayers and every other kind follows ShowMonsters.
        var visible = list.Where(e => e.Kind == EntityKind.Player ? ShowPlayers : ShowMonsters).ToList();

        var ids = new HashSet<int>(visible.Select(e => e.Id));
        // Drop rows of entities that left.
        foreach (var id in _byId.Keys.Where(k => !ids.Contains(k)).ToList())
        {
            // The row also leaves the dictionary at once, so a returning id gets a fresh row.
            _byId[id].Box.QueueFree();
            _byId.Remove(id);
        }

        int i = 1;  // index 0 is the "empty" label
        foreach (var e in visible)
        {
            // MakeRow appends a new row at the end; the move below puts it in place.
            if (!_byId.TryGetValue(e.Id, out Row? r))
                _byId[e.Id] = r = MakeRow(e);
            r.E = e;
            r.Name.Text = e.Name;
            r.Bar.Value = e.HpPercent;
            // Tint by HP: above 60 is white, 26 to 60 is yellow, and 25 or less is red; for
            // example, 25 fails the >25 test and turns red.
            r.Bar.Modulate = e.HpPercent > 60 ? Colors.White : e.HpPercent > 25
                ? new Color(1f, 0.85f, 0.4f) : new Color(1f, 0.5f, 0.45f);
            bool tgt = e.Id == targetId, fol = e.Id == followId;
            // Target wins over follow, so an entity that is both gets the red border; only the
            // target changes the background.
            r.Style.BorderColor = tgt ? new Color(1f, 0.2f, 0.15f)
                : fol ? new Color(0.3f, 1f, 0.4f) : new Color(0, 0, 0, 0);
            r.Style.BgColor = tgt ? new Color(0.5f, 0.08f, 0.05f, 0.45f) : new Color(1, 1, 1, 0.04f);
            // Keep the order of the given list.
            if (r.Box.GetIndex() != i) _rows.MoveChild(r.Box, i);
            // Once the loop ends, rows fill indices 1 to visible.Count in the list's order.
            i++;
        }

        // The text shows whether nothing was nearby or everything was filtered out.
        _empty.Visible = visible.Count == 0;
        _empty.Text = list.Count == 0 ? "Nikogo nie widać." : "Nic nie pasuje do filtrów.";
    }

    private Row MakeRow(Entity e)
    {
        var r = new Row { E = e };
        r.Style = new StyleBoxFlat
        {
            BgColor = new Color(1, 1, 1, 0.04f),
            BorderColor = new Color(0, 0, 0, 0),
        };
        r.Style.SetBorderWidthAll(1);
        r.Style.SetCornerRadiusAll(3);
        r.Style.SetContentMarginAll(3);
        // Everything inside must ignore the mouse, so the cursor over the name
        // or the HP bar still hits the panel and GuiInput fires.
        r.Box = new PanelContainer { MouseFilter = MouseFilterEnum.Stop, MouseDefaultCursorShape = CursorShape.PointingHand };
        r.Box.AddThemeStyleboxOverride("panel", r.Style);
        // Ignoring the mouse here too, like the label and bar, keeps the whole row rect a hit on
        // Box.
        var inner = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        inner.AddThemeConstantOverride("separation", 1);
        r.Name = Ui.Label(e.Name, 11,
            e.Kind == EntityKind.Player ? new Color("9fd0ff") : new Color("f0e6d2"));
        r.Name.ClipText = true;
        r.Name.MouseFilter = MouseFilterEnum.Ignore;
        inner.AddChild(r.Name);
        r.Bar = Ui.Bar(e.Kind == EntityKind.Player ? new Color("4fae5a") : new Color("c0392b"));
        r.Bar.CustomMinimumSize = new Vector2(0, 5);
        // The bar runs from 0 to 100, so HpPercent is read as a percentage.
        r.Bar.MaxValue = 100;
        r.Bar.MouseFilter = MouseFilterEnum.Ignore;
        inner.AddChild(r.Bar);
        r.Box.AddChild(inner);
        r.Box.TooltipText = e.Kind == EntityKind.Player
            ? "Gracz. Celując czarem leczącym – kliknij, by go uleczyć. Prawy klik – menu."
            : "Lewy klik – atakuj.";
        // The input is on the panel: the child labels ignore the mouse, so the
        // click reliably reaches GuiInput. The whole-box rect also includes the row
        // padding, so clicking anywhere inside the panel counts (not just the name).
        // Callbacks read r.E, which updates when the entity does.
        r.Box.GuiInput += ev =>
        {
            // Only presses count; releases, motion and other buttons such as the wheel return
            // early and keep propagating, so scrolling over rows still works.
            if (ev is not InputEventMouseButton mb || !mb.Pressed) return;
            if (mb.ButtonIndex == MouseButton.Left)
                EntityClicked?.Invoke(r.E);
            else if (mb.ButtonIndex == MouseButton.Right)
                EntityRightClicked?.Invoke(r.E);
            else return;
            // Marks the click as handled so it does not reach parent controls.
            r.Box.AcceptEvent();
        };
        // Appended at the end; SetEntities then moves it to its position.
        _rows.AddChild(r.Box);
        return r;
    }
}
