/*
 * A plain stand-in of the game server, for running and testing the client: one connection. Its
 * task reads frames with Framing, logs each request on the server and hands it to the one handler
 * of its ClientOp, under the server's single lock (all state is shared and in memory). The login
 * requests (Login, AccountLogin, CreateAccount) come first; after CharacterList the client picks
 * or creates a character on the same connection; after LoginOk the player is in the world.
 * The handlers of the world requests are here; using map objects is in Objects.cs, chat, private
 * messages, VIP list, party and slash commands in Chat.cs.
 */
using System.Net.Sockets;
using Zenratro.Shared;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Server;

internal sealed partial class Session
{
    private readonly GameServer _server;
    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;
    private readonly object _sendLock = new();
    private Account? _account;
    private Character? _character;
    private Creature? _me;
    private readonly HashSet<(int, int)> _sentChunks = new();
    private readonly HashSet<int> _seen = new();

    public Session(GameServer server, TcpClient tcp)
    {
        _server = server;
        _tcp = tcp;
        _tcp.NoDelay = true;
        _stream = tcp.GetStream();
    }

    /// <summary>The player's creature while it is in the world.</summary>
    public Creature? Me => _me;

    private World World => _server.World;
    private Accounts Accounts => _server.Accounts;

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (await Framing.ReadAsync(_stream, ct) is { } data)
            {
                var op = (ClientOp)data[0];
                _server.Log(op, data[1..]);
                lock (_server.Sync)
                {
                    try { Dispatch(op, data); }
                    catch (ProtocolException e) { Console.WriteLine($"Uszkodzony pakiet {op}: {e.Message}"); }
                }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or OperationCanceledException or ProtocolException) { }
        finally
        {
            lock (_server.Sync) Leave();
            Close();
            _server.Remove(this);
        }
    }

    public void Close() => _tcp.Close();

    public void Send(PacketWriter packet)
    {
        try { lock (_sendLock) _stream.Write(Framing.Frame(packet.ToArray())); }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { Close(); }
    }

    /// <summary>One handler per request; unknown requests are ignored.</summary>
    private void Dispatch(ClientOp op, byte[] data)
    {
        var r = new PacketReader(data);
        r.U8();
        switch (op)
        {
            case ClientOp.Login: OnLogin(ref r); break;
            case ClientOp.AccountLogin: OnAccountLogin(ref r); break;
            case ClientOp.CreateAccount: OnCreateAccount(ref r); break;
            case ClientOp.SelectCharacter: OnSelectCharacter(ref r); break;
            case ClientOp.CreateCharacter: OnCreateCharacter(ref r); break;
            case ClientOp.BindEmail: OnBindEmail(ref r); break;
            case ClientOp.Move: OnMove(ref r); break;
            case ClientOp.OpenBags: OnOpenBags(ref r); break;
            case ClientOp.Turn: OnTurn(ref r); break;
            case ClientOp.PushPlayer: OnPushPlayer(ref r); break;
            case ClientOp.Inspect: OnInspect(ref r); break;
            case ClientOp.UseTile: OnUseTile(ref r); break;
            case ClientOp.Say: OnSay(ref r); break;
            case ClientOp.PrivateMessage: OnPrivateMessage(ref r); break;
            case ClientOp.Vip: OnVip(ref r); break;
            case ClientOp.Market: OnMarket(ref r); break;
            case ClientOp.Craft: OnCraft(ref r); break;
            case ClientOp.QuestLog: OnQuestLog(); break;
            case ClientOp.OutfitColors: OnOutfitColors(ref r); break;
            case ClientOp.Inventory: OnInventory(ref r); break;
            case ClientOp.PickUp: OnPickUp(ref r); break;
            case ClientOp.OpenBag: OnOpenBag(ref r); break;
            case ClientOp.Build: OnBuild(ref r); break;
            case ClientOp.Beehive: OnBeehive(ref r); break;
            case ClientOp.Talent: OnTalent(ref r); break;
            case ClientOp.Weekly: OnWeekly(ref r); break;
            case ClientOp.NpcTalk: OnNpcTalk(ref r); break;
            case ClientOp.Attack: OnAttack(ref r); break;
            case ClientOp.FightMode: OnFightMode(ref r); break;
            case ClientOp.CastAt: OnCastAt(ref r); break;
            case ClientOp.Respawn: OnRespawn(); break;
            case ClientOp.Logout: OnLogout(); break;
        }
    }

    // ===== login and account (A1–A8, A11) =====

    /// <summary>Refuses a client of another protocol version; true when refused.</summary>
    private bool WrongVersion(ushort version)
    {
        if (version == GameConstants.ProtocolVersion) return false;
        Send(Packets.Logout($"Nieaktualna wersja gry ({version}); serwer wymaga wersji {GameConstants.ProtocolVersion}."));
        Close();
        return true;
    }

    private void Fail(string reason)
    {
        Send(Packets.LoginFail(reason));
        Close();
    }

    /// <summary>Legacy login by character name; create 1 makes a new legacy character.</summary>
    private void OnLogin(ref PacketReader r)
    {
        ushort version = r.U16();
        string name = r.Str().Trim(), password = r.Str();
        bool create = r.U8() == 1;
        if (WrongVersion(version) || _me is not null) return;
        Character? c;
        if (create)
        {
            if (Accounts.NameProblem(name) is { } problem) { Fail(problem); return; }
            c = Accounts.CreateCharacter(name, null, password);
        }
        else
        {
            c = Accounts.FindCharacter(name);
            if (c is null || c.Password != password) { Fail("Zła nazwa postaci lub hasło."); return; }
            if (Online(c)) { Fail(InGame); return; }
        }
        Enter(c);
        if (c.Account is null)
            Send(Packets.AskEmail("Ta postać nie ma jeszcze konta. Podaj adres e-mail i hasło: istniejącego konta, żeby do niego dołączyć postać, albo nowe, żeby je założyć."));
    }

    /// <summary>Account login; a two-step account (see Accounts) also needs its code.</summary>
    private void OnAccountLogin(ref PacketReader r)
    {
        ushort version = r.U16();
        string email = r.Str().Trim(), password = r.Str();
        string code = r.Remaining > 0 ? r.Str().Trim() : "";
        if (WrongVersion(version) || _me is not null) return;
        var account = Accounts.Find(email);
        if (account is null || account.Password != password) { Fail("Zły adres e-mail lub hasło."); return; }
        if (account.Code is not null && code != account.Code)
        {
            Console.WriteLine($"[2FA] kod dla {account.Email}: {account.Code}");
            Send(Packets.TwoFactorRequired(code.Length == 0 ? "" : "Zły kod – spróbuj jeszcze raz."));
            Close();
            return;
        }
        _account = account;
        Send(Packets.CharacterList(account, ""));
    }

    private void OnCreateAccount(ref PacketReader r)
    {
        ushort version = r.U16();
        string email = r.Str().Trim(), password = r.Str();
        if (WrongVersion(version) || _me is not null) return;
        if (Accounts.Create(email, password, out var account) is { } problem) { Fail(problem); return; }
        _account = account;
        Send(Packets.CharacterList(account!, ""));
    }

    private void OnSelectCharacter(ref PacketReader r)
    {
        int id = r.I32();
        if (_account is null || _me is not null) return;
        var c = _account.Characters.Find(x => x.Id == id);
        if (c is null || Online(c)) { Send(Packets.CharacterList(_account, c is null ? "Nie ma takiej postaci na tym koncie." : InGame)); return; }
        Enter(c);
    }

    /// <summary>A new character on the signed-in account enters the world at once.</summary>
    private void OnCreateCharacter(ref PacketReader r)
    {
        string name = r.Str().Trim();
        if (_account is null || _me is not null) return;
        string? problem = _account.Characters.Count >= Rules.MaxCharactersPerAccount
            ? $"Na koncie może być najwyżej {Rules.MaxCharactersPerAccount} postaci."
            : Accounts.NameProblem(name);
        if (problem is not null) { Send(Packets.CharacterList(_account, problem)); return; }
        Enter(Accounts.CreateCharacter(name, _account, null));
    }

    /// <summary>
    /// Binds the legacy character in play to an account: an existing one (its password), or a new
    /// one, which first asks for the password twice (status 2).
    /// </summary>
    private void OnBindEmail(ref PacketReader r)
    {
        string email = r.Str().Trim(), password = r.Str(), repeat = r.Str();
        if (_character is null) return;
        if (_character.Account is not null) { Send(Packets.BindEmailResult(0, "Ta postać ma już konto " + _character.Account.Email + ".")); return; }
        var account = Accounts.Find(email);
        if (account is null)
        {
            if (repeat.Length == 0) { Send(Packets.BindEmailResult(2, "Nie ma konta z tym adresem – powtórz hasło, żeby je założyć.")); return; }
            if (repeat != password) { Send(Packets.BindEmailResult(0, "Hasła się różnią.")); return; }
            if (Accounts.Create(email, password, out account) is { } problem) { Send(Packets.BindEmailResult(0, problem)); return; }
        }
        else if (account.Password != password) { Send(Packets.BindEmailResult(0, "Złe hasło do tego konta.")); return; }
        _character.Account = account;
        account!.Characters.Add(_character);
        Send(Packets.BindEmailResult(1, $"Postać {_character.Name} należy teraz do konta {account.Email}."));
    }

    private const string InGame = "Ta postać jest już w grze.";

    private bool Online(Character c) => World.Creatures.Values.Any(x => x.Character == c);

    // ===== world (B1, B2, B4, B6, B10) =====

    /// <summary>B1: the player appears at its last tile (new characters at the map's spawn).</summary>
    private void Enter(Character c)
    {
        var map = World.Map;
        if (c.X < 0) (c.X, c.Y) = map.Spawn;
        (c.X, c.Y) = World.FreeTileNear(c.X, c.Y);
        _character = c;
        _me = new Creature { Id = World.NextId(), Kind = EntityKind.Player, Look = (ushort)c.Look, Name = c.Name, X = c.X, Y = c.Y, Dir = c.Dir,
            Hp = c.Hp, MaxHp = Rules.MaxHp(c.Level, c.Vocation), Character = c, Session = this };
        World.Add(_me);
        Console.WriteLine($"{c.Name} wchodzi do gry na ({c.X},{c.Y}).");

        if (c.Hp <= 0) Send(Packets.Death("Nie żyjesz. Odródź się, żeby wrócić do gry."));   // D10: left the game dead
        Send(Packets.LoginOk(_me.Id, map, Rules.PlayerStepMs(c.Level)));
        SendChunks();
        Send(Packets.EntityAdd(_me));
        _seen.Add(_me.Id);
        Send(Packets.PlayerStats(c));
        Send(Packets.Skills(c));
        if (c.SavedBags is { } bags) Send(Packets.OpenBags(bags));
        Send(Packets.Inventory(c));
        Send(Packets.KnownSpells(c));
        Send(Packets.Conditions(c, Environment.TickCount64));
        var (night, toChange) = World.DayPhase();
        Send(Packets.TimeOfDay(night, toChange));
        Send(Packets.Weather(World.Weather));
        if (World.Event.Kind != 0) Send(Packets.WorldEvent(World.Event.Kind, (int)(World.Event.EndsAt - Environment.TickCount64)));
        Send(Packets.Areas(map));
        Send(Packets.FightMode(c));
        Send(Packets.VipList(c.Vip.Select(n => (n, World.Creatures.Values.Any(p => p.Character?.Name.Equals(n, StringComparison.OrdinalIgnoreCase) == true)))));
        Send(Packets.PartyList([]));              // parties come with the social jobs: nobody is in one yet
        Send(Packets.Outfits(c));
        Send(Packets.BestiaryTrack(c));
        SendQuestMarks();
        Send(Packets.Buildings(World.Houses));
        foreach (var (tile, items) in World.GroundItems)
            if (World.InView(c.X, c.Y, tile.X, tile.Y)) Send(Packets.GroundItems(tile.X, tile.Y, items));
        UpdateView();
        foreach (var other in Others()) other.ShowCreature(_me);
        TellVipOwners();
    }

    /// <summary>The player leaves the world when its connection ends.</summary>
    private void Leave()
    {
        if (_me is null) return;
        LeaveParty();
        World.Creatures.Remove(_me.Id);
        foreach (var other in Others()) other.HideCreature(_me.Id);
        Console.WriteLine($"{_me.Name} wychodzi z gry.");
        _me = null;
        TellVipOwners();
    }

    /// <summary>B2: one step, or the rejection with the tile the player keeps.</summary>
    private void OnMove(ref PacketReader r)
    {
        byte dir = r.U8();
        if (_me is null || _character is null || !DirectionExtensions.IsValid(dir)) return;
        var (dx, dy) = ((Direction)dir).Offset();
        int tx = _me.X + dx, ty = _me.Y + dy;
        _me.Dir = dir;
        if (!Alive || !World.Map.CanStep(_me.X, _me.Y, tx, ty, World.Defs) || World.CreatureAt(tx, ty) is not null)
        {
            Send(Packets.MoveDenied(_me));
            return;
        }
        (_me.X, _me.Y) = (tx, ty);
        (_character.X, _character.Y, _character.Dir) = (tx, ty, dir);
        int stepMs = ((Direction)dir).StepDuration(Rules.PlayerStepMs(_character.Level));
        Send(Packets.EntityMove(_me, stepMs));
        SendChunks();
        UpdateView();
        foreach (var other in Others()) other.MoveCreature(_me, stepMs);
        if (World.Teleports.TryGetValue((tx, ty), out var to)) Teleport(to.X, to.Y);
    }

    /// <summary>B7: a link moves the player to the free tile nearest its destination.</summary>
    private void Teleport(int x, int y)
    {
        (_me!.X, _me.Y) = World.FreeTileNear(x, y);
        (_character!.X, _character.Y) = (_me.X, _me.Y);
        Send(Packets.EntityTeleport(_me));
        SendChunks();
        UpdateView();
        foreach (var other in Others()) other.TeleportCreature(_me);
    }

    /// <summary>B4: a new facing on the same tile, shown as a teleport in place.</summary>
    private void OnTurn(ref PacketReader r)
    {
        byte dir = r.U8();
        if (_me is null || _character is null || !DirectionExtensions.IsValid(dir)) return;
        _me.Dir = _character.Dir = dir;
        Send(Packets.EntityTeleport(_me));
        foreach (var other in Others()) other.TeleportCreature(_me);
    }

    /// <summary>
    /// B6: moves another player standing next to this one onto a free tile next to it, where the
    /// map lets it step; else a System line.
    /// </summary>
    private void OnPushPlayer(ref PacketReader r)
    {
        int id = r.I32();
        int tx = r.U16(), ty = r.U16();
        if (_me is null) return;
        var other = World.Creatures.GetValueOrDefault(id);
        if (other?.Session is null || other == _me) { SystemLine("Tego nie da się przesunąć."); return; }
        if (Math.Max(Math.Abs(other.X - _me.X), Math.Abs(other.Y - _me.Y)) > 1) { SystemLine("Podejdź bliżej, żeby przesunąć " + other.Name + "."); return; }
        if (DirectionExtensions.FromOffset(tx - other.X, ty - other.Y) is not { } dir
            || Math.Max(Math.Abs(tx - other.X), Math.Abs(ty - other.Y)) != 1
            || !World.Map.CanStep(other.X, other.Y, tx, ty, World.Defs) || World.CreatureAt(tx, ty) is not null)
        {
            SystemLine("Nie możesz tam przesunąć " + other.Name + ".");
            return;
        }
        other.Session.Pushed(dir, tx, ty);
    }

    /// <summary>This player is pushed one step: it and everyone who sees it get the move.</summary>
    private void Pushed(Direction dir, int tx, int ty)
    {
        (_me!.X, _me.Y, _me.Dir) = (tx, ty, (byte)dir);
        (_character!.X, _character.Y, _character.Dir) = (tx, ty, (byte)dir);
        int stepMs = dir.StepDuration(Rules.PlayerStepMs(_character.Level));
        Send(Packets.EntityMove(_me, stepMs));
        SendChunks();
        UpdateView();
        foreach (var other in Others()) other.MoveCreature(_me, stepMs);
        if (World.Teleports.TryGetValue((tx, ty), out var to)) Teleport(to.X, to.Y);
    }

    /// <summary>B10: a player looked at is described in a System line.</summary>
    private void OnInspect(ref PacketReader r)
    {
        int id = r.I32();
        if (_me is null || World.Creatures.GetValueOrDefault(id) is not { } c) return;
        if (c.Character is { } ch)
            SystemLine((c == _me ? "Patrzysz na siebie: " : "Patrzysz na: ") + $"{ch.Name}, poziom {ch.Level}, {Rules.VocationName(ch.Vocation, ch.Promoted)}"
                + ".");
        else
            SystemLine("Patrzysz na: " + c.Name + ".");
    }

    private void SystemLine(string text) => Send(Packets.Chat(0, "", text, ChatChannel.System));

    /// <summary>The bag windows the client has open; sent back (ServerOp.OpenBags) at the next entry.</summary>
    private void OnOpenBags(ref PacketReader r)
    {
        int n = r.U8();
        var bags = new List<(int, int, int)>(n);
        for (int i = 0; i < n; i++) bags.Add(((short)r.U16(), r.U8(), r.U8()));
        if (_character is not null) _character.SavedBags = bags;
    }

    // ===== what this player sees =====

    private IEnumerable<Session> Others() =>
        World.Creatures.Values.Where(c => c.Session is not null && c.Session != this).Select(c => c.Session!).ToList();

    /// <summary>Chunks that came into range and were not sent yet.</summary>
    private void SendChunks()
    {
        foreach (var (cx, cy) in World.ChunksAround(_me!.X, _me.Y))
            if (_sentChunks.Add((cx, cy))) Send(Packets.MapChunk(World.Map, cx, cy));
    }

    /// <summary>Spawns creatures that came into view and despawns those that left it.</summary>
    private void UpdateView()
    {
        foreach (var c in World.Creatures.Values)
        {
            bool inView = World.InView(_me!.X, _me.Y, c.X, c.Y);
            if (inView && _seen.Add(c.Id)) Send(Packets.EntityAdd(c));
            else if (!inView && _seen.Remove(c.Id)) Send(Packets.EntityRemove(c.Id));
        }
    }

    internal void ShowCreature(Creature c)
    {
        if (_me is not null && World.InView(_me.X, _me.Y, c.X, c.Y) && _seen.Add(c.Id)) Send(Packets.EntityAdd(c));
    }

    internal void HideCreature(int id)
    {
        if (_seen.Remove(id)) Send(Packets.EntityRemove(id));
    }

    internal void MoveCreature(Creature c, int stepMs)
    {
        if (_me is null) return;
        if (!World.InView(_me.X, _me.Y, c.X, c.Y)) HideCreature(c.Id);
        else if (_seen.Add(c.Id)) Send(Packets.EntityAdd(c));
        else Send(Packets.EntityMove(c, stepMs));
    }

    internal void TeleportCreature(Creature c)
    {
        if (_me is null) return;
        if (!World.InView(_me.X, _me.Y, c.X, c.Y)) HideCreature(c.Id);
        else if (_seen.Add(c.Id)) Send(Packets.EntityAdd(c));
        else Send(Packets.EntityTeleport(c));
    }

    /// <summary>A changed tile, for a player whose client holds its chunk.</summary>
    internal void TileChanged(int x, int y)
    {
        int n = GameConstants.ChunkSize;
        if (_sentChunks.Contains((x / n, y / n))) Send(Packets.TileUpdate(World.Map, x, y));
    }
}
