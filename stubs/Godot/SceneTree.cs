// Plain stand-in of the Godot API for building and running the client without the engine:
// SceneTree and SceneTreeTimer. The host program (the engine's part) creates a SceneTree, adds its
// main node to Root and calls ProcessFrame once a frame until it returns false.
namespace Godot;

public class SceneTree : GodotObject
{
    public delegate void NodeAddedEventHandler(Node node);

    /// <summary>Emitted when a node enters this tree.</summary>
    public event NodeAddedEventHandler? NodeAdded;

    private static readonly List<Node> _deleteQueue = new();
    private readonly List<SceneTreeTimer> _timers = new();
    private bool _quit;

    /// <summary>The tree most recently created; Input sends its events to this tree's root.</summary>
    internal static SceneTree? Current { get; private set; }

    /// <summary>
    /// Host only: creates the tree with its root window (1280x720) already inside it. Input state,
    /// deferred calls and queued frees of an earlier tree are dropped, and the engine's clock starts.
    /// </summary>
    public SceneTree()
    {
        Current = this;
        Time.Restart();
        Input.Reset();
        MessageQueue.Clear();
        lock (_deleteQueue) _deleteQueue.Clear();
        Root = new Window { Name = "root", Size = new Vector2I(1280, 720) };
        Root.EnterTree(this);
    }

    public Window Root { get; }

    /// <summary>Host only: the code given to Quit (0 until then).</summary>
    public int ExitCode { get; private set; }

    /// <summary>Host only: true once Quit was called.</summary>
    public bool QuitRequested => _quit;

    internal double FrameDelta { get; private set; }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var t = new SceneTreeTimer { TimeLeft = timeSec };
        _timers.Add(t);
        return t;
    }

    public void Quit(int exitCode = 0)
    {
        _quit = true;
        ExitCode = exitCode;
    }

    /// <summary>
    /// Host only: runs one frame of <paramref name="delta"/> seconds. Input events parsed since the
    /// last frame are dispatched, due timers fire, every node's _Process runs in tree order, then
    /// the deferred calls, the GUI layout, the _Draw of canvas items whose redraw was queued, and
    /// the queued frees. Returns false once Quit() was called.
    /// </summary>
    public bool ProcessFrame(double delta)
    {
        FrameDelta = delta;
        Input.FlushBufferedEvents(Root);
        foreach (var t in _timers.ToArray())
        {
            t.TimeLeft -= delta;
            if (t.TimeLeft > 0) continue;
            _timers.Remove(t);
            t.EmitTimeout();
        }
        var nodes = new List<Node>();
        Root.CollectTree(nodes);
        foreach (var n in nodes)
            if (n._tree == this && !n._freed && n.CanProcess()) n._Process(delta);
        MessageQueue.Flush();
        Root.UpdateLayout();
        CanvasItem.FlushRedraws(this);
        MessageQueue.Flush();
        FlushDeleteQueue();
        return !_quit;
    }

    internal void OnNodeAdded(Node node) => NodeAdded?.Invoke(node);

    internal static void QueueDelete(Node node)
    {
        lock (_deleteQueue) _deleteQueue.Add(node);
    }

    private static void FlushDeleteQueue()
    {
        Node[] queue;
        lock (_deleteQueue) { queue = _deleteQueue.ToArray(); _deleteQueue.Clear(); }
        foreach (var n in queue) n.FreeNow();
    }
}

public class SceneTreeTimer : RefCounted
{
    /// <summary>Emitted when the time runs out.</summary>
    public event Action? Timeout;

    internal double TimeLeft { get; set; }

    internal void EmitTimeout() => Timeout?.Invoke();
}
