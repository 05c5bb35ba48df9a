/*
 * Runs the client as its start command does: Main through the host loop of stubs/GodotHost, with
 * the client's own switches, optionally against the server stand-in started in-process on a free
 * port. Client runs share the stand-in engine's static state, so tests in this assembly run one at
 * a time, with user:// in a fresh temporary folder.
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
}
