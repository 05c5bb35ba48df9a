// Plain stand-in of the Godot API for building and running the client without the engine:
// Control. Anchors and offsets give the rectangle inside the parent (as Godot computes it, grown
// to the combined minimum size); containers place their children once a frame
// (Viewport.UpdateLayout); GUI input, focus and drag and drop go through the Viewport. Theme
// overrides are kept; look-ups fall back to the default theme's style boxes and font size.
namespace Godot;

public class Control : CanvasItem
{
    internal const long NotificationResized = 40;
    public const long NotificationMouseEnter = 41;
    public const long NotificationMouseExit = 42;
    internal const long NotificationFocusEnter = 43;
    internal const long NotificationFocusExit = 44;

    [Flags]
    public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    public enum FocusModeEnum : long { None = 0, Click = 1, All = 2 }

    public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }

    public enum LayoutPreset : long
    {
        TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5, CenterRight = 6,
        CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11, BottomWide = 12, VcenterWide = 13,
        HcenterWide = 14, FullRect = 15,
    }

    public enum LayoutPresetMode : long { Minsize = 0, KeepWidth = 1, KeepHeight = 2, KeepSize = 3 }

    public enum GrowDirection : long { Begin = 0, End = 1, Both = 2 }

    public enum CursorShape : long
    {
        Arrow = 0, Ibeam = 1, PointingHand = 2, Cross = 3, Wait = 4, Busy = 5, Drag = 6, CanDrop = 7, Forbidden = 8,
        Vsize = 9, Hsize = 10, Bdiagsize = 11, Fdiagsize = 12, Move = 13, Vsplit = 14, Hsplit = 15, Help = 16,
    }

    public class MethodName
    {
        public static readonly StringName ResetSize = "reset_size";
    }

    public delegate void GuiInputEventHandler(InputEvent @event);

    /// <summary>Emitted when the control receives a GUI input event (before _GuiInput).</summary>
    public event GuiInputEventHandler? GuiInput;
    public event Action? MouseEntered;
    public event Action? MouseExited;
    public event Action? FocusExited;

    // Sides: 0 left, 1 top, 2 right, 3 bottom (as Godot's Side).
    private readonly float[] _anchor = new float[4];
    private readonly float[] _offset = new float[4];
    private Vector2 _posCache;
    private Vector2 _sizeCache;
    private Vector2 _customMinimumSize;
    private FocusModeEnum _focusMode;
    private readonly Dictionary<string, Color> _colorOverrides = new();
    private readonly Dictionary<string, int> _constantOverrides = new();
    private readonly Dictionary<string, Font> _fontOverrides = new();
    private readonly Dictionary<string, int> _fontSizeOverrides = new();
    private readonly Dictionary<string, StyleBox> _styleboxOverrides = new();
    private int _minCacheStamp = -1;
    private Vector2 _minCache;

    public Control() { }

    public float AnchorLeft { get => _anchor[0]; set => SetAnchor(0, value); }
    public float AnchorTop { get => _anchor[1]; set => SetAnchor(1, value); }
    public float AnchorRight { get => _anchor[2]; set => SetAnchor(2, value); }
    public float AnchorBottom { get => _anchor[3]; set => SetAnchor(3, value); }

    public float OffsetLeft { get => _offset[0]; set => SetOffset(0, value); }
    public float OffsetTop { get => _offset[1]; set => SetOffset(1, value); }
    public float OffsetRight { get => _offset[2]; set => SetOffset(2, value); }
    public float OffsetBottom { get => _offset[3]; set => SetOffset(3, value); }

    /// <summary>Position relative to the parent control (the top-left of the rectangle).</summary>
    public Vector2 Position
    {
        get => _posCache;
        set { ComputeOffsets(new Rect2(value, _sizeCache)); SizeChanged(); }
    }

    public Vector2 Size
    {
        get => _sizeCache;
        set => SetSize(value);
    }

    public Vector2 GlobalPosition
    {
        get => GetGlobalTransform().Origin;
        set => Position = GetParentItem() is { } p ? p.GetGlobalTransform().AffineInverse() * value : value;
    }

    public Vector2 CustomMinimumSize
    {
        get => _customMinimumSize;
        set { _customMinimumSize = value; MinimumSizeChanged(); }
    }

    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;

    public MouseFilterEnum MouseFilter { get; set; }

    public FocusModeEnum FocusMode
    {
        get => _focusMode;
        set
        {
            if (_focusMode == value) return;
            if (value == FocusModeEnum.None && HasFocus()) ReleaseFocus();
            _focusMode = value;
        }
    }

    public bool ClipContents { get; set; }

    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;

    internal GrowDirection GrowVertical { get; set; } = GrowDirection.End;

    public string TooltipText { get; set; } = "";

    public CursorShape MouseDefaultCursorShape { get; set; }

    public virtual void _GuiInput(InputEvent @event) { }
    public virtual Variant _GetDragData(Vector2 atPosition) => default;
    public virtual bool _CanDropData(Vector2 atPosition, Variant data) => false;
    public virtual void _DropData(Vector2 atPosition, Variant data) { }
    public virtual string _GetTooltip(Vector2 atPosition) => TooltipText;

    public Vector2 GetCombinedMinimumSize()
    {
        if (_minCacheStamp == Viewport.LayoutStamp && Viewport.LayoutStamp != 0) return _minCache;
        var min = GetMinimumSize();
        var res = new Vector2(Math.Max(min.X, _customMinimumSize.X), Math.Max(min.Y, _customMinimumSize.Y));
        _minCache = res;
        _minCacheStamp = Viewport.LayoutStamp;
        return res;
    }

    public Rect2 GetRect() => new(_posCache, _sizeCache);

    public Rect2 GetGlobalRect()
    {
        var xform = GetGlobalTransform();
        return new Rect2(xform.Origin, xform.Scale * _sizeCache);
    }

    public Vector2 GetScreenPosition() => GetGlobalTransformWithCanvas().Origin;

    public void ResetSize() => SetSize(Vector2.Zero);

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        var (l, t, r, b) = PresetAnchors(preset);
        SetAnchor(0, l, keepOffsets);
        SetAnchor(1, t, keepOffsets);
        SetAnchor(2, r, keepOffsets);
        SetAnchor(3, b, keepOffsets);
    }

    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        SetAnchorsPreset(preset);
        SetOffsetsPreset(preset, resizeMode, margin);
    }

    public void AcceptEvent()
    {
        if (IsInsideTree()) GetViewport().GuiAcceptEvent();
    }

    public void GrabFocus()
    {
        if (!IsInsideTree()) return;
        if (_focusMode == FocusModeEnum.None)
        {
            GD.PushWarning("This control can't grab focus. Use set_focus_mode() and set_focus_behavior_recursive() to allow a control to get focus.");
            return;
        }
        GetViewport().GuiGrabFocus(this);
    }

    public bool HasFocus() => IsInsideTree() && GetViewport().GuiGetFocusOwner() == this;

    public void ReleaseFocus()
    {
        if (HasFocus()) GetViewport().GuiRemoveFocus();
    }

    public void ForceDrag(Variant data, Control preview)
    {
        if (IsInsideTree()) GetViewport().GuiForceDrag(this, data, preview);
    }

    public void SetDragPreview(Control control)
    {
        if (IsInsideTree()) GetViewport().GuiSetDragPreview(this, control);
    }

    public void AddThemeColorOverride(StringName name, Color color) => _colorOverrides[name] = color;
    public void AddThemeConstantOverride(StringName name, int constant) { _constantOverrides[name] = constant; MinimumSizeChanged(); }
    public void AddThemeFontOverride(StringName name, Font font) { _fontOverrides[name] = font; MinimumSizeChanged(); }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { _fontSizeOverrides[name] = fontSize; MinimumSizeChanged(); }
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { _styleboxOverrides[name] = stylebox; MinimumSizeChanged(); }
    public void RemoveThemeColorOverride(StringName name) => _colorOverrides.Remove(name);

    /// <summary>The override of that name, else the default theme's box for the type (or this control's class chain).</summary>
    public StyleBox GetThemeStylebox(StringName name, StringName? themeType = null)
    {
        // Only this control's own overrides and the default theme are searched here. Godot also
        // consults any theme set on the control or on its ancestors and the project theme, and
        // that search plays no part in this stub.
        if ((themeType == null || themeType.IsEmpty || themeType == ClassName()) && _styleboxOverrides.TryGetValue(name, out var own)) return own;
        var theme = ThemeDB.GetDefaultTheme();
        IEnumerable<string> types = themeType == null || themeType.IsEmpty ? ThemeTypes() : new[] { (string)themeType };
        foreach (var t in types)
            if (theme.HasStylebox(name, t)) return theme.GetStylebox(name, t);
        // A style box named neither in this control's overrides nor in the default theme gives
        // null in this stub, where Godot returns its fallback style box instead, so callers here
        // have to allow for null.
        return null!;
    }

    // ---- internals: theme look-ups used by the layout ----


    private IEnumerable<string> ThemeTypes()
    {
        for (var t = GetType(); t != null && t != typeof(CanvasItem); t = t.BaseType)
            if (t.Assembly == typeof(Control).Assembly) yield return t.Name;
    }

    internal int ThemeConstant(string name, int fallback) => _constantOverrides.TryGetValue(name, out var v) ? v : fallback;

    internal int ThemeFontSize(string name = "font_size")
    {
        if (_fontSizeOverrides.TryGetValue(name, out var v)) return v;
        var theme = ThemeDB.GetDefaultTheme();
        return theme.DefaultFontSize > 0 ? theme.DefaultFontSize : 16;
    }

    internal Font ThemeFont(string name = "font")
    {
        if (_fontOverrides.TryGetValue(name, out var f)) return f;
        return ThemeDB.GetDefaultTheme().DefaultFont ?? ThemeDB.FallbackFont;
    }

    /// <summary>Size of a (possibly multi-line) text in this control's font and size.</summary>
    internal Vector2 TextSize(string text, string fontName = "font", string sizeName = "font_size")
    {
        var font = ThemeFont(fontName);
        int size = ThemeFontSize(sizeName);
        float w = 0;
        var lines = text.Split('\n');
        foreach (var line in lines) w = Math.Max(w, font.GetStringSize(line, fontSize: size).X);
        return new Vector2(w, lines.Length * font.GetHeight(size));
    }

    /// <summary>Number of lines the text takes when word-wrapped to the width.</summary>
    internal int WrappedLines(string text, float width, string fontName = "font", string sizeName = "font_size")
    {
        var font = ThemeFont(fontName);
        int size = ThemeFontSize(sizeName);
        int lines = 0;
        foreach (var para in text.Split('\n'))
        {
            lines++;
            float x = 0;
            foreach (var word in para.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                float w = font.GetStringSize(word, fontSize: size).X, space = font.GetStringSize(" ", fontSize: size).X;
                if (x > 0 && x + space + w > width) { lines++; x = w; }
                else x += (x > 0 ? space : 0) + w;
            }
        }
        return lines;
    }

    internal Vector2 StyleMinSize(string name) => GetThemeStylebox(name) is { } sb ? sb.GetMinimumSize() : Vector2.Zero;

    internal Vector2 StyleOffset(string name)
    {
        if (GetThemeStylebox(name) is not { } sb) return Vector2.Zero;
        float l = sb.ContentMarginLeft >= 0 ? sb.ContentMarginLeft : sb is StyleBoxFlat f ? f.BorderWidthLeft : 0;
        float t = sb.ContentMarginTop >= 0 ? sb.ContentMarginTop : sb is StyleBoxFlat g ? g.BorderWidthTop : 0;
        return new Vector2(l, t);
    }

    // ---- internals: layout ----

    /// <summary>The control's own minimum size (Godot's get_minimum_size); 0 for a plain control.</summary>
    internal virtual Vector2 GetMinimumSize() => Vector2.Zero;

    /// <summary>Godot's update_minimum_size: the control may need to grow; containers re-sort each frame.</summary>
    internal void MinimumSizeChanged()
    {
        _minCacheStamp = -1;
        if (IsInsideTree()) SizeChanged();
    }

    /// <summary>
    /// The local transform is only a translation by the position in this stub. Godot's Control also
    /// applies its rotation, scale and pivot offset.
    /// </summary>
    internal override Transform2D GetTransform() => new(new Vector2(1, 0), new Vector2(0, 1), _posCache);

    private Rect2 GetParentAnchorableRect()
    {
        if (!IsInsideTree()) return new Rect2();
        if (GetParentItem() is { } parent) return parent is Control c ? new Rect2(Vector2.Zero, c._sizeCache) : new Rect2();
        return GetViewport().GetVisibleRect();
    }

    private void SetAnchor(int side, float anchor, bool keepOffset = true, bool pushOppositeAnchor = true)
    {
        var parentRect = GetParentAnchorableRect();
        float range = side % 2 == 0 ? parentRect.Size.X : parentRect.Size.Y;
        int opposite = (side + 2) % 4;
        float previousPos = _offset[side] + _anchor[side] * range;
        float previousOppositePos = _offset[opposite] + _anchor[opposite] * range;
        _anchor[side] = anchor;
        if ((side < 2 && _anchor[side] > _anchor[opposite]) || (side >= 2 && _anchor[side] < _anchor[opposite]))
        {
            if (pushOppositeAnchor) _anchor[opposite] = _anchor[side];
            else _anchor[side] = _anchor[opposite];
        }
        if (!keepOffset)
        {
            _offset[side] = previousPos - _anchor[side] * range;
            if (pushOppositeAnchor) _offset[opposite] = previousOppositePos - _anchor[opposite] * range;
        }
        if (IsInsideTree()) SizeChanged();
    }

    private void SetOffset(int side, float value)
    {
        _offset[side] = value;
        SizeChanged();
    }

    private void SetSize(Vector2 size)
    {
        var min = GetCombinedMinimumSize();
        size = new Vector2(Math.Max(size.X, min.X), Math.Max(size.Y, min.Y));
        ComputeOffsets(new Rect2(_posCache, size));
        SizeChanged();
    }

    /// <summary>Places the control at the rectangle (Godot's set_rect), as containers do with their children.</summary>
    internal void SetRect(Rect2 rect)
    {
        for (int i = 0; i < 4; i++) _anchor[i] = 0;
        ComputeOffsets(rect);
        SizeChanged();
    }

    private void ComputeOffsets(Rect2 rect)
    {
        var parent = GetParentAnchorableRect().Size;
        _offset[0] = rect.Position.X - _anchor[0] * parent.X;
        _offset[1] = rect.Position.Y - _anchor[1] * parent.Y;
        _offset[2] = rect.Position.X + rect.Size.X - _anchor[2] * parent.X;
        _offset[3] = rect.Position.Y + rect.Size.Y - _anchor[3] * parent.Y;
    }

    private static (float, float, float, float) PresetAnchors(LayoutPreset p)
    {
        float left = p switch
        {
            LayoutPreset.CenterTop or LayoutPreset.CenterBottom or LayoutPreset.Center or LayoutPreset.VcenterWide => 0.5f,
            LayoutPreset.TopRight or LayoutPreset.BottomRight or LayoutPreset.CenterRight or LayoutPreset.RightWide => 1,
            _ => 0,
        };
        float top = p switch
        {
            LayoutPreset.CenterLeft or LayoutPreset.CenterRight or LayoutPreset.Center or LayoutPreset.HcenterWide => 0.5f,
            LayoutPreset.BottomLeft or LayoutPreset.BottomRight or LayoutPreset.CenterBottom or LayoutPreset.BottomWide => 1,
            _ => 0,
        };
        float right = p switch
        {
            LayoutPreset.TopLeft or LayoutPreset.BottomLeft or LayoutPreset.CenterLeft or LayoutPreset.LeftWide => 0,
            LayoutPreset.CenterTop or LayoutPreset.CenterBottom or LayoutPreset.Center or LayoutPreset.VcenterWide => 0.5f,
            _ => 1,
        };
        float bottom = p switch
        {
            LayoutPreset.TopLeft or LayoutPreset.TopRight or LayoutPreset.CenterTop or LayoutPreset.TopWide => 0,
            LayoutPreset.CenterLeft or LayoutPreset.CenterRight or LayoutPreset.Center or LayoutPreset.HcenterWide => 0.5f,
            _ => 1,
        };
        return (left, top, right, bottom);
    }

    private void SetOffsetsPreset(LayoutPreset preset, LayoutPresetMode mode, int margin)
    {
        var newSize = _sizeCache;
        var min = GetCombinedMinimumSize();
        if (mode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepHeight) newSize.X = min.X;
        if (mode is LayoutPresetMode.Minsize or LayoutPresetMode.KeepWidth) newSize.Y = min.Y;
        var parent = GetParentAnchorableRect();
        var (l, t, r, b) = PresetAnchors(preset);
        _offset[0] = Edge(l, 0, parent.Size.X, parent.Position.X, newSize.X, margin, true);
        _offset[1] = Edge(t, 1, parent.Size.Y, parent.Position.Y, newSize.Y, margin, true);
        _offset[2] = Edge(r, 2, parent.Size.X, parent.Position.X, newSize.X, margin, false);
        _offset[3] = Edge(b, 3, parent.Size.Y, parent.Position.Y, newSize.Y, margin, false);
        SizeChanged();

        // An edge's offset, by where the preset puts that side of the parent (0, 0.5 or 1).
        float Edge(float at, int side, float parentSize, float parentPos, float size, int m, bool begin)
        {
            float anchor = _anchor[side];
            if (at == 0.5f) return parentSize * (0.5f - anchor) + (begin ? -size / 2 : size / 2) + parentPos;
            if (begin) return at == 0 ? parentSize * -anchor + m + parentPos : parentSize * (1 - anchor) - size - m + parentPos;
            return at == 0 ? parentSize * -anchor + size + m + parentPos : parentSize * (1 - anchor) - m + parentPos;
        }
    }

    /// <summary>Godot's _size_changed: the rectangle from anchors and offsets, grown to the minimum size.</summary>
    internal void SizeChanged()
    {
        var parentRect = GetParentAnchorableRect();
        var edge = new float[4];
        for (int i = 0; i < 4; i++) edge[i] = _offset[i] + _anchor[i] * (i % 2 == 0 ? parentRect.Size.X : parentRect.Size.Y);
        var pos = new Vector2(edge[0], edge[1]);
        var size = new Vector2(edge[2], edge[3]) - pos;
        var min = GetCombinedMinimumSize();
        if (min.X > size.X)
        {
            if (GrowHorizontal == GrowDirection.Begin) pos.X += size.X - min.X;
            else if (GrowHorizontal == GrowDirection.Both) pos.X += 0.5f * (size.X - min.X);
            size.X = min.X;
        }
        if (min.Y > size.Y)
        {
            if (GrowVertical == GrowDirection.Begin) pos.Y += size.Y - min.Y;
            else if (GrowVertical == GrowDirection.Both) pos.Y += 0.5f * (size.Y - min.Y);
            size.Y = min.Y;
        }
        bool sizeChanged = size != _sizeCache;
        _posCache = pos;
        _sizeCache = size;
        if (!sizeChanged || !IsInsideTree()) return;
        Notification((int)NotificationResized);
        if (this is Container) return;
        foreach (var c in Children)
            if (c is Control { TopLevel: false } child) child.SizeChanged();
    }

    /// <summary>One layout pass over this control's subtree: own rectangle, container sorting, children.</summary>
    internal void LayoutPass()
    {
        if (!Visible) return;
        SizeChanged();
        if (this is Container container) container.SortChildren();
        foreach (var c in Children.ToArray())
            if (c is Control { TopLevel: false } child) child.LayoutPass();
    }

    /// <summary>Godot's has_point: the local rectangle.</summary>
    internal virtual bool HasPoint(Vector2 point) => new Rect2(Vector2.Zero, _sizeCache).HasPoint(point);

    /// <summary>Godot's _call_gui_input: the GuiInput event, the script's _GuiInput, then the control's own handling.</summary>
    internal void CallGuiInput(InputEvent ev)
    {
        GuiInput?.Invoke(ev);
        if (!IsInsideTree() || GetViewport().IsInputHandled()) return;
        _GuiInput(ev);
        if (!IsInsideTree() || GetViewport().IsInputHandled()) return;
        OnGuiInput(ev);
    }

    /// <summary>The control's built-in input handling (a button's press, a line edit's Enter, ...).</summary>
    internal virtual void OnGuiInput(InputEvent ev) { }

    internal override void OnNotification(int what)
    {
        base.OnNotification(what);
        switch (what)
        {
            case NotificationPostEnterTree: SizeChanged(); break;
            case (int)NotificationExitTree: GetViewport()?.GuiRemoveControl(this); break;
            case (int)NotificationMouseEnter: MouseEntered?.Invoke(); break;
            case (int)NotificationMouseExit: MouseExited?.Invoke(); break;
            case (int)NotificationFocusExit: FocusExited?.Invoke(); break;
        }
    }

    internal override void OnVisibilityChanged()
    {
        if (!IsVisibleInTree()) GetViewport()?.GuiHideControl(this);
    }

    internal override void TopLevelChanged()
    {
        if (IsInsideTree()) SizeChanged();
    }
}
