/*
 * Runs the real client against an in-process GameServer through each item job, then checks both
 * the server's state and the exact packets it received. Each test builds a fresh server and
 * character and edits that character directly before the client logs in. It then hands ClientRun a
 * predicate it keeps checking under a time limit. Steps chains actions so that each fires only
 * after its UI condition has held for four frames. Tooltips of visible ItemSlots, found by slot
 * ref, are read in place of the screen. The last tests check the slot-ref packing, bag pages,
 * equip slots and stacking rules with no client at all.
 */
using Godot;
using Zenratro.Client.Game;
using Zenratro.Client.UI;
using Zenratro.Client.World;
using Zenratro.Server;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Tests;

// Item jobs E1–E13 against the server stand-in, and the item rules they rest on.
public class ItemJobTests : ClientTest
{
    private const string Password = "Haslo123!";
    /// <summary>
    /// Autologin with the first character skips the login and character screens, so every run
    /// starts straight in the world.
    /// </summary>
    private static readonly string[] Play = ["--name=jan@example.com", $"--password={Password}", "--autologin", "--charselect=0"];

    /// <summary>A fresh stand-in with one character; the starter kit holds honey ×5 (slot 0) and a hand axe (slot 1).</summary>
    private static (GameServer Server, Character Me) Player()
    {
        var server = new GameServer();
        server.Accounts.Create("jan@example.com", Password, out var account);
        return (server, server.Accounts.CreateCharacter("Janek", account, null));
    }

    /// <summary>
    /// The dictionary indexer throws for an unknown key, so a mistyped key fails at setup.
    /// </summary>
    private static ushort Id(string key) => GameData.Default.ItemsByKey[key].Id;

    /// <summary>A bag at a backpack slot, its contents on a new page.</summary>
    private static void BagAt(Character me, int slot, params (ushort Id, ushort Count)[] items)
    {
        // Appends one empty page of Rules.BackpackSize slots. The bag's slot is then added last to
        // BagLinks, and page n belongs to the nth link (see the ChildPage test).
        me.Backpack = [.. me.Backpack, .. new (ushort, ushort)[Rules.BackpackSize]];
        me.Backpack[slot] = (Id("bag_brown"), 1);
        me.BagLinks.Add(slot);
        // The items land in the new page's first slots; CopyTo throws if they outnumber the page.
        items.CopyTo(me.Backpack, me.Backpack.Length - Rules.BackpackSize);
    }

    private static ItemSlot? Slot(SceneTree tree, int slotRef)
    {
        ItemSlot? Find(Node n)
        {
            // A hidden control's whole subtree is skipped, so a slot in a closed window isn't
            // found and Tip reads empty.
            if (n is CanvasItem { Visible: false }) return null;
            // Search is depth-first, and the first visible match wins.
            if (n is ItemSlot s && s.SlotRef == slotRef) return s;
            foreach (var child in n.GetChildren())
                if (Find(child) is { } found) return found;
            return null;
        }
        return Find(tree.Root);
    }

    /// <summary>What a visible slot shows: its tooltip, the item's description first ("" when empty or hidden).</summary>
    private static string Tip(SceneTree tree, int slotRef) => Slot(tree, slotRef)?.TooltipText ?? "";

    private static void ClickSlot(SceneTree tree, int slotRef, MouseButton button = MouseButton.Right, bool ctrl = false)
    {
        // The slot must be visible, or Slot returns null and this throws; the click lands at the
        // centre of its on-screen rect.
        var at = Slot(tree, slotRef)!.GetGlobalRect().GetCenter();
        // A press then a release make one click, with Ctrl carried on both events.
        foreach (bool down in new[] { true, false })
            Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = down, CtrlPressed = ctrl, Position = at, GlobalPosition = at });
    }

    /// <summary>
    /// Runs each step once its condition has held for a few frames (the controls it shows are laid
    /// out by then), in order; then waits for the end state.
    /// </summary>
    private static Func<SceneTree, bool> Steps(Func<SceneTree, bool> end, params (Func<SceneTree, bool> When, Action<SceneTree> Do)[] steps)
    {
        // These are shared by every call of the returned closure: next is the step to run, held
        // the count of consecutive frames its condition was true.
        int next = 0, held = 0;
        return t =>
        {
            if (next == steps.Length) return end(t);
            // Any false frame resets the count, so a flickering condition restarts its wait.
            held = steps[next].When(t) ? held + 1 : 0;
            if (held < 4) return false;
            steps[next++].Do(t);
            // Reset so the next step's condition must hold four fresh frames, even if it is
            // already true.
            held = 0;
            // A frame that runs a step never ends the run; end is checked only from the frame
            // after the last step.
            return false;
        };
    }

    /// <summary>
    /// The client starts its --drag list once the player is in the world, and no earlier than 6 s
    /// after its clock started. The test runs share one process clock, so a first no-op drag (the
    /// worn bag onto itself) gives the client's windows time to fill before the job's drags.
    /// </summary>
    private static string Drags(string drags) => "--drag=2014,2014;" + drags;

    /// <summary>Ends a run as the program's exit does (the connection closes) and waits until the stand-in lets the player go.</summary>
    private static void Leave(GameServer server, Character me, SceneTree tree)
    {
        // Removing Main from the root ends the client; ToList copies the children first because
        // the loop changes them.
        foreach (var main in tree.Root.GetChildren().OfType<Zenratro.Client.Main>().ToList()) tree.Root.RemoveChild(main);
        // SpinUntil returns false after 3000 ms and that result is ignored, so the test goes on
        // either way.
        SpinWait.SpinUntil(() =>
        {
            try { return server.World.Creatures.Values.All(c => c.Character != me); }
            catch (InvalidOperationException) { return false; }   // the stand-in changed them meanwhile
        }, 3000);
    }

    /// <summary>
    /// Payloads must match byte for byte, including length.
    /// </summary>
    private static bool Sent(GameServer server, ClientOp op, params byte[] payload) =>
        server.Received.Any(r => r.Op == op && r.Payload.SequenceEqual(payload));

    [Fact]
    public void E1_Inventory_FillsThePaperDollAndTheWornBagsWindow()
    {
        var (server, me) = Player();
        using var _ = server;
        // Equipment is indexed by EquipSlot, while the client's slot refs add 2000 to it.
        me.Equipment[(int)EquipSlot.Tool2] = (Id("quiver"), 1);
        // Honey, axe and this bag fill three slots of the first page, hence the "3/20" window
        // title.
        BagAt(me, 2, (Id("bread"), 3));
        // A tooltip on slot 2 means the backpack packet has arrived and the window is laid out.
        var tree = ClientRun.WithServer(server, t => Tip(t, 2).Length > 0, 10, Play);
        Assert.Contains("\"brązowa torba  3/20\"", ClientRun.Screen(tree));
        Assert.StartsWith("miód (5)", Tip(tree, 0));
        Assert.StartsWith("brązowa torba", Tip(tree, 2));
        // The starter kit's fishing rod sits in Tool1.
        Assert.StartsWith("wędka", Tip(tree, 2000 + (int)EquipSlot.Tool1));
        Assert.Contains("otwórz kołczan", Tip(tree, 2000 + (int)EquipSlot.Tool2));
        Assert.StartsWith("brązowa torba", Tip(tree, 2000 + (int)EquipSlot.Backpack));
    }

    [Fact]
    public void E2_RightClicks_EatPutOnTakeOffAndLightATorch()
    {
        var (server, me) = Player();
        using var _ = server;
        me.Backpack[2] = (Id("torch"), 1);
        int weapon = 2000 + (int)EquipSlot.Weapon, tool = 2000 + (int)EquipSlot.Tool1;
        // The chain eats honey from slot 0, wields the axe and waits for "Atak 15", then takes the
        // axe off again. Next it puts the torch on Tool1, which pushes the rod into slot 2. It
        // then right-clicks the worn torch, and the lighting message ends the run.
        var tree = ClientRun.WithServer(server, Steps(t => ClientRun.Shows(t, "Zapalasz: pochodnia."),
                (t => Tip(t, 1).Length > 0, t => ClickSlot(t, 0)),
                (t => ClientRun.Shows(t, "Zjadasz: miód."), t => ClickSlot(t, 1)),
                (t => Tip(t, weapon).StartsWith("toporek") && ClientRun.Shows(t, "Atak 15"), t => ClickSlot(t, weapon)),
                (t => Tip(t, 1).StartsWith("toporek"), t => ClickSlot(t, 2)),
                (t => Tip(t, tool).StartsWith("pochodnia"), t => ClickSlot(t, tool))),
            10, Play);
        // One honey of five was eaten.
        Assert.StartsWith("miód (4)", Tip(tree, 0));
        Assert.StartsWith("wędka", Tip(tree, 2));              // the rod it replaced
        Assert.Contains(me.Conditions, c => c.Type == ConditionType.Light);
        Assert.Contains(me.Conditions, c => c.Type == ConditionType.Fed);
        // The unequip packet is the action, the equipment slot, then a zero byte.
        Assert.True(Sent(server, ClientOp.Inventory, (byte)InventoryAction.Unequip, (byte)EquipSlot.Weapon, 0));
    }

    [Fact]
    public void E3_Drag_SplitsTheCountAskedForAndRefusesAWrongEquipmentSlot()
    {
        var (server, me) = Player();
        using var _ = server;
        // Drag 0→5 moves two of the five honey because of --count=2. Drag 1→2000 tries the axe on
        // an equipment slot it doesn't fit, and the refusal message ends the run.
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "toporek: to miejsce jest na co innego."), 15,
            [.. Play, Drags("0,5;1,2000"), "--count=2"]);
        Assert.Equal((Id("honey"), (ushort)3), me.Backpack[0]);
        Assert.Equal((Id("honey"), (ushort)2), me.Backpack[5]);
        Assert.StartsWith("miód (2)", Tip(tree, 5));
        // From 0, to 5, count 2, each written as two bytes, low byte first.
        Assert.True(Sent(server, ClientOp.Inventory, (byte)InventoryAction.Move, 0, 0, 5, 0, 2, 0));
        // The refused axe stays in slot 1.
        Assert.StartsWith("toporek", Tip(tree, 1));
    }

    [Fact]
    public void E4_DropOnTheMap_AsksHowManyAndThrowsThemNextToThePlayer()
    {
        var (server, me) = Player();
        using var _ = server;
        // Dropping on target -3 asks how many to throw, and OK keeps the full five. The run ends
        // once the server slot is empty and the tooltip no longer shows honey.
        var tree = ClientRun.WithServer(server, Steps(t => me.Backpack[0].Id == 0 && !Tip(t, 0).Contains("miód"),
                (t => ClientRun.Shows(t, "Ile wyrzucić: miód?"), t => ClientRun.Click(t, "OK"))),
            15, [.. Play, Drags("0,-3")]);
        // All five land as one stack on the tile east of the player.
        Assert.Equal([(Id("honey"), (ushort)5)], server.World.GroundItems[(me.X + 1, me.Y)]);
        Assert.Equal(default, me.Backpack[0]);
        Assert.Contains(server.Received, r => r.Op == ClientOp.Inventory && r.Payload[0] == (byte)InventoryAction.Throw);
        Assert.DoesNotContain("miód", Tip(tree, 0));
    }

    [Fact]
    public void E5_NestedBagWindow_OpensAndIsReopenedAtTheNextLogin()
    {
        var (server, me) = Player();
        using var _ = server;
        BagAt(me, 2, (Id("bread"), 3));
        // Port 0 lets the server choose a free port; the returned port goes to both client runs.
        int port = server.Start(0);
        string[] args = [.. Play, $"--port={port}"];
        // Right-clicking the bag in slot 2 opens it. SavedBags reaching two means the server
        // recorded both the worn bag's window and the nested one.
        var tree = ClientRun.Until(Steps(t => me.SavedBags?.Count == 2,
                (t => Tip(t, 2).Length > 0, t => ClickSlot(t, 2))),
            10, args);
        Assert.Contains("\"brązowa torba  1/20\"", ClientRun.Screen(tree));
        // Ref 20 is the first slot of page 1, which the bag's link points to.
        Assert.StartsWith("chleb (3)", Tip(tree, 20));
        Leave(server, me, tree);
        // The second login uses the same args and no click, so both windows must come back from
        // the saved list.
        tree = ClientRun.Until(t => Tip(t, 20).Length > 0, 10, args);
        Assert.Contains("\"brązowa torba  3/20\"", ClientRun.Screen(tree));
        Assert.Contains("\"brązowa torba  1/20\"", ClientRun.Screen(tree));
    }

    [Fact]
    public void E6_Quiver_OpensItsDockTakesArrowsInAndOutAndClosesWhenTakenOff()
    {
        var (server, me) = Player();
        using var _ = server;
        int quiver = 2000 + (int)EquipSlot.Tool2;
        // quiver - 2000 turns the slot ref back into the equipment index.
        me.Equipment[quiver - 2000] = (Id("quiver"), 1);
        me.Backpack[2] = (Id("arrow"), 20);
        bool opened = false;
        // A right-click on the worn quiver opens its dock, and opened records that the dock once
        // showed "1/5". The drags move the arrows 2→2100 into the dock, then 2100→2010 out of it,
        // and 2007→5 takes the quiver off. The run ends when slot 5 holds the quiver and no quiver
        // window is left.
        var tree = ClientRun.WithServer(server, Steps(t => me.Backpack[5].Id == Id("quiver") && !ClientRun.Shows(t, "Kołczan  "),
                (t => Tip(t, quiver).Length > 0, t => ClickSlot(t, quiver)),
                (t => ClientRun.Shows(t, "\"Kołczan  1/5\""), _ => opened = true)),
            20, [.. Play, Drags("2,2100;2100,2010;2007,5"), "--count=20"]);
        Assert.True(opened);
        Assert.Equal((Id("arrow"), (ushort)20), me.Equipment[(int)EquipSlot.Ammo]);
        Assert.StartsWith("strzała (20)", Tip(tree, 2000 + (int)EquipSlot.Ammo));
        // Taking the quiver off empties Tool2.
        Assert.Equal(default, me.Equipment[quiver - 2000]);
    }

    [Fact]
    public void E7_PileWindow_TakeAllMovesThePileIntoTheBackpack()
    {
        var (server, me) = Player();
        using var _ = server;
        var gold = (Id("gold"), (ushort)12);
        // The starting world has a pile of 12 gold at (25, 25).
        Assert.Contains(gold, server.World.GroundItems[(25, 25)]);
        // Walking west and clicking the pile opens the "Na ziemi" window, and "Weź (E)" takes all
        // of it. The run ends when that window is gone and slot 2 shows the gold.
        var tree = ClientRun.WithServer(server, Steps(t => !ClientRun.Shows(t, "\"Na ziemi\"") && Tip(t, 2).StartsWith("złota moneta (12)"),
                (t => ClientRun.Shows(t, "\"Na ziemi\""), t => ClientRun.Click(t, "Weź (E)"))),
            10, [.. Play, "--walk=W", "--click=25,25"]);
        Assert.Equal(gold, me.Backpack[2]);
        Assert.False(server.World.GroundItems.ContainsKey((25, 25)));
        // The tile's x and y come as two bytes each, then 255, which both take-all tests expect in
        // the last byte.
        Assert.True(Sent(server, ClientOp.PickUp, 25, 0, 25, 0, 255));
    }

    [Fact]
    public void E7_LootKey_TakesFromEveryOpenCorpseWindow()
    {
        var (server, _) = Player();
        using var __ = server;
        // The switch lays two local corpses next to the player; the stand-in has nothing there and says so.
        var tree = ClientRun.WithServer(server, Steps(t => !ClientRun.Shows(t, "\"Ciało: "),
                (t => ClientRun.Shows(t, "\"Ciało: Wilk\"") && ClientRun.Shows(t, "\"Ciało: Szczur\""),
                 _ => Input.ParseInputEvent(new InputEventKey { Keycode = Key.E, Pressed = true }))),
            10, [.. Play, "--fake-corpses=2"]);
        // One E press sends exactly one take-all per open corpse window.
        Assert.Equal(2, server.Received.Count(r => r.Op == ClientOp.PickUp && r.Payload[4] == 255));
    }

    [Fact]
    public void E8_GroundDrags_PickUpPartOfAPileAndMoveTheRestToAnotherTile()
    {
        var (server, me) = Player();
        using var _ = server;
        // Drag -2→5 with --count=5 takes five of the twelve into slot 5. Drag -2→-3 asks how many
        // to throw, and after OK it moves the other seven to (25, 24).
        var tree = ClientRun.WithServer(server, Steps(t => server.World.GroundItems.ContainsKey((25, 24)),
                (t => ClientRun.Shows(t, "Ile wyrzucić: złota moneta?"), t => ClientRun.Click(t, "OK"))),
            20, [.. Play, Drags("-2,5;-2,-3"), "--count=5"]);
        Assert.Equal((Id("gold"), (ushort)5), me.Backpack[5]);
        Assert.Equal([(Id("gold"), (ushort)7)], server.World.GroundItems[(25, 24)]);
        Assert.False(server.World.GroundItems.ContainsKey((25, 25)));
        // Tile 25,25, pile index 0, target slot 5, count 5, multi-byte values low byte first.
        Assert.True(Sent(server, ClientOp.Inventory, (byte)InventoryAction.PickTo, 25, 0, 25, 0, 0, 5, 0, 5, 0));
    }

    [Fact]
    public void E9_BagOnTheGround_OpensInTheBagViewWithANestedBagAndGivesAnItem()
    {
        var (server, me) = Player();
        using var _ = server;
        // The ground bag holds gold in slot 0 and, in slot 1, a brown bag whose Inner entry holds
        // bread ×4.
        var inner = new Bag();
        inner.Slots[0] = (Id("bread"), 4);
        var bag = new Bag { Inner = { [1] = inner } };
        bag.Slots[0] = (Id("gold"), 9);
        bag.Slots[1] = (Id("bag_brown"), 1);
        server.World.PutGround(23, 24, Id("bag_brown"), 1, bag);
        // The view's refs start at 4000. Right-clicking 4001 opens the inner bag and brings up
        // "↑", right-clicking its bread takes it, and "↑" returns to the outer bag.
        var tree = ClientRun.WithServer(server, Steps(t => ClientRun.Shows(t, "\"brązowa torba  2/20\"") && me.Backpack.Contains((Id("bread"), (ushort)4)),
                (t => ClientRun.Shows(t, "\"brązowa torba  2/20\"") && Tip(t, 4001).Length > 0, t => ClickSlot(t, 4001)),
                (t => ClientRun.Shows(t, "\"↑\"") && Tip(t, 4000).StartsWith("chleb"), t => ClickSlot(t, 4000)),
                (t => Tip(t, 4000).Length == 0, t => ClientRun.Click(t, "↑"))),
            10, [.. Play, "--walk=E", "--click=23,24"]);
        Assert.True(Sent(server, ClientOp.OpenBag, (byte)ContainerSource.Ground, 23, 0, 24, 0, 0));
        // Opening from the view sends only the viewed slot index, 1, as two bytes.
        Assert.True(Sent(server, ClientOp.OpenBag, (byte)ContainerSource.ViewedContainer, 1, 0));
        Assert.StartsWith("złota moneta (9)", Tip(tree, 4000));
        // The bread left the nested Bag instance on the server.
        Assert.Equal(default, inner.Slots[0]);
    }

    [Fact]
    public void E9_QuiverOnTheGround_IsNoBag()
    {
        var (server, _) = Player();
        using var __ = server;
        // A quiver lies at (26, 24). The client still sends OpenBag for it, and the refusal
        // message ends the run.
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "To nie jest pojemnik."), 10, [.. Play, "--walk=E", "--click=26,24"]);
        Assert.True(Sent(server, ClientOp.OpenBag, (byte)ContainerSource.Ground, 26, 0, 24, 0, 0));
        Assert.Contains("To nie jest pojemnik.", ClientRun.Screen(tree));
    }

    [Fact]
    public void E10_HouseChest_OpensOnUseAndGivesAnItemOnRightClick()
    {
        var (server, me) = Player();
        using var _ = server;
        (me.X, me.Y) = (13, 10);   // beside the house chest at (14, 9)
        // Storage holds the house chest's contents.
        me.Storage.Add((Id("gold"), 30));
        // The backpack and the chest come in separate packets: the run waits for both.
        var tree = ClientRun.WithServer(server, Steps(t => Tip(t, 2).StartsWith("złota moneta (30)") && ClientRun.Shows(t, "\"Skrzynia domowa (0/200)\""),
                (t => ClientRun.Shows(t, "\"Skrzynia domowa (1/200)\""), t => ClickSlot(t, 3000))),
            10, [.. Play, "--click=14,9"]);
        Assert.Contains("\"Skrzynia domowa (0/200)\"", ClientRun.Screen(tree));
        // 0xB8, 0x0B is 3000, low byte first, moved to slot 2.
        Assert.True(Sent(server, ClientOp.Inventory, (byte)InventoryAction.Move, 0xB8, 0x0B, 2, 0));
    }

    [Fact]
    public void E11_QuickMove_LeftClicksMoveWholeStacksBetweenBackpackAndChest()
    {
        var (server, me) = Player();
        using var _ = server;
        (me.X, me.Y) = (13, 10);
        // Left-clicking slot 0 sends the whole honey stack to the chest, and left-clicking 3000
        // brings it back. The run ends with honey in slot 0 again and every storage entry empty.
        var tree = ClientRun.WithServer(server, Steps(t => Tip(t, 0).StartsWith("miód (5)") && me.Storage.All(s => s.Id == 0),
                (t => ClientRun.Shows(t, "\"Skrzynia domowa (0/200)\""), t => ClickSlot(t, 0, MouseButton.Left)),
                (t => Tip(t, 3000).StartsWith("miód (5)"), t => ClickSlot(t, 3000, MouseButton.Left))),
            10, [.. Play, "--click=14,9"]);
        // QuickMove carries only the source ref, as two bytes.
        Assert.True(Sent(server, ClientOp.Inventory, (byte)InventoryAction.QuickMove, 0, 0));
        Assert.True(Sent(server, ClientOp.Inventory, (byte)InventoryAction.QuickMove, 0xB8, 0x0B));
        Assert.Contains("\"Skrzynia domowa (0/200)\"", ClientRun.Screen(tree));
    }

    [Fact]
    public void E12_CtrlRightClick_DescribesTheItemLocally()
    {
        var (server, _) = Player();
        using var __ = server;
        var tree = ClientRun.WithServer(server, Steps(t => ClientRun.Shows(t, "Patrzysz na: miód (5)"),
                (t => Tip(t, 0).Length > 0, t => ClickSlot(t, 0, ctrl: true))),
            10, Play);
        Assert.Contains("Patrzysz na: miód (5) · odnawia 20 HP i many w 60 s", ClientRun.Screen(tree));
        // With no Inventory packet sent, the look text came from the client alone.
        Assert.DoesNotContain(server.Received, r => r.Op == ClientOp.Inventory);
    }

    [Fact]
    public void E13_Signpost_ShowsItsTextUntilClosed()
    {
        var (server, me) = Player();
        using var _ = server;
        (me.X, me.Y) = (23, 23);   // beside the signpost at (22, 22)
        bool shown = false;
        // The run ends only after the dialog was seen with its text and then closed with
        // "Zamknij".
        var tree = ClientRun.WithServer(server, Steps(t => !ClientRun.Shows(t, "\"Drogowskaz\""),
                (t => ClientRun.Shows(t, "\"Drogowskaz\"") && ClientRun.Shows(t, "Dolina: od (0, 0)"), t => { shown = true; ClientRun.Click(t, "Zamknij"); })),
            10, [.. Play, "--click=22,22"]);
        Assert.True(shown);
        Assert.True(Sent(server, ClientOp.UseTile, 22, 0, 22, 0));
    }

    // ===== rules =====

    [Theory]
    [InlineData(5, 3, 2, 1090522117)]
    [InlineData(1023, 8191, 126, 0x7F7FFFFF)]
    [InlineData(0, 0, 127, (1 << 30) | (127 << 23))]
    public void GroundRef_PacksTileAndIndexAboveEverySlotRef(int x, int y, int index, int packed)
    {
        // Bit 30 marks ground, the index takes bits 23–29, y bits 10–22 and x bits 0–9. For
        // example, (5, 3, 2) is 2^30 + 2·2^23 + 3·2^10 + 5 = 1090522117. With x and y at their
        // maxima, 1023 and 8191, and index 126, the value is 0x7F7FFFFF.
        Assert.Equal(packed, ItemSlot.GroundRef(x, y, index));
        Assert.True(ItemSlot.IsGround(packed));
        Assert.Equal((x, y, index), ItemSlot.FromGround(packed));
        Assert.Equal(ItemSlot.GroundRef(x, y, 127), ItemSlot.GroundRef(x, y, 200));   // the index is clamped to the corpse index
        // Refs from the ordinary ranges all stay below bit 30.
        foreach (int slotRef in new[] { 0, 59, 2014, 2104, 3199, 4019, 5000 }) Assert.False(ItemSlot.IsGround(slotRef));
    }

    [Fact]
    public void ChildPageAndFreeSlotIn_FollowTheBagLinksAndPagesOfTwenty()
    {
        // Link order gives the page: slot 7 is the first link and owns page 1, slot 25 owns page
        // 2, and slot 3 is no link.
        var world = new ClientWorld { Backpack = new ItemSlotData[50], BagLinks = [7, 25] };
        // Page 1 (slots 20–39) is full. Page 0 has only slot 0 taken, and page 2 only slot 42.
        for (int i = 20; i < 40; i++) world.Backpack[i] = new ItemSlotData { Id = 1, Count = 1 };
        world.Backpack[0] = world.Backpack[42] = new ItemSlotData { Id = 1, Count = 1 };
        Assert.Equal((1, 2, -1), (world.ChildPage(7), world.ChildPage(25), world.ChildPage(3)));
        Assert.Equal(1, world.FreeSlotIn(0));
        Assert.Equal(-1, world.FreeSlotIn(1));
        // Page 2 runs 40–59 but the array ends at 49; slot 40 is its first free slot.
        Assert.Equal(40, world.FreeSlotIn(2));
        Assert.Equal(-1, world.FreeSlotIn(3));   // past the array's end
    }

    /// <summary>
    /// The quiver maps to Tool1 although E1 and E6 wear it in Tool2; this reads the definition's
    /// slot.
    /// </summary>
    [Theory]
    [InlineData("short_sword", EquipSlot.Weapon)]
    [InlineData("arrow", EquipSlot.Ammo)]
    [InlineData("fur_cap", EquipSlot.FurHead)]
    [InlineData("fishing_rod", EquipSlot.Tool1)]
    [InlineData("quiver", EquipSlot.Tool1)]
    [InlineData("bag_brown", null)]
    [InlineData("gold", null)]
    public void EquipSlot_ComesFromTheSlotNameElseATool(string key, EquipSlot? slot) =>
        Assert.Equal(slot, GameData.Default.ItemsByKey[key].Slot);

    [Fact]
    public void Stacks_OnlyStackableItemsStackAndContainersOrTimedItemsNeverSplit()
    {
        var items = GameData.Default.ItemsByKey;
        // OnePiece is false for gold, so its stacks may be split.
        Assert.Equal((true, 100, false), (items["gold"].Stackable, items["gold"].MaxStack, items["gold"].OnePiece));
        Assert.Equal((false, 1), (items["short_sword"].Stackable, items["short_sword"].MaxStack));
        Assert.True(items["bag_brown"].OnePiece);
        Assert.True(items["quiver"].OnePiece);
        // A timed item is one piece even when marked stackable.
        Assert.True(new ItemDef { BurnSec = 60, Stackable = true }.OnePiece);
        // SlotName "tool" with Tool set resolves to Tool1.
        Assert.Equal(EquipSlot.Tool1, new ItemDef { SlotName = "tool", Tool = "torch" }.Slot);
    }
}
