/*
 * Runs the real client with ClientRun against an in-process GameServer, then checks the screen
 * text and the server's log of received packets. Every test builds its own GameServer in a using
 * block, so accounts and world state never carry over between tests. Accounts and characters are
 * seeded straight into server.Accounts before the client starts. Command-line flags then steer the
 * client through the login path. ClientRun.WithServer runs frames until the condition holds or the
 * seconds given after it run out, and returns the scene tree for the assertions.
 */
using System.Net;
using System.Net.Sockets;
using Godot;
using Zenratro.Server;
using Zenratro.Shared.Protocol;

namespace Zenratro.Tests;

// Login, account and entering the world (jobs A1–A11, B1) against the server stand-in.
public class AccountJobTests : ClientTest
{
    /// <summary>
    /// Meets the client's password-strength rule; the weak-password test shows that a shorter,
    /// plainer one is refused before any packet leaves.
    /// </summary>
    private const string Password = "Haslo123!";
    /// <summary>
    /// The embedded quotes make Shows match the whole label text, not a fragment of some longer
    /// line.
    /// </summary>
    private static bool AtCharacterSelect(SceneTree t) => ClientRun.Shows(t, "\"Utwórz postać\"");
    private static bool InGame(SceneTree t) => ClientRun.Shows(t, "\"Analizator\"");
    /// <summary>
    /// True once the server logged at least one packet with that opcode, which proves the client
    /// got past its own checks and actually sent it.
    /// </summary>
    private static bool Sent(GameServer s, ClientOp op) => s.Received.Any(r => r.Op == op);

    /// <summary>
    /// Seeds an account holding the given characters, so a test can start straight at the character
    /// list.
    /// </summary>
    private static Account NewAccount(GameServer server, string email, params string[] characters)
    {
        // Create returns null on success and an error otherwise, so Assert.Null fails the test on
        // any refusal; the account comes back through the out parameter.
        Assert.Null(server.Accounts.Create(email, Password, out var account));
        // The null third argument means the character has no password of its own, unlike the
        // legacy characters made with a null account and the password "x".
        foreach (var name in characters) server.Accounts.CreateCharacter(name, account, null);
        return account!;
    }

    [Fact]
    public void A1_AccountLogin_ShowsTheAccountsCharacters()
    {
        using var server = new GameServer();
        NewAccount(server, "jan@example.com", "Janek");
        // Waits for the character's name rather than for the select screen alone, so the run only
        // ends once the list has been filled from the server's reply.
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "Janek"), 10,
            "--name=jan@example.com", $"--password={Password}", "--autologin");
        Assert.True(AtCharacterSelect(tree));
        Assert.Contains("\"Konto: jan@example.com\"", ClientRun.Screen(tree));
        Assert.True(Sent(server, ClientOp.AccountLogin));
    }

    [Fact]
    public void A2_AccountCreation_CreatesTheAccountAndOpensCharacterSelect()
    {
        using var server = new GameServer();
        var tree = ClientRun.WithServer(server, AtCharacterSelect, 10,
            "--create", "--name=nowy@example.com", $"--password={Password}", "--autologin");
        Assert.True(AtCharacterSelect(tree));
        Assert.NotNull(server.Accounts.Find("nowy@example.com"));
    }

    [Fact]
    public void A2_WeakPassword_IsRefusedByTheClientBeforeConnecting()
    {
        using var server = new GameServer();
        // The condition never holds, so the client runs the full 1.5 s; any connection attempt
        // would have time to show up in Received.
        var tree = ClientRun.WithServer(server, _ => false, 1.5,
            "--create", "--name=nowy@example.com", "--password=slabe", "--autologin");
        Assert.Contains("\"Hasło musi", ClientRun.Screen(tree));
        // An empty log proves the refusal happened on the client, before it connected.
        Assert.Empty(server.Received);
    }

    [Fact]
    public void A3_TwoStepCode_IsAskedForAndThenAccepted()
    {
        using var server = new GameServer();
        NewAccount(server, "2fa.jan@example.com");
        // The server computes the current second-step code for the account; passing it through
        // --code lets the client answer the prompt without typing.
        var code = server.Accounts.CodeFor("2fa.jan@example.com");
        var tree = ClientRun.WithServer(server, AtCharacterSelect, 10,
            "--name=2fa.jan@example.com", $"--password={Password}", $"--code={code}", "--autologin");
        Assert.True(AtCharacterSelect(tree));
        // The first login has no code, the second (on a new connection) carries it.
        Assert.Equal(2, server.Received.Count(r => r.Op == ClientOp.AccountLogin));
    }

    [Fact]
    public void A4_LegacyCharacter_IsCreatedAndEntersTheWorld()
    {
        using var server = new GameServer();
        // A name without '@' and the password "x" go through: the strength rule that stops the
        // weak password does not apply to this kind of character.
        var tree = ClientRun.WithServer(server, InGame, 10, "--create", "--name=Stary", "--password=x", "--autologin");
        Assert.True(InGame(tree));
        // The password sits on the character itself, which shows no account was made for it.
        Assert.Equal("x", server.Accounts.FindCharacter("Stary")?.Password);
    }

    [Fact]
    public void A5_B1_PlayingACharacter_EntersTheWorldAtItsSpawn()
    {
        using var server = new GameServer();
        NewAccount(server, "jan@example.com", "Janek");
        // --charselect=0 plays the first character in the list.
        var tree = ClientRun.WithServer(server, InGame, 10,
            "--name=jan@example.com", $"--password={Password}", "--autologin", "--charselect=0");
        Assert.True(InGame(tree));
        Assert.True(Sent(server, ClientOp.SelectCharacter));
        var me = server.Accounts.FindCharacter("Janek")!;
        // The position is read from the server's Character record, so it reflects where the server
        // placed the character on entering.
        Assert.Equal(server.World.Map.Spawn, (me.X, me.Y));
    }

    [Fact]
    public void A6_NewCharacter_IsCreatedOnTheAccount()
    {
        using var server = new GameServer();
        var account = NewAccount(server, "jan@example.com");
        var tree = ClientRun.WithServer(server, InGame, 10,
            "--name=jan@example.com", $"--password={Password}", "--autologin", "--newchar=Nowak");
        Assert.True(InGame(tree));
        Assert.Contains(account.Characters, c => c.Name == "Nowak");
    }

    [Fact]
    public void A7_LeavingTheAccount_ReturnsToTheLoginForm()
    {
        using var server = new GameServer();
        NewAccount(server, "jan@example.com");
        // The flag makes the click happen only once; after it, the condition waits for the login
        // button instead of the select screen.
        bool clicked = false;
        var tree = ClientRun.WithServer(server, t =>
        {
            if (!clicked && AtCharacterSelect(t)) { ClientRun.Click(t, "Wyloguj z konta"); clicked = true; }
            return clicked && ClientRun.Shows(t, "\"Zaloguj\"");
        }, 10, "--name=jan@example.com", $"--password={Password}", "--autologin");
        Assert.False(AtCharacterSelect(tree));
        Assert.Contains("\"Zaloguj\"", ClientRun.Screen(tree));
    }

    [Fact]
    public void A8_BindingTheEmail_CreatesTheAccountAfterTheRepeatAndMovesTheCharacter()
    {
        using var server = new GameServer();
        // A character with no account and its own password, the starting point for binding an
        // e-mail.
        server.Accounts.CreateCharacter("Stary", null, "x");
        // Both sides must agree before the run ends: the server holds the new account and the
        // client shows its address.
        var tree = ClientRun.WithServer(server, t => server.Accounts.Find("stary@example.com") is not null && ClientRun.Shows(t, "stary@example.com"), 10,
            "--name=Stary", "--password=x", "--autologin", $"--bindemail=stary@example.com,{Password}");
        var account = server.Accounts.Find("stary@example.com");
        Assert.NotNull(account);
        Assert.Contains(account!.Characters, c => c.Name == "Stary");
        Assert.Equal(2, server.Received.Count(r => r.Op == ClientOp.BindEmail));   // status 2 asks for the repeat
    }

    [Fact]
    public void A8_AskedAgainAfterAFailedAutoFill_TheUserTypesTheRepeat()
    {
        using var server = new GameServer();
        server.Accounts.CreateCharacter("Stary", null, "x");
        // Calls Main's private packet handler by reflection to feed it an AskEmail packet
        // directly, as if the server had sent one.
        var handle = typeof(Client.Main).GetMethod("HandlePacket", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        static Client.UI.EmailBindPanel Panel(SceneTree t) => ClientRun.All(t.Root).OfType<Client.UI.EmailBindPanel>().Single();
        // Each pair is a condition and an action; the action runs in the frame where its condition
        // first holds.
        ClientRun.WithServer(server, ClientRun.Steps(
            // The switch's address has no '@': the AutoFill is refused before it is sent.
            (t => ClientRun.Shows(t, "\"Podaj poprawny adres e-mail.\""), t =>
                handle.Invoke(ClientRun.All(t.Root).OfType<Client.Main>().Single(), [new PacketWriter(ServerOp.AskEmail).Str("Przypisz e-mail.").ToArray()])),
            (t => ClientRun.Shows(t, "\"Przypisz e-mail.\""), t =>
            {
                // The panel's first field takes the address and the second takes the password.
                var fields = ClientRun.All(Panel(t)).OfType<LineEdit>().ToArray();
                (fields[0].Text, fields[1].Text) = ("stary@example.com", Password);
                // A press and a release at the centre of the save button, so the click passes
                // through the same input path a user's would.
                var at = ClientRun.All(Panel(t)).OfType<Button>().First(b => b.Text == "Zapisz").GetGlobalRect().GetCenter();
                ClientRun.Mouse(at, MouseButton.Left, true);
                ClientRun.Mouse(at, MouseButton.Left, false);
            }),
            (t => ClientRun.Shows(t, "\"Nie ma konta z tym adresem – powtórz hasło, żeby je założyć.\""), _ => { })), 10,
            "--name=Stary", "--password=x", "--autologin", $"--bindemail=stary,{Password}");
        // The server asked for the password again and the test stops there, so no account exists
        // yet and exactly one BindEmail packet arrived.
        Assert.Null(server.Accounts.Find("stary@example.com"));
        Assert.Single(server.Received, r => r.Op == ClientOp.BindEmail);
    }

    [Fact]
    public void A9_TheLoginIsRememberedForTheNextStart()
    {
        using var server = new GameServer();
        NewAccount(server, "pamietaj@example.com");
        // Logs in once with an explicit host, so the client stores both the address and the host.
        ClientRun.WithServer(server, AtCharacterSelect, 10, "--name=pamietaj@example.com", $"--password={Password}", "--autologin", "--host=localhost");
        // A second run with no login flags: whatever the form shows can only come from what the
        // first run saved.
        var tree = ClientRun.Until(_ => false, 1, "--quit-after=0.5");
        var screen = ClientRun.Screen(tree);
        Assert.Contains("\"pamietaj@example.com\"", screen);
        Assert.Contains("\"localhost\"", screen);
    }

    [Fact]
    public void A10_PasswordHelp_OpensTheSiteInTheBrowser()
    {
        // Console output is captured to catch the line the client writes when it opens a URL;
        // finally restores it even when the run throws.
        var output = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(output);
        try
        {
            bool clicked = false;
            // Clicks in the first frame and returns false, then ends on the next frame, which
            // gives the click one frame to take effect.
            ClientRun.Until(t => { if (!clicked) { ClientRun.Click(t, "Nie pamiętasz hasła?"); clicked = true; return false; } return true; }, 2);
        }
        finally { Console.SetOut(stdout); }
        Assert.Contains("ShellOpen: http", output.ToString());
    }

    [Fact]
    public void A11_WrongPassword_IsRefusedWithTheServersReason()
    {
        using var server = new GameServer();
        NewAccount(server, "jan@example.com");
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "Zły adres e-mail lub hasło."), 10,
            "--name=jan@example.com", "--password=Zle-haslo1", "--autologin");
        Assert.Contains("\"Zaloguj\"", ClientRun.Screen(tree));
        Assert.Contains("Zły adres e-mail lub hasło.", ClientRun.Screen(tree));
    }

    [Fact]
    public void A11_NoServer_ShowsThatTheServerIsUnavailable()
    {
        // Runs a client with no server behind it against the given port and waits up to 8 s for
        // the error.
        static string LoginTo(int port) => ClientRun.Screen(ClientRun.Until(t => ClientRun.Shows(t, "Serwer jest niedostępny"), 8,
            "--name=jan@example.com", $"--password={Password}", "--autologin", $"--port={port}"));
        int port;
        // Start(0) takes a free port, and disposing the server closes it again, so nothing listens
        // there and the connection is refused.
        using (var probe = new GameServer()) { port = probe.Start(0); }
        Assert.Contains("Serwer jest niedostępny", LoginTo(port));

        // A listener that never accepts (its backlog is full): the connect times out after 5 s.
        using var listener = new Socket(SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(0);
        port = ((IPEndPoint)listener.LocalEndPoint!).Port;
        // This connection takes the only queued slot, so the client's own connect hangs instead of
        // being refused; the 8 s wait covers the 5 s timeout.
        using var queued = new TcpClient("127.0.0.1", port);
        Assert.Contains("Serwer jest niedostępny", LoginTo(port));
    }
}
