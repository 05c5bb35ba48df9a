/*
 * Drives the client's Main scene against an in-process GameServer to check the market, outfit,
 * bestiary, achievement, quest, crafting and recipe-book windows end to end. It then checks the
 * crafting formulas in Rules directly. Each scenario builds a server with one account and
 * character through ServerWithJanek and may edit that character's backpack, kills, quests or
 * crafts before login. It then starts the client with autologin options plus a feature switch such
 * as --click or --outfits, and passes ordered steps made with Step and Until. Assertions read the
 * server's own state, the packets it received and the client's rendered screen text.
 */
using System.Reflection;
using Godot;
using Zenratro.Client;
using Zenratro.Client.UI;
using Zenratro.Client.World;
using Zenratro.Server;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

using static Zenratro.Tests.ClientRun;

namespace Zenratro.Tests;

// Feature jobs F1–F7 (market, outfits, bestiary, achievements, quests, crafting, recipe book)
// through Main against the server stand-in, and the rules under them.
public class FeatureJobTests : ClientTest
{
    private const string Password = "Haslo123!";
    /// <summary>
    /// Command-line options for the client: log in with the account made in ServerWithJanek and
    /// pick its first character; tests append feature switches after these.
    /// </summary>
    private static readonly string[] Janek = ["--name=jan@example.com", $"--password={Password}", "--autologin", "--charselect=0"];

    /// <summary>A server with Janek's account; Janek stands on (x, y) when he enters.</summary>
    private static (GameServer Server, Character Janek) ServerWithJanek(int x = -1, int y = -1)
    {
        var server = new GameServer();
        server.Accounts.Create("jan@example.com", Password, out var account);
        // The character is created before its position is set, so the coordinates passed in are
        // what the server sees at login; the defaults of -1 are passed through unchanged.
        var janek = server.Accounts.CreateCharacter("Janek", account, null);
        (janek.X, janek.Y) = (x, y);
        return (server, janek);
    }

    private static ushort Id(string key) => GameData.Default.ItemsByKey[key].Id;
    /// <summary>
    /// Sums the counts of every backpack slot holding the item, so split stacks add up and an
    /// absent item gives 0.
    /// </summary>
    private static int Carried(Character c, string key) => c.Backpack.Where(s => s.Id == Id(key)).Sum(s => s.Count);
    private static T Find<T>(SceneTree t) where T : Node => All(t.Root).OfType<T>().First();
    /// <summary>
    /// The first payload byte is read as the sub-action; empty payloads are skipped first so index
    /// 0 never throws.
    /// </summary>
    private static bool Sent(GameServer s, ClientOp op, byte sub) => s.Received.Any(r => r.Op == op && r.Payload.Length > 0 && r.Payload[0] == sub);

    /// <summary>
    /// Reads Main's private _world field by reflection from the first Main in the tree; the
    /// null-forgiving operators turn a renamed field into an exception rather than a silent null.
    /// </summary>
    private static ClientWorld WorldOf(SceneTree t) =>
        (ClientWorld)typeof(Main).GetField("_world", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Find<Main>(t))!;

    /// <summary>A left click in the middle of a control.</summary>
    private static void Click(Control control)
    {
        // Aims at the centre of the control's global rectangle; a press followed by a release at
        // the same point is what registers as a click.
        var at = control.GetGlobalRect().GetCenter();
        foreach (bool down in new[] { true, false })
            Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = down, Position = at, GlobalPosition = at });
    }

    /// <summary>Drags the item of one slot onto another slot (slot refs), as the mouse does.</summary>
    private static void Drag(SceneTree t, int from, int to)
    {
        // Only visible slots are matched, so a hidden slot that shares the same SlotRef is never
        // chosen as a drag end.
        Vector2 At(int slot) => All(t.Root).OfType<ItemSlot>().First(s => s.SlotRef == slot && s.IsVisibleInTree()).GetGlobalRect().GetCenter();
        Vector2 a = At(from), b = At(to);
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = a, GlobalPosition = a });
        // Six motion events with the left button held carry the cursor from source to target; for
        // example, i = 3 places it halfway, and Relative is one sixth of the whole move each time.
        for (int i = 1; i <= 6; i++)
            Input.ParseInputEvent(new InputEventMouseMotion { Position = a.Lerp(b, i / 6f), GlobalPosition = a.Lerp(b, i / 6f), ButtonMask = MouseButtonMask.Left, Relative = (b - a) / 6 });
        // Releasing over the target slot completes the drop.
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = b, GlobalPosition = b });
    }

    /// <summary>
    /// Pairs a screen condition with the action to take once it holds.
    /// </summary>
    private static (Func<SceneTree, bool>, Action<SceneTree>) Step(Func<SceneTree, bool> when, Action<SceneTree> act) => (when, act);
    /// <summary>
    /// A step whose action does nothing, used as the last wait before the assertions run.
    /// </summary>
    private static (Func<SceneTree, bool>, Action<SceneTree>) Until(Func<SceneTree, bool> when) => (when, _ => { });

    // ===== F1 market =====

    [Fact]
    public void F1_SellingFromTheBackpack_ListsTheOfferOnTheMarket()
    {
        // The character starts at (23, 20) so that the --click target opens the market.
        var (server, janek) = ServerWithJanek(23, 20);
        using var _ = server;
        // Order: wait for the empty-listings text, drag backpack slot 0 onto the sell slot, wait
        // for honey to show, press the list button, then wait for the new row at 5 pieces for 100
        // each.
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Nie masz wystawionych przedmiotów.\""), t => Drag(t, 0, MarketPanel.SellSlotRef)),
            Step(t => ClientRun.Shows(t, "\"miód\""), t => ClientRun.Click(t, "Wystaw na giełdę")),
            Until(t => ClientRun.Shows(t, "\"miód  ·  5 szt.  ·  100 zł/szt.\""))), 20, [.. Janek, "--click=22,19"]);
        var offer = Assert.Single(server.World.Offers);
        Assert.Equal((janek, Id("honey"), 5, 100), (offer.Seller, offer.Item, offer.Count, offer.Price));
        // The whole stack of five leaves the backpack once it is listed.
        Assert.Equal(0, Carried(janek, "honey"));
        Assert.Contains("\"Janek  ·  5 szt.  ·  100 zł/szt.\"", ClientRun.Screen(tree));
        Assert.Contains("\"Wycofaj\"", ClientRun.Screen(tree));
    }

    [Fact]
    public void F1_BuyingAnotherPlayersOffer_PaysFromTheCoinsAndPaysTheSellerLessTheFee()
    {
        var (server, janek) = ServerWithJanek(23, 20);
        using var _ = server;
        server.Accounts.Create("zofia@example.com", Password, out var account);
        var zofia = server.Accounts.CreateCharacter("Zofia", account, null);
        // Puts 100 gold in backpack slot 5 to pay with.
        janek.Backpack[5] = (Id("gold"), 100);
        ushort honey = Id("honey");
        // The second character's offer of 3 honey at 50 each, which is the only offer on the
        // market.
        server.World.Offers.Add(new MarketOffer { Id = server.World.NextOfferId(), Seller = zofia, Item = honey, Count = 3, Price = 50 });
        long now = Environment.TickCount64;
        // Two past sales, 2 at 100 and 1 at 130, give a chart rate of (2·100 + 130) / 3 = 110 and
        // a turnover of 3 pieces before the purchase.
        server.World.Sales.AddRange([(honey, 100, 2, zofia, now), (honey, 130, 1, zofia, now)]);
        bool chartBefore = false;
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Kup\""), t =>
            {
                // The chart text is read before the purchase, because afterwards the rate moves to
                // 95.
                chartBefore = ClientRun.Shows(t, "Kurs 7 dni: 110 zł   ·   30 dni: 110 zł   ·   obrót 30 dni: 3 szt.");
                ClientRun.Click(t, "Kup");
            }),
            Until(t => ClientRun.Shows(t, "\"Zofia  ·  2 szt.  ·  50 zł/szt.\""))), 20, [.. Janek, "--click=22,19", $"--market-item={honey}"]);
        Assert.True(chartBefore);
        // 100 − 50 leaves 50 gold; honey goes from the five the character starts with to 6.
        Assert.Equal((50, 6), (Carried(janek, "gold"), Carried(janek, "honey")));
        // The seller is paid into the bank rather than the backpack: the 50 price less a fee of 1.
        Assert.Equal(49, zofia.Bank);
        // The purchase joins the chart: (2·100 + 130 + 50) / 4.
        Assert.Contains("Kurs 7 dni: 95 zł", ClientRun.Screen(tree));
        Assert.Contains("Kupujesz: 1× miód za 50 zł.", ClientRun.Screen(tree));
    }

    [Fact]
    public void F1_ListingWithoutAnItemDroppedOnTheSellSlot_SendsNothing()
    {
        var (server, _) = ServerWithJanek(23, 20);
        using var _server = server;
        // Set when the list button is pressed; the final wait then lasts 500 ms past it so that a
        // stray packet would have time to arrive.
        ulong clickedAt = 0;
        ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Nie masz wystawionych przedmiotów.\""), t => { ClientRun.Click(t, "Wystaw na giełdę"); clickedAt = Time.GetTicksMsec(); }),
            Until(_ => Time.GetTicksMsec() > clickedAt + 500)), 20, [.. Janek, "--click=22,19"]);
        // No Market packet with the Sell sub-action reached the server.
        Assert.DoesNotContain(server.Received, r => r.Op == ClientOp.Market && r.Payload[0] == (byte)MarketAction.Sell);
        Assert.Empty(server.World.Offers);
    }

    // ===== F2 outfit and colours =====

    [Fact]
    public void F2_ChoosingAnOutfit_ChangesTheLookOnTheServerAndALockedOneCannotBeChosen()
    {
        var (server, janek) = ServerWithJanek();
        using var _ = server;
        // Outfit cells are found by a tooltip that starts with the outfit's name.
        Button Cell(SceneTree t, string name) => All(Find<OutfitPanel>(t)).OfType<Button>().First(b => b.TooltipText.StartsWith(name));
        // The locked outfit is clicked first, then the one with look 2; the run waits until the
        // server's character has that look.
        ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"🔒 Pirat\""), t => { Click(Cell(t, "Pirat")); Click(Cell(t, "Mag")); }),
            Until(_ => janek.Look == 2)), 20, [.. Janek, "--outfits"]);
        Assert.Equal(2, server.World.Player("Janek")!.Look);
        // Exactly one Say arrives, so the locked cell sent nothing; the first two payload bytes
        // are skipped before the UTF-8 text.
        Assert.Equal(["/wyglad 2"], server.Received.Where(r => r.Op == ClientOp.Say).Select(r => System.Text.Encoding.UTF8.GetString(r.Payload[2..])));
    }

    [Fact]
    public void F2_EarnedRewardOutfit_IsUnlockedAtItsPlaceInRulesOutfits()
    {
        var (server, janek) = ServerWithJanek();
        using var _ = server;
        janek.Outfits.Add("outfit_pirate");
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "\"Pirat\""), 20, [.. Janek, "--outfits"]);
        // Outfit cells are told apart from the panel's other buttons by their 92×100 minimum size.
        var cells = All(Find<OutfitPanel>(tree)).OfType<Button>().Where(b => b.CustomMinimumSize == new Vector2(92, 100)).ToList();
        Assert.Equal(Rules.Outfits.Length, cells.Count);
        // In Rules.Outfits order, a cell is disabled exactly when its outfit is a reward outfit
        // other than the one added to the character.
        Assert.Equal(Rules.Outfits.Select(o => o.Key != "outfit_pirate" && Rules.RewardOutfits.Contains(o.Key)), cells.Select(b => b.Disabled));
        Assert.Contains("\"🔒 Gwardzista Garum\"", ClientRun.Screen(tree));
    }

    [Fact]
    public void F2_ResettingAllColours_SendsTheOriginalColoursToTheServer_EvenWhenTheWindowIsClosedAtOnce()
    {
        var (server, janek) = ServerWithJanek();
        using var _ = server;
        // Four non-zero colours, so that a reset to all zeros is visible on the server.
        int[] dyed = [0x1FF0000, 0x100FF00, 0x10000FF, 0x1FFFFFF];
        dyed.CopyTo(janek.Colors, 0);
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Wszystko\""), t => { ClientRun.Click(t, "Wszystko"); Click(All(Find<OutfitPanel>(t)).OfType<Button>().First(b => b.Text == "×")); }),
            Until(_ => janek.Colors.All(c => c == 0))), 20, [.. Janek, "--outfits"]);
        // Sixteen zero bytes are the four colours at four bytes each. Single shows that one packet
        // went out even though the × closed the window in the same action.
        Assert.Equal(new byte[16], server.Received.Single(r => r.Op == ClientOp.OutfitColors).Payload);
        Assert.False(Find<OutfitPanel>(tree).Visible);
    }

    // ===== F3 bestiary and tracker =====

    [Fact]
    public void F3_Bestiary_ShowsTheRecordedKillsAndTracksAndUntracksTheCreature()
    {
        var (server, janek) = ServerWithJanek();
        using var _ = server;
        // Monster ids are looked up by key so the test does not depend on their numbering.
        ushort rat = GameData.Default.MonstersByKey["rat"].Id, spider = GameData.Default.MonstersByKey["spider"].Id;
        janek.Kills[rat] = 3;
        janek.Tracked.Add(spider);   // tracked at an earlier login: the tracker shows it at this one
        bool tracked = false;
        // Order: wait until the tracker lists the spider from the earlier login, open the
        // bestiary, track the rat once its 3 kills show, note the server state when the tracker
        // shows 3 / 50, then untrack it and wait for the track button again.
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => All(Find<BestiaryTrackerPanel>(t)).OfType<Label>().Any(l => l.Text == "Pająk"), t => ClientRun.Click(t, "Bestiariusz")),
            Step(t => ClientRun.Shows(t, "\"Pokonano: 3\""), t => ClientRun.Click(t, "Śledź cel")),
            Step(t => ClientRun.Shows(t, "\"3 / 50\""), t => { tracked = janek.Tracked.Contains(rat); ClientRun.Click(t, "Nie śledź"); }),
            Until(t => ClientRun.Shows(t, "\"Śledź cel\""))), 20, Janek);
        Assert.True(tracked);
        // After untracking, only the spider is left, so untracking removed the rat alone.
        Assert.Equal([spider], janek.Tracked);
        Assert.Contains("\"Szczur\"", ClientRun.Screen(tree));
        Assert.DoesNotContain("\"3 / 50\"", ClientRun.Screen(tree));
    }

    // ===== F4 achievements =====

    [Fact]
    public void F4_Achievements_AreWorkedOutFromTheCharactersRecords()
    {
        var (server, janek) = ServerWithJanek();
        using var _ = server;
        janek.Kills[GameData.Default.MonstersByKey["wolf"].Id] = 2;
        // The tuple's first element is the level, which the achievement shows as 4/10.
        janek.Crafts[Rules.CraftIndex("smithing")] = (4, 0);
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Analizator\""), t => ClientRun.Click(t, "Osiągnięcia")),
            Until(t => ClientRun.Shows(t, "Zdobyte:"))), 20, Janek);
        var screen = ClientRun.Screen(tree);
        // Two wolf kills earn the kill achievement, while crafting level 4 is short of 10, so one
        // of seven is earned.
        Assert.Contains("Zdobyte: 1 z 7", screen);
        Assert.Contains("✔ Pierwsza krew – pokonaj potwora", screen);
        Assert.Contains("• Rzemieślnik – osiągnij 10. poziom rzemiosła (4/10)", screen);
    }

    // ===== F5 quest log and quest marks =====

    [Fact]
    public void F5_QuestLog_ShowsTheTakenQuestWithProgressAndTheMarksFollowTheQuests()
    {
        var (server, janek) = ServerWithJanek();
        using var _ = server;
        // false marks a quest as taken but not finished, which the log counts as in progress.
        janek.Quests["szczury"] = false;
        janek.Kills[GameData.Default.MonstersByKey["rat"].Id] = 2;
        // The condition waits for the kill progress of 2 out of 5.
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "\"2/5\""), 20, [.. Janek, "--questlog"]);
        var screen = ClientRun.Screen(tree);
        Assert.Contains("\"W toku: 1 · Zakończone: 0\"", screen);
        Assert.Contains("\"Plaga szczurów\"", screen);
        Assert.Contains("\"Zleceniodawca: Tablica ogłoszeń\"", screen);
        var world = WorldOf(tree);
        // The merchant's creature id is taken from the server, because the client's QuestMarks is
        // keyed by it.
        int bogdan = server.World.Creatures.Values.Single(c => c.Name == "Kupiec Bogdan").Id;
        // The board's quest is in progress (3); Bogdan's can be taken (1).
        Assert.Equal(3, world.BoardMark);
        Assert.Equal(1, world.QuestMarks[bogdan]);
        Assert.Contains(world.NpcMarks, m => (m.Item1, m.Item2) == ("Kupiec Bogdan", "Żelazo dla kupca"));
    }

    [Fact]
    public void F5_UsingTheNoticeBoard_HandsInItsReadyQuest()
    {
        var (server, janek) = ServerWithJanek(21, 20);
        using var _ = server;
        janek.Quests["szczury"] = false;
        // Five rat kills meet the quest's target, so using the board can hand it in.
        janek.Kills[GameData.Default.MonstersByKey["rat"].Id] = 5;
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "Otrzymujesz"), 20, [.. Janek, "--click=20,19"]);
        Assert.True(janek.Quests["szczury"]);
        // The character starts at 0 experience, so the total equals the quest reward from
        // Rules.QuestExp(1, 100).
        Assert.Equal(Rules.QuestExp(1, 100), janek.Exp);
        Assert.Contains("Tablica ogłoszeń: dziękuję, zadanie wykonane!", ClientRun.Screen(tree));
    }

    // ===== F6 crafting station =====

    [Fact]
    public void F6_Anvil_CraftsABarFromTheOresInTheBackpack()
    {
        var (server, janek) = ServerWithJanek(28, 20);
        using var _ = server;
        // Five iron ores in slot 5 are what the anvil recipe needs.
        janek.Backpack[5] = (Id("iron_ore"), 5);
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Wyrób\""), t => ClientRun.Click(t, "Wyrób")),
            Until(_ => Carried(janek, "iron_ore") < 5)), 20, [.. Janek, "--click=28,19"]);
        var screen = ClientRun.Screen(tree);
        Assert.Contains("\"🔨 Kowadło\"", screen);
        // A success spends all five ores for a bar, a failure half of them (Rules.CraftFailPct).
        if (Carried(janek, "iron_bar") == 1) Assert.Equal(0, Carried(janek, "iron_ore"));
        else Assert.Equal((0, 2), (Carried(janek, "iron_bar"), Carried(janek, "iron_ore")));
        // Smithing tries rise whether the craft succeeded or failed.
        Assert.True(janek.Crafts[Rules.CraftIndex("smithing")].Tries > 0);
    }

    [Fact]
    public void F6_WithoutTheIngredients_CraftingStaysOff()
    {
        var (server, _) = ServerWithJanek(28, 20);
        using var _server = server;
        ulong clickedAt = 0;
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Wyrób\""), t => { ClientRun.Click(t, "Wyrób"); clickedAt = Time.GetTicksMsec(); }),
            Until(_ => Time.GetTicksMsec() > clickedAt + 500)), 20, [.. Janek, "--click=28,19"]);
        // The recipe row shows 0 of the 5 ores it needs.
        Assert.Contains("\"ruda żelaza  0/5\"", ClientRun.Screen(tree));
        // No Craft packet carrying the Craft sub-action reached the server.
        Assert.False(Sent(server, ClientOp.Craft, (byte)CraftAction.Craft));
    }

    [Fact]
    public void F6_AnvilUpgrade_TurnsTheWeaponIntoItsUpgradeForMaterialsAndGold()
    {
        var (server, janek) = ServerWithJanek(28, 20);
        using var _ = server;
        // Smithing is set to the level Rules.UpgradeLevel gives for upgrade 1.
        janek.Crafts[Rules.CraftIndex("smithing")] = (Rules.UpgradeLevel(1), 0);
        janek.Backpack[5] = (Id("short_sword"), 1);
        janek.Backpack[6] = (Id("iron_bar"), 6);
        janek.Backpack[7] = (Id("gold"), 100);
        // 100 gold plus two platinum coins make 300 gold in value; paying 200 leaves 100, which is
        // handed back as one platinum coin.
        janek.Backpack[8] = (Id("platinum_coin"), 2);
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Wyrób\""), t => All(Find<CraftPanel>(t)).OfType<TabBar>().First().CurrentTab = 1),
            Step(t => ClientRun.Shows(t, "\"Ulepsz do +1\""), t => ClientRun.Click(t, "Ulepsz do +1")),
            Until(_ => Carried(janek, "short_sword_1") == 1)), 20, [.. Janek, "--click=28,19"]);
        // Upgrade 1 never fails and costs 5 bars and 200 gold: 300 in coins give 100 back as a platinum coin.
        Assert.Equal((0, 1), (Carried(janek, "short_sword"), Carried(janek, "iron_bar")));
        Assert.Equal((0, 1), (Carried(janek, "gold"), Carried(janek, "platinum_coin")));
        Assert.Contains("Ulepszasz: krótki miecz → krótki miecz +1.", ClientRun.Screen(tree));
    }

    // ===== F7 recipe book and the spell-book tab =====

    [Fact]
    public void F7_RecipeBook_ListsTheRecipesAndTheMagicTabPutsASpellOnAHotkey()
    {
        var (server, _) = ServerWithJanek();
        using var _server = server;
        bool smithing = false;
        var tree = ClientRun.WithServer(server, Steps(
            Step(t => ClientRun.Shows(t, "\"Analizator\""), t => ClientRun.Click(t, "Receptury")),
            Step(t => ClientRun.Shows(t, "\"📘 Księga receptur\""), t =>
            {
                // Read while the book is open: smithing at level 0, with every smelt recipe
                // counted as known.
                smithing = ClientRun.Shows(t, $"\"Kowalstwo: poziom 0 (0% do następnego) · znane receptury: {Rules.Smelts.Count}/{Rules.Smelts.Count}\"");
                // Index CraftSkills.Length is the tab that follows one tab per craft skill; here
                // it holds the spells.
                All(Find<RecipeBookPanel>(t)).OfType<TabBar>().First().CurrentTab = Rules.CraftSkills.Length;
            }),
            Step(t => ClientRun.Shows(t, "\"⚡ Przypisz do skrótu\""), t => ClientRun.Click(t, "⚡ Przypisz do skrótu")),
            Until(t => ClientRun.Shows(t, "Przypisany do skrótu:"))), 20, Janek);
        Assert.True(smithing);
        Assert.Contains("\"✨ Leczenie ran\"", ClientRun.Screen(tree));
        // A non-negative slot means the spell was placed on the hotkey bar.
        Assert.True(Find<HotkeyBar>(tree).SlotOf("spell:lecz rany") >= 0);
        // Assigning the spell also sent a Craft packet with the Book sub-action.
        Assert.True(Sent(server, ClientOp.Craft, (byte)CraftAction.Book));
    }

    // ===== rules under crafting =====

    [Theory]
    [InlineData(0, 0, 25, 0)]
    [InlineData(13, 10, 18, 1)]
    [InlineData(30, 20, 0, 5)]
    [InlineData(5, 20, 25, 0)]
    [InlineData(80, 20, 0, 25)]
    public void CraftFailAndQuality_FollowTheSkillAboveTheRecipeLevel(int skill, int required, int fail, int quality)
    {
        // Cases: 0/0 gives fail 25; skill 13 over 10 gives 18 and quality 1; skill 30 over 20
        // gives 0 and 5; skill 5 below 20 gives 25 and 0; skill 80 over 20 gives 0 and 25.
        Assert.Equal(fail, Rules.CraftFailPct(skill, required));
        Assert.Equal(quality, Rules.CraftQualityPct(skill, required, false));
    }

    /// <summary>
    /// Upgrades 1 and 2 give 0 even at skills 40 and 90; upgrade 3 gives 15 at skill 65 and 5 at
    /// 80, and upgrade 5 gives 35 at 90.
    /// </summary>
    [Theory]
    [InlineData(1, 40, 0)]
    [InlineData(2, 90, 0)]
    [InlineData(3, 65, 15)]
    [InlineData(3, 80, 5)]
    [InlineData(5, 90, 35)]
    public void UpgradeFailPct_FirstTwoNeverFailThenFallsWithSkillToFive(int n, int skill, int fail) =>
        Assert.Equal(fail, Rules.UpgradeFailPct(n, skill));

    [Fact]
    public void CraftTries_AlchemistBonusAndOutgrownRecipesScaleTheTraining()
    {
        // Skill 30 on a level-20 recipe trains 1.8 tries; the alchemist flag multiplies this by
        // 1.5 to 2.7, and skill 100 on a level-0 recipe gives only 0.1.
        Assert.Equal(1.8, Rules.CraftTries(30, 20, false), 9);
        Assert.Equal(2.7, Rules.CraftTries(30, 20, true), 9);
        Assert.Equal(0.1, Rules.CraftTries(100, 0, false), 9);
        Assert.Equal(2.0, Rules.CraftTriesForNext(0), 9);
        // The master chance is 0 per mille up to skill 80 and 21 at 81.
        Assert.Equal(0, Rules.CraftMasterPermille(80));
        Assert.Equal(21, Rules.CraftMasterPermille(81));
    }
}
