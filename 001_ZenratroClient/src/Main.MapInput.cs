/*
 * Turns unhandled mouse and key input on the map into walking, looking, attacks, pile and corpse
 * panels and item moves. A left press on another player or on a pile is held in _playerPress or
 * _groundPress until motion or release decides between a click and a drag. Item moves use integer
 * slot refs: backpack from zero, equipment from 2000, quiver from 2100, storage from 3000, bag
 * view from 4000, plus packed ground refs. Work on a distant tile walks first and leaves one
 * pending action (_pendingOpen, _pendingGround) for arrival, after clearing the other pending
 * intents.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zenratro.Client.Game;
using Zenratro.Client.Net;
using Zenratro.Client.UI;
using Zenratro.Client.World;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Client;

public partial class Main : Node2D
{
    /// <summary>
    /// The checks run in order and each branch returns. Pending presses must be resolved before new
    /// presses are read, or a release would be handled twice or lost.
    /// </summary>
    public override void _UnhandledInput(InputEvent ev)
    {
        // F11 toggles fullscreen, unless the hotkey bar in play has F11 bound.
        if (ev is InputEventKey fsKey && fsKey.Pressed && !fsKey.Echo
            && fsKey.Keycode is Key.F11
            && (!_hud.Visible || !_hotkeys.IsBound(Key.F11)))
        {
            bool fs = DisplayServer.WindowGetMode() is DisplayServer.WindowMode.Fullscreen;
            // Leaving fullscreen goes to a maximized window, not a sized one.
            DisplayServer.WindowSetMode(fs ? DisplayServer.WindowMode.Maximized : DisplayServer.WindowMode.Fullscreen);
            return;
        }

        // Everything below needs the HUD visible; only the fullscreen key above works without it.
        if (!_hud.Visible) return;

        // In aiming mode a left press goes to AimClick and a right press or Escape cancels with a
        // status line. Both are consumed; other events fall through to normal handling.
        if (Aiming)
        {
            if (ev is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex is MouseButton.Left)
            {
                AimClick(_renderer.GetGlobalMousePosition());
                GetViewport().SetInputAsHandled();
                return;
            }
            if (ev is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Right }
                || ev is InputEventKey { Pressed: true, Keycode: Key.Escape })
            {
                EndAim();
                AddChatLine(ChatChannel.System, "", "Anulowano.");
                GetViewport().SetInputAsHandled();
                return;
            }
        }

        // Left press on another player: a drag ends on a tile next to them, a plain click
        // goes on as a left click. Decided on first motion or on release.
        if (_playerPress is var (pm, pid, drag) && ev is InputEventMouseMotion pmo && Input.IsMouseButtonPressed(MouseButton.Left))
        {
            // More than 6px of travel turns the press into a drag.
            if (!drag && EventWorld(pmo).DistanceTo(pm) * Zoom > 6)
            {
                // The start point pm stays the original press point. Example: at Zoom 2, 4 world
                // units of travel gives 8 > 6, so the press becomes a drag; later motion changes
                // nothing.
                _playerPress = (pm, pid, true);
                Input.SetDefaultCursorShape(Input.CursorShape.Drag);
            }
            // Motion while a player press is pending is swallowed, so nothing below sees it.
            return;
        }
        if (_playerPress is var (dm, did, dragged) && ev is InputEventMouseButton pr && !pr.Pressed && pr.ButtonIndex is MouseButton.Left)
        {
            // The press is cleared and the cursor reset before acting, so a later release is not
            // taken as this one.
            _playerPress = null;
            Input.SetDefaultCursorShape(Input.CursorShape.Arrow);
            // An undragged press clicks at the original press point, not at the release point.
            if (!dragged) LeftClick(dm);
            else
            {
                // Only a drop on a tile right next to that player counts.
                if (_world.Entities.TryGetValue(did, out var dp))
                {
                    var (dtx, dty) = _renderer.TileAt(EventWorld(pr));
                    // Chebyshev distance 1 allows diagonals and excludes the player's own tile.
                    // Example: player at (10,10), drop at (11,9) gives max(1,1)=1 and PushPlayer is
                    // sent; (12,10) gives 2 and nothing is sent, as when the player has left
                    // Entities.
                    if (System.Math.Max(System.Math.Abs(dtx - dp.X), System.Math.Abs(dty - dp.Y)) == 1)
                        _net?.Send(new PacketWriter(ClientOp.PushPlayer, 64).I32(did).U16((ushort)dtx).U16((ushort)dty));
                }
            }
            return;
        }
        // Ground drag.
        if (_groundPress is var (gm, gx, gy) && ev is InputEventMouseMotion gmo && Input.IsMouseButtonPressed(MouseButton.Left))
        {
            // A ground drag starts as soon as the threshold is crossed and the press is cleared,
            // so later events fall through to the drop zone and normal handling.
            if (EventWorld(gmo).DistanceTo(gm) * Zoom > 6)
            {
                _groundPress = null;
                StartGroundDrag(gx, gy);
            }
            return;
        }
        if (_groundPress is var (ghm, ghx, ghy) && ev is InputEventMouseButton gpr && !gpr.Pressed && gpr.ButtonIndex is MouseButton.Left)
        {
            _groundPress = null;
            // A release without enough travel becomes a left click at the press point.
            LeftClick(ghm);
            return;
        }
        if (ev is InputEventMouseButton lmbDown && lmbDown.Pressed && lmbDown.ButtonIndex is MouseButton.Left)
        {
            // Left presses use the event position; the right-button branch below reads the global
            // mouse position.
            var mouseWorld = EventWorld(lmbDown);
            // Left pressed while right is held: look.
            if (Input.IsMouseButtonPressed(MouseButton.Right))
            {
                LookBoth(mouseWorld);
                return;
            }
            var ent = _renderer.EntityAt(mouseWorld);
            // Your own player is not held as a press and falls through to the pile check and
            // click.
            if (ent != null && ent.Kind == EntityKind.Player && ent.Id != _world.MyId)
            {
                _playerPress = (mouseWorld, ent.Id, false);
                return;
            }
            // Pile drag — only arm it when there is actually something to drag *here* (a
            // ground stack or a corpse under the cursor); a monster or NPC under the cursor
            // takes the plain click.
            var eAt = _renderer.EntityAt(mouseWorld);
            // A monster or NPC under the cursor takes the click even when a pile or corpse lies on
            // its tile.
            bool overBody = eAt != null && (eAt.Kind == EntityKind.Monster || eAt.Kind == EntityKind.Npc);
            if (!overBody)
            {
                var (dtx, dty) = _renderer.TileAt(mouseWorld);
                // An empty ground list does not arm a drag, but any corpse does.
                if ((_world.Ground.TryGetValue((dtx, dty), out var stk) && stk.Count > 0)
                    || _world.Corpses.ContainsKey((dtx, dty)))
                {
                    _groundPress = (mouseWorld, dtx, dty);
                    return;
                }
            }
            LeftClick(mouseWorld);
            return;
        }
        if (ev is InputEventMouseButton rmb && rmb.Pressed && rmb.ButtonIndex is MouseButton.Right)
        {
            // Right pressed while left is held: stop walking and look.
            if (Input.IsMouseButtonPressed(MouseButton.Left))
            {
                // Dropping the pending talk keeps a walk that is stopped mid-way from starting a
                // conversation on arrival.
                StopWalking();
                _pendingTalkId = 0;
                LookBoth(_renderer.GetGlobalMousePosition());
                return;
            }
            if (rmb.CtrlPressed)
            {
                // Ctrl+right looks with menus enabled, unlike LookBoth.
                LookAtWorld(_renderer.GetGlobalMousePosition());
                return;
            }
            // When the right button is not set to act, a plain right press does nothing but is
            // still not passed on.
            if (RightIsAction) ActionAt(_renderer.GetGlobalMousePosition(), false);
            return;
        }

        if (ev is InputEventKey key && key.Pressed && !key.Echo)
        {
            // Keys are ignored while the chat line has focus, so typed text does not fire hotkeys.
            if (_chatInput.HasFocus()) return;
            HandleKey(key);
        }
    }

    /// <summary>
    /// Example: "Name «x» [G]" is cut at " «" to "Name"; with no " [" left it is returned. A marker
    /// at index 0 is kept, since only positions above zero cut.
    /// </summary>
    private static string PlainName(string display)
    {
        // Drop the " «…»" and " […]" tails so only the name itself is left.
        int quote = display.IndexOf(" «", System.StringComparison.Ordinal);
        if (quote > 0) display = display[..quote];
        int guild = display.IndexOf(" [", System.StringComparison.Ordinal);
        return guild > 0 ? display[..guild] : display;
    }

    // ---- HUD callbacks ----------------------------------------------------------

    private void InviteToParty(string name)
        => _net?.Send(new PacketWriter(ClientOp.Say, 64).Str("/druzyna zapros " + name));

    private void Look(string text) => AddChatLine(ChatChannel.System, "", "Patrzysz na: " + text);

    /// <summary>On a player the server is asked to describe them (by id); on anything else the
    /// tile under the cursor is looked at locally, without the menus.</summary>
    private void LookBoth(Vector2 mouse)
    {
        // Players are described by the server from their id; monsters, items and tiles are named
        // from local data.
        var ent = _renderer.EntityAt(mouse);
        if (ent != null && ent.Kind == EntityKind.Player)
        {
            _net?.Send(new PacketWriter(ClientOp.Inspect, 64).I32(ent.Id));
            return;
        }
        LookAtWorld(mouse, false);
    }

    /// <summary>Spacja — attacks the monster under the mouse, or opens the pile or corpse
    /// there, walking up to it first when it is out of reach.</summary>
    private void OpenAt(Vector2 mouse)
    {
        var me = _world.Me;
        if (me == null) return;
        var target = ClickTarget(mouse);
        // Clicking the monster already targeted passes 0 to Attack, any other monster its id.
        // Following stops first.
        if (target is { Kind: EntityKind.Monster } m && !IsDecor(m))
        {
            StopFollowPlayer();
            Attack(m.Id == _world.TargetId ? 0 : m.Id);
            return;
        }
        // When the tile under the cursor holds nothing, the tile of the entity drawn there is used
        // if that tile has a corpse or pile.
        var (tx, ty) = _renderer.TileAt(mouse);
        if (!_world.Corpses.ContainsKey((tx, ty)) && !_world.Ground.ContainsKey((tx, ty)))
            if (_renderer.EntityAt(mouse) is { } e && (_world.Corpses.ContainsKey((e.X, e.Y)) || _world.Ground.ContainsKey((e.X, e.Y))))
                (tx, ty) = (e.X, e.Y);
        if (!_world.Corpses.ContainsKey((tx, ty)) && !_world.Ground.ContainsKey((tx, ty))) return;
        // Same square or adjacent — open in place; further away, walk there first and
        // open on arrival.
        if (Math.Max(Math.Abs(tx - me.X), Math.Abs(ty - me.Y)) <= 1)
            OpenPile(tx, ty);
        else
        {
            // Talk and mining intents are dropped so only the pending open acts on arrival.
            _pendingTalkId = 0;
            _mineTarget = null;
            WalkTo(tx, ty);
            _pendingOpen = (tx, ty);
        }
    }

    /// <summary>A corpse panel already open for the tile, else null.</summary>
    private CorpsePanel? CorpseAt(int x, int y)
        => _corpses.Find(c => c.At == (x, y));

    /// <summary>A tile holding exactly one container, not occupied by a corpse, opens it
    /// straight into a bag; anything else shows the pile panel.</summary>
    private void OpenPile(int x, int y)
    {
        // Example: one container and no corpse sends the Ground source with index 0; two items, or a corpse
        // on the tile, shows the pile panel instead.
        if (!_world.Corpses.ContainsKey((x, y))
            && _world.Ground.TryGetValue((x, y), out var stack) && stack.Count == 1
            && IsContainer(stack[0]))
        {
            _net?.Send(new PacketWriter(ClientOp.OpenBag, 64)
                .U8((byte)ContainerSource.Ground).U16((ushort)x).U16((ushort)y).U8(0));
            return;
        }
        ShowCorpse(x, y);
    }

    private void ShowCorpse(int x, int y)
    {
        // With no ground entry the stack stays null and the panel shows only the title.
        _world.Ground.TryGetValue((x, y), out var stack);
        string title;
        if (_world.Corpses.TryGetValue((x, y), out var body))
            title = "Ciało: " + body.Name;
        else
            title = "Na ziemi";
        // An existing panel for the tile is reused, so a tile never gets two panels from here.
        var panel = CorpseAt(x, y);
        if (panel == null)
        {
            // Once eight are open, the oldest panel, first in the list, is closed before a new one
            // is made.
            if (_corpses.Count >= MaxOpenCorpses) _corpses[0].Close(); // cap open corpse panels
            panel = new CorpsePanel { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
            // The handler reads the ground stack when Take fires, not when the panel was built. An
            // index past the current stack, or a non-container, sends PickUp.
            panel.Take += (px, py, i) =>
            {
                // A container opens into a bag; anything else is taken.
                if (_world.Ground.TryGetValue((px, py), out var s) && i < s.Count && IsContainer(s[i]))
                    _net?.Send(new PacketWriter(ClientOp.OpenBag, 64)
                        .U8((byte)ContainerSource.Ground).U16((ushort)px).U16((ushort)py).U8((byte)i));
                else
                    _net?.Send(new PacketWriter(ClientOp.PickUp, 64)
                        .U16((ushort)px).U16((ushort)py).U8((byte)i));
            };
            panel.Looked += Look;
            _corpses.Add(panel);
            // _corpseSeq gives each corpse dock its own order value above 1000; turning the dock
            // off closes the panel.
            var dock = AddDock("cialo", title, panel, 1, 1000 + _corpseSeq++, () => true, on =>
            {
                if (!on) panel.Close();
            }, () => panel.GetCombinedMinimumSize().Y, true, true);
            // The column comes from RoomyCol with the preferred order 2, 3, 1, 0.
            dock.Col = RoomyCol(EffCol(dock), 110f, new[] { 2, 3, 1, 0 });
            // Closing the panel removes it from _corpses and removes its dock, in either direction
            // of closing.
            panel.Closed += cp =>
            {
                _corpses.Remove(cp);
                RemoveDock(dock);
            };
        }
        panel.Show(x, y, title, stack);
    }

    private void RefreshCorpse(CorpsePanel panel)
    {
        var (x, y) = panel.At;
        // A tile with neither a corpse nor a ground entry closes its panel; otherwise the panel is
        // rebuilt from current data.
        if (!_world.Corpses.ContainsKey((x, y)) && !_world.Ground.ContainsKey((x, y)))
        {
            panel.Close();
            return;
        }
        ShowCorpse(x, y);
    }

    private void CloseAllCorpses()
    {
        // The loop runs over a copy, since the Closed handler removes panels from _corpses.
        foreach (var c in _corpses.ToArray()) c.Close();
    }

    /// <summary>Looks at what is under the cursor. With menus on, another player opens the
    /// player menu and yourself (in a party) the self menu; everything else gets a chat line.</summary>
    private void LookAtWorld(Vector2 mouse, bool menu = true)
    {
        var map = _world.Map;
        if (map == null) return;
        // A click on another player opens the player menu; on yourself, with a party, the
        // self menu.
        if (menu)
        {
        var who = _renderer.EntityAt(mouse);
        if (who != null && who.Kind == EntityKind.Player && who.Id != _world.MyId)
        {
            _playerMenuName = PlainName(who.Name);
            // Name and id are kept for the player menu's later actions.
            _playerMenuId = who.Id;
            _playerMenu.Title = _playerMenuName;
            _playerMenu.Position = (Vector2I)GetViewport().GetMousePosition();
            _playerMenu.Popup();
            return;
        }
        }
        if (menu)
        {
            var aim = _renderer.EntityAt(mouse);
            // The self menu opens only when you are in a party; otherwise yourself gets a plain
            // chat line like any entity.
            if (aim != null && aim.Kind == EntityKind.Player && aim.Id == _world.MyId && _world.Party.Count > 0)
            {
                _selfMenu.Title = PlainName(aim.Name);
                _selfMenu.Position = (Vector2I)GetViewport().GetMousePosition();
                _selfMenu.Popup();
                return;
            }
        }
        var ent = _renderer.EntityAt(mouse);
        if (ent != null)
        {
            Look(ent.Kind == EntityKind.Monster ? $"{ent.Name} (życie {ent.HpPercent}%)"
                : ent.Kind == EntityKind.Sleeper ? ent.Name + " – śpi" : ent.Name);
            return;
        }
        var (tx, ty) = _renderer.TileAt(mouse);
        if (_world.Corpses.TryGetValue((tx, ty), out var body))
        {
            Look("martwe ciało: " + body.Name
                 + (_world.Ground.ContainsKey((tx, ty)) ? " (coś w nim jest – prawy przycisk)" : ""));
            return;
        }
        if (_world.Ground.TryGetValue((tx, ty), out var pile) && pile.Count > 0)
        {
            // The top item is the last element, the same one StartGroundDrag drags.
            var top = pile[^1];
            Look(GameData.Default.Item(top.Id)?.Describe(top.Count) ?? "przedmiot");
            return;
        }
        var tiles = TileDefs.Default;
        var obj = map.ObjectAt(tx, ty);
        // Rows ty to ty+2 and columns tx-2 to tx+2 are scanned for an object with Big. Example: a
        // blocker at (5,5) and a big object at (4,6) are found at i=1, j=-1; obj is replaced and
        // the outer condition ends the scan.
        if (obj != 0 && tiles.Object(obj)?.Name == "blocker")
            // A blocker's name lives on the big object a couple of tiles away.
            for (int i = 0; i <= 2 && tiles.Object(obj)?.Name == "blocker"; i++)
                for (int j = -2; j <= 2; j++)
                    if (tiles.Object(map.ObjectAt(tx + j, ty + i))?.Big != null) { obj = map.ObjectAt(tx + j, ty + i); break; }
        // The object name wins, then the ground name; with neither, no line is written.
        string name = obj != 0 && tiles.Objects.TryGetValue(obj, out var od) ? od.Name
            : tiles.Ground.TryGetValue(map.GroundAt(tx, ty), out var gd) ? gd.Name : "";
        if (name.Length > 0)
            Look(ObjectNames.GetValueOrDefault(name, name));
    }

    /// <summary>An item dropped on the map: a ground pile is moved onto the tile, anything
    /// else is thrown there.</summary>
    private void OnItemDroppedOnWorld(int from, Vector2 screen)
    {
        // Screen position to world the same way EventWorld does.
        var (tx, ty) = _renderer.TileAt(GetViewport().GetCanvasTransform().AffineInverse() * screen);
        // From a pile on the ground: walk to it if needed, then move it onto the target tile.
        if (Zenratro.Client.UI.ItemSlot.IsGround(from))
        {
            var (sx, sy, idx) = ItemSlot.FromGround(from);
            // A corpse ref moves the whole corpse with count 1, unless it is dropped on its own
            // tile.
            if (idx == CorpseIndex) { if (sx != tx || sy != ty) MoveGround(from, tx, ty, 1); return; }
            if (sx == tx && sy == ty) return; // a pile dropped onto its own square
            // A stale index, past the current stack, does nothing.
            if (!_world.Ground.TryGetValue((sx, sy), out var stkv) || idx >= stkv.Count) return;
            var gv = stkv[idx];
            // A splittable stack of more than one stores _pendingThrow and asks how many; the
            // dialog answer carries it on.
            if (gv.Count > 1 && GameData.Default.Item(gv.Id) is { OnePiece: false } gdef)
            {
                _pendingThrow = (from, tx, ty);
                _countDialog.Ask(gdef.Name, gv.Count, "Ile wyrzucić");
                return;
            }
            MoveGround(from, tx, ty, gv.Count);
            return;
        }
        // Example: from 2003 reads Equipment[3], 2101 reads Quiver[1]. Any ref outside these
        // ranges gives an empty slot and nothing happens.
        var it = from >= Rules.QuiverRef && from < Rules.QuiverRef + Rules.QuiverSize ? _world.Quiver[from - Rules.QuiverRef]
            : from >= Rules.EquipRef && from < Rules.EquipRef + Rules.EquipSlotCount ? _world.Equipment[from - Rules.EquipRef]
            : from < _world.Backpack.Length ? _world.Backpack[from] : default;
        if (it.IsEmpty) return;
        // A single item or an unsplittable stack is sent at once with its full count.
        if (it.Count > 1 && GameData.Default.Item(it.Id) is { OnePiece: false } itemDef)
        {
            _pendingThrow = (from, tx, ty);
            _countDialog.Ask(itemDef.Name, it.Count, "Ile wyrzucić");
        }
        else _net?.Send(new PacketWriter(ClientOp.Inventory, 64)
            .U8((byte)InventoryAction.Throw).U16((ushort)from).U16((ushort)tx).U16((ushort)ty).U16(it.Count));
    }

    private static bool IsContainer(ItemSlotData s)
        => !s.IsEmpty && GameData.Default.Item(s.Id)?.Container == true;

    /// <summary>The stack a drag ref points at, for the "how many" question.</summary>
    private ItemSlotData StackAt(int r)
    {
        // Ranges are checked from the highest threshold down, so 4000+ reaches the bag view before
        // storage. Each range is bounds-checked and gives an empty slot when out of range.
        // Example: 3005 reads Storage[5] when storage is loaded.
        if (Zenratro.Client.UI.ItemSlot.IsGround(r))
        {
            var (x, y, i) = Zenratro.Client.UI.ItemSlot.FromGround(r);
            return _world.Ground.TryGetValue((x, y), out var s) && i < s.Count ? s[i] : default;
        }
        return r >= Rules.BagViewRef ? r - Rules.BagViewRef < _bagView.Items.Length ? _bagView.Items[r - Rules.BagViewRef] : default
            : r >= Rules.StorageRef ? _world.Storage is { } st && r - Rules.StorageRef < st.Length ? st[r - Rules.StorageRef] : default
            : r >= Rules.QuiverRef ? r - Rules.QuiverRef < _world.Quiver.Length ? _world.Quiver[r - Rules.QuiverRef] : default
            : r >= Rules.EquipRef ? r - Rules.EquipRef < _world.Equipment.Length ? _world.Equipment[r - Rules.EquipRef] : default
            : r >= 0 && r < _world.Backpack.Length ? _world.Backpack[r] : default;
    }

    /// <summary>Moves an item between slots. A stackable stack asks "Ile przenieść" first,
    /// unless a count is remembered.</summary>
    private void MoveItem(int from, int to)
    {
        var stack = StackAt(from);
        // Only a stack of more than one that is stackable and splittable asks; everything else
        // moves whole, with count 0.
        if (stack.Count > 1 && GameData.Default.Item(stack.Id) is { OnePiece: false, Stackable: true })
        {
            // A remembered count answers without asking.
            if (_autoCount > 0) DoMoveItem(from, to, Math.Min(_autoCount, stack.Count));
            else
            {
                // The throw is cleared so the dialog answer is applied as a move, not a throw.
                _pendingThrow = null;
                _pendingMove = (from, to);
                _countDialog.Ask(GameData.Default.Item(stack.Id)!.Name, stack.Count, "Ile przenieść");
            }
        }
        else DoMoveItem(from, to, 0);
    }

    private void DoMoveItem(int from, int to, int count)
    {
        // Slot 2014 redirects to page 0. A backpack slot other than the source redirects to
        // ChildPage of that slot, and -1 keeps the target as given. Example: with page 2, the
        // first free slot of page 2 becomes the target; none free shows the full message.
        int page = to == 2014 ? 0
            : to >= 0 && to < _world.Backpack.Length && to != from ? _world.ChildPage(to) : -1;
        if (page >= 0)
        {
            int slot = _world.FreeSlotIn(page);
            if (slot < 0) { AddChatLine(ChatChannel.System, "", "Ten plecak jest pełny."); return; }
            // Moving into the slot the item already holds does nothing.
            if (slot == from) return;
            to = slot;
        }
        if (!Zenratro.Client.UI.ItemSlot.IsGround(from))
        {
            var pw = new PacketWriter(ClientOp.Inventory, 64).U8((byte)InventoryAction.Move).U16((ushort)from).U16((ushort)to);
            // A count of 0 leaves the count field off the packet.
            if (count > 0) pw.U16((ushort)count);
            _net?.Send(pw);
            return;
        }
        var (sx, sy, i) = Zenratro.Client.UI.ItemSlot.FromGround(from);
        if (!_world.Ground.TryGetValue((sx, sy), out var st) || i >= st.Count) return;
        // ushort.MaxValue marks a target that is not a backpack slot.
        ushort target = to >= 0 && to < _world.Backpack.Length ? (ushort)to : ushort.MaxValue;
        // No count picks up the whole stack at that index.
        if (count <= 0) count = st[i].Count;
        // The packet is built when run is called, so a pick-up after walking still sends the tile
        // and index read here.
        NearGround(sx, sy, () => _net?.Send(new PacketWriter(ClientOp.Inventory, 64)
            .U8((byte)InventoryAction.PickTo).U16((ushort)sx).U16((ushort)sy).U8((byte)i)
            .U16(target).U16((ushort)count)));
    }

    private void MoveGround(int from, int tx, int ty, int count)
    {
        var (sx, sy, i) = Zenratro.Client.UI.ItemSlot.FromGround(from);
        // Like the pick-up, the move waits until you stand on or next to the source tile.
        NearGround(sx, sy, () => _net?.Send(new PacketWriter(ClientOp.Inventory, 64)
            .U8((byte)InventoryAction.MoveGround).U16((ushort)sx).U16((ushort)sy).U8((byte)i)
            .U16((ushort)tx).U16((ushort)ty).U16((ushort)count)));
    }

    private void NearGround(int x, int y, Action run)
    {
        var me = _world.Me;
        if (me == null) return;
        // On the tile or next to it — act now; otherwise walk there and act on arrival.
        if (Math.Max(Math.Abs(x - me.X), Math.Abs(y - me.Y)) <= 1)
        {
            run();
            return;
        }
        // Other pending intents are cleared so only this action runs on arrival.
        _pendingTalkId = 0;
        _pendingOpen = null;
        _mineTarget = null;
        WalkTo(x, y);
        _pendingGround = (x, y, run);
    }

    /// <summary>Mouse event position → world coordinates.</summary>
    private Vector2 EventWorld(InputEventMouse e)
        => GetViewport().GetCanvasTransform().AffineInverse() * e.Position;

    /// <summary>Starts a drag off a tile: a corpse drags as its name, a pile drags its top
    /// item; an empty tile starts nothing.</summary>
    private void StartGroundDrag(int x, int y)
    {
        // A corpse is dragged before any pile on the same tile, as CorpseIndex rather than an item
        // index.
        if (_world.Corpses.TryGetValue((x, y), out var body))
        {
            var lab = Zenratro.Client.UI.Ui.Label(body.Name.Length > 0 ? "Ciało: " + body.Name : "Ciało",
                13, new Color("f2d16b"));
            lab.Position = new Vector2(-20, -10);
            Control bodyGhost = new();
            bodyGhost.AddChild(lab);
            _dropZone.ForceDrag(Zenratro.Client.UI.ItemSlot.GroundRef(x, y, CorpseIndex), bodyGhost);
            return;
        }
        if (!_world.Ground.TryGetValue((x, y), out var stack) || stack.Count == 0) return;
        // The top, last, item is dragged, as LookAtWorld names it.
        int i = stack.Count - 1;
        var tex = GD.Load<Texture2D>("res://assets/items.png");
        var ghost = new TextureRect
        {
            Texture = new AtlasTexture { Atlas = tex, Region = ItemIcons.Src(stack[i].Id) },
            Size = new Vector2(32, 32),
            Position = new Vector2(-16, -16),
            Modulate = new Color(1, 1, 1, 0.85f),
        };
        // The icon sits in a plain Control at -16,-16, so the 32px ghost is centred under the
        // cursor.
        Control preview = new();
        preview.AddChild(ghost);
        _dropZone.ForceDrag(Zenratro.Client.UI.ItemSlot.GroundRef(x, y, i), preview);
    }

    /// <summary>Left click acts or walks, as the left button is set.</summary>
    private void LeftClick(Vector2 mouse)
    {
        // LeftIsAction makes left clicks act as right clicks do when RightIsAction is set;
        // otherwise they walk.
        if (LeftIsAction)
        {
            ActionAt(mouse, true);
            return;
        }
        WalkClick(mouse);
    }

    /// <summary>Walks to the clicked tile, dropping any follow, pending open, pending ground
    /// action, talk or mining target.</summary>
    private void WalkClick(Vector2 mouse)
    {
        // Every pending intent is dropped, so a plain walk cancels follow, open, ground action,
        // talk and mining.
        StopFollowPlayer();
        _pendingOpen = null;
        _pendingGround = null;
        _pendingTalkId = 0;
        var (tx, ty) = _renderer.TileAt(mouse);
        _mineTarget = null;
        WalkTo(tx, ty);
    }
}
