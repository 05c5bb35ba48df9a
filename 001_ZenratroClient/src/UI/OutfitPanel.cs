/*
 * Builds and drives a window for picking an outfit and dyeing it. It has a grid of outfit buttons,
 * four part toggles, a circular colour picker and a preview texture. Clicking an outfit raises
 * Chosen with its index. Picker edits store a packed int for the selected part, refresh the
 * swatches and mark the preview dirty. _Process then rebuilds the preview at most once per 40 ms,
 * and raises ColorsChanged with a copy of the colours once 450 ms pass with no further edit. Each
 * time the window is shown, SyncFromMe pulls the look and colours from the entity that Me returns.
 */
using Godot;
using System.Collections.Generic;
using Zenratro.Client.World;
using Zenratro.Shared.Game;

namespace Zenratro.Client.UI;

/// <summary>
/// Okno wyboru wyglądu postaci. Ubiory-nagrody są od razu widoczne jako zablokowane kafelki.
/// Wybór ubioru zgłaszany jest zdarzeniem Chosen. Kolory czterech części stroju ustawia się
/// kołem barw; podgląd odświeża się od razu, a nowe kolory wysyłane są zdarzeniem ColorsChanged
/// chwilę po ostatniej zmianie.
/// </summary>
public partial class OutfitPanel : PanelContainer
{
    /// <summary>
    /// Returns null until assigned. While it does, syncing and tracking of outside look changes do
    /// nothing.
    /// </summary>
    public System.Func<World.Entity?> Me = () => null;
    public event System.Action<int>? Chosen;
    public event System.Action<int[]>? ColorsChanged;

    /// <summary>
    /// One packed colour per part, indexed 0 to 3. The reset buttons write 0 here, which their
    /// tooltips present as the original colour.
    /// </summary>
    private readonly int[] _colors = new int[4];
    private int _part;
    /// <summary>
    /// Stays -1 until an outfit is clicked or synced. UpdatePreview does nothing while it is
    /// negative.
    /// </summary>
    private int _look = -1;
    /// <summary>
    /// Tick in milliseconds at which pending colours are sent, or -1 when nothing is pending.
    /// </summary>
    private double _sendAt = -1;
    /// <summary>
    /// Earliest tick for the next preview rebuild.
    /// </summary>
    private double _previewAt;
    private bool _previewDirty;
    /// <summary>
    /// Set while SelectPart writes the picker colour in code, so the ColorChanged handler does not
    /// treat that write as a user edit.
    /// </summary>
    private bool _syncing;
    private readonly Button[] _partBtn = new Button[4];
    private readonly ColorRect[] _swatch = new ColorRect[4];
    private TextureRect _preview = null!;
    private ColorPicker _picker = null!;
    /// <summary>
    /// Kept in the same order as Rules.Outfits, so index i is outfit i here, in SetUnlocked and in
    /// Chosen.
    /// </summary>
    private readonly List<(Button Btn, Label Lbl)> _cells = new();
    private Label _hint = null!;

    /// <summary>
    /// Walks only the shorter of the cell list and the array. Cells past the array's end keep their
    /// current state. Call it only after _Ready has built the cells.
    /// </summary>
    public void SetUnlocked(bool[] unlocked)
    {
        for (var i = 0; i < _cells.Count && i < unlocked.Length; i++)
        {
            var (btn, lbl) = _cells[i];
            btn.Disabled = !unlocked[i];
            btn.Modulate = unlocked[i] ? Colors.White : new Color(1, 1, 1, 0.35f);
            var name = Rules.Outfits[i].Name;
            // Locked cells add the unlock hint for their sprite key to the tooltip.
            btn.TooltipText = unlocked[i] ? name : $"{name} – {HowToGet(Rules.Outfits[i].Key)}";
            lbl.Text = unlocked[i] ? name : $"🔒 {name}";
        }
    }

    /// <summary>
    /// Unknown sprite keys fall back to a generic reward text.
    /// </summary>
    private static string HowToGet(string sprite) => sprite switch
    {
        "outfit_pirate" => "nagroda za zadanie (Lorenzo, Wzgórze Piratów)",
        "outfit_guard" => "reputacja Honorowany: Straż Garum",
        "outfit_merchant" => "reputacja Honorowany: Rada Kupców Kesh'Ar",
        "outfit_warden" => "reputacja Honorowany: Elfy z Lasu",
        "outfit_smith" => "reputacja Honorowany: Klan Kowadła",
        "outfit_corsair" => "reputacja Honorowany: Bractwo Wybrzeża",
        "outfit_veteran" => "120 Odznak Taberny u Kwatermistrza (wyzwania tygodnia)",
        _ => "nagroda",
    };

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Ui.PanelStyle(0.97f));
        var vb = new VBoxContainer();
        vb.AddThemeConstantOverride("separation", 8);
        AddChild(vb);

        var head = new HBoxContainer();
        var title = Ui.Label("Wygląd postaci", 16, new Color("f2d16b"));
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        head.AddChild(title);
        var close = new Button { Text = "×", FocusMode = Control.FocusModeEnum.None,
            CustomMinimumSize = new Vector2(28, 26) };
        // The close button only hides the window, so the same instance is reused and resynced the
        // next time it is shown.
        close.Pressed += () => Visible = false;
        head.AddChild(close);
        vb.AddChild(head);

        var grid = new GridContainer { Columns = 5, SizeFlagsVertical = SizeFlags.ShrinkBegin };
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 8);
        for (var i = 0; i < Rules.Outfits.Length; i++)
        {
            // A C# for loop shares one variable across iterations. Without this copy, every
            // handler would see the final value, Rules.Outfits.Length.
            var idx = i;
            var (sprite, name) = Rules.Outfits[i];
            var cell = new VBoxContainer();
            var btn = new Button { CustomMinimumSize = new Vector2(92, 100),
                FocusMode = Control.FocusModeEnum.None, TooltipText = name };
            var sheet = World.SpriteBank.ByKey(sprite);
            // With a Cell of 32, the icon region is x 0, y 64, 32 by 32. A missing sheet leaves
            // the button without an icon.
            if (sheet != null)
            {
                // ikona = pierwsza klatka z wiersza 2 arkusza
                btn.Icon = new AtlasTexture { Atlas = sheet.Texture,
                    Region = new Rect2(0, 2 * sheet.Cell, sheet.Cell, sheet.Cell) };
                btn.ExpandIcon = true;
            }
            // _look is set locally so the preview shows the pick at once, without waiting for the
            // entity to change.
            btn.Pressed += () => { Chosen?.Invoke(idx); _look = idx; _previewDirty = true; };
            cell.AddChild(btn);
            var lbl = Ui.Label(name, 12);
            lbl.HorizontalAlignment = HorizontalAlignment.Center;
            cell.AddChild(lbl);
            grid.AddChild(cell);
            _cells.Add((btn, lbl));
            // Reward outfits start disabled and dimmed to 35% alpha until SetUnlocked reports them
            // unlocked.
            if (Rules.RewardOutfits.Contains(sprite))
            {
                btn.Disabled = true;
                btn.Modulate = new Color(1, 1, 1, 0.35f);
                lbl.Text = $"🔒 {name}";
            }
        }

        var split = new HBoxContainer();
        split.AddThemeConstantOverride("separation", 16);
        split.AddChild(grid);
        split.AddChild(new VSeparator());
        split.AddChild(BuildColors());
        vb.AddChild(split);

        vb.AddChild(Ui.Label("Strój i kolory zmieniają tylko wygląd – nie wpływają na obronę ani profesję.",
            11, new Color(1, 1, 1, 0.55f)));
        // Resyncing on every show picks up look or colour changes made while the window was
        // hidden.
        VisibilityChanged += () => { if (Visible) SyncFromMe(); };
    }

    /// <summary>Panel kolorów: podgląd na górze, przyciski części stroju, koło barw i przywracanie kolorów.</summary>
    private Control BuildColors()
    {
        var vb = new VBoxContainer { CustomMinimumSize = new Vector2(260, 0) };
        vb.AddThemeConstantOverride("separation", 6);
        vb.AddChild(Ui.Label("Kolory stroju", 14, new Color("f2d16b")));

        _preview = new TextureRect { CustomMinimumSize = new Vector2(140, 140),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter };
        vb.AddChild(_preview);

        // The ButtonGroup keeps the part toggles exclusive. Part 0 starts pressed, matching the
        // initial _part of 0.
        var group = new ButtonGroup();
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 4);
        var names = OutfitDye.PartNames;
        for (var p = 0; p < 4; p++)
        {
            var idx = p;
            var btn = new Button { Text = names[p], ToggleMode = true, ButtonGroup = group,
                FocusMode = Control.FocusModeEnum.None, SizeFlagsHorizontal = SizeFlags.ExpandFill,
                ButtonPressed = p == 0 };
            // próbka koloru przy lewej krawędzi
            var sw = new ColorRect { CustomMinimumSize = new Vector2(12, 12),
                MouseFilter = Control.MouseFilterEnum.Ignore,
                AnchorTop = 0.5f, AnchorBottom = 0.5f,
                OffsetLeft = 6, OffsetRight = 18, OffsetTop = -6, OffsetBottom = 6 };
            btn.AddChild(sw);
            foreach (var state in new[] { "normal", "hover", "pressed", "disabled", "hover_pressed" })
            {
                // The theme stylebox is duplicated so the wider margin does not change the shared
                // theme box. The 22 px margin clears the swatch, which spans 6 to 18 px.
                if (btn.GetThemeStylebox(state)?.Duplicate() is StyleBox box)
                {
                    box.ContentMarginLeft = 22;
                    btn.AddThemeStyleboxOverride(state, box);
                }
            }
            // Toggled fires for both press and release, and only the press selects a part.
            btn.Toggled += on => { if (on) SelectPart(idx); };
            grid.AddChild(btn);
            _partBtn[p] = btn;
            _swatch[p] = sw;
        }
        vb.AddChild(grid);

        _picker = new ColorPicker
        {
            PickerShape = ColorPicker.PickerShapeType.VhsCircle,
            EditAlpha = false, EditIntensity = false,
            CanAddSwatches = false, PresetsVisible = false, SamplerVisible = false,
            ColorModesVisible = false, SlidersVisible = false, HexVisible = false,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
        };
        _picker.ColorChanged += c =>
        {
            if (_syncing) return;
            _colors[_part] = OutfitDye.FromColor(c);
            Changed();
        };
        vb.AddChild(_picker);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 6);
        var reset = new Button { Text = "Oryginalny kolor", FocusMode = Control.FocusModeEnum.None,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            TooltipText = "Przywraca oryginalny kolor wybranej części stroju." };
        // SelectPart refreshes the picker and swatches to the cleared value. Changed then
        // schedules the send.
        reset.Pressed += () => { _colors[_part] = 0; SelectPart(_part); Changed(); };
        row.AddChild(reset);
        var resetAll = new Button { Text = "Wszystko", FocusMode = Control.FocusModeEnum.None,
            TooltipText = "Przywraca oryginalne kolory wszystkich części stroju." };
        // Zeroes all four parts, then refreshes and schedules the send in the same way as the
        // single-part reset.
        resetAll.Pressed += () => { System.Array.Clear(_colors); SelectPart(_part); Changed(); };
        row.AddChild(resetAll);
        vb.AddChild(row);

        _hint = Ui.Label("Kliknij albo przeciągnij po kole barw – kolor zmienia się od razu.", 11,
            new Color(1, 1, 1, 0.55f));
        _hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        vb.AddChild(_hint);
        return vb;
    }

    private void SyncFromMe()
    {
        var me = Me();
        if (me == null) return;
        // look spoza listy ubiorów: zostaje dotychczasowy, przycięty do zakresu
        _look = me.Look < Rules.Outfits.Length ? me.Look : System.Math.Clamp(_look, 0, Rules.Outfits.Length - 1);
        // While a send is pending, local unsent edits win over the entity's colours.
        if (_sendAt < 0) System.Array.Copy(me.Colors, _colors, 4);
        SelectPart(_part);
        _previewDirty = true;
    }

    private void SelectPart(int part)
    {
        _part = part;
        // Pressing the toggle in code fires Toggled, which re-enters SelectPart once. That second
        // call finds the button already pressed, so the recursion stops there.
        if (!_partBtn[part].ButtonPressed) _partBtn[part].ButtonPressed = true;
        _syncing = true;
        // Parts that are not dyed show a light grey on the picker.
        _picker.Color = OutfitDye.IsDyed(_colors[part])
            ? OutfitDye.ToColor(_colors[part]) : new Color(0.85f, 0.85f, 0.85f);
        _syncing = false;
        UpdateSwatches();
    }

    private void UpdateSwatches()
    {
        for (var p = 0; p < 4; p++)
        {
            var dyed = OutfitDye.IsDyed(_colors[p]);
            _swatch[p].Color = dyed ? OutfitDye.ToColor(_colors[p]) : new Color(1, 1, 1, 0.15f);
            // The tooltip shows only the low 24 bits in hex. For example, 0x12345678 shows as
            // #345678.
            _partBtn[p].TooltipText = dyed ? $"#{_colors[p] & 0xFFFFFF:X6}" : "oryginalny kolor stroju";
        }
    }

    /// <summary>Zmiana koloru: podgląd od razu, wysyłka 450 ms po ostatnim ruchu koła.</summary>
    private void Changed()
    {
        UpdateSwatches();
        _previewDirty = true;
        // Every call pushes the deadline back, so a continuous drag on the wheel sends nothing
        // until 450 ms after it stops.
        _sendAt = Time.GetTicksMsec() + 450;
    }

    public override void _Process(double delta)
    {
        // While the window is hidden, only a pending send keeps it running, so a change made just
        // before closing still goes out 450 ms after it.
        if (!Visible && _sendAt < 0) return;
        double now = Time.GetTicksMsec();
        var me = Me();
        // Looks outside the outfit list are ignored here, as in SyncFromMe.
        if (me != null && me.Look < Rules.Outfits.Length && me.Look != _look)
        {
            _look = me.Look;
            _previewDirty = true; // ubiór zmieniony poza panelem
        }
        if (_previewDirty && now >= _previewAt)
        {
            _previewDirty = false;
            // Example: a rebuild at tick 1000 blocks the next one until tick 1040. The dirty flag
            // keeps the last change queued until then.
            _previewAt = now + 40;
            UpdatePreview();
        }
        if (_sendAt >= 0 && now >= _sendAt)
        {
            _sendAt = -1;
            // A clone is passed so receivers hold a snapshot that later edits do not alter.
            ColorsChanged?.Invoke((int[])_colors.Clone());
        }
    }

    private void UpdatePreview()
    {
        if (_look < 0) return;
        var sprite = Rules.Outfits[_look].Key;
        var sheet = World.SpriteBank.ByKey(sprite);
        if (sheet == null) return;
        // Uses the same row-2 first frame as the grid icons, recoloured with the current colours.
        _preview.Texture = OutfitDye.Preview(sprite, sheet, new Rect2I(0, 2 * sheet.Cell, sheet.Cell, sheet.Cell), _colors);
        // części, których ubiór nie ma – przyciski wyłączone
        for (var p = 0; p < 4; p++)
        {
            var has = OutfitDye.HasPart(sprite, sheet, p);
            _partBtn[p].Disabled = !has;
            if (!has) _partBtn[p].TooltipText = "Ten strój nie ma tej części.";
        }
        // If the selected part is missing, selection moves to the first enabled part. For example,
        // with parts 0 and 2 missing and _part at 0, part 1 is selected. If no part is enabled, it
        // falls back to 1.
        if (_partBtn[_part].Disabled)
        {
            var first = System.Array.FindIndex(_partBtn, b => !b.Disabled);
            SelectPart(first >= 0 ? first : 1);
        }
    }
}
