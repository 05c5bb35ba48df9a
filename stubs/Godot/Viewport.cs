// Plain stand-in of the Godot API for building and running the client without the engine:
// Viewport and Window. PushInput dispatches an event as Godot does: open popups first, then
// _Input of every node (last in tree order first), then the GUI (the control under the mouse or
// the focused control, passed up to parents while their mouse filter lets it), then
// _UnhandledInput and _UnhandledKeyInput. Also hit-testing, focus, mouse-over, drag and drop, the
// camera's canvas transform and the once-a-frame layout of the controls.
namespace Godot;

public class Viewport : Node
{
    /// <summary>Non-zero during a layout pass: controls cache their minimum size for that pass.</summary>
    internal static int LayoutStamp;
    private static int _nextStamp;

    internal Camera2D? CurrentCamera;
    internal readonly List<Popup> OpenPopups = new();
    private bool _inputHandled;
    private bool _keyEventAccepted;
    private Control? _mouseFocus;
    private MouseButtonMask _mouseFocusMask;
    private Control? _keyFocus;
    private Control? _mouseOver;
    private readonly List<Control> _mouseOverHierarchy = new();
    private bool _dragging;
    private bool _dragAttempted;
    private bool _dragSuccessful;
    private Vector2 _dragAccum;
    private Variant _dragData;
    private Control? _dragPreview;
    private Control? _dragMouseOver;
    private Vector2 _dragMouseOverPos;
    private Vector2 _lastMousePos;

    /// <summary>Size of the area the viewport shows.</summary>
    internal virtual Vector2I ViewSize => Vector2I.Zero;

    public Rect2 GetVisibleRect() => new(Vector2.Zero, new Vector2(ViewSize.X, ViewSize.Y));

    /// <summary>The canvas transform of the current Camera2D (identity without one).</summary>
    public Transform2D GetCanvasTransform()
    {
        var cam = CurrentCamera;
        if (cam == null || !cam.IsInsideTree()) return Transform2D.Identity;
        return cam.CanvasTransform(GetVisibleRect().Size);
    }

    /// <summary>The window shows the viewport one to one.</summary>
    public Transform2D GetScreenTransform() => Transform2D.Identity;

    /// <summary>
    /// Every viewport, popups included, gives the same position from Input here, unlike Godot,
    /// where each viewport gives the mouse position in its own coordinates.
    /// </summary>
    public Vector2 GetMousePosition() => Input.MousePosition;

    public void WarpMouse(Vector2 position) => Input.WarpMouse(position);

    /// <summary>A blank texture of the viewport's size (nothing is rendered).</summary>
    public ViewportTexture GetTexture() => new(() => ViewSize);

    public Control GuiGetFocusOwner() => _keyFocus!;

    public bool GuiIsDragSuccessful() => _dragSuccessful;

    public void SetInputAsHandled() => _inputHandled = true;

    internal bool IsInputHandled() => _inputHandled;

    /// <summary>Dispatches the event through this viewport (see the file comment).</summary>
    public void PushInput(InputEvent @event, bool inLocalCoords = false)
    {
        // inLocalCoords is ignored and the event's positions are used as given, unlike Godot,
        // which first converts them into the viewport's coordinates when it is false.
        var ev = @event;
        _inputHandled = false;
        if (ForwardToPopups(ev)) { _inputHandled = true; return; }
        if (ev is InputEventMouse me)
        {
            _lastMousePos = me.Position;
            UpdateMouseOver(me.Position);
        }
        var nodes = InputNodes();
        for (int i = nodes.Count - 1; i >= 0 && !_inputHandled; i--)
            if (nodes[i].IsInsideTree() && nodes[i].CanProcess()) nodes[i]._Input(ev);
        if (!_inputHandled) GuiInputEvent(ev);
        // _UnhandledInput runs before _UnhandledKeyInput here and there is no _ShortcutInput step,
        // unlike Godot, which after the GUI calls _shortcut_input, then _unhandled_key_input, then
        // _unhandled_input.
        for (int i = nodes.Count - 1; i >= 0 && !_inputHandled; i--)
            if (nodes[i].IsInsideTree() && nodes[i].CanProcess()) nodes[i]._UnhandledInput(ev);
        if (ev is InputEventKey)
            for (int i = nodes.Count - 1; i >= 0 && !_inputHandled; i--)
                if (nodes[i].IsInsideTree() && nodes[i].CanProcess()) nodes[i]._UnhandledKeyInput(ev);
    }

    /// <summary>The nodes of this viewport in tree order (not those of other viewports inside it).</summary>
    private List<Node> InputNodes()
    {
        var res = new List<Node>();
        Collect(this);
        return res;

        void Collect(Node n)
        {
            res.Add(n);
            foreach (var c in n.Children)
                if (c is not Viewport) Collect(c);
        }
    }

    // ---- layout ----

    /// <summary>Lays out every control of the viewport: rectangles from anchors, containers sorted.</summary>
    internal void UpdateLayout()
    {
        LayoutStamp = ++_nextStamp == 0 ? ++_nextStamp : _nextStamp;
        try
        {
            foreach (var root in GuiRoots()) root.LayoutPass();
        }
        finally { LayoutStamp = 0; }
    }

    /// <summary>
    /// The controls that start a GUI branch (parent not a control, or top-level), in Godot's input
    /// order reversed: by canvas layer, then tree order.
    /// </summary>
    private List<Control> GuiRoots()
    {
        var res = new List<(int Layer, int Order, Control C)>();
        int order = 0;
        Collect(this, 0);
        return res.OrderBy(r => r.Layer).ThenBy(r => r.Order).Select(r => r.C).ToList();

        void Collect(Node n, int layer)
        {
            // Every CanvasLayer counts as layer 1 whatever its layer number, and nodes outside one
            // as layer 0, unlike Godot, which sorts by the layer's own number, so a layer below
            // the default one (a negative number) ends up above the root controls here.
            if (n is CanvasLayer) layer = 1;
            if (n is Control c && (c.TopLevel || c.GetParent() is not Control)) res.Add((layer, order, c));
            order++;
            foreach (var ch in n.Children)
                if (ch is not Viewport) Collect(ch, layer);
        }
    }

    // ---- GUI ----

    /// <summary>The control a click at the point reaches (Godot's gui_find_control).</summary>
    internal Control? GuiFindControl(Vector2 point)
    {
        var roots = GuiRoots();
        for (int i = roots.Count - 1; i >= 0; i--)
        {
            var sw = roots[i];
            if (!sw.IsVisibleInTree()) continue;
            var xform = sw.GetParentItem() is { } pci ? pci.GetGlobalTransformWithCanvas() : sw.GetCanvasTransform();
            var ret = FindControlAtPos(sw, point, xform);
            if (ret != null) return ret;
        }
        return null;
    }

    private Control? FindControlAtPos(Control control, Vector2 global, Transform2D xform)
    {
        if (!control.Visible) return null;
        var matrix = xform * control.GetTransform();
        if (control.ClipContents && !control.HasPoint(matrix.AffineInverse() * global)) return null;
        var children = control.Children;
        for (int i = children.Count - 1; i >= 0; i--)
        {
            if (children[i] is not Control { TopLevel: false } c) continue;
            var ret = FindControlAtPos(c, global, matrix);
            if (ret != null) return ret;
        }
        if (control.MouseFilter == Control.MouseFilterEnum.Ignore) return null;
        if (!control.HasPoint(matrix.AffineInverse() * global)) return null;
        if (_dragPreview != null && (control == _dragPreview || _dragPreview.IsAncestorOf(control))) return null;
        return control;
    }

    private void GuiInputEvent(InputEvent ev)
    {
        switch (ev)
        {
            case InputEventMouseButton mb: GuiMouseButton(mb); break;
            case InputEventMouseMotion mm: GuiMouseMotion(mm); break;
            case InputEventKey:
                if (_keyFocus != null && !_keyFocus.IsVisibleInTree()) _keyFocus.ReleaseFocus();
                if (_keyFocus != null)
                {
                    _keyEventAccepted = false;
                    if (_keyFocus.CanProcess()) _keyFocus.CallGuiInput(ev);
                    if (_keyEventAccepted) SetInputAsHandled();
                }
                break;
        }
    }

    private void GuiMouseButton(InputEventMouseButton mb)
    {
        _keyEventAccepted = false;
        var mpos = mb.Position;
        var mask = ButtonToMask(mb.ButtonIndex);
        if (mb.Pressed)
        {
            if (_mouseFocusMask == 0)
            {
                _mouseFocus = GuiFindControl(mpos);
                if (_mouseFocus == null) return;
                _mouseFocusMask |= mask;
                if (mb.ButtonIndex == MouseButton.Left) { _dragAccum = Vector2.Zero; _dragAttempted = false; }
            }
            else _mouseFocusMask |= mask;
            var focus = _mouseFocus;
            if (focus == null) return;
            var local = Local(mb, focus);
            if (focus.FocusMode != Control.FocusModeEnum.None && focus != _keyFocus && mb.ButtonIndex is MouseButton.Left or MouseButton.Right)
                focus.GrabFocus();
            if (focus.CanProcess() && GuiCallInput(focus, local)) SetInputAsHandled();
            if (_dragging && mb.ButtonIndex == MouseButton.Left) PerformDrop(_mouseFocus, local.Position);
        }
        else
        {
            if (_dragging && mb.ButtonIndex == MouseButton.Left) PerformDrop(_dragMouseOver, _dragMouseOverPos);
            _mouseFocusMask &= ~mask;
            var focus = _mouseFocus;
            if (focus == null) return;
            var local = Local(mb, focus);
            if (_mouseFocusMask == 0) _mouseFocus = null;
            if (focus.CanProcess() && GuiCallInput(focus, local)) SetInputAsHandled();
        }
    }

    private void GuiMouseMotion(InputEventMouseMotion mm)
    {
        _keyEventAccepted = false;
        var mpos = mm.Position;
        if (!_dragAttempted && _mouseFocus != null && (mm.ButtonMask & MouseButtonMask.Left) != 0)
        {
            _dragAccum += mm.Relative;
            if (_dragAccum.Length() > 10)
            {
                for (CanvasItem? ci = _mouseFocus; ci != null; ci = ci.GetParentItem())
                {
                    if (ci is Control control)
                    {
                        _dragging = true;
                        _dragData = control._GetDragData(control.GetGlobalTransformWithCanvas().AffineInverse() * (mpos - _dragAccum));
                        if (_dragData.VariantType != Variant.Type.Nil)
                        {
                            _mouseFocus = null;
                            _mouseFocusMask = 0;
                            break;
                        }
                        if (_dragPreview != null)
                        {
                            GD.PushError("Don't set a drag preview and return null data. Preview was deleted and drag request ignored.");
                            _dragPreview.FreeNow();
                            _dragPreview = null;
                        }
                        _dragging = false;
                        if (control.MouseFilter == Control.MouseFilterEnum.Stop) break;
                    }
                    if (ci.TopLevel) break;
                }
                _dragAttempted = true;
                if (_dragging) PropagateDragNotification(Node.NotificationDragBegin);
            }
        }
        // No tooltip is started and no cursor shape is set from the control under the mouse,
        // unlike Godot's handling of mouse motion, which does both.
        var over = _mouseFocus ?? GuiFindControl(mpos);
        if (over != null && over.CanProcess()) GuiCallInput(over, Local(mm, over));
        if (_dragging)
        {
            if (_dragPreview != null) _dragPreview.Position = mpos;
            _dragMouseOver = GuiFindControl(mpos);
            _dragMouseOverPos = _dragMouseOver != null ? _dragMouseOver.GetGlobalTransformWithCanvas().AffineInverse() * mpos : Vector2.Zero;
        }
    }

    /// <summary>Godot's _gui_call_input: the event goes to the control, then up its parents while not stopped.</summary>
    private bool GuiCallInput(Control control, InputEvent ev)
    {
        bool isPointer = ev is InputEventMouseButton or InputEventMouseMotion;
        bool isScroll = ev is InputEventMouseButton { ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown };
        for (CanvasItem? ci = control; ci != null; ci = ci.GetParentItem())
        {
            if (ci is Control c)
            {
                if (c.MouseFilter != Control.MouseFilterEnum.Ignore) c.CallGuiInput(ev);
                if (!c.IsInsideTree() || c.TopLevel) break;
                if (_keyEventAccepted) return true;
                if (isPointer && c.MouseFilter == Control.MouseFilterEnum.Stop && !isScroll) return true;
            }
            if (_inputHandled) break;
            ev = ev.XformedBy(ci.GetTransform());
        }
        return false;
    }

    private static InputEventMouse Local(InputEventMouse ev, Control c)
    {
        var copy = (InputEventMouse)ev.XformedBy(Transform2D.Identity);
        copy.GlobalPosition = ev.Position;
        copy.Position = c.GetGlobalTransformWithCanvas().AffineInverse() * ev.Position;
        return copy;
    }

    private static MouseButtonMask ButtonToMask(MouseButton b) => b == MouseButton.None ? 0 : (MouseButtonMask)(1 << ((int)b - 1));

    /// <summary>Godot's _update_mouse_over: enter and exit notifications along the hovered chain.</summary>
    private void UpdateMouseOver(Vector2 pos)
    {
        var over = GuiFindControl(pos);
        if (over == _mouseOver && (over != null || _mouseOverHierarchy.Count == 0)) return;
        Control? common = null;
        var overAncestors = new List<Control>();
        for (CanvasItem? ci = over; ci != null; ci = ci.GetParentItem())
        {
            if (ci is Control c)
            {
                if (c.MouseFilter != Control.MouseFilterEnum.Ignore)
                {
                    if (_mouseOverHierarchy.Contains(c)) { common = c; break; }
                    overAncestors.Add(c);
                }
                if (c.MouseFilter == Control.MouseFilterEnum.Stop) break;
            }
            if (ci.TopLevel) break;
        }
        DropMouseOver(common);
        if (over == null) return;
        _mouseOver = over;
        for (int i = overAncestors.Count - 1; i >= 0; i--)
        {
            _mouseOverHierarchy.Add(overAncestors[i]);
            overAncestors[i].Notification((int)Control.NotificationMouseEnter);
        }
    }

    private void DropMouseOver(Control? commonAncestor = null)
    {
        _mouseOver = null;
        for (int i = _mouseOverHierarchy.Count - 1; i >= 0; i--)
        {
            var c = _mouseOverHierarchy[i];
            if (c == commonAncestor) break;
            _mouseOverHierarchy.RemoveAt(i);
            if (GodotObject.IsInstanceValid(c)) c.Notification((int)Control.NotificationMouseExit);
        }
    }

    internal void GuiAcceptEvent()
    {
        _keyEventAccepted = true;
        if (IsInsideTree()) SetInputAsHandled();
    }

    internal void GuiGrabFocus(Control control)
    {
        if (_keyFocus == control) return;
        GuiRemoveFocus();
        _keyFocus = control;
        control.Notification((int)Control.NotificationFocusEnter);
    }

    internal void GuiRemoveFocus()
    {
        var f = _keyFocus;
        if (f == null) return;
        _keyFocus = null;
        f.Notification((int)Control.NotificationFocusExit);
    }

    /// <summary>A control left the tree: it holds no focus, hover or drag any more.</summary>
    internal void GuiRemoveControl(Control control)
    {
        if (_mouseFocus == control) { _mouseFocus = null; _mouseFocusMask = 0; }
        if (_keyFocus == control) _keyFocus = null;
        if (_mouseOver == control || _mouseOverHierarchy.Contains(control)) DropMouseOver();
        if (_dragMouseOver == control) _dragMouseOver = null;
    }

    /// <summary>A control was hidden: as removal, but focus is released with its notification.</summary>
    internal void GuiHideControl(Control control)
    {
        if (_keyFocus == control) control.ReleaseFocus();
        GuiRemoveControl(control);
    }

    internal void GuiForceDrag(Control source, Variant data, Control? preview)
    {
        _dragging = true;
        _dragData = data;
        _mouseFocus = null;
        _mouseFocusMask = 0;
        if (preview != null) GuiSetDragPreview(source, preview);
        PropagateDragNotification(Node.NotificationDragBegin);
    }

    internal void GuiSetDragPreview(Control source, Control preview)
    {
        if (!_dragging) { GD.PushError("Drag preview must be set during drag."); return; }
        // A preview that is already in the tree or has a parent is skipped without an error here,
        // unlike Godot, which reports both cases as errors.
        if (preview.IsInsideTree() || preview.GetParent() != null) return;
        _dragPreview?.FreeNow();
        preview.TopLevel = true;
        preview.Position = _lastMousePos;
        Control root = source;
        while (!root.TopLevel && root.GetParent() is Control p) root = p;
        root.AddChild(preview);
        _dragPreview = preview;
    }

    private void PerformDrop(Control? target, Vector2 pos)
    {
        bool dropped = false;
        if (target != null)
        {
            dropped = GuiDrop(target, pos);
            if (dropped) SetInputAsHandled();
        }
        _dragSuccessful = dropped;
        _dragPreview?.FreeNow();
        _dragPreview = null;
        _dragData = default;
        _dragging = false;
        _dragMouseOver = null;
        PropagateDragNotification(Node.NotificationDragEnd);
    }

    private bool GuiDrop(Control at, Vector2 pos)
    {
        for (CanvasItem? ci = at; ci != null; ci = ci.GetParentItem())
        {
            if (ci is Control control)
            {
                if (control._CanDropData(pos, _dragData))
                {
                    control._DropData(pos, _dragData);
                    return true;
                }
                if (control.MouseFilter == Control.MouseFilterEnum.Stop) break;
            }
            pos = ci.GetTransform() * pos;
            if (ci.TopLevel) break;
        }
        return false;
    }

    private void PropagateDragNotification(long what)
    {
        var nodes = new List<Node>();
        GetTree()?.Root.CollectTree(nodes);
        foreach (var n in nodes) n.Notification((int)what);
    }

    // ---- popups (embedded windows) ----

    /// <summary>
    /// Open popups see the event first: one under the mouse takes a mouse event; a press elsewhere
    /// closes them and goes on to the viewport; keys go to the last opened popup.
    /// </summary>
    private bool ForwardToPopups(InputEvent ev)
    {
        OpenPopups.RemoveAll(p => !p.Visible || !p.IsInsideTree());
        if (OpenPopups.Count == 0) return false;
        if (ev is InputEventKey)
        {
            OpenPopups[^1].PopupInput(ev);
            return true;
        }
        if (ev is not InputEventMouse me) return false;
        for (int i = OpenPopups.Count - 1; i >= 0; i--)
        {
            var p = OpenPopups[i];
            var rect = new Rect2(new Vector2(p.Position.X, p.Position.Y), new Vector2(p.Size.X, p.Size.Y));
            if (!rect.HasPoint(me.Position)) continue;
            var local = (InputEventMouse)me.XformedBy(Transform2D.Identity);
            local.Position = me.Position - rect.Position;
            p.PopupInput(local);
            return true;
        }
        if (ev is InputEventMouseButton { Pressed: true })
            foreach (var p in OpenPopups.ToArray()) p.CloseDeferred();
        return false;
    }

}

public class Window : Viewport
{
    private bool _visible = true;

    /// <summary>
    /// The size starts at zero here, unlike Godot's Window, whose default size is 100 by 100.
    /// </summary>
    public Vector2I Size { get; set; }

    public Vector2I Position { get; set; }

    public string Title { get; set; } = "";

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            OnWindowVisibilityChanged();
        }
    }

    internal override Vector2I ViewSize => Size;

    /// <summary>Shows the window (at the rectangle if one is given), kept inside its parent's visible area.</summary>
    public void Popup(Rect2I? rect = null)
    {
        if (rect is { } r && r != new Rect2I())
        {
            Position = r.Position;
            Size = r.Size;
        }
        var min = GetContentsMinimumSize();
        Size = new Vector2I(Math.Max(Size.X, (int)min.X), Math.Max(Size.Y, (int)min.Y));
        if (GetParent() is Node parent && parent.GetViewport() is { } embedder)
        {
            var area = embedder.GetVisibleRect();
            int x = Position.X, y = Position.Y;
            if (x + Size.X > area.End.X) x = (int)area.End.X - Size.X;
            if (y + Size.Y > area.End.Y) y = (int)area.End.Y - Size.Y;
            Position = new Vector2I(Math.Max(x, (int)area.Position.X), Math.Max(y, (int)area.Position.Y));
            if (this is Popup p && !embedder.OpenPopups.Contains(p)) embedder.OpenPopups.Add(p);
        }
        Visible = true;
    }

    public void ResetSize()
    {
        var min = GetContentsMinimumSize();
        Size = new Vector2I((int)min.X, (int)min.Y);
    }

    /// <summary>The size the window's contents need: the largest minimum size of its child controls.</summary>
    public virtual Vector2 GetContentsMinimumSize()
    {
        var res = Vector2.Zero;
        foreach (var c in Children)
            if (c is Control { Visible: true } control)
            {
                var m = control.GetCombinedMinimumSize();
                res = new Vector2(Math.Max(res.X, m.X), Math.Max(res.Y, m.Y));
            }
        return res;
    }

    internal virtual void OnWindowVisibilityChanged() { }
}

public class Popup : Window
{
    /// <summary>Emitted when the popup is hidden.</summary>
    public event Action? PopupHide;

    public Popup()
    {
        Visible = false;
    }

    /// <summary>An input event inside the popup (mouse positions are the popup's own).</summary>
    internal virtual void PopupInput(InputEvent ev)
    {
        // Only a pressed Escape key closes the popup here, unlike Godot, which closes it on the
        // ui_cancel action, whatever keys are mapped to that action.
        if (ev is InputEventKey { Pressed: true, Keycode: Key.Escape }) Visible = false;
    }

    /// <summary>Closing on a press outside: hidden at the end of the frame, as Godot does.</summary>
    internal void CloseDeferred() => MessageQueue.Push(() => Visible = false);

    internal override void OnWindowVisibilityChanged()
    {
        if (!Visible) PopupHide?.Invoke();
    }
}
