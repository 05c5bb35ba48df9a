/*
 * Draws town features and answers which entity lies under a world position. LoadTown runs first
 * and fills the shared fields: animated-object frame data, the three hedge faces, carpet and hedge
 * ids, the wall cell maps and roof art. Any step whose asset is missing is skipped. DrawHedge and
 * DrawCarpetEdges then check the four neighbouring tiles against those ids to choose which edges,
 * shadows and fringes to draw. EntityOnTile and EntityAt both scan World.Entities at one shared
 * time and skip entities not on the viewer's floor; they differ in hit box and in which match they
 * return.
 */
using System;
using System.Linq;
using Godot;
using Zenratro.Client.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Client.World;

public partial class WorldRenderer : Node2D
{
    /// <summary>Pięcioramienna gwiazda o środku c i promieniu r.</summary>
    private void Star(Vector2 c, float r, Color color)
    {
        // Eleven slots are filled because i runs from 0 to 10. Slot 10 lands on the same angle as
        // slot 0 (a full turn later), so only the first ten are drawn.
        var pts = new Vector2[11];
        for (int i = 0; i <= 10; i++)
        {
            // Even points lie on the outer radius and odd points on the inner one. With r = 10,
            // the tips are 10 from the centre and the notches 4.5.
            float rr = (i % 2 == 0) ? r : r * 0.45f;
            // Starting at -π/2 puts the first tip straight up, since Godot's y axis points down.
            // Each step adds 36°, so five tips alternate with five notches.
            float a = -Mathf.Pi / 2f + i * Mathf.Pi / 5f;
            pts[i] = c + new Vector2(Mathf.Cos(a) * rr, Mathf.Sin(a) * rr);
        }
        DrawColoredPolygon(pts[..10], color);
    }

    /// <summary>Encja, na której jest ten tile, albo null.</summary>
    public Entity? EntityOnTile(Vector2 worldPos)
    {
        // With no world loaded, both lookups return null instead of throwing.
        if (World == null) return null;
        double now = Entity.Now;
        foreach (var e in World.Entities.Values)
        {
            var p = e.PixelPos(now);
            if (!World.OnMyFloor(e)) continue;
            // The hit box is T by T from the entity's interpolated pixel position. The first match
            // in dictionary enumeration order is returned.
            if (new Rect2(p.X, p.Y, T, T).HasPoint(worldPos)) return e;
        }
        return null;
    }

    /// <summary>Istota, której sprite jest pod worldPos – prawo‑klik kojarzony z nim, nie z podłogą.</summary>
    public Entity? EntityAt(Vector2 worldPos)
    {
        if (World == null) return null;
        double now = Entity.Now;
        Entity? best = null;
        foreach (var e in World.Entities.Values)
        {
            var p = e.PixelPos(now);
            if (!World.OnMyFloor(e)) continue;
            // The box is 28 wide starting 2 px in, and 51.2 tall starting 19.2 px above the
            // entity's position. This covers the part of the sprite that rises above its tile.
            var r = new Rect2(p.X + 2, p.Y - 19.2f, 28, 51.2f);
            // Where boxes overlap, the entity with the larger Y wins. On equal Y, the first one
            // enumerated is kept.
            if (r.HasPoint(worldPos) && (best == null || e.Y > best.Y)) best = e;
        }
        return best;
    }

    /// <summary>Żywopłot: krawędzie zależne od sąsiadów, cień pod spodem i z prawej, rysowany jako bryła.</summary>
    private void DrawHedge(WorldMap map, int x, int y)
    {
        // Only tiles holding the hedge object count as neighbours. If no "hedge" definition
        // exists, _hedgeId is 0.
        bool H(int nx, int ny) => map.ObjectAt(nx, ny) == _hedgeId;
        bool n = H(x, y - 1), s = H(x, y + 1), w = H(x - 1, y), e = H(x + 1, y);
        float x0 = x * T, y0 = y * T;
        // Open sides are inset by 3 px on the left and 7 px on the top. On the right and bottom
        // the hedge stops at 29 and 27 instead of T. For an isolated hedge the face starts at
        // (x0+3, y0+7) and measures 26 by 20.
        var f = new Rect2(x0 + (w ? 0 : 3), y0 + (n ? 0 : 7), (e ? T : 29) - (w ? 0 : 3), (s ? T : 27) - (n ? 0 : 7));
        // Shadows are drawn only on open sides and before the prism, so the hedge body covers
        // their inner edge.
        if (!s) DrawShadow(new Rect2(f.Position.X, f.End.Y, f.Size.X, 8), true);      // pod spodem
        if (!e) DrawShadow(new Rect2(f.End.X, f.Position.Y, 6, f.Size.Y), false);       // prawa ściana
        DrawPrism(f, 22, s ? 22 : 0, e ? 22 : 0, _hedgeTex[0], _hedgeTex[1], _hedgeTex[2], Colors.White);
    }

    // Animowane obiekty (assets/anim_objects.png+json) – metadane klatek.
    private void LoadAnimObjects()
    {
        // The PNG's existence gates the whole load. Without it, _anim stays empty and _animObjects
        // stays unset.
        if (!Godot.ResourceLoader.Exists("res://assets/anim_objects.png")) return;
        using var f = FileAccess.Open("res://assets/anim_objects.json", FileAccess.ModeFlags.Read);
        if (f == null) return;
        var defs = TileDefs.Default;
        using var doc = System.Text.Json.JsonDocument.Parse(f.GetAsText());
        foreach (var p in doc.RootElement.EnumerateObject())
        {
            var td = defs.Objects.Values.FirstOrDefault(t => t.Name == p.Name);
            // JSON entries are matched to object definitions by name. Unknown names and id 0 are
            // skipped.
            if (td == null || td.Id == 0) continue;
            // A missing "row", "frames" or "ms" property throws; LoadTown catches this. Frame time
            // is clamped to at least 30 ms, so "ms": 10 becomes 30.
            _anim[td.Id] = new AnimObj(p.Value.GetProperty("row").GetInt32(), p.Value.GetProperty("frames").GetInt32(), Math.Max(30, p.Value.GetProperty("ms").GetInt32()));
        }
        _animObjects = GD.Load<Texture2D>("res://assets/anim_objects.png");
    }

    // Tekstury miasta: żywopłot, mury (autotile) i dachy, plus id kafli podłóg i dywanów.
    private void LoadTown()
    {
        try
        {
            // Only the animated-object load is guarded. A malformed walls or roofs file still
            // throws out of LoadTown.
            LoadAnimObjects();
        }
        catch (Exception ex)
        {
            GD.PushError("Animowane obiekty: " + ex.Message);
        }
        var defs = TileDefs.Default;
        _marbleId = defs.Ground.Values.FirstOrDefault(t => t.Name == "marble_floor")?.Id ?? 0;
        _hedgeId = defs.Objects.Values.FirstOrDefault(t => t.Name == "hedge")?.Id ?? 0;
        if (Godot.ResourceLoader.Exists("res://assets/hedge.png"))
        {
            var img = GD.Load<Texture2D>("res://assets/hedge.png")?.GetImage();
            // Region copies below need an uncompressed image, so a compressed import is
            // decompressed first.
            if (img != null && img.IsCompressed()) img.Decompress();
            if (img != null)
            {
                // hedge.png: lewa / prawa / góra
                _hedgeTex = new[]
                {
                    ImageTexture.CreateFromImage(img.GetRegion(new Rect2I(0, 0, T, T))),
                    ImageTexture.CreateFromImage(img.GetRegion(new Rect2I(T, 0, T, T))),
                    ImageTexture.CreateFromImage(img.GetRegion(new Rect2I(64, 0, T, T))),
                };
            }
        }
        _carpetId = defs.Ground.Values.FirstOrDefault(t => t.Name == "carpet")?.Id ?? 0;
        // When "chapel_carpet" is absent, this id falls back to ushort.MaxValue, while the other
        // ids fall back to 0.
        _chapelCarpetId = defs.Ground.Values.FirstOrDefault(t => t.Name == "chapel_carpet")?.Id ?? ushort.MaxValue;

        if (Godot.ResourceLoader.Exists("res://assets/town_walls.png"))
        {
            using var f = FileAccess.Open("res://assets/town_walls.json", FileAccess.ModeFlags.Read);
            if (f != null)
            {
                using var doc = System.Text.Json.JsonDocument.Parse(f.GetAsText());
                var root = doc.RootElement;
                _townCell = new Vector2(root.GetProperty("cell")[0].GetInt32(), root.GetProperty("cell")[1].GetInt32());
                _townOrigin = new Vector2(root.GetProperty("origin")[0].GetInt32(), root.GetProperty("origin")[1].GetInt32());
                _townCols = root.GetProperty("cols").GetInt32();
                foreach (var p in root.GetProperty("tiles").EnumerateObject())
                {
                    var k = p.Name.Split(',');
                    // Keys are "x,y" strings split into an int pair. For example, "2,-1" becomes
                    // (2, -1). A key that isn't in this form makes int.Parse throw.
                    _townWallCell[(int.Parse(k[0]), int.Parse(k[1]))] = p.Value.GetInt32();
                }
                // The "plain" map is optional. Without it, _townWallPlain stays empty.
                if (root.TryGetProperty("plain", out var plain))
                {
                    foreach (var p in plain.EnumerateObject())
                    {
                        var k = p.Name.Split(',');
                        _townWallPlain[(int.Parse(k[0]), int.Parse(k[1]))] = p.Value.GetInt32();
                    }
                }
                _townWalls = GD.Load<Texture2D>("res://assets/town_walls.png");
            }
        }

        if (Godot.ResourceLoader.Exists("res://assets/town_roofs.png"))
        {
            using var f = FileAccess.Open("res://assets/town_roofs.json", FileAccess.ModeFlags.Read);
            if (f != null)
            {
                using var doc = System.Text.Json.JsonDocument.Parse(f.GetAsText());
                foreach (var r in doc.RootElement.EnumerateArray())
                {
                    var src = r.GetProperty("src");
                    var pos = r.GetProperty("pos");
                    var smoke = r.GetProperty("smoke");
                    // Smoke becomes a point only when it is an array; any other JSON value gives
                    // null.
                    Vector2? smokeAt = smoke.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? new Vector2(smoke[0].GetInt32(), smoke[1].GetInt32())
                        : null;
                    var key = (r.GetProperty("x0").GetInt32(), r.GetProperty("y0").GetInt32(), r.GetProperty("x1").GetInt32(), r.GetProperty("y1").GetInt32());
                    // Each roof is keyed by its x0, y0, x1, y1 bounds. A repeated key overwrites
                    // the earlier entry.
                    _roofOf[key] = new RoofArt(
                        new Rect2(src[0].GetInt32(), src[1].GetInt32(), src[2].GetInt32(), src[3].GetInt32()),
                        new Vector2(pos[0].GetInt32(), pos[1].GetInt32()),
                        smokeAt);
                }
                _townRoofs = GD.Load<Texture2D>("res://assets/town_roofs.png");
            }
        }
    }

    // Obwódka dywanu: złota lamówka z ciemną linią od środka, na dole frędzle.
    private void DrawCarpetEdges(WorldMap map, int x, int y, ushort g)
    {
        var gold = new Color(0.85f, 0.66f, 0.25f);
        var dark = new Color(0.35f, 0.08f, 0.08f);
        float x0 = x * T, y0 = y * T;
        // Each side is edged only where the neighbouring ground differs from g, so adjoining tiles
        // of one carpet form a single rectangle.
        if (map.GroundAt(x - 1, y) != g)
        {
            DrawRect(new Rect2(x0, y0, 3, T), gold, true);
            DrawRect(new Rect2(x0 + 3, y0, 1, T), dark, true);
        }
        if (map.GroundAt(x + 1, y) != g)
        {
            DrawRect(new Rect2(x0 + T - 3, y0, 3, T), gold, true);
            DrawRect(new Rect2(x0 + T - 4, y0, 1, T), dark, true);
        }
        if (map.GroundAt(x, y - 1) != g)
        {
            DrawRect(new Rect2(x0, y0, T, 3), gold, true);
            DrawRect(new Rect2(x0, y0 + 3, T, 1), dark, true);
        }
        if (map.GroundAt(x, y + 1) != g)
        {
            DrawRect(new Rect2(x0, y0 + T - 3, T, 3), gold, true);
            // Fringes are 1×2 strips every 3 px starting at offset 1. They are drawn from y0+T
            // downward, just outside the tile.
            for (int i = 1; i < T; i += 3)
                DrawRect(new Rect2(x0 + i, y0 + T, 1, 2), gold, true);   // frędzle
        }
    }
}
