// Plain stand-in of the Godot API for building and running the client without the engine:
// Node, the scene tree's building block. Children, names, entering and leaving the tree with
// the lifecycle calls in Godot's order (_EnterTree parent first, _Ready children first and once,
// _ExitTree children first), QueueFree at the end of the frame.
using Godot.Collections;

namespace Godot;

public class Node : GodotObject
{
    internal const long NotificationEnterTree = 10;
    internal const long NotificationExitTree = 11;
    internal const long NotificationReady = 13;
    public const long NotificationDragBegin = 21;
    public const long NotificationDragEnd = 22;
    internal const int NotificationPostEnterTree = 27;

    public enum ProcessModeEnum : long { Inherit = 0, Pausable = 1, WhenPaused = 2, Always = 3, Disabled = 4 }

    public enum InternalMode : long { Disabled = 0, Front = 1, Back = 2 }

    private static int _nameCounter;
    private StringName _name = "";
    private Node? _parent;
    private readonly List<Node> _children = new();
    internal SceneTree? _tree;
    private bool _readyDone;
    private bool _queuedFree;

    public StringName Name
    {
        get => _name;
        set => _name = value;
    }

    public ProcessModeEnum ProcessMode { get; set; }

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }
    public virtual void _UnhandledInput(InputEvent @event) { }
    public virtual void _UnhandledKeyInput(InputEvent @event) { }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node._parent != null)
        {
            GD.PushError($"Can't add child '{node.Name}' to '{Name}', already has a parent '{node._parent.Name}'.");
            return;
        }
        // A node added to itself is dropped here without a message, while Godot reports an error.
        if (node == this) return;
        if (node.Name.IsEmpty) node.Name = $"@{node.ClassName()}@{++_nameCounter}";
        else if (_children.Any(c => c.Name == node.Name)) node.Name = $"@{node.Name}@{++_nameCounter}";
        _children.Add(node);
        node._parent = this;
        ChildrenChanged();
        if (_tree != null) node.EnterTree(_tree);
    }

    public void RemoveChild(Node node)
    {
        if (node._parent != this) { GD.PushError($"Cannot remove child '{node.Name}' as it is not a child of '{Name}'."); return; }
        if (_tree != null) node.ExitTree();
        _children.Remove(node);
        node._parent = null;
        ChildrenChanged();
    }

    /// <summary>
    /// An index out of range throws here, while Godot reports an error and returns null.
    /// </summary>
    public Node GetChild(int idx, bool includeInternal = false) => _children[idx < 0 ? idx + _children.Count : idx];

    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);

    public Array<Node> GetChildren(bool includeInternal = false)
    {
        var res = new Array<Node>();
        foreach (var c in _children) res.Add(c);
        return res;
    }

    internal IReadOnlyList<Node> Children => _children;

    /// <summary>The engine class of the node (a script's class is not one): the nearest Godot type.</summary>
    internal string ClassName()
    {
        var t = GetType();
        while (t.Assembly != typeof(Node).Assembly) t = t.BaseType!;
        return t.Name;
    }

    public Node GetParent() => _parent!;

    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;

    public void MoveChild(Node childNode, int toIndex)
    {
        // Godot reports an error for a node that is not a child; this returns without one.
        if (childNode._parent != this) return;
        if (toIndex < 0) toIndex += _children.Count;
        _children.Remove(childNode);
        _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
        ChildrenChanged();
    }

    public bool IsInsideTree() => _tree != null;

    public SceneTree GetTree() => _tree!;

    /// <summary>
    /// The search starts at the parent, so a Viewport below another Viewport gets that ancestor,
    /// and the walk works outside the tree; Godot gives a Viewport itself and gives null outside
    /// the tree.
    /// </summary>
    public Viewport GetViewport()
    {
        for (var n = _parent; n != null; n = n._parent)
            if (n is Viewport v) return v;
        return (this as Viewport)!;
    }

    public Window GetWindow()
    {
        for (var n = _parent; n != null; n = n._parent)
            if (n is Window w) return w;
        return (this as Window)!;
    }

    public double GetProcessDeltaTime() => _tree?.FrameDelta ?? 0;

    public void QueueFree()
    {
        if (_queuedFree || _freed) return;
        _queuedFree = true;
        SceneTree.QueueDelete(this);
    }

    public override bool IsQueuedForDeletion() => _queuedFree;

    /// <summary>Frees the node now: it leaves its parent and, with its children, stops being valid.</summary>
    internal void FreeNow()
    {
        if (_freed) return;
        _parent?.RemoveChild(this);
        MarkFreed();
    }

    private void MarkFreed()
    {
        _freed = true;
        foreach (var c in _children) c.MarkFreed();
    }

    /// <summary>Whether the node processes: its mode, or its parents' for Inherit (the tree never pauses here).</summary>
    internal bool CanProcess()
    {
        var mode = ProcessMode;
        for (var n = _parent; mode == ProcessModeEnum.Inherit && n != null; n = n._parent) mode = n.ProcessMode;
        return mode is not (ProcessModeEnum.Disabled or ProcessModeEnum.WhenPaused);
    }

    internal void EnterTree(SceneTree tree)
    {
        PropagateEnterTree(tree);
        PropagateReady();
    }

    private void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        Notification((int)NotificationEnterTree);
        _EnterTree();
        tree.OnNodeAdded(this);
        foreach (var c in _children.ToArray())
            if (c._parent == this && _tree != null) c.PropagateEnterTree(tree);
    }

    private void PropagateReady()
    {
        foreach (var c in _children.ToArray())
            if (c._parent == this && c._tree != null) c.PropagateReady();
        if (_tree == null) return;
        Notification(NotificationPostEnterTree);
        if (_readyDone) return;
        _readyDone = true;
        Notification((int)NotificationReady);
        _Ready();
    }

    private void ExitTree()
    {
        foreach (var c in _children.ToArray().Reverse())
            if (c._tree != null) c.ExitTree();
        Notification((int)NotificationExitTree);
        _ExitTree();
        _tree = null;
    }

    /// <summary>Delivers a notification: the stand-in's own handling first, then the script's _Notification.</summary>
    internal void Notification(int what)
    {
        OnNotification(what);
        _Notification(what);
    }

    internal virtual void OnNotification(int what) { }

    internal virtual void ChildrenChanged() { }

    /// <summary>Every node of this subtree in tree order (this node first).</summary>
    internal void CollectTree(List<Node> into)
    {
        into.Add(this);
        foreach (var c in _children) c.CollectTree(into);
    }

    internal bool IsAncestorOf(Node node)
    {
        for (var n = node._parent; n != null; n = n._parent)
            if (n == this) return true;
        return false;
    }
}
