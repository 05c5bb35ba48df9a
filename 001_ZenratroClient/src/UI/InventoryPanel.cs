/*
 * Builds the equipment panel in code: a header row with the follow and fur buttons, a hidden fur
 * window, a quiver window, the three-column doll and the fight mode buttons. Each slot cell is
 * stored in _equipment under its EquipSlot value, and every click, drag or look is passed on as an
 * event instead of being handled here. Refresh must be called with the world state to fill the
 * cells, choose tooltips, set HasQuiver and update the quiver count. Until the first Refresh,
 * _world is null and tool-slot clicks go straight to the equip toggle.
 */
using Godot;
using Zenratro.Client.World;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using System.Linq;

namespace Zenratro.Client.UI;

/// <summary>
/// The paper-doll: a three-column grid of equipment slots, with a follow toggle and a button for the fur
/// clothing window in a header row, and the fight mode buttons beside the grid.
///
/// Rows, top to bottom: amulet, helmet, backpack; weapon, armor, shield; ring, legs, ammo; tool, boots,
/// second tool. A quiver worn in a tool slot opens its own five-cell window.
/// </summary>
public partial class InventoryPanel : PanelContainer
{
    /// <summary>
    /// Raised from the Looked event of every cell, both equipment and quiver cells.
    /// </summary>
    public event System.Action<string>? LookRequested;

    /// <summary>
    /// Set by Refresh and read by the tool-slot click handlers to tell whether a quiver is worn.
    /// </summary>
    ClientWorld? _world;
    Texture2D? _atlas;
    /// <summary>
    /// Indexed by the EquipSlot value cast to int and filled by EquipSlotControl. Refresh reads
    /// every index, so _Ready is expected to have filled each one first.
    /// </summary>
    readonly ItemSlot[] _equipment = new ItemSlot[Rules.EquipSlotCount];
    Button? _furButton;
    Button? _followButton;
    PanelContainer? _furWindow;
    PanelContainer? _quiverWindow;
    Label? _quiverTitle;

    /// The cells of the quiver's window, with a running count in its title.
    readonly ItemSlot[] _quiver = new ItemSlot[Rules.QuiverSize];

    /// <summary>
    /// EquipSlotControl looks a slot up here, so a slot with no entry throws KeyNotFoundException.
    /// Tool1 and Tool2 share one icon.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<EquipSlot, string> SlotIcons = new()
    {
        [EquipSlot.Head] = "slot_head", [EquipSlot.Body] = "slot_body", [EquipSlot.Legs] = "slot_legs",
        [EquipSlot.Feet] = "slot_feet", [EquipSlot.Weapon] = "slot_weapon", [EquipSlot.Shield] = "slot_shield",
        [EquipSlot.Ring] = "slot_ring", [EquipSlot.Amulet] = "slot_amulet", [EquipSlot.Ammo] = "slot_ammo",
        [EquipSlot.Backpack] = "slot_backpack", [EquipSlot.Tool1] = "slot_tool", [EquipSlot.Tool2] = "slot_tool",
        [EquipSlot.FurHead] = "slot_furhead", [EquipSlot.FurBody] = "slot_furbody", [EquipSlot.FurFeet] = "slot_furfeet",
    };

    public event System.Action<InventoryAction, int> ActionRequested;   // action, slot
    public event System.Action<int, int> MoveRequested;                 // from slot -> to slot
    public event System.Action MainBagRequested;                        // click the main backpack: open it

    /// Raised when the player flips the follow toggle.
    public event System.Action<bool>? FollowToggled;
    /// <summary>
    /// Assigned in _Ready, so it must not be read before the node is ready.
    /// </summary>
    public FightModeButtons FightModes { get; private set; } = null!;

    /// <summary>
    /// Setting the state without a signal keeps an outside update from raising FollowToggled again
    /// and echoing back.
    /// </summary>
    public void SetFollow(bool on) => _followButton!.SetPressedNoSignal(on);

    /// <summary>
    /// Creates a cell whose SlotRef is 2000 plus the slot value, so slot value 3 gives 2003. It
    /// registers the cell and wires look and move, and leaves click handling to the caller because
    /// that differs per slot.
    /// </summary>
    ItemSlot EquipSlotControl(EquipSlot es, string label)
    {
        // _atlas is loaded in _Ready, so this works only after that load.
        var cell = new ItemSlot(_atlas!, label)
        {
            SlotRef = Rules.EquipRef + (int)es,
            EmptyIcon = UiIcons.Get(SlotIcons[es]),
        };
        cell.Looked += t => LookRequested?.Invoke(t);
        cell.Moved += (from, to) => MoveRequested?.Invoke(from, to);
        _equipment[(int)es] = cell;
        return cell;
    }

    public override void _Ready()
    {
        var style = Ui.PanelStyle(0.9f);
        style.SetContentMarginAll(5);
        AddThemeStyleboxOverride("panel", style);
        // The atlas must be loaded before the windows and doll cells below are built, since they
        // all draw from it.
        _atlas = GD.Load<Texture2D>("res://assets/items.png");
        var atlas = _atlas;

        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 3);
        AddChild(stack);

        // Header row: the follow toggle and the button that opens the fur clothing window.
        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 3);
        // This expanding spacer pushes the two buttons to the right end of the header.
        actions.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore });
        _followButton = Ui.IconButton("btn_follow", "\u00bb",
            "Pod\u0105\u017caj za celem: posta\u0107 sama idzie za zaznaczonym potworem.", 18, true);
        _followButton.Toggled += on => FollowToggled?.Invoke(on);
        _furButton = Ui.IconButton("btn_fur", "+",
            "Odzie\u017c na mr\u00f3z \u2013 futra zak\u0142adane obok zbroi (chroni\u0105 przed zimnem, nie zmieniaj\u0105 obrony).", 18, false);
        _furButton.Pressed += ToggleFurWindow;
        actions.AddChild(_followButton);
        actions.AddChild(_furButton);
        stack.AddChild(actions);

        // Both windows are built before the first Refresh, so their cells already exist in
        // _equipment and _quiver. The fur window is added as a hidden child, but the quiver window
        // is not added to any parent here.
        BuildFurWindow(atlas);
        BuildQuiverWindow(atlas);

        // the doll: three columns, filled row by row
        var doll = new GridContainer { Columns = 3 };
        doll.AddThemeConstantOverride("h_separation", 2);
        doll.AddThemeConstantOverride("v_separation", 2);
        // A GridContainer with three columns fills left to right, so each group of three entries
        // forms one row of the doll.
        foreach (var (es, label) in new[]
            {
                (EquipSlot.Amulet, "Amulet"),
                (EquipSlot.Head, "He\u0142m"), (EquipSlot.Backpack, "Plecak"),
                (EquipSlot.Weapon, "Bro\u0144"), (EquipSlot.Body, "Zbroja"), (EquipSlot.Shield, "Tarcza"),
                (EquipSlot.Ring, "Pier\u015Bcie\u0144"), (EquipSlot.Legs, "Spodnie"), (EquipSlot.Ammo, "Amunicja"),
                (EquipSlot.Tool1, "Narz\u0119dzie (kilof, w\u0119dka, ko\u0142czan\u2026)"), (EquipSlot.Feet, "Buty"), (EquipSlot.Tool2, "Narz\u0119dzie (kilof, w\u0119dka, ko\u0142czan\u2026)"),
            })
        {
            var cell = EquipSlotControl(es, label);
            // Copying the slot into a local gives each click handler its own value.
            var cellSlot = (int)es;
            if (es is EquipSlot.Tool1 or EquipSlot.Tool2)
            {
                cell.Clicked += _ =>
                {
                    // This is false when no Refresh has run yet, when the item is unknown, or when
                    // its Tool is not "quiver". In each of those cases the click toggles the equip
                    // instead.
                    if (_world != null && GameData.Default.Item(_world.Equipment[cellSlot].Id)?.Tool == "quiver")
                    {
                        // Does not show the window itself. It only raises QuiverToggleRequested.
                        ToggleQuiverWindow(cell);   // a quiver opens its window
                        return;
                    }
                    ActionRequested?.Invoke(InventoryAction.UseEquipped, cellSlot);
                };
            }
            else if (es == EquipSlot.Backpack)
                cell.Clicked += _ => MainBagRequested?.Invoke();
            else
                cell.Clicked += _ => ActionRequested?.Invoke(InventoryAction.Unequip, cellSlot);
            doll.AddChild(cell);
        }

        // Centers the doll and the fight mode buttons side by side.
        var footer = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        footer.AddThemeConstantOverride("separation", 8);
        footer.AddChild(doll);

        FightModes = new FightModeButtons { };
        footer.AddChild(FightModes);
        stack.AddChild(footer);
    }

    public void ToggleFurWindow()
    {
        // Only opening moves the window: it goes 6 px past the panel's global right edge, at the
        // fur button's height.
        _furWindow!.Visible = !_furWindow.Visible;
        if (_furWindow.Visible)
            _furWindow.GlobalPosition = new Vector2(
                GetGlobalRect().End.X + 6, _furButton!.GlobalPosition.Y);
    }

    void BuildFurWindow(Texture2D atlas)
    {
        // TopLevel takes the window out of the parent's layout so it can be placed by
        // GlobalPosition, and ZIndex 50 draws it above the panel.
        _furWindow = new PanelContainer { TopLevel = true, Visible = false, ZIndex = 50 };
        _furWindow.AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.95f));

        var pad = new VBoxContainer();
        pad.AddThemeConstantOverride("separation", 6);
        _furWindow.AddChild(pad);

        var head = new HBoxContainer();
        var title = Ui.Label("Odzie\u017c na mr\u00f3z", 11, new Color("f2d16b"));
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        var close = new Button
        {
            Text = "\u00d7",
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(24, 22),
        };
        // The close button only hides the window, because a hidden window needs no position.
        close.Pressed += () => _furWindow.Visible = false;
        head.AddChild(close);
        pad.AddChild(head);

        var row = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        row.AddThemeConstantOverride("separation", 4);
        foreach (var (es, label) in new[]
        {
            (EquipSlot.FurHead, "Futrzany kaptur"), (EquipSlot.FurBody, "Futrzany p\u0142aszcz"), (EquipSlot.FurFeet, "Futrzane buty"),
        })
        {
            // Fur cells go into _equipment under their own slot values, so Refresh fills them
            // along with the doll.
            var cell = EquipSlotControl(es, label!);
            var cellSlot = (int)es;
            cell.Clicked += _ => ActionRequested?.Invoke(InventoryAction.Unequip, cellSlot);
            row.AddChild(cell);
        }
        pad.AddChild(row);

        pad.AddChild(Ui.Label(
            "Futra chroni\u0105 przed mrozem.\n" +
            "Obrona zostaje z twojej zbroi.",
            11, new Color(1, 1, 1, 0.65f)));
        // Leaves 4 px of space under the note.
        pad.AddChild(new Control { CustomMinimumSize = new Vector2(0, 4) });

        AddChild(_furWindow);
    }

    /// <summary>
    /// Raised by the quiver close button and by ToggleQuiverWindow. This panel never shows or hides
    /// the quiver window on its own.
    /// </summary>
    public event System.Action? QuiverToggleRequested;
    public Control QuiverPanel => _quiverWindow!;
    /// <summary>
    /// Recomputed on each Refresh from the two tool slots.
    /// </summary>
    public bool HasQuiver { get; private set; }
    public float QuiverPreferredHeight => 79f;   // header + the five-slot row + the window's frame

    void BuildQuiverWindow(Texture2D atlas)
    {
        // The quiver is a little panel of its own.
        _quiverWindow = new PanelContainer { ClipContents = true };
        var st = Ui.PanelStyle(0.92f);
        st.SetContentMarginAll(4);
        _quiverWindow.AddThemeStyleboxOverride("panel", st);
        var stack = new VBoxContainer();
        stack.AddThemeConstantOverride("separation", 3);
        _quiverWindow.AddChild(stack);

        var head = new HBoxContainer { CustomMinimumSize = new Vector2(0, 18) };
        head.AddThemeConstantOverride("separation", 3);
        _quiverTitle = Ui.Label("Ko\u0142czan", 11, new Color("f2d16b"));
        _quiverTitle.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _quiverTitle.ClipText = true;
        // Pass lets the title handle mouse events and also hand them on to its parents.
        _quiverTitle.MouseFilter = MouseFilterEnum.Pass;
        head.AddChild(_quiverTitle);
        var close = Ui.HeadButton(new Button
        {
            Text = "\u00d7",
            FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(18, 18),
            TooltipText = "Zamknij okno ko\u0142czanu",
        });
        close.Pressed += () => QuiverToggleRequested?.Invoke();
        head.AddChild(close);
        stack.AddChild(head);

        // Five columns keep all five cells in a single row.
        var row = new GridContainer { Columns = 5 };
        row.AddThemeConstantOverride("h_separation", 2);
        row.TooltipText = "Przeci\u0105gnij tu strza\u0142y albo be\u0142ty. Gdy zabraknie ich w miejscu na amunicj\u0119, \u0142uk bierze je st\u0105d.";
        for (var i = 0; i < Rules.QuiverSize; i++)
        {
            // The five cells get SlotRef 2100 through 2104, apart from the 2000-based equipment
            // refs. They get look and move handlers but no click handler.
            var cell = new ItemSlot(atlas, "Strza\u0142y albo be\u0142ty") { SlotRef = Rules.QuiverRef + i, EmptyIcon = UiIcons.Get("slot_ammo") };
            cell.Looked += t => LookRequested?.Invoke(t);
            cell.Moved += (from, to) => MoveRequested?.Invoke(from, to);
            _quiver[i] = cell;
            row.AddChild(cell);
        }
        stack.AddChild(row);
    }

    /// <summary>
    /// Whoever handles the event decides whether to show, hide or place the window.
    /// </summary>
    public void ToggleQuiverWindow(Control? near = null) => QuiverToggleRequested?.Invoke();

    public void Refresh(ClientWorld world)
    {
        _world = world;
        for (var i = 0; i < _equipment.Length; i++)
        {
            // An empty slot gets no item data, so only the slot-based tooltips can apply.
            var def = world.Equipment[i].IsEmpty ? null : GameData.Default.Item(world.Equipment[i].Id);
            // Tooltips are chosen in this order: torch item, then tool slot, then backpack slot,
            // then the remove hint for every other slot.
            var slotTip = def?.Key == "torch"
                ? "Prawy klik \u2013 zapal. Przeci\u0105gnij do plecaka, \u017ceby zdj\u0105\u0107."
                : i is (int)EquipSlot.Tool1 or (int)EquipSlot.Tool2
                    ? "Przeci\u0105gnij do plecaka, \u017ceby zdj\u0105\u0107."
                    : i == (int)EquipSlot.Backpack
                        ? "G\u0142\u00f3wny plecak \u2013 prawy klik otwiera jego okno. Upu\u015B\u0107 na nim przedmiot, \u017ceby go w\u0142o\u017cy\u0107.\nPrzeci\u0105gnij go na inny plecak, \u017ceby si\u0119 nimi zamieni\u0107."
                        : "Prawy klik \u2013 zdejmij.";
            // A quiver overrides any tooltip chosen above, whichever slot it sits in.
            if (def?.Tool == "quiver")
                slotTip = "Prawy klik \u2013 otw\u00f3rz ko\u0142czan. Przeci\u0105gnij do plecaka, \u017ceby zdj\u0105\u0107 (pusty).";
            _equipment[i].SetItem(world.Equipment[i], slotTip);
        }
        // Skips to the Tool index and takes two entries, so it checks Tool and the slot that
        // follows it.
        HasQuiver = world.Equipment.Skip((int)EquipSlot.Tool1).Take(2)
            .Any(s => !s.IsEmpty && GameData.Default.Item(s.Id)?.Tool == "quiver");
        // Counts filled quiver cells for the title, so three filled cells show "3/5".
        var loaded = 0;
        for (var i = 0; i < _quiver.Length; i++)
        {
            // world.Quiver must hold at least five entries, one for each cell.
            _quiver[i].SetItem(world.Quiver[i], "Przeci\u0105gnij do plecaka albo do miejsca na amunicj\u0119.");
            if (!world.Quiver[i].IsEmpty) loaded++;
        }
        _quiverTitle!.Text = $"Ko\u0142czan  {loaded}/5";
    }
}
