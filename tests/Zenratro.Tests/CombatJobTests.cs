using System.Globalization;
using System.Net.Sockets;
using Godot;
using Zenratro.Client.UI;
using Zenratro.Server;
using Zenratro.Shared;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Tests;

// Combat jobs D1–D11 against the server stand-in, and the rules they rest on.
public class CombatJobTests : ClientTest
{
    private const string Password = "Haslo123!";
    /// <summary>The host is given: the client remembers the last one, and the hotkey file is named after it.</summary>
    private static readonly string[] Play = ["--name=jan@example.com", $"--password={Password}", "--host=127.0.0.1", "--autologin", "--charselect=0"];

    /// <summary>
    /// A fresh stand-in whose monsters stay where the map puts them (rats at 36,38 and 40,41, a wolf
    /// at 43,39, a spider at 38,43), and one level-1 character standing at (x, y).
    /// </summary>
    private static (GameServer Server, Character Me) Arena(int x, int y)
    {
        var server = new GameServer();
        server.Accounts.Create("jan@example.com", Password, out var account);
        var me = server.Accounts.CreateCharacter("Janek", account, null);
        (me.X, me.Y) = (x, y);
        foreach (var c in server.World.Creatures.Values) c.NextMoveAt = long.MaxValue;
        return (server, me);
    }

    /// <summary>Makes the character a healthy caster of that vocation and level.</summary>
    private static void Caster(Character me, int vocation, int level)
    {
        (me.Vocation, me.Level, me.Exp) = (vocation, level, Rules.ExpForLevel(level));
        (me.Hp, me.Mana) = (Rules.MaxHp(level, vocation), Rules.MaxMana(level, vocation));
    }

    /// <summary>
    /// Key 1 fires hotkey 1 of the character's bar, bound to an action as the hotkey settings save
    /// it; the key bindings are the defaults (no saved sterowanie.cfg).
    /// </summary>
    private static UserFiles Hotkey(string action, bool aim) =>
        new UserFiles().With("skroty/127.0.0.1_janek.cfg", "skroty", ("klawisz0", (long)Key.Key1), ("akcja0", action), ("kursor0", aim))
            .With("sterowanie.cfg", "");

    /// <summary>The default key bindings (Tab: next target), whatever other runs saved.</summary>
    private static UserFiles DefaultKeys() => new UserFiles().With("sterowanie.cfg", "");

    /// <summary>
    /// In the stand-in's 1280x720 window the right column runs on under the chat bar; with the VIP
    /// list and the hunt analyzer hidden, the "Walka" list sits above it and takes clicks.
    /// </summary>
    private static UserFiles BattleListInReach() =>
        new UserFiles().With("interfejs.cfg", "ui", ("vip_widoczny", false), ("analizator_widoczny", false));

    /// <summary>
    /// user:// settings files holding only the values given (no section: no file) for one run; other
    /// runs' files are put back afterwards.
    /// </summary>
    private sealed class UserFiles : IDisposable
    {
        private readonly List<(string Path, byte[]? Before)> _files = new();

        public UserFiles With(string file, string section, params (string Key, Variant Value)[] values)
        {
            string path = ProjectSettings.GlobalizePath("user://" + file);
            _files.Add((path, File.Exists(path) ? File.ReadAllBytes(path) : null));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Delete(path);
            if (section.Length == 0) return this;
            var cfg = new ConfigFile();
            foreach (var (key, value) in values) cfg.SetValue(section, key, value);
            cfg.Save(path);
            return this;
        }

        public void Dispose()
        {
            foreach (var (path, before) in _files)
                if (before is null) File.Delete(path);
                else File.WriteAllBytes(path, before);
        }
    }

    private static Creature MonsterAt(GameServer server, int x, int y) => server.World.Creatures.Values.Single(c => c.X == x && c.Y == y);

    private static List<int> Attacks(GameServer server) =>
        server.Received.Where(r => r.Op == ClientOp.Attack).Select(r => BitConverter.ToInt32(r.Payload)).ToList();

    private static List<string> Said(GameServer server) =>
        server.Received.Where(r => r.Op == ClientOp.Say).Select(r => new PacketReader(r.Payload).Str()).ToList();

    /// <summary>
    /// Clicks the first visible control showing that text (a "Walka" row: the nearest creature of
    /// that name) once it has been shown for a few frames, so that it is laid out; then true.
    /// </summary>
    private static Func<SceneTree, bool> ClickOnce(string text)
    {
        int seen = 0;
        return t =>
        {
            if (seen < 3 && ClientRun.Shows(t, $"\"{text}\"") && ++seen == 3) ClientRun.Click(t, text);
            return seen >= 3;
        };
    }

    [Fact]
    public void D1_ClickingAMonster_AttacksItUntilItDiesAndLeavesItsCorpse()
    {
        var (server, me) = Arena(42, 39);
        using var _ = server;
        // The map's only wolf, on this week's board: its kill still counts there once none is alive.
        me.Week = ISOWeek.GetYear(DateTime.Now) * 100 + ISOWeek.GetWeekOfYear(DateTime.Now);
        me.Challenges.Add(new ChallengeProgress { Key = "kill:wolf" });
        var wolf = MonsterAt(server, 43, 39);
        wolf.Hp = 1;
        // The click comes after a step there and back, when the creatures around have come in.
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "1× Wilk"), 15, [.. Play, "--walk=WE", "--click=43,39"]);
        Assert.Equal([wolf.Id], Attacks(server));
        Assert.Contains("\"  1× Wilk\"", ClientRun.Screen(tree));
        Assert.Equal(Rules.MonsterExp(GameData.Default.MonstersByKey["wolf"].Exp), me.Exp);
        Assert.IsType<CorpsePile>(server.World.GroundItems[(43, 39)]);
        Assert.Equal(1, me.Challenges[0].Have);
    }

    [Fact]
    public void D2_TargetKey_TakesTheNearMonstersNearestFirstAndEscClears()
    {
        var (server, _) = Arena(35, 38);
        using var _s = server;
        int near = MonsterAt(server, 36, 38).Id, next = MonsterAt(server, 40, 41).Id;
        using var keys = DefaultKeys();
        // Presses come 1.5 s apart; the first Escape (nothing to clear yet) lets the creatures come in.
        ClientRun.WithServer(server, _ => Attacks(server).Count >= 3, 15, [.. Play, "--press=Escape,Tab,Tab,Escape"]);
        // The spider at 38,43 is as far (Manhattan 8) as the second rat; the lower id goes first.
        Assert.Equal([near, next, 0], Attacks(server));
    }

    [Fact]
    public void D2_TargetKey_InTheTemple_IsRefusedWithTheReason()
    {
        var (server, _) = Arena(30, 28);   // the temple's corner (cobble is a protection zone)
        using var _s = server;
        var rat = MonsterAt(server, 36, 38);
        (rat.X, rat.Y) = (31, 28);
        using var keys = DefaultKeys();
        ClientRun.WithServer(server, t => ClientRun.Shows(t, "W strefie ochronnej nie możesz atakować."), 10,
            [.. Play, "--press=Escape,Tab"]);
        Assert.Equal([rat.Id], Attacks(server));
    }

    [Fact]
    public void D3_BattleList_LeftClickOnAMonsterRowAttacksIt()
    {
        var (server, _) = Arena(35, 38);
        using var _s = server;
        using var ui = BattleListInReach();
        var click = ClickOnce("Szczur");
        ClientRun.WithServer(server, t => click(t) && Attacks(server).Count > 0, 10, Play);
        Assert.Equal([MonsterAt(server, 36, 38).Id], Attacks(server));
    }

    [Fact]
    public void D4_FightModeButton_SetsTheModeTheServerKeeps()
    {
        var (server, me) = Arena(24, 24);
        using var _ = server;
        // The second of the three buttons beside the paper doll (145,61 24x20).
        ClientRun.WithServer(server, t => ClientRun.Shows(t, "Tryb walki: pół na pół."), 10, [.. Play, "--uiclick=157,71"]);
        Assert.Equal([1], server.Received.Where(r => r.Op == ClientOp.FightMode).Select(r => (int)r.Payload[0]));
        Assert.Equal(1, me.FightMode);
    }

    [Fact]
    public void D5_ChaseToggle_WalksUpToTheTarget()
    {
        var (server, me) = Arena(32, 38);
        using var _ = server;
        using var keys = DefaultKeys();
        var follow = ClickOnce("»");
        var tree = ClientRun.WithServer(server, t => follow(t) && me.X == 35, 10, [.. Play, "--press=Escape,Tab"]);
        Assert.Equal(35, me.X);
        Assert.Contains("Podążanie za celem włączone.", ClientRun.Screen(tree));
        Assert.Contains(server.Received, r => r.Op == ClientOp.Move);
    }

    [Fact]
    public void D6_SpellAimedAtABattleRow_HitsTheMonster()
    {
        var (server, me) = Arena(33, 38);
        using var _ = server;
        Caster(me, 3, 10);
        using var ui = BattleListInReach();
        var rat = MonsterAt(server, 36, 38);
        int mana = Rules.MaxMana(10, 3);
        var click = ClickOnce("Szczur");
        var tree = ClientRun.WithServer(server, t => click(t) && ClientRun.Shows(t, $"\"{mana - 40}/{mana}\""), 10, [.. Play, "--aimtest=kula ognia"]);
        var cast = new PacketReader(server.Received.Single(r => r.Op == ClientOp.CastAt).Payload);
        Assert.Equal((0, "kula ognia", 36, 38), (cast.U8(), cast.Str(), cast.U16(), cast.U16()));
        // Level 10 with magic 0 rolls 20 × 1.2..2.0: more than a rat's 20 hp.
        Assert.Equal(0, rat.Hp);
    }

    [Fact]
    public void D6_SpokenSpells_AreCastOrRefusedWithTheReason()
    {
        var (server, me) = Arena(24, 24);
        using var _ = server;
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "nie odnowił"), 10,
            [.. Play, "--say=kula ognia | lecz rany | lecz rany"]);
        var screen = ClientRun.Screen(tree);
        Assert.Contains("Nie znasz czaru „Kula ognia” – to czar dla: Czarnoksiężnik lub Alchemik.", screen);
        Assert.Contains("Janek:[/color] lecz rany", screen);
        Assert.Equal(Rules.MaxMana(1) - GameData.Default.Spells["lecz rany"].Mana, me.Mana);
    }

    [Fact]
    public void D6_HealOtherAim_OnAPlayersRow_HealsThatPlayer()
    {
        var (server, me) = Arena(24, 24);
        using var _ = server;
        Caster(me, 4, 20);
        server.Accounts.Create("ola@example.com", Password, out var account);
        var ola = server.Accounts.CreateCharacter("Ola", account, null);
        (ola.X, ola.Y, ola.Hp) = (26, 24, 50);
        using var ui = BattleListInReach();
        TcpClient? other = null;
        var click = ClickOnce("Ola");
        try
        {
            ClientRun.WithServer(server, t =>
            {
                other ??= Join(OS.GetCmdlineUserArgs(), "ola@example.com", ola.Id);
                return click(t) && ola.Hp > 50;
            }, 10, [.. Play, "--aimtest=lecz rany"]);
        }
        finally { other?.Dispose(); }
        Assert.Equal(["lecz rany Ola"], Said(server));
        Assert.True(ola.Hp > 50);
    }

    /// <summary>A second player, played over a plain connection that reads and drops what comes.</summary>
    private static TcpClient Join(string[] args, string email, int characterId)
    {
        var tcp = new TcpClient("127.0.0.1", int.Parse(args.Last(a => a.StartsWith("--port="))["--port=".Length..]));
        var stream = tcp.GetStream();
        stream.Write(Framing.Frame(new PacketWriter(ClientOp.AccountLogin).U16(GameConstants.ProtocolVersion).Str(email).Str(Password).ToArray()));
        stream.Write(Framing.Frame(new PacketWriter(ClientOp.SelectCharacter).I32(characterId).ToArray()));
        _ = Task.Run(() =>
        {
            try { while (Framing.Read(stream) is not null) { } }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        });
        return tcp;
    }

    [Fact]
    public void D7_RuneHotkeyAimedAtABattleRow_StrikesTheAreaAndUsesARune()
    {
        var (server, me) = Arena(33, 38);
        using var _ = server;
        me.Backpack[2] = (GameData.Default.ItemsByKey["fire_rune"].Id, 3);
        using var key = Hotkey("item:fire_rune", aim: true);
        using var ui = BattleListInReach();
        var rat = MonsterAt(server, 36, 38);
        var click = ClickOnce("Szczur");
        ClientRun.WithServer(server, t => ClientRun.Shows(t, "runa płomienia: wskaż cel") && click(t) && rat.Hp < rat.MaxHp, 10,
            [.. Play, "--press=1"]);
        var cast = new PacketReader(server.Received.Single(r => r.Op == ClientOp.CastAt).Payload);
        Assert.Equal((1, 2, 36, 38), (cast.U8(), cast.U16(), cast.U16(), cast.U16()));
        Assert.Equal(2, me.Backpack[2].Count);
    }

    [Fact]
    public void D7_RuneHotkeyOnAutomaticTarget_StrikesTheTargetAndUsesARune()
    {
        var (server, me) = Arena(33, 38);
        using var _ = server;
        me.Backpack[2] = (GameData.Default.ItemsByKey["fire_rune"].Id, 3);
        using var key = Hotkey("item:fire_rune", aim: false);
        var rat = MonsterAt(server, 36, 38);
        // The first Escape lets the creatures come in; Tab targets the near rat, out of melee reach.
        ClientRun.WithServer(server, _ => rat.Hp < rat.MaxHp, 10, [.. Play, "--press=Escape,Tab,1"]);
        Assert.True(rat.Hp < rat.MaxHp);
        Assert.Equal(2, me.Backpack[2].Count);
    }

    [Fact]
    public void D8_SpellCooldown_BlocksTheHotkeyWhileItRuns()
    {
        var (server, me) = Arena(24, 24);
        using var _ = server;
        Caster(me, 0, 3);
        using var key = Hotkey("spell:swiatlo", aim: false);
        // Presses come 1.5 s apart; the spell's cooldown is 2 s.
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "Jesteś zmęczony, musisz odpocząć."), 10, [.. Play, "--press=1,1"]);
        Assert.Equal(["swiatlo"], Said(server));
        Assert.Contains("\"Światło: 29", ClientRun.Screen(tree));   // its 300 s, counting down
    }

    [Fact]
    public void D9_MonsterHits_LowerTheLifeShown()
    {
        var (server, me) = Arena(35, 38);
        using var _ = server;
        var tree = ClientRun.WithServer(server, t => me.Hp < 100 && ClientRun.Shows(t, $"\"{me.Hp}/100\""), 15, Play);
        Assert.Contains($"\"{me.Hp}/100\"", ClientRun.Screen(tree));
    }

    [Fact]
    public void D10_Death_ShowsTheDeathScreenAndRespawnBringsThePlayerBackAtTheSpawn()
    {
        var (server, me) = Arena(35, 38);
        using var _ = server;
        me.Hp = 1;
        const string Respawn = "Odródź się w świątyni Garum";
        var respawn = ClickOnce(Respawn);
        var tree = ClientRun.WithServer(server, t => respawn(t) && ClientRun.Shows(t, "\"100/100\""), 20, Play);
        Assert.DoesNotContain(Respawn, ClientRun.Screen(tree));
        Assert.Equal((24, 24), (me.X, me.Y));
    }

    [Fact]
    public void D10_RespawnSwitch_BringsBackACharacterThatLeftDead()
    {
        var (server, me) = Arena(35, 38);
        using var _ = server;
        me.Hp = 0;
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "\"100/100\""), 10, [.. Play, "--say=@respawn"]);
        Assert.DoesNotContain("Nie żyjesz", ClientRun.Screen(tree));
        Assert.Equal((24, 24), (me.X, me.Y));
    }

    [Fact]
    public void D10_ADeadPlayersSteps_AreRefused()
    {
        var (server, me) = Arena(35, 38);
        using var _ = server;
        me.Hp = 0;
        ClientRun.WithServer(server, t => server.Received.Count(r => r.Op == ClientOp.Move) == 2, 10, [.. Play, "--walk=NN"]);
        Assert.Equal((35, 38), (me.X, me.Y));
    }

    [Fact]
    public void D11_AutoFight_AttacksTheNearestMonsterWalksUpAndCasts()
    {
        var (server, me) = Arena(32, 38);
        using var _ = server;
        ClientRun.WithServer(server, _ => Said(server).Count > 0, 10, [.. Play, "--autofight", "--cast=lecz rany"]);
        Assert.Equal(MonsterAt(server, 36, 38).Id, Attacks(server)[0]);
        Assert.Contains(server.Received, r => r.Op == ClientOp.Move);
        Assert.Equal("lecz rany", Said(server)[0]);
    }

    // ===== rules the jobs rest on =====

    [Theory]
    [InlineData("lodowy wicher", 25)]
    [InlineData("deszcz strzal", 9)]
    [InlineData("kula ognia", 1)]
    public void AimPreview_MarksTheSpellsAreaOrOneTile(string words, int cells)
    {
        var (server, _) = Arena(24, 24);
        using var _s = server;
        static WorldOverlay? Overlay(Node n) => n as WorldOverlay ?? n.GetChildren().Select(Overlay).FirstOrDefault(o => o is not null);
        var tree = ClientRun.WithServer(server, t => Overlay(t.Root)?.AimArea is not null, 10, [.. Play, $"--aimtest={words}"]);
        Assert.Equal(cells, Overlay(tree.Root)!.AimArea!.Value.Cells.Length);
    }

    [Theory]
    [InlineData(1, 0, 100, 40)]
    [InlineData(8, 2, 184, 82)]
    [InlineData(20, 3, 256, 358)]
    [InlineData(20, 1, 328, 154)]
    public void MaxHpAndMana_GrowByTheVocationsRateFromLevelEight(int level, int vocation, int hp, int mana)
    {
        Assert.Equal(hp, Rules.MaxHp(level, vocation));
        Assert.Equal(mana, Rules.MaxMana(level, vocation));
    }

    [Theory]
    [InlineData(10, 0, 1.5, 5.0)]
    [InlineData(20, 10, 2.0, 30.0)]
    [InlineData(0, 4, 1.0, 4.0)]
    public void WeaponSkillAndArmor_ScaleByFivePercentAPoint(int skill, int armor, double weapon, double guard)
    {
        Assert.Equal(weapon, Rules.WeaponSkillMultiplier(skill), 6);
        Assert.Equal(guard, Rules.EffectiveArmor(armor, skill), 6);
    }

    [Theory]
    [InlineData(0, SkillType.Sword, 20.0)]
    [InlineData(10, SkillType.Sword, 80.91)]
    [InlineData(30, SkillType.Magic, 1324.24)]
    [InlineData(70, SkillType.Sword, 57600.0)]
    [InlineData(70, SkillType.Magic, 32400.0)]
    [InlineData(71, SkillType.Sword, 61309.44)]
    public void TriesForNextLevel_JoinsItsSegmentsAtThirtyAndSeventy(int level, SkillType skill, double tries)
    {
        Assert.Equal(tries, Rules.TriesForNextLevel(level, skill), 2);
    }

    [Fact]
    public void SpellData_DamagingNeedsABasisAndAMaxAndHealRateIsPerVocation()
    {
        var spells = GameData.Default.Spells;
        Assert.True(spells["kula ognia"].Damaging);
        Assert.False(spells["lecz rany"].Damaging);
        Assert.False(new SpellDef { Basis = "M" }.Damaging);
        var heal = new SpellDef { VocHeal = new() { ["3"] = 1.2 } };
        Assert.Equal((1.2, 1.0), (heal.HealRateFor(3), heal.HealRateFor(4)));
    }
}
