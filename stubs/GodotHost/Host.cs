// Plain stand-in for the engine's part of running the client: it creates Main, enters it into the
// root viewport's tree, runs frames at 60 per second until the client quits, and on quit prints the
// visible controls. The tests drive the client through this same loop.
using System.Diagnostics;
using System.Text;
using Godot;
using Zenratro.Client;

namespace GodotHost;

public static class Host
{
    /// <summary>
    /// Runs the client with the switches that follow <c>--</c> on the command line. Each frame the
    /// optional <paramref name="frame"/> callback sees the tree first (tests use it to look or to stop
    /// early by returning false). Frames stop when the client quits, the callback says stop, or
    /// <paramref name="maxSeconds"/> pass.
    /// </summary>
    public static SceneTree Run(string[] userArgs, Func<SceneTree, bool>? frame = null, double maxSeconds = double.PositiveInfinity)
    {
        OS.SetCmdlineUserArgs(userArgs);
        var tree = new SceneTree();
        tree.Root.AddChild(new Main { Name = "Main" });
        const double delta = 1.0 / 60;
        var clock = Stopwatch.StartNew();
        long frames = 0;
        while (clock.Elapsed.TotalSeconds < maxSeconds && (frame?.Invoke(tree) ?? true) && tree.ProcessFrame(delta))
        {
            frames++;
            var wait = TimeSpan.FromSeconds(frames * delta) - clock.Elapsed;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        }
        return tree;
    }

    /// <summary>One line a visible control: type, name, global rectangle and its text if it has one.</summary>
    public static string VisibleControls(SceneTree tree)
    {
        var sb = new StringBuilder();
        void Walk(Node n)
        {
            if (n is CanvasItem ci && !ci.Visible) return;
            if (n is Control c)
            {
                var r = c.GetGlobalRect();
                var text = c.GetType().GetProperty("Text")?.GetValue(c) as string;
                sb.Append($"{c.GetType().Name} {c.Name} ({r.Position.X:0},{r.Position.Y:0} {r.Size.X:0}x{r.Size.Y:0})");
                if (!string.IsNullOrEmpty(text)) sb.Append($" \"{text.ReplaceLineEndings(" ")}\"");
                sb.AppendLine();
            }
            foreach (var child in n.GetChildren()) Walk(child);
        }
        Walk(tree.Root);
        return sb.ToString();
    }
}
