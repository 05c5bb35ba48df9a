// Plain stand-in of the Godot API for building and running the client without the engine:
// the containers. Each places its visible children in order (Godot's sorting, with its default
// separations of 4 px unless overridden) and takes its minimum size from theirs.
namespace Godot;

public class Container : Control
{
    public Container()
    {
        MouseFilter = MouseFilterEnum.Pass;
    }

    /// <summary>The children the container places: visible, not top-level controls.</summary>
    internal IEnumerable<Control> SortableChildren()
    {
        foreach (var c in Children)
            if (c is Control { Visible: true, TopLevel: false } control) yield return control;
    }

    /// <summary>Places the children (Godot's NOTIFICATION_SORT_CHILDREN).</summary>
    internal virtual void SortChildren() { }

    /// <summary>Godot's fit_child_in_rect: a child that does not fill its cell keeps its minimum size, placed by its shrink flag.</summary>
    internal static void FitChildInRect(Control child, Rect2 rect)
    {
        var min = child.GetCombinedMinimumSize();
        var r = rect;
        if ((child.SizeFlagsHorizontal & SizeFlags.Fill) == 0)
        {
            r.Size = new Vector2(min.X, r.Size.Y);
            if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkEnd) != 0) r.Position = new Vector2(r.Position.X + rect.Size.X - min.X, r.Position.Y);
            else if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkCenter) != 0) r.Position = new Vector2(r.Position.X + MathF.Floor((rect.Size.X - min.X) / 2), r.Position.Y);
        }
        if ((child.SizeFlagsVertical & SizeFlags.Fill) == 0)
        {
            r.Size = new Vector2(r.Size.X, min.Y);
            if ((child.SizeFlagsVertical & SizeFlags.ShrinkEnd) != 0) r.Position = new Vector2(r.Position.X, r.Position.Y + rect.Size.Y - min.Y);
            else if ((child.SizeFlagsVertical & SizeFlags.ShrinkCenter) != 0) r.Position = new Vector2(r.Position.X, r.Position.Y + MathF.Floor((rect.Size.Y - min.Y) / 2));
        }
        child.SetRect(r);
    }

    /// <summary>The largest minimum size among the children.</summary>
    internal Vector2 LargestChildMinimumSize()
    {
        var res = Vector2.Zero;
        foreach (var c in SortableChildren())
        {
            var m = c.GetCombinedMinimumSize();
            res = new Vector2(Math.Max(res.X, m.X), Math.Max(res.Y, m.Y));
        }
        return res;
    }
}

public class BoxContainer : Container
{
    public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }

    private readonly bool _vertical;

    public BoxContainer() : this(false) { }

    private protected BoxContainer(bool vertical) { _vertical = vertical; }

    public AlignmentMode Alignment { get; set; }

    private int Separation => ThemeConstant("separation", 4);

    internal override Vector2 GetMinimumSize()
    {
        float along = 0, across = 0;
        bool first = true;
        foreach (var c in SortableChildren())
        {
            var m = c.GetCombinedMinimumSize();
            if (_vertical) { across = Math.Max(across, m.X); along += m.Y; }
            else { across = Math.Max(across, m.Y); along += m.X; }
            if (!first) along += Separation;
            first = false;
        }
        return _vertical ? new Vector2(across, along) : new Vector2(along, across);
    }

    /// <summary>Godot's BoxContainer::_resort: minimum sizes, the rest shared by the expanding children.</summary>
    internal override void SortChildren()
    {
        var children = SortableChildren().ToList();
        if (children.Count == 0) return;
        int sep = Separation;
        var size = Size;
        int stretchMin = 0, stretchAvail = 0;
        float ratioTotal = 0;
        var min = new int[children.Count];
        var final = new int[children.Count];
        var stretch = new bool[children.Count];
        for (int i = 0; i < children.Count; i++)
        {
            var m = children[i].GetCombinedMinimumSize();
            min[i] = (int)(_vertical ? m.Y : m.X);
            stretch[i] = ((_vertical ? children[i].SizeFlagsVertical : children[i].SizeFlagsHorizontal) & SizeFlags.Expand) != 0;
            stretchMin += min[i];
            // Every expanding child counts with a weight of 1 here, so the extra space is split
            // evenly; Godot weights each child by its stretch ratio.
            if (stretch[i]) { stretchAvail += min[i]; ratioTotal += 1; }
            final[i] = min[i];
        }
        int stretchMax = (int)(_vertical ? size.Y : size.X) - (children.Count - 1) * sep;
        int stretchDiff = Math.Max(0, stretchMax - stretchMin);
        stretchAvail += stretchDiff;
        bool hasStretched = false;
        while (ratioTotal > 0)
        {
            hasStretched = true;
            bool refit = true;
            float error = 0;
            for (int i = 0; i < children.Count; i++)
            {
                if (!stretch[i]) continue;
                float px = stretchAvail / ratioTotal;
                error += px - (int)px;
                if (px < min[i])
                {
                    stretch[i] = false;
                    ratioTotal -= 1;
                    refit = false;
                    stretchAvail -= min[i];
                    final[i] = min[i];
                    break;
                }
                final[i] = (int)px;
                if (error >= 1) { final[i] += 1; error -= 1; }
            }
            if (refit) break;
        }
        int ofs = 0;
        if (!hasStretched)
            ofs = Alignment switch { AlignmentMode.Center => stretchDiff / 2, AlignmentMode.End => stretchDiff, _ => 0 };
        for (int i = 0; i < children.Count; i++)
        {
            if (i > 0) ofs += sep;
            int from = ofs, to = ofs + final[i];
            if (stretch[i] && i == children.Count - 1) to = (int)(_vertical ? size.Y : size.X);
            // Horizontal boxes are never mirrored here; Godot places their children from the right
            // when the layout direction is right-to-left.
            var rect = _vertical ? new Rect2(0, from, size.X, to - from) : new Rect2(from, 0, to - from, size.Y);
            FitChildInRect(children[i], rect);
            ofs = to;
        }
    }
}

public class HBoxContainer : BoxContainer
{
    public HBoxContainer() : base(false) { }
}

public class VBoxContainer : BoxContainer
{
    public VBoxContainer() : base(true) { }
}

public class GridContainer : Container
{
    private int _columns = 1;

    public int Columns { get => _columns; set { _columns = Math.Max(1, value); MinimumSizeChanged(); } }

    private void Measure(List<Control> children, out Dictionary<int, int> colMin, out Dictionary<int, int> rowMin, out HashSet<int> colExp, out HashSet<int> rowExp)
    {
        colMin = new(); rowMin = new(); colExp = new(); rowExp = new();
        for (int i = 0; i < children.Count; i++)
        {
            int row = i / _columns, col = i % _columns;
            var m = children[i].GetCombinedMinimumSize();
            colMin[col] = Math.Max(colMin.GetValueOrDefault(col), (int)m.X);
            rowMin[row] = Math.Max(rowMin.GetValueOrDefault(row), (int)m.Y);
            if ((children[i].SizeFlagsHorizontal & SizeFlags.Expand) != 0) colExp.Add(col);
            if ((children[i].SizeFlagsVertical & SizeFlags.Expand) != 0) rowExp.Add(row);
        }
    }

    internal override Vector2 GetMinimumSize()
    {
        var children = SortableChildren().ToList();
        Measure(children, out var colMin, out var rowMin, out _, out _);
        int maxCol = Math.Min(children.Count, _columns), maxRow = (children.Count + _columns - 1) / _columns;
        float w = colMin.Values.Sum() + ThemeConstant("h_separation", 4) * Math.Max(maxCol - 1, 0);
        float h = rowMin.Values.Sum() + ThemeConstant("v_separation", 4) * Math.Max(maxRow - 1, 0);
        return new Vector2(w, h);
    }

    /// <summary>Godot's GridContainer sorting: columns and rows at their widest/tallest child, the rest to expanding ones.</summary>
    internal override void SortChildren()
    {
        var children = SortableChildren().ToList();
        Measure(children, out var colMin, out var rowMin, out var colExp, out var rowExp);
        int hsep = ThemeConstant("h_separation", 4), vsep = ThemeConstant("v_separation", 4);
        int maxCol = Math.Min(children.Count, _columns), maxRow = (children.Count + _columns - 1) / _columns;
        for (int i = children.Count; i < _columns; i++) colExp.Add(i);
        float remW = Size.X, remH = Size.Y;
        foreach (var (k, v) in colMin) if (!colExp.Contains(k)) remW -= v;
        foreach (var (k, v) in rowMin) if (!rowExp.Contains(k)) remH -= v;
        remH -= vsep * Math.Max(maxRow - 1, 0);
        remW -= hsep * Math.Max(maxCol - 1, 0);
        Shrink(colExp, colMin, ref remW);
        Shrink(rowExp, rowMin, ref remH);
        int colExpand = colExp.Count > 0 ? (int)remW / colExp.Count : 0, rowExpand = rowExp.Count > 0 ? (int)remH / rowExp.Count : 0;
        int colRemaining = colExp.Count > 0 ? (int)remW - colExp.Count * colExpand : 0, rowRemaining = rowExp.Count > 0 ? (int)remH - rowExp.Count * rowExpand : 0;
        int colRemIdx = RemainingIndex(colExp, maxCol, colRemaining), rowRemIdx = RemainingIndex(rowExp, maxRow, rowRemaining);
        float colOfs = 0, rowOfs = 0;
        for (int i = 0; i < children.Count; i++)
        {
            int row = i / _columns, col = i % _columns;
            if (col == 0)
            {
                colOfs = 0;
                if (row > 0) rowOfs += (rowExp.Contains(row - 1) ? rowExpand + (row - 1 < rowRemIdx ? 1 : 0) : rowMin[row - 1]) + vsep;
            }
            var s = new Vector2(colExp.Contains(col) ? colExpand : colMin[col], rowExp.Contains(row) ? rowExpand : rowMin[row]);
            if (colExp.Contains(col) && col < colRemIdx) s.X++;
            if (rowExp.Contains(row) && row < rowRemIdx) s.Y++;
            // Columns always run left to right here; Godot mirrors the column offsets in a
            // right-to-left layout.
            FitChildInRect(children[i], new Rect2(new Vector2(colOfs, rowOfs), s));
            colOfs += s.X + hsep;
        }

        // Expanding columns (rows) that the share would make narrower than their minimum stop expanding.
        static void Shrink(HashSet<int> expanded, Dictionary<int, int> mins, ref float remaining)
        {
            while (expanded.Count > 0)
            {
                bool fits = true;
                int maxIndex = expanded.First();
                foreach (var e in expanded)
                {
                    if (mins.GetValueOrDefault(e) > mins.GetValueOrDefault(maxIndex)) maxIndex = e;
                    if (remaining / expanded.Count < mins.GetValueOrDefault(e)) fits = false;
                }
                if (fits) break;
                expanded.Remove(maxIndex);
                remaining -= mins.GetValueOrDefault(maxIndex);
            }
        }

        static int RemainingIndex(HashSet<int> expanded, int count, int remaining)
        {
            int idx = 0;
            for (int i = 0; i < count && remaining > 0; i++)
                if (expanded.Contains(i)) { idx = i + 1; remaining--; }
            return idx;
        }
    }
}

public class CenterContainer : Container
{
    internal override Vector2 GetMinimumSize() => LargestChildMinimumSize();

    internal override void SortChildren()
    {
        foreach (var c in SortableChildren())
        {
            var min = c.GetCombinedMinimumSize();
            // Children are always centered here; Godot's CenterContainer can instead place them at
            // the top left when its use_top_left option is set.
            var ofs = new Vector2(MathF.Floor((Size.X - min.X) / 2), MathF.Floor((Size.Y - min.Y) / 2));
            FitChildInRect(c, new Rect2(ofs, min));
        }
    }
}

public class MarginContainer : Container
{
    private Vector4 Margins => new(ThemeConstant("margin_left", 0), ThemeConstant("margin_top", 0), ThemeConstant("margin_right", 0), ThemeConstant("margin_bottom", 0));

    internal override Vector2 GetMinimumSize()
    {
        var m = Margins;
        return LargestChildMinimumSize() + new Vector2(m.X + m.Z, m.Y + m.W);
    }

    internal override void SortChildren()
    {
        var m = Margins;
        foreach (var c in SortableChildren())
            FitChildInRect(c, new Rect2(m.X, m.Y, Size.X - m.X - m.Z, Size.Y - m.Y - m.W));
    }

    private readonly record struct Vector4(float X, float Y, float Z, float W);
}

public class PanelContainer : Container
{
    public PanelContainer()
    {
        MouseFilter = MouseFilterEnum.Stop;
    }

    internal override Vector2 GetMinimumSize() => LargestChildMinimumSize() + StyleMinSize("panel");

    internal override void SortChildren()
    {
        var ofs = StyleOffset("panel");
        var inner = Size - StyleMinSize("panel");
        foreach (var c in SortableChildren()) FitChildInRect(c, new Rect2(ofs, inner));
    }
}

public class ScrollContainer : Container
{
    public enum ScrollMode : long { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3, Reserve = 4 }

    public ScrollContainer()
    {
        ClipContents = true;
    }

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;

    public ScrollMode VerticalScrollMode { get; set; } = ScrollMode.Auto;

    /// <summary>Only a direction whose scrolling is disabled takes the children's minimum size.</summary>
    internal override Vector2 GetMinimumSize()
    {
        var largest = LargestChildMinimumSize();
        var min = Vector2.Zero;
        if (HorizontalScrollMode == ScrollMode.Disabled) min.X = largest.X;
        if (VerticalScrollMode == ScrollMode.Disabled) min.Y = largest.Y;
        return min + StyleMinSize("panel");
    }

    /// <summary>Children keep their minimum size, widened to the container where they expand (no scrolling here).</summary>
    internal override void SortChildren()
    {
        // In Godot the children are also moved by the scroll values, and visible scroll bars take
        // room from the inner size; here there are no scroll bars and every child stays at the
        // panel's offset.
        var size = Size - StyleMinSize("panel");
        var ofs = StyleOffset("panel");
        foreach (var c in SortableChildren())
        {
            var min = c.GetCombinedMinimumSize();
            var r = new Rect2(Vector2.Zero, min);
            if ((c.SizeFlagsHorizontal & SizeFlags.Expand) != 0) r.Size = new Vector2(Math.Max(size.X, min.X), r.Size.Y);
            if ((c.SizeFlagsVertical & SizeFlags.Expand) != 0) r.Size = new Vector2(r.Size.X, Math.Max(size.Y, min.Y));
            r.Position += ofs;
            FitChildInRect(c, r);
        }
    }
}

public class TabContainer : Container
{
    private int _current;

    public TabContainer()
    {
        MouseFilter = MouseFilterEnum.Stop;
    }

    /// <summary>The shown page: only that child is visible.</summary>
    public int CurrentTab
    {
        get => _current;
        set
        {
            var pages = Pages();
            if (value < 0 || value >= pages.Count) return;
            _current = value;
            for (int i = 0; i < pages.Count; i++) pages[i].Visible = i == value;
        }
    }

    private List<Control> Pages() => Children.OfType<Control>().Where(c => !c.TopLevel).ToList();

    private float BarHeight() => TextSize("A", sizeName: "font_size").Y + StyleMinSize("tab_selected").Y;

    internal override void ChildrenChanged()
    {
        var pages = Pages();
        if (_current >= pages.Count) _current = Math.Max(0, pages.Count - 1);
        for (int i = 0; i < pages.Count; i++) pages[i].Visible = i == _current;
    }

    internal override Vector2 GetMinimumSize()
    {
        var largest = Vector2.Zero;
        foreach (var c in Pages())
        {
            var m = c.GetCombinedMinimumSize();
            largest = new Vector2(Math.Max(largest.X, m.X), Math.Max(largest.Y, m.Y));
        }
        return largest + StyleMinSize("panel") + new Vector2(0, BarHeight());
    }

    internal override void SortChildren()
    {
        float bar = BarHeight();
        var ofs = StyleOffset("panel") + new Vector2(0, bar);
        var inner = Size - StyleMinSize("panel") - new Vector2(0, bar);
        foreach (var c in SortableChildren()) FitChildInRect(c, new Rect2(ofs, inner));
    }

    /// <summary>A left press on the tab bar (page names, left to right) shows that page.</summary>
    internal override void OnGuiInput(InputEvent ev)
    {
        if (ev is not InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left } mb || mb.Position.Y >= BarHeight()) return;
        float x = 0;
        var pages = Pages();
        for (int i = 0; i < pages.Count; i++)
        {
            float w = TextSize(pages[i].Name).X + StyleMinSize(i == _current ? "tab_selected" : "tab_unselected").X;
            if (mb.Position.X >= x && mb.Position.X < x + w) { CurrentTab = i; return; }
            x += w;
        }
    }
}
