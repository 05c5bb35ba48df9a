/*
 * Draws part of a layered tile world onto a Godot canvas, handling only tiles inside the given
 * window and on the floor being drawn, with raised floors shifted by Entity.Lift. Blood stains and
 * corpses are rebuilt every frame from stored seeds and timestamps, so their shape stays fixed
 * while age drives drying and fading. Ramps, wall shadows and the fallback roof are built from
 * four stepped slices or bands. Building roofs fade by the local player's distance. Edge variants
 * and decor placement come from coordinate hashes, so a tile looks the same whatever order tiles
 * are drawn in. LoadDecor fills the decor tables that DrawDecor reads, and TileAt undoes the floor
 * lift to find the tile under a point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenratro.Client.Game;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Client.World;

/// Рендер мира.
public partial class WorldRenderer : Node2D
{
    /// <summary>Кровь: тёмная по краям, свежая внутри.</summary>
    private void DrawBloodAndCorpses(WorldMap map, int floor, int x0, int y0, int x1, int y1,
        double now, Func<int, int, bool> Visible)
    {
        // One lift for the whole floor, so stains and corpses on a raised floor move together with
        // it.
        var lift = Entity.Lift(floor);
        foreach (var c in World!.Blood)
        {
            // Each floor pass draws only stains whose tile has that elevation; stains outside the
            // window or not visible are skipped.
            if (c.X < x0 || c.X > x1 || c.Y < y0 || c.Y > y1 || !Visible(c.X, c.Y) || map.ElevationAt(c.X, c.Y) != floor)
                continue;
            var age = now - c.Start;
            // dry stays 0 until age 60000, then rises linearly to 1 at 120000 (age 90000 gives
            // 0.5).
            var dry = (float)Math.Clamp((age - 60000) / 60000, 0, 1);
            // The generator is rebuilt from the stain's seed every frame, so the same draws give
            // the same spots; changing the order or number of rng calls reshapes every stain.
            var rng = new Random(c.Seed);
            var p0 = new Vector2(c.X * T + 16, c.Y * T + 16 + (c.Pool ? 6 : 4)) + lift;
            // Only splashes get a per-stain jitter (-7..7 by -5..5); pools stay centred.
            if (!c.Pool)
                p0 += new Vector2(rng.Next(-7, 8), rng.Next(-5, 6));
            // Лужа лежит, а не стоит: пятна сплющены по вертикали.
            DrawSetTransform(p0, 0, new Vector2(1f, 0.68f));
            var spots = c.Pool ? 16 : 7;
            var spread = c.Pool ? 12f : 8f;
            for (var i = 0; i < spots; i++)
            {
                var ang = rng.NextDouble() * Math.PI * 2;
                var dist = Math.Sqrt(rng.NextDouble()) * spread;       // равномерно по площади
                var r = c.Pool ? 3.5f + (float)rng.NextDouble() * 4.5f : 1.3f + (float)rng.NextDouble() * 3f;
                // The core still consumes its angle, distance and radius draws before overriding
                // them, which keeps the rng sequence aligned for the spots after it.
                if (i == 0) { dist = 0; r = c.Pool ? 9 : 4.5f; }       // ядро
                // The chance rises with dry: about half the spots drop at dry 0.5, and from about
                // 0.95 every spot, the core included, is gone.
                if (rng.NextDouble() < dry * 1.05)
                    continue;                                          // комки высыхают и исчезают
                r *= 1f - 0.35f * dry;                                 // сохнет, сворачивается
                // Colour switches to dark after age 8000; alpha goes from 0.85 when fresh to 0.6
                // when fully dry.
                var col = age < 8000 ? BloodFresh : BloodDark;
                col.A = 0.85f - 0.25f * dry;
                DrawCircle(new Vector2((float)(Math.Cos(ang) * dist), (float)(Math.Sin(ang) * dist)), r, col);
            }
            // Брызги вокруг.
            if (!c.Pool)
                for (var k = 0; k < 5; k++)
                {
                    // Splashes are drawn under the same flattened transform and thin out a little
                    // faster than the spots (dry * 1.1).
                    var q = new Vector2(rng.Next(-13, 14), rng.Next(-12, 13));
                    if (rng.NextDouble() < dry * 1.1)
                        continue;
                    DrawCircle(q, 0.9f + (float)rng.NextDouble(), BloodDark with { A = 0.8f - 0.25f * dry });
                }
            // Reset so later drawing in this pass is not flattened or offset.
            DrawSetTransform(Vector2.Zero);
        }

        // Corpses are keyed by tile, so at most one per tile; the filter matches the one used for
        // blood.
        foreach (var ((x, y), corpse) in World.Corpses)
        {
            if (x < x0 || x > x1 || y < y0 || y > y1 || !Visible(x, y) || map.ElevationAt(x, y) != floor)
                continue;
            DrawCorpse(x, y, corpse, lift, now);
        }
    }

    /// <summary>Труп — старая анимация, повёрнутая лицом к земле, тускло (0.65).</summary>
    private void DrawCorpse(int x, int y, Corpse c, Vector2 lift, double now)
    {
        // Anchor is the tile centre plus 3 px down, near where the feet were.
        var pos = new Vector2(x * T + 16, y * T + 16 + 3) + lift;               // в ногах
        // Players last 600000, others 240000; fade only falls in the final 15000 and never below
        // 0.35 (a player at age 594000 gives 6000/15000 = 0.4).
        var fade = (float)Math.Clamp(((c.Kind == EntityKind.Player ? 600000 : 240000) - (now - c.Since)) / 15000, 0.35, 1);
        // A throwaway Entity, only used to query SpriteBank by kind and look.
        var e = new Entity { Kind = c.Kind, Look = c.Look };
        // Отдельный спрайт трупа — уже лёжа,
        // без поворота, без подгонки высоты.
        var dead = SpriteBank.CorpseFor(e);
        // Three fallbacks in order: a dedicated corpse sprite, then the sheet's death frame laid
        // on its side, then drawn lines.
        if (dead is { } ds)
        {
            var (tex, rect, cell) = ds;
            var boss = c.Kind == EntityKind.Monster && GameData.Default.Monster(c.Look) is { SpriteSize: >= 2 };
            // Natural size is capped at 50 px, or 100 px for monsters with SpriteSize of 2 or
            // more.
            var fit = Math.Min(rect.Size.X / cell * SpriteBank.ScaleFor(e), boss ? 100f : 50f);
            // Centred horizontally on the anchor and raised by an extra tenth of its size.
            var pos2 = pos - new Vector2(fit / 2, fit / 2 + fit * 0.1f);
            DrawTextureRectRegion(tex, new Rect2(pos2, new Vector2(fit, fit)), rect,
                new Color(1, 1, 1, fade));
            return;
        }
        var sheet = SpriteBank.For(e);
        if (sheet != null)
        {
            // Floor of 8 keeps a nearly empty frame from causing a huge scale.
            var content = Math.Max(8, sheet.FootY - sheet.TopY);   // содержимое кадра, не клетка с воздухом
            var boss = c.Kind == EntityKind.Monster && GameData.Default.Monster(c.Look) is { SpriteSize: >= 2 };
            // The Min only shrinks: with content 40, 1.2 * 32 / 40 = 0.96; with content 20 the
            // factor is capped at 1.
            var mul = SpriteBank.ScaleFor(e) * Math.Min(1f, (boss ? 2.1f : 1.2f) * 32 / content);
            var src = new Rect2(0, 2 * sheet.Cell, sheet.Cell, sheet.Cell);         // spr2 — смерть, лицом на запад
            var gray = new Color(0.62f, 0.56f, 0.55f, fade);                        // серее живого
            // Rotated a quarter turn counter-clockwise and scaled around the anchor; the rect
            // below is in this local space.
            DrawSetTransform(pos, -(float)Math.PI / 2, new Vector2(mul, mul));      // в профиль ложится
            // Центр содержимого кадра — в точку трупа.
            DrawTextureRectRegion(sheet.Texture, new Rect2(-sheet.Cell / 2f, -(sheet.TopY + sheet.FootY) / 2f, sheet.Cell, sheet.Cell), src, gray);
            DrawSetTransform(Vector2.Zero);
            return;
        }
        // процедурный игрок
        var col = new Color(0.86f, 0.83f, 0.74f, fade);
        // No sprite at all: two crossed strokes and a head circle in the faded colour.
        DrawLine(pos + new Vector2(-9, -2), pos + new Vector2(8, 3), col, 2.5f);
        DrawLine(pos + new Vector2(-6, 4), pos + new Vector2(7, -3), col, 2f);
        DrawCircle(pos + new Vector2(-10, -3), 3.5f, col);
    }

    /// <summary>Стопка предметов стоит кучкой, не в линию: видно до трёх верхних, каждый следующий левее и выше.</summary>
    private void DrawPile(int gx, int gy, List<ItemSlotData> stack)
    {
        // The end of the list is the top of the stack; a stack of 5 shows indices 2, 3, 4.
        var show = Math.Min(stack.Count, 3);        // дальше не видно
        for (var i = 0; i < show; i++)              // нижний — снизу
        {
            // Drawn bottom first so the top item ends up over the others; offsets run (4,4),
            // (2,2), (0,0).
            var item = stack[stack.Count - show + i];
            var pos = new Vector2(gx * T, gy * T) + new Vector2(4 - i * 2, 4 - i * 2);   // выше и левее
            // Icon source comes from UI.ItemIcons by item id; each icon is drawn at 24 by 24.
            DrawTextureRectRegion(_items!, new Rect2(pos, new Vector2(24, 24)), UI.ItemIcons.Src(item.Id));
        }
    }

    /// <summary>
    /// A ramp rises toward the first side neighbour that is exactly one level higher.
    /// </summary>
    private void DrawRamp(WorldMap map, int x, int y)
    {
        var e = map.ElevationAt(x, y);
        // With no such neighbour the pair stays (0,-1), so the tile is drawn as rising north.
        var riseX = 0; var riseY = -1;
        foreach (var (dx, dy) in Sides)
            if (map.ElevationAt(x + dx, y + dy) == e + 1) { (riseX, riseY) = (dx, dy); break; }
        var gt = map.GroundAt(x, y);
        // Пирамида Тира: у её подножия — она, не пандус.
        if (_pyramid != null)
        {
            // Only a ramp rising west whose west neighbour is pyramid ground draws the whole
            // pyramid sprite instead, and then skips the ramp.
            if (riseX == -1 && riseY == 0 && map.GroundAt(x - 1, y) == _pyramidId)  // западный сосед — пирамида: рисуем её целиком
            {
                DrawTextureRectRegion(_pyramid, new Rect2(new Vector2(x * T - 40, y * T - 56), new Vector2(96, 112)),
                    new Rect2(36 * T, 0, 96, 112));
                return;
            }
        }
        // Texture set by ground: bridge uses set 9, pyramid ground uses KSandstone, all else set
        // 1.
        var tx = _blockTex![gt == _bridge ? 9 : gt == _pyramidId ? KSandstone : 1];
        const float wallH = 8;
        // Slice i keeps the part of the tile nearest the high side, (1 - i/4) of its depth, and is
        // raised by 8 * (i + 1); the overlapping slices form four steps up toward the higher
        // neighbour.
        for (var i = 0; i < 4; i++)   // брусочки срезают уступами, не плоскостью
        {
            var start = i / 4f;
            Rect2 slice = (riseX, riseY) switch
            {
                (-1, 0) => new Rect2(x * T, y * T, T * (1 - start), T),
                (0, -1) => new Rect2(x * T, y * T, T, T * (1 - start)),
                (0, 1) => new Rect2(x * T, y * T + T * start, T, T * (1 - start)),
                _ => new Rect2(x * T + T * start, y * T, T * (1 - start), T),
            };
            DrawPrism(slice, wallH * (i + 1), wallH * i, wallH * i,
                tx[0], tx[1], tx[2], Colors.White);
        }
    }

    /// <summary>Какой тайл под точкой мира. Этажи проверяются сверху вниз: поднятый пол сдвинут вверх на свою высоту.</summary>
    public (int X, int Y) TileAt(Vector2 world)
    {
        var map = World?.Map;
        // Floors are tried from 9 down to 1 so a raised floor covering lower ground wins; a floor
        // only counts if the tile under the un-lifted point really has that elevation.
        for (var e = 9; e >= 1 && map != null; e--)
        {
            var p = world - Entity.Lift(e);
            // Math.Floor, not a cast, so negative coordinates round down (-0.5 becomes tile -1,
            // not 0).
            var tx = (int)Math.Floor(p.X / T);
            var ty = (int)Math.Floor(p.Y / T);
            if (map.ElevationAt(tx, ty) == e)   // чужой пол — мимо
                return (tx, ty);
        }
        // No raised floor matched, or there is no map: the plain unlifted tile.
        return ((int)Math.Floor(world.X / T), (int)Math.Floor(world.Y / T));
    }

    private void DrawShadow(Rect2 r, bool down)
    {
        // Тень стены — за уступы: стык между ступеньками читается, а не сплошной линией.
        for (var i = 0; i < 4; i++)
        {
            var start = i / 4f;
            // Bands fade in four steps: alpha 0.28, 0.21, 0.14, 0.07.
            var a = 0.28f * (1 - start);             // за уступы тает тень
            // down makes horizontal bands along the height; otherwise vertical bands along the
            // width.
            Rect2 w = down
                ? new Rect2(r.Position.X, r.Position.Y + r.Size.Y * start, r.Size.X, r.Size.Y / 4)
                : new Rect2(r.Position.X + r.Size.X * start, r.Position.Y, r.Size.X / 4, r.Size.Y);
            DrawRect(w, new Color(0, 0, 0, a), true);
        }
    }

    private void DrawBuilding(Building b, double now)
    {
        // Снаружи ли я и близко ли: крыша снимается — но не рывком, а тает в полтайла.
        var x0 = b.X0 * T;
        // Bounds are inclusive tiles, so the far edge is one tile past X1 and Y1.
        var x1 = (b.X1 + 1) * T;
        var y0 = b.Y0 * T;
        var y1 = (b.Y1 + 1) * T;
        // Without a local player the distance stays large and the roof is fully opaque.
        var dist = 99f;
        if (World!.Me is { } m)
        {
            var p = m.PixelPos(now) + new Vector2(16, 16);
            var dx = Math.Max(0, Math.Max(x0 - p.X, p.X - x1));
            var dy = Math.Max(0, Math.Max(y0 - p.Y, p.Y - y1));
            // Chebyshev distance from the player's centre to the rectangle, in tiles; 0 when
            // inside.
            dist = Math.Max(dx, dy) / T;             // по дальней оси
        }
        float alpha;
        {
            // The roof fades in between 1.2 and 1.8 tiles; with town roof art, between 1.3 and
            // 1.55. At 1.5 tiles that is 0.5 or 0.8.
            alpha = Math.Clamp((dist - 1.2f) / 0.6f, 0, 1);
            if (_townRoofs != null)
                alpha = Math.Clamp((dist - 1.3f) / 0.25f, 0, 1);
        }
        // Player inside or right next to the building: no roof at all.
        if (alpha <= 0)
            return;

        // Фасад нарисован в спрайте — дом в полный рост, не призма из трёх плит.
        if (_townRoofs != null && _roofOf.TryGetValue((b.X0, b.Y0, b.X1, b.Y1), out var art))
        {
            var dst = new Rect2(art.Pos, art.Src.Size);
            var me = World!.Me;
            if (me != null)
            {
                var foot = me.PixelPos(now) + new Vector2(16, 0);   // где стопы
                // Only when the player's row is north of the building and their feet are inside
                // the sprite shrunk by 6 px is the roof capped at 0.45.
                if (me.Y < b.Y0)
                {
                    var zone = dst.Grow(-6);   // зашёл за дом — крыша полупрозрачна
                    if (zone.HasPoint(foot))
                        alpha = Math.Min(alpha, 0.45f);
                }
            }
            DrawTextureRectRegion(_townRoofs!, dst, art.Src, new Color(1, 1, 1, alpha));
            if (art.Smoke is { } so)
            {
                // GetTicksMsec is in milliseconds, so one smoke cycle takes 900 ms.
                var ss = Time.GetTicksMsec() / 900.0;
                for (var i = 0; i < 3; i++)                  // клубы поднимаются и тают вверх
                {
                    // Puffs are a third of a cycle apart, and X0 % 3 shifts the phase by 0.1 or
                    // 0.2 so neighbouring houses don't puff in step.
                    var phase = (float)((ss + i / 3.0 + b.X0 % 3 * 0.1) % 1);
                    // Over a cycle a puff drifts 8 px left and 22 px up, grows from radius 3 to 7
                    // and fades to nothing.
                    DrawCircle(new Vector2(so.X - phase * 8, so.Y - 4 - phase * 22), 3 + phase * 4,
                        new Color(0.85f, 0.85f, 0.85f, (1 - phase) * 0.4f * alpha));
                }
            }
            return;
        }

        // Запасная крыша — призма с тайлами сверху.
        var tex = _roofTex![b.Roof % 3];
        // Middle row by integer division: Y0 = 4, Y1 = 7 gives 5.
        var ridgeRow = (b.Y0 + b.Y1) / 2;           // конёк — средний ряд
        const float roofH = 52;
        var rect = new Rect2(x0, y0, x1 - x0, y1 - y0);
        var tint = new Color(0.55f, 0.48f, 0.45f, alpha);
        // The roof mass is a 52 px prism; tiles are then laid on its top, which is lifted by
        // Up(roofH).
        DrawPrism(rect, roofH, 40, 40, tex, tex, tex, new Color(0, 0, 0, 0), tint);
        for (var cy = b.Y0; cy <= b.Y1; cy++)
            for (var cx = b.X0; cx <= b.X1; cx++)
            {
                // Rows north of the ridge are lit at 1.08, the ridge row at 1, rows south of it
                // darkened to 0.84.
                var shade = cy < ridgeRow ? 1.08f : cy == ridgeRow ? 1f : 0.84f;
                DrawTextureRect(tex, new Rect2(new Vector2(cx * T, cy * T) + Up(roofH), new Vector2(T, T)), false,
                    new Color(shade, shade, shade, alpha));
            }


        // Карниз тёмной полоской ниже гребня — отделяет крышу от фасада; сверху трубка с дымом.
        var lift = Up(roofH);
        var fx0 = x0 + lift.X;
        var fx1 = x1 + lift.X;
        // The eave line runs through the middle of the ridge row, shifted by the same lift as the
        // roof tiles.
        var roofLine = ridgeRow * T + 16 + lift.Y;
        DrawRect(new Rect2(fx0, roofLine - 2, fx1 - fx0, 4), new Color(0.3f, 0.2f, 0.16f, alpha));
        DrawRect(new Rect2(fx0, roofLine - 3, fx1 - fx0, 1), new Color(1, 1, 1, 0.25f * alpha));   // свет на карнизе
        // X0 * 7 % 5 gives 0..4, placing the chimney between a quarter and three quarters of the
        // width; X0 = 3 gives 0.375.
        var chimX = fx0 + (fx1 - fx0) * (0.25f + 0.5f * (b.X0 * 7 % 5) / 4f);
        DrawRect(new Rect2(chimX, roofLine - 26, 10, 22), new Color(0.55f, 0.27f, 0.2f, alpha));   // кирпич трубы
        DrawRect(new Rect2(chimX - 1, roofLine - 28, 12, 4), new Color(0.35f, 0.18f, 0.14f, alpha));  // шапочка
        var t = Time.GetTicksMsec() / 900.0;
        for (var i = 0; i < 3; i++)                 // клубы поднимаются и тают вверх, широкие
        {
            // Same puff motion as the art path, without the per-house phase shift.
            var p = (float)((t + i / 3.0) % 1);
            DrawCircle(new Vector2(chimX + 5 - p * 8, roofLine - 30 - p * 22), 3 + p * 4,
                new Color(0.85f, 0.85f, 0.85f, (1 - p) * 0.45f * alpha));
        }
    }

    /// <summary>Кромки: по сторонам, где сосед совпадает, и по внешним углам.</summary>
    private void DrawEdgePieces(Rect2 dst, int x, int y, ushort t, Func<int, int, bool> match)
    {
        Span<bool> m = stackalloc bool[4];
        Span<bool> foam = stackalloc bool[4];
        var hit = 0;
        for (var i = 0; i < 4; i++)
        {
            // m[i] holds whether side i's neighbour matches.
            m[i] = match(x + Sides[i].dx, y + Sides[i].dy);
            foam[i] = false;
            if (m[i])
                hit++;
        }

        for (var i = 0; i < 4; i++)
            if (m[i])
                DrawBorderPiece(dst, t, x, y, i, 0);
        // A corner piece goes only where the diagonal matches and neither adjacent side does,
        // since a side piece already covers that corner; this assumes Corners[c] lies between
        // Sides[c] and Sides[(c+1)%4].
        for (var c = 0; c < 4; c++)
        {
            var (ox, oy) = Corners[c];
            if (match(x + ox, y + oy) && !m[c] && !m[(c + 1) % 4])
                DrawBorderPiece(dst, t, x, y, 4 + c, 0);
        }
    }

    // Контур тайла: прямые углы, а где скругление — дуга в четверть круга.
    private static Vector2[] RoundedTile(ReadOnlySpan<bool> round)
    {
        var pts = new List<Vector2>();
        // Corners are walked in a fixed order so the points form one closed outline.
        foreach (var c in new[] { 3, 0, 1, 2 })
        {
            if (!round[c])
            {
                pts.Add(SquareCorner[c]);
                continue;
            }
            for (var i = 0; i <= 6; i++)
            {
                // The +90 and -90 cancel: seven points from RoundAngle[c] in 15° steps, a quarter
                // arc, the same angles the shading arcs use.
                var ang = Mathf.DegToRad(RoundAngle[c] + 90f + i * 15f - 90f);
                pts.Add(RoundCenter[c] + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * RoundR);
            }
        }
        return pts.ToArray();
    }

    // Клип текстурой: полигон с UV.
    private void DrawClipped(Vector2[] shape, int x, int y, Texture2D tex, Vector2 src, Color tint)
    {
        var tsz = tex.GetSize();
        var dst = new Vector2[shape.Length];
        var uvs = new Vector2[shape.Length];
        var cols = new Color[shape.Length];
        var o = new Vector2(x * T, y * T);
        for (var i = 0; i < shape.Length; i++)
        {
            dst[i] = o + shape[i];
            // UVs sample the same-shaped region at src pixel offset, so the texture is cut to the
            // outline rather than stretched.
            uvs[i] = (src + shape[i]) / tsz;
            cols[i] = tint;
        }

        DrawPolygon(dst, cols, uvs, tex);
    }

    /// <summary>Кромки скруглённого тайла: стороны по форме тайла, внешние углы и дуги скруглённых углов.</summary>
    private void DrawRoundedEdge(Vector2[] shape, ReadOnlySpan<bool> round, int x, int y, Func<int, int, bool> match)
    {
        for (var i = 0; i < 4; i++)                   // стороны — по форме тайла
            if (match(x + Sides[i].dx, y + Sides[i].dy))
                DrawClipped(shape, x, y, _borders!, new Vector2(PieceCol(x, y, i, 0) * T, _cliffEdge * T), Colors.White);
        for (var c = 0; c < 4; c++)                 // внешние углы
        {
            var (ox, oy) = Corners[c];
            // Outer corners use the same rule as DrawEdgePieces, drawn as full square pieces.
            if (match(x + ox, y + oy) && !match(x + Sides[c].dx, y + Sides[c].dy) && !match(x + Sides[(c + 1) % 4].dx, y + Sides[(c + 1) % 4].dy))
                DrawBorderPiece(new Rect2(x * T, y * T, T, T), _cliffEdge, x, y, 4 + c, 0);
        }

        // Дуги скруглённых углов — из текстуры земли.
        var o = new Vector2(x * T, y * T);
        // The arc shading samples the ground texture at the tile's variant column on the
        // cliff-edge row.
        var ov = new Vector2(Variant(x, y) * T, _cliffEdge * T);
        var groundSize = _ground!.GetSize();
        for (var c = 0; c < 4; c++)
        {
            if (!round[c])
                continue;
            var ctr = RoundCenter[c];
            var pts = new Vector2[14];
            var uvs = new Vector2[14];
            var cols = new Color[14];
            var rim = new Vector2[7];             // наружный контур — для тени
            for (var i = 0; i <= 6; i++)   // внешняя и внутренняя дуга
            {
                var ang = Mathf.DegToRad(RoundAngle[c] + i * 90f / 6);
                var dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                pts[i] = ctr + dir * RoundR;
                // Outer points fill 0..6 and inner points fill 13 back to 7, so the 14 points go
                // round an 8 px wide arc band.
                pts[13 - i] = ctr + dir * (RoundR - 8);
                // The dark rim follows a radius of 6.5 from the arc centre.
                rim[i] = o + ctr + dir * 6.5f;
            }

            for (var i = 0; i < pts.Length; i++)
            {
                // UVs are taken before the tile origin is added, so the texture is sampled in
                // tile-local pixels.
                uvs[i] = (ov + pts[i]) / groundSize;
                pts[i] += o;
                cols[i] = Colors.White;
            }

            DrawPolygon(pts, cols, uvs, _ground!);
            DrawPolyline(rim, new Color(0.27f, 0.28f, 0.26f, 1), 1.5f);   // тёмная кайма
        }
    }

    private static int PieceCol(int x, int y, int piece, int foam)
    {
        // The coordinates are masked to 16 bits, multiplied and shifted by 30, leaving 0..3: one
        // of four sets.
        var h = unchecked((uint)((x * 7 + y * 13 + piece * 5) & 0xFFFF) * 2654435761u >> 30);
        // Column is set * BorderCols + piece + foam, matching DrawBorderPiece, so clipped sides
        // and square pieces on one tile pick the same set.
        return (int)h * BorderCols + piece + foam;
    }

    private void DrawBorderPiece(Rect2 dst, ushort t, int x, int y, int piece, int foam)
    {
        // Вариант кромки — из хэша клетки: один из четырёх наборов.
        var c = (int)unchecked((uint)((x * 7 + y * 13 + piece * 5) & 0xFFFF) * 2654435761u >> 30) * BorderCols
                + piece + foam;
        DrawTextureRectRegion(_borders!, dst, new Rect2(c * T, t * T, T, T));
    }

    private void LoadDecor()
    {
        if (!ResourceLoader.Exists("res://assets/decor.png"))
            return;
        // Without decor.png no tables are filled and DrawDecor draws nothing.
        _decor = GD.Load<Texture2D>("res://assets/decor.png");
        using var file = FileAccess.Open("res://assets/decor.json", FileAccess.ModeFlags.Read);
        if (file == null)
            return;
        using var doc = System.Text.Json.JsonDocument.Parse(file.GetAsText());
        var defs = TileDefs.Default;
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            // The "_sway" key lists decor indices that get drawn swaying.
            if (prop.Name == "_sway")
            {
                foreach (var v in prop.Value.EnumerateArray())
                    _swayDecor.Add(v.GetInt32());
                continue;
            }

            // Other keys are ground names; "forest" goes into slot 255, and names with no matching
            // ground are skipped.
            var g = prop.Name == "forest" ? (ushort)255
                : defs.Ground.Values.FirstOrDefault(t => t.Name == prop.Name)?.Id ?? (ushort)0;
            if (g == 0)
                continue;
            _decorDensity[g] = prop.Value.GetProperty("density").GetSingle();
            var raw = prop.Value.GetProperty("items");
            var items = new List<int>();
            var cum = new List<float>();
            var total = 0f;
            foreach (var e in raw.EnumerateArray())
            {
                // Each item is a pair: decor index, then weight.
                items.Add(e[0].GetInt32());
                total += e[1].GetSingle();
                cum.Add(total);
            }

            // Weights become a cumulative table ending at 1: weights 2, 1, 1 give 0.5, 0.75, 1.
            for (var i = 0; i < cum.Count; i++)
                cum[i] /= total;
            _decorItems[g] = items.ToArray();
            _decorWeights[g] = cum.ToArray();
        }
    }

    // Не System.Random — тот выбор меняется от порядка прихода тайлов.
    private static uint Hash(int x, int y, uint salt)
    {
        // Arithmetic wraps on purpose in unchecked; the xor-shifts mix high bits into low ones.
        var a = unchecked(x * 374761393 + y * 668265263 + (int)salt * -2048144777);
        var b = unchecked((a ^ (int)((uint)a >> 13)) * 1274126177);
        return unchecked((uint)(b ^ (int)((uint)b >> 16)));
    }

    private void DrawDecor(WorldMap map, int x, int y, ushort g, Func<int, int, bool> visible)
    {
        // No decor on ground with zero density or on a tile holding an object.
        if (_decor == null || _decorDensity[g] <= 0
            || map.ObjectAt(x, y) != 0)
            return;   // под объектом декора нет
        // Grass next to enough tall plants uses the forest table in slot 255.
        var forest = g == _grassId && _decorDensity[255] > 0 && ForestFloor(map, x, y)
            ? (ushort)255 : g;
        var h = Hash(x, y, 1);
        // Low 16 bits against density: a density of 0.1 keeps about one tile in ten.
        if ((float)(h & 0xFFFF) / 0x10000 >= _decorDensity[forest])
            return;
        // All nine tiles must be visible, the same ground and at elevation 0, so decor never sits
        // at an edge or on a slope.
        for (var dy = -1; dy <= 1; dy++)   // только посреди видимого ровного участка того же грунта
            for (var dx = -1; dx <= 1; dx++)
                if (!visible(x + dx, y + dy) || map.GroundAt(x + dx, y + dy) != g
                    || map.ElevationAt(x + dx, y + dy) != 0)
                    return;
        // High bits give a pick independent of the density test; the scan stops at the first
        // cumulative weight at or above it (0.6 against 0.5, 0.75, 1 picks index 1).
        var pick = (float)(h >> 16 & 0xFFFF) / 0x10000;
        var w = _decorWeights[forest];
        var i = 0;
        while (i < w.Length - 1 && pick > w[i])
            i++;
        // A second salt gives offsets independent of the pick: -5..5 horizontally, -4..4
        // vertically, plus a mirror bit.
        var hp = Hash(x, y, 7);
        var jx = (int)(hp % 11) - 5;
        var jy = (int)((hp >> 8) % 9) - 4;
        var flip = (hp >> 16 & 1) == 1;
        // Mirroring uses a negative width, so x moves one tile right to keep the sprite over the
        // same cell.
        var dst = new Rect2(x * T + jx + (flip ? T : 0), y * T + jy, flip ? -T : T, T);
        var index = _decorItems[forest][i];
        if (_swayDecor.Contains(index))
            DrawDecorSwaying(_decor, dst, new Rect2(index * T, 0, T, T), Sway(x, y, Entity.Now));
        else
            DrawTextureRectRegion(_decor, dst, new Rect2(index * T, 0, T, T));
    }

    /// <summary>Лес: не меньше трёх высоких растений в окрестности 3×3.</summary>
    private bool ForestFloor(WorldMap map, int x, int y)
    {
        var n = 0;
        for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
                if (_tallPlants.Contains(map.ObjectAt(x + dx, y + dy)) && ++n >= 3)
                    return true;
        return false;
    }

    // Кромка воды — от берега внутрь, по сторонам воды (так и угол читается)
    private void DrawShore(WorldMap map, int x, int y)
    {
        bool Land(int nx, int ny)
        {
            // Ground 0, water and bridge all count as not land.
            var gg = map.GroundAt(nx, ny);
            return gg != 0 && gg != _water && gg != _bridge;
        }

        // Each land side gets a 2 px strip on the water tile's inner edge; two strips meet where
        // the shore turns a corner.
        if (Land(x - 1, y))
            DrawRect(new Rect2(x * T, y * T, 2, T), Shore);
        if (Land(x + 1, y))
            DrawRect(new Rect2(x * T + T - 2, y * T, 2, T), Shore);
        if (Land(x, y - 1))
            DrawRect(new Rect2(x * T, y * T, T, 2), Shore);
        if (Land(x, y + 1))
            DrawRect(new Rect2(x * T, y * T + T - 2, T, 2), Shore);
    }

    /// <summary>
    /// Borders of the neighbouring grounds that outrank this tile's ground, lowest priority first,
    /// each along the sides and outer corners where it lies; match filters the neighbours.
    /// </summary>
    private void DrawBorders(WorldMap map, int x, int y, ushort ground, Func<int, int, bool> match)
    {
        _borderTypes.Clear();
        for (var i = 0; i < 8; i++)
        {
            var (dx, dy) = i < 4 ? Sides[i] : Corners[i - 4];
            var g = map.GroundAt(x + dx, y + dy);
            if (g != ground && _priority[g] > _priority[ground] && match(x + dx, y + dy) && !_borderTypes.Contains(g))
                _borderTypes.Add(g);
        }
        _borderTypes.Sort((a, b) => _priority[a].CompareTo(_priority[b]));
        foreach (var t in _borderTypes)
            DrawEdgePieces(new Rect2(x * T, y * T, T, T), x, y, t, (nx, ny) => map.GroundAt(nx, ny) == t && match(nx, ny));
    }

    /// <summary>Decor in the wind: its top is shifted sideways by sway pixels, its foot stays.</summary>
    private void DrawDecorSwaying(Texture2D tex, Rect2 dst, Rect2 src, float sway)
    {
        var size = tex.GetSize();
        var pts = new[]
        {
            new Vector2(dst.Position.X, dst.End.Y), dst.End,
            new Vector2(dst.End.X + sway, dst.Position.Y), dst.Position + new Vector2(sway, 0),
        };
        var uvs = new[]
        {
            new Vector2(src.Position.X, src.End.Y) / size, src.End / size,
            new Vector2(src.End.X, src.Position.Y) / size, src.Position / size,
        };
        DrawPolygon(pts, new[] { Colors.White, Colors.White, Colors.White, Colors.White }, uvs, tex);
    }

    /// <summary>Sideways sway of decor at a tile: a slow sine up to 1.5 px, out of step from tile to tile.</summary>
    private static float Sway(int x, int y, double now) =>
        1.5f * MathF.Sin((float)(now / 650.0) + (Hash(x, y, 11) & 0xFF) / 40f);
}
