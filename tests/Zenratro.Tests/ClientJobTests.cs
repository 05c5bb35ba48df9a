using Godot;
using Zenratro.Client;
using Zenratro.Client.Audio;
using Zenratro.Client.UI;
using Zenratro.Server;
using Zenratro.Shared.Protocol;

using static Zenratro.Tests.ClientRun;

namespace Zenratro.Tests;

// The client's own jobs (G1–G11) through Main, and the rules under them. Files the client saves
// under user:// are removed before and after each test, so every run starts from the defaults.
public sealed class ClientJobTests : IDisposable
{
    private const string Password = "Haslo123!";
    /// <summary>
    /// These flags log in and play the first character, so every test using them begins in the
    /// world.
    /// </summary>
    private static readonly string[] Janek = ["--name=jan@example.com", $"--password={Password}", "--autologin", "--charselect=0"];

    public ClientJobTests() => Forget();

    public void Dispose() => Forget();

    private static string UserPath(string file) => ProjectSettings.GlobalizePath("user://" + file);

    private static void Forget()
    {
        // The key table and the auto-loot flag are static, so a change made by one test would
        // otherwise leak into the next.
        Keybinds.ResetDefaults();
        Keybinds.AutoLoot = false;
        // The F11 tests switch the window mode, and the later ones assert on it.
        DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
        // Clearing the clipboard stops the copy test's "clipboard not empty" wait from passing on
        // text left over from an earlier run.
        DisplayServer.ClipboardSet("");
        foreach (var f in new[] { "interfejs.cfg", "sterowanie.cfg", "dzwiek.cfg" }) File.Delete(UserPath(f));
        // The hotkey files, one per host and character, live in this folder and are removed with
        // it.
        if (Directory.Exists(UserPath("skroty"))) Directory.Delete(UserPath("skroty"), true);
    }

    /// <summary>
    /// Unlike the account tests, this ignores Create's result; the login in each test fails visibly
    /// if the account is missing.
    /// </summary>
    private static GameServer ServerWithJanek()
    {
        var server = new GameServer();
        server.Accounts.Create("jan@example.com", Password, out var account);
        server.Accounts.CreateCharacter("Janek", account, null);
        return server;
    }

    private static bool InGame(SceneTree t) => ClientRun.Shows(t, "\"Analizator\"");
    /// <summary>
    /// Reads the first string of each Say payload, so it only matches when the exact text reached
    /// the server.
    /// </summary>
    private static bool Said(GameServer s, string text) => s.Received.Any(r => r.Op == ClientOp.Say && new PacketReader(r.Payload).Str() == text);
    /// <summary>What the stand-in's clipboard holds (it has no getter: the client never reads it).</summary>
    private static string Clipboard() =>
        (string)typeof(DisplayServer).GetField("_clipboard", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
    private static T One<T>(SceneTree t) where T : Node => All(t.Root).OfType<T>().First();

    /// <summary>
    /// Asserting a successful Load makes a missing or unreadable file fail the test with a clear
    /// reason, not with a default value.
    /// </summary>
    private static Variant Saved(string file, string section, string key)
    {
        var cfg = new ConfigFile();
        Assert.Equal(Error.Ok, cfg.Load("user://" + file));
        return cfg.GetValue(section, key);
    }

    /// <summary>
    /// Sends only the press; no release event follows.
    /// </summary>
    private static void Press(Key key, bool ctrl = false) => Input.ParseInputEvent(new InputEventKey { Keycode = key, CtrlPressed = ctrl, Pressed = true });

    private static void ClickAt(Vector2 at, MouseButton button = MouseButton.Left)
    {
        // A press and then a release at the same point, with Position and GlobalPosition both set,
        // so whichever one a control reads sees the hit.
        foreach (bool down in new[] { true, false })
            Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = button, Pressed = down, Position = at, GlobalPosition = at });
    }

    /// <summary>Press, a move and the release of the left button, as a hand drags.</summary>
    private static void Drag(Vector2 from, Vector2 to, bool doubleClick = false)
    {
        // ButtonMask on the press and on the motion marks the left button as held, so the move
        // reads as a drag.
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, DoubleClick = doubleClick, Position = from, GlobalPosition = from, ButtonMask = MouseButtonMask.Left });
        // A drag to the same point skips the motion, so a double-click stays a click in place.
        if (from != to)
            Input.ParseInputEvent(new InputEventMouseMotion { Position = to, GlobalPosition = to, Relative = to - from, ButtonMask = MouseButtonMask.Left });
        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = to, GlobalPosition = to });
    }

    private static Vector2 Center(Control c) => c.GetGlobalRect().GetCenter();

    /// <summary>The buttons of the visible settings row whose label is this text.</summary>
    private static Button[] Row(SceneTree t, string label) =>
        All(t.Root).OfType<Label>().First(l => l.Text == label && l.IsVisibleInTree()).GetParent().GetChildren().OfType<Button>().ToArray();

    /// <summary>Item <paramref name="index"/> of <paramref name="count"/> in the open popup menu.</summary>
    private static void ClickMenuItem(SceneTree t, int index, int count)
    {
        var m = All(t.Root).OfType<PopupMenu>().First(p => p.Visible);
        // Assumes the items share the menu's height evenly: for item 1 of 3 in a menu 90 px high,
        // y is Position.Y + 90 × 1.5 / 3 = Position.Y + 45.
        ClickAt(new Vector2(m.Position.X + m.Size.X / 2f, m.Position.Y + m.Size.Y * (index + 0.5f) / count));
    }

    // Settings tabs on the 1280x720 window (as the README commands click them).
    private static readonly Vector2 ControlsTab = new(540, 112), SoundTab = new(618, 112);

    /// <summary>
    /// Runs the client against the server, taking the steps in order, each in the frame in which its
    /// condition holds; the run ends after the last step.
    /// </summary>
    private static SceneTree Steps(GameServer server, string[] args, params (Func<SceneTree, bool> When, Action<SceneTree> Do)[] steps)
    {
        // The counter lives in the closure; at most one step runs per frame, so each action gets a
        // frame to show its effect before the next condition is checked.
        int next = 0;
        return ClientRun.WithServer(server, t =>
        {
            if (next < steps.Length && steps[next].When(t)) steps[next++].Do(t);
            return next == steps.Length;
        }, 10, args);
    }

    /// <summary>
    /// Used as the last step, a pure wait: the run ends once its condition holds.
    /// </summary>
    private static readonly Action<SceneTree> Nothing = _ => { };

    // ===== jobs through Main =====

    [Fact]
    public void G1_HotkeyBar_AKeyCapturedOnTheSettingsPageFiresTheSavedText()
    {
        // The entry saved for this host and character in an earlier session, by the bar itself.
        var earlier = new HotkeyBar();
        // Loading first ties this bar to the host and character, so Assign saves into the file the
        // client will read later; field index 1 is the one labelled "2." on screen.
        earlier.Load("127.0.0.1", "Janek");
        earlier.Assign(1, HotkeyBar.ParseText("Witajcie wszyscy"));
        using var server = ServerWithJanek();
        // --hotkeys opens the page; a click on field 2's key starts the capture, F5 is taken and
        // then fires the field.
        var tree = Steps(server, [.. Janek, "--hotkeys"],
            (t => InGame(t) && One<SettingsPanel>(t).Visible && One<SettingsPanel>(t).GetGlobalRect().HasPoint(Center(Row(t, "2.")[0])), t => ClickAt(Center(Row(t, "2.")[0]))),
            (t => Row(t, "2.")[0].Text == "naciśnij klawisz…", _ => Press(Key.F5)),
            (t => Row(t, "2.")[0].Text == "F5", _ => Press(Key.F5)),
            (_ => Said(server, "Witajcie wszyscy"), Nothing));
        // klawisz1 holds field index 1's key, written when F5 was captured.
        Assert.Equal((long)Key.F5, (long)Saved("skroty/127.0.0.1_janek.cfg", "skroty", "klawisz1"));
        Assert.Contains("\"Witajcie wszyscy\"", ClientRun.Screen(tree));
    }

    [Fact]
    public void G2_ControlsPage_AKeyInUseMovesToTheNewAction_AndTheNextStartLoadsIt()
    {
        using var server = ServerWithJanek();
        // CTRL+K, "Sterowanie", the third slot of "Idź na północ", then E: the loot key.
        var tree = Steps(server, Janek,
            (InGame, _ => Press(Key.K, ctrl: true)),
            (t => One<SettingsPanel>(t).Visible, _ => ClickAt(ControlsTab)),
            (t => One<ControlsPage>(t).IsVisibleInTree(), t => ClickAt(Center(Row(t, "Idź na północ")[2]))),
            (t => Row(t, "Idź na północ")[2].Text == "naciśnij klawisz…", _ => Press(Key.E)),
            (t => Row(t, "Idź na północ")[2].Text == "E", Nothing));
        // The row's first slot shows "—", the empty marker, because E was taken away from the loot
        // action.
        Assert.Equal("—", Row(tree, "Zabierz łup")[0].Text);

        // ResetDefaults empties the in-memory table, so the values checked after the short second
        // run can only come from the file that run loaded at start.
        Keybinds.ResetDefaults();
        ClientRun.Until(_ => false, 1, "--quit-after=0.1");
        Assert.Equal((long)Key.E, Keybinds.Get("move_n")[2]);
        // E was the loot action's only key, so moving it leaves every slot of that action at 0.
        Assert.Equal([0L, 0L, 0L], Keybinds.Get("loot"));
    }

    [Fact]
    public void G3_SettingsWindow_InterfaceAndSoundChoicesApplyAtTheNextStart()
    {
        using var server = ServerWithJanek();
        // Steps whose condition is _ => true run on consecutive frames.
        Steps(server, Janek,
            (InGame, t => ClientRun.Click(t, "Ustawienia")),
            (t => One<SettingsPanel>(t).Visible, t => ClientRun.Click(t, "Nazwy klawiszy na polach skrótów")),
            (_ => true, _ => ClickAt(SoundTab)),
            (t => ClientRun.Shows(t, "\"Muzyka\""), t =>
            {
                // The second visible slider on the sound page is taken as the music slider.
                var music = All(t.Root).OfType<HSlider>().Where(s => s.IsVisibleInTree()).ElementAt(1).GetGlobalRect();
                // A click at 30 % of the slider's width, which the later assertion expects to read
                // back as a music volume of 0.3.
                ClickAt(new Vector2(music.Position.X + music.Size.X * 0.3f, music.GetCenter().Y));
            }),
            (_ => true, t => ClientRun.Click(t, "Zamknij")),
            (_ => File.Exists(UserPath("dzwiek.cfg")), Nothing));

        // A run without login flags that only reads the saved files; the one click on the
        // key-names toggle turned it off.
        var tree = ClientRun.Until(_ => false, 1, "--quit-after=0.1");
        Assert.False(One<HotkeyBar>(tree).ShowKeys);
        // Compared to two decimal places, since a click position maps to a float.
        Assert.Equal(0.3f, AudioManager.Instance!.Music, 2);
    }

    [Fact]
    public void G4_DraggingTheVipHeader_MovesTheListToTheLeftColumnAndSavesIt()
    {
        using var server = ServerWithJanek();
        var tree = Steps(server, Janek,
            (InGame, t => Drag(Center(All(t.Root).OfType<DockGrip>().First(g => g.TooltipText.StartsWith("Lista VIP"))), new Vector2(100, 600))),
            (t => One<VipPanel>(t).GetGlobalRect().Position.X < 200, Nothing));
        // The panel lands exactly at x = 6 in the left column, not wherever the drag let go.
        Assert.Equal(6f, One<VipPanel>(tree).GetGlobalRect().Position.X);
        // A stored 0 for vip_pasek marks the left column.
        Assert.Equal(0, (int)Saved("interfejs.cfg", "okna", "vip_pasek"));
    }

    [Fact]
    public void G5_WindowKeysAndToggles_HideAndOpenThePanels()
    {
        // The panel keys are set before the run; being static, they are what the client starts
        // with.
        Keybinds.Set("vip", 0, (long)Key.F6);
        Keybinds.Set("outfit", 0, (long)Key.F7);
        Keybinds.Set("quests", 0, (long)Key.F8);
        using var server = ServerWithJanek();
        // F6 hides the VIP list, the Walka button hides the battle panel, F8 opens the quest log
        // and F7 the outfit panel; the end waits for the server to receive the quest-log request.
        var tree = Steps(server, Janek,
            (InGame, _ => Press(Key.F6)),
            (_ => true, t => ClickAt(Center(All(t.Root).OfType<Button>().First(b => b.Text == "Walka")))),
            (_ => true, _ => Press(Key.F8)),
            (_ => true, _ => Press(Key.F7)),
            (t => One<OutfitPanel>(t).Visible && server.Received.Any(r => r.Op == ClientOp.QuestLog), Nothing));
        Assert.False(One<VipPanel>(tree).Visible);
        Assert.False(One<BattlePanel>(tree).Visible);
        Assert.True(One<QuestLogPanel>(tree).Visible);
        Assert.False((bool)Saved("interfejs.cfg", "ui", "vip_widoczny"));
        Assert.False((bool)Saved("interfejs.cfg", "ui", "walka_widoczna"));
    }

    [Fact]
    public void G6_F11_SwitchesToFullscreenAndBackToAMaximizedWindow()
    {
        using var server = ServerWithJanek();
        // --press=F11 goes fullscreen at start, and the test's own F11 then leaves it, which gives
        // a maximized window rather than the earlier windowed one.
        Steps(server, [.. Janek, "--press=F11"],
            (_ => DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Fullscreen, _ => Press(Key.F11)),
            (_ => DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Maximized, Nothing));
        Assert.Equal(DisplayServer.WindowMode.Maximized, DisplayServer.WindowGetMode());
    }

    [Fact]
    public void G6_F11OnTheHotkeyBar_FiresTheFieldInsteadOfFullscreen()
    {
        // Writes the hotkey file by hand in the bar's own format: the key under klawisz0 and a
        // text action under akcja0.
        var saved = new ConfigFile();
        saved.SetValue("skroty", "klawisz0", (long)Key.F11);
        saved.SetValue("skroty", "akcja0", "text:Pełny ekran? Nie.");
        DirAccess.MakeDirRecursiveAbsolute("user://skroty");
        // The file name is the host and the lower-cased character name.
        saved.Save("user://skroty/127.0.0.1_janek.cfg");
        using var server = ServerWithJanek();
        Steps(server, [.. Janek, "--press=F11"], (_ => Said(server, "Pełny ekran? Nie."), Nothing));
        // The mode stays windowed, so the bar took the key before the fullscreen toggle could.
        Assert.Equal(DisplayServer.WindowMode.Windowed, DisplayServer.WindowGetMode());
    }

    [Fact]
    public void G7_FpsCommand_ShowsTheReadoutWithThePositionAndIsNotSent()
    {
        using var server = ServerWithJanek();
        // The chat field is found by its placeholder text.
        LineEdit Chat(SceneTree t) => All(t.Root).OfType<LineEdit>().First(l => l.PlaceholderText.StartsWith("Enter"));
        // Enter focuses the chat, "/fps" is typed there and Enter submits it.
        var tree = Steps(server, [.. Janek, "--press=Enter"],
            (t => InGame(t) && Chat(t).HasFocus(), t => { Chat(t).Text = "/fps"; Press(Key.Enter); }),
            (t => ClientRun.Shows(t, "\"FPS "), Nothing));
        // The readout shows a frame rate of 60 and two numbers for the position.
        Assert.Matches("\"FPS 60 .* pozycja \\d+, \\d+\"", ClientRun.Screen(tree));
        // No Say packet means the command was handled on the client and never sent.
        Assert.DoesNotContain(server.Received, r => r.Op == ClientOp.Say);
    }

    [Fact]
    public void G8_ChatMenu_CopiesTheWholeChatIntoTheClipboard()
    {
        using var server = ServerWithJanek();
        RichTextLabel Log(SceneTree t) => All(t.Root).OfType<RichTextLabel>().First(l => l.IsVisibleInTree() && l.Text.Contains("Dzień dobry"));
        // --say posts a line at start, so the chat log has text to right-click on.
        var tree = Steps(server, [.. Janek, "--say=Dzień dobry"],
            (t => InGame(t) && ClientRun.Shows(t, "Dzień dobry"), t => ClickAt(Center(Log(t)), MouseButton.Right)),
            (t => All(t.Root).OfType<PopupMenu>().Any(p => p.Visible), t => ClickMenuItem(t, 1, 3)),   // "Kopiuj cały czat"
            (_ => Clipboard().Length > 0, Nothing));
        Assert.Contains("Janek: Dzień dobry", Clipboard());
        // The copied text has no trailing line break.
        Assert.False(Clipboard().EndsWith('\n'));
        Assert.Contains("\"Skopiowano do schowka.\"", ClientRun.Screen(tree));
    }

    [Fact]
    public void G9_LogoutKey_ReturnsToCharacterSelectAndTheCharacterLeaves()
    {
        using var server = ServerWithJanek();
        bool played = false;
        // The select screen also shows before entering the world, so played has to become true
        // first; only a return to that screen after playing ends the run.
        var tree = ClientRun.WithServer(server, t => (played |= InGame(t)) && ClientRun.Shows(t, "\"Utwórz postać\""), 10, [.. Janek, "--press=Ctrl+Q"]);
        Assert.Contains("\"Wylogowano.\"", ClientRun.Screen(tree));
        Assert.Contains(server.Received, r => r.Op == ClientOp.Logout);
        // The server removed the character's creature from the world.
        Assert.Empty(server.World.Creatures.Values.Where(c => c.Name == "Janek"));
    }

    [Fact]
    public void G9_LegacyCharacter_IsDisconnectedToTheLoginForm()
    {
        using var server = new GameServer();
        server.Accounts.CreateCharacter("Stary", null, "x");
        // With no account to go back to, the logout key drops this character to the login form
        // instead of the character list.
        var tree = ClientRun.WithServer(server, t => ClientRun.Shows(t, "\"Wylogowano.\""), 10,
            "--name=Stary", "--password=x", "--autologin", "--press=Ctrl+L");
        Assert.Contains("\"Zaloguj\"", ClientRun.Screen(tree));
    }

    [Fact]
    public void G10_Updater_StaysOffOutsideAnExportedWindowsBuild()
    {
        // Outside an exported build, Check does nothing: the updater stays disabled, its version
        // is 0 and its state stays Idle.
        var updater = new Updater();
        updater.Check("127.0.0.1", 7300);
        Assert.False(updater.Enabled);
        Assert.Equal(0, updater.LocalVersion);
        Assert.Equal(Updater.State.Idle, updater.Current);
        // Main polls it every frame; the login form stays usable and shows no update line.
        var tree = ClientRun.Until(_ => false, 1, "--quit-after=0.3");
        Assert.DoesNotContain("aktualiz", ClientRun.Screen(tree), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void G11_Screenshot_IsWrittenAsAPngAndTheClientQuitsOnTime()
    {
        // A fresh temp folder for each run, so an old file can never pass the check.
        var path = Path.Combine(Directory.CreateTempSubdirectory("zenratro-shot-").FullName, "zrzut.png");
        // The shot is taken at 0.2 s and the quit comes at 0.6 s, well inside the 3 s limit.
        var tree = ClientRun.Until(_ => false, 3, $"--screenshot={path}", "--screenshot-after=0.2", "--quit-after=0.6");
        Assert.True(tree.QuitRequested);
        var png = File.ReadAllBytes(path);
        // The first four bytes must form the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        // Width and height are read as big-endian from the header chunk, at offsets 16 and 20, and
        // must match the 1280x720 window.
        Assert.Equal(1280, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(720, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    // ===== the rules under them =====

    [Fact]
    public void G4_HandlesClampTheHeights_ADoubleClickRestores_AndTheMenuCloses()
    {
        using var server = ServerWithJanek();
        // Returns the missing value while the file is absent, so a waiting condition just stays
        // false until the client has saved.
        static int Ui(string section, string key, int missing = -999)
        {
            var cfg = new ConfigFile();
            return cfg.Load("user://interfejs.cfg") == Error.Ok ? (int)cfg.GetValue(section, key, missing) : missing;
        }
        // The chat's resize handle is the one anchored to the bottom of the screen.
        Vector2 Chat(SceneTree t) => Center(All(t.Root).OfType<ResizeHandle>().First(h => h.AnchorTop == 1));
        Control Vip(SceneTree t) => One<VipPanel>(t);
        // The VIP handle is the one whose top-left corner sits at the panel's left edge, one pixel
        // above its bottom.
        Vector2 VipHandle(SceneTree t) => Center(All(t.Root).OfType<ResizeHandle>()
            .First(h => h.GetGlobalRect().Position == new Vector2(Vip(t).GetGlobalRect().Position.X, Vip(t).GetGlobalRect().End.Y - 1)));
        // Dragging 600 px up or down runs into the limits, 0.6 × 720 = 432 at most and 84 at
        // least, and the double-click restores 196; the VIP list's height stops at 40.
        var tree = Steps(server, Janek,
            (InGame, t => Drag(Chat(t), Chat(t) - new Vector2(0, 600))),
            (_ => Ui("ui", "czat") == 432, t => Drag(Chat(t), Chat(t) + new Vector2(0, 600))),   // 60 % of 720 at most
            (_ => Ui("ui", "czat") == 84, t => Drag(Chat(t), Chat(t), doubleClick: true)),        // 84 at least
            (_ => Ui("ui", "czat") == 196, t => Drag(VipHandle(t), VipHandle(t) - new Vector2(0, 600))),
            (_ => Ui("okna", "vip_wysokosc") == 40, t => ClickAt(Center(All(t.Root).OfType<DockGrip>().First(g => g.TooltipText.StartsWith("Lista VIP"))), MouseButton.Right)),
            (t => All(t.Root).OfType<PopupMenu>().Any(p => p.Visible), t => ClickMenuItem(t, 4, 5)),   // "Zamknij okno"
            (t => !Vip(t).Visible, Nothing));
        Assert.False((bool)Saved("interfejs.cfg", "ui", "vip_widoczny"));
    }

    [Fact]
    public void G1_AnItemDraggedOntoACellIsUsedByItsKey_AndDraggedOffTheBarIsCleared()
    {
        using var server = ServerWithJanek();
        // A hand-made step counter, because every frame must first find backpack slot 0, and
        // nothing runs until it is visible.
        int step = 0;
        ClientRun.WithServer(server, t =>
        {
            var bag = All(t.Root).OfType<ItemSlot>().FirstOrDefault(s => s.SlotRef == 0 && s.IsVisibleInTree());
            if (bag is null) return false;
            var bar = One<HotkeyBar>(t);
            // The fourth cell (index 3), which is fired by key 4.
            var cell = All(bar).OfType<HotkeyBar.HotkeyCell>().ElementAt(3).GetGlobalRect().GetCenter();
            switch (step)
            {
                case 0: Drag(bag.GetGlobalRect().GetCenter(), cell); step++; break;
                // Waits until the cell no longer reads as empty, which means the dropped item was
                // assigned.
                case 1 when !bar.SlotLabel(3).EndsWith("puste"):
                    Input.ParseInputEvent(new InputEventKey { Keycode = Key.Key4, Pressed = true });
                    step++;
                    break;
                // Once the server has received the use, dragging the cell off the bar clears it.
                case 2 when server.Received.Any(r => r.Op == ClientOp.Inventory): Drag(cell, new Vector2(600, 300)); step++; break;
                case 3: return bar.SlotLabel(3).EndsWith("puste");
            }
            return false;
        }, 10, Janek);
        // Field 4 (key 4) used the food in backpack slot 0, then lost it.
        Assert.Equal(new byte[] { 1, 0, 0 }, server.Received.First(r => r.Op == ClientOp.Inventory).Payload);
        // A cleared field saves an empty action.
        Assert.Equal("", (string)Saved("skroty/127.0.0.1_janek.cfg", "skroty", "akcja3"));
    }

    [Fact]
    public void G1_TheLastPageOfAnUnevenSplitShowsOnlyTheFieldsUpTo40_AndItsCellsWork()
    {
        using var server = ServerWithJanek();
        // Only visible buttons and cells count, so cells of hidden pages are left out.
        static Button[] Pages(SceneTree t) => All(One<HotkeyBar>(t)).OfType<Button>().Where(b => b.IsVisibleInTree()).ToArray();
        static HotkeyBar.HotkeyCell[] Cells(SceneTree t) => All(One<HotkeyBar>(t)).OfType<HotkeyBar.HotkeyCell>().Where(c => c.IsVisibleInTree()).ToArray();
        int per = 0, pages = 0, onLast = 0;
        Steps(server, Janek,
            (t => InGame(t) && Pages(t).Length > 1, t => { (per, pages) = (Cells(t).Length, Pages(t).Length); ClickAt(Center(Pages(t)[^1])); }),
            (t => Pages(t)[^1].ButtonPressed, t =>
            {
                onLast = Cells(t).Length;
                ClickAt(Center(Cells(t)[^1]));
                // Turning the wheel down over a cell on the last page wraps to page 0, which the
                // next condition waits for.
                ClickAt(Center(Cells(t)[^1]), MouseButton.WheelDown);
            }),
            (t => Pages(t)[0].ButtonPressed, Nothing));
        Assert.NotEqual(0, HotkeyBar.Count % per);
        // The last page only fills up to the bar's total: for example, 40 fields at 12 per page
        // make 4 pages, and the last shows 40 − 36 = 4 cells.
        Assert.Equal(HotkeyBar.Count - per * (pages - 1), onLast);
    }

    [Fact]
    public void Keybinds_AKeyBelongsToOneSlot_ShiftIsIgnoredUnlessBoundAndCtrlKept()
    {
        // The table is static, so each test starts from the defaults.
        Keybinds.ResetDefaults();
        static string? For(Key k, bool shift = false, bool ctrl = false) => Keybinds.ActionFor(new InputEventKey { Keycode = k, ShiftPressed = shift, CtrlPressed = ctrl });
        // Shift+E has no binding of its own, so it falls back to E.
        Assert.Equal("loot", For(Key.E, shift: true));
        // Shift+Tab is bound itself (previous field), so it does not fall back to Tab (target).
        Assert.Equal("prev_field", For(Key.Tab, shift: true));
        Assert.Equal("target", For(Key.Tab));
        // Ctrl+K is bound on its own; plain K stays unbound.
        Assert.Equal("settings", For(Key.K, ctrl: true));
        Assert.Null(For(Key.K));
        // A key lives in only one slot, so giving E to the VIP action takes it off loot.
        Keybinds.Set("vip", 1, (long)Key.E);
        Assert.Equal("vip", For(Key.E));
        Assert.Equal([0L, 0L, 0L], Keybinds.Get("loot"));
        // Clearing a slot leaves the other slots of the action.
        Keybinds.Set("logout", 0, 0);
        // The other slots keep their keys; Ctrl+L is stored as the key code combined with the Ctrl
        // mask.
        Assert.Equal([0L, (long)Key.L | (long)KeyModifierMask.MaskCtrl, 0L], Keybinds.Get("logout"));
        // Only three defaults fit: the fourth key of "duzy" (Delete) stays with "bacz".
        Keybinds.ResetDefaults();
        Assert.DoesNotContain((long)Key.Delete, Keybinds.Get("duzy"));
        Assert.Equal("loot", For(Key.E));
    }

    [Fact]
    public void Keybinds_SaveAndLoad_KeepTheTableAndAutoLoot_AndSkipBadParts()
    {
        // Set saves the whole table together with AutoLoot, so resetting both and then calling
        // Load brings them back.
        Keybinds.ResetDefaults();
        Keybinds.AutoLoot = true;
        Keybinds.Set("hunt", 2, (long)Key.H);
        Keybinds.ResetDefaults();
        Keybinds.AutoLoot = false;
        Keybinds.Load();
        Assert.True(Keybinds.AutoLoot);
        Assert.Equal((long)Key.H, Keybinds.Get("hunt")[2]);

        var cfg = new ConfigFile();
        // Parts that are empty or not numbers read as 0; an unknown action name is skipped, so its
        // code (B's) binds nothing.
        cfg.SetValue("klawisze", "track", "65,,x");
        cfg.SetValue("klawisze", "nieznana", "66");
        // Saving this file replaces the earlier one, so any action missing from it, such as loot,
        // falls back to its default.
        cfg.Save("user://sterowanie.cfg");
        Keybinds.Load();
        Assert.Equal([65L, 0L, 0L], Keybinds.Get("track"));
        Assert.Null(Keybinds.ActionFor(new InputEventKey { Keycode = Key.B }));
        Assert.Equal("loot", Keybinds.ActionFor(new InputEventKey { Keycode = Key.E }));   // not in the file: default
    }

    [Fact]
    public void HotkeyText_IsASpellAnItemOrChatText_AndBlankClears()
    {
        // Spell names are trimmed and lower-cased, item names become item keys, anything else is
        // chat text, and blank input clears the field.
        Assert.Equal("spell:kula ognia", HotkeyBar.ParseText("  Kula Ognia "));
        Assert.Equal("item:health_potion", HotkeyBar.ParseText("Mikstura Życia"));
        Assert.Equal("text:!plomien", HotkeyBar.ParseText("!plomien"));   // a rune's words are no spell to cast
        Assert.Equal("text:hej", HotkeyBar.ParseText("hej"));
        Assert.Equal("", HotkeyBar.ParseText("   "));
        // CanAim holds only for spells and items that take a target; a text action never aims.
        Assert.True(HotkeyBar.CanAim("spell:kula ognia"));
        Assert.False(HotkeyBar.CanAim("spell:swiatlo"));
        Assert.True(HotkeyBar.CanAim("item:fire_rune"));
        Assert.False(HotkeyBar.CanAim("item:torch"));
        Assert.False(HotkeyBar.CanAim("text:kula ognia"));
    }

    [Fact]
    public void HotkeyFile_IsKeptPerHostAndCharacter_AndARuneSpellLoadsAsTheRune()
    {
        var bar = new HotkeyBar();
        // A name with a space is stored with an underscore in a lower-case file name.
        bar.Load("127.0.0.1", "Jan Kowalski");
        // A new character's bar is empty, so its first free field is 0.
        Assert.Equal(0, bar.FirstFree());
        bar.Assign(3, "spell:!plomien");
        bar.Assign(40, "text:poza paskiem");   // no such field: ignored
        Assert.True(File.Exists(UserPath("skroty/127.0.0.1_jan_kowalski.cfg")));

        var again = new HotkeyBar();
        again.Load("127.0.0.1", "Jan Kowalski");
        // The rune's spell words were saved and load back as the rune item.
        Assert.Equal(3, again.SlotOf("item:fire_rune"));
        // The label gives the field number, then its key in brackets, then the action.
        Assert.Equal("4. [4] runa płomienia", again.SlotLabel(3));
        // Another character gets its own empty file, so the rune is not there.
        again.Load("127.0.0.1", "Inna");
        Assert.Equal(-1, again.SlotOf("item:fire_rune"));
    }
}
