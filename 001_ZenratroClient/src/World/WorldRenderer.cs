/*
 * Draws one map tile's contents and the mountain rows of the scene, and records the lights it
 * emits into Lights. DrawObject sends each object to the drawer for its kind: walls with their
 * trophies, fences, hedges, rocks, tomb gates, big props, counters, animated fires and plain
 * sprites. Rock heights come from RockHeight, which is cached per tile. DrawMountainRow and
 * DrawMountainTop use those heights to stack cliff faces and rounded tops level by level. Cave
 * mouths are left out of the object pass and drawn by DrawCaveMouths. LoadInterior must run first,
 * because it resolves the object ids and big-prop atlas rows that the drawers compare against.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Zenratro.Shared;
using Zenratro.Shared.World;

namespace Zenratro.Client.World;

public partial class WorldRenderer : Node2D {
	/// <summary>
	/// Built once on first use, from the ids of the listed plant names; a name with no definition
	/// resolves to 0 and is filtered out. Only these objects cast a shadow in DrawObject.
	/// </summary>
	HashSet<ushort> _tallPlants => _tallPlantsSet ??= new HashSet<ushort>(
		new[] { "tree", "pine", "swamp_tree", "snow_pine", "palm", "elf_tree", "cactus" }
			.Select(n => TileDefs.Default.Objects.Values.FirstOrDefault(t => t.Name == n)?.Id ?? 0).Where(id => id != 0));
	// Wejście do groty: schodki w górę przylegające do skały albo do wnęki w skale.
	bool IsCaveMouth(WorldMap map, int x, int y) {
		// Only stairs-up tiles qualify, and only when cliff textures are loaded. IsRockNotch never
		// calls back here, so the two checks cannot recurse.
		if (map.ObjectAt(x, y) != _stairsUp || _cliffs == null) return false;
		foreach (var (dx, dy) in Sides)
			if ((IsBlock(map, x + dx, y + dy, out int k) && k is 1 or 2 or 10) || IsRockNotch(map, x + dx, y + dy))
				return true;
		return false;
	}
	// Pusty kafel otoczony skałą z co najmniej trzech stron, obok schodków w górę.
	bool IsRockNotch(WorldMap map, int x, int y) {
		// With four sides, three rock sides and a stairs neighbour on a non-rock side means
		// exactly one stairs side. For example, rock to the west, north and east with stairs to
		// the south counts as a notch.
		if (map.ObjectAt(x, y) != 0 || map.ElevationAt(x, y) != 0) return false;
		int rock = 0;
		bool stairs = false;
		foreach (var (dx, dy) in Sides) {
			if (IsBlock(map, x + dx, y + dy, out int k) && k is 1 or 2 or 10) rock++;
			else if (map.ObjectAt(x + dx, y + dy) == _stairsUp) stairs = true;
		}
		return stairs && rock >= 3;
	}
	bool IsMountain(WorldMap map, int x, int y, out int kind) {
		// A block of a non-mountain kind returns false here without the cave checks; cave mouths
		// and notches count as kind 1.
		if (IsBlock(map, x, y, out kind)) return kind is 1 or 2 or 10;
		if (IsCaveMouth(map, x, y) || IsRockNotch(map, x, y)) { kind = 1; return true; }
		return false;
	}
	int RockHeight(WorldMap map, int x, int y) {
		// Cave mouths and notches are one tile tall. They are checked before the cache and are
		// never stored in it.
		if (IsCaveMouth(map, x, y) || IsRockNotch(map, x, y)) return T;
		if (!IsBlock(map, x, y, out int kind) || kind is 0 or 3) return 0;
		if (kind == KSandstone && _tombWalls != null) return T;
		ushort o = map.ObjectAt(x, y);
		// The cached entry also keeps the tile's object id, so replacing the object at a tile
		// makes the stored height stale and forces a recompute.
		if (_rockH.TryGetValue((x, y), out var cached) && cached.Obj == o) return cached.Height;
		int height;
		if ((kind is 1 or 2 or 10) && _cliffs != null) {
			int level = RawMountainLevel(map, x, y);
			if (level > 1) {
				int same = 0;
				foreach (var (dx, dy) in Sides)
					if (RawMountainLevel(map, x + dx, y + dy) >= level) same++;
				// For example, a level-3 tile with only one side at level 3 or more is drawn at
				// 2*T.
				if (same < 2) level--;     // samotny występ nie dostaje pełnej wysokości
			}
			height = level * T;
		} else {
			int steps = 1;
			// The loop runs only for r = 1. If the whole 3x3 square is solid non-0/3 blocks, the
			// tile gets two steps; otherwise it gets one.
			for (int r = 1; r < 2; r++) {
				bool full = true;
				for (int dy = -r; dy <= r && full; dy++)
					for (int dx = -r; dx <= r && full; dx++)
						if (!IsBlock(map, x + dx, y + dy, out int k) || k is 0 or 3) full = false;
				if (!full) break;
				steps++;
			}
			height = steps * TerraceH;
		}
		_rockH[(x, y)] = (o, height);
		return height;
	}
	static int JoinedCol(WorldMap map, int x, int y, ushort o) {
		// Result 0 means no matching neighbour, 1 only east, 2 both sides, 3 only west. DrawObject
		// uses it as the pew sprite column.
		bool west = map.ObjectAt(x - 1, y) == o, east = map.ObjectAt(x + 1, y) == o;
		if (!west) return east ? 1 : 0;
		return east ? 2 : 3;
	}
	bool IsFlat(ushort o) => o != 0 && _flat.Contains(o);
	void DrawObjectSprite(int x, int y, ushort o, Color tint) {
		// The target is a 2T square placed with fixed pixel offsets from the tile's top-left
		// corner; the same placement is used by the generic object path and the cave-mouth path.
		Rect2 target = new Rect2(x * T - 16, y * T + T - 64, T * 2, T * 2);
		DrawTextureRectRegion(_objects, target, ObjSrc(o, Variant(x, y)), tint);
	}
	// Czy ściana zasłania kogoś z obserwowanych (stojącego za nią).
	bool WallCoversWatched(int x, int y) {
		// The loop does not stop at the first match, so every watched entity this wall hides is
		// added to _covered. Counted walls lie after the entity in row order, up to 3 rows below.
		// For example, an entity at (5,10) and a wall at (4,11) qualify if the rectangles overlap.
		Rect2 wall = new Rect2(x * T - 20f, y * T - 40, 52, 72);
		bool covers = false;
		foreach ((Entity e, Rect2 r) in _watched) {
			if ((y > e.Y || y == e.Y && x > e.X) && y <= e.Y + 3 && wall.Intersects(r.Grow(-3))) {
				_covered.Add(e);
				covers = true;
			}
		}
		return covers;
	}
	void DrawObject(WorldMap map, int x, int y, ushort o, Rect2 meRect, int meTileY) {
		// The order of the checks below matters: each branch returns, so thin walls and special
		// ids never reach the big-prop, counter or generic sprite paths.
		if (IsFlat(o)) return;

		// ─── Ściana — jeden kafel, swój byt, adaptacja do sąsiadów na renderze ───
		if (IsThinWall(map, x, y)) {
			// _wallTint is set only around DrawThinWall and reset right after, so later draws are
			// not faded.
			_wallTint = WallCoversWatched(x, y) ? new Color(1, 1, 1, 0.45f) : Colors.White;
			DrawThinWall(map, x, y, o);
			_wallTint = Colors.White;
			TileDefs defs = TileDefs.Default;
			if (defs.IsMount(o)) DrawMount(map, x, y, o);       // włócznia/łuk/szyld: na grani
			else if (defs.IsEdgeFurniture(o)) {                 // buty: na ziemi PRZED ścianą
				NoteLight(x, y, o);
				DrawFurniture(map, x, y, o);
			}
			return;
		}
		if (o == _fence) { DrawFence(map, x, y); return; }
		// When the three hedge textures are not loaded, hedges fall through to the generic sprite
		// path.
		if (o == _hedgeId && _hedgeTex.Length == 3) { DrawHedge(map, x, y); return; }
		if (o == _rockStairs) { DrawRamp(map, x, y); return; }
		if (o == _pierLadder) { DrawPierLadder(map, x, y); return; }
		if (o == _mastBig || o == _mastFore) { DrawMast(x, y, o); return; }
		if (IsBlock(map, x, y, out int kind)) { DrawRock(map, x, y, kind); return; }
		// Brama grobowca.
		if (IsTombGate(map, x, y)) {
			// The tomb gate's source column is 48 when closed and 49 otherwise, in the _tombWalls
			// strip.
			DrawTextureRectRegion(_tombWalls, new Rect2(new Vector2(x * T - 40, y * T - 56), new Vector2(CliffW, 112)),
				new Rect2((o == _gateClosed ? 48 : 49) * CliffW, 0, CliffW, 112),
				WallCoversWatched(x, y) ? new Color(1, 1, 1, 0.55f) : Colors.White);
			return;
		}

		TileDef def = TileDefs.Default.Object(o);
		// The blocker draws nothing; it is checked only after the tile definition lookup.
		if (o == _blocker) return;
		int[] big = def?.Big;
		if (big != null && big.Length == 2) { DrawBig(x, y, o, big, meRect, meTileY); return; }
		if (def?.Counter != null) { DrawCounter(map, x, y, o); return; }
		// Lamps lift their glow 30 px and other objects 10 px. This runs before the cave-mouth
		// skip, so a lit stairs tile still registers its light.
		NoteLight(x, y, o, o == _lanternPost || o == _elfLamp || o == _streetLamp || o == _stoneLamp ? 30 : 10);
		Rect2 target = new Rect2(x * T - 16, y * T + T - 64, T * 2, T * 2);
		// Przezroczystość, gdy gracz stoi za obiektem.
		Color tint = y <= meTileY || !target.Grow(-10).Intersects(meRect) ? Colors.White : new Color(1, 1, 1, 0.5f);
		// DrawCaveMouths draws these tiles instead.
		if (o == _stairsUp && IsCaveMouth(map, x, y)) return;      // dziura w stoku = schodki W GÓRĘ → grota
		int variant = o == _stairsUp ? StairsUpDir(map, x, y) : o == _pewId ? JoinedCol(map, x, y, o) : Variant(x, y);
		Rect2 src = ObjSrc(o, variant);
		// Cień rzutowany: TYLKO wysokie roślinki — niskie/płaskie/skały i budowle nie.
		// Tylko na poziomie gruntu (pływające na platformach nie rzucają cienia).
		if (_tallPlants.Contains(o) && map.ElevationAt(x, y) == 0)
			DrawCastShadow(_objects, src, target.Position, T * 2, T * 2 - 4, 0.9f);
		// Obiekt animowany (ogień) — atlas rows po klatkach z czasem; fallback statyczny.
		if (_animObjects != null && _anim.TryGetValue(o, out AnimObj a)) {
			// Adding Variant*3 shifts the phase per tile so neighbouring fires are out of step.
			// For example, Ms=100, Frames=4, 1050 ms and variant 1 give (10+3)%4 = frame 1. The
			// cast shadow above still uses the static source rectangle.
			int fr = (int)((Time.GetTicksMsec() / (ulong)a.Ms + (ulong)Variant(x, y) * 3) % (ulong)a.Frames);
			DrawTextureRectRegion(_animObjects, target, new Rect2(fr * T * 2, a.Row * T * 2, T * 2, T * 2), tint);
			return;
		}
		DrawTextureRectRegion(_objects, target, src, tint);
	}
	// Schodki w górę zwrócone ku skale albo wyższemu terenowi.
	int StairsUpDir(WorldMap map, int x, int y) {
		int elev = map.ElevationAt(x, y);
		// Sides are tried in the order 0, 1, 3, 2. The first side that has a block or higher
		// ground wins, and its index becomes the sprite variant; with no such side the result is
		// 0.
		foreach (int d in new[] { 0, 1, 3, 2 }) {
			int nx = x + Sides[d].dx, ny = y + Sides[d].dy;
			if (IsBlock(map, nx, ny, out _) || map.ElevationAt(nx, ny) > elev) return d;
		}
		return 0;
	}
	void LoadInterior() {
		TileDefs d = TileDefs.Default;
		// Each missing name leaves its id at 0, and the comparisons in DrawObject then match empty
		// tiles only where 0 is passed.
		_blocker = d.Objects.Values.FirstOrDefault(t => t.Name == "blocker")?.Id ?? 0;
		_lanternPost = d.Objects.Values.FirstOrDefault(t => t.Name == "lantern_post")?.Id ?? 0;
		_streetLamp = d.Objects.Values.FirstOrDefault(t => t.Name == "street_lamp")?.Id ?? 0;
		_stoneLamp = d.Objects.Values.FirstOrDefault(t => t.Name == "stone_lamp")?.Id ?? 0;
		_elfLamp = d.Objects.Values.FirstOrDefault(t => t.Name == "elf_lamp")?.Id ?? 0;
		_elfFloor = d.Ground.Values.FirstOrDefault(t => t.Name == "elf_floor")?.Id ?? 0;
		foreach (string name in new[] { "sewer_grate", "stairs_down", "pressure_plate", "trap_plate",
									  "bearskin_rug", "mushroom_ring", "ship_hatch", "pirate_portal", "mine_rails" }) {
			TileDef flat = d.Objects.Values.FirstOrDefault(t => t.Name == name);
			if (flat != null) _flat.Add(flat.Id);
		}
		int row = 0;
		// Rows are handed out in ascending id order, so the bigobjects atlas must list big props
		// by id. A new big prop with a lower id moves every later row.
		foreach (TileDef t in d.Objects.Values.OrderBy(t => t.Id))
			if (t.Big != null) _bigRow[t.Id] = row++;
		_bigObjects = GD.Load<Texture2D>("res://assets/bigobjects.png");
	}
	// Źródło światła: rejestruje plamę i rysuje pulsującą poświatę.
	void NoteLight(int x, int y, ushort o, float lift = 10f) {
		TileDef t = TileDefs.Default.Object(o);
		if (t == null || t.Light <= 0f) return;
		Vector2 c = new Vector2(x * T + 16, y * T + 16 - lift);
		float r = t.Light * T;
		Lights.Add((c, r));
		double tm = Time.GetTicksMsec() / 1000.0;
		// Each sine factor lies in [-1,1], so the pulse stays between 0.7 and 1.0. The four
		// circles, at 0.25, 0.42, 0.59 and 0.76 of r, stack their low alpha toward the centre.
		float pulse = 0.85f + 0.15f * (float)Math.Sin(tm * 7.3 + x * 1.7 + y) * (float)Math.Sin(tm * 3.1 + y);
		for (int i = 0; i < 4; i++)
			DrawCircle(c, r * (0.25f + i * 0.17f) * pulse, new Color(1f, 0.72f, 0.35f, 0.035f));
	}
	// Pochodnia na ścianie: uchwyt, migoczący płomień i plama światła.
	void DrawWallTorch(int x, int y) {
		float cx = x * T + 6, tip = y * T + 12;
		double tm = Time.GetTicksMsec() / 1000.0;
		// Same pulse shape as NoteLight, with different rates, so torches and other lights do not
		// flicker together.
		float flick = 0.85f + 0.15f * (float)Math.Sin(tm * 8.1 + x * 1.3 + y) * (float)Math.Sin(tm * 3.7 + x);
		Color dark = new Color(0.16f, 0.11f, 0.07f);
		DrawRect(new Rect2(cx - 3, tip + 6, 6, 2), dark);
		DrawRect(new Rect2(cx - 1, tip, 2, 7), new Color(0.42f, 0.27f, 0.13f));
		DrawRect(new Rect2(cx - 2, tip - 1, 4, 2), dark);
		float fl = 6f * flick;
		DrawColoredPolygon(new[] { new Vector2(cx - 2.5f, tip - 1), new Vector2(cx + 2.5f, tip - 1),
			new Vector2(cx + 0.5f * (flick - 0.9f) * 10, tip - 1 - fl) }, new Color(1f, 0.55f, 0.15f));
		DrawColoredPolygon(new[] { new Vector2(cx - 1.2f, tip - 1), new Vector2(cx + 1.2f, tip - 1),
			new Vector2(cx, tip - 1 - fl * 0.6f) }, new Color(1f, 0.9f, 0.5f));
		// poświata płomienia
		Vector2 c = new Vector2(cx, tip - 3);
		// The radius is fixed at 128 px whatever the torch's tile definition says. The light is
		// registered 14 px below the glow centre.
		float r = 4f * 2.0f * 16f;
		Lights.Add((c + new Vector2(0, 14), r));
		for (int i = 0; i < 4; i++)
			DrawCircle(c, r * (0.12f + i * 0.12f) * flick, new Color(1f, 0.72f, 0.35f, 0.030f));
	}
	void DrawMount(WorldMap map, int x, int y, ushort o) {
		// Trofea na ścianie: na ścianie zachodniej w perspektywie, na północnej prosto.
		bool wall = IsIndoor(map.GroundAt(x, y + 1)) && !IsIndoor(map.GroundAt(x, y - 1));     // sciana na NORTH
		if (IsIndoor(map.GroundAt(x + 1, y)) && !IsIndoor(map.GroundAt(x - 1, y)) && !wall) {  // sciana WEST
			float px = x * T + 8, wy = y * T + T / 2, t = 13, r = 8, wpx = 36;
			var src = ObjSrc(o, Variant(x, y));
			Texture2D atl = _objects; float aw = atl.GetWidth(), ah = atl.GetHeight();
			// Normalised UVs of the sprite's atlas region, mapped onto a quad whose corners are
			// raised by Up at two heights. This gives the trophy a side-on look.
			float u0 = src.Position.X / aw, u1 = src.End.X / aw, v0 = src.Position.Y / ah, v1 = src.End.Y / ah;
			Vector2[] poly = { new Vector2(px, wy - t) + Up(wpx), new Vector2(px, wy + t) + Up(wpx),
				new Vector2(px, wy + t) + Up(r), new Vector2(px, wy - t) + Up(r) };
			Vector2[] uvs = { new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1) };
			Color c = new Color(0.86f, 0.84f, 0.82f);
			DrawPolygon(poly, new[] { c, c, c, c }, uvs, atl);
			NoteLight(x, y, o, 24);
			return;
		}
		Vector2 pos; float size;
		// When neither wall orientation holds, nothing is drawn and no light is registered.
		if (wall) { pos = new Vector2(x * T + T / 2f, y * T + 8) + Up(24); size = T + 2; }   // wyżej, mniejszy
		else return;
		DrawTextureRectRegion(_objects, new Rect2(pos.X - size / 2, pos.Y - size * 0.75f, size, size),
			ObjSrc(o, Variant(x, y)));
		NoteLight(x, y, o, 24);
	}
	void DrawCounter(WorldMap map, int x, int y, ushort o) {
		TileDefs defs = TileDefs.Default;
		bool Counter(int nx, int ny) => defs.Object(map.ObjectAt(nx, ny))?.Counter != null;
		bool WestC = Counter(x - 1, y), EastC = Counter(x + 1, y), NorthC = Counter(x, y - 1), SouthC = Counter(x, y + 1);
		float bx0 = x * T, by0 = y * T;
		// Edges with no counter beside them are inset by 3 px west and east, 7 px north and 5 px
		// south, so adjoining counters join into one slab.
		float rx0 = WestC ? bx0 : bx0 + 3, rx1 = EastC ? bx0 + T : bx0 + T - 3;
		float ry0 = NorthC ? by0 : by0 + 7, ry1 = SouthC ? by0 + T : by0 + T - 5;
		bool sand = map.GroundAt(x, y) == defs.GroundId("desert_floor");
		// Counters on desert floor use the sandstone block textures; all others use texture set 9.
		Texture2D[] blk = _blockTex[sand ? KSandstone : 9];
		Rect2 ct = new Rect2(rx0, ry0, rx1 - rx0, ry1 - ry0);
		if (!SouthC) DrawShadow(new Rect2(rx0, ry1, rx1 - rx0, 5), down: true);   // góra liczy się od krawędzi ct
		DrawPrism(ct, RoundR, SouthC ? CounterH : 0, EastC ? CounterH : 0,
			blk[0], blk[1], blk[2], Colors.White, new Color(0.85f, 0.8f, 0.75f));
		// Cień na górze krawędzi blatu.
		DrawRect(new Rect2(ct.Position + Up(RoundR), new Vector2(ct.Size.X, 2)), new Color(0, 0, 0, 0.18f));
		// Przedmiot na samej górze, wyśrodkowany.
		Vector2 piece = new Vector2(bx0 + T / 2f, by0 + 16 + 4) + Up(RoundR);
		// The item is centred on the tile's middle and raised by RoundR to sit on the counter top.
		DrawTextureRectRegion(_objects, new Rect2(piece.X - 32, piece.Y - T * 2 + 2, T * 2, T * 2),
			ObjSrc(o, Variant(x, y)));
		NoteLight(x, y, o, 22);
	}
	void DrawBig(int x, int y, ushort o, int[] big, Rect2 meRect, int meTileY) {
		if (!_bigRow.TryGetValue(o, out int row)) return;
		// Integer and float halves differ only for odd widths. Width 3 gives x - 1 + 1.5, the
		// centre of tile x; width 2 gives x, its left edge. Only big[0] affects placement.
		float left = x - big[0] / 2 + big[0] / 2f, cx = left * T;
		// The 4T square sprite sits with its bottom on the bottom edge of the anchor row.
		float bot = (y + 1) * T;               // baza u spodu — NIE wnętrze buildingu
		Rect2 rect = new Rect2(cx - T * 2, bot - T * 4, T * 4, T * 4);
		Color tint = y <= meTileY || !rect.Grow(-24).Intersects(meRect) ? Colors.White : new Color(1, 1, 1, 0.5f);
		DrawTextureRectRegion(_bigObjects, rect, new Rect2(0, row * T * 4, T * 4, T * 4), tint);
		TileDef t = TileDefs.Default.Object(o);
		// Unlike NoteLight, the glow here has no pulse; it is centred 32 px above the base.
		if (t != null && t.Light > 0) {   // wielokafelkowe źródło — j.w.
			Vector2 c = new Vector2(cx, bot - 32);
			Lights.Add((c, t.Light * T));
			for (int i = 0; i < 4; i++)
				DrawCircle(c, t.Light * T * (0.25f + i * 0.17f), new Color(1f, 0.72f, 0.35f, 0.03f));
		}
	}
	float BuildingDistance(Building b, double now) {
		// Odległość (w kaflach) środka gracza od prostokąta budynku.
		Entity me = World.Me;
		if (me == null) return 99;
		// Pixel bounds include the last tile, hence the +1 on X1 and Y1.
		float x0 = b.X0 * T, x1 = (b.X1 + 1) * T, y0 = b.Y0 * T, y1 = (b.Y1 + 1) * T;
		Vector2 mc = me.PixelPos(now) + new Vector2(T / 2f, T / 2f);
		float dx = Math.Max(0, Math.Max(x0 - mc.X, mc.X - x1)), dy = Math.Max(0, Math.Max(y0 - mc.Y, mc.Y - y1));
		// This is a Chebyshev distance in tiles and is 0 inside the building. For example, tiles
		// 2..4 span 2T..5T, so a player centre at 7T is 2 tiles away.
		return Math.Max(dx, dy) / T;
	}
	float WallHeightAt(int x, int y) => 40f;
	void DrawFurniture(WorldMap map, int x, int y, ushort o) {
		float px = FurnitureShift(x, y);
		DrawTextureRectRegion(_objects, new Rect2(x * T - 16 + px, y * T + T - 64, T * 2, T * 2), ObjSrc(o, Variant(x, y)));
	}
	float FurnitureShift(int x, int y) {
		WorldMap m = World.Map;
		// The east side is checked first, so a room one tile wide gets -12. This reads World.Map
		// rather than a passed-in map.
		return !IsIndoor(m.GroundAt(x + 1, y)) ? -12     // ściana EAST → przy ścianie
			: !IsIndoor(m.GroundAt(x - 1, y)) ? 8         // ściana WEST → przy ścianie
			: 0;
	}
	void DrawMountainRow(WorldMap map, int y, int x0, int x1, Func<int, int, bool> Visible) {
		if (_cliffs == null) return;

		// Najpierw cienie u podnóża, potem poziom po poziomie: zbocza danego poziomu,
		// a zaraz po nich szczyty, które na tym poziomie się kończą.
		int step = T, maxTerrace = 0;
		// Only visible rocks at ground elevation take part. The south shadow is capped at 16 px
		// and the east shadow at 12 px; for example, h=20 gives a south shadow min(12,16) = 12.
		for (int x = x0; x <= x1; x++) if (IsMountain(map, x, y, out _) && Visible(x, y) && map.ElevationAt(x, y) == 0) {
			int h = RockHeight(map, x, y), s = RockHeight(map, x, y + 1), e = RockHeight(map, x + 1, y);
			if (s == 0) DrawShadow(new Rect2(x * T, (y + 1) * T, T, Math.Min(h * 0.6f, 16f)), down: true);
			if (e == 0) DrawShadow(new Rect2((x + 1) * T, y * T, Math.Min(h * 0.4f, 12f), T), down: false);
			// The tallest rock in the row sets how many level passes follow.
			maxTerrace = Math.Max(maxTerrace, h / step);
		}
		// Zejście KAŻDEGO poziomu: wariant zależy od nie-równego sąsiada.
		for (int h = 0; h < maxTerrace; h++) {
			for (int x = x0; x <= x1; x++) if (IsMountain(map, x, y, out int kind) && Visible(x, y) && map.ElevationAt(x, y) == 0) {
				int rh = RockHeight(map, x, y);
				int rk = rh / step;
				// Rocks only add faces for the levels below their own height.
				if (h >= rk) continue;
				bool mt = kind == 10;      // kind 10: osobny zestaw zboczy
				int RH(int nx, int ny) => RockHeight(map, nx, ny);
				int S = RH(x, y + 1), E = RH(x + 1, y), N = RH(x, y - 1), W = RH(x - 1, y);
				// East faces use variant columns from 4 and south faces from 0. A face is drawn
				// wherever the neighbour does not reach past level h.
				if (E / step <= h) DrawCliffCell(x, y, h, mt, 4 + CliffVariant(x, y, h + 4));
				if (S / step <= h) DrawCliffCell(x, y, h, mt, CliffVariant(x, y, h + 13));
				// Krawędzie szczytu (landWN, landWE) — tylko na najwyższym poziomie.
				bool alone = rh == step && N == 0 && W == 0 && S == 0 && E == 0;   // osobny słupek → bez krawędzi
				// Bez krawędzi obok wejścia do groty.
				bool caveNear = IsCaveMouth(map, x - 1, y - 1) || IsCaveMouth(map, x, y - 1) || IsCaveMouth(map, x - 1, y);
				if (h == rk - 1 && !alone && !caveNear) {
					if (N < rh) DrawCliffCellAt(x, y, rh, mt, 16 + CliffVariant(x, y, 5));      // landWN
					if (W < rh) DrawCliffCellAt(x, y, rh, mt, 20 + CliffVariant(x, y, 6));      // landWE
				}
			}
			// Tops are drawn right after the level they end on, so faces of higher levels overlap
			// them. Only heights that are exact multiples of step get a top here.
			for (int x = x0; x <= x1; x++) if (IsMountain(map, x, y, out int kind) && Visible(x, y) && map.ElevationAt(x, y) == 0 && RockHeight(map, x, y) == (h + 1) * step)
				DrawMountainTop(map, x, y, kind);
		}
	}
	void DrawCaveMouths(WorldMap map, int y, int x0, int x1, Func<int, int, bool> Visible) {
		// With no cave-mouth sprite defined, cave stairs stay undrawn, because DrawObject skips
		// them.
		if (_caveMouth == 0) return;
		for (int x = x0; x <= x1; x++) {
			if (!Visible(x, y) || !IsCaveMouth(map, x, y)) continue;
			DrawTextureRectRegion(_objects, new Rect2(x * T - 16, y * T + T - 64, T * 2, T * 2),
				ObjSrc(_caveMouth, Variant(x, y)));
		}
	}
	void DrawMountainTop(WorldMap map, int x, int y, int kind) {
		int h = RockHeight(map, x, y);
		int S = RockHeight(map, x, y + 1), e = RockHeight(map, x + 1, y);
		bool mt = kind == 10;
		int N = RockHeight(map, x, y - 1), W = RockHeight(map, x - 1, y);
		Texture2D[] arr = _blockTex[kind];
		// The isolated pillar is offset with Up directly and returns before the transform is set
		// below.
		if (h == T && N == 0 && W == 0 && S == 0 && e == 0) {   // osobny słupek: płaski kafel + landNWE(9)
			DrawTextureRect(arr[0], new Rect2(new Vector2(x * T, y * T) + Up(h), new Vector2(T, T)), false);
			DrawCliffCellAt(x, y, h, mt, 36 + CliffVariant(x, y, 9));   // landNWE — JAWNIE tile 9
			return;
		}
		// Obcięcie rogów, przy których oba sąsiednie boki są niższe.
		Span<bool> clip = stackalloc bool[4];
		bool any = false;
		for (int j = 0; j < 4; j++) {
			var (dx1, dy1) = Sides[j];
			var (dx2, dy2) = Sides[(j + 1) % 4];
			// Corner j lies between Sides[j] and Sides[j+1]. It is cut only when both of those
			// sides are lower than this tile.
			clip[j] = RockHeight(map, x + dx1, y + dy1) < h && RockHeight(map, x + dx2, y + dy2) < h;
			any |= clip[j];
		}
		// Kind 2 and tiles on rock floor are darkened to 0.52, except in the one named area.
		float shade = World?.CurrentArea?.Name != "Okolice Garum"
			&& (kind == 2 || map.GroundAt(x, y) == _rockFloorId) ? 0.52f : 1f;
		Color modl = new Color(shade, shade, shade);
		// Everything until the reset is lifted by the rock height. The reset at the end must stay,
		// or later draws would be offset.
		DrawSetTransform(Up(h));
		if (!any) {
			DrawTextureRect(arr[0], new Rect2(x * T, y * T, T, T), false, modl);
			if (_cliffEdge != 0)        // brzeg szczytu
				DrawEdgePieces(new Rect2(x * T, y * T, T, T), x, y, _cliffEdge,
					(nx, ny) => RockHeight(map, nx, ny) < h);
		} else {
			// Zaokrąglony kształt tylko od strony odkrytych rogów.
			Vector2[] shape = RoundedTile(clip);
			DrawClipped(shape, x, y, arr[0], Vector2.Zero, modl);
			if (_cliffEdge != 0) DrawRoundedEdge(shape, clip, x, y, (nx, ny) => RockHeight(map, nx, ny) < h);
		}
		DrawSetTransform(Vector2.Zero);
	}
	// A tile's variant 0..3, from a hash of its position, so it is the same every frame.
	int Variant(int x, int y) => (int)(Hash(x, y, 3) % 4);
	// An object's cell in objects.png: its row is the object id, its column the variant, 2T by 2T.
	Rect2 ObjSrc(ushort o, int variant) => new Rect2(variant * T * 2, o * T * 2, T * 2, T * 2);
	bool IsIndoor(ushort ground) => TileDefs.Default.IsIndoor(ground);
	// A block is an object that blocks.json gives a block set; kind is that set (its _blockTex row).
	bool IsBlock(WorldMap map, int x, int y, out int kind) => _blockKind.TryGetValue(map.ObjectAt(x, y), out kind);
	int RawMountainLevel(WorldMap map, int x, int y) {
		// Level 1 at the mountain's rim, one more for each full ring of mountain around the tile, at
		// most 3. RockHeight then lowers lone peaks by one.
		if (!IsBlock(map, x, y, out int kind) || kind is not (1 or 2 or 10)) return 0;
		int level = 1;
		for (int r = 1; r < 3; r++) {
			bool full = true;
			for (int dy = -r; dy <= r && full; dy++)
				for (int dx = -r; dx <= r && full; dx++)
					if (!IsBlock(map, x + dx, y + dy, out int k) || k is not (1 or 2 or 10)) full = false;
			if (!full) break;
			level++;
		}
		return level;
	}
	// A gate set in a sandstone wall, between two sandstone blocks, once the tomb sheet is loaded.
	bool IsTombGate(WorldMap map, int x, int y) {
		ushort o = map.ObjectAt(x, y);
		if (_tombWalls == null || (o != _gateClosed && o != _gateOpen)) return false;
		bool Sand(int nx, int ny) => IsBlock(map, nx, ny, out int k) && k == KSandstone;
		return Sand(x - 1, y) && Sand(x + 1, y) || Sand(x, y - 1) && Sand(x, y + 1);
	}
	void DrawCliffCellAt(int x, int y, float lift, bool mt, int cell) {
		// A 96x112 cell placed like the tomb walls and raised by lift pixels; snow and kind-10 rock
		// use the sheet's second row.
		DrawTextureRectRegion(_cliffs, new Rect2(new Vector2(x * T - 40, y * T - 56) + Up(lift), new Vector2(CliffW, 112)),
			new Rect2(cell * CliffW, mt ? 112 : 0, CliffW, 112));
	}
	// A pier ladder: two poles and rungs up to the highest neighbouring pier.
	void DrawPierLadder(WorldMap map, int x, int y) {
		int top = 0;
		foreach (var (dx, dy) in Sides) top = Math.Max(top, map.ElevationAt(x + dx, y + dy));
		// At least one level tall, so a ladder beside no raised pier still shows.
		float h = Math.Max(1, top - map.ElevationAt(x, y)) * Entity.ElevH;
		Vector2 l = new Vector2(x * T + 10, y * T + T - 4), r = l + new Vector2(12, 0);
		Color wood = new Color(0.45f, 0.3f, 0.16f);
		DrawLine(l, l + Up(h), wood, 2);
		DrawLine(r, r + Up(h), wood, 2);
		for (float s = 4; s < h; s += 6)
			DrawLine(l + Up(s), r + Up(s), wood, 1.5f);
	}
	// A mast: a pole up from the deck, a yard and a sail; the main mast is taller than the fore mast.
	void DrawMast(int x, int y, ushort o) {
		bool big = o == _mastBig;
		float h = big ? T * 4 : T * 3, w = big ? 30 : 22;
		Vector2 foot = new Vector2(x * T + T / 2f, y * T + T - 6);
		DrawLine(foot, foot + Up(h), new Color(0.36f, 0.24f, 0.13f), 4);
		// The yard sits at 80% of the height; the sail hangs from it down to 30%.
		Vector2 yard = foot + Up(h * 0.8f), low = foot + Up(h * 0.3f);
		DrawColoredPolygon(new[] { yard + new Vector2(-w + 2, 2), yard + new Vector2(w - 2, 2),
			low + new Vector2(w - 6, 0), low + new Vector2(-w + 6, 0) }, new Color(0.93f, 0.9f, 0.8f, 0.95f));
		DrawLine(yard - new Vector2(w, 0), yard + new Vector2(w, 0), new Color(0.3f, 0.2f, 0.1f), 3);
	}
	void LoadTiles() {
		TileDefs d = TileDefs.Default;
		// Ids the drawers compare against, looked up by name like LoadInterior's. A missing name
		// leaves 0; the gates keep their 65535.
		ushort Obj(string name) => d.Objects.Values.FirstOrDefault(t => t.Name == name)?.Id ?? 0;
		ushort Gnd(string name) => d.Ground.Values.FirstOrDefault(t => t.Name == name)?.Id ?? 0;
		_stairsUp = Obj("stairs_up");
		_fence = Obj("fence");
		_caveMouth = Obj("cave_mouth");
		_lockedDoor = Obj("locked_door");
		_openDoor = Obj("open_door");
		_rockStairs = Obj("rock_stairs");
		_pierLadder = Obj("pier_ladder");
		_mastBig = Obj("ship_mast_big");
		_mastFore = Obj("ship_mast_fore");
		_pewId = Obj("pew");
		_gateClosed = d.Objects.Values.FirstOrDefault(t => t.Name == "gate_closed")?.Id ?? 65535;
		_gateOpen = d.Objects.Values.FirstOrDefault(t => t.Name == "gate_open")?.Id ?? 65535;
		_pyramidId = Gnd("pyramid_stone");
		_cliffEdge = Gnd("cliff_edge");
		_bridge = Gnd("bridge");
		_deckId = Gnd("deck");
		_snowId = Gnd("snow");
		_water = Gnd("water");
		_grassId = Gnd("grass");
		_rockFloorId = Gnd("rock_floor");
		// Ground that keeps footprints.
		_printGrounds = new[] { "sand", "snow", "mud" }.Select(Gnd).Where(g => g != 0).ToArray();
	}
	void LoadSheets() {
		// Sheets no other loader reads. A missing file leaves its field null.
		Texture2D? Sheet(string file) => ResourceLoader.Exists("res://assets/" + file) ? GD.Load<Texture2D>("res://assets/" + file) : null;
		_objects = Sheet("objects.png");
		_ground = Sheet("ground.png");
		_cliffs = Sheet("cliffs.png");
		_tombWalls = Sheet("tomb_walls.png");
		_pyramid = Sheet("pyramid.png");
		_fields = Sheet("fields.png");
		_items = Sheet("items.png");
		_creatures = Sheet("creatures.png");
		_big = Sheet("creatures_big.png");
		_npcs = Sheet("npcs.png");
		_knight = Sheet("knight.png");
		_borders = Sheet("borders.png");
		// Border priority per ground id (borders.json: ground name -> priority). A ground overlaps
		// its lower-priority neighbours; -1, the default, takes no borders.
		_priority = Enumerable.Repeat(-1, 256).ToArray();
		if (_borders == null || !FileAccess.FileExists("res://assets/borders.json")) return;
		using var f = FileAccess.Open("res://assets/borders.json", FileAccess.ModeFlags.Read);
		using var doc = System.Text.Json.JsonDocument.Parse(f.GetAsText());
		foreach (var p in doc.RootElement.EnumerateObject()) {
			TileDef? g = TileDefs.Default.Ground.Values.FirstOrDefault(t => t.Name == p.Name);
			if (g != null && g.Id < _priority.Length) _priority[g.Id] = p.Value.GetInt32();
		}
	}
	void LoadBlocks() {
		// blocks.png holds one row per block set: top, south face and east face, T by T each.
		// roofs.png holds the three fallback roof tiles in one row. Without a file the textures
		// stay null and the prisms are drawn untextured.
		Image? Img(string file) {
			if (!ResourceLoader.Exists("res://assets/" + file)) return null;
			Image? img = GD.Load<Texture2D>("res://assets/" + file)?.GetImage();
			if (img != null && img.IsCompressed()) img.Decompress();
			return img;
		}
		ImageTexture? Cell(Image? img, int col, int row) =>
			img == null ? null : ImageTexture.CreateFromImage(img.GetRegion(new Rect2I(col * T, row * T, T, T)));
		Image? blocks = Img("blocks.png"), roofs = Img("roofs.png");
		_blockTex = new ImageTexture[BlockSets][];
		for (int k = 0; k < BlockSets; k++)
			_blockTex[k] = new[] { Cell(blocks, 0, k), Cell(blocks, 1, k), Cell(blocks, 2, k) };
		_roofTex = new[] { Cell(roofs, 0, 0), Cell(roofs, 1, 0), Cell(roofs, 2, 0) };
		// blocks.json: object name -> block set. Only these objects count as blocks.
		if (!FileAccess.FileExists("res://assets/blocks.json")) return;
		using var f = FileAccess.Open("res://assets/blocks.json", FileAccess.ModeFlags.Read);
		using var doc = System.Text.Json.JsonDocument.Parse(f.GetAsText());
		foreach (var p in doc.RootElement.EnumerateObject()) {
			TileDef? td = TileDefs.Default.Objects.Values.FirstOrDefault(t => t.Name == p.Name);
			if (td != null && td.Id != 0) _blockKind[td.Id] = p.Value.GetInt32();
		}
	}
}
