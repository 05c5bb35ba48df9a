/*
 * Builds the whole client interface once, on a single CanvasLayer whose children draw in the order
 * they are added: first the darkness rect, then the world overlay, the HUD root, the death panel
 * and finally the login screen on top. Inside the HUD, the left dock (200 px), right dock (212 px)
 * and bottom dock (BottomH) frame the game area, and the drop zone, darkness, frame and hotkey
 * dock reuse those same offsets to line up with it. Each panel's events are wired to lambdas that
 * either change local visibility or build a PacketWriter request and send it through _net. Because
 * every send uses `_net?.`, nothing is sent while no connection exists. Most window toggles hide
 * an open window locally but, when it is closed, only send a request and never make it visible
 * themselves. The method ends by putting the login form into login mode.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Godot;
using Zenratro.Client.Net;
using Zenratro.Client.UI;
using Zenratro.Client.World;
using Zenratro.Shared;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Client;

public partial class Main : Node2D
{
    /// <summary>
    /// _world and _renderer are copied into the overlay, minimap, hotkey bar and similar
    /// initializers at this moment, so they must be set before this runs; _uiCellIndex and
    /// _uiShowKeys are also read during the build, so saved interface settings must already be
    /// loaded.
    /// </summary>
    private void BuildUi()
    {
        // One layer holds everything, and in Godot later siblings draw above earlier ones and get
        // GUI input first, so the order of the AddChild calls below sets the stacking.
        var layer = new CanvasLayer();
        AddChild(layer);
        // Ciemność jako post-proces nad WORLDEM — poza HUD-layerem, więc tego nie przyćmiewa.
        _darknessMat = new ShaderMaterial { Shader = new Shader { Code = DarknessShader } };
        // Mouse input is ignored so clicks reach the world beneath, and the rect starts hidden.
        _darkness = new ColorRect { Material = _darknessMat, MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false };
        _darkness.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Insets of 200 on the left, 212 on the right and BottomH at the bottom match the three
        // docks, so the shader covers only the game area.
        _darkness.OffsetLeft = LeftW;
        _darkness.OffsetRight = -RightW;
        _darkness.OffsetBottom = -BottomH;
        layer.AddChild(_darkness);
        // Added after the darkness rect, so overlay drawings stay visible above the darkening.
        _overlay = new WorldOverlay { World = _world, WorldNode = _renderer };
        _overlay.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(_overlay);
        // The HUD root ignores the mouse itself, so clicks on its empty parts fall through and
        // only children that stop input catch them.
        _hud = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _hud.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(_hud);

        // Strefa upuszczania przedmiotów na obszar gry (między lewym a prawym dokiem).
        _dropZone = new WorldDropZone
        {
            AnchorRight = 1, AnchorBottom = 1,
            OffsetLeft = LeftW, OffsetRight = -RightW, OffsetBottom = -BottomH,
        };
        // The drop zone is the first HUD child, so every dock and window added later lies above it
        // and receives input first where they overlap.
        _dropZone.Dropped += OnItemDroppedOnWorld;
        _hud.AddChild(_dropZone);

        // Each call returns a fresh StyleBoxFlat, so the three docks never share one instance; the
        // zero content margin lets dock contents run to the panel edges.
        static StyleBoxFlat SideStyle()
        {
            var style = new StyleBoxFlat { BgColor = UiTheme.Bg, BorderColor = UiTheme.Accent with { A = 0.22f } };
            style.SetContentMarginAll(0);
            return style;
        }
        // The left dock runs from the top down to the bottom dock and is 200 px wide; the Stop
        // filter keeps clicks on it from reaching the world.
        _leftBg = new PanelContainer
        {
            AnchorBottom = 1, OffsetRight = LeftW, OffsetBottom = -BottomH, MouseFilter = Control.MouseFilterEnum.Stop,
        };
        _leftBg.AddThemeStyleboxOverride("panel", SideStyle());
        _hud.AddChild(_leftBg);
        _rightBg = new PanelContainer
        {
            AnchorLeft = 1, AnchorRight = 1, AnchorBottom = 1, OffsetLeft = -RightW, OffsetBottom = -BottomH,
        };
        _rightBg.AddThemeStyleboxOverride("panel", SideStyle());
        _hud.AddChild(_rightBg);
        // Separatory dodatkowych pasków bocznych — domyślnie ukryte.
        _extraSep = new ColorRect[2];
        // Builds two 1-pixel lines: with sep 0 they are anchored to the left edge at x 199..200,
        // and with sep 1 to the right edge at -212..-211, each inset 6 px from the top and from
        // the bottom dock.
        for (int sep = 0; sep < 2; sep++)
        {
            _extraSep[sep] = new ColorRect
            {
                Color = UiTheme.Accent with { A = 0.18f }, MouseFilter = Control.MouseFilterEnum.Ignore,
                Visible = false,
                AnchorLeft = sep, AnchorRight = sep, AnchorBottom = 1,
                OffsetBottom = -BottomH - 6, OffsetTop = 6, OffsetLeft = sep == 0 ? 199 : -212,
                OffsetRight = sep == 0 ? 200 : -211,
            };
            _hud.AddChild(_extraSep[sep]);
        }
        // The bottom dock spans the full width and is BottomH tall, so the side docks end where it
        // begins.
        _bottomBg = new PanelContainer
        {
            AnchorTop = 1, AnchorRight = 1, AnchorBottom = 1, OffsetTop = -BottomH,
        };
        _bottomBg.AddThemeStyleboxOverride("panel", SideStyle());
        _hud.AddChild(_bottomBg);
        // Ramka wokół obszaru gry.
        var gameFrame = new Panel
        {
            AnchorRight = 1, AnchorBottom = 1, OffsetLeft = 199, OffsetRight = -211, OffsetBottom = -BottomH + 1,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // The frame extends one pixel past the game area on the left, right and bottom (199, -211,
        // -BottomH + 1), so its 1 px border lies on the seam with the docks; the fill is
        // transparent.
        var gameFrameStyle = new StyleBoxFlat { BgColor = Colors.Transparent, BorderColor = UiTheme.Accent with { A = 0.22f } };
        gameFrameStyle.SetBorderWidthAll(1);
        gameFrame.AddThemeStyleboxOverride("panel", gameFrameStyle);
        _hud.AddChild(gameFrame);
        _gameFrame = gameFrame;
        // The inventory sits at the top of the left dock, inset 6 px, 188 px wide.
        _inventory = new InventoryPanel { OffsetLeft = 6, OffsetTop = 6, OffsetRight = 194 };
        _inventory.ActionRequested += InventoryAct;
        // The main bag is opened by passing -1 to OpenBag.
        _inventory.MainBagRequested += () => OpenBag(-1, null);
        _inventory.QuiverToggleRequested += ToggleQuiverDock;
        // Following is a local flag only; the toggle sends nothing and just prints an info line.
        _inventory.FollowToggled += on =>
        {
            _follow = on;
            AddChatLine(ChatChannel.System, "", on ? "Podążanie za celem włączone." : "Podążanie za celem wyłączone.");
        };
        _inventory.LookRequested += Look;
        _inventory.MoveRequested += MoveItem;
        _hud.AddChild(_inventory);
        // Wybór trybu walki.
        _inventory.FightModes.ModeChosen += mode =>
        {
            // The widget is updated before sending, so the new mode shows at once; the name comes
            // from Rules.FightModeNames indexed by the mode.
            _inventory.FightModes.SetMode(mode);
            _net?.Send(new PacketWriter(ClientOp.FightMode).U8((byte)mode));
            AddChatLine(ChatChannel.System, "", $"Tryb walki: {Rules.FightModeNames[mode]}.");
        };
        _minimap = new Minimap { World = _world, AnchorLeft = 1, AnchorRight = 1, OffsetLeft = -202, OffsetRight = -10, OffsetTop = 8 };
        // A minimap walk zeroes _pendingTalkId and clears _pendingOpen and _mineTarget before
        // calling WalkTo, so it starts with none of them set.
        _minimap.WalkRequested += (x, y) => { _pendingTalkId = 0; _pendingOpen = null; _mineTarget = null; WalkTo(x, y); };
        _hud.AddChild(_minimap);
        // The clock's span of -68..-8 lies inside the minimap's -202..-10, so it is drawn over the
        // minimap's top right corner.
        _dayClock = new DayClock { AnchorLeft = 1, AnchorRight = 1, OffsetLeft = -68, OffsetRight = -8, OffsetTop = 2, OffsetBottom = 76 };
        _hud.AddChild(_dayClock);
        // The notice feed is inset a further 60 px on each side of the game area, and its bottom
        // sits 4 px above the hotkey dock's top (-BottomH - HotkeyDockH), giving a strip 106 px
        // tall.
        _notices = new NoticeFeed
        {
            AnchorTop = 1, AnchorBottom = 1, AnchorLeft = 0, AnchorRight = 1,
            OffsetLeft = 260, OffsetRight = -272, OffsetTop = -BottomH - HotkeyDockH - 110, OffsetBottom = -BottomH - HotkeyDockH - 4,
        };
        _hud.AddChild(_notices);
        // The anchors at 0.5 are moved up by half of BottomH, so the feed is placed around the
        // centre of the game area rather than the screen: for a screen height H that centre is H/2
        // - BottomH/2, and the feed spans from 90 to 30 px above it.
        _pmNotices = new NoticeFeed
        {
            AnchorTop = 0.5f, AnchorBottom = 0.5f, AnchorLeft = 0, AnchorRight = 1,
            OffsetLeft = 260, OffsetRight = -272, OffsetTop = -BottomH / 2f - 90f, OffsetBottom = -BottomH / 2f - 30f,
            TextColor = new Godot.Color("4fa8ff"), FontSize = 14, MaxLines = 3, ShowMs = 7000, FadeMs = 1200,
        };
        _hud.AddChild(_pmNotices);
        // The level banner spans the game area's width along the top and is 258 px tall.
        _banner = new LevelBanner { AnchorRight = 1, OffsetLeft = LeftW, OffsetRight = -RightW, OffsetTop = 6, OffsetBottom = 264 };
        _hud.AddChild(_banner);
        // The VIP list starts 540 px down the right dock (358 + 182) and stretches to 6 px above
        // the bottom dock.
        _vip = new VipPanel
        {
            AnchorLeft = 1, AnchorRight = 1, AnchorTop = 0, AnchorBottom = 1,
            OffsetLeft = -202, OffsetRight = -10, OffsetTop = 358 + 182, OffsetBottom = -BottomH - 6,
        };
        // Sends action byte 1 when adding and 2 when removing, followed by the name.
        _vip.Changed += (name, add) => _net?.Send(new PacketWriter(ClientOp.Vip).U8(add ? (byte)1 : (byte)2).Str(name));
        _vip.InviteRequested += InviteToParty;
        // Wiadomość do gracza z listy — jak prywatna z paska otwiera zakładkę i robi do niej miejsce.
        _vip.PrivateRequested += n => OpenPrivateTab(n, true);
        _hud.AddChild(_vip);
        // The hunt panel starts 140 px below the VIP list's top edge, at 680, and also ends 6 px
        // above the bottom dock.
        _hunt = new HuntPanel
        {
            AnchorLeft = 1, AnchorRight = 1, AnchorTop = 0, AnchorBottom = 1,
            OffsetLeft = -202, OffsetRight = -10, OffsetTop = 358 + 182 + 140, OffsetBottom = -BottomH - 6,
        };
        _hud.AddChild(_hunt);
        _tracker = new BestiaryTrackerPanel();
        // Untracking sends the same command text as the bestiary window's track toggle, with the
        // creature key appended.
        _tracker.Untrack += key => _net?.Send(new PacketWriter(ClientOp.Say).Str("/bestiariusz sledz " + key));
        _tracker.OpenBestiary += () => _net?.Send(new PacketWriter(ClientOp.Say).Str("/bestiariusz"));
        _hud.AddChild(_tracker);
        _battle = new BattlePanel();
        _battle.EntityClicked += BattleClick;
        _battle.EntityRightClicked += BattleRightClick;
        _battle.FiltersChanged += SaveUiCfg;
        _hud.AddChild(_battle);
        // The menu item ids 0 to 5 are matched by the switch cases in IdPressed, so adding or
        // reordering an item needs a matching case.
        _playerMenu = new PopupMenu();
        _playerMenu.AddItem("Patrz", 0);
        _playerMenu.AddItem("Dodaj do VIP", 1);
        _playerMenu.AddItem("Zaproś do drużyny", 2);
        _playerMenu.AddItem("Przyjmij zaproszenie do drużyny", 3);
        _playerMenu.AddItem("Śledź", 4);
        _playerMenu.AddItem("Napisz prywatną wiadomość", 5);
        _playerMenu.IdPressed += id =>
        {
            // The target is read when the item is pressed, not when the menu is built, so
            // _playerMenuName (and _playerMenuId for following) must be set before the menu is
            // shown.
            var name = _playerMenuName;
            switch (id)
            {
                case 0: Look(name); break;
                case 1: _net?.Send(new PacketWriter(ClientOp.Vip).U8(1).Str(name)); break;
                case 2: InviteToParty(name); break;
                case 3: _net?.Send(new PacketWriter(ClientOp.Say).Str("/druzyna dolacz " + name)); break;
                case 4: StartFollowPlayer(_playerMenuId, name); break;
                case 5: OpenPrivateTab(name, true); break;
            }
        };
        _hud.AddChild(_playerMenu);
        _selfMenu = new PopupMenu();
        _selfMenu.AddItem("Opuść drużynę", 0);
        // The self menu has a single item, and only id 0 sends the leave-party command.
        _selfMenu.IdPressed += id => { if (id == 0) _net?.Send(new PacketWriter(ClientOp.Say).Str("/druzyna opusc")); };
        _hud.AddChild(_selfMenu);
        // _status is placed in _statusClip below; as a container child, its rect is laid out by
        // the ScrollContainer, not by these anchors and offsets.
        _status = new StatusPanel { AnchorLeft = 1, AnchorRight = 1, OffsetLeft = -202, OffsetRight = -10, OffsetTop = 214 };
        _status.AchievementsRequested += () => _net?.Send(new PacketWriter(ClientOp.Say).Str("/osiagniecia"));
        // The outfit window is toggled purely locally; no request is sent.
        _status.OutfitRequested += () => _outfits.Visible = !_outfits.Visible;
        _status.BestiaryRequested += () =>
        {
            // When the bestiary is open it is hidden locally; otherwise only the command is sent,
            // and nothing here makes the window visible. The news, recipe book, weekly, talents
            // and reputation buttons follow the same pattern.
            if (_bestiary.Visible) _bestiary.Visible = false;
            else _net?.Send(new PacketWriter(ClientOp.Say).Str("/bestiariusz"));
        };
        _status.LogoutRequested += RequestLogout;
        _status.NewsRequested += () =>
        {
            if (_whatsNew.Visible) _whatsNew.Visible = false;
            else _net?.Send(new PacketWriter(ClientOp.Say).Str("/conowego"));
        };
        // The status button opens settings with argument 1, while the hotkey bar's request uses 0.
        _status.SettingsRequested += () => _settingsPanel?.Toggle(1);
        _status.RecipeBookRequested += () =>
        {
            if (_recipeBook.Visible) _recipeBook.Visible = false;
            else _net?.Send(new PacketWriter(ClientOp.Craft).U8(0));
        };
        _status.WeeklyRequested += () =>
        {
            if (_weekly.Visible) _weekly.Visible = false;
            else _net?.Send(new PacketWriter(ClientOp.Weekly).U8(1));
        };
        _status.TalentsRequested += () =>
        {
            if (_talents.Visible) _talents.Visible = false;
            else _net?.Send(new PacketWriter(ClientOp.Talent).U8(0));
        };
        _status.ReputationRequested += () =>
        {
            if (_reputation.Visible) _reputation.Visible = false;
            else _net?.Send(new PacketWriter(ClientOp.Say).Str("/reputacja"));
        };
        _status.QuestLogRequested += () =>
        {
            // Unlike the other windows, the quest log opens locally through Open(); its own
            // RefreshRequested sends the QuestLog request.
            if (_questLog.Visible) _questLog.Visible = false;
            else _questLog.Open();
        };
        // Widget statusu wysoki niż okno gry przewija się pionowo (jak w OT) zamiast ucinać dolne rzędy.
        _statusClip = new ScrollContainer
        {
            AnchorLeft = 1, AnchorRight = 1, OffsetLeft = -202,
            OffsetRight = -10,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            MouseFilter = Control.MouseFilterEnum.Pass,
        };
        _hud.AddChild(_statusClip);
        // ExpandFill makes the status widget take the clip's full width, and since horizontal
        // scrolling is disabled only vertical scrolling remains.
        _status.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        _statusClip.AddChild(_status);
        BuildPanelResizers();
        // The depot window appears at the game area's top left, 8 px in from the left dock.
        _storage = new StoragePanel { OffsetLeft = 208, OffsetTop = 8, Visible = false };
        _storage.MoveRequested += MoveItem;
        _storage.TakeRequested += i =>
        {
            // The pattern requires a non-null Storage and an index inside it; a container item is
            // opened as a nested container from the Depot source instead of being moved.
            if (_world.Storage is { } st && i < st.Length && IsContainer(st[i]))
            {
                _net?.Send(new PacketWriter(ClientOp.OpenBag).U8((byte)ContainerSource.Depot).U16((ushort)i));
                return;
            }
            // Otherwise the first empty backpack slot is the target: for a backpack of [full,
            // empty, empty] free is 1. With no empty slot only a local chat line is shown and
            // nothing is sent.
            int free = Array.FindIndex(_world.Backpack, s => s.IsEmpty);
            if (free < 0) { AddChatLine(ChatChannel.System, "", "Plecak jest pełny."); return; }
            // The depot index is sent as 3000 + i, so slot 2 becomes 3002; the bag view uses 4000
            // + i, so the same index from the two sources gives different values.
            _net?.Send(new PacketWriter(ClientOp.Inventory).U8(5).U16((ushort)(Rules.StorageRef + i)).U16((ushort)free));
        };
        _storage.QuickRequested += QuickMove;
        // Closing the depot only hides it and clears _world.Storage locally; nothing is sent,
        // unlike the bag view's close.
        _storage.CloseRequested += () => { _storage.Visible = false; _world.Storage = null; };
        _storage.LookRequested += Look;
        _hud.AddChild(_storage);
        _bagView = new BagViewPanel { OffsetLeft = 208, OffsetTop = 8, Visible = false };
        _bagView.MoveRequested += MoveItem;
        _bagView.SlotClicked += i =>
        {
            // Clicks past the end of Items or on an empty slot do nothing.
            if (i >= _bagView.Items.Length || _bagView.Items[i].IsEmpty) return;
            if (IsContainer(_bagView.Items[i]))
            {
                _net?.Send(new PacketWriter(ClientOp.OpenBag)
                    .U8((byte)ContainerSource.ViewedContainer).U16((ushort)i));
                return;
            }
            int free = Array.FindIndex(_world.Backpack, s => s.IsEmpty);
            if (free < 0) { AddChatLine(ChatChannel.System, "", "Plecak jest pełny."); return; }
            _net?.Send(new PacketWriter(ClientOp.Inventory).U8(5).U16((ushort)(Rules.BagViewRef + i)).U16((ushort)free));
        };
        // Going up sends sub-code 3 and closing sends sub-code 4, both with no slot index.
        _bagView.UpRequested += () => _net?.Send(new PacketWriter(ClientOp.OpenBag).U8(3));
        _bagView.CloseRequested += () =>
        {
            _bagView.Visible = false;
            _net?.Send(new PacketWriter(ClientOp.OpenBag).U8(4));
        };
        _bagView.LookRequested += Look;
        _hud.AddChild(_bagView);

        // The hotkey dock lies between the side docks, HotkeyDockH tall, ending 4 px above the
        // bottom dock; it ignores the mouse and its inner panel stops clicks instead.
        _hotkeyDock = new Control
        {
            AnchorTop = 1, AnchorRight = 1, AnchorBottom = 1,
            OffsetLeft = LeftW, OffsetRight = -RightW,
            OffsetTop = -BottomH - HotkeyDockH, OffsetBottom = -BottomH - 4,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _hud.AddChild(_hotkeyDock);
        var dockPanel = new PanelContainer
        {
            MouseFilter = Control.MouseFilterEnum.Stop,
            AnchorRight = 1, AnchorBottom = 1, OffsetLeft = 2, OffsetRight = -2,
        };
        // The content margin is 4 px on the left and right, and 3 px on the top and bottom.
        var hotkeyBg = Ui.PanelStyle();
        hotkeyBg.SetContentMarginAll(4);
        hotkeyBg.ContentMarginTop = hotkeyBg.ContentMarginBottom = 3;
        dockPanel.AddThemeStyleboxOverride("panel", hotkeyBg);
        _hotkeyDock.AddChild(dockPanel);
        _hotkeys = new HotkeyBar { World = _world };
        _hotkeys.Triggered += RunHotkey;
        dockPanel.AddChild(_hotkeys);

        // The saved index is clamped to the CellSizes range, so -1 selects the first size and a
        // value too large selects the last, rather than throwing.
        _hotkeys.SetCellSize(HotkeyBar.CellSizes[Math.Clamp(_uiCellIndex, 0, HotkeyBar.CellSizes.Length - 1)]);
        _hotkeys.ShowKeys = _uiShowKeys;
        _hotkeyDock.OffsetTop = -BottomH - HotkeyDockH;

        // The settings panel holds no interface state of its own; it reads and writes Main's
        // fields through these delegates, and side-bar changes are saved at once.
        _settingsPanel = new SettingsPanel(_hotkeys)
        {
            GetInterface = () => (_uiVipOn, _uiHuntOn, _uiCellIndex, _uiShowKeys, _uiActionButton),
            GetSideBars = () => (_extraLeft, _extraRight),
            SetSideBars = (l, r) => { _extraLeft = l; _extraRight = r; SaveUiCfg(); },
            SetInterface = (vip, hunt, cell, keys, action) =>
            {
                // Unlike the startup path, cell indexes CellSizes without clamping, so the
                // settings panel must pass an index within CellSizes.
                _uiActionButton = action;
                _btnVip.ButtonPressed = vip; _btnHunt.ButtonPressed = hunt;
                _uiCellIndex = cell;
                _uiShowKeys = keys;
                _hotkeys.SetCellSize(HotkeyBar.CellSizes[cell]);
                _hotkeys.ShowKeys = keys;
                // Wysokość docka rośnie z paskiem (np. 3 wiersze) — bez tego ramka uciekłaby spod niego.
                ApplyBottomH();
                SaveUiCfg();
            },
        };
        _hotkeys.SettingsRequested += () => _settingsPanel.Toggle(0);
        _hud.AddChild(_settingsPanel);

        // The bottom column fills the bottom dock, inset 8 px left and right and 6 px top and
        // bottom.
        var bottom = new VBoxContainer();
        bottom.AnchorTop = 1;
        bottom.AnchorRight = 1;
        bottom.AnchorBottom = 1;
        bottom.OffsetLeft = 8;
        bottom.OffsetRight = -8;
        bottom.OffsetTop = -BottomH + 6;
        bottom.OffsetBottom = -6;
        _hud.AddChild(bottom);
        _bottomBox = bottom;

        // Karta czatu u dołu ekranu.
        var chatCard = new PanelContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        // ExpandFill lets the chat card take all the column's height.
        chatCard.AddThemeStyleboxOverride("panel", UiTheme.Box(new Color(1, 1, 1, 0.025f), UiTheme.Line, 10, 1, 6));
        bottom.AddChild(chatCard);
        var chatColumn = new VBoxContainer();
        chatColumn.AddThemeConstantOverride("separation", 2);
        chatCard.AddChild(chatColumn);
        // ShowNever hides the built-in close buttons, so tabs are closed through TabButtonPressed,
        // which fires on a tab's own right-hand button; "Ogólny" is tab 0.
        _chatTabs = new TabBar { FocusMode = Control.FocusModeEnum.None, ClipTabs = true,
            TabCloseDisplayPolicy = TabBar.CloseButtonDisplayPolicy.ShowNever };
        _chatTabs.AddTab("Ogólny");
        _chatTabs.TabChanged += t => SelectChatTab((int)t);
        _chatTabs.TabButtonPressed += t => ClosePrivateTab((int)t);
        chatColumn.AddChild(_chatTabs);
        // The log area clips its contents so a log cannot draw outside the card; the general log
        // is its first child.
        _chatLogs = new Control { SizeFlagsVertical = Control.SizeFlags.ExpandFill, ClipContents = true };
        chatColumn.AddChild(_chatLogs);
        _chatLog = NewChatLog();
        _chatLogs.AddChild(_chatLog);
        _chatInput = new LineEdit { PlaceholderText = "Enter – napisz wiadomość", MaxLength = GameConstants.MaxChatLength };
        _chatInput.TextSubmitted += OnChatSubmitted;
        chatColumn.AddChild(_chatInput);
        _dialog = new DialogPanel
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f,
            OffsetLeft = -302, OffsetRight = 290, OffsetTop = 8,
            GrowHorizontal = Control.GrowDirection.Both,
        };
        // A negative quantity is sent as 0 (for example -3 becomes 0), along with the dialog's
        // NpcId, the option index as a byte and the typed text.
        _dialog.OptionChosen += (i, qty, text) =>
            _net?.Send(new PacketWriter(ClientOp.NpcTalk).I32(_dialog.NpcId).U8((byte)i).I32(Math.Max(0, qty)).Str(text));
        _hud.AddChild(_dialog);
        _countDialog = new CountDialog
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -176, OffsetRight = 164, OffsetTop = 40, OffsetBottom = 140,
            Visible = false,
        };
        // The count dialog serves two pending actions: a pending move wins, is cleared and returns
        // early. Otherwise a pending throw is sent, and _pendingThrow is cleared in every case,
        // even when it was null.
        _countDialog.Confirmed += n =>
        {
            if (_pendingMove is { } m) { _pendingMove = null; DoMoveItem(m.Item1, m.Item2, n); return; }
            if (_pendingThrow is { } w)
            {
                // A ground source goes through MoveGround; any other source sends Inventory
                // sub-code 6 with the three slot values and the count.
                if (ItemSlot.IsGround(w.Item1)) MoveGround(w.Item1, w.Item2, w.Item3, n);
                else _net?.Send(new PacketWriter(ClientOp.Inventory)
                    .U8(6).U16((ushort)w.Item1).U16((ushort)w.Item2).U16((ushort)w.Item3).U16((ushort)n));
            }
            _pendingThrow = null;
        };
        _hud.AddChild(_countDialog);
        _textPanel = new TextPanel
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -256, OffsetRight = 244, OffsetTop = -260, OffsetBottom = 160,
            Visible = false,
        };
        _hud.AddChild(_textPanel);
        _market = new MarketPanel
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -366, OffsetRight = 354, OffsetTop = -300, OffsetBottom = 250,
            Visible = false,
        };
        // Market sub-codes are 0 for search, 1 for details, 2 for buy, 3 for sell, 4 for cancel
        // and 5 for close.
        _market.SearchRequested += q => _net?.Send(new PacketWriter(ClientOp.Market).U8(0).Str(q));
        _market.DetailsRequested += id => _net?.Send(new PacketWriter(ClientOp.Market).U8(1).U16(id));
        _market.BuyRequested += (o, n) => _net?.Send(new PacketWriter(ClientOp.Market).U8(2).I32(o).U16((ushort)n));
        _market.SellRequested += (slot, n, price) =>
            _net?.Send(new PacketWriter(ClientOp.Market).U8(3).U16((ushort)slot).U16((ushort)n).I32(price));
        _market.CancelRequested += o => _net?.Send(new PacketWriter(ClientOp.Market).U8(4).I32(o));
        _market.Closed += () => _net?.Send(new PacketWriter(ClientOp.Market).U8(5));
        _hud.AddChild(_market);
        _outfits = new OutfitPanel
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -416, OffsetRight = 404, OffsetTop = -280, OffsetBottom = 280,
            Visible = false,
            Me = () => _world.Entities.GetValueOrDefault(_world.MyId),
        };
        // Sends the first four colour values, so the array passed in must hold at least four.
        _outfits.ColorsChanged += c => _net?.Send(new PacketWriter(ClientOp.OutfitColors).I32(c[0]).I32(c[1]).I32(c[2]).I32(c[3]));
        _outfits.Chosen += i => _net?.Send(new PacketWriter(ClientOp.Say).Str($"/wyglad {i}"));
        _hud.AddChild(_outfits);
        _emailBind = new EmailBindPanel();
        // The three strings are sent in the order they are received.
        _emailBind.Submit += (e, p, r) => _net?.Send(new PacketWriter(ClientOp.BindEmail).Str(e).Str(p).Str(r));
        _hud.AddChild(_emailBind);
        _bestiary = new BestiaryPanel
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -446, OffsetRight = 434, OffsetTop = -300, OffsetBottom = 240,
            Visible = false,
        };
        _bestiary.TrackToggled += key => _net?.Send(new PacketWriter(ClientOp.Say)
            .Str("/bestiariusz sledz " + key));
        _hud.AddChild(_bestiary);
        _questLog = new QuestLogPanel
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -256, OffsetRight = 244, OffsetTop = -310, OffsetBottom = 230,
            Visible = false,
        };
        _questLog.RefreshRequested += () => _net?.Send(new PacketWriter(ClientOp.QuestLog));
        _hud.AddChild(_questLog);
        _craft = new CraftPanel
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -336, OffsetRight = 324, OffsetTop = -290, OffsetBottom = 230,
            Visible = false, World = () => _world,
        };
        // Sub-code 1 crafts a recipe key with a count cast to ushort; sub-code 2 upgrades the item
        // in a slot.
        _craft.CraftRequested += (key, n) => _net?.Send(new PacketWriter(ClientOp.Craft).U8(1).Str(key).U16((ushort)n));
        _craft.UpgradeRequested += slot => _net?.Send(new PacketWriter(ClientOp.Craft).U8(2).U16((ushort)slot));
        _hud.AddChild(_craft);
        _build = new BuildPanel
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -236, OffsetRight = 224, OffsetTop = -230, OffsetBottom = 200,
            Visible = false,
        };
        _build.BuildRequested += () => _net?.Send(new PacketWriter(ClientOp.Build).U8(1));
        _hud.AddChild(_build);
        _beehive = new BeehivePanel
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -156, OffsetRight = 144, OffsetTop = -220, OffsetBottom = 200,
            Visible = false,
        };
        // The coordinates are sent as ushort and the actor as a byte.
        _beehive.Take += (x, y, actor) => _net?.Send(new PacketWriter(ClientOp.Beehive).U16((ushort)x).U16((ushort)y).U8((byte)actor));
        _hud.AddChild(_beehive);
        // World and Hotkeys are delegates, so the recipe book reads the current objects whenever
        // it calls them.
        _recipeBook = new RecipeBookPanel
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -436, OffsetRight = 424, OffsetTop = -290, OffsetBottom = 230,
            Visible = false, World = () => _world, Hotkeys = () => _hotkeys,
        };
        _hud.AddChild(_recipeBook);
        _reputation = new ReputationPanel
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -306, OffsetRight = 294, OffsetTop = -300, OffsetBottom = 240,
            Visible = false,
        };
        _reputation.TravelRequested += key =>
        {
            // The reputation window is closed right after the travel command is sent, without
            // waiting for a reply.
            _net?.Send(new PacketWriter(ClientOp.Say).Str("/podroz " + key));
            _reputation.Visible = false;
        };
        _hud.AddChild(_reputation);
        _talents = new TalentPanel
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -266, OffsetRight = 254, OffsetTop = -290, OffsetBottom = 250,
            Visible = false,
        };
        // Talent sub-codes are 0 to open, 1 to spend on a key and 2 to reset.
        _talents.SpendRequested += key => _net?.Send(new PacketWriter(ClientOp.Talent).U8(1).Str(key));
        _talents.ResetRequested += () => _net?.Send(new PacketWriter(ClientOp.Talent).U8(2));
        _hud.AddChild(_talents);
        _weekly = new WeeklyPanel
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -296, OffsetRight = 284, OffsetTop = -360, OffsetBottom = 290,
            Visible = false,
        };
        // Weekly sub-codes are 1 to open and 2 to reroll a key.
        _weekly.RerollRequested += key => _net?.Send(new PacketWriter(ClientOp.Weekly).U8(2).Str(key));
        _hud.AddChild(_weekly);
        _whatsNew = new WhatsNewPanel
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -271, OffsetRight = 259, OffsetTop = -250, OffsetBottom = 190,
            Visible = false,
        };
        _hud.AddChild(_whatsNew);

        // The death panel goes on the layer, not the HUD, so it is drawn above every HUD window
        // but below the login screen added next.
        _death = new DeathPanel { Visible = false };
        _death.RespawnRequested += () =>
        {
            // The panel is hidden right after the respawn request is sent.
            _net?.Send(new PacketWriter(ClientOp.Respawn));
            _death.Visible = false;
        };
        layer.AddChild(_death);

        // Ekran logowania — pełnoekranowy obraz, nad nim przyciemnienie i panel logowania wyśrodkowany.
        _login = new ColorRect { Color = new Color("15120f") };
        // The login screen is the last child of the layer, so while visible it covers the world,
        // the HUD and the death panel.
        _login.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(_login);
        // The background image is optional: if loading yields null, only the flat colour fill is
        // shown; Nearest filtering keeps the pixel art sharp when it is scaled.
        if (GD.Load<Texture2D>("res://assets/login_bg.png") is { } loginBg)
        {
            var bg = new TextureRect { Texture = loginBg, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = Control.MouseFilterEnum.Ignore, TextureFilter = CanvasItem.TextureFilterEnum.Nearest };
            bg.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _login.AddChild(bg);
            var dim = new ColorRect { Color = new Color(0.04f, 0.03f, 0.05f, 0.28f), MouseFilter = Control.MouseFilterEnum.Ignore };
            dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _login.AddChild(dim);
        }
        // The CenterContainer keeps the login panel centred at any window size.
        var form = new CenterContainer();
        form.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _login.AddChild(form);
        _loginForm = form;
        // Character selection is a child of the login screen, so hiding _login hides it too.
        _charSelect = new CharacterSelectPanel { Visible = false };
        _charSelect.Play += id =>
        {
            // If no entry has that id, the previous _pendingName is kept; the panel is marked busy
            // and shows a message before the request is sent.
            _pendingName = _charEntries.Find(e => e.Id == id)?.Name ?? _pendingName;
            _charSelect.SetBusy(true);
            _charSelect.ShowError("Wchodzę do gry…");
            _net?.Send(new PacketWriter(ClientOp.SelectCharacter).I32(id));
        };
        _charSelect.CreateRequested += name =>
        {
            // The chosen name is stored before the create request is sent.
            _pendingName = name;
            _net?.Send(new PacketWriter(ClientOp.CreateCharacter).Str(name));
        };
        _charSelect.LogoutRequested += () =>
        {
            // After disposal _net is null, so every `_net?.Send` in this interface does nothing
            // until a new connection is made.
            _net?.Dispose();
            _net = null;
            ShowLogin(null);
        };
        _login.AddChild(_charSelect);

        // The minimum width of 420 stops the form from shrinking to its contents.
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(420, 0) };
        panel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.05f, 0.06f, 0.08f, 0.82f),
            BorderColor = UiTheme.Accent with { A = 0.6f },
            BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
            CornerRadiusTopLeft = 16, CornerRadiusTopRight = 16,
            CornerRadiusBottomLeft = 16, CornerRadiusBottomRight = 16,
            ShadowColor = new Color(0, 0, 0, 0.6f), ShadowSize = 28, AntiAliasing = true,
        });
        form.AddChild(panel);
        var margin = new MarginContainer();
        // Sets a 24 px margin on each of the four sides.
        foreach (var side in new[] { "left", "right", "top", "bottom" })
            margin.AddThemeConstantOverride($"margin_{side}", 24);
        panel.AddChild(margin);
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 8);
        margin.AddChild(box);
        var title = Ui.Label("ZENRATRO", 50, UiTheme.Accent);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.AddThemeColorOverride("font_shadow_color", new Color(0.35f, 0.12f, 0.02f, 0.9f));
        title.AddThemeConstantOverride("shadow_offset_x", 3);
        title.AddThemeConstantOverride("shadow_offset_y", 3);
        title.AddThemeColorOverride("font_outline_color", new Color(0.10f, 0.06f, 0.03f, 1f));
        title.AddThemeConstantOverride("outline_size", 6);
        box.AddChild(title);
        var subtitle = Ui.Label("— opowieść z miasteczka Garum —", 14, new Color("d8c49a"));
        subtitle.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(subtitle);
        box.AddChild(new HSeparator());
        // The e-mail label is kept in a field, starting with the text "E-mail".
        _nameLabel = new Label { Text = "E-mail" };
        box.AddChild(_nameLabel);
        _nameEdit = new LineEdit { PlaceholderText = "np. gracz@poczta.example", MaxLength = 100 };
        box.AddChild(_nameEdit);
        box.AddChild(new Label { Text = "Hasło" });
        _passwordEdit = new LineEdit { Secret = true, MaxLength = GameConstants.MaxPasswordLength };
        box.AddChild(_passwordEdit);
        _repeatLabel = new Label { Text = "Powtórz hasło" };
        box.AddChild(_repeatLabel);
        _repeatEdit = new LineEdit { Secret = true, MaxLength = GameConstants.MaxPasswordLength };
        box.AddChild(_repeatEdit);
        // Kod weryfikacji dwuetapowej — pokazuje się dopiero po odpowiedzi serwera (2FA "on"),
        // ukrywa po zmianie e-maila. Enter w haśle zostawiam loginowi — kod jest opcjonalny.
        _codeLabel = new Label { Text = "Kod weryfikacji dwuetapowej", Visible = false };
        // Up to 12 characters are allowed, and Enter in this field logs in.
        _codeEdit = new LineEdit { PlaceholderText = "6 cyfr z aplikacji (albo kod zapasowy)", MaxLength = 12, Visible = false };
        _codeEdit.TextSubmitted += _ => Connect(false);
        box.AddChild(_codeLabel);
        box.AddChild(_codeEdit);
        _nameEdit.TextChanged += _ => ShowCodeField(false);
        _hostLabel = new Label { Text = "Serwer" };
        box.AddChild(_hostLabel);
        // The server field defaults to the local machine.
        _hostEdit = new LineEdit { Text = "127.0.0.1" };
        box.AddChild(_hostEdit);
        var loginRow = new HBoxContainer();
        loginRow.AddThemeConstantOverride("separation", 8);
        _loginButton = new Button { Text = "Zaloguj", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // Both buttons call Connect: false to log in and true to create an account.
        _loginButton.Pressed += () => Connect(false);
        _createButton = new Button { Text = "Załóż konto", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _createButton.Pressed += () => Connect(true);
        loginRow.AddChild(_loginButton);
        loginRow.AddChild(_createButton);
        box.AddChild(loginRow);
        // In create mode, Enter in the password field moves focus to the repeat field; otherwise
        // it logs in. Enter in the repeat field always creates an account.
        _passwordEdit.TextSubmitted += _ => { if (_createMode) _repeatEdit.GrabFocus(); else Connect(false); };
        _repeatEdit.TextSubmitted += _ => Connect(true);
        _modeSwitch = new LinkButton { SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter, FocusMode = Control.FocusModeEnum.None };
        // The link flips the current mode by calling SetCreateMode with the opposite of
        // _createMode.
        _modeSwitch.Pressed += () => SetCreateMode(!_createMode);
        box.AddChild(_modeSwitch);
        var forgot = new LinkButton { Text = "Nie pamiętasz hasła?", SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter, FocusMode = Control.FocusModeEnum.None };
        // Opens the password-help page in the system browser through OS.ShellOpen.
        forgot.Pressed += () => OS.ShellOpen("https://game.example/konto.html#haslo");
        box.AddChild(forgot);
        // Error text wraps by word within a minimum width of 350 px.
        _loginError = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(350, 0) };
        _loginError.AddThemeColorOverride("font_color", new Color("ff7a6b"));
        box.AddChild(_loginError);
        _updateLabel = new Label { Visible = false, AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(350, 0) };
        _updateLabel.AddThemeColorOverride("font_color", new Color("f0c060"));
        box.AddChild(_updateLabel);
        _modeHint = Ui.Label("", 12, new Color(1, 1, 1, 0.45f));
        _modeHint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _modeHint.CustomMinimumSize = new Vector2(350, 0);
        box.AddChild(_modeHint);
        // Login mode is set only after every form control has been created, so whatever
        // SetCreateMode changes on them already exists.
        SetCreateMode(false);
    }
}
