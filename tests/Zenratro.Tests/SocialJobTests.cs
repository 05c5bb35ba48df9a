using System.Net.Sockets;
using System.Reflection;
using Godot;
using Zenratro.Client;
using Zenratro.Client.UI;
using Zenratro.Server;
using Zenratro.Shared;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

using static Zenratro.Tests.ClientRun;

namespace Zenratro.Tests;

/// <summary>
/// A second player for the jobs that need two: the host runs one client at a time, so the other
/// player logs in over a plain connection as the client does (AccountLogin, SelectCharacter),
/// sends what a test makes it send and keeps what the stand-in sends it.
/// </summary>
internal sealed class Peer : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly List<byte[]> _got = new();

    public Peer(int port, string email, string password, int characterId)
    {
        _tcp = new TcpClient("127.0.0.1", port);
        _stream = _tcp.GetStream();
        Send(new PacketWriter(ClientOp.AccountLogin).U16(GameConstants.ProtocolVersion).Str(email).Str(password));
        Send(new PacketWriter(ClientOp.SelectCharacter).I32(characterId));
        _ = Task.Run(() =>
        {
            try { while (Framing.Read(_stream) is { } data) lock (_got) _got.Add(data); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        });
    }

    /// <summary>Joins the stand-in the client of this run plays on (its --port switch).</summary>
    public static Peer Join(string email, string password, int characterId) =>
        new(int.Parse(OS.GetCmdlineUserArgs().Last(a => a.StartsWith("--port="))["--port=".Length..]), email, password, characterId);

    public void Send(PacketWriter packet) => _stream.Write(Framing.Frame(packet.ToArray()));

    /// <summary>The payloads (after the opcode) of what came with that opcode, in order.</summary>
    public List<byte[]> Got(ServerOp op)
    {
        lock (_got) return _got.Where(d => d[0] == (byte)op).Select(d => d[1..]).ToList();
    }

    /// <summary>The texts of the Chat lines that came on that channel (from that speaker only, when one is named).</summary>
    public List<string> Lines(ChatChannel channel, string? from = null) =>
        Got(ServerOp.Chat).Select(Line).Where(l => l.Channel == channel && (from is null || l.From == from)).Select(l => l.Text).ToList();

    private static (string From, string Text, ChatChannel Channel) Line(byte[] payload)
    {
        var r = new PacketReader(payload);
        r.I32();
        return (r.Str(), r.Str(), (ChatChannel)r.U8());
    }

    public void Dispose() => _tcp.Dispose();
}

// Social jobs C1–C5 (chat and commands, private messages, VIP list, party, notices) through Main
// against the server stand-in, with a second player (a Peer) where the job needs two, and the
// client's chat rules under them.
public class SocialJobTests : ClientTest
{
    private const string Password = "Haslo123!";
    private static readonly string[] Janek = ["--name=jan@example.com", $"--password={Password}", "--autologin", "--charselect=0"];

    /// <summary>A stand-in with Janek's account (Janek enters at the spawn, 24,24) and Ola's, Ola on (x, y).</summary>
    private static (GameServer Server, Character Janek, Character Ola) JanekAndOla(int x, int y)
    {
        var server = new GameServer();
        server.Accounts.Create("jan@example.com", Password, out var janek);
        server.Accounts.Create("ola@example.com", Password, out var ola);
        var o = server.Accounts.CreateCharacter("Ola", ola, null);
        (o.X, o.Y) = (x, y);
        return (server, server.Accounts.CreateCharacter("Janek", janek, null), o);
    }

    /// <summary>Ola in the world before the client starts; the client's switches get the port.</summary>
    private static Peer OlaOnline(GameServer server, Character ola, out string port)
    {
        int p = server.Start(0);
        port = $"--port={p}";
        var peer = new Peer(p, "ola@example.com", Password, ola.Id);
        SpinWait.SpinUntil(() => peer.Got(ServerOp.LoginOk).Count > 0, 5000);
        return peer;
    }

    private static T Find<T>(SceneTree t) where T : Node => All(t.Root).OfType<T>().First();
    private static T Field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
    private static Client.World.ClientWorld WorldOf(SceneTree t) => Field<Client.World.ClientWorld>(Find<Main>(t), "_world");
    private static bool InGame(SceneTree t) => All(t.Root).OfType<Main>().Any() && WorldOf(t).Me is not null;

    private static List<string> Said(GameServer server) =>
        server.Received.Where(r => r.Op == ClientOp.Say).Select(r => new PacketReader(r.Payload).Str()).ToList();

    private static LineEdit ChatInput(SceneTree t) => All(t.Root).OfType<LineEdit>().First(l => l.PlaceholderText.StartsWith("Enter") || l.PlaceholderText.StartsWith("Prywatnie"));
    /// <summary>The chat tabs' titles (the stand-in's TabBar has no getter: the client never reads them).</summary>
    private static string[] Tabs(SceneTree t) =>
        Field<System.Collections.IList>(Find<TabBar>(t), "_tabs").Cast<object>().Select(tab => (string)tab.GetType().GetField("Title")!.GetValue(tab)!).ToArray();
    private static string PrivateLog(SceneTree t, string partner) =>
        All(t.Root).OfType<RichTextLabel>().First(l => l.Text.Contains("Rozmowa prywatna z: " + partner + ".")).Text;

    private static void Press(Key key)
    {
        foreach (bool down in new[] { true, false }) Input.ParseInputEvent(new InputEventKey { Keycode = key, Pressed = down });
    }

    /// <summary>A Ctrl + right click on the tile: the player menu, or the self menu in a party.</summary>
    private static void CtrlRightClick(SceneTree t, int x, int y)
    {
        var at = t.Root.GetCanvasTransform() * new Vector2(x * 32 + 16, y * 32 + 16);
        Mouse(at, MouseButton.Right, true, ctrl: true);
        Mouse(at, MouseButton.Right, false, ctrl: true);
    }

    private static bool MenuOpen(SceneTree t) => All(t.Root).OfType<PopupMenu>().Any(p => p.Visible);

    private static readonly Action<SceneTree> Nothing = _ => { };

    // ===== C1 local chat and chat commands =====

    [Fact]
    public void C1_SaySwitch_SpeaksToThePlayersAroundAndAnUnknownCommandGetsASystemLine()
    {
        var (server, _, ola) = JanekAndOla(26, 24);
        using var _s = server;
        using var peer = OlaOnline(server, ola, out var port);
        // NPCs nearby may greet Ola on the same channel.
        var tree = ClientRun.Until(t => ClientRun.Shows(t, "Nieznane polecenie: /nieznane.") && peer.Lines(ChatChannel.Say, "Janek").Count > 0, 10,
            [.. Janek, "--say=Dzień dobry | /nieznane", port]);
        Assert.Equal(["Dzień dobry"], peer.Lines(ChatChannel.Say, "Janek"));
        Assert.Contains("Janek:[/color] Dzień dobry", ClientRun.Screen(tree));
        Assert.Equal("Dzień dobry", WorldOf(tree).Me!.Speech);
    }

    [Fact]
    public void C1_ChatKey_FocusesTheLineEnterSendsItAndAnEmptyLineSendsNothing()
    {
        var (server, _, _) = JanekAndOla(26, 24);
        using var _s = server;
        var tree = ClientRun.WithServer(server, Steps(
            (t => InGame(t) && !ChatInput(t).HasFocus(), _ => Press(Key.Enter)),
            (t => ChatInput(t).HasFocus(), t => { ChatInput(t).Text = "Witam wszystkich"; Press(Key.Enter); }),
            (t => ClientRun.Shows(t, "Janek:[/color] Witam wszystkich") && !ChatInput(t).HasFocus(), _ => Press(Key.Enter)),
            (t => ChatInput(t).HasFocus(), t => { ChatInput(t).Text = "   "; Press(Key.Enter); }),
            (t => !ChatInput(t).HasFocus(), Nothing)), 10, Janek);
        Assert.Equal(["Witam wszystkich"], Said(server));
        Assert.Equal("", ChatInput(tree).Text);
    }

    // ===== C2 private messages =====

    [Fact]
    public void C2_PrivateMessage_ReachesThePartnerAndBothLinesGoToHerTab()
    {
        var (server, _, ola) = JanekAndOla(40, 40);
        using var _s = server;
        using var peer = OlaOnline(server, ola, out var port);
        var tree = ClientRun.Until(Steps(
            (_ => peer.Lines(ChatChannel.PrivateReceive).Count > 0, _ => peer.Send(new PacketWriter(ClientOp.PrivateMessage).Str("Janek").Str("Hej Janku"))),
            (t => ClientRun.Shows(t, "✉ Ola: Hej Janku"), Nothing)), 10, [.. Janek, "--say=@pm Ola Cześć Olu", port]);
        // Janek's line, then the echo of her own.
        Assert.Equal(["Cześć Olu", "Hej Janku"], peer.Lines(ChatChannel.PrivateReceive));
        // The own echo names the partner: one tab, "Ola", holds both lines.
        Assert.Equal(["Ogólny", "● Ola"], Tabs(tree));
        var log = PrivateLog(tree, "Ola");
        Assert.Contains("Janek:[/color] Cześć Olu", log);
        Assert.Contains("Ola:[/color] Hej Janku", log);
    }

    [Fact]
    public void C2_MessageOnTheTabOfAnOfflineName_GetsTheErrorLineAndNotice()
    {
        var (server, _, _) = JanekAndOla(40, 40);
        using var _s = server;
        var tree = ClientRun.WithServer(server, Steps(
            (t => InGame(t) && Tabs(t).Length == 2, _ => Press(Key.Enter)),
            (t => ChatInput(t).HasFocus(), t => { ChatInput(t).Text = "Hej"; Press(Key.Enter); }),
            (t => ClientRun.Shows(t, "\"⚠ Nie ma gracza o nicku Nikt.\""), Nothing)), 10, [.. Janek, "--pm=Nikt"]);
        var pm = new PacketReader(server.Received.Single(r => r.Op == ClientOp.PrivateMessage).Payload);
        Assert.Equal(("Nikt", "Hej"), (pm.Str(), pm.Str()));
        Assert.Contains("[color=#ff5a4a]Nie ma gracza o nicku Nikt.[/color]", Field<RichTextLabel>(Find<Main>(tree), "_chatLog").Text);
    }

    // ===== C3 VIP list =====

    [Fact]
    public void C3_VipList_AddsAPlayerAndShowsHimComingAndGoing()
    {
        var (server, janek, ola) = JanekAndOla(40, 40);
        using var _s = server;
        var peer = OlaOnline(server, ola, out var port);
        try
        {
            LineEdit Name(SceneTree t) => All(t.Root).OfType<LineEdit>().First(l => l.PlaceholderText == "Imię postaci + Enter");
            var tree = ClientRun.Until(Steps(
                (InGame, t => ClientRun.Click(t, "+ Dodaj")),
                (t => Name(t).IsVisibleInTree() && Name(t).HasFocus(), t => { Name(t).Text = "Ola"; Press(Key.Enter); }),
                (t => ClientRun.Shows(t, "\"  1/1 w grze\""), _ => peer.Dispose()),
                (t => ClientRun.Shows(t, "\"  0/1 w grze\""), Nothing)), 10, [.. Janek, port]);
            Assert.Equal(["Ola"], janek.Vip);
            Assert.Contains("\"Ola\"", ClientRun.Screen(tree));   // her row (she is out of view: no battle list row)
        }
        finally { peer.Dispose(); }
    }

    // ===== C4 party =====

    [Fact]
    public void C4_Party_InviteAcceptedByTheOtherPlayerThenLeft()
    {
        var (server, janek, ola) = JanekAndOla(25, 24);
        using var _s = server;
        using var peer = OlaOnline(server, ola, out var port);
        Dictionary<int, bool> party = [];
        var tree = ClientRun.Until(Steps(
            (t => InGame(t) && WorldOf(t).Entities.Values.Any(e => e.Name == "Ola"), t => CtrlRightClick(t, 25, 24)),
            (MenuOpen, t => ClickMenuItem(t, 2, 6)),                         // "Zaproś do drużyny"
            (_ => peer.Lines(ChatChannel.Party).Count > 0, _ => peer.Send(new PacketWriter(ClientOp.Say).Str("/druzyna dolacz Janek"))),
            (t => WorldOf(t).Party.Count == 2, t => { party = new(WorldOf(t).Party); CtrlRightClick(t, 24, 24); }),
            (MenuOpen, t => ClickMenuItem(t, 0, 1)),                         // "Opuść drużynę"
            (t => WorldOf(t).Party.Count == 0 && ClientRun.Shows(t, "Opuszczasz drużynę."), Nothing)), 10, [.. Janek, port]);
        // Janek's invitation and leave around Ola's acceptance.
        Assert.Equal(["/druzyna zapros Ola", "/druzyna dolacz Janek", "/druzyna opusc"], Said(server));
        // Janek invited, so he led: the shields over both, his the leader's.
        var janekId = WorldOf(tree).MyId;
        Assert.Equal(2, party.Count);
        Assert.True(party[janekId]);
        Assert.False(party.Single(p => p.Key != janekId).Value);
        Assert.Contains("[Drużyna] Ola:[/color] [color=#c8f5cc]dołącza do drużyny.", ClientRun.Screen(tree));
        Assert.Contains("Drużyna się rozpadła.", peer.Lines(ChatChannel.System));
    }

    // ===== C5 notices and announcements =====

    [Fact]
    public void C5_BannersOfTheSwitchAndOfALevelGainedOnTheServer()
    {
        var server = new GameServer();
        using var _s = server;
        server.Accounts.Create("jan@example.com", Password, out var account);
        var janek = server.Accounts.CreateCharacter("Janek", account, null);
        (janek.X, janek.Y, janek.Exp) = (35, 38, Rules.ExpForLevel(2) - 1);
        foreach (var c in server.World.Creatures.Values) c.NextMoveAt = long.MaxValue;
        server.World.Creatures.Values.Single(c => c.X == 36 && c.Y == 38).Hp = 1;
        var titles = new HashSet<string>();
        // The kill comes after a step there and back, when the creatures around have come in.
        var tree = ClientRun.WithServer(server, t =>
        {
            if (!InGame(t)) return false;
            foreach (var e in Field<System.Collections.IList>(Find<LevelBanner>(t), "_entries"))
                titles.Add((string)e.GetType().GetField("Title")!.GetValue(e)!);
            return titles.Contains("Poziom 2!");
        }, 15, [.. Janek, "--banner", "--walk=WE", "--click=36,38"]);
        Assert.Equal(["Magia: 6", "Poziom 2!", "Poziom 349!"], titles.Order());
        Assert.Equal(2, janek.Level);
    }

    // ===== the client's chat rules =====

    [Fact]
    public void ChatLines_GoToTheMainLogAPrivateTabOrTheNoticesByChannel()
    {
        var handle = typeof(Main).GetMethod("HandlePacket", BindingFlags.NonPublic | BindingFlags.Instance)!;
        byte[] Line(ChatChannel channel, string name, string text, string? partner = null)
        {
            var w = new PacketWriter(ServerOp.Chat).I32(0).Str(name).Str(text).U8((byte)channel);
            if (partner is not null) w.Str(partner);
            return w.ToArray();
        }
        int frame = 0;
        var tree = ClientRun.Until(t =>
        {
            if (frame++ == 1)
                foreach (var line in new[]
                {
                    Line(ChatChannel.Say, "Ola", "witam"), Line(ChatChannel.Party, "Ola", "idziemy"), Line(ChatChannel.Event, "", "Krwawa noc!"),
                    Line(ChatChannel.Private, "", "Nie ma gracza o nicku Nikt."), Line(ChatChannel.PrivateReceive, "Janek", "psst", "Ola"),
                })
                    handle.Invoke(Find<Main>(t), [line]);
            return frame > 3;
        }, 5);
        var main = Find<Main>(tree);
        string log = Field<RichTextLabel>(main, "_chatLog").Text;
        Assert.Contains("[color=#f5e663]Ola:[/color] witam", log);
        Assert.Contains("[Drużyna] Ola:[/color] [color=#c8f5cc]idziemy", log);
        Assert.Contains("[color=#7fc8ff]Krwawa noc![/color]", log);
        Assert.Contains("[color=#ff5a4a]Nie ma gracza o nicku Nikt.[/color]", log);
        Assert.DoesNotContain("psst", log);
        // A private line goes to the tab its trailing name gives, whoever wrote it.
        Assert.Equal(["Ogólny", "● Ola"], Tabs(tree));
        Assert.Contains("Janek:[/color] psst", PrivateLog(tree, "Ola"));
        string Notices(string feed) => string.Join("|", Field<NoticeFeed>(main, feed).GetChildren().OfType<Label>().Select(l => l.Text));
        Assert.Equal("Krwawa noc!", Notices("_notices"));
        Assert.Equal("⚠ Nie ma gracza o nicku Nikt.|✉ Janek: psst", Notices("_pmNotices"));
    }

    [Fact]
    public void PrivateLine_FromANameWithAGuildTail_MarksItsOwnTabWhileAnotherTabIsShown()
    {
        var handle = typeof(Main).GetMethod("HandlePacket", BindingFlags.NonPublic | BindingFlags.Instance)!;
        static byte[] Pm(string name) => new PacketWriter(ServerOp.Chat).I32(0).Str(name).Str("hej").U8((byte)ChatChannel.PrivateReceive).ToArray();
        int frame = 0;
        var tree = ClientRun.Until(t =>
        {
            if (frame == 1) { handle.Invoke(Find<Main>(t), [Pm("Ola")]); Find<TabBar>(t).CurrentTab = 1; }
            if (frame == 2) handle.Invoke(Find<Main>(t), [Pm("Zofia [Kupcy]")]);
            return ++frame > 3;
        }, 5);
        // Zofia's tab is stored under her plain name and gets the unread dot; Ola's stays shown.
        Assert.Equal(["Ogólny", "Ola", "● Zofia"], Tabs(tree));
    }
}
