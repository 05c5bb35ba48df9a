/*
 * Shows one 20-slot page of the client's Backpack array in a small scrollable window, following
 * either the worn bag or a bag nested in it. Link chooses the bag, and Refresh derives Page from
 * it using the ClientWorld passed in, keeping that world for clicks and the up button. Slots
 * report absolute Backpack addresses, Page * 20 plus grid index, through events, and the window
 * never changes items itself. Close raises Closed once and frees the node.
 */
using System;
using Godot;
using Zenratro.Client.Game;
using Zenratro.Client.World;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Client.UI;

// Okno plecaka: tytuł, przycisk "w górę" i siatka 4x5. Zawartość to widok
// Backpack od strony plecaka Link; zmiany idą zdarzeniami, a nowy stan
// przychodzi przez Refresh.
public partial class BagWindow : PanelContainer
{
    // Odległość okna od następnego okna.
    public const int Gap = 2;
    public event Action<InventoryAction, int> ActionRequested;
    public event Action<int, int> MoveRequested;
    public event Action<string> LookRequested;
    // PPM na slocie-plecaku w środku. Adres liczony na kliknięciu, bo Page może
    // się zmienić między przyciskami slotów.
    public event Action<int> BagClicked;
    public event Action<int> QuickRequested;
    public event Action<BagWindow> Closed;
    // okno zmieniło pokazywany plecak (przycisk ↑)
    public event Action LinkChanged;
    private Label _title;
    private TextureRect _icon;
    private Button _up;

    // Link = plecak w Backpack, którego zawartość pokazuje okno; -1 = plecak noszony na ciele.
    public int Link { get; private set; }
    private readonly ItemSlot[] _slots = new ItemSlot[Rules.BackpackSize];
    private Texture2D _atlas;
    // Strona w Backpack: 0 = plecak noszony na ciele, dalej plecaki w środku.
    // Ustawiana w Refresh.
    public int Page { get; private set; }
    // Do nawigacji przyciskiem "w górę".
    private ClientWorld _world;

    public BagWindow(int link) { Link = link; }

    public float PreferredHeight => 175f;

    public override void _Ready()
    {
        _atlas = GD.Load<Texture2D>("res://assets/items.png");
        var style = Ui.PanelStyle(0.92f);
        style.SetContentMarginAll(4);
        AddThemeStyleboxOverride("panel", style);
        ClipContents = true;
        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 3);
        AddChild(vbox);
        var header = new HBoxContainer { CustomMinimumSize = new Vector2(0, 18) };
        header.AddThemeConstantOverride("separation", 3);
        _icon = new TextureRect
        {
            CustomMinimumSize = new Vector2(16, 16),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsVertical = SizeFlags.ShrinkCenter
        };
        header.AddChild(_icon);
        _title = Ui.Label("Plecak", 11, new Color("f2d16b"));
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _title.ClipText = true;
        _title.MouseFilter = Control.MouseFilterEnum.Pass;
        header.AddChild(_title);
        _up = Ui.IconButton("btn_up", "↑", "Pokaż w tym oknie plecak, w którym leży ten plecak.", 18);
        _up.Pressed += () =>
        {
            // Przycisk strzałki pokazuje w tym oknie plecak nadrzędny.
            if (_world == null || Page <= 0 || Page - 1 >= _world.BagLinks.Length) return;
            // BagLinks[Page - 1] is taken as the Backpack address of the bag shown on Page, so
            // dividing by 20 gives the page that bag lies on. Example: Page 3 with BagLinks[2] =
            // 27 gives parent 1 and Link = BagLinks[0], while BagLinks[2] = 5 gives parent 0 and
            // Link = -1, the worn bag.
            int parent = _world.BagLinks[Page - 1] / Rules.BackpackSize;
            Link = parent == 0 ? -1 : _world.BagLinks[parent - 1];
            // Refresh recomputes Page from the new Link before listeners hear of the change.
            Refresh(_world);
            LinkChanged?.Invoke();
        };
        header.AddChild(_up);
        var close = Ui.HeadButton(new Button
            { Text = "×", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(18, 18), TooltipText = "Zamknij okno plecaka" });
        close.Pressed += Close;
        header.AddChild(close);
        vbox.AddChild(header);
        var scroll = new ScrollContainer
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        var grid = new GridContainer { Columns = 5 };
        grid.AddThemeConstantOverride("h_separation", 2);
        grid.AddThemeConstantOverride("v_separation", 2);
        grid.TooltipText = "Prawy klik – użyj / załóż / otwórz plecak (w nowym oknie). CTRL + prawy klik – obejrzyj. Przeciągnij, żeby przełożyć, włożyć do innego plecaka albo wyrzucić na mapę.";
        for (int i = 0; i < _slots.Length; i++)
        {
            // Adres slotu to Page * 20 + i, liczony przy kliknięciu.
            int index = i;
            // Starts as the grid index; Refresh replaces it with the absolute address.
            var slot = new ItemSlot(_atlas) { SlotRef = i };
            slot.Looked += (t) => LookRequested?.Invoke(t);
            slot.Moved += (from, to) => MoveRequested?.Invoke(from, to);
            slot.LeftClicked += (r) => QuickRequested?.Invoke(r);
            slot.Clicked += (_) =>
            {
                // Page is read at click time, so later refreshes need no rewiring of these
                // handlers.
                int absolute = Page * Rules.BackpackSize + index;
                // plecak w plecaku: PPM otwiera jego okno; inaczej użyj/załóż
                if (_world != null && _world.ChildPage(absolute) > 0)
                    BagClicked?.Invoke(absolute);
                else
                    ActionRequested?.Invoke(InventoryAction.UseBackpack, absolute);
            };
            _slots[i] = slot;
            grid.AddChild(slot);
        }
        scroll.AddChild(grid);
        vbox.AddChild(scroll);
    }

    public void Close()
    {
        // Stops a second Close in the same frame from raising Closed twice.
        if (IsQueuedForDeletion()) return;
        Closed?.Invoke(this);
        QueueFree();
    }

    // Stan z world jest źródłem prawdy. Zwraca false, gdy plecak zniknął —
    // wtedy okno należy zamknąć.
    public bool Refresh(ClientWorld world)
    {
        _world = world;
        // Before _Ready runs only the world is stored, and the window still counts as open.
        if (_title == null) return true; // okno jeszcze nie zbudowane
        // A nested bag's page comes from its address; a result of 0 or less means the address no
        // longer leads to a page, so the window reports itself gone.
        int page = Link < 0 ? 0 : world.ChildPage(Link);
        if (page <= 0 && Link >= 0) return false;
        // okno główne (Page 0) żyje póki plecak jest na ciele
        if (Link < 0 && world.Equipment[(int)EquipSlot.Backpack].IsEmpty) return false;
        Page = page;
        // Page 0 takes its name and icon from Equipment[14], and other pages take them from the
        // bag at Link.
        ItemSlotData bag = Page == 0 ? world.Equipment[(int)EquipSlot.Backpack] : world.Backpack[Link];
        ItemDef bagDef = bag.IsEmpty ? null : GameData.Default.Item(bag.Id);
        // Counts non-empty entries on this page, stopping early if Backpack ends first; the title
        // shows that count over 20.
        int used = 0;
        // Ile slotów plecaka jest zajętych.
        for (int i = Page * Rules.BackpackSize; i < (Page + 1) * Rules.BackpackSize && i < world.Backpack.Length; i++)
            if (!world.Backpack[i].IsEmpty) used++;
        _title.Text = $"{bagDef?.Name ?? "Plecak"}  {used}/{Rules.BackpackSize}";
        _title.TooltipText = _title.Text;  // nazwa bywa przycięta w wąskim oknie
        _icon.Texture = bagDef == null ? null : new AtlasTexture
        {
            Atlas = _atlas,
            Region = ItemIcons.Src(bagDef.Id),
        };
        _up.Visible = Page > 0;
        for (int i = 0; i < _slots.Length; i++)
        {
            int absolute = Page * Rules.BackpackSize + i;
            // Reassigned on every refresh so each slot carries the address of its place on the
            // current page; Page 2, slot 3 gives 43.
            _slots[i].SlotRef = absolute;
            // Addresses past the end of Backpack show as default.
            ItemSlotData item = absolute < world.Backpack.Length ? world.Backpack[absolute] : default;
            ItemDef def = item.IsEmpty ? null : GameData.Default.Item(item.Id);
            // The first matching test picks the hint: a container wins over everything, an item
            // with both InstantHp and Heal gets the drinking hint, and an empty slot or an item
            // matching nothing gets the drop hint.
            string tip = def?.Container == true ? "Prawy klik – otwórz w nowym oknie. Upuść na nim przedmiot, żeby go włożyć."
                : def?.InstantHp > 0 ? "Prawy klik, potem lewy na postać – wypij albo podaj innemu graczowi."
                : def?.InstantMana > 0 ? "Prawy klik, potem lewy na postać – wypij albo podaj innemu graczowi."
                : def?.Heal > 0 ? "Prawy klik – zjedz (odnawia życie i manę w czasie)."
                : def?.Tool != null ? "Prawy klik – załóż w slocie narzędzi."
                : def?.Slot != null ? "Prawy klik – załóż."
                : "Przeciągnij na mapę, żeby wyrzucić.";
            _slots[i].SetItem(item, tip);
        }
        return true;
    }
}
