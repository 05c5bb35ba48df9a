/*
 * Routes player input to game actions and lays out the dockable side panels. A left click goes
 * through ActionAt in a fixed order: attack a monster, talk to an NPC, mine or fish a resource
 * tile, open a pile, or walk. Keys go through _Input first (chat copy, panel shortcuts, Escape,
 * target), then HandleKey (dialog choices, hotkey bar, bound actions). BuildPanelResizers must run
 * first: it loads the saved layout, creates the resize handles and registers the fixed docks.
 * LayoutRightColumn then stacks minimap, status, toggles and each column's docks. Bags and the
 * quiver add dynamic docks, renumber their column's Order and schedule a batched save through
 * BagsChanged.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenratro.Client.Audio;
using Zenratro.Client.Net;
using Zenratro.Client.UI;
using Zenratro.Client.World;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Client;

/// <summary>Koordynator: sieć + świat + renderer + HUD, plus sterowanie.</summary>
public partial class Main : Node2D
{
    /// <summary>Każde okno to element paska z własną kolejnością, wysokością
    /// i trybem wypełniania. Elementy stałe (VIP, analizator, cele, walka) dostają domyślną kolejność;
    /// plecaki i kołczan dopisywane są dynamicznie.</summary>
    private sealed class DockWin
    {
        /// <summary>
        /// Id also builds the saved-layout keys (id + "_pasek" and others); Name appears in the
        /// grip tooltip and the dock menu.
        /// </summary>
        public required string Id, Name;
        public required Control Panel;
        /// <summary>
        /// Order sorts windows within one column. Fractional values such as parent Order + 0.5 slot
        /// a new window between neighbours until the column is renumbered 0, 1, 2, ...
        /// </summary>
        public float Weight, Order;
        /// <summary>
        /// A drag sets this, with a minimum of 40; a double click on the handle resets it to -1.
        /// </summary>
        public int H = -1;                 // własna wysokość; -1 = według wagi
        /// <summary>
        /// Comes from AddDock's col argument, else from the saved config, else 3 or 0 from
        /// defaultRight. LayoutRightColumn lays out columns 0 to 3.
        /// </summary>
        public int Col;                    // numer paska, w którym leży okno
        /// <summary>
        /// Fixed docks report their _ui*On flag here. Bags always report true.
        /// </summary>
        public Func<bool> IsOn = () => true;
        /// <summary>
        /// Fixed docks press or unpress their toggle button. Bags and the quiver close themselves
        /// on false.
        /// </summary>
        public Action<bool> SetOn = _ => { };
        /// <summary>
        /// Preferred height supplier; only bags and the quiver pass one.
        /// </summary>
        public Func<float>? Pref;
        /// <summary>
        /// Dynamic windows skip loading a saved order and height in AddDock.
        /// </summary>
        public bool Dynamic;
        public ResizeHandle? Handle;
        /// <summary>
        /// AddDock assigns this right after construction, so it is never null once the dock is in
        /// _docks.
        /// </summary>
        public DockGrip Grip = null!;
    }

    // ================================================================== lewy klik

    private void ActionAt(Vector2 mouse, bool walk)
    {
        // Any click cancels following and drops deferred open or ground actions, so the new click
        // replaces them.
        StopFollowPlayer(null);
        _pendingOpen = null;
        _pendingGround = null;
        var target = ClickTarget(mouse);
        // Decor monsters fall through to the tile checks below, like empty ground.
        if (target != null && target.Kind == EntityKind.Monster && !IsDecor(target))
        {
            // For example, clicking id 17 while TargetId is 17 sends Attack(0) and clears the
            // attack.
            Attack(target.Id == _world.TargetId ? 0 : target.Id);   // klik w cel ponownie: zdejmij atak
            return;
        }
        if (target != null && target.Kind == EntityKind.Npc)
        {
            TalkTo(target);
            return;
        }
        var (tx, ty) = _renderer.TileAt(mouse);
        // A resource tile wins over piles and walking, even when walk is false.
        if (IsOreTile(tx, ty) is { } ore)
        {
            _mineTarget = ore;                                  // podejdź (rozbijanie u celu)
            // Distance is Chebyshev: from (10,10), water at (14,12) gives max(4,2) = 4, which is
            // not above 4, so no walk is issued.
            int stopAt = IsFishingWater(ore.Item1, ore.Item2) ? Rules.FishRange : 1;
            if (_world.Me is { } pme && Math.Max(Math.Abs(pme.X - ore.Item1), Math.Abs(pme.Y - ore.Item2)) > stopAt)
                WalkTo(ore.Item1, ore.Item2);
        }
        else if (HasPileAt(mouse))
            OpenAt(mouse);                                      // zwłoki / przedmioty na ziemi
        else if (walk)
            WalkClick(mouse);                                   // klik w ziemię = chodzenie
    }

    /// <summary>Kogo kliknięto: pierwszy obiekt bez zwłok / przedmiotów na ziemi / dekoracji
    /// ani drzewa otwieranego siekierką — wtedy podaj postać lub zwierzę pod spodem.</summary>
    private Entity? ClickTarget(Vector2 mouse)
    {
        // An entity standing on the clicked tile is always returned first.
        var target = _renderer.EntityOnTile(mouse);
        if (target != null) return target;
        var (tx, ty) = _renderer.TileAt(mouse);
        // A corpse, ground items, a usable object, or a tree or pine while an axe is carried makes
        // the tile count as empty.
        bool onEmpty = _world.Corpses.ContainsKey((tx, ty)) || _world.Ground.ContainsKey((tx, ty))
            || ObjectName(tx, ty) is { } o
               && (UsableObjects.Contains(o) || (o is "tree" or "pine" && HasAxe()));
        // On such a tile null is returned so ActionAt handles the tile itself; otherwise EntityAt
        // is asked for a character.
        return onEmpty ? null : _renderer.EntityAt(mouse);
    }

    /// <summary>
    /// Checks both the clicked tile and the tile of the entity under the cursor, so a pile under a
    /// standing character still counts.
    /// </summary>
    private bool HasPileAt(Vector2 mouse)
    {
        var (tx, ty) = _renderer.TileAt(mouse);
        if (_world.Corpses.ContainsKey((tx, ty)) || _world.Ground.ContainsKey((tx, ty))) return true;
        var e = _renderer.EntityAt(mouse);
        return e != null && (_world.Corpses.ContainsKey((e.X, e.Y)) || _world.Ground.ContainsKey((e.X, e.Y)));
    }

    // ================================================================== wejście

    private void HandleKey(InputEventKey key)
    {
        // Dialog answers and hotkey-bar bindings take precedence over every bound action below.
        if (_dialog.TryChooseByKey(key.Keycode) || _hotkeys.TryHandle(key.Keycode))
        {
            GetViewport().SetInputAsHandled();
            return;
        }
        // Escape always maps to "esc", whatever Keybinds binds it to.
        switch (key.Keycode == Key.Escape ? "esc" : Keybinds.ActionFor(key))
        {
            case "chat":
                _chatInput.GrabFocus();             // Enter zaczyna mowę
                break;
            case "target":
                TargetNext();
                break;
            case "loot":                             // zabierz wszystko przy postaci
                var tiles = new HashSet<(int, int)>();   // bez duplikatu: okno mogło być otwarte ręcznie
                // Tiles of corpse windows that are already open are always looted.
                foreach (var c in _corpses) tiles.Add(c.At);
                // With AutoLoot on, adjacent corpses that have non-empty ground items are added.
                // Player (5,5) and corpse (6,4) give max(1,1) = 1, so it is included.
                if (Keybinds.AutoLoot)
                    if (_world.Me is { } me)
                        foreach (var (at, _) in _world.Corpses)
                            if (Math.Max(Math.Abs(at.Item1 - me.X), Math.Abs(at.Item2 - me.Y)) <= 1
                                && _world.Ground.TryGetValue(at, out var gl) && gl.Count > 0) tiles.Add(at);
                // Nothing to loot: return without marking the key handled.
                if (tiles.Count == 0) return;
                foreach (var (tx, ty) in tiles)
                    _net?.Send(new PacketWriter(ClientOp.PickUp).U16((ushort)tx).U16((ushort)ty).U8(0xFF));
                break;
            case "esc":
                // Each press undoes only one thing, in this order: top corpse window, following,
                // dialog, then the attack target.
                if (_corpses.Count > 0) _corpses[^1].Close();   // najpierw najwyższe okno zwłok
                else if (_followPlayerId != 0) StopFollowPlayer("Przestajesz śledzić.");
                else if (_dialog.Visible) _dialog.Close();
                else if (_world.TargetId != 0) Attack(0);
                break;
            // Unbound keys are not marked handled, so they keep propagating.
            default: return;
        }
        GetViewport().SetInputAsHandled();
    }

    /// <summary>Skrót panelu bocznego ([Keybinds]). Pominięty, gdy pisze w czacie
    /// lub w innym polu tekstowym — litera ma wtedy działać, nie otwierać panelu.</summary>
    private bool WindowKey(string id, bool typing)
    {
        // Returning false leaves the key unconsumed, so the letter reaches the text field.
        if (typing && id is not ("settings" or "logout")) return false;   // te dwa działają też przy pisaniu
        Button? toggle = id switch
        {
            "vip" => _btnVip, "hunt" => _btnHunt, "track" => _btnTrack, "battle" => _btnBattle, _ => null,
        };
        // Flipping ButtonPressed fires the Toggled handler from BuildPanelResizers, which stores
        // the flag and saves the layout.
        if (toggle != null) { toggle.ButtonPressed = !toggle.ButtonPressed; return true; }
        if (id == "settings") { _settingsPanel?.Toggle(1); return true; }   // ustawienia: osobny panel
        if (id == "logout") { RequestLogout(); return true; }
        string? btnName = id switch
        {
            "quests" => "btn_quests", "bestiary" => "btn_bestiary", "achievements" => "btn_achievements",
            "outfit" => "btn_outfit", "recipes" => "btn_recipes", "reputation" => "btn_reputation",
            "talents" => "btn_talents", "weekly" => "btn_weekly", "news" => "btn_news", _ => null,
        };
        // An unknown id or a missing icon button returns false, so the key is not swallowed.
        if (btnName == null || !_status.ButtonsByIcon.TryGetValue(btnName, out var b)) return false;
        // Emitting Pressed reuses the status button's own handler instead of duplicating it.
        b.EmitSignal(BaseButton.SignalName.Pressed);
        return true;
    }

    /// <summary>Wyloguj bez zamykania klienta; bez połączenia od razu wraca do logowania.</summary>
    private void RequestLogout()
    {
        if (_net == null) { ShowLogin("Wylogowano."); return; }       // brak połączenia: po prostu wróć
        // With a connection, this only sends Logout; it does not show the login screen here.
        _net.Send(new PacketWriter(ClientOp.Logout));
    }

    /// <summary>Ctrl+Klik na ekwipunku / skrzyni domu = przenieś bez przeciągania (jak TibiaME).
    /// Tylko gdy skrzynia otwarta.</summary>
    private void QuickMove(int slotRef)
    {
        if (!_storage.Visible || _world.Storage == null) return;   // Ctrl+klik: bez skrzyni nic nie rób
        // The slot reference is narrowed to 16 bits.
        _net?.Send(new PacketWriter(ClientOp.Inventory).U8((byte)InventoryAction.QuickMove).U16((ushort)slotRef));
    }

    /// <summary>Skróty paneli (Keybinds) działają w grze — poza pisaniem w czacie lub polu tekstowym,
    /// gdzie ta sama litera miałaby otworzyć panel.</summary>
    public override void _Input(InputEvent ev)
    {
        // Runs before the panel shortcuts, so Ctrl+C copies from the game chat even if C opens a
        // panel. If the chat field has its own selection, the key falls through to the normal
        // handling.
        if (ev is InputEventKey { Pressed: true, Echo: false } cpy && cpy.Keycode == Key.C
            && cpy.CtrlPressed && _hud.Visible)
        {
            // Ctrl+C gdy w polu czatu nie ma własnego zaznaczenia: skopiuj tekst zaznaczony w oknie czatu gry
            if (!_chatInput.HasFocus() || !_chatInput.HasSelection())
                if (_chatLogs.GetChildren(false).OfType<RichTextLabel>()
                    .FirstOrDefault(l => l.Visible && l.GetSelectedText().Length > 0) is { } l)
                {
                    CopyChat(l.GetSelectedText());
                    GetViewport().SetInputAsHandled();
                    return;
                }
        }
        // Any focused LineEdit counts as typing, not just the chat input.
        if (ev is InputEventKey { Pressed: true, Echo: false } k && _hud.Visible)
            if (Keybinds.ActionFor(k) is { } winId
                && WindowKey(winId, _chatInput.HasFocus() || GetViewport().GuiGetFocusOwner() is LineEdit))
            {
                GetViewport().SetInputAsHandled();
                return;
            }
        // Escape odbiera focus czatowi
        if (ev is InputEventKey { Pressed: true } e && e.Keycode == Key.Escape && _chatInput.HasFocus())
        {
            // No return here, so later checks still see this Escape event.
            _chatInput.ReleaseFocus();
            GetViewport().SetInputAsHandled();
        }
        // skrót celu poza czatem, o ile klawisz nie jest przypisany na pasku szybkich klawiszy
        if (ev is InputEventKey { Pressed: true } t && Keybinds.ActionFor(t) == "target" && _hud.Visible
            && !_chatInput.HasFocus() && !_hotkeys.IsBound(t.Keycode))
        {
            // Keys bound on the hotkey bar are skipped here; HandleKey passes them to _hotkeys
            // first.
            TargetNext();
            GetViewport().SetInputAsHandled();
        }
    }

    // ================================================================== panele przesuwane krawędzią

    private void BuildPanelResizers()
    {
        // All right-column handles share the same anchors and width. Every drag end saves, and a
        // double click resets the value and then saves.
        ResizeHandle Handle(Action<float> drag, Action reset)
        {
            var h = new ResizeHandle { AnchorLeft = 1, AnchorRight = 1, OffsetLeft = -202, OffsetRight = -10 };
            h.Dragged += drag;
            h.DragEnded += SaveUiCfg;
            h.DoubleClicked += () => { reset(); SaveUiCfg(); };
            _hud.AddChild(h);
            return h;
        }
        // Must come before the handles and docks: AddDock reads _uiCfg, and the toggles use the
        // loaded _ui*On flags.
        LoadUiCfg();

        // _dragBase is captured on DragStarted and shared by every handle, since only one drag
        // runs at a time. Height 142 dragged by +30 becomes 172; a double click restores 142.
        _hMinimap = Handle(dy => _minimap.SetViewHeight((int)(_dragBase + dy)), () => _minimap.SetViewHeight(142));
        _hMinimap.DragStarted += () => _dragBase = _minimap.ViewHeight;
        // The status height is clamped to 24..full height; -1 means show the full status.
        _hStatus = Handle(dy => _uiStatusH = (int)Math.Clamp(_dragBase + dy, 24, StatusFullH()), () => _uiStatusH = -1);
        _hStatus.DragStarted += () => _dragBase = _statusClip.Size.Y;

        // One popup menu serves all docks; ShowDockMenu fills it for the clicked dock.
        _dockMenu = new PopupMenu();
        _dockMenu.IdPressed += OnDockMenu;
        _hud.AddChild(_dockMenu);
        // Default orders are 0 to 3. VIP, hunt and battle default to column 3; the tracker
        // defaults to column 0 via defaultRight: false.
        AddDock("vip", "Lista VIP", _vip, 0.5f, 0, () => _uiVipOn, v => _btnVip.ButtonPressed = v);
        AddDock("hunt", "Analizator", _hunt, 1f, 1, () => _uiHuntOn, v => _btnHunt.ButtonPressed = v);
        AddDock("track", "Cele bestiariusza", _tracker, 0.6f, 2, () => _uiTrackOn, v => _btnTrack.ButtonPressed = v,
            defaultRight: false);
        AddDock("battle", "Walka", _battle, 0.8f, 3, () => _uiBattleOn, v => _btnBattle.ButtonPressed = v);

        // rząd przełączników paneli
        Button Toggle(string icon, string text, string tip, bool on, Action<bool> set)
        {
            var b = Ui.IconButton(icon, text, text + "\n" + tip, 22, true);
            b.ButtonPressed = on;
            // Each toggle stores its flag, saves the layout and keeps the settings panel in sync.
            b.Toggled += v => { set(v); SaveUiCfg(); _settingsPanel?.SyncInterface(); };
            _status.Buttons.AddChild(b);
            return b;
        }

        _panelToggles = new VBoxContainer
        {
            AnchorLeft = 1, AnchorRight = 1, OffsetLeft = -202, OffsetRight = -10,
        };
        _panelToggles.AddThemeConstantOverride("separation", 3);
        _status.Buttons.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        // The existing status buttons move into this column before Toggle adds the panel toggles
        // to them.
        _panelToggles.AddChild(_status.Buttons);
        _btnVip = Toggle("btn_vip", "Lista VIP", "Pokaż / ukryj listę VIP", _uiVipOn, v => _uiVipOn = v);
        _btnHunt = Toggle("btn_hunt", "Analizator", "Pokaż / ukryj analizator polowania", _uiHuntOn, v => _uiHuntOn = v);
        _btnTrack = Toggle("btn_track", "Cele bestiariusza", "Pokaż / ukryj śledzone cele bestiariusza (dodasz je w bestiariuszu: „Śledź cel”)", _uiTrackOn,
            v => _uiTrackOn = v);
        // Closing a panel unpresses its button, which goes through the same Toggled path and
        // saves.
        _vip.CloseRequested += () => _btnVip.ButtonPressed = false;
        _hunt.CloseRequested += () => _btnHunt.ButtonPressed = false;
        _btnBattle = Toggle("btn_battle", "Walka", "Pokaż / ukryj okno walki: gracze i potwory na ekranie (lewy klik na potworze = atak)", _uiBattleOn,
            v => _uiBattleOn = v);
        _tracker.CloseRequested += () => _btnTrack.ButtonPressed = false;
        _battle.CloseRequested += () => _btnBattle.ButtonPressed = false;
        _hud.AddChild(_panelToggles);

        _hChat = new ResizeHandle
        {
            AnchorTop = 1, AnchorBottom = 1, AnchorRight = 1, OffsetLeft = LeftW, OffsetRight = -RightW,
        };
        _hChat.TooltipText = "Przeciągnij, by zmienić wysokość czatu (i pola gry). Dwuklik – domyślnie.";
        _hChat.DragStarted += () => _dragBase = BottomH;
        // Dragging up (negative dy) grows the chat. With a HUD 700 high, the limit is min(520,
        // 420) = 420; base 200 with dy -50 gives 250. The floor is 84.
        _hChat.Dragged += dy => BottomH = (int)Math.Clamp(_dragBase - dy, MinBottomH, Math.Min(MaxBottomH, _hud.Size.Y * 0.6f));
        _hChat.DragEnded += SaveUiCfg;
        _hChat.DoubleClicked += () => { BottomH = DefaultBottomH; SaveUiCfg(); };
        _hud.AddChild(_hChat);
    }

    /// <summary>
    /// The status area's full height is its combined minimum size.
    /// </summary>
    private float StatusFullH() => _status.GetCombinedMinimumSize().Y;

    private void LayoutRightColumn()
    {
        // Returns before BuildPanelResizers and the HUD construction have created these controls.
        if (_status == null || _vip == null || _hunt == null || _statusClip == null || _minimap == null) return;
        // The height available above the chat area, with a 6 px gap.
        float avail = _hud.Size.Y - BottomH - 6;
        float y = _minimap.OffsetTop + _minimap.Size.Y;
        Place(_hMinimap, y);
        y += 6;

        float full = StatusFullH();
        // With full = 300: a saved 120 gives 120, -1 gives 300, and 500 is capped at 300.
        float a = _uiStatusH < 0 ? full : Math.Min(_uiStatusH, full);
        _statusClip.OffsetTop = y;
        _statusClip.OffsetBottom = y + a;
        y += a;
        Place(_hStatus, y);
        y += 6;

        // The toggle row takes its minimum height and is followed by a 6 px gap.
        float tg = _panelToggles.GetCombinedMinimumSize().Y;
        _panelToggles.OffsetTop = y;
        _panelToggles.OffsetBottom = y + tg;
        y += tg + 6;
        if (_hotkeyDock != null) _hotkeys.FitWidth(_hotkeyDock.Size.X - 12);   // zawija się w wąskim dokowaniu

        // Column 3 starts below the toggles, column 0 below the inventory, and columns 1 and 2 at
        // ColTop.
        LayoutDocks(3, y, avail);
        LayoutDocks(0, _inventory.OffsetTop + _inventory.Size.Y + 6, avail);
        LayoutDocks(1, ColTop(1), avail);
        LayoutDocks(2, ColTop(2), avail);
    }

    /// <summary>Dodaje okno do systemu docków: zapamiętana kolejność/wysokość/pasek, uchwyt
    /// przesuwania na dole i nagłówek-dok przesuwany między paskami.</summary>
    private DockWin AddDock(string id, string name, Control panel, float weight, float order,
        Func<bool> isOn, Action<bool> setOn, Func<float>? pref = null, bool dynamic = false, bool defaultRight = true, int? col = null)
    {
        var d = new DockWin { Id = id, Name = name, Panel = panel, Weight = weight, Order = order,
            IsOn = isOn, SetOn = setOn, Pref = pref, Dynamic = dynamic };
        // Column precedence: an explicit col, then the saved "_pasek" value, then the saved
        // "_prawy" flag (true gives 3, false gives 0), defaulting to defaultRight.
        d.Col = col ?? (int)_uiCfg.GetValue("okna", id + "_pasek", (bool)_uiCfg.GetValue("okna", id + "_prawy", defaultRight) ? 3 : 0);
        if (!dynamic)
        {
            d.Order = (float)(double)_uiCfg.GetValue("okna", id + "_kolejnosc", order);
            // VIP and hunt fall back to _uiVipH and _uiHuntH; the other windows fall back to -1.
            d.H = (int)_uiCfg.GetValue("okna", id + "_wysokosc",
                id == "vip" ? _uiVipH : id == "hunt" ? _uiHuntH : -1);
        }
        // Only parentless panels are attached to the HUD; a panel that already has a parent keeps
        // it.
        if (panel.GetParent() == null) _hud.AddChild(panel);
        // With a zero bottom anchor, OffsetBottom is measured from the parent's top instead of
        // stretching to its bottom edge.
        panel.AnchorBottom = 0;
        d.Handle = new ResizeHandle();
        d.Handle.DragStarted += () => _dragBase = panel.Size.Y;
        // A handle drag adds dy to the height captured at DragStarted, never going below 40.
        d.Handle.Dragged += dy => d.H = (int)Math.Max(40, _dragBase + dy);
        d.Handle.DragEnded += SaveUiCfg;
        d.Handle.DoubleClicked += () => { d.H = -1; SaveUiCfg(); };
        _hud.AddChild(d.Handle);
        d.Grip = new DockGrip { TooltipText = $"{name}: przeciągnij nagłówek na drugi pasek albo wyżej/niżej. Prawy klik – menu." };
        // The grip routes header drags, drops and right-click menus to this dock's record.
        d.Grip.DragMoved += m => DragDock(d, m);
        d.Grip.Released += m => DropDock(d, m);
        d.Grip.MenuRequested += () => ShowDockMenu(d);
        _hud.AddChild(d.Grip);
        _docks.Add(d);
        return d;
    }

    private void RemoveDock(DockWin d)
    {
        // Remove returns false when the dock is already gone, so repeated calls do nothing.
        if (!_docks.Remove(d)) return;
        // If this dock is being dragged, the drag state is cleared and its ghost and drop marker
        // are hidden.
        if (ReferenceEquals(_dragDock, d))
        {
            _dragDock = null;
            if (_dragGhost != null) _dragGhost.Visible = false;
            if (_dropMarker != null) _dropMarker.Visible = false;
        }
        // Only the grip and handle are freed; the panel itself is left alone.
        d.Grip.QueueFree();
        d.Handle!.QueueFree();
    }

    private void InventoryAct(InventoryAction action, int slot)
    {
        // A rune or potion in a valid backpack slot starts aiming instead of sending the action.
        if (action == InventoryAction.UseBackpack && slot < _world.Backpack.Length &&
            GameData.Default.Item(_world.Backpack[slot].Id) is { } r && (r.Rune != null || IsPotion(r)))
        {
            StartAim(null, slot);   // runa/mikstura na cel
            return;
        }
        // Other usable items play their sound before the same packet is sent.
        if (action == InventoryAction.UseBackpack && slot < _world.Backpack.Length &&
            GameData.Default.Item(_world.Backpack[slot].Id) is { } itm)
            _audio.OnUseItem(itm);
        _net?.Send(new PacketWriter(ClientOp.Inventory).U8((byte)action).U16((ushort)slot));
    }

    // ================================================================== plecaki jako otwierane kontenery

    private void OpenBag(int link, BagWindow? from, int? col = null, float? order0 = null)
    {
        // Opening a link that is already open closes it instead, so a second click toggles.
        var open = _bags.Find(b => b.Link == link);
        if (open != null) { open.Close(); return; }
        var w = new BagWindow(link);
        w.ActionRequested += InventoryAct;
        w.LookRequested += Look;
        w.MoveRequested += MoveItem;
        // Bags inside this bag open with this window as their parent.
        w.BagClicked += slot => OpenBag(slot, w);             // zagnieżdżony kontener w kontenerze
        w.QuickRequested += QuickMove;
        w.LinkChanged += BagsChanged;
        var origin = from == null ? null : _docks.Find(d => d.Panel == from);
        // Parent Order 2 gives 2.5, so the renumbering below places the new bag right after its
        // parent; with no parent, -1 puts it first.
        float o = order0 ?? (origin != null ? origin.Order + 0.5f : -1);   // kolejny plecak pod nadrzędnym
        // A negative link gets id "pack"; all others share "bag".
        var dock = AddDock(link < 0 ? "pack" : "bag", "Plecak", w, 1f, o, () => true,
            v => { if (!v) w.Close(); }, () => w.PreferredHeight, dynamic: true, defaultRight: false,
            col: col ?? (origin == null ? null : EffCol(origin)));
        // Subscribed before Refresh, so an immediate Close still removes the window, its dock, and
        // schedules a save.
        w.Closed += bw => { _bags.Remove(bw); RemoveDock(dock); BagsChanged(); };
        _bags.Add(w);
        // Orders 0, 2, 2.5, 3 in this column become 0, 1, 2, 3.
        var column = _docks.Where(o => EffCol(o) == EffCol(dock)).OrderBy(d => d.Order).ToList();   // okna z tego samego paska
        for (int i = 0; i < column.Count; i++) column[i].Order = i;   // domknij luki po zamkniętych plecakach
        // A false Refresh closes the window at once through the Closed handler above.
        if (!w.Refresh(_world)) w.Close();                    // kontener zniknął pomiędzy żądaniami
        BagsChanged();
    }

    /// <summary>Przełącza okno kołczanu jako dok, ustawiany nad pierwszym plecakiem.</summary>
    private void ToggleQuiverDock()
    {
        // With a dock already open, the call closes it, so the method toggles.
        if (_quiverDock != null)                               // zamknij dok kołczanu
        {
            RemoveDock(_quiverDock);
            _quiverDock = null;
            _inventory.QuiverPanel.Visible = false;
            SaveUiCfg();
            return;
        }
        // Without a quiver nothing opens.
        if (!_inventory.HasQuiver) return;
        var panel = _inventory.QuiverPanel;
        panel.Visible = true;
        // The anchor is the first bag in _docks registration order, not the lowest Order.
        var anchor = _docks.Find(d => d.Panel is BagWindow);
        _quiverRestored = true;
        // Order anchor - 0.5 puts the quiver just above that bag. SetOn(false) re-enters
        // ToggleQuiverDock, which closes it.
        _quiverDock = AddDock("quiver", "Kołczan", panel, 1f, anchor != null ? anchor.Order - 0.5f : -1,
            () => _quiverDock != null,
            v => { if (!v && _quiverDock != null) ToggleQuiverDock(); }, () => _inventory.QuiverPreferredHeight,
            dynamic: true, defaultRight: false, col: anchor == null ? null : EffCol(anchor));
        // The quiver's column is renumbered 0..n-1, the same way OpenBag does it.
        var col = _docks.Where(o => EffCol(o) == EffCol(_quiverDock)).OrderBy(d => d.Order).ToList();
        for (int i = 0; i < col.Count; i++) col[i].Order = i;
        SaveUiCfg();
    }

    private void BagsChanged()
    {
        // Skipped while bags are being restored or before any bag was opened.
        if (_restoringBags || !_bagsOpened) return;             // przywracane / brak plecaków
        // Each call pushes the deadline to 800 ms from now, so a burst of changes produces a
        // single deadline.
        _bagsSendAt = Time.GetTicksMsec() + 800;                // zbiorczo: uporządkuj i zapisz
    }
}
