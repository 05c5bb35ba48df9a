/*
 * Draws one fixed-size item cell and turns mouse input into events for the owning interface.
 * SetItem stores the item and its tooltip, and _Draw repaints from that stored item: background,
 * icon, quality and upgrade marks, and a count or timer. A left press is remembered until release,
 * and only a release without a drag raises LeftClicked; _GetDragData sets the flag that cancels
 * it. Dragging carries the source SlotRef as an int, and the target slot reports both indices
 * through Moved.
 */
using System;
using Godot;
using Zenratro.Client.Game;
using Zenratro.Client.World;
using Zenratro.Shared.Game;

namespace Zenratro.Client.UI;

/// <summary>Ranura de inventario / contenedor / equipamiento: tamaño fijo, icono, cantidad abajo-derecha, ★/+n arriba.
/// Clic izq sobre un ítem = <see cref="LeftClicked"/> (alterna mano izq/der); arrastrar = mover; clic der = uso rápido; nunca reparte/divide pila.</summary>
public partial class ItemSlot : Control
{
    public const int SlotSize = 34;
    /// <summary>
    /// Icon edge in pixels; icons are drawn at offset 1, leaving a one-pixel margin inside the
    /// 34-pixel cell.
    /// </summary>
    private const int T = 32;

    private readonly Texture2D _atlas;
    private readonly string? _emptyLabel;
    /// <summary>Índice del slot real (para arrastrar); -1 = solo vista.</summary>
    public int SlotRef { get; set; } = -1;
    /// <summary>Bloquea soltar (equipamiento rechaza mover piezas).</summary>
    public bool DropDisabled { get; set; }
    /// <summary>Icono que representa esta ranura cuando está vacía (nunca interfiere con arrastrar).</summary>
    public Texture2D? EmptyIcon { get; set; }

    public event Action<MouseButton>? Clicked;        // uso rápido del ítem propio
    public event Action<string>? Looked;              // inspeccionar el ítem propio sin usarlo
    public event Action<int, int>? Moved;             // from, to
    /// <summary>Clic izquierdo sobre un ítem: alternar mano izquierda/derecha.</summary>
    public event Action<int>? LeftClicked;
    private ItemSlotData _item;
    /// <summary>Ref de ítem en el suelo = GroundFlag | índice &lt;&lt; 23 | y &lt;&lt; 10 | x.</summary>
    public const int GroundFlag = 1 << 30;
    /// <summary>
    /// Bits 0-9 hold x, bits 10-22 hold y, bits 23-29 hold the index (clamped to 127) and bit 30
    /// marks the ref as ground. Example: x=5, y=3, index=2 gives 1073741824 + 16777216 + 3072 + 5 =
    /// 1090522117.
    /// </summary>
    public static int GroundRef(int x, int y, int index) => GroundFlag | Math.Min(index, 127) << 23 | y << 10 | x;
    public static bool IsGround(int r) => (r & GroundFlag) != 0;
    /// <summary>
    /// Masks and shifts undo GroundRef, so 1090522117 decodes back to (5, 3, 2).
    /// </summary>
    public static (int X, int Y, int Index) FromGround(int r) => (r & 1023, r >> 10 & 8191, r >> 23 & 127);
    private bool _pressed, _dragged, _hover;

    public override void _Notification(int what)
    {
        if (what == NotificationMouseEnter) { _hover = true; QueueRedraw(); }
        else if (what == NotificationMouseExit) { _hover = false; QueueRedraw(); }
    }

    public ItemSlot(Texture2D atlas, string? emptyLabel = "")
    {
        _atlas = atlas;
        _emptyLabel = emptyLabel;
        CustomMinimumSize = new Vector2(SlotSize, SlotSize);
        MouseFilter = MouseFilterEnum.Stop;
    }

    public void SetItem(ItemSlotData item, string? hint)
    {
        _item = item;
        // When the item has no definition, the null Describe result concatenates as empty text, so
        // the tooltip is only the hint or nothing.
        TooltipText = item.IsEmpty ? _emptyLabel! : GameData.Default.Item(item.Id)?.Describe((int)item.Count) + (hint is null ? "" : "\n" + hint);
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent ev)
    {
        if (ev is not InputEventMouseButton mb) return;
        // Click izquierdo sobre ítem: alterna mano izquierda / derecha. Click izq+der simultáneo = inspeccionar.
        if (mb.ButtonIndex == MouseButton.Left && !Input.IsMouseButtonPressed(MouseButton.Right))
        {
            // Left is handled here only while right is not held, so a two-button press goes to
            // inspection instead.
            if (mb.Pressed) { _pressed = true; _dragged = false; }
            else
            {
                // mb.Position is local, and adding Position moves it into the parent space of
                // GetRect, so a release outside the slot cancels the hand toggle.
                if (_pressed && !_dragged && !_item.IsEmpty && SlotRef >= 0 && GetRect().HasPoint(mb.Position + Position))
                { _pressed = false; LeftClicked?.Invoke(SlotRef); }
                _pressed = false;
            }
        }
        // True when either button goes down while the other is already held.
        bool both = mb.Pressed && ((mb.ButtonIndex == MouseButton.Right && Input.IsMouseButtonPressed(MouseButton.Left))
                                 || (mb.ButtonIndex == MouseButton.Left && Input.IsMouseButtonPressed(MouseButton.Right)));
        // Clearing _pressed stops the later left release from also toggling hands, and the early
        // return keeps quick use from firing.
        if (!_item.IsEmpty && (both || (mb.Pressed && mb.ButtonIndex == MouseButton.Right && mb.CtrlPressed))) { if (GameData.Default.Item(_item.Id) is { } inspect) Looked?.Invoke(inspect.Describe((int)_item.Count)); _pressed = false; AcceptEvent(); return; }
        // The event is consumed even on an empty slot, so a right click never passes through to
        // controls beneath.
        if (mb.ButtonIndex == MouseButton.Right && mb.Pressed && !mb.CtrlPressed) { if (!_item.IsEmpty) Clicked?.Invoke(MouseButton.Right); AcceptEvent(); }
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // Returning a nil Variant starts no drag for empty or view-only slots.
        if (_item.IsEmpty || SlotRef < 0) return default;
        // Marks the gesture as a drag so its release is not treated as a click.
        _dragged = true; _pressed = false;
        // The offset of -T/2 centres the translucent icon on the cursor.
        var icon = new TextureRect { Texture = new AtlasTexture { Atlas = _atlas, Region = ItemIcons.Src(_item.Id) }, Size = new Vector2(T, T), Position = new Vector2(-T / 2f, -T / 2f), Modulate = new Color(1, 1, 1, .85f) };
        var preview = new Control(); preview.AddChild(icon); SetDragPreview(preview);
        return SlotRef;
    }

    /// <summary>
    /// Accepts only an int slot index from a different slot; dropping onto itself is refused.
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data) => SlotRef >= 0 && !DropDisabled && data.VariantType == Variant.Type.Int && (int)data != SlotRef;
    public override void _DropData(Vector2 atPosition, Variant data) => Moved?.Invoke((int)data, SlotRef);

    public override void _Draw()
    {
        var edge = _hover ? UiTheme.Accent with { A = 0.6f } : UiTheme.LineHi;
        var sb = UiTheme.Box(UiTheme.Slot, edge, 7, 1);
        if (!_item.IsEmpty) sb.BgColor = new Color("161b24");
        DrawStyleBox(sb, new Rect2(Vector2.Zero, CustomMinimumSize));
        var font = UiTheme.Bold;
        if (_item.IsEmpty)
        {   // Fondo de ranura: el icono del equipo si lo hay; si no, la etiqueta genérica.
            if (EmptyIcon is not null) DrawTextureRect(EmptyIcon, new Rect2(1, 1, T, T), false);
            else if (_emptyLabel!.Length > 0)
            {
                // Font size drops from 10 toward a floor of 7 until the label fits 30 pixels; at 7
                // it is drawn even if still wider.
                int fs = 10; var sz = font.GetStringSize(_emptyLabel, HorizontalAlignment.Left, -1, fs);
                while (sz.X > T - 2 && fs > 7) sz = font.GetStringSize(_emptyLabel, HorizontalAlignment.Left, -1, --fs);
                DrawString(font, new Vector2((SlotSize - sz.X) / 2, 21), _emptyLabel, HorizontalAlignment.Left, -1, fs, new Color(1, 1, 1, .25f));
            }
        }
        else
        {
            DrawTextureRectRegion(_atlas, new Rect2(1, 1, T, T), ItemIcons.Src(_item.Id));
            var def = GameData.Default.Item(_item.Id);
            if (def?.Quality > 0 || def?.Upgrade > 0)
            {
                // Quality 2 draws two violet stars; any other positive quality draws one gold
                // star.
                if (def!.Quality > 0) { string q = def.Quality == 2 ? "★★" : "★"; var qc = def.Quality == 2 ? new Color("d38cff") : new Color("ffd24a"); DrawStringOutline(font, new Vector2(3, 15), q, HorizontalAlignment.Left, -1, 11, 3, Colors.Black); DrawString(font, new Vector2(3, 15), q, HorizontalAlignment.Left, -1, 11, qc); }
                // Right-aligned 3 pixels from the edge, opposite the stars.
                if (def.Upgrade > 0) { string u = "+" + def.Upgrade; var uSz = font.GetStringSize(u, HorizontalAlignment.Left, -1, 11); DrawStringOutline(font, new Vector2(SlotSize - uSz.X - 3, 15), u, HorizontalAlignment.Left, -1, 11, 3, Colors.Black); DrawString(font, new Vector2(SlotSize - uSz.X - 3, 15), u, HorizontalAlignment.Left, -1, 11, new Color("7fe0ff")); }
            }
            // Shown for stacks above one that are not containers, and always when BurnSec is
            // positive, even at count 1.
            if ((_item.Count > 1 && def?.Container != true) || def?.BurnSec > 0)
            {
                // Timed items treat Count as seconds: 125 becomes "2:05".
                string txt = def?.Timed == true ? $"{_item.Count / 60}:{_item.Count % 60:00}" : _item.Count.ToString();
                var sz = font.GetStringSize(txt, HorizontalAlignment.Left, -1, 12);
                var p = new Vector2(SlotSize - sz.X - 3, SlotSize - 4);
                DrawStringOutline(font, p, txt, HorizontalAlignment.Left, -1, 12, 3, Colors.Black);
                DrawString(font, p, txt, HorizontalAlignment.Left, -1, 12, Colors.White);
            }
        }
    }
}
