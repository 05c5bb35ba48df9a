/*
 * Shows one bag's contents in a fixed 20-slot grid and turns player input into events without ever
 * changing the items itself. _Ready builds the header and slots once and routes each slot's click,
 * drag and inspect signals to the panel's events. Show needs those controls, so it must run after
 * _Ready, and it can run again for each new set of contents.
 */
using System;
using Godot;
using Zenratro.Client.Game;
using Zenratro.Client.World;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Client.UI;

// Podgląd plecaka — np. plecaka, który leży w plecaku. Nagłówek z ikoną,
// nazwą, przyciskiem ↑ i zamknięciem, pod nim siatka 4x5. Zmiany zgłasza
// wyłącznie zdarzeniami.
public partial class BagViewPanel : PanelContainer
{
    /// <summary>
    /// Keeps the array last given to Show, exactly as passed; it is empty before the first Show.
    /// </summary>
    public ItemSlotData[] Items { get; private set; } = System.Array.Empty<ItemSlotData>();
    public event Action<int, int> MoveRequested;
    public event Action<int> SlotClicked;
    public event Action UpRequested;
    public event Action CloseRequested;
    public event Action<string> LookRequested;

    // Slot to przycisk: klik zgłasza SlotClicked, przeciągnięcie — MoveRequested,
    // ↑ — UpRequested.
    private Label _title;
    private TextureRect _icon;
    private Button _up;

    // Siatka 4x5 — okno mieści cały plecak.
    private readonly ItemSlot[] _slots = new ItemSlot[Rules.BackpackSize];
    private Texture2D _atlas;

    public override void _Ready()
    {
        _atlas = GD.Load<Texture2D>("res://assets/items.png");
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.92f));
        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 4);
        AddChild(vbox);
        var header = new HBoxContainer();
        header.AddThemeConstantOverride("separation", 4);
        _icon = new TextureRect
        {
            CustomMinimumSize = new Vector2(20, 20),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        };
        header.AddChild(_icon);
        _title = Ui.Label("Plecak", 14, new Color("f2d16b"));
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(_title);
        _up = Ui.IconButton("btn_up", "↑", "Wróć do plecaka, w którym leży ten plecak.", 22);
        // Carries no bag, so the listener must know which bag is the parent.
        _up.Pressed += () => UpRequested?.Invoke();
        header.AddChild(_up);
        var close = new Button { Text = "✕", FocusMode = Control.FocusModeEnum.None, TooltipText = "Zamknij" };
        close.Pressed += () => CloseRequested?.Invoke();
        header.AddChild(close);
        vbox.AddChild(header);
        var grid = new GridContainer { Columns = 5 };
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        vbox.AddChild(grid);
        for (int i = 0; i < _slots.Length; i++)
        {
            // Copied on each pass so each handler reports its own index, 0 to 19, not the loop's
            // final value.
            int index = i;
            var slot = new ItemSlot(_atlas) { SlotRef = Rules.BagViewRef + i };
            // The slot's own argument is dropped in favour of its grid position.
            slot.Clicked += (_) => SlotClicked?.Invoke(index);
            slot.Moved += (from, to) => MoveRequested?.Invoke(from, to);
            slot.Looked += (t) => LookRequested?.Invoke(t);
            _slots[i] = slot;
            grid.AddChild(slot);
        }
    }

    // Pokazuje zawartość plecaka o id bagId.
    public void Show(int bagId, int depth, ItemSlotData[] items)
    {
        Items = items;
        ItemDef bagDef = GameData.Default.Item((ushort)bagId);
        int used = 0;
        for (int i = 0; i < _slots.Length; i++)
        {
            // Missing entries become default, and entries past the twentieth are never shown;
            // items must not be null, since its Length is read here.
            ItemSlotData it = i < items.Length ? items[i] : default;
            if (!it.IsEmpty) used++;
            // A missing definition counts as not a container.
            bool isContainer = !it.IsEmpty && GameData.Default.Item(it.Id)?.Container == true;
            _slots[i].SetItem(it, isContainer ? "Prawy klik – otwórz." : "Prawy klik – weź do plecaka.");
        }
        // The count is of non-empty entries, so seven items give the bag's name followed by 7/20;
        // an unknown bagId shows Plecak.
        _title.Text = $"{bagDef?.Name ?? "Plecak"}  {used}/{Rules.BackpackSize}";
        _icon.Texture = bagDef == null ? null : new AtlasTexture
        {
            Atlas = _atlas,
            Region = ItemIcons.Src(bagDef.Id),
        };
        _up.Visible = depth > 0;
        Visible = true;
        // Deferred so the panel shrinks to its minimum size once the new texts are in place,
        // instead of keeping a size from earlier contents.
        CallDeferred(Control.MethodName.ResetSize);
    }
}
