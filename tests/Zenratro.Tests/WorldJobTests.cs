using System.Reflection;
using Godot;
using Zenratro.Client;
using Zenratro.Client.World;
using Zenratro.Server;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Tests;

// World jobs B2–B14 through Main against the server stand-in (a second player, where a job needs
// one, is a Peer), and the client and Shared rules under them. The stand-in's map (map.json)
// holds a cobbled square around the spawn (24,24), a signpost at 22,22, a lever at 30,25 with its
// gate at 32,25, a locked door at 35,21, ladders at 16,24 and 40,7, ore veins on the raised rock
// at 34–43,4–11 (stairs at 38,12), a pond at 4–12,32–40, rats at 36,38 and 40,41.
public class WorldJobTests
{
    private const string Password = "Haslo123!";
    private static readonly string[] Janek = ["--name=jan@example.com", $"--password={Password}", "--host=127.0.0.1", "--autologin", "--charselect=0"];

    /// <summary>A stand-in whose creatures stay put, with Janek's account; Janek enters on (x, y).</summary>
    private static (GameServer Server, Character Janek) ServerWithJanek(int x = -1, int y = -1)
    {
        var server = new GameServer();
        server.Accounts.Create("jan@example.com", Password, out var account);
        var janek = server.Accounts.CreateCharacter("Janek", account, null);
        (janek.X, janek.Y) = (x, y);
        foreach (var c in server.World.Creatures.Values) c.NextMoveAt = long.MaxValue;
        return (server, janek);
    }

    /// <summary>A second character, Ola, on her own account, entering on (x, y).</summary>
    private static Character Ola(GameServer server, int x, int y)
    {
        server.Accounts.Create("ola@example.com", Password, out var account);
        var ola = server.Accounts.CreateCharacter("Ola", account, null);
        (ola.X, ola.Y) = (x, y);
        return ola;
    }

    private static Peer Join(Character c) => Peer.Join(c.Account!.Email, Password, c.Id);

    private static IEnumerable<Node> All(Node n) => n.GetChildren().SelectMany(All).Prepend(n);
    private static T Find<T>(SceneTree t) where T : Node => All(t.Root).OfType<T>().First();
    private static T Field<T>(SceneTree t, string name) =>
        (T)typeof(Main).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Find<Main>(t))!;
    private static ClientWorld WorldOf(SceneTree t) => Field<ClientWorld>(t, "_world");
    private static bool InGame(SceneTree t) => All(t.Root).OfType<Main>().Any() && WorldOf(t).Me is not null;

    private static List<byte[]> Sent(GameServer server, ClientOp op) => server.Received.Where(r => r.Op == op).Select(r => r.Payload).ToList();

    /// <summary>Where the middle of a tile is on the screen now.</summary>
    private static Vector2 ScreenOf(SceneTree t, int x, int y) => t.Root.GetCanvasTransform() * new Vector2(x * 32 + 16, y * 32 + 16);

    private static void Mouse(Vector2 at, MouseButton button, bool pressed, bool ctrl = false) =>
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = pressed, CtrlPressed = ctrl, Position = at, GlobalPosition = at });

    // ===== B2 walk with the keyboard =====

    [Fact]
    public void B2_WalkSwitch_StepsWhereTheMapAllowsAndTheRefusedStepKeepsTheTile()
    {
        var (server, janek) = ServerWithJanek();
        using var _ = server;
        // West, west, north: free cobbles; the fourth step north runs into the signpost at 22,22.
        var tree = ClientRun.WithServer(server, _ => Sent(server, ClientOp.Move).Count == 4, 10, [.. Janek, "--walk=WWNN"]);
        Assert.Equal([3, 3, 0, 0], Sent(server, ClientOp.Move).Select(p => (int)p[0]));
        Assert.Equal((22, 23), (janek.X, janek.Y));
        var me = WorldOf(tree).Me!;
        Assert.Equal((22, 23), (me.X, me.Y));
    }
}
