/*
 * Drives the client's Main scene against an in-process GameServer to check building, the beehive,
 * reputation and travel, talents, weekly challenges, the hunt analyzer, NPC dialogs and the
 * what's-new window. It then tests HuntPanel, TalentPanel, BuildPanel and Main's dialog packet
 * handling on their own. Steps here is a local helper, not ClientRun's: it runs each action once
 * its condition has held for three consecutive frames, and it reports done after the last action.
 * Scenarios log in either as a fresh character from ServerWithJanek or as the Veteran character
 * that a new GameServer already has. Assertions check server state, received packets and the
 * screen text.
 */
using System.Globalization;
using Godot;
using Zenratro.Client;
using Zenratro.Client.UI;
using Zenratro.Server;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

using static Zenratro.Tests.ClientRun;

namespace Zenratro.Tests;

// Feature jobs F8–F15 (building, beehive, reputation and travel, talents, weekly, hunt analyzer,
// NPC dialog, what's new) through Main against the server stand-in, and the rules under them.
public class FeatureJobTests2 : ClientTest
{
    private const string Password = "Haslo123!";
    private static readonly string[] Janek = ["--name=jan@example.com", $"--password={Password}", "--autologin", "--charselect=0"];
    /// <summary>
    /// Options for the Veteran character, which a new GameServer already holds, so tests using it
    /// look it up with FindCharacter instead of creating it.
    /// </summary>
    private static readonly string[] Weteran = [$"--name={Veteran.Email}", $"--password={Veteran.Password}", "--autologin", "--charselect=0"];

    /// <summary>
    /// Unlike the first feature test file, the character's position is left as the server creates
    /// it.
    /// </summary>
    private static (GameServer Server, Character Janek) ServerWithJanek()
    {
        var server = new GameServer();
        server.Accounts.Create("jan@example.com", Password, out var account);
        return (server, server.Accounts.CreateCharacter("Janek", account, null));
    }

    /// <summary>
    /// The hunt analyzer's button being on screen is taken as being in the game.
    /// </summary>
    private static bool InGame(SceneTree t) => ClientRun.Shows(t, "\"Analizator\"");
    private static int Carried(Character c, string item) => c.Backpack.Where(s => s.Id == GameData.Default.ItemsByKey[item].Id).Sum(s => s.Count);

    /// <summary>A left click on the visible control with exactly this text inside the first node of type T.</summary>
    private static void ClickIn<T>(SceneTree tree, string text) where T : Node
    {
        // The search is scoped to the first T in the tree, and Text is read by reflection so that
        // any control with a string Text property can match, but only if it is visible and the
        // text matches exactly.
        var control = All(All(tree.Root).OfType<T>().First()).OfType<Control>()
            .First(c => c.IsVisibleInTree() && c.GetType().GetProperty("Text")?.GetValue(c) as string == text);
        var at = control.GetGlobalRect().GetCenter();
        foreach (bool down in new[] { true, false })
            Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down, Position = at, GlobalPosition = at });
    }

    /// <summary>
    /// Runs the steps in turn, each once its condition has held for three frames (new windows are laid
    /// out by then); done after the last.
    /// </summary>
    private static Func<SceneTree, bool> Steps(params (Func<SceneTree, bool> When, Action<SceneTree> Do)[] steps)
    {
        // The counters live in the returned closure, so every Steps call starts fresh and one
        // returned function serves one run.
        int step = 0, held = 0;
        return t =>
        {
            // Counts consecutive frames: a condition that is true, true, false, true gives held
            // values of 1, 2, 0, 1.
            held = steps[step].When(t) ? held + 1 : 0;
            // On the third frame in a row the action runs once, the step advances and held is
            // reset, so the next step needs its own three frames even if its condition already
            // holds.
            if (held == 3)
            {
                steps[step++].Do(t);
                held = 0;
            }
            // Becomes true on the frame the last action runs, which ends the run.
            return step == steps.Length;
        };
    }

    private static (Func<SceneTree, bool>, Action<SceneTree>) Step(Func<SceneTree, bool> when, Action<SceneTree> act) => (when, act);

    [Fact]
    public void F8_BuildingAStage_TakesItsMaterialsAndRaisesTheHouse()
    {
        using var server = new GameServer();
        var weteran = server.Accounts.FindCharacter(Veteran.Name)!;
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Buduj\""), t => ClickIn<BuildPanel>(t, "Buduj")),
            Step(t => ClientRun.Shows(t, "\"✔ 1. Fundamenty  (Budownictwo 0)\""), _ => { })), 20, [.. Weteran, "--click=33,30"]);
        var plot = server.World.Plots.Values.Single();
        // The plot spans (32, 31) to (36, 34) and has its first stage built; a house with the same
        // bounds now stands in the world.
        Assert.Equal((32, 31, 36, 34, 1), (plot.X0, plot.Y0, plot.X1, plot.Y1, plot.Stage));
        Assert.Contains(server.World.Houses, h => (h.X0, h.Y0, h.X1, h.Y1) == (32, 31, 36, 34));
        Assert.Equal(0, Carried(weteran, "stone"));
        // All the stone was used up, and 54 planks are left for later stages.
        Assert.Equal(54, Carried(weteran, "plank"));
        // The panel now offers stage 2 of 6 at a building skill of 20.
        Assert.Contains("\"Budownictwo: 20  ·  etap 2 z 6\"", ClientRun.Screen(tree));
    }

    [Fact]
    public void F8_WithoutTheMaterials_TheBuildButtonStaysOff()
    {
        var (server, _) = ServerWithJanek();
        using var _server = server;
        ulong clickedAt = 0;
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Buduj\""), t => { ClickIn<BuildPanel>(t, "Buduj"); clickedAt = Time.GetTicksMsec(); }),
            Step(_ => Time.GetTicksMsec() > clickedAt + 500, _ => { })), 20, [.. Janek, "--click=33,30"]);
        Assert.Contains("\"kamień  0/20\"", ClientRun.Screen(tree));
        Assert.DoesNotContain(server.Received, r => r.Op == ClientOp.Build);
    }

    [Fact]
    public void F9_Beehive_OpensWithItsHoneyAndTakeAllFillsTheBackpack()
    {
        var (server, janek) = ServerWithJanek();
        using var _server = server;
        // The honey the character has before taking anything from the hive.
        int honey = Carried(janek, "honey");
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Wyjmij wszystko\""), t =>
            {
                // Checked inside the action, before the click, while the full hive is still shown.
                Assert.Contains("\"🐝 Pszczoły: 5/5 – ul pracuje\"", ClientRun.Screen(t));
                Assert.Contains("\"Wosk: 1\"", ClientRun.Screen(t));
                ClickIn<BeehivePanel>(t, "Wyjmij wszystko");
            }),
            Step(t => ClientRun.Shows(t, "\"Wosk: 0\""), _ => { })), 20, [.. Janek, "--click=30,31"]);
        // The hive held Rules.HiveWaxEvery honey and one wax, and all of it moved to the backpack.
        Assert.Equal(honey + Rules.HiveWaxEvery, Carried(janek, "honey"));
        Assert.Equal(1, Carried(janek, "beeswax"));
        // The countdown to the next honey must lie between 0:00 and 4:59.
        Assert.Matches("\"Następny miód za [0-4]:[0-5][0-9]\"", ClientRun.Screen(tree));
    }

    [Fact]
    public void F10_Reputation_ShowsTheFactions_AndTravelMovesThePlayerToTheCity()
    {
        using var server = new GameServer();
        var weteran = server.Accounts.FindCharacter(Veteran.Name)!;
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Podróż: Leśna Osada\""), t =>
            {
                Assert.Contains("\"Honorowany · 900 pkt\"", ClientRun.Screen(t));
                Assert.Contains("\"Wrogi · -800 pkt\"", ClientRun.Screen(t));
                ClickIn<ReputationPanel>(t, "Podróż: Leśna Osada");
            }),
            Step(_ => weteran.X < 10, _ => { })), 20, [.. Weteran, "--say=/reputacja"]);
        // Arrival is accepted within one tile of (6, 12) in either axis.
        Assert.True(Math.Max(Math.Abs(weteran.X - 6), Math.Abs(weteran.Y - 12)) <= 1);
        // The travel button sent a Say command naming the faction, read back with PacketReader.
        Assert.Contains(server.Received, r => r.Op == ClientOp.Say && new PacketReader(r.Payload).Str() == "/podroz wardens");
        // The reputation panel is closed after the trip.
        Assert.DoesNotContain("\"⚑ Reputacja frakcji\"", ClientRun.Screen(tree));
    }

    [Fact]
    public void F11_Talents_SpendAPoint_ThenResetForItsCost()
    {
        using var server = new GameServer();
        var weteran = server.Accounts.FindCharacter(Veteran.Name)!;
        // The Veteran's coins in gold value, used as the starting total.
        long coins = 6 * 10_000;
        var tree = ClientRun.WithServer(server, Steps(
            Step(InGame, t => ClientRun.Click(t, "Talenty")),
            Step(t => ClientRun.Shows(t, "\"Wolne punkty: 30 z 30. Każdy poziom powyżej 100 daje punkt talentu.\""), t => ClickIn<TalentPanel>(t, "+")),
            Step(t => ClientRun.Shows(t, "\"1 / 10\""), t =>
            {
                Assert.Contains("\"Wolne punkty: 29 z 30. Każdy poziom powyżej 100 daje punkt talentu.\"", ClientRun.Screen(t));
                Assert.Contains("✦ 29 pkt talentów", ClientRun.Screen(t));
                // N0 formatting may group thousands with a no-break space, so it is replaced with
                // a plain space to match the button's text.
                ClickIn<TalentPanel>(t, $"Rozdaj od nowa ({Rules.TalentResetCost:N0} zł)".Replace('\u00A0', ' '));
            }),
            Step(t => weteran.Talents.Count == 0 && ClientRun.Shows(t, "Wolne punkty: 30 z 30"), _ => { })), 20, Weteran);
        // Backpack coins are counted at 10 000 gold a mithril coin and 100 a platinum coin; the
        // total must fall by exactly the reset cost.
        Assert.Equal(coins - Rules.TalentResetCost, Carried(weteran, "mithril_coin") * 10_000L + Carried(weteran, "platinum_coin") * 100 + Carried(weteran, "gold"));
        Assert.Contains("✦ 30 pkt talentów", ClientRun.Screen(tree));
    }

    [Fact]
    public void F12_Weekly_CountsGathering_RerollsAndShowsTheDailyTask()
    {
        var (server, janek) = ServerWithJanek();
        using var _server = server;
        var now = DateTime.Now;
        // Packs the current ISO year and week as year·100 + week, the form the character's Week
        // field holds here.
        janek.Week = ISOWeek.GetYear(now) * 100 + ISOWeek.GetWeekOfYear(now);
        // Three challenges with no progress yet; the first one counts honey gathering.
        janek.Challenges.AddRange(new[] { "gather:honey", "kill:rat", "kill:wolf" }.Select(k => new ChallengeProgress { Key = k }));
        janek.Rerolls = 1;
        int honey = Carried(janek, "honey");
        // Order: empty the hive, open the challenges once the honey has arrived, reroll when the
        // gathering count shows 5/10, open the daily task once iron ore replaces honey, then wait
        // for its text.
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Wyjmij wszystko\""), t => ClickIn<BeehivePanel>(t, "Wyjmij wszystko")),
            Step(_ => Carried(janek, "honey") > honey, t => ClientRun.Click(t, "Wyzwania")),
            Step(t => ClientRun.Shows(t, "\"5/10\""), t => ClickIn<WeeklyPanel>(t, "↻ Losuj ponownie")),
            Step(t => ClientRun.Shows(t, "\"🌿 Zbierz 20 × ruda żelaza\""), t => ClickIn<WeeklyPanel>(t, "Zlecenie dnia")),
            Step(t => ClientRun.Shows(t, "Zlecenie dnia: zabij"), _ => { })), 20, [.. Janek, "--click=30,31"]);
        // The reroll replaced only the first challenge; the other two keep their places.
        Assert.Equal(["gather:iron_ore", "kill:rat", "kill:wolf"], janek.Challenges.Select(c => c.Key));
        // The single reroll was used up, so its button is gone.
        Assert.Equal(0, janek.Rerolls);
        Assert.DoesNotContain("\"↻ Losuj ponownie\"", ClientRun.Screen(tree));
    }

    [Fact]
    public void F13_HuntAnalyzer_CountsTheKillAndTheDamageOfTheFight()
    {
        var (server, janek) = ServerWithJanek();
        using var _server = server;
        // Next to the rat's spawn, outside the town's protection zone, with a sword.
        (janek.X, janek.Y) = (35, 37);
        janek.Equipment[(int)EquipSlot.Weapon] = (GameData.Default.ItemsByKey["short_sword"].Id, 1);
        // Experience from before the hunt is not counted as gained.
        (janek.Level, janek.Exp) = (5, Rules.ExpForLevel(5));
        // The experience before the fight, so the gain can be compared with what the analyzer
        // shows.
        long before = janek.Exp;
        var tree = ClientRun.WithServer(server, Steps(
            Step(InGame, t => ClientRun.Click(t, "Analizator")),
            Step(t => ClientRun.Shows(t, "\"  1× Szczur\""), _ => { })), 25, [.. Janek, "--autofight"]);
        Assert.Equal(1, janek.Kills[GameData.Default.MonstersByKey["rat"].Id]);
        // The analyzer's thousands separator is a space, which is removed before parsing.
        Assert.Equal(janek.Exp - before, long.Parse(Value(tree, "Doświadczenie:").Replace(" ", "")));
        // Damage dealt: at least the rat's health (the last blow may go beyond it), and 60× that an hour in the first minute.
        long damage = long.Parse(Value(tree, "Obrażenia:").Replace(" ", ""));
        Assert.True(damage >= GameData.Default.MonstersByKey["rat"].Hp);
        // Within the first minute the hourly rate is the total times 60.
        Assert.Equal(damage * 60, long.Parse(Value(tree, "Obrażenia/h:").Replace(" ", "")));
    }

    /// <summary>The analyzer's value beside its caption.</summary>
    private static string Value(SceneTree tree, string caption) => Value(All(tree.Root).OfType<HuntPanel>().Single(), caption);

    /// <summary>
    /// Finds a row of exactly two labels whose first label is the caption and returns the second;
    /// it throws if no such row exists.
    /// </summary>
    private static string Value(HuntPanel panel, string caption) =>
        All(panel).OfType<HBoxContainer>()
            .Select(row => row.GetChildren().OfType<Label>().ToList())
            .First(labels => labels.Count == 2 && labels[0].Text == caption)[1].Text;

    [Fact]
    public void F14_Dialog_ShowsMarksAndRows_AndADepositGoesToTheBank()
    {
        var (server, janek) = ServerWithJanek();
        using var _server = server;
        janek.Backpack[5] = (GameData.Default.ItemsByKey["gold"].Id, 50);
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Witaj, Janek! Jestem Kupiec Bogdan. W czym mogę pomóc?\""), t =>
            {
                // The quest and the daily task can be taken: both rows carry "!".
                Assert.Contains("\"1. Zadanie: Żelazo dla kupca\"", ClientRun.Screen(t));
                // Exactly two "!" labels are in the dialog, one for each row that can be taken.
                Assert.Equal(2, All(All(t.Root).OfType<DialogPanel>().Single()).OfType<Label>().Count(l => l.Text == "!"));
            }),
            Step(t => ClientRun.Shows(t, "\"Wpłacasz 50 zł. Na koncie masz 50 zł.\""), _ => { })), 20,
            [.. Janek, "--talk=Kupiec Bogdan:2,0"]);
        Assert.Equal(50, janek.Bank);
        Assert.Equal(0, Carried(janek, "gold"));
        Assert.Contains("\"3. Przelej złoto\"", ClientRun.Screen(tree));
        Assert.Contains("\"Komu:\"", ClientRun.Screen(tree));
        // The greeting, then each option of --talk (npc id, option).
        Assert.Equal([255, 2, 0], server.Received.Where(r => r.Op == ClientOp.NpcTalk).Select(r => (int)r.Payload[4]));
    }

    [Fact]
    public void F14_ADigitKey_ChoosesARowWithoutASliderAsAClickDoes()
    {
        var (server, janek) = ServerWithJanek();
        using var _server = server;
        janek.Backpack[5] = (GameData.Default.ItemsByKey["gold"].Id, 1);
        ClientRun.WithServer(server, Steps(
            // One coin: the deposit row has no slider, and a click on it reports one.
            Step(t => ClientRun.Shows(t, "\"Na koncie masz 0 zł, w plecaku 1 zł.\""), _ => Input.ParseInputEvent(new InputEventKey { Keycode = Key.Key1, Pressed = true })),
            Step(t => ClientRun.Shows(t, "\"Wpłacasz 1 zł. Na koncie masz 1 zł.\""), _ => { })), 20,
            [.. Janek, "--talk=Kupiec Bogdan:2"]);
        Assert.Equal(1, janek.Bank);
        // The greeting, the bank, then the deposit by key with its quantity.
        static (int, int) Talk(byte[] payload) { var r = new PacketReader(payload); r.I32(); return (r.U8(), r.Remaining > 0 ? r.I32() : -1); }
        Assert.Equal([(255, -1), (2, -1), (0, 1)], server.Received.Where(r => r.Op == ClientOp.NpcTalk).Select(r => Talk(r.Payload)));
    }

    [Fact]
    public void F15_WhatsNew_ShowsTheUnseenUpdates_ThenTheHistory()
    {
        var (server, janek) = ServerWithJanek();
        using var _server = server;
        var tree = ClientRun.WithServer(server, Steps(
            Step(InGame, t => ClientRun.Click(t, "Co nowego")),
            Step(t => ClientRun.Shows(t, "\"✨ Co nowego\""), t =>
            {
                Assert.Contains("\"Aktualizacja nr 3 z dnia 26.05.2025\"", ClientRun.Screen(t));
                ClickIn<WhatsNewPanel>(t, "OK");
            }),
            Step(t => !ClientRun.Shows(t, "\"✨ Co nowego\""), t => ClientRun.Click(t, "Co nowego")),
            Step(t => ClientRun.Shows(t, "\"📜 Historia aktualizacji\""), _ => { })), 20, Janek);
        Assert.Contains("\"Aktualizacja nr 1 z dnia 03.03.2025\"", ClientRun.Screen(tree));
        // Closing the window with OK recorded update 3 as seen on the server.
        Assert.Equal(3, janek.NewsSeen);
    }

    // ===== the rules under them =====

    [Fact]
    public void HuntAnalyzer_SumsWhatItIsTold_AndRatesPerHourWithAOneMinuteFloor()
    {
        var tree = new SceneTree();
        var hunt = new HuntPanel();
        tree.Root.AddChild(hunt);
        // The first call sets the baseline of 1000, and the second makes the gain 300 toward 5000.
        hunt.SetExp(1000, 5000);
        hunt.SetExp(1300, 5000);
        hunt.Kill("Szczur");
        hunt.Kill("Wilk");
        hunt.Kill("Szczur");
        // Two loot calls of 30 and 20 at 1 each sum to 50 gold.
        hunt.Loot(1, 30, 1);
        hunt.Loot(1, 20, 1);
        // Two supplies at 50 each cost 100.
        hunt.Supply(11, 2, 50);
        hunt.Damage(120);
        hunt.Damage(30);
        hunt.Heal(40);
        // Runs one update so that the labels show the sums.
        hunt._Process(0);
        // Within the first minute every rate is 60 times the sum.
        Assert.Equal(("300", "18 000", "00:12:20"), (Value(hunt, "Doświadczenie:"), Value(hunt, "Dośw./h:"), Value(hunt, "Do poziomu:")));
        // The balance is 50 − 100 = −50, and ×60 gives −3 000 an hour.
        Assert.Equal(("50 zł", "100 zł", "-50 zł (-3 000/h)"), (Value(hunt, "Łup:"), Value(hunt, "Zapasy:"), Value(hunt, "Bilans:")));
        Assert.Equal(("150", "9 000", "40", "2 400"), (Value(hunt, "Obrażenia:"), Value(hunt, "Obrażenia/h:"), Value(hunt, "Leczenie:"), Value(hunt, "Leczenie/h:")));
        var lines = All(hunt).OfType<Label>().Where(l => l.Text.StartsWith("  ")).Select(l => l.Text).ToList();
        Assert.Equal(["  2× Szczur", "  1× Wilk", "  50× złota moneta", "  2× mikstura życia"], lines);

        // Reset clears every sum; with nothing gained, the time to level shows dashes.
        hunt.Reset();
        hunt._Process(0);
        Assert.Equal(("0", "0 zł", "--:--:--"), (Value(hunt, "Obrażenia:"), Value(hunt, "Łup:"), Value(hunt, "Do poziomu:")));
        // The old list rows are freed only at the end of a frame, so the three empty lists are
        // counted after ProcessFrame.
        tree.ProcessFrame(0);
        Assert.Equal(3, All(hunt).OfType<Label>().Count(l => l.Text == "  brak"));
    }

    [Fact]
    public void DialogPacket_WithoutTrailingRows_GivesPlainOptions_AndWithThemSlidersTransferAndMarks()
    {
        // HandlePacket is private, so it is called by reflection with a raw packet, as if it came
        // from the server.
        var method = typeof(Main).GetMethod("HandlePacket", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        DialogPanel? plain = null;
        List<(string, bool)>? plainRows = null, fullRows = null;
        int plainSliders = -1, fullSliders = -1, frame = 0;
        string[] fullMarks = [];
        // One packet a frame, read on the next (the old rows are freed at the end of a frame).
        ClientRun.Until(t =>
        {
            var main = All(t.Root).OfType<Main>().Single();
            var dialog = All(t.Root).OfType<DialogPanel>().Single();
            List<(string, bool)> Rows() => All(dialog).OfType<Button>().Select(b => (b.Text, b.Disabled)).ToList();
            int Sliders() => All(dialog).OfType<HSlider>().Count();
            // Frame 0 sends the plain packet, frame 1 reads it and sends the full one, and frame 2
            // reads that one.
            switch (frame++)
            {
                case 0:
                    // Two options, nothing after them: plain buttons.
                    method.Invoke(main, [new PacketWriter(ServerOp.NpcDialog).I32(7).Str("Wit").Str("Dzień dobry.").U8(0).U8(2).Str("Kup").Str("Przelej").ToArray()]);
                    break;
                case 1:
                    (plain, plainRows, plainSliders) = (dialog, Rows(), Sliders());
                    // The same with the rows (a quantity of up to 8 at 12 each, a transfer) and the marks (none, "?").
                    method.Invoke(main, [new PacketWriter(ServerOp.NpcDialog).I32(7).Str("Wit").Str("Dzień dobry.").U8(0).U8(2).Str("Kup").Str("Przelej")
                        .I32(8).I32(3).I32(12).U8(0).I32(500).I32(1).I32(1).U8(1).U8(0).U8(2).ToArray()]);
                    break;
                case 2:
                    (fullRows, fullSliders) = (Rows(), Sliders());
                    fullMarks = All(dialog).OfType<Label>().Select(l => l.Text).ToArray();
                    break;
            }
            // The condition is met once frame 2 has been read.
            return frame == 3;
        }, 2);
        Assert.Equal([("1. Kup", false), ("2. Przelej", false), ("Zamknij rozmowę (Esc)", false)], plainRows);
        Assert.Equal(0, plainSliders);
        Assert.Equal(7, plain!.NpcId);
        Assert.Equal(1, fullSliders);
        Assert.Equal([("1. Kup", false), ("2. Przelej", false), ("Przelej", false), ("Zamknij rozmowę (Esc)", false)], fullRows);
        // 36 is 3 × 12 from the values of the quantity row.
        Assert.Contains("= 36 zł", fullMarks);
        Assert.Contains("(na koncie 500 zł)", fullMarks);
        // A mark on a transfer row is not drawn: the "?" of option 2 shows nowhere.
        Assert.DoesNotContain("?", fullMarks);
    }

    [Fact]
    public void Talents_PointsComeAfterPromotion_AndThePanelOffersSpendingAndResetByThem()
    {
        // A promoted character at level 130 gets 130 − 100 = 30 points; without promotion, or at
        // level 90, it gets 0.
        Assert.Equal((30, 0, 0), (Rules.TalentPoints(130, true), Rules.TalentPoints(130, false), Rules.TalentPoints(90, true)));
        var tree = new SceneTree();
        var panel = new TalentPanel();
        tree.Root.AddChild(panel);
        // The first talent is at 3 of 10 and can take more, while the second is already at its
        // maximum of 10.
        List<TalentInfo> talents = [new("crit", "Celne oko", "", 3, 10), new("speed", "Zwinność", "", 10, 10)];
        bool[] Spend() => All(panel).OfType<Button>().Where(b => b.Text == "+").Select(b => !b.Disabled).ToArray();
        Button Reset() => All(panel).OfType<Button>().Single(b => b.Text.StartsWith("Rozdaj od nowa"));
        string Info() => All(panel).OfType<Label>().First(l => l.Text.Length > 40).Text;

        // Arguments: promoted, free points, total points, reset cost and the talents.
        panel.Open(true, 17, 30, Rules.TalentResetCost, talents);
        tree.ProcessFrame(0);   // frees the rows of the last Open
        Assert.Equal("Wolne punkty: 17 z 30. Każdy poziom powyżej 100 daje punkt talentu.", Info());
        Assert.Equal([true, false], Spend());   // a talent at its maximum takes no more
        Assert.True(Reset().Visible);
        panel.Open(true, 0, 30, Rules.TalentResetCost, talents);
        tree.ProcessFrame(0);   // frees the rows of the last Open
        Assert.Equal([false, false], Spend());
        panel.Open(true, 30, 30, Rules.TalentResetCost, talents);
        tree.ProcessFrame(0);   // frees the rows of the last Open
        // With all 30 of 30 points free, the reset button is hidden.
        Assert.False(Reset().Visible);            // nothing spent, nothing to give back
        panel.Open(false, 0, 0, Rules.TalentResetCost, talents);
        tree.ProcessFrame(0);   // frees the rows of the last Open
        // Without promotion the info text explains the lock and no spending is offered.
        Assert.StartsWith("Talenty odblokowuje awans", Info());
        Assert.Equal([false, false], Spend());
        Assert.False(Reset().Visible);
    }

    [Fact]
    public void BuildPanel_ShowsTheSkillShortfall_AndAFinishedHouseHasNoButton()
    {
        var tree = new SceneTree();
        var panel = new BuildPanel();
        tree.Root.AddChild(panel);
        // Fundamenty needs skill 0 and Mury needs skill 4.
        List<BuildStage> stages = [new("Fundamenty", 0, [(21, 20, 25)]), new("Mury", 4, [(29, 40, 40)])];
        Button? Build() => All(panel).OfType<Button>().SingleOrDefault(b => b.Text == "Buduj");
        string[] Texts() => All(panel).OfType<Label>().Select(l => l.Text).ToArray();

        // One stage done at skill 2: the next stage needs 4, so the button is disabled and the
        // shortfall is spelled out.
        panel.Open("Działka", 1, 2, stages);
        tree.ProcessFrame(0);   // frees the rows of the last Open
        Assert.True(Build()!.Disabled);
        Assert.Contains("Za niskie Budownictwo (potrzeba 4). Trenuj przy piecu do cegieł, tartaku i stołach.", Texts());
        Assert.Contains("✔ 1. Fundamenty  (Budownictwo 0)", Texts());
        // With both stages done, the button is removed and the house is reported finished.
        panel.Open("Działka", 2, 5, stages);
        tree.ProcessFrame(0);   // frees the rows of the last Open
        Assert.Null(Build());
        Assert.Contains("Budownictwo: 5  ·  etap 2 z 2", Texts());
        Assert.Contains(Texts(), t => t.StartsWith("Dom ukończony."));
    }
}
