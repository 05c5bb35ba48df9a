/*
 * Draws one tile's features per call, turning map coordinates into pixel rectangles by multiplying
 * by T and building raised shapes with DrawPrism and the Up offset. Rocks, thin walls, fences and
 * bridge rails look at their four neighbours in the WorldMap to choose joins, sheet frames, rails
 * or shadows. Cliff faces, terrace tops, entities and fields are drawn against a floor number, so
 * each elevation level is drawn in its own pass. When a sheet texture (_cliffs, _tombWalls,
 * _townWalls, _pyramid) is loaded, it replaces the _blockTex prisms. Per-tile variety comes from
 * hashes or from Random seeded by coordinates, so a tile looks the same every frame. Every
 * DrawSetTransform lift is reset to zero straight afterwards, so later draws are not raised.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using Zenratro.Shared.Game;
using Zenratro.Shared.World;

namespace Zenratro.Client.World;

public partial class WorldRenderer : Node2D
{
    void DrawRock(WorldMap map, int x, int y, int kind)
    {
        // Shadow length grows with the rock's height and is capped: for h = 20 the south shadow is
        // min(12, 16) = 12px and the east one is min(8, 12) = 8px. A shadow falls only on a
        // neighbour with no rock height.
        int h = RockHeight(map, x, y);
        int hSouth = RockHeight(map, x, y + 1);
        int hEast = RockHeight(map, x + 1, y);
        if (hSouth == 0)
            DrawShadow(new Rect2(x * T, (y + 1) * T, T, System.Math.Min(h * 0.6f, 16)), true);
        if (hEast == 0)
            DrawShadow(new Rect2((x + 1) * T, y * T, System.Math.Min(h * 0.4f, 12), T), false);
        // With the cliff sheet loaded these rock kinds are not drawn here.
        if (_cliffs != null && kind is >= 1 and <= 2 or 10) return;
        // Sandstone on the tomb sheet: the frame follows which sides are open, the
        // variant comes from a hash of the tile, and one section in seven takes the
        // third variant.
        if (kind == KSandstone && _tombWalls != null)
        {
            // n is a mask of open sides: 1 north, 2 east, 4 south, 8 west. A section open only to
            // the south gives n = 4, so it uses frame columns 12 to 14, because each mask owns
            // three adjacent frames.
            int n = (TombSolid(map, x, y - 1) ? 0 : 1) | (TombSolid(map, x + 1, y) ? 0 : 2)
                  | (TombSolid(map, x, y + 1) ? 0 : 4) | (TombSolid(map, x - 1, y) ? 0 : 8);
            // The hash depends only on x and y, so a tile keeps its variant from frame to frame.
            uint h32 = (uint)(x * 73856093 ^ y * 19349663);
            // If the hash is divisible by 7, the variant is 2. Otherwise bit 4 of the hash picks 0
            // or 1; the shifted value fits in an int and is never negative.
            int variant = h32 % 7 == 0 ? 2 : (int)(h32 >> 4) % 2;
            // A 96×112 frame, cliff-sized; faded while the wall covers us.
            DrawTextureRectRegion(_tombWalls, new Rect2(new Vector2(x * T - 40, y * T - 56), new Vector2(96, 112)),
                new Rect2((n * 3 + variant) * CliffW, 0, 96, 112),
                WallCoversWatched(x, y) ? new Color(1, 1, 1, 0.55f) : Colors.White, false, true);
            // One section in eleven with an open south side gets a torch, never the third variant.
            if ((n & 4) != 0 && variant != 2 && h32 % 11 == 3) DrawWallTorch(x, y);
            // Sheet-drawn sandstone skips the prism below.
            return;
        }
        // The rock kind indexes _blockTex. Its three textures go to DrawPrism together with the
        // neighbours' heights, in the same argument order the wall code uses for joined arms.
        var bs = _blockTex[kind];
        Rect2 footprint = new(x * T, y * T, T, T);
        DrawPrism(footprint, h, hSouth, hEast, bs[0], bs[1], bs[2], Colors.White);
    }

    void DrawThinWall(WorldMap map, int x, int y, ushort o)
    {
        // Town wall cell, where one was assigned to this tile; inside a plain-wall
        // plot the plain variant takes its place.
        if (_townWalls != null && _townWallCell.TryGetValue((x, y), out var v))
        {
            // The plain cell is used only when one exists and the tile lies inside a
            // PlainWallPlots rectangle, with inclusive bounds.
            if (_townWallPlain.TryGetValue((x, y), out var pv) && World != null
                    && World.PlainWallPlots.Exists(b => x >= b.x0 && x <= b.x1 && y >= b.y0 && y <= b.y1))
                v = pv;
            // One sheet cell, placed by the cell origin.
            DrawTextureRectRegion(_townWalls,
                new Rect2(new Vector2(x * T - _townOrigin.X, y * T - _townOrigin.Y), _townCell),
                new Rect2(v % _townCols * _townCell.X, v / _townCols * _townCell.Y, _townCell.X, _townCell.Y),
                _wallTint, false, true);
            // Town wall cells skip all of the neighbour, door and gate logic below.
            return;
        }

        // Each of n, s, w and e is 1 when that neighbour is a thin wall. These flags decide which
        // arms are drawn and whether doors and gates run vertically.
        int n = IsThinWall(map, x, y - 1) ? 1 : 0;
        int s = IsThinWall(map, x, y + 1) ? 1 : 0;
        int w = IsThinWall(map, x - 1, y) ? 1 : 0;
        int e = IsThinWall(map, x + 1, y) ? 1 : 0;

        // Indoors, a wall on the room's edge sits against the outdoor side, per axis.
        bool interior = IsIndoor(map.GroundAt(x, y));
        // Outdoors, the 8px post sits 12px in on both axes.
        float off = 12f, offY = 12f;
        if (interior)
        {
            bool wIn = IsIndoor(map.GroundAt(x - 1, y)), eIn = IsIndoor(map.GroundAt(x + 1, y));
            bool nIn = IsIndoor(map.GroundAt(x, y - 1)), sIn = IsIndoor(map.GroundAt(x, y + 1));
            // If only the east side is indoor, the west side is outdoors, so off = 0 sets the wall
            // flush on the west edge. If only the west side is indoor, off = T - 8 sets it flush
            // on the east edge. When both or neither side is indoor, the value stays 12. The same
            // holds for the y axis.
            if (eIn && !wIn) off = 0; else if (wIn && !eIn) off = T - 8;
            if (sIn && !nIn) offY = 0; else if (nIn && !sIn) offY = T - 8;
        }
        float X = x * T, Y = y * T, h = WallHeightAt(x, y);
        // A wall on a block takes that block's material.
        int wk = IsBlock(map, x, y, out int blk) ? blk : 0;
        // A wall with no block under it on _elfFloor uses _blockTex slot 9.
        if (wk == 0 && map.GroundAt(x, y) == _elfFloor) wk = 9;
        var bs = _blockTex[wk];

        if (IsDoor(o))
        {
            // Locked doors use slot 7, open doors slot 8, and every other door slot 6.
            var door = _blockTex[o == _lockedDoor ? 7 : o == _openDoor ? 8 : 6];
            // A door runs vertically when a wall joins it from the north or south; a door with no
            // wall neighbours lies horizontal.
            bool vertical = n == 1 || s == 1;
            Rect2 leaf = vertical ? new Rect2(X + off, Y, 8, T) : new Rect2(X, Y + offY, T, 8);
            // A vertical leaf passes h as its south-neighbour height and a horizontal leaf passes
            // it as its east height, matching how the wall arms join.
            DrawPrism(leaf, h, vertical ? h : 0, vertical ? 0 : h, door[0], door[1], door[2],
                _wallTint, new Color(0.95f, 0.95f, 0.95f, _wallTint.A));
            return;
        }
        if (o == _gateClosed || o == _gateOpen)
        {
            // The gate gets the same offsets, height and materials as a plain wall, so it lines up
            // with the arms on either side.
            DrawWallGate(X, Y, off, offY, h, n == 1 || s == 1, o == _gateOpen,
                n == 1, s == 1, w == 1, e == 1, bs);
            return;
        }

        // Pieces are drawn back to front: north arm, west arm, post, east arm, south arm, so
        // nearer prisms overlap farther ones.
        Rect2 post = new(X + off, Y + offY, 8, 8);
        var tint = _wallTint;
        if (n == 1) DrawPrism(new Rect2(X + off, Y, 8, offY), h, h, 0, bs[0], bs[1], bs[2], tint);
        if (w == 1) DrawPrism(new Rect2(X, Y + offY, off, 8), h, 0, h, bs[0], bs[1], bs[2], tint);
        DrawPrism(post, h, s == 1 ? h : 0, e == 1 ? h : 0, bs[0], bs[1], bs[2], tint);
        // The east arm runs from the post's right edge to the tile's east edge, so its width is T
        // - off - 8.
        if (e == 1) DrawPrism(new Rect2(post.End.X, Y + offY, X + T - post.End.X, 8), h, 0, h, bs[0], bs[1], bs[2], tint);
        if (s == 1) DrawPrism(new Rect2(X + off, post.End.Y, 8, Y + T - post.End.Y), h, h, 0, bs[0], bs[1], bs[2], tint);
    }


    /// A gate in a thin wall: a stone arch over iron bars, which an open gate
    /// draws up under the arch.
    void DrawWallGate(float X, float Y, float ox, float oy, float wh,
        bool vertical, bool open, bool n, bool s, bool w, bool e, Texture2D[] bs)
    {
        // Up(u, v, w) below places points on this gate's visible face: the south face of a
        // horizontal wall, the east face of a vertical one.
        _gateFrame = (vertical ? new Vector2(X + ox + 8, Y) : new Vector2(X, Y + oy + 8), vertical);
        // The wall itself runs through the gate's tile.
        const float half = 11f; // radius of the arch
        const float mid = 16f; // screen x of the tile's centre
        // A vertical gate raises its south join only when a wall continues south, and a horizontal
        // gate does the same for the east.
        if (vertical)
            DrawPrism(new Rect2(X + ox, Y, 8, T), wh, s ? wh : 0, 0, bs[0], bs[1], bs[2], _wallTint);
        else
            DrawPrism(new Rect2(X, Y + oy, T, 8), wh, 0, e ? wh : 0, bs[0], bs[1], bs[2], _wallTint);

        // Facing block: a dark rim, the stone arch and its joints.
        DrawPoly(GateBlock(half + 3, 0), Ncol(0.20f, 0.18f, 0.16f));
        // The three nested GateBlock shapes, at half + 3, half + 2 and half, leave a 1px dark rim
        // and a stone band around the dark shaft.
        DrawPoly(GateBlock(half + 2, 0), Ncol(0.62f, 0.58f, 0.52f));
        for (int i = 1; i < 6; i++) // the arch's joints
        {
            // For i from 1 to 5 the angles are 150°, 120°, 90°, 60° and 30°. Each joint is a short
            // radial tick from radius 11 to 13 around the point 18 up from the base.
            float a = MathF.PI - i * MathF.PI / 6;
            DrawLine(Up(mid + half * MathF.Cos(a), 18 + half * MathF.Sin(a)),
                Up(mid + (half + 2) * MathF.Cos(a), 18 + (half + 2) * MathF.Sin(a)), Ncol(0.30f, 0.27f, 0.24f), 1f);
        }
        DrawPoly(GateBlock(half, 0), Ncol(0.07f, 0.06f, 0.06f)); // the shaft

        if (vertical)
        {
            // Only vertical gates get this shaded face along the left pier. It runs from 0 to 18
            // up and from 0 to 8 on Up's third argument, lighter at the base.
            Vector2[] face = { Up(mid - half, 0, 0), Up(mid - half, 0, 8), Up(mid - half, 18, 8), Up(mid - half, 18, 0) };
            DrawPolygon(face, new[] { Ncol(0.36f, 0.33f, 0.3f), Ncol(0.24f, 0.22f, 0.2f), Ncol(0.24f, 0.22f, 0.2f), Ncol(0.36f, 0.33f, 0.3f) });
        }
        DrawLine(Up(mid - half, .5f), Up(mid + half, .5f), Ncol(0.3f, 0.28f, 0.25f), 1.5f);

        // Bars 4.4px apart; an open gate has them drawn up under the arch.
        Color iron = Ncol(0.13f, 0.12f, 0.12f), shine = Ncol(0.55f, 0.52f, 0.48f);
        // Bars start at 7.5 and step by 4.4 while below 26, giving five bars at 7.5, 11.9, 16.3,
        // 20.7 and 25.1.
        for (float b = mid - half + 2.5f; b < mid + half - 1; b += 4.4f)
        {
            // Each bar's top comes from PiersY at the bar's offset from the centre, minus half a
            // pixel.
            float top = PiersY(b - mid) - .5f;
            // An open gate raises the bar's foot to 6px below its top, but never lower than 16. A
            // bar whose top is not above 16 therefore ends up empty and is skipped.
            float bot = open ? System.Math.Max(top - 6, 16) : 0;
            if (top <= bot) continue;
            DrawLine(Up(b, bot, 1.5f), Up(b, top, 1.5f), iron, 1.3f);
            DrawLine(Up(b + .6f, bot, 1.5f), Up(b + .6f, top, 1.5f), shine, .5f);
            // The bar's tip.
            DrawLine(Up(b, bot, 1.5f), Up(b, bot - 2.5f, 1.5f), iron, 1.2f);
        }
        // A closed gate shows crossbars at 5, 12 and 19; an open gate shows one at 20.
        foreach (float r in open ? new[] { 20f } : new[] { 5f, 12f, 19f }) // the crossbars retract with the bars
            DrawLine(Up(mid - half + .5f, r, 1.5f), Up(mid + half - .5f, r, 1.5f), iron, 1.4f);
        DrawPoly(new List<Vector2> // keystone at the arch's crown
        {
            Up(mid - 1.6f, 18 + half - .5f, 0), Up(mid + 1.6f, 18 + half - .5f, 0),
            Up(mid + 2.4f, 18 + half + 3, 0), Up(mid - 2.4f, 18 + half + 3, 0),
        }, Ncol(0.74f, 0.7f, 0.62f));
    }

    void DrawFence(WorldMap map, int x, int y)
    {
        var bs = _blockTex[9];
        // Fence rails join other fences and also thin walls.
        bool Conn(int nx, int ny) => map.ObjectAt(nx, ny) == _fence || IsThinWall(map, nx, ny);
        // Each rail is two prisms, at heights 9 and 17, with neighbour heights 7 and 15.
        void Rails(Rect2 r) { DrawPrism(r, 9, 7, 7, bs[0], bs[1], bs[2], Colors.White); DrawPrism(r, 17, 15, 15, bs[0], bs[1], bs[2], Colors.White); }

        // North and west rails go behind the post, east and south ones in front.
        float cx = x * T + T / 2f, cy = y * T + T / 2f;
        if (Conn(x, y - 1)) Rails(new Rect2(cx - 1, y * T, 2, T / 2));
        if (Conn(x - 1, y)) Rails(new Rect2(x * T, cy - 1, T / 2, 2));
        DrawPrism(new Rect2(cx - 2, cy - 2, 4, 4), 21, 0, 0, bs[0], bs[1], bs[2], Colors.White);
        // The east and south rails start 2px past the centre, just beyond the 4px post.
        if (Conn(x + 1, y)) Rails(new Rect2(cx + 2, cy - 1, T / 2 - 2, 2));
        if (Conn(x, y + 1)) Rails(new Rect2(cx - 1, cy + 2, 2, T / 2 - 2));
    }

    void DrawBridgeRails(WorldMap map, int x, int y)
    {
        var bs = _blockTex[9];
        bool Water(int nx, int ny) => map.GroundAt(nx, ny) == _water;
        void Rail(Rect2 r) => DrawPrism(r, 14, 11, 11, bs[0], bs[1], bs[2], Colors.White);
        void Post(float px, float py) => DrawPrism(new Rect2(px, py, 3, 3), 16, 0, 0, bs[0], bs[1], bs[2], Colors.White);

        // A rail along each side that faces water, with a post at its corner.
        float px0 = x * T, py0 = y * T;
        if (Water(x, y - 1))
        {
            // North and west rails share a post in the top-left corner, and east and south rails
            // share one in the bottom-right.
            Post(px0 + 1, py0 + 1); Rail(new Rect2(px0, py0 + 2, T, 2));
        }
        if (Water(x - 1, y))
        {
            Post(px0 + 1, py0 + 1); Rail(new Rect2(px0 + 2, py0, 2, T));
        }
        if (Water(x + 1, y))
        {
            // Rails are 2px thick. The east one sits T - 4 in, lined up with its 3px post.
            Post(px0 + T - 4, py0 + T - 4); Rail(new Rect2(px0 + T - 4, py0, 2, T));
        }
        if (Water(x, y + 1))
        {
            Post(px0 + T - 4, py0 + T - 4); Rail(new Rect2(px0, py0 + T - 4, T, 2));
        }
    }

    void DrawEntityOnFloor(Entity e, int floor, double now)
    {
        var map = World!.Map;
        // While moving, an entity stays on the higher of its two tiles.
        int elev = e.Progress(now) < 1
            ? System.Math.Max(map.ElevationAt(e.X, e.Y), map.ElevationAt(e.FromX, e.FromY))
            : map.ElevationAt(e.X, e.Y);
        // An entity is drawn only in the pass for its own floor. Moving from elevation 0 to 1, it
        // is drawn in the floor 1 pass for the whole step.
        if (elev != floor) return;
        var area = World.CurrentArea;
        // With no current area every entity is drawn; otherwise only those whose destination tile
        // is inside it.
        if (area == null || area.Contains(e.X, e.Y))
            DrawEntity(e, now);
    }

    void DrawCliffFaces(WorldMap map, int x, int y, int elev, int floor)
    {
        int eSouth = map.ElevationAt(x, y + 1);
        int eEast = map.ElevationAt(x + 1, y);
        // A face is drawn only toward a neighbour that sits exactly on the floor being drawn and
        // is lower than this tile.
        bool south = eSouth == floor && eSouth < elev;
        bool east = eEast == floor && eEast < elev;

        // Cliff-sheet pieces for the drops to the north and west.
        if (_cliffs != null)
        {
            ushort g = map.GroundAt(x, y);
            // Decks, bridges and pyramid ground get no north or west pieces.
            if (g != _deckId && g != _bridge && g != _pyramidId)
            {
                int snow = g == _snowId ? 1 : 0;
                // A lower northern neighbour on this floor gets one cell at level elev - 1, from
                // frame 16 plus a variant.
                if (map.ElevationAt(x, y - 1) == floor && floor < elev)
                    DrawCliffCell(x, y, elev - 1, snow, 16 + CliffVariant(x, y, 5));
                if (map.ElevationAt(x - 1, y) == floor && floor < elev)
                    DrawCliffCell(x, y, elev - 1, snow, 20 + CliffVariant(x, y, 6));
            }
        }
        if (!south && !east) return;

        float top = elev * Entity.ElevH, southTop = eSouth * Entity.ElevH, eastTop = eEast * Entity.ElevH;
        ushort ground = map.GroundAt(x, y);
        // Decks draw neither faces nor shadows.
        if (ground == _deckId) return;
        if (south && eSouth == 0)
            DrawShadow(new Rect2(x * T, (y + 1) * T, T, 14), true);
        if (east && eEast == 0)
            DrawShadow(new Rect2((x + 1) * T, y * T, 10, T), false);
        if (ground == _bridge)
        {
            // Bridges draw pilings instead of faces, with shadow flags only where the drop reaches
            // ground level 0.
            DrawPilings(x * T, y * T, top, south && eSouth == 0, east && eEast == 0);
            return;
        }

        if (_cliffs != null && ground != _pyramidId)
        {
            int snow = ground == _snowId ? 1 : 0;
            // One cell is drawn per level, from the neighbour's elevation up to elev - 1. For elev
            // 3 and eEast 1 that means levels 1 and 2. East frames start at 4; south frames start
            // at 0 with a different variant seed.
            if (east)
                for (int lv = eEast; lv < elev; lv++)
                    DrawCliffCell(x, y, lv, snow, 4 + CliffVariant(x, y, lv));
            if (south)
                for (int lv = eSouth; lv < elev; lv++)
                    DrawCliffCell(x, y, lv, snow, CliffVariant(x, y, lv + 7));
            return;
        }

        // Pyramid steps: south, east or corner frames, one per level.
        if (_pyramid != null && ground == _pyramidId)
        {
            // The loop starts at the lowest exposed level. For elev 3 with a south drop to 1 and
            // an east drop to 2, level 1 uses a south frame and level 2 uses a corner frame (8 +
            // variant).
            for (int lv = System.Math.Min(south ? eSouth : elev, east ? eEast : elev); lv < elev; lv++)
            {
                bool s = south && lv >= eSouth;
                bool e = east && lv >= eEast;
                int variant = CliffVariant(x, y, lv + 3);
                int cell = s && e ? 8 + variant : s ? variant : 4 + variant;
                // Pyramid frames share the 96×112 size and the -40, -56 placement of the tomb
                // walls, raised by 32 per level.
                Vector2 at = new Vector2(x * T - 40, y * T - 56) + Up(lv * Entity.ElevH);
                DrawTextureRectRegion(_pyramid, new Rect2(at, new Vector2(96, 112)),
                    new Rect2(cell * CliffW, 0, 96, 112), null, false, true);
            }
            return;
        }

        // In this fallback, faces[2] covers the east drop and faces[1] the south drop. Each quad
        // runs from the neighbour's top up to this tile's top.
        var faces = _blockTex[ground == _snowId ? 10 : ground == _pyramidId ? KSandstone : 1];
        float x0 = x * T, y0 = y * T, x1 = x0 + T, y1 = y0 + T;
        if (east)
            DrawQuad(faces[2], new Vector2(x1, y1) + Up(eastTop), new Vector2(x1, y0) + Up(eastTop),
                new Vector2(x1, y0) + Up(top), new Vector2(x1, y1) + Up(top), Colors.White);
        if (south)
            DrawQuad(faces[1], new Vector2(x0, y1) + Up(southTop), new Vector2(x1, y1) + Up(southTop),
                new Vector2(x1, y1) + Up(top), new Vector2(x0, y1) + Up(top), Colors.White);
    }

    void DrawTerraceTop(WorldMap map, int x, int y, int elev)
    {
        float lift = elev * Entity.ElevH;
        bool southDrop = map.ElevationAt(x, y + 1) < elev;
        bool eastDrop = map.ElevationAt(x + 1, y) < elev;
        ushort ground = map.GroundAt(x, y);
        // Decks draw no top here.
        if (ground == _deckId) return;
        var top = new Rect2(new Vector2(x * T, y * T) + Up(lift), new Vector2(T, T));
        // For example, elevation 2 gives a brightness of 1.14.
        float light = 1f + 0.07f * elev; // higher terraces read brighter

        // A corner is rounded where both of its sides drop away.
        Span<bool> round = stackalloc bool[4];
        bool any = false;
        bool edged = _cliffs != null && _cliffEdge != 0 && ground != _pyramidId && ground != _bridge;
        for (int i = 0; i < 4; i++)
        {
            var (ax, ay) = Sides[i];
            var (bx, by) = Sides[(i + 1) % 4];
            // Corner i is rounded when side i and the next side (wrapping at 4) are both lower.
            // Rounding is only allowed when cliff edge art applies.
            round[i] = edged && map.ElevationAt(x + ax, y + ay) < elev && map.ElevationAt(x + bx, y + by) < elev;
            any |= round[i];
        }
        var tint = new Color(light, light, light * 0.98f);
        Vector2[]? outline = any ? RoundedTile(round) : null;
        // A square top is drawn at its lifted rect. A rounded top is clipped in unlifted
        // coordinates, with the transform supplying the lift.
        if (outline == null)
            DrawTextureRectRegion(_ground, top, new Rect2(Variant(x, y) * T, ground * T, T, T), tint, false, true);
        else
        {
            DrawSetTransform(Entity.Lift(elev), 0, Vector2.One);
            DrawClipped(outline, x, y, _ground, new Vector2(Variant(x, y) * T, ground * T), tint);
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }

        // Only ground with a non-negative priority draws borders, and its predicate accepts every
        // neighbour.
        if (_priority[ground] >= 0)
        {
            DrawSetTransform(Entity.Lift(elev), 0, Vector2.One);
            DrawBorders(map, x, y, ground, (_, _) => true);
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }

        if (_cliffs != null && ground != _pyramidId && ground != _bridge)
        {
            if (_cliffEdge != 0)
            {
                DrawSetTransform(Entity.Lift(elev), 0, Vector2.One);
                if (outline == null)
                    DrawEdgePieces(new Rect2(x * T, y * T, T, T), x, y, _cliffEdge, (nx, ny) => map.ElevationAt(nx, ny) < elev);
                else
                    DrawRoundedEdge(outline, round, x, y, (nx, ny) => map.ElevationAt(nx, ny) < elev);
                DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            }
        }
        else
        {
            // Ledges appear only when cliff edge art does not. They are never drawn on bridges,
            // nor on pyramid ground once the pyramid sheet is loaded.
            if (southDrop && ground != _bridge && (ground != _pyramidId || _pyramid == null))
                DrawLedge(top, x, y, ground, true);
            if (eastDrop && ground != _bridge && (ground != _pyramidId || _pyramid == null))
                DrawLedge(top, x, y, ground, false);
        }

        // Lit rims over the drops, shade under higher ground to the north and west.
        if (southDrop)
            DrawRect(new Rect2(top.Position.X, top.End.Y - 2, T, 2), new Color(1, 1, 1, 0.12f));
        if (eastDrop)
            DrawRect(new Rect2(top.End.X - 2, top.Position.Y, 2, T), new Color(1, 1, 1, 0.12f));
        // Shade bands are 6px from a higher north neighbour and 5px from a higher west one.
        if (map.ElevationAt(x, y - 1) > elev)
            DrawRect(new Rect2(top.Position.X, top.Position.Y, T, 6), new Color(0, 0, 0, 0.22f));
        if (map.ElevationAt(x - 1, y) > elev)
            DrawRect(new Rect2(top.Position.X, top.Position.Y, 5, T), new Color(0, 0, 0, 0.18f));
    }

    void DrawLedge(Rect2 top, int x, int y, ushort g, bool south)
    {
        // Tufts on grass, pebbles elsewhere, placed the same way every frame.
        var rng = new Random(x * 7919 + y * 104729 + (south ? 1 : 2));
        bool grass = g == _grassId;
        for (int i = 0; i < 5; i++)
        {
            float along = (float)rng.NextDouble() * T;
            // Each piece lies somewhere along the edge in [0, T), with a radius from 2.5 to 6.
            float r = 2.5f + (float)rng.NextDouble() * 3.5f;
            Vector2 at = south
                ? new Vector2(top.Position.X + along, top.End.Y - 1)
                : new Vector2(top.End.X - 1, top.Position.Y + along);
            if (grass)
            {
                DrawCircle(at + new Vector2(0, 1), r * 0.8f, new Color(0.24f, 0.4f, 0.17f));
                DrawCircle(at, r * 0.7f, new Color(0.33f, 0.52f, 0.22f));
            }
            else
            {
                float shade = 0.5f + (float)rng.NextDouble() * 0.25f;
                DrawCircle(at + new Vector2(0.8f, 1.2f), r, new Color(0.18f, 0.16f, 0.14f));
                DrawCircle(at, r, new Color(shade, shade * 0.95f, shade * 0.88f));
                DrawCircle(at - new Vector2(r * 0.35f, r * 0.35f), r * 0.45f,
                    new Color(shade + 0.15f, shade * 0.95f + 0.15f, shade * 0.88f + 0.12f));
            }
        }
    }

    void DrawFields(WorldMap map, int floor, int x0, int y0, int x1, int y1, double now, Func<int, int, bool> Visible)
    {
        // The frame alternates every 250ms: at now = 600, 600 / 250 = 2, which is frame 0.
        int frame = (int)(now / 250) % 2;
        Vector2 lift = Entity.Lift(floor);
        foreach (var ((fx, fy), type) in World!.Fields)
        {
            // Fields outside the given bounds, hidden by Visible, or not on this floor are
            // skipped.
            if (fx < x0 || fx > x1 || fy < y0 || fy > y1 || !Visible(fx, fy) || map.ElevationAt(fx, fy) != floor)
                continue;
            Vector2 at = new Vector2(fx * T, fy * T) + lift;
            if (type == FieldType.Trap)
            {
                Vector2 c = at + new Vector2(16, 20);
                Ellipse(c, 9, new Color(0.25f, 0.25f, 0.28f, 0.9f), 2);
                for (int i = -2; i <= 2; i++)
                    DrawLine(c + new Vector2(i * 3.5f, -3), c + new Vector2(i * 3.5f, 1), new Color(0.75f, 0.78f, 0.8f), 1.5f);
                // The glint shows for 600ms of every 1800ms.
                if ((int)(now / 600) % 3 == 0)
                    DrawCircle(c + new Vector2(4, -3), 1.5f, new Color(1, 1, 0.85f, 0.9f));
            }
            else if (type == FieldType.FireBig)
            {
                // The pulse runs from 0 to 1, with a phase offset per tile so neighbouring fires
                // don't beat together.
                float pulse = 0.5f + 0.5f * MathF.Sin((float)(now / 300) + fx * 0.7f + fy * 1.3f);
                DrawRect(new Rect2(at, new Vector2(T, T)), new Color(0.55f + 0.15f * pulse, 0.12f, 0.02f, 0.88f));
                // Seeding by tile keeps the embers in fixed places (4 to 27 px in); only their
                // radii animate.
                var rng = new Random(fx * 7919 + fy * 104729);
                for (int i = 0; i < 3; i++)
                {
                    float px = rng.Next(4, 28);
                    float py = rng.Next(4, 28);
                    float r = 3f + 2.5f * (0.5f + 0.5f * MathF.Sin((float)(now / 220) + i * 2.1f + fx));
                    DrawCircle(at + new Vector2(px, py), r, new Color(1, 0.62f + 0.2f * pulse, 0.12f, 0.85f));
                }
                DrawRect(new Rect2(at, new Vector2(T, T)), new Color(1, 0.45f, 0.05f, 0.5f), false, 1);
            }
            else
            {
                // Other field types come from the _fields sheet: the row is the enum's value and
                // the column is the current frame.
                DrawTextureRectRegion(_fields, new Rect2(at.X, at.Y, T, T),
                    new Rect2(frame * T, (int)type * T, T, T), null, false, true);
            }
        }
    }

    /// Lift of a height in pixels: up by h and left by half of it, the shear of Entity.Lift.
    Vector2 Up(float h) => new(-h * Entity.Shear, -h);

    /// A point on the face of the gate DrawWallGate is drawing: u along the wall from the tile's
    /// edge, v up from the ground, w into the wall's thickness.
    Vector2 Up(float u, float v, float w = 0) =>
        _gateFrame.At + (_gateFrame.Vertical ? new Vector2(-w, u) : new Vector2(u, -w)) + Up(v);

    /// A gate colour, faded together with the wall it stands in.
    Color Ncol(float r, float g, float b) => new(r, g, b, _wallTint.A);

    void DrawPoly(IEnumerable<Vector2> points, Color color) => DrawColoredPolygon(points.ToArray(), color);

    /// The gate's opening of radius r at depth w: piers up to 18 px, then a half circle over them
    /// centred on the tile's middle.
    Vector2[] GateBlock(float r, float w)
    {
        var pts = new List<Vector2> { Up(T / 2f - r, 0, w) };
        for (int i = 0; i <= 12; i++)
        {
            float a = MathF.PI - i * MathF.PI / 12;
            pts.Add(Up(T / 2f + r * MathF.Cos(a), 18 + r * MathF.Sin(a), w));
        }
        pts.Add(Up(T / 2f + r, 0, w));
        return pts.ToArray();
    }

    /// Height of the shaft's top at dx from the gate's centre: the arch of radius 11 over 18 px piers.
    float PiersY(float dx) => 18 + MathF.Sqrt(MathF.Max(0, 11 * 11 - dx * dx));

    /// A block over r: its top lifted by h, a south face from hSouth up to h and an east face from
    /// hEast up to h, each only where it shows. The top takes tint, the faces tint2 when given.
    void DrawPrism(Rect2 r, float h, float hSouth, float hEast, Texture2D top, Texture2D south, Texture2D east,
        Color tint, Color? tint2 = null)
    {
        Color side = tint2 ?? tint;
        float x0 = r.Position.X, y0 = r.Position.Y, x1 = r.End.X, y1 = r.End.Y;
        if (h > hSouth)
            DrawQuad(south, new Vector2(x0, y1) + Up(hSouth), new Vector2(x1, y1) + Up(hSouth),
                new Vector2(x1, y1) + Up(h), new Vector2(x0, y1) + Up(h), side);
        if (h > hEast)
            DrawQuad(east, new Vector2(x1, y1) + Up(hEast), new Vector2(x1, y0) + Up(hEast),
                new Vector2(x1, y0) + Up(h), new Vector2(x1, y1) + Up(h), side);
        DrawQuad(top, new Vector2(x0, y1) + Up(h), new Vector2(x1, y1) + Up(h),
            new Vector2(x1, y0) + Up(h), new Vector2(x0, y0) + Up(h), tint);
    }

    /// A textured quad whose corners run bottom-left, bottom-right, top-right, top-left, as QuadUv.
    void DrawQuad(Texture2D tex, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color tint) =>
        DrawPolygon(new[] { a, b, c, d }, new[] { tint, tint, tint, tint }, QuadUv, tex);

    /// A neighbour that closes a tomb wall's side: sandstone, or a gate set in it.
    bool TombSolid(WorldMap map, int x, int y) =>
        IsBlock(map, x, y, out int k) && k == KSandstone || IsTombGate(map, x, y);

    /// A one-tile wall drawn by DrawThinWall: a wall, a door, a gate not set in tomb walls, or a
    /// mount or edge furniture standing on a building's edge (WorldMap.IsEdgeWall).
    bool IsThinWall(WorldMap map, int x, int y)
    {
        ushort o = map.ObjectAt(x, y);
        if (o == 0) return false;
        TileDefs defs = TileDefs.Default;
        return o == defs.WallId || IsDoor(o) || (o == _gateClosed || o == _gateOpen) && !IsTombGate(map, x, y)
            || map.IsEdgeWall(x, y, defs);
    }

    /// Doors are the objects named "…_door" (house, locked and open doors).
    bool IsDoor(ushort o) => TileDefs.Default.Object(o)?.Name.EndsWith("_door") == true;

    /// Wooden piles under a raised bridge, from the ground up to its deck at top, along the south
    /// and east sides that drop to the ground.
    void DrawPilings(float x, float y, float top, bool south, bool east)
    {
        var bs = _blockTex[9];
        void Pile(float px, float py) => DrawPrism(new Rect2(px, py, 4, 4), top, 0, 0, bs[0], bs[1], bs[2], Colors.White);
        if (south) { Pile(x + 3, y + T - 5); Pile(x + T - 7, y + T - 5); }
        if (east) { Pile(x + T - 5, y + 3); Pile(x + T - 5, y + T - 7); }
    }

    /// One of four sheet variants, from a hash of the tile and a salt, so a face keeps its look.
    int CliffVariant(int x, int y, int salt) => (int)(Hash(x, y, (uint)salt) % 4);

    /// A cliff sheet cell for the face at a level (32 px each); snow and kind-10 rock take the
    /// sheet's second row.
    void DrawCliffCell(int x, int y, int level, bool mt, int cell) => DrawCliffCellAt(x, y, level * T, mt, cell);
    void DrawCliffCell(int x, int y, int level, int snow, int cell) => DrawCliffCell(x, y, level, snow != 0, cell);
}
