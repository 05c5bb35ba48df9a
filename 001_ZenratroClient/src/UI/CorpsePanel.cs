/*
 * Shows the items lying on one map tile in a five-column grid and turns clicks into Take events.
 * Each event carries the tile and a slot index, or 255 for everything, and the owner performs the
 * pickup. Show can be called again to refresh the same panel. It grows a pool of ItemSlot controls
 * but never removes them, hiding the extras and refilling the rest. Close raises Closed once and
 * frees the panel.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zenratro.Client.Game;
using Zenratro.Client.World;

namespace Zenratro.Client.UI;

/// <summary>Grid łupu na ziemi.</summary>
public partial class CorpsePanel : PanelContainer
{
    private readonly Label _title = Ui.Label("", 11, new Color("f2d16b"));
    private readonly Label _empty = Ui.Label("Pusto.", 11, new Color("b8b0a0"));
    private readonly GridContainer _grid = new() { Columns = 5 };
    private readonly List<ItemSlot> _slots = [];
    private Texture2D _atlas = null!;

    /// <summary>
    /// The tile of the last Show. Click handlers read it when they fire, so reused slots report the
    /// current tile.
    /// </summary>
    public (int X, int Y) At { get; private set; }
    // (x, y, sloid 255=wszystko)
    public event Action<int, int, int>? Take;
    public event Action<string>? Looked; // CTRL+prawy — popup obejrzenia

    public override void _Ready()
    {
        // Slots created in Show take this atlas, so Show expects _Ready to have run first.
        _atlas = GD.Load<Texture2D>("res://assets/items.png");
        var panelStyle = Ui.PanelStyle(0.96f);
        panelStyle.SetContentMarginAll(4);
        AddThemeStyleboxOverride("panel", panelStyle);
        MouseFilter = MouseFilterEnum.Stop; // klikalny, ale nie przesuwa postaci
        TooltipText = "Prawy klik – weź. Przeciągnij do plecaka lub na mapę. CTRL + prawy – obejrzyj. E – weź ze wszystkich otwartych.";

        var vb = new VBoxContainer();
        vb.AddThemeConstantOverride("separation", 3);
        AddChild(vb);

        var head = new HBoxContainer();
        _title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _title.ClipText = true;
        head.AddChild(_title);
        var takeAll = new Button { Text = "Weź (E)", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(0, 18) };
        Ui.HeadButton(takeAll);
        takeAll.Pressed += () => Take?.Invoke(At.X, At.Y, 255);
        head.AddChild(takeAll);
        var close = Ui.HeadButton(new Button { Text = "×", FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(18, 18) });
        close.Pressed += Close;
        head.AddChild(close);
        vb.AddChild(head);

        _grid.AddThemeConstantOverride("h_separation", 2);
        _grid.AddThemeConstantOverride("v_separation", 2);
        vb.AddChild(_grid);
        vb.AddChild(_empty);
    }

    public void Close()
    {
        // The guard makes Closed fire at most once, even if Close is called again before the node
        // is freed.
        if (IsQueuedForDeletion()) return;
        Closed?.Invoke(this);
        QueueFree();
    }
    public event Action<CorpsePanel>? Closed;

    public void Show(int x, int y, string title, List<ItemSlotData>? items)
    {
        At = (x, y);
        _title.Text = title;
        _title.TooltipText = title;
        var n = items?.Count ?? 0;

        // Only missing slots are created. For example, a first Show with 3 items builds slots 0–2,
        // and a later Show with 1 item keeps all three and hides slots 1 and 2. Each slot's index
        // i is fixed at creation and matches its grid position.
        while (_slots.Count < n)
        {
            var i = _slots.Count;
            var s = new ItemSlot(_atlas) { DropDisabled = true };
            // Only a right click takes the item, and it sends the slot's fixed index with the tile
            // read at click time.
            s.Clicked += b => { if (b == MouseButton.Right) Take?.Invoke(At.X, At.Y, i); };
            s.Looked += t => Looked?.Invoke(t);
            _slots.Add(s);
            _grid.AddChild(s);
        }

        for (var i = 0; i < _slots.Count; i++)
        {
            _slots[i].Visible = i < n;
            if (i >= n) continue;
            // Reached only when n > 0, which requires items to be non-null.
            _slots[i].SetItem(items![i], null);
            _slots[i].SlotRef = ItemSlot.GroundRef(x, y, i);
        }

        _empty.Visible = n == 0;
        Visible = true;
        // Deferred so the panel shrinks after hidden slots have been laid out.
        CallDeferred(Control.MethodName.ResetSize); // kurczy się do zawartości po zdjęciu przedmiotu
    }
}
