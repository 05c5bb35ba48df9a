// Plain stand-in of the Godot API for building and running the client without the engine:
// CanvasItem (visibility, transforms, queued redraws; the Draw* calls record and draw nothing),
// Node2D, Camera2D (the canvas transform of its viewport) and CanvasLayer.
namespace Godot;

public class CanvasItem : Node
{
    public enum TextureFilterEnum : long
    {
        ParentNode = 0, Nearest = 1, Linear = 2, NearestWithMipmaps = 3, LinearWithMipmaps = 4,
        NearestWithMipmapsAnisotropic = 5, LinearWithMipmapsAnisotropic = 6, Max = 7,
    }

    private static readonly List<CanvasItem> _redraws = new();
    private bool _visible = true;
    private bool _redrawQueued;
    private bool _topLevel;

    /// <summary>Emitted when the item becomes visible or hidden in the tree.</summary>
    public event Action? VisibilityChanged;

    /// <summary>Emitted when the item is drawn (before _Draw).</summary>
    public event Action? Draw;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            if (IsInsideTree() && ((GetParent() as CanvasItem)?.IsVisibleInTree() ?? true)) PropagateVisibilityChanged();
            if (value) QueueRedraw();
        }
    }

    /// <summary>
    /// Modulate, ZIndex, TextureFilter and Material are only stored here. Nothing is rendered, so
    /// they change nothing on screen, whereas Godot applies them when it draws the item.
    /// </summary>
    public Color Modulate { get; set; } = Colors.White;

    public int ZIndex { get; set; }

    public bool TopLevel
    {
        get => _topLevel;
        set { _topLevel = value; TopLevelChanged(); }
    }

    public TextureFilterEnum TextureFilter { get; set; }

    public Material? Material { get; set; }

    public virtual void _Draw() { }

    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (var ci = this; ci != null; ci = ci.GetParent() as CanvasItem)
            if (!ci._visible) return false;
        return true;
    }

    public void QueueRedraw()
    {
        if (_redrawQueued) return;
        _redrawQueued = true;
        lock (_redraws) _redraws.Add(this);
    }

    public Rect2 GetViewportRect() => GetViewport().GetVisibleRect();

    /// <summary>The transform of this item's canvas: its CanvasLayer's, or the viewport's (camera).</summary>
    public Transform2D GetCanvasTransform()
    {
        for (var n = GetParent(); n != null; n = n.GetParent())
        {
            if (n is CanvasLayer) return Transform2D.Identity;
            if (n is Viewport v) return v.GetCanvasTransform();
        }
        return Transform2D.Identity;
    }

    public Transform2D GetGlobalTransformWithCanvas() => GetCanvasTransform() * GetGlobalTransform();

    public Vector2 GetGlobalMousePosition() => GetCanvasTransform().AffineInverse() * GetViewport().GetMousePosition();

    /// <summary>
    /// Each Draw* method here has an empty body and records nothing, so _Draw and the Draw event
    /// run without any visible result; in Godot these calls add drawing commands to the item's
    /// canvas.
    /// </summary>
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[]? uvs = null, Texture2D? texture = null) { }
    public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1f, float dash = 2f, bool aligned = true, bool antialiased = false) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawPolygon(Vector2[] points, Color[] colors, Vector2[]? uvs = null, Texture2D? texture = null) { }
    public void DrawPolygon(ReadOnlySpan<Vector2> points, ReadOnlySpan<Color> colors, ReadOnlySpan<Vector2> uvs, Texture2D texture) { }
    public void DrawPolyline(Vector2[] points, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = null) { }
    public void DrawSetTransformMatrix(Transform2D xform) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
    public void DrawStringOutline(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, int size = 1, Color? modulate = null, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
    public void DrawTextureRectRegion(Texture2D texture, Rect2 rect, Rect2 srcRect, Color? modulate = null, bool transpose = false, bool clipUV = true) { }

    /// <summary>The transform relative to the parent item.</summary>
    internal virtual Transform2D GetTransform() => Transform2D.Identity;

    /// <summary>The parent canvas item this item draws relative to (none for a top-level item).</summary>
    internal CanvasItem? GetParentItem() => _topLevel ? null : GetParent() as CanvasItem;

    internal Transform2D GetGlobalTransform()
    {
        var parent = GetParentItem();
        return parent == null ? GetTransform() : parent.GetGlobalTransform() * GetTransform();
    }

    internal virtual void TopLevelChanged() { }

    internal virtual void OnVisibilityChanged() { }

    private void PropagateVisibilityChanged()
    {
        OnVisibilityChanged();
        VisibilityChanged?.Invoke();
        foreach (var c in Children)
            if (c is CanvasItem { _visible: true } ci) ci.PropagateVisibilityChanged();
    }

    internal override void OnNotification(int what)
    {
        if (what == NotificationEnterTree) QueueRedraw();
    }

    /// <summary>Runs _Draw (after the Draw event) of every item of the tree whose redraw was queued.</summary>
    internal static void FlushRedraws(SceneTree tree)
    {
        CanvasItem[] queued;
        lock (_redraws) { queued = _redraws.ToArray(); _redraws.Clear(); }
        foreach (var ci in queued)
        {
            ci._redrawQueued = false;
            if (ci._tree != tree || ci._freed || !ci.IsVisibleInTree()) continue;
            ci.Draw?.Invoke();
            ci._Draw();
        }
    }
}

public class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }

    public Vector2 Scale { get; set; } = Vector2.One;

    /// <summary>
    /// Only Scale and Position form the transform: this stub's Node2D has no rotation or skew,
    /// which Godot's Node2D also folds into its transform.
    /// </summary>
    internal override Transform2D GetTransform() => new(new Vector2(Scale.X, 0), new Vector2(0, Scale.Y), Position);
}

public class Camera2D : Node2D
{
    public Vector2 Offset { get; set; }

    public Vector2 Zoom { get; set; } = Vector2.One;

    /// <summary>Makes this camera the one that sets its viewport's canvas transform.</summary>
    public void MakeCurrent()
    {
        if (IsInsideTree()) GetViewport().CurrentCamera = this;
    }

    internal override void OnNotification(int what)
    {
        base.OnNotification(what);
        if (what == NotificationEnterTree && GetViewport().CurrentCamera == null) GetViewport().CurrentCamera = this;
        if (what == NotificationExitTree && GetViewport().CurrentCamera == this) GetViewport().CurrentCamera = null;
    }

    /// <summary>Screen = (world - (position + offset)) * zoom + half the visible size.</summary>
    internal Transform2D CanvasTransform(Vector2 viewSize)
    {
        var center = GetGlobalTransform().Origin + Offset;
        return new Transform2D(new Vector2(Zoom.X, 0), new Vector2(0, Zoom.Y), viewSize / 2 - center * Zoom);
    }
}

/// <summary>
/// Empty here, with no layer index, offset, rotation or scale, so GetCanvasTransform gives identity
/// for every item under it; Godot uses the layer's own transform, which is identity only at its
/// defaults.
/// </summary>
public class CanvasLayer : Node
{
}
