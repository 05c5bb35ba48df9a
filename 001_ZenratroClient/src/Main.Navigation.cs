/*
 * Runs the per-frame automation for the local player: queued talks and dialog replies, actions
 * waiting until the player is next to a tile, corpse windows, pushes, and choosing the next step
 * direction. Several direction sources (path to a clicked goal, scripted walk, auto-fight,
 * following a player or the target) each return a step or null. They share the `_path`/`_walkGoal`
 * pair, which `StopWalking` clears. Steps come from `Pathfinder.Find` with the same step rules:
 * map passability, tiles held by non-player, non-summon entities, and lava avoidance. Distances
 * are Chebyshev (max of |dx|, |dy|), so diagonal neighbours count as 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenratro.Client.Game;
using Zenratro.Client.Net;
using Zenratro.Client.UI;
using Zenratro.Client.World;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Client
{
    public partial class Main : Node2D
    {
        /// <summary>
        /// Polled with the current time in milliseconds. Each pending action fires once its range
        /// and "current step finished" (`Remaining(now) &lt;= 0`) conditions hold. It is dropped
        /// once the walk goal is gone without it firing.
        /// </summary>
        private void UpdatePendingTalk(Entity me, double now)
        {
            // Waits until the scripted walk and any auto-click are done, then talks to the first
            // NPC whose name matches exactly; it keeps waiting while no such NPC is visible.
            if (_autoTalk != null && _autoWalk.Length == 0 && _autoClick == null)
            {
                var npc = _world.Entities.Values.FirstOrDefault(e => e.Kind == EntityKind.Npc && e.Name == _autoTalk);
                if (npc != null)
                {
                    _autoTalk = null;
                    TalkTo(npc);
                    // The first queued dialog reply goes out no earlier than 1.5 s after the talk
                    // starts.
                    _nextAutoTalkAt = now + 1500;
                }
            }

            if (_autoTalkOptions.Count > 0 && _dialog.Visible && now >= _nextAutoTalkAt)
            {
                // Queued options are sent one at a time, at least 900 ms apart, only while the
                // dialog is shown.
                _nextAutoTalkAt = now + 900;
                _net?.Send(new PacketWriter(ClientOp.NpcTalk).I32(_dialog.NpcId).U8((byte)_autoTalkOptions.Dequeue()));
            }

            if (_pendingGround is var (pgx, pgy, then))
            {
                // Example: player at (10,10), tile (11,9) gives max(1,1)=1, so the callback runs
                // once the current step has ended.
                if (Math.Max(Math.Abs(pgx - me.X), Math.Abs(pgy - me.Y)) <= 1 && me.Remaining(now) <= 0)
                {
                    StopWalking();
                    _pendingGround = null;
                    then();
                }
                else if (_walkGoal == null && me.Remaining(now) <= 0)
                {
                    // The walk ended or was cancelled before reaching the tile, so the action is
                    // abandoned instead of firing later by chance.
                    _pendingGround = null;
                }
            }

            if (_pendingOpen is var (px, py))
            {
                if (Math.Max(Math.Abs(px - me.X), Math.Abs(py - me.Y)) <= 1 && me.Remaining(now) <= 0)
                {
                    StopWalking();
                    _pendingOpen = null;
                    OpenPile(px, py);
                }
                else if (_walkGoal == null && me.Remaining(now) <= 0)
                {
                    _pendingOpen = null;
                }
            }

            // Fills up to the eight neighbouring tiles with corpses and item piles, then resets
            // the counter so this runs once. Pile i holds 1+i%4 items; e.g. i=2 gives ids 7, 8, 9
            // with counts 1, 2, 3.
            if (_fakeCorpses > 0)
            {
                (int, int)[] spots = { (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (-1, -1), (1, -1), (-1, 1) };
                for (int i = 0; i < Math.Min(_fakeCorpses, spots.Length); i++)
                {
                    var p = (me.X + spots[i].Item1, me.Y + spots[i].Item2);
                    _world.Corpses[p] = new Corpse { Kind = EntityKind.Monster, Look = 0, Name = i % 2 == 0 ? "Wilk" : "Szczur", Since = Godot.Time.GetTicksMsec() };
                    _world.Ground[p] = Enumerable.Range(0, 1 + i % 4).Select(j => new ItemSlotData { Id = (ushort)(1 + (i * 3 + j) % 12), Count = (ushort)(1 + j) }).ToList();
                }
                _fakeCorpses = 0;
            }

            if (_autoPush is var (dx, dy))
            {
                // Stays pending until some other player stands adjacent, then asks the server to
                // move that player by (dx, dy).
                var other = _world.Entities.Values.FirstOrDefault(o => o.Kind == EntityKind.Player && o.Id != me.Id
                    && Math.Max(Math.Abs(o.X - me.X), Math.Abs(o.Y - me.Y)) <= 1);
                if (other != null)
                {
                    _net?.Send(new PacketWriter(ClientOp.PushPlayer).I32(other.Id).U16((ushort)(other.X + dx)).U16((ushort)(other.Y + dy)));
                    _autoPush = null;
                }
            }

            if (_autoOpenCorpse)
            {
                // Opens a window for every adjacent corpse that has ground items and for which
                // `CorpseAt` returns null. The keys are collected into a list before any window is
                // opened.
                foreach (var k in _world.Corpses.Keys.Where(k => Math.Max(Math.Abs(k.X - me.X), Math.Abs(k.Y - me.Y)) <= 1
                    && _world.Ground.ContainsKey(k) && CorpseAt(k.X, k.Y) == null).ToList())
                    ShowCorpse(k.X, k.Y);
            }

            // Windows for corpses more than one tile away are closed; the loop runs over an array
            // copy of `_corpses`.
            foreach (var p in _corpses.ToArray())
                if (Math.Max(Math.Abs(p.At.X - me.X), Math.Abs(p.At.Y - me.Y)) > 1)
                    p.Close();

            if (_pendingTalkId == 0) return;
            if (!_world.Entities.TryGetValue(_pendingTalkId, out var npcE))
            {
                _pendingTalkId = 0;
                return;
            }
            // NPC talk starts from up to 3 tiles away, unlike the one-tile range used for ground
            // and pile actions.
            if (Math.Max(Math.Abs(npcE.X - me.X), Math.Abs(npcE.Y - me.Y)) <= Rules.NpcTalkRange && me.Remaining(now) <= 0)
            {
                StopWalking();
                _net?.Send(new PacketWriter(ClientOp.NpcTalk).I32(npcE.Id).U8(0xFF));
                _pendingTalkId = 0;
            }
            else if (_walkGoal == null && me.Remaining(now) <= 0)
            {
                _pendingTalkId = 0;
            }
        }

        /// <summary>
        /// Clearing all three makes `PathDirection` return null on the next call and hides the
        /// target marker.
        /// </summary>
        private void StopWalking() { _path = null; _walkGoal = null; _renderer.WalkTarget = null; }

        /// <summary>Najkrótsza znana droga do (gx, gy): najpierw bezpośrednio, a gdy cel jest daleko i nieosiągalny — do punktu pośredniego w jego stronę.</summary>
        private List<(int X, int Y)> FindPath(Entity me, int gx, int gy)
        {
            var direct = FindPathDirect(me, gx, gy);
            int chebyshev = Math.Max(Math.Abs(gx - me.X), Math.Abs(gy - me.Y));
            // A failed direct search within 12 tiles is final; farther goals may fail only because
            // the 60-tile search box cuts them off.
            if (direct != null || chebyshev <= 12) return direct;
            // Tries waypoints on the straight line to the goal, farthest first. Example: goal 30
            // tiles east, r=40 is skipped, r=28 gives f≈0.933 and a waypoint 28 tiles east.
            foreach (int r in new[] { 40, 28, 18, 10 })
            {
                if (r >= chebyshev) continue;
                float f = (float)r / chebyshev;
                var mid = FindPathDirect(me, me.X + (int)Math.Round((gx - me.X) * f), me.Y + (int)Math.Round((gy - me.Y) * f));
                if (mid != null && mid.Count > 0) return mid;
            }
            return null;
        }

        private List<(int X, int Y)> FindPathDirect(Entity me, int gx, int gy)
        {
            var map = _world.Map;
            var defs = TileDefs.Default;
            // Players and summons are left out, so paths may go through them; every other entity
            // blocks its tile.
            var occupied = _world.Entities.Values.Where(e => e != me && e.Kind is not (EntityKind.Player or EntityKind.Pet)).Select(e => (e.X, e.Y)).ToHashSet();
            // Goal: the exact tile if walkable, otherwise any walkable neighbour (e.g. NPC on a shop counter).
            bool reachable = map.IsWalkable(gx, gy, defs) && !occupied.Contains((gx, gy));
            // Each step must stay within 60 tiles of the start on both axes.
            return Pathfinder.Find(me.X, me.Y,
                (fx, fy, x, y) => map.CanStep(fx, fy, x, y, defs) && !occupied.Contains((x, y)) && !LavaBlocked(fx, fy, x, y)
                                  && Math.Abs(x - me.X) <= 60 && Math.Abs(y - me.Y) <= 60,
                (x, y) => reachable ? x == gx && y == gy : Math.Max(Math.Abs(x - gx), Math.Abs(y - gy)) <= 1,
                30000);
        }

        /// <summary>Kierunek kroku na ścieżce do <c>_walkGoal</c>; po dojściu albo gdy drogi brak — <c>null</c>.</summary>
        private Direction? PathDirection(Entity me)
        {
            if (_walkGoal is not var (gx, gy)) return null;
            while (_path is { Count: > 0 } && _path[0] == (me.X, me.Y)) _path.RemoveAt(0);
            if (_path is { Count: 0 })
            {
                // Path used up but goal still more than one tile away: replans, up to 30 times in
                // total across calls, then gives up.
                if (Math.Max(Math.Abs(gx - me.X), Math.Abs(gy - me.Y)) > 1 && ++_pathFailures <= 30) _path = null;
                else { StopWalking(); return null; }
            }
            // Replans when there is no path or the next node is not adjacent, e.g. after the
            // server placed the player elsewhere.
            if (_path == null || Math.Max(Math.Abs(_path[0].X - me.X), Math.Abs(_path[0].Y - me.Y)) != 1)
            {
                _path = FindPath(me, gx, gy);
                if (_path == null || _path.Count == 0) { StopWalking(); return null; }
            }
            return DirectionExtensions.FromOffset(_path[0].X - me.X, _path[0].Y - me.Y);
        }

        /// <summary>Next char of the <c>--auto-walk</c> path as a numpad direction, otherwise <c>null</c>.</summary>
        private Direction? AutoWalkDirection() => _autoWalk.Length == 0 ? null : _autoWalk[0] switch
        {
            'N' => Direction.North, 'E' => Direction.East, 'S' => Direction.South, 'W' => Direction.West,
            '7' => Direction.NorthWest, '9' => Direction.NorthEast, '1' => Direction.SouthWest, _ => Direction.SouthEast
        };

        private Direction? AutoFightDirection(Entity me, double now)
        {
            // Does nothing while a scripted walk is running.
            if (!_autoFight || _autoWalk.Length > 0) return null;
            // One spell per cooldown — also while walking up.
            if (_autoCast != null && _world.TargetId != 0 && now >= _nextAutoCastAt)
            {
                // Casts at most once every 2.5 s while a target is set, even if the player is
                // still walking up.
                _nextAutoCastAt = now + 2500;
                _net?.Send(new PacketWriter(ClientOp.Say).Str(_autoCast));
            }
            if (!_world.Entities.TryGetValue(_world.TargetId, out var target))
            {
                // With no visible target, checks every 500 ms for the nearest monster by Manhattan
                // distance and attacks it only if that distance is under 25.
                if (now >= _nextAutoFightAt)
                {
                    _nextAutoFightAt = now + 500;
                    // Only monsters on my floor — others can't be reached.
                    var m = _world.Entities.Values
                            .Where(e => e.Kind == EntityKind.Monster && _world.OnMyFloor(e))
                            .OrderBy(e => Math.Abs(e.X - me.X) + Math.Abs(e.Y - me.Y)).FirstOrDefault();
                    if (m != null && Math.Abs(m.X - me.X) + Math.Abs(m.Y - me.Y) < 25) Attack(m.Id);
                }
                return null;
            }
            var map = _world.Map;
            var wpn = GameData.Default.Item(_world.Equipment[(int)EquipSlot.Weapon].Id);
            // Attack range: wands reach at least 4, ranged weapons use their range, anything else
            // is melee 1. Example: a wand with range 2 gives 4.
            int reach = wpn != null && wpn.IsWand ? Math.Max(wpn.Range, Rules.WandRange) : wpn != null && wpn.IsRanged ? wpn.Range : 1;
            // Stands still only when in range and on the same elevation; otherwise it closes in.
            if (Math.Max(Math.Abs(target.X - me.X), Math.Abs(target.Y - me.Y)) <= reach
                && (map == null || map.ElevationAt(me.X, me.Y) == map.ElevationAt(target.X, target.Y))) return null;
            return FirstStepTowards(me, target);
        }

        private void StartFollowPlayer(int id, string name)
        {
            // Ignores id 0 and the player's own id. The current click-walk is cleared so it does
            // not compete with following.
            if (id == 0 || id == _world.MyId) return;
            _followPlayerId = id;
            _renderer.FollowId = id;
            StopWalking();
            AddChatLine(ChatChannel.System, "", $"Śledzisz: {name}. Ruch, klik na mapie albo Esc przerywa.");
        }

        private void StopFollowPlayer(string why = null)
        {
            if (_followPlayerId == 0) return;
            _followPlayerId = 0;
            _renderer.FollowId = 0;
            if (why != null) AddChatLine(ChatChannel.System, "", why);
        }

        private Direction? FollowPlayerDirection(Entity me)
        {
            if (_followPlayerId == 0) return null;
            // Following stops with a chat notice once the followed player is no longer in the
            // entity list.
            if (!_world.Entities.TryGetValue(_followPlayerId, out var t)) { StopFollowPlayer("Śledzony gracz zniknął z widoku."); return null; }
            if (Math.Max(Math.Abs(t.X - me.X), Math.Abs(t.Y - me.Y)) <= 1 && _world.OnMyFloor(t)) return null;
            return FirstStepTowards(me, t);
        }

        private Direction? FollowDirection(Entity me)
        {
            if (!_follow || !_world.Entities.TryGetValue(_world.TargetId, out var target) || !_world.OnMyFloor(target)) return null;
            var wpn = GameData.Default.Item(_world.Equipment[(int)EquipSlot.Weapon].Id);
            // Keeps one tile inside attack range, never less than 1. Example: ranged weapon with
            // range 5 keeps 4; wand with range 2 keeps max(2,4)-1=3.
            int keep = wpn != null && wpn.IsWand ? Math.Max(1, Math.Max(wpn.Range, Rules.WandRange) - 1) : wpn != null && wpn.IsRanged ? Math.Max(1, wpn.Range - 1) : 1;
            if (Math.Max(Math.Abs(target.X - me.X), Math.Abs(target.Y - me.Y)) <= keep) return null;
            return FirstStepTowards(me, target);
        }

        private bool LavaBlocked(int fx, int fy, int x, int y)
        {
            // Without an active immunity I avoid entering lava, unless I step OUT of lava onto something else (escape).
            var map = _world.Map;
            var defs = TileDefs.Default;
            // Only a step from a non-hazard tile onto a hazard tile is checked, so moving within
            // or out of lava is always allowed.
            if (!defs.IsHazard(map.GroundAt(x, y)) || defs.IsHazard(map.GroundAt(fx, fy))) return false;
            // Blocked unless some Immunity condition ends later than the current tick count in
            // milliseconds.
            return !_world.Conditions.Any(c => c.Type == ConditionType.Immunity && c.EndsAt > Godot.Time.GetTicksMsec());
        }

        /// <summary>Krok (kierunek) w stronę <paramref name="target"/> po tych samych zasadach ruchu, co gracz; omija zajęte pola. <c>null</c>, gdy nie ma mapy ani drogi albo jest już obok celu.</summary>
        private Direction? FirstStepTowards(Entity me, Entity target)
        {
            var map = _world.Map;
            if (map == null) return null;
            var defs = TileDefs.Default;
            var occupied = _world.Entities.Values.Where(e => e != me && e.Kind is not (EntityKind.Player or EntityKind.Pet)).Select(e => (e.X, e.Y)).ToHashSet();
            // Unlike `FindPathDirect`, there is no 60-tile box. Arrival means any tile next to the
            // target at the target's elevation.
            var path = Pathfinder.Find(me.X, me.Y, (fx, fy, x, y) => map.CanStep(fx, fy, x, y, defs) && !occupied.Contains((x, y)) && !LavaBlocked(fx, fy, x, y),
                (x, y) => Math.Max(Math.Abs(target.X - x), Math.Abs(target.Y - y)) <= 1 && map.ElevationAt(x, y) == map.ElevationAt(target.X, target.Y),
                4000);
            if (path == null || path.Count == 0) return null;
            // Only the first step is used; the search runs again on every call, so it follows a
            // moving target.
            return DirectionExtensions.FromOffset(path[0].x - me.X, path[0].y - me.Y);
        }

        /// <summary>Kolejkuje symulowane przeciągnięcie myszą między dwoma slotami.</summary>
        private void QueueFakeDrag((int from, int to) drag)
        {
            // Maps viewport coordinates to screen coordinates for the injected events.
            Godot.Vector2 Screen(Godot.Vector2 v) => GetViewport().GetScreenTransform() * v;
            Godot.Vector2 from, to;
            // Negative indices are ground tiles next to the player; a slot that cannot be found cancels the drag
            // before any event is queued.
            if (drag.from < 0) from = GroundScreenPos(drag.from);
            else if (FindItemSlot(_hud, drag.from) is { } fs) from = fs.GetGlobalRect().GetCenter(); else return;
            if (drag.to < 0) to = GroundScreenPos(drag.to);
            else if (FindItemSlot(_hud, drag.to) is { } ts) to = ts.GetGlobalRect().GetCenter(); else return;
            _fakeInput.Enqueue(new InputEventMouseMotion { Position = Screen(from), GlobalPosition = Screen(from) });
            _fakeInput.Enqueue(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true, Position = Screen(from), GlobalPosition = Screen(from) });
            // Six motion events with the left button held move the cursor from 1/6 to the full
            // distance, then the release lands on the target.
            for (int i = 1; i <= 6; i++)
            {
                var m = Screen(from.Lerp(to, i / 6f));
                _fakeInput.Enqueue(new InputEventMouseMotion { Position = m, GlobalPosition = m, ButtonMask = MouseButtonMask.Left, Relative = new Godot.Vector2(8, 8) });
            }
            _fakeInput.Enqueue(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false, Position = Screen(to), GlobalPosition = Screen(to) });
        }

        public override void _ExitTree()
        {
            // The minimap is saved with force before the network connection is disposed.
            _minimap?.Save(force: true);
            _net?.Dispose();
        }

        private Godot.Vector2 TilePosLifted(int x, int y, double now)
        {
            foreach (var e in _world.Entities.Values)
                if (e.X == x && e.Y == y) return e.PixelPos(now);
            // With no entity there, uses 32-pixel tiles plus the lift for the tile's elevation (0
            // when there is no map).
            return new Godot.Vector2(x, y) * Entity.TileSize + Entity.Lift(_world.Map?.ElevationAt(x, y) ?? 0);
        }
    }
}
