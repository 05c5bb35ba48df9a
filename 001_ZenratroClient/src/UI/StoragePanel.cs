/*
 * Builds a 200-slot chest window that turns every slot interaction into an event and never changes
 * inventory itself. _Ready lays out a header, a ten-column scrolling grid and a hint line once.
 * After that, Refresh copies world.Storage into the slots by position and updates the used-slot
 * count in the title. Listeners decide what the take, move, quick-move, look and close requests
 * mean.
 */
using System;
using Godot;
using Zenratro.Client.World;

namespace Zenratro.Client.UI;

/// <summary>
/// Okno skrzyni domowej: 200 miejsc w 10 kolumnach. Lewy klik przekłada cały stos
/// (do skrzyni albo do plecaka), przeciąganie kładzie przedmiot w wybranym miejscu.
/// </summary>
public partial class StoragePanel : PanelContainer
{
    public event Action<int, int> MoveRequested;
    public event Action<int> TakeRequested;        // index 0..SlotCount-1 w skrzyni
    public event Action<int> QuickRequested;
    public event Action CloseRequested;
    public event Action<string> LookRequested;

    /// <summary>
    /// Base for slot references: chest slot i gets Ref + i, so slot 5 carries 3005.
    /// </summary>
    public const int Ref = Zenratro.Shared.Game.Rules.StorageRef;
    public const int SlotCount = 200;

    private readonly ItemSlot[] _slots = new ItemSlot[SlotCount];
    private Label _title;

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.92f));
        var icons = GD.Load<Texture2D>("res://assets/items.png");
        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 6);
        AddChild(root);

        var header = new HBoxContainer();
        _title = Ui.Label("Skrzynia domowa", 15, new Color("f2d16b"));
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(_title);
        var close = new Button { Text = "✕", FocusMode = Control.FocusModeEnum.None, TooltipText = "Zamknij" };
        close.Pressed += () => CloseRequested?.Invoke();
        header.AddChild(close);
        root.AddChild(header);

        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(392, 190), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        root.AddChild(scroll);
        var grid = new GridContainer { Columns = 10 };
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        scroll.AddChild(grid);
        for (var i = 0; i < SlotCount; i++)
        {
            // The loop variable is copied on each pass because all the lambdas share the for
            // variable; without the copy every slot would report 200.
            var index = i;
            var slot = new ItemSlot(icons, "") { SlotRef = Ref + i };
            slot.Clicked += _ => TakeRequested?.Invoke(index);
            // Move and quick requests pass on the references the slot supplies, not the local
            // index.
            slot.Moved += (from, to) => MoveRequested?.Invoke(from, to);
            slot.LeftClicked += r => QuickRequested?.Invoke(r);
            slot.Looked += t => LookRequested?.Invoke(t);
            _slots[i] = slot;
            grid.AddChild(slot);
        }

        root.AddChild(Ui.Label("Lewy klik – przełóż cały stos (do skrzyni albo do plecaka, łączy się z takim samym). "
            + "Przeciągnij, żeby położyć w wybranym miejscu.", 11, new Color(1, 1, 1, 0.55f)));
    }

    public void Refresh(ClientWorld world)
    {
        var items = world.Storage;
        // With no storage data yet, the slots keep what they last showed.
        if (items is null) return;
        var used = 0;
        for (var i = 0; i < _slots.Length; i++)
        {
            // Storage shorter than SlotCount fills the remaining slots with the default value; 37
            // non-empty entries give the title "(37/200)".
            var data = i < items.Length ? items[i] : default;
            if (!data.IsEmpty) used++;
            _slots[i].SetItem(data, "Lewy klik – weź do plecaka (dołoży się do takiego samego stosu).");
        }
        _title.Text = $"Skrzynia domowa ({used}/{SlotCount})";
    }
}
