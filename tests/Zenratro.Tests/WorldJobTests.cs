using System.Reflection;
using Godot;
using Zenratro.Client;
using Zenratro.Client.Audio;
using Zenratro.Client.UI;
using Zenratro.Client.World;
using Zenratro.Server;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

using static Zenratro.Tests.ClientRun;

namespace Zenratro.Tests;

// World jobs B2–B14 through Main against the server stand-in (the second player, where a job
// needs one, is a Peer), and the client and Shared rules under them. The stand-in's map (map.json)
// has a cobbled square around the spawn (24,24), a signpost at 22,22, an NPC at 29,21, a lever at
// 30,25 with its gate at 32,25, a locked door at 35,21, a portal at 20,28, an iron ore vein at
// 36,6 on the raised rock (34–43,4–11), a tree at 6,17, a pond at 4–12,32–40 with sand east of
// it, rats at 36,38 and 40,41.
public class WorldJobTests : ClientTest
{
    private const string Password = "Haslo123!";
    private static readonly string[] Janek = ["--name=jan@example.com", $"--password={Password}", "--host=127.0.0.1", "--autologin", "--charselect=0"];

    /// <summary>
    /// A stand-in whose creatures stay put, with Janek's account; Janek enters on (x, y) with the
    /// new character's kit (a fishing rod and a pickaxe in his hands).
    /// </summary>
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

    private static ushort Item(string key) => GameData.Default.ItemsByKey[key].Id;
    private static ushort Object(string name) => TileDefs.Default.ObjectId(name);

    private static T Find<T>(SceneTree t) where T : Node => All(t.Root).OfType<T>().First();
    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
    private static ClientWorld WorldOf(SceneTree t) => Field<ClientWorld>(Find<Main>(t), "_world");
    private static Entity? Me(SceneTree t) => All(t.Root).OfType<Main>().Any() ? WorldOf(t).Me : null;
    private static Entity? Seen(SceneTree t, string name) => Me(t) is null ? null : WorldOf(t).Entities.Values.FirstOrDefault(e => e.Name == name);
    private static bool At(Entity? e, int x, int y) => e is not null && e.X == x && e.Y == y;

    private static List<byte[]> Sent(GameServer server, ClientOp op) => server.Received.Where(r => r.Op == op).Select(r => r.Payload).ToList();
    private static (int X, int Y) Tile(byte[] payload) => (BitConverter.ToUInt16(payload, 0), BitConverter.ToUInt16(payload, 2));

    /// <summary>Where the middle of a tile is on the screen now.</summary>
    private static Vector2 ScreenOf(SceneTree t, int x, int y) => t.Root.GetCanvasTransform() * new Vector2(x * 32 + 16, y * 32 + 16);

    private static void KeyEvent(Key key, bool pressed) => Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = pressed });

    /// <summary>A Ctrl + right click on the tile: the player or self menu, or a look.</summary>
    private static void CtrlRightClick(SceneTree t, int x, int y)
    {
        var at = ScreenOf(t, x, y);
        Mouse(at, MouseButton.Right, true, ctrl: true);
        Mouse(at, MouseButton.Right, false, ctrl: true);
    }

    private static bool MenuOpen(SceneTree t) => All(t.Root).OfType<PopupMenu>().Any(p => p.Visible);

    private static readonly Action<SceneTree> Nothing = _ => { };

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
        Assert.True(At(Me(tree), 22, 23));
    }

    [Fact]
    public void B2_MoveKey_WalksWhileHeld()
    {
        var (server, janek) = ServerWithJanek();
        using var _ = server;
        // Up is bound to move_n; the switch presses it and never lets go.
        var tree = ClientRun.WithServer(server, t => janek.Y <= 21 && At(Me(t), 24, 21), 10, [.. Janek, "--press=Up"]);
        Assert.All(Sent(server, ClientOp.Move), p => Assert.Equal((byte)Direction.North, p[0]));
        Assert.Equal((24, 21), (janek.X, janek.Y));
    }

    [Fact]
    public void WalkPrediction_AStepTheServerRefuses_SlidesBackToTheServersTile()
    {
        var (server, janek) = ServerWithJanek();
        using var _ = server;
        int farthest = 0;
        var tree = ClientRun.WithServer(server, Steps(
            // A wall only the stand-in knows of (no tile update): the client predicts the step.
            (t => Me(t) is not null, _ => { server.World.Map.Objects[24 * server.World.Map.Width + 25] = Object("wall"); KeyEvent(Key.Right, true); }),
            (t => (farthest = Math.Max(farthest, Me(t)!.X)) == 25, _ => KeyEvent(Key.Right, false)),
            (t => At(Me(t), 24, 24) && Me(t)!.Remaining(Entity.Now) <= 0, Nothing)), 10, Janek);
        Assert.NotEmpty(Sent(server, ClientOp.Move));
        Assert.Equal((24, 24), (janek.X, janek.Y));
        Assert.True(At(Me(tree), 24, 24));
    }

    // ===== B3 click to walk =====

    [Fact]
    public void B3_ClickOnTheMap_WalksThereByAPath()
    {
        var (server, janek) = ServerWithJanek();
        using var _ = server;
        var tree = ClientRun.WithServer(server, t => janek.X == 30 && janek.Y == 20 && At(Me(t), 30, 20), 15, [.. Janek, "--click=30,20"]);
        Assert.Equal((30, 20), (janek.X, janek.Y));
        Assert.True(Sent(server, ClientOp.Move).Count >= 6);
    }

    [Theory]
    [InlineData(20, 32, true)]    // 12 tiles from the middle of the pond: no path, no walk
    [InlineData(24, 24, false)]   // 16 tiles: the client walks to a waypoint toward it
    public void PathFinding_AGoalNoPathReaches_IsRefusedNearAndApproachedFromAfar(int x, int y, bool refused)
    {
        var (server, janek) = ServerWithJanek(x, y);
        using var _s = server;
        janek.Equipment[(int)EquipSlot.Tool1] = default;   // no rod: the pond is plain water
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "Nie da się tam dojść.") || Sent(server, ClientOp.Move).Count >= 2, 10,
            [.. Janek, "--click=8,36"]);
        Assert.Equal(refused, ClientRun.Shows(tree, "Nie da się tam dojść."));
        Assert.Equal(refused, Sent(server, ClientOp.Move).Count == 0);
    }

    [Fact]
    public void PathFinding_AWayBlockedOnlyOnTheServer_IsPlannedAgainAndGivenUpAfterFiveRefusals()
    {
        var (server, janek) = ServerWithJanek();
        using var _ = server;
        double quietSince = 0;
        int moves = 0;
        var tree = ClientRun.WithServer(server, Steps(
            (t => Me(t) is not null, t =>
            {
                server.World.Map.Objects[24 * server.World.Map.Width + 26] = Object("wall");
                var at = ScreenOf(t, 28, 24);
                Mouse(at, MouseButton.Left, true);
                Mouse(at, MouseButton.Left, false);
            }),
            // Done once no step has gone out for a second.
            (t =>
            {
                int n = Sent(server, ClientOp.Move).Count;
                if (n != moves || n == 0) (moves, quietSince) = (n, Entity.Now);
                return Entity.Now - quietSince > 1000;
            }, Nothing)), 15, Janek);
        // One step onto 25,24, then five tries at the wall, each planned anew from the client's map.
        Assert.Equal(6, moves);
        Assert.Equal((25, 24), (janek.X, janek.Y));
        Assert.True(At(Me(tree), 25, 24));
    }

    // ===== B4 turn in place =====

    [Fact]
    public void B4_CtrlAndAMoveKey_TurnsInPlace()
    {
        var (server, janek) = ServerWithJanek();
        using var _ = server;
        // Ctrl first (held), then Left: a turn to the west, no step.
        var tree = ClientRun.WithServer(server, t => Sent(server, ClientOp.Turn).Count > 0 && Me(t)!.Facing == Direction.West, 10,
            [.. Janek, "--press=Ctrl,Left"]);
        Assert.All(Sent(server, ClientOp.Turn), p => Assert.Equal([(byte)Direction.West], p));
        Assert.Empty(Sent(server, ClientOp.Move));
        Assert.Equal((24, 24, (byte)Direction.West), (janek.X, janek.Y, janek.Dir));
    }

    // ===== B5 follow another player =====

    [Fact]
    public void B5_FollowFromThePlayerMenu_WalksAfterThePlayer()
    {
        var (server, janek) = ServerWithJanek();
        using var _ = server;
        var ola = Ola(server, 27, 24);
        Peer? peer = null;
        try
        {
            var tree = ClientRun.WithServer(server, Steps(
                (t => (peer ??= Peer.Join("ola@example.com", Password, ola.Id)) is not null && Seen(t, "Ola") is not null, t => CtrlRightClick(t, 27, 24)),
                (MenuOpen, t => ClickMenuItem(t, 4, 6)),                    // "Śledź"
                (t => ClientRun.Shows(t, "Śledzisz: Ola."), _ =>
                {
                    for (int i = 0; i < 3; i++) peer!.Send(new PacketWriter(ClientOp.Move).U8((byte)Direction.East));
                }),
                (_ => ola.X == 30 && Math.Max(Math.Abs(janek.X - ola.X), Math.Abs(janek.Y - ola.Y)) <= 1, Nothing)), 15, Janek);
            Assert.Contains("Śledzisz: Ola.", ClientRun.Screen(tree));
            Assert.True(janek.X >= 29);
        }
        finally { peer?.Dispose(); }
    }

    // ===== B6 push another player =====

    [Fact]
    public void B6_DraggingAPlayerOntoANextTile_PushesHim()
    {
        var (server, _) = ServerWithJanek();
        using var _s = server;
        var ola = Ola(server, 25, 24);
        Peer? peer = null;
        try
        {
            var tree = ClientRun.WithServer(server, Steps(
                (t => (peer ??= Peer.Join("ola@example.com", Password, ola.Id)) is not null && Seen(t, "Ola") is not null, t =>
                {
                    Vector2 from = ScreenOf(t, 25, 24), to = ScreenOf(t, 26, 24);
                    Mouse(from, MouseButton.Left, true);
                    Input.ParseInputEvent(new InputEventMouseMotion { Position = to, GlobalPosition = to, Relative = to - from, ButtonMask = MouseButtonMask.Left });
                    Mouse(to, MouseButton.Left, false);
                }),
                (t => At(Seen(t, "Ola"), 26, 24), Nothing)), 10, Janek);
            var push = new PacketReader(Sent(server, ClientOp.PushPlayer).Single());
            Assert.Equal((server.World.Player("Ola")!.Id, 26, 24), (push.I32(), push.U16(), push.U16()));
            Assert.Equal((26, 24), (ola.X, ola.Y));
            Assert.Single(peer!.Got(ServerOp.EntityMove));
        }
        finally { peer?.Dispose(); }
    }

    [Fact]
    public void B6_PushSwitch_OntoTheSignpost_IsRefusedWithTheServersLine()
    {
        var (server, _) = ServerWithJanek(23, 23);
        using var _s = server;
        var ola = Ola(server, 22, 23);
        Peer? peer = null;
        try
        {
            var tree = ClientRun.WithServer(server, t => (peer ??= Peer.Join("ola@example.com", Password, ola.Id)) is not null
                && ClientRun.Shows(t, "Nie możesz tam przesunąć Ola."), 10, [.. Janek, "--push=0,-1"]);
            Assert.Equal((22, 23), (ola.X, ola.Y));
            Assert.Single(Sent(server, ClientOp.PushPlayer));
        }
        finally { peer?.Dispose(); }
    }

    // ===== B7 use a map object =====

    [Fact]
    public void B7_UsingALockedDoor_OpensIt()
    {
        var (server, _) = ServerWithJanek(35, 22);
        using var _s = server;
        var tree = ClientRun.WithServer(server, t => Me(t) is not null && WorldOf(t).Map!.ObjectAt(35, 21) == Object("open_door"), 10,
            [.. Janek, "--click=35,21"]);
        Assert.Equal([(35, 21)], Sent(server, ClientOp.UseTile).Select(Tile));
        Assert.Equal(Object("open_door"), server.World.Map.ObjectAt(35, 21));
    }

    [Fact]
    public void B7_UsingThePortal_TeleportsThePlayer()
    {
        var (server, janek) = ServerWithJanek(21, 27);
        using var _s = server;
        var tree = ClientRun.WithServer(server, t => At(Me(t), 34, 36), 10, [.. Janek, "--click=20,28"]);
        Assert.Equal((34, 36), (janek.X, janek.Y));
        Assert.Empty(Sent(server, ClientOp.Move));
    }

    [Fact]
    public void B7_UsingTheGateItself_GetsTheServersLine()
    {
        var (server, _) = ServerWithJanek(31, 25);
        using var _s = server;
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "Krata nie drgnie – porusza nią dźwignia."), 10, [.. Janek, "--click=32,25"]);
        Assert.Equal(Object("gate_closed"), server.World.Map.ObjectAt(32, 25));
    }

    // ===== B8 mining and woodcutting =====

    [Theory]
    [InlineData("pickaxe", 36, 7, 36, 6, "Wydobywasz: ", "Tym razem nic nie odpadło.", "iron_ore")]
    [InlineData("hand_axe", 7, 17, 6, 17, "Ścinasz: ", "Z tego cięcia nic nie będzie.", "plank")]
    public void B8_GatheringWithTheTool_YieldsIntoTheBackpack(string tool, int x, int y, int ox, int oy, string yield, string nothing, string material)
    {
        var (server, janek) = ServerWithJanek(x, y);
        using var _ = server;
        janek.Backpack[0] = (Item(tool), 1);
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, yield) || ClientRun.Shows(t, nothing), 10, [.. Janek, $"--click={ox},{oy}"]);
        Assert.Equal([(ox, oy)], Sent(server, ClientOp.UseTile).Select(Tile));
        Assert.Equal(1, server.World.Uses[(ox, oy)]);
        int got = janek.Backpack.Where(s => s.Id == Item(material)).Sum(s => s.Count);
        Assert.Equal(ClientRun.Shows(tree, yield), got > 0);
        Assert.Equal(got, WorldOf(tree).Backpack.Where(s => s.Id == Item(material)).Sum(s => s.Count));
    }

    [Fact]
    public void B8_MiningWithoutAPickaxe_IsRefusedAndTheTargetDropped()
    {
        var (server, janek) = ServerWithJanek(36, 7);
        using var _s = server;
        janek.Equipment[(int)EquipSlot.Tool2] = default;
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "Potrzebujesz kilofa."), 10, [.. Janek, "--click=36,6"]);
        Assert.Null(Field<(int, int)?>(Find<Main>(tree), "_mineTarget"));
        Assert.False(server.World.Uses.ContainsKey((36, 6)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MiningCooldown_LastsRulesMineMsOfTheWornMineSpeed(bool worn)
    {
        var (server, janek) = ServerWithJanek(36, 7);
        using var _ = server;
        if (!worn) (janek.Equipment[(int)EquipSlot.Tool2], janek.Backpack[1]) = (default, (Item("pickaxe"), 1));
        var tree = ClientRun.WithServer(server, t => Sent(server, ClientOp.UseTile).Count > 0, 10, [.. Janek, "--click=36,6"]);
        var overlay = Find<WorldOverlay>(tree);
        double ms = Field<double>(overlay, "_cdEnd") - Field<double>(overlay, "_cdStart");
        // The pickaxe's mineSpeed perk counts only where it is worn.
        Assert.Equal(Rules.MineMs(worn ? GameData.Default.ItemsByKey["pickaxe"].Perk("mineSpeed") : 0), ms, 3);
    }

    // ===== B9 fishing =====

    [Fact]
    public void B9_FishingWithTheRodInHand_CastsAgainAndAgain()
    {
        var (server, _) = ServerWithJanek(13, 36);
        using var _s = server;
        var tree = ClientRun.WithServer(server, _ => Sent(server, ClientOp.UseTile).Count == 2, 10, [.. Janek, "--click=10,36"]);
        Assert.Equal([(10, 36), (10, 36)], Sent(server, ClientOp.UseTile).Select(Tile));
        Assert.Contains("Zarzucasz wędkę… nic nie bierze.", ClientRun.Screen(tree));
        Assert.Empty(Sent(server, ClientOp.Move));
    }

    [Fact]
    public void FishingWater_NeedsTheRodInAToolSlot()
    {
        var (server, janek) = ServerWithJanek(13, 36);
        using var _ = server;
        (janek.Equipment[(int)EquipSlot.Tool1], janek.Backpack[1]) = (default, (Item("fishing_rod"), 1));
        // Without the rod in hand the water three tiles off is plain water, which no path reaches.
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "Nie da się tam dojść."), 10, [.. Janek, "--click=10,36"]);
        Assert.Empty(Sent(server, ClientOp.UseTile));
    }

    // ===== B10 look at things =====

    [Fact]
    public void B10_LookingAtAPlayer_AsksTheServerAndAtAnNpc_NamesItLocally()
    {
        var (server, _) = ServerWithJanek(27, 22);
        using var _s = server;
        var ola = Ola(server, 26, 24);
        Peer? peer = null;
        try
        {
            var tree = ClientRun.WithServer(server, Steps(
                // Both buttons on Ola: the right one first, then the left while it is held.
                (t => (peer ??= Peer.Join("ola@example.com", Password, ola.Id)) is not null && Seen(t, "Ola") is not null, t =>
                {
                    var at = ScreenOf(t, 26, 24);
                    Mouse(at, MouseButton.Right, true);
                    Mouse(at, MouseButton.Left, true);
                    Mouse(at, MouseButton.Left, false);
                    Mouse(at, MouseButton.Right, false);
                }),
                (t => ClientRun.Shows(t, "Patrzysz na: Ola, poziom 1"), t => CtrlRightClick(t, 29, 21)),
                (t => ClientRun.Shows(t, "Patrzysz na: Kupiec Bogdan"), Nothing)), 10, Janek);
            Assert.Equal([server.World.Player("Ola")!.Id], Sent(server, ClientOp.Inspect).Select(p => BitConverter.ToInt32(p)));
        }
        finally { peer?.Dispose(); }
    }

    // ===== B11 minimap =====

    private static byte[] Explored(SceneTree t) => Field<byte[]>(Find<Minimap>(t), "_seen");

    [Fact]
    public void B11_MinimapClick_WalksThereAndTheExploredMapIsKeptForHostAndCharacter()
    {
        var (server, janek) = ServerWithJanek();
        using (server)
        {
            // Panned 16 px (8 tiles) east, the minimap's middle is 8 tiles east of the player.
            var tree = ClientRun.WithServer(server, t => janek.X == 32 && janek.Y == 24, 15, [.. Janek, "--minimap-pan=16,0", "--uiclick=1174,79"]);
            Assert.Equal((32, 24), (janek.X, janek.Y));
            // The program's end saves the memory file.
            foreach (var main in tree.Root.GetChildren().OfType<Main>().ToList()) tree.Root.RemoveChild(main);
        }
        Assert.True(File.Exists(ProjectSettings.GlobalizePath("user://mapa/127.0.0.1_janek.bin")));
        // The next start, far away at 40,40, still knows the square around the spawn.
        var (again, _) = ServerWithJanek(40, 40);
        using var _a = again;
        var seen = Explored(ClientRun.WithServer(again, t => Me(t) is not null, 10, Janek));
        Assert.NotEqual(0, seen[24 * 48 + 24]);
        Assert.Equal(0, seen[2 * 48 + 2]);
    }

    [Fact]
    public void B11_TheSignpost_RevealsItsAreaOnTheMinimap()
    {
        var (server, _) = ServerWithJanek(22, 23);
        using var _s = server;
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "Okolica jest już na twojej mapie."), 10, [.. Janek, "--click=22,22"]);
        // The area "Dolina" is the whole map: its far corner is known without being seen.
        Assert.NotEqual(0, Explored(tree)[45 * 48 + 45]);
    }

    // ===== B12 day and night, areas, weather, world events =====

    [Fact]
    public void B12_DayAreaWeatherAndAWorldEvent_ComeFromTheStandInsClock()
    {
        var (server, _) = ServerWithJanek();
        using var _s = server;
        var sync = typeof(GameServer).GetProperty("Sync", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(server)!;
        var start = typeof(World).GetMethod("StartEvent", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var tree = ClientRun.WithServer(server, Steps(
            (t => Me(t) is not null && Find<DayClock>(t).TooltipText.Length > 0, _ =>
            {
                // The clock's own blood moon, as at the start of a night.
                lock (sync) start.Invoke(server.World, [(byte)1, Rules.NightMs, Environment.TickCount64, "Krwawa noc!"]);
            }),
            (t => ClientRun.Shows(t, "\"Krwawa noc!\""), Nothing)), 10, Janek);
        var world = WorldOf(tree);
        Assert.False(world.Night);
        // The stand-in started moments ago: early morning, half an hour to dusk.
        Assert.Matches("^Dzień, godz. 6:0\\d\nDo zmroku: ok. 30 minut$", Find<DayClock>(tree).TooltipText);
        Assert.Equal(["Dolina"], world.Areas.Select(a => a.Name));
        Assert.Equal(server.World.Weather, world.Weather);
        Assert.Equal(1, Field<int>(Find<Main>(tree), "_worldEvent"));
    }

    // ===== B13 creatures around =====

    [Fact]
    public void B13_ARatNoticesThePlayer_GrowlsComesAndBites()
    {
        var (server, janek) = ServerWithJanek(33, 38);
        using var _ = server;
        var rat = server.World.Creatures.Values.Single(c => c.X == 36 && c.Y == 38);
        rat.NextMoveAt = 0;
        var tree = ClientRun.WithServer(server, t => janek.Hp < 100 && ClientRun.Shows(t, $"\"{janek.Hp}/100\"") && At(Seen(t, "Szczur"), rat.X, rat.Y), 15, Janek);
        var seen = WorldOf(tree).Entities[rat.Id];
        Assert.Equal((rat.X, rat.Y), (seen.X, seen.Y));
        Assert.Equal(1, Math.Max(Math.Abs(rat.X - janek.X), Math.Abs(rat.Y - janek.Y)));
        // Its sound, named by its key, came to the client's audio.
        Assert.True(Field<Dictionary<string, double>>(Find<AudioManager>(tree), "_lastPlayed").ContainsKey("rat"));
    }

    [Fact]
    public void B13_ANpc_GreetsAPlayerComingNear()
    {
        var (server, _) = ServerWithJanek();
        using var _s = server;
        var tree = ClientRun.WithServer(server, t => Seen(t, "Kupiec Bogdan")?.Speech is not null, 10, [.. Janek, "--walk=99"]);
        Assert.Equal("Witaj, Janek!", Seen(tree, "Kupiec Bogdan")!.Speech);
        Assert.Contains("Kupiec Bogdan:[/color] Witaj, Janek!", ClientRun.Screen(tree));
    }

    [Fact]
    public void B13_ACreatureFarFromItsSpawn_GoesBackByTeleport()
    {
        var (server, _) = ServerWithJanek(26, 30);
        using var _s = server;
        // A wolf that chased someone off to 30,38, 13 tiles from its spawn at 43,39 (and 8 from Janek, out of its sight).
        var wolf = server.World.Creatures.Values.Single(c => c.X == 43 && c.Y == 39);
        (wolf.X, wolf.Y) = (30, 38);
        var tree = ClientRun.WithServer(server, Steps(
            (t => At(Seen(t, "Wilk"), 30, 38), _ => wolf.NextMoveAt = 0),
            (t => At(Seen(t, "Wilk"), 43, 39), Nothing)), 10, Janek);
        Assert.Equal((43, 39), (wolf.X, wolf.Y));
    }

    // ===== B14 map and effect updates =====

    [Fact]
    public void B14_TheLever_ChangesItselfAndTheGateAwayAndTheFxDemoShowsEveryEffect()
    {
        var (server, _) = ServerWithJanek(29, 25);
        using var _s = server;
        int demo = 0;
        var tree = ClientRun.WithServer(server, t =>
        {
            if (Me(t) is null) return false;
            demo = Math.Max(demo, WorldOf(t).SpellEffects.Count(e => e.Id <= -100));
            return WorldOf(t).Map!.ObjectAt(32, 25) == Object("gate_open");
        }, 10, [.. Janek, "--click=30,25", "--fxdemo"]);
        var world = WorldOf(tree);
        Assert.Equal(Object("lever_on"), world.Map!.ObjectAt(30, 25));
        // The demo puts one of each effect kind around the player (the renderer drops them as they end).
        Assert.Equal(Enum.GetValues<SpellFx>().Length, demo);
        Assert.Equal(server.World.Houses.Count, world.Buildings.Count);
    }
}
