/*
 * Runs the client's per-frame loop. Each tick refreshes timing, network and layout. When a player
 * entity exists, it replays scripted test clicks, keys and drags, runs walking and mining, and
 * centres the camera on the player. While the HUD is visible, it blends the night level, packs
 * on-screen light sources into the darkness shader and tints the tile renderer. Walking takes one
 * direction from the first available source and predicts at most two steps ahead of the server,
 * snapping back if they go unconfirmed. Mining, fishing and talking share the walking state and
 * stop it once the target is in reach.
 */
using Godot;
using System;
using System.Linq;
using Zenratro.Client.Audio;
using Zenratro.Client.Net;
using Zenratro.Client.UI;
using Zenratro.Client.World;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Client;

public partial class Main : Node2D
{
    public override void _Process(double delta)
    {
        UpdateFps(delta);
        _audio.InGame = !_login.Visible && _hud.Visible;
        // Converts microsecond ticks to fractional milliseconds, so the 200 ms battle refresh
        // below is timed on the same clock entities use.
        Entity.FrameMs = Time.GetTicksUsec() / 1000.0;
        UpdatePixelZoom();
        PollConnect();
        ProcessPackets();
        PollUpdater();
        LayoutRightColumn();
        // Layout is re-applied only when the bottom height or side extras differ from the values
        // last applied.
        if (_appliedBottomH != BottomH || _appliedSides != (_extraLeft, _extraRight)) ApplyBottomH();
        if (_bagsSendAt > 0 && Time.GetTicksMsec() >= _bagsSendAt) SendOpenBags();
        if (_pmNoticeTest != null && _world.Me != null) { _pmNotices.Push($"✉ Kurierka: {_pmNoticeTest}"); _pmNoticeTest = null; }
        if (_uiBattleOn && Entity.FrameMs >= _battleRefreshAt) { _battleRefreshAt = Entity.FrameMs + 200; RefreshBattle(); }
        var now = Entity.Now;
        if (Aiming)
        {
            var at = AimTile(_renderer.GetGlobalMousePosition()); // podgląd celownika przy kursorze
            _overlay.AimArea = (at.X, at.Y, AimTiles());
        }
        var me = _world.Me;
        if (me is not null)
        {
            if (_uiClicks.Count > 0)
            {
                // Zero means the click queue has not started yet. The first scripted click waits
                // 2000 ms, and each later one follows 1000 ms after the previous.
                if (_nextUiClickAt == 0) _nextUiClickAt = now + 2000;
                else if (now >= _nextUiClickAt)
                {
                    _nextUiClickAt = now + 1000;
                    var (p, right) = _uiClicks.Dequeue();
                    Input.WarpMouse(p);
                    // A press followed by a release at the same point makes one complete click.
                    foreach (var pressed in new[] { true, false })
                        Input.ParseInputEvent(new InputEventMouseButton { ButtonIndex = right ? MouseButton.Right : MouseButton.Left, Pressed = pressed, Position = p, GlobalPosition = p });
                }
            }
            // Fires only after the auto-walk steps are used up, and aims at the tile centre (lifted
            // on a raised floor); for example, tile (3,5) becomes pixel (112,176).
            if (_autoClick is { } ac && _autoWalk!.Length == 0) { _autoClick = null; ActionAt(new Vector2((ac.X + 0.5f) * Entity.TileSize, (ac.Y + 0.5f) * Entity.TileSize) + Entity.Lift(_world.Map?.ElevationAt(ac.X, ac.Y) ?? 0), true); }
            // While chat or any LineEdit has focus, keyboard directions are ignored but other
            // movement sources still run.
            if (_hud.Visible) HandleMovement(me, now, _chatInput.HasFocus() || GetViewport().GuiGetFocusOwner() is LineEdit);
            UpdatePendingTalk(me, now);
            // Replays one queued event every 60 ms. Mouse events warp the cursor first, so
            // handlers that read the cursor position see the replayed point.
            if (_fakeInput.Count > 0 && now >= _nextFakeInputAt)
            {
                _nextFakeInputAt = now + 60;
                var ev = _fakeInput.Dequeue();
                if (ev is InputEventMouse fm) Input.WarpMouse(fm.Position);
                Input.ParseInputEvent(ev);
            }
            else
            {
                // The array holds fromX, fromY, toX, toY and an optional hold flag. It queues a
                // press, then 12 evenly interpolated motions, then a release, unless the fifth
                // value is nonzero, which leaves the button held.
                if (_fakeInput.Count == 0 && _dockDragTest is { Length: >= 4 } dd && now >= 7000)
                {
                    _dockDragTest = null;
                    var from = new Vector2(dd[0], dd[1]);
                    var to = new Vector2(dd[2], dd[3]);
                    _fakeInput.Enqueue(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = from, GlobalPosition = from, ButtonMask = MouseButtonMask.Left });
                    for (var i = 1; i <= 12; i++)
                        _fakeInput.Enqueue(new InputEventMouseMotion { Position = from.Lerp(to, i / 12f), GlobalPosition = from.Lerp(to, i / 12f), ButtonMask = MouseButtonMask.Left });
                    if (!(dd.Length >= 5 && dd[4] != 0)) _fakeInput.Enqueue(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = to, GlobalPosition = to });
                }
                else if (_fakeInput.Count == 0 && _autoDrags.Count > 0 && now >= Math.Max(_nextFakeInputAt + 1200, 6000)) QueueFakeDrag(_autoDrags.Dequeue());
            }
            if (_autoPress.Count > 0 && now >= _nextAutoPressAt && _autoWalk!.Length == 0)
            {
                _nextAutoPressAt = now + 1500;
                var chord = _autoPress.Dequeue();
                // Masking with Key.Unknown keeps only the keycode bits, and the chord's Ctrl
                // modifier bit sets CtrlPressed. Only a press event is sent.
                Input.ParseInputEvent(new InputEventKey { Keycode = chord & Key.Unknown, CtrlPressed = ((long)chord & (long)KeyModifierMask.MaskCtrl) != 0, Pressed = true });
            }
            UpdateMining(me, now);
            // PixelPos is interpolated during a step; adding 16 centres the camera on the 32-pixel
            // tile.
            var target = me.PixelPos(now) + new Vector2(16, 16);
            _camera.Position = Entity.Snap(target); // całe piksele
            // Środek pola gry zostaje tam, gdzie był przy pełnej szerokości, odchyla go ewentualny pasek
            _camera.Offset = new Vector2((FieldR - FieldL) / 2, BottomH / 2) / Zoom;
            _renderer.CameraCenter = _camera.Position + _camera.Offset;
        }
        // Otoczenie: dzień mętnieje, noc znika, nadciągająca zmiana zaciera granicę (ok. 4 s)
        if (_hud.Visible)
        {
            var dark = _world.CurrentArea?.Dark ?? false;
            var upper = !dark && _world.Areas.Count > 0 && _world.CurrentArea == _world.Areas[0];
            var msToChange = Math.Max(0, _nightChangeAt - now);
            _dayClock.Night = _world.Night;
            _dayClock.MsToChange = _nightChangeAt > 0 ? msToChange : -1;
            // At night the level falls from 1 towards 0 as the change nears; by day it rises from
            // 0 towards 1. With half of DuskMs left, both cases give 0.5.
            float target = _world.Night ? (float)Math.Clamp(msToChange / DuskMs, 0, 1)
                                        : (float)Math.Clamp(1 - msToChange / DuskMs, 0, 1);
            // With no change scheduled, the level is simply full night or full day.
            if (_nightChangeAt <= 0) target = _world.Night ? 1 : 0;
            if (_worldEvent == 2 && now < _eclipseEnd) target = 1; // zaćmienie: zostaje noc
            // A negative level means it has not been set yet, so it jumps straight to the target.
            // Otherwise it moves at most delta/4 per frame, so a full 0→1 swing takes four
            // seconds.
            _nightLevel = _nightLevel < 0 ? target : Mathf.MoveToward(_nightLevel, target, (float)GetProcessDeltaTime() / 4);
            var level = upper ? _nightLevel : 0f; // nadziemie: dzień→noc, w lochu zawsze ciemno
            var night = level > 0.01f;
            var mood = dark || night;
            // Light comes from either an equipped item with a positive Light value or an active
            // Light condition.
            var anyLight = _world.Equipment.Any(s => !s.IsEmpty && GameData.Default.Item(s.Id)?.Light > 0) || _world.Conditions.Any(c => c.Type == ConditionType.Light);
            _darkness.Visible = mood;
            // Dark areas use a fixed alpha of 0.78. On the surface the alpha scales with level, so
            // level 0.5 gives 0.3.
            var tint = dark ? 0.78f : 0.6f * level;
            _darknessMat.SetShaderParameter("inner", anyLight ? 0.55f : 0.3f);
            _darknessMat.SetShaderParameter("dark", anyLight ? new Color(0.06f, 0.03f, 0, tint - 0.08f) : new Color(0, 0, 0.04f, tint));
            // World event 1 overrides the colour with a red tint capped at 0.75 alpha, except in
            // dark areas.
            if (_worldEvent == 1 && !dark) _darknessMat.SetShaderParameter("dark", new Color(0.22f, 0.01f, 0.02f, Math.Min(0.75f, tint + 0.05f)));
            if (mood)
            {
                var lxf = _renderer.GetGlobalTransformWithCanvas();
                var origin = _darkness.GlobalPosition;
                var n = 0;
                // Each light is moved from world space into the canvas via the renderer's
                // transform and made relative to the darkness rectangle, with its radius scaled by
                // Zoom. Lights whose circle lies wholly outside the rectangle are skipped. The
                // loop stops at MaxLights, the capacity of _lightData.
                foreach (var (wp, rad) in _renderer.Lights.Concat(_renderer.LavaLights))
                {
                    if (n >= MaxLights) break;
                    var sp = lxf * wp - origin;
                    float r = rad * Zoom;
                    if (sp.X < -r || sp.Y < -r || sp.X > _darkness.Size.X + r || sp.Y > _darkness.Size.Y + r) continue;
                    _lightData[n++] = new(sp.X, sp.Y, r);
                }
                _darknessMat.SetShaderParameter("count", n);
                _darknessMat.SetShaderParameter("lights", _lightData);
                _darknessMat.SetShaderParameter("rect_size", _darkness.Size);
            }
            var tileTint = anyLight ? new Color(1, 0.9f, 0.78f) : (dark ? new Color(0.82f, 0.8f, 0.9f) : new Color(0.62f, 0.66f, 0.9f));
            // Dark areas get the full tile tint. On the surface, white is blended towards the tint
            // by the night level.
            _renderer.Modulate = mood ? (dark ? tileTint : Colors.White.Lerp(tileTint, level)) : Colors.White;
            _status.Refresh(_myName, _world);
            var tip = _renderer.EntityAt(_renderer.GetGlobalMousePosition());
            _renderer.HoverId = tip is { Kind: EntityKind.Monster or EntityKind.Npc } ? tip.Id : 0;
        }
        if (_screenshotAt > 0 && now >= _screenshotAt)
        {
            // Setting the time to -1 makes the screenshot happen only once.
            _screenshotAt = -1;
            GetViewport().GetTexture().GetImage().SavePng(_screenshotPath);
            GD.Print($"Zapisano zrzut ekranu: {_screenshotPath}");
        }
        if (_quitAt > 0 && now >= _quitAt)
        {
            if (_world.Me is { } rest) GD.Print($"Pozycja koncowa: {rest.X},{rest.Y}");
            GetTree().Quit();
        }
    }

    /// <summary>
    /// Diagonal bindings are checked first and win outright. Otherwise the axes are summed, so
    /// holding north and east gives (1,-1), and opposite keys cancel to zero on that axis.
    /// </summary>
    private Direction? KeyboardDirection()
    {
        bool H(string id) => Keybinds.Held(id, _hotkeys.IsBound);
        if (H("move_nw")) return Direction.NorthWest; if (H("move_ne")) return Direction.NorthEast;
        if (H("move_sw")) return Direction.SouthWest; if (H("move_se")) return Direction.SouthEast;
        int x = 0, y = 0;
        if (H("move_n")) y -= 1; if (H("move_s")) y += 1;
        if (H("move_w")) x -= 1; if (H("move_e")) x += 1;
        return DirectionExtensions.FromOffset(x, y);
    }

    /// <summary>
    /// Every 5000 ms, places one effect of each SpellFx kind in a four-column grid around the
    /// player; index 0 sits at (-153.6,-96). Each effect gets the id -100-i, and any old effect
    /// with that id is removed first, so repeats never pile up. Start times are moved back by 40%
    /// of each effect's duration, so effects appear mid-animation.
    /// </summary>
    private void FxDemo(Entity me, double now)
    {
        if (!_fxDemo || now < _nextFxDemoAt) return;
        _nextFxDemoAt = now + 5000;
        var center = me.PixelPos(now);
        var i = 0;
        foreach (var fx in Enum.GetValues<SpellFx>())
        {
            var offset = new Vector2((i % 4 - 1.5f) * 3.2f, (i / 4 - 1) * 3f) * Entity.TileSize;
            _world.SpellEffects.RemoveAll(e => e.Item1 == -100 - i);
            _world.SpellEffects.Add((-100 - i, fx, now - WorldRenderer.FxDuration(fx) * 0.4, center + offset));
            i++;
        }
    }

    private void HandleMovement(Entity me, double now, bool typing = false)
    {
        if (!_hud.Visible) return;
        FxDemo(me, now);
        var key = typing ? null : KeyboardDirection();
        if (_keysLockedAfterLink)
        {
            // After the lock is set, keys are ignored until every movement key is released.
            if (key is null) _keysLockedAfterLink = false; else key = null;
        }
        if (key is { } dir && Input.IsKeyPressed(Key.Ctrl))
        {
            // Ctrl + kierunek: tylko obrót; skosy obracają na wschód albo zachód
            var step = dir switch
            {
                Direction.NorthEast or Direction.SouthEast => Direction.East,
                Direction.SouthWest or Direction.NorthWest => Direction.West,
                _ => dir
            };
            StopWalking();
            // A turn is sent only when the facing actually changes, and at most once every 150 ms.
            if (step != me.Facing && now >= _nextTurnAt)
            {
                _nextTurnAt = now + 150;
                _net?.Send(new PacketWriter(ClientOp.Turn).U8((byte)step));
            }
            return;
        }
        if (key is not null) { StopWalking(); _mineTarget = null; }
        if (key is not null) StopFollowPlayer(null);
        // The first non-null source wins: keyboard, then auto-walk, path, player follow, other
        // follow, and finally auto-fight.
        var cont = key ?? AutoWalkDirection() ?? PathDirection(me) ?? FollowPlayerDirection(me) ?? FollowDirection(me) ?? AutoFightDirection(me, now);
        if (cont is not { } d || now < _moveBlockedUntil) return;
        // If predicted steps stay unconfirmed for more than 1500 ms, they are dropped and the
        // entity slides back to the last confirmed tile over 120 ms.
        if (_predicted.Count > 0 && now - _lastPredictAt > 1500)
        {
            _predicted.Clear();
            me.StartMove(_confirmedPos.X, _confirmedPos.Y, me.Facing, 120, now);
            return;
        }
        if (me.Remaining(now) > 0) return;
        var map = _world.Map;
        var (dx, dy) = d.Offset();
        var nx = me.X + dx;
        var ny = me.Y + dy;
        // A step blocked by the map, or by any other entity that is not a corpse or field, is
        // still sent so the server can decide, but without prediction. It is sent only when no
        // predictions are pending and no blocked request from the last 600 ms is still unanswered.
        if (map is null || !map.CanStep(me.X, me.Y, nx, ny, TileDefs.Default)
            || _world.Entities.Values.Any(o => !ReferenceEquals(o, me) && o.X == nx && o.Y == ny
                && o.Kind is not (EntityKind.Corpse or EntityKind.Field)))
        {
            if (_predicted.Count > 0 || (_awaitingMove && now - _awaitingSince < 600)) return;
            _net?.Send(new PacketWriter(ClientOp.Move).U8((byte)d));
            _awaitingMove = true;
            _awaitingSince = now;
            if (_autoWalk!.Length > 0) _autoWalk = _autoWalk[1..];
            return;
        }
        // At most two predicted steps may be outstanding.
        if (_predicted.Count >= 2) return;
        // Starting a fresh prediction chain records the tile to return to if confirmation stalls.
        if (_predicted.Count == 0) _confirmedPos = (me.X, me.Y);
        var prevEnd = me.MoveStart + me.MoveDuration;
        // If the previous step ended less than 60 ms ago, the new step starts at that end time so
        // steps join without a gap. For example, prevEnd 1000 and now 1040 gives a start of 1000.
        var chain = me.MoveDuration > 0 && now - prevEnd < 60 ? prevEnd : now;
        me.StartMove(nx, ny, d, d.StepDuration((int)Math.Round(_predStepMs)), now, chain);
        _predicted.Enqueue((nx, ny));
        _lastPredictAt = now;
        _net?.Send(new PacketWriter(ClientOp.Move).U8((byte)d));
        if (_autoWalk!.Length > 0) _autoWalk = _autoWalk[1..];
    }

    /// <summary>
    /// Standing on the goal tile just stops. A null path reports that the tile cannot be reached.
    /// Otherwise the path's last tile becomes the walk marker, or no marker if the path is empty.
    /// </summary>
    private void WalkTo(int x, int y)
    {
        var me = _world.Me;
        if (me is null || _world.Map is null) return;
        if (x == me.X && y == me.Y) { StopWalking(); return; }
        _walkGoal = (x, y);
        _pathFailures = 0;
        _path = FindPath(me, x, y);
        if (_path is null)
        {
            AddChatLine(ChatChannel.System, "", "Nie da się tam dojść.");
            StopWalking();
        }
        else
            _renderer.WalkTarget = _path.Count > 0 ? _path[^1] : null;
    }
    /// <summary>
    /// Within three tiles by Chebyshev distance, the talk request is sent at once. Otherwise the
    /// NPC id is stored and the player walks to the NPC's tile.
    /// </summary>
    private void TalkTo(Entity npc)
    {
        var me = _world.Me;
        if (me is null) return;
        if (Math.Max(Math.Abs(npc.X - me.X), Math.Abs(npc.Y - me.Y)) <= Rules.NpcTalkRange)
            _net?.Send(new PacketWriter(ClientOp.NpcTalk).I32(npc.Id).U8(0xFF));
        else { _pendingTalkId = npc.Id; WalkTo(npc.X, npc.Y); }
    }

    /// <summary>
    /// Returns null when there is no map or the object id at that tile has no definition.
    /// </summary>
    private string? ObjectName(int x, int y)
    {
        var map = _world.Map;
        return map is not null && TileDefs.Default.Objects.TryGetValue(map.ObjectAt(x, y), out var def) ? def.Name : null;
    }

    /// <summary>
    /// Returns the coordinates when the tile holds a usable object, holds a tree or pine and an axe
    /// is equipped or carried, or has no object and is fishing water. Otherwise it returns null.
    /// </summary>
    private (int X, int Y)? IsOreTile(int x, int y)
    {
        var obj = ObjectName(x, y);
        return UsableObjects.Contains(obj ?? "") || (obj is "tree" or "pine" && HasAxe()) || (obj is null && IsFishingWater(x, y)) ? (x, y) : null;
    }

    private bool HasAxe() => _world.Equipment.Concat(_world.Backpack).Any(s => !s.IsEmpty && GameData.Default.Item(s.Id)?.WeaponType == "axe");

    /// <summary>
    /// A water tile while a rod sits in one of the two tool slots.
    /// </summary>
    private bool IsFishingWater(int x, int y) =>
        _world.Map is { } map && TileDefs.Default.Ground.TryGetValue(map.GroundAt(x, y), out var g) && g.Name == "water"
        && (HasRodIn(EquipSlot.Tool1) || HasRodIn(EquipSlot.Tool2));

    /// <summary>
    /// Fishing water can be used from four tiles away; other targets need to be adjacent. A target
    /// out of reach is kept while walking and dropped once there is no walk goal and the player
    /// stands still. Fishing keeps its target and repeats every 3100 ms, while other targets are
    /// cleared after a single use.
    /// </summary>
    private void UpdateMining(Entity me, double now)
    {
        if (_mineTarget is not (var mx, var my)) return;
        var reach = IsFishingWater(mx, my) ? Rules.FishRange : 1;
        if (Math.Max(Math.Abs(me.X - mx), Math.Abs(me.Y - my)) > reach)
        {
            if (_walkGoal is null && me.Remaining(now) <= 0) _mineTarget = null; // nie da się dojść do celu
            return;
        }
        if (me.Remaining(now) > 0 || now < _nextMineAt) return;
        StopWalking();
        if (IsFishingWater(mx, my))
        {
            _net?.Send(new PacketWriter(ClientOp.UseTile).U16((ushort)mx).U16((ushort)my));
            _nextMineAt = now + Rules.FishCooldownMs + 100;
            _overlay.StartCooldown(Rules.FishCooldownMs);
            return;
        }
        var obj = ObjectName(mx, my);
        _mineTarget = null;
        if (UsableObjects.Contains(obj!) || obj is "tree" or "pine")
        {
            _net?.Send(new PacketWriter(ClientOp.UseTile).U16((ushort)mx).U16((ushort)my));
            // The cooldown bar and gather sound play only for iron ore, trees, pines and objects
            // listed in Rules.Ores.
            if (obj is "iron_ore" or "tree" or "pine" || Rules.Ores.ContainsKey(obj!)) { _overlay.StartCooldown(MineMs(obj!)); _audio.OnGather(obj!); }
        }
        _nextMineAt = now + MineMs(obj) + 100;
    }

    /// <summary>
    /// For ores, sums the mineSpeed perks of all equipped items and passes the total to
    /// Rules.MineMs. Every other object uses 2000 ms.
    /// </summary>
    private int MineMs(string? obj) => obj is not null && Rules.Ores.ContainsKey(obj)
        ? Rules.MineMs(_world.Equipment.Where(s => !s.IsEmpty).Sum(s => GameData.Default.Item(s.Id)?.Perk("mineSpeed") ?? 0))
        : 2000;
}
