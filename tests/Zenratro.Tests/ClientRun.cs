/*
 * Runs the client as its start command does: Main through the host loop of stubs/GodotHost, with
 * the client's own switches, optionally against the server stand-in started in-process on a free
 * port. Client runs share the stand-in engine's static state, so tests in this assembly run one at
 * a time; each test of a ClientTest class starts with user:// in a fresh temporary folder, so what
 * one test's client saved (settings, key bindings, hotkeys) is not read by the next.
 */
using System.Runtime.CompilerServices;
using Godot;
using GodotHost;
using Zenratro.Server;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenratro.Tests;

public static class ClientRun
{
    [ModuleInitializer]
    internal static void UseTemporaryUserFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Directory.CreateTempSubdirectory("zenratro-tests-").FullName);

    /// <summary>Runs the client until <paramref name="done"/> holds for its tree, it quits, or the time runs out.</summary>
    public static SceneTree Until(Func<SceneTree, bool> done, double maxSeconds, params string[] args) =>
        Host.Run(args, tree => !done(tree), maxSeconds);

    /// <summary>The visible controls, one a line, as the start command prints them.</summary>
    public static string Screen(SceneTree tree) => Host.VisibleControls(tree);

    /// <summary>Runs the client against a fresh server stand-in; the switches get its port.</summary>
    public static SceneTree WithServer(GameServer server, Func<SceneTree, bool> done, double maxSeconds, params string[] args) =>
        Until(done, maxSeconds, [.. args, $"--port={server.Start(0)}"]);

    public static bool Shows(SceneTree tree, string text) => Screen(tree).Contains(text);

    /// <summary>The node and everything below it, in tree order.</summary>
    public static IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(All).Prepend(n);

    public static void Mouse(Vector2 at, MouseButton button, bool pressed, bool ctrl = false) =>
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = pressed, CtrlPressed = ctrl, Position = at, GlobalPosition = at });

    /// <summary>
    /// Runs the steps in turn, each once its condition has held for two frames (so what it clicks
    /// has been laid out); done after the last.
    /// </summary>
    public static Func<SceneTree, bool> Steps(params (Func<SceneTree, bool> When, Action<SceneTree> Do)[] steps)
    {
        int step = 0;
        bool held = false;
        return t =>
        {
            bool now = step < steps.Length && steps[step].When(t);
            if (now && held)
            {
                steps[step++].Do(t);
                now = false;
            }
            held = now;
            return step == steps.Length;
        };
    }

    /// <summary>Item <paramref name="index"/> of <paramref name="count"/> in the open popup menu (inside its panel's margins).</summary>
    public static void ClickMenuItem(SceneTree t, int index, int count)
    {
        var m = All(t.Root).OfType<PopupMenu>().First(p => p.Visible);
        var panel = ThemeDB.GetDefaultTheme().GetStylebox("panel", "PopupMenu");
        float top = Math.Max(0, panel?.ContentMarginTop ?? 0), rows = m.Size.Y - top - Math.Max(0, panel?.ContentMarginBottom ?? 0);
        var at = new Vector2(m.Position.X + m.Size.X / 2f, m.Position.Y + top + rows * (index + 0.5f) / count);
        Mouse(at, MouseButton.Left, true);
        Mouse(at, MouseButton.Left, false);
    }

    /// <summary>A left click at the middle of the visible control showing exactly this text.</summary>
    public static void Click(SceneTree tree, string text)
    {
        var control = Find(tree.Root, text) ?? throw new InvalidOperationException($"No visible control shows \"{text}\"");
        var at = control.GetGlobalRect().GetCenter();
        foreach (bool down in new[] { true, false })
            Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down, Position = at, GlobalPosition = at });
    }

    private static Control? Find(Node node, string text)
    {
        if (node is CanvasItem { Visible: false }) return null;
        if (node is Control c && c.GetType().GetProperty("Text")?.GetValue(c) as string == text) return c;
        foreach (var child in node.GetChildren())
            if (Find(child, text) is { } found) return found;
        return null;
    }
}

/// <summary>Base of test classes that run the client: xunit makes one instance a test.</summary>
public abstract class ClientTest
{
    protected ClientTest() => ClientRun.UseTemporaryUserFolder();
}
