/*
 * Draws the world each frame onto this Godot canvas, with every method driven by the same clock
 * value `now` in milliseconds. DrawEntity chooses one selection outline and a tint from hurt
 * state, floor and `_ghostAlpha`, then hands the body to one path: sleeper, statue, sprite sheet
 * (possibly mounted) or the older fixed sheets. The sheet paths share one walk-frame formula and
 * DrawCastShadow. DrawProjectiles and DrawSpellEffects first drop expired entries from World's
 * lists in place, then draw the rest. Spell effects follow their target, and FxDuration sets both
 * when they are removed and how far they have progressed. Every temporary DrawSetTransform is
 * reset to identity before the next plain draw, so no later draw inherits a mirror or shear.
 */
using Godot;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Client.World
{
    /// <summary>World drawing.</summary>
    public partial class WorldRenderer : Node2D
    {
        /// <summary>
        /// Draws one entity at its interpolated pixel position. Only one outline is drawn, and
        /// target (red) outranks follow (green), which outranks hover (thinner, translucent white).
        /// The outline goes down before the body, so the sprite paints over it where they overlap.
        /// </summary>
        private void DrawEntity(Entity e, double now)
        {
            Vector2 pos = e.PixelPos(now);
            // The tile cell at pos, T by T; it frames the outline and is the destination for the
            // fallback sprites.
            var rect = new Rect2(pos, new Vector2(T, T));
            if (e.Id == World.TargetId)
                DrawRect(rect.Grow(-0.5f), new Color(1f, 0.15f, 0.1f, 1), false, 1.5f);
            else if (e.Id == FollowId)
                DrawRect(rect.Grow(-0.5f), new Color(0.25f, 0.95f, 0.35f, 1), false, 1.5f);
            else if (e.Id == HoverId)
                DrawRect(rect.Grow(-0.5f), new Color(1, 1, 1, 0.6f), false, 1);
            // A red hurt tint lasts while now is before HurtUntil. The ghost colour below replaces
            // it entirely, alpha included, so a hurt body on another floor shows no red.
            Color tint = now < e.HurtUntil ? new Color(1f, 0.55f, 0.55f) : Colors.White;
            // Bodies on another floor than the viewer's show as ghosts.
            if (!World.OnMyFloor(e)) tint = new Color(0.7f, 0.72f, 0.8f, 0.55f);
            // Scales whatever alpha was chosen: a normal body ends at _ghostAlpha, a ghost at 0.55
            // × _ghostAlpha.
            tint.A *= _ghostAlpha;
            // Sleepers never receive the tint, so hurt flashes and ghosting do not apply to them.
            if (e.Kind == EntityKind.Sleeper) { DrawSleeper(e, pos, now); return; }
            // Statues first; without a sheet nothing is drawn for them.
            if (e.Kind == EntityKind.Statue)
            { if (SpriteBank.For(e) is { } ss) DrawStatue(e, ss, pos, tint); return; }
            // Bodies with a sprite sheet are drawn from it.
            if (SpriteBank.For(e) is { } sheet) { DrawSheet(e, sheet, pos, now, tint); return; }
            // No sheet in this client yet — a round shadow, then the fallback sprites.
            DrawCircle(pos + new Vector2(16, 29), 7f, new Color(0, 0, 0, 0.25f));
            // NPCs use column 0 of row e.Look in _npcs, with no animation or facing.
            if (e.Kind == EntityKind.Npc)
            {
                DrawTextureRectRegion(_npcs, rect, new Rect2(0, e.Look * T, T, T), tint);
                return;
            }
            // Look 0 takes its column from the animation frame and its row from the facing value.
            if (e.Look == 0)
            {
                // The player knight, rows by facing.
                var src = new Rect2(e.AnimFrame(now) * T, (int)e.Facing * T, T, T);
                DrawTextureRectRegion(_knight, rect, src, tint);
            }
            else if (GameData.Default.Monster(e.Look)?.SpriteSize == 2)
            {
                // Boss 64×64 sheet. Drawn twice as large, centered on the tile, with its feet
                // at the tile's bottom.
                var src = new Rect2(e.AnimFrame(now) * 64, e.Look * 64, 64, 64);
                var origin = pos + new Vector2(-16, -T);
                if (e.FacingLeft)
                {
                    // The mirror moves the origin to the sprite's right edge and flips x, so the
                    // 0..64 rect lands on origin..origin+64 reversed. The reset below keeps later
                    // draws unmirrored.
                    DrawSetTransform(origin + new Vector2(64, 0), 0, new Vector2(-1, 1));
                    DrawTextureRectRegion(_big, new Rect2(Vector2.Zero, new Vector2(64, 64)), src, tint);
                    DrawSetTransform(Vector2.Zero, 0, Vector2.One);
                }
                else DrawTextureRectRegion(_big, new Rect2(origin, new Vector2(64, 64)), src, tint);
            }
            else
            {
                // 32×32 creature sheet: rows by look.
                var src = new Rect2(e.AnimFrame(now) * T, e.Look * T, T, T);
                if (e.FacingLeft)
                {
                    // Same mirroring for the 32-pixel cell, about pos.X + 32.
                    DrawSetTransform(pos + new Vector2(T, 0), 0, new Vector2(-1, 1));
                    DrawTextureRectRegion(_creatures, new Rect2(0, 0, T, T), src, tint);
                    DrawSetTransform(Vector2.Zero, 0, Vector2.One);
                }
                else DrawTextureRectRegion(_creatures, rect, src, tint);
            }
        }

        /// <summary>A sleeping body: the bed, with z's drifting up instead of a body.</summary>
        private void DrawSleeper(Entity e, Vector2 pos, double now)
        {
            // The bed is drawn at the entity's own tile, and the z's add FurnitureShift for that
            // tile so they stay over the bed.
            var map = World.Map;
            DrawFurniture(map, e.X, e.Y, TileDefs.Default.ObjectId("bed_sleeping"));
            var font = ThemeDB.FallbackFont;
            float shift = FurnitureShift(e.X, e.Y);
            for (int i = 0; i < 3; i++)
            {
                // p is a phase in [0,1) that cycles every 1400 ms, with the three z's a third
                // apart. At now = 700 the phases are 0.5, 0.833 and 0.167. As p rises, a z drifts
                // 10 px right and 22 px up, grows from size 9 to 15 and fades from alpha 1 to 0.
                float p = (float)((now / 1400.0 + i / 3.0) % 1.0);
                var sp = pos + new Vector2(19.2f + shift + p * 10, -2 - p * 22);
                DrawString(font, sp, "z", HorizontalAlignment.Left, -1, 9 + (int)(p * 6),
                           new Color(0.9f, 0.95f, 1, 1 - p),
                           TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
            }
        }

        /// <summary>A stone statue: the sheet's third row, dyed to stone, raised a little above
        /// the tile so the figure stands on a plinth.</summary>
        private void DrawStatue(Entity e, SpriteBank.Sheet s, Vector2 pos, Color tint)
        {
            // Uses the same foot anchor as DrawSheet (centred on the tile, feet 3 px above its
            // bottom) lifted 15 px more, at unscaled cell size, and rounded to whole pixels.
            var g = new Vector2(pos.X + T / 2f - s.Cell / 2f,
                                pos.Y + T - 3 - s.FootY - 15).Round();
            // Always the first cell of the sheet's third row; row 2 is also the default facing row
            // in DrawSheet.
            var src = new Rect2(0, 2 * s.Cell, s.Cell, s.Cell);
            DrawTextureRectRegion(OutfitDye.Stone(e, s), new Rect2(g, new Vector2(s.Cell, s.Cell)), src, tint);
        }

        /// <summary>Feet anchored near the tile's bottom, centered on x. A mounted player is
        /// drawn as two sprites: the beast beneath, the figure above.</summary>
        private void DrawSheet(Entity e, SpriteBank.Sheet s, Vector2 pos, double now, Color tint)
        {
            // Mounted bodies are handled entirely by DrawMounted, so the rest of this method
            // covers only unmounted ones.
            if (SpriteBank.MountFor(e) is { } beast) { DrawMounted(e, beast, pos, now, tint); return; }
            int frame = 0;
            double f = e.Progress(now);
            // For 110 ms after a move ends, progress is held at 0.999 so the last walk frame stays
            // up. Without this, the body would snap to idle frame 0 between back-to-back steps.
            // The MoveDuration check skips bodies that have never moved.
            if (f >= 1 && e.MoveDuration > 0 && now - (e.MoveStart + e.MoveDuration) < 110) f = 0.999;
            if (f < 1 && s.Frames > 0)
            {
                int half = s.Frames / 2;
                // Column 0 is idle and walk columns run 1..Frames, so the sheet needs Frames + 1
                // columns. Each step plays half the cycle, and the half is chosen by StepCount
                // parity. With Frames = 4 and f = 0.6: an even step gives 1 + (0 + 1) = frame 2,
                // an odd step gives 1 + (2 + 1) = frame 4.
                frame = 1 + ((e.StepCount % 2) * half + (int)(f * half)) % s.Frames;
            }
            // Facing values outside 0..3 fall back to row 2.
            int dir = (int)e.Facing is >= 0 and <= 3 ? (int)e.Facing : 2;
            float scale = SpriteBank.ScaleFor(e);
            // The scale changes only the destination size and foot offset; the source rect still
            // cuts unscaled s.Cell squares.
            float cell = s.Cell * scale, foot = s.FootY * scale;
            var drawAt = new Vector2(pos.X + T / 2f - cell / 2f, pos.Y + T - 3 - foot).Round();
            var src = new Rect2(frame * s.Cell, dir * s.Cell, s.Cell, s.Cell);
            var tex = OutfitDye.TextureFor(e, s);
            // The shadow is drawn before the body so the body covers it.
            DrawCastShadow(tex, src, drawAt, cell, foot, tint.A);
            DrawTextureRectRegion(tex, new Rect2(drawAt, new Vector2(cell, cell)), src, tint);
        }

        /// <summary>A mounted body: the beast from its own sheet with its shadow, then the rider
        /// placed so that its seat sits on the beast's saddle.</summary>
        private void DrawMounted(Entity e, SpriteBank.Sheet m, Vector2 pos, double now, Color tint)
        {
            int frame = 0;
            double f = e.Progress(now);
            // Same hold-and-frame rule as DrawSheet, using the beast's frame count. Because f also
            // drives the bob, the held 0.999 gives a bob of about 0.006, which the rounding
            // removes.
            if (f >= 1 && e.MoveDuration > 0 && now - (e.MoveStart + e.MoveDuration) < 110) f = 0.999;
            if (f < 1 && m.Frames > 0)
            {
                int half = m.Frames / 2;
                frame = 1 + ((e.StepCount % 2) * half + (int)(f * half)) % m.Frames;
            }
            int dir = (int)e.Facing is >= 0 and <= 3 ? (int)e.Facing : 2;
            // The beast uses its own Cell and FootY, and ScaleFor is not applied.
            var at = new Vector2(pos.X + T / 2f - m.Cell / 2f, pos.Y + T - 3 - m.FootY).Round();
            var src = new Rect2(frame * m.Cell, dir * m.Cell, m.Cell, m.Cell);
            DrawCastShadow(m.Texture, src, at, m.Cell, m.FootY, tint.A);
            DrawTextureRectRegion(m.Texture, new Rect2(at, new Vector2(m.Cell, m.Cell)), src, tint);
            // Without a rider sheet only the beast is drawn.
            var rider = SpriteBank.RiderFor(e);
            if (rider is null) return;
            // Trot lifts the figure by up to a pixel twice a stride.
            float bob = f < 1 ? (float)System.Math.Abs(System.Math.Sin(f * System.Math.PI * 2)) : 0;
            // Beast corner plus the saddle point minus the rider's seat point, both for this
            // facing, puts seat on saddle. Both arrays need entries for dir 0..3.
            var rp = (at + m.Saddle[dir] - rider.Seat[dir] + new Vector2(0, -bob)).Round();
            // e.Look must be a valid index into Rules.Outfits; the rider texture name is that
            // outfit's name plus "_ride".
            var outfit = Rules.Outfits[e.Look].Key + "_ride";
            var rt = OutfitDye.Tinted(outfit, rider, e.Colors);
            // The rider always uses column 0 of its facing row and has no walk frames of its own.
            DrawTextureRectRegion(rt, new Rect2(rp, new Vector2(rider.Cell, rider.Cell)),
                                  new Rect2(0, dir * rider.Cell, rider.Cell, rider.Cell), tint);
        }

        /// <summary>A round shadow at the feet; outside dark areas also a second draw of the
        /// same frame, squashed flat and sheared, darkening what it passes over.</summary>
        private void DrawCastShadow(Texture2D tex, Rect2 src, Vector2 at, float cell, float footY,
                                    float alpha)
        {
            // The feet point is the horizontal centre of the drawn cell, footY down from its top.
            var foot = at + new Vector2(cell / 2f, footY);
            // A flat disc: x is kept, y is squashed to 0.42, radius is 0.17 of the cell, and it
            // sits 1 px right. A 48 px cell gives about 8.2 px wide by 3.4 px tall.
            DrawSetTransform(foot + new Vector2(1, 0), 0, new Vector2(1, 0.42f));
            DrawCircle(Vector2.Zero, cell * 0.17f, new Color(0, 0, 0, 0.3f * alpha));
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
            // In dark areas only the round shadow is drawn; a null World counts as not dark.
            if (World?.CurrentArea is { Dark: true }) return;
            // The x axis is unchanged, while local y runs along (−0.45, −0.26), flipping the
            // sprite upward-left and squashing it. The origin is chosen so sprite row footY maps
            // to (at.X + x, at.Y + footY), exactly on the feet. The head row then falls 0.26·footY
            // below and 0.45·footY right of them.
            DrawSetTransformMatrix(new Transform2D(
                new Vector2(1, 0), new Vector2(-0.45f, -0.26f),
                new Vector2(at.X + 0.45f * footY, at.Y + footY + 0.26f * footY)));
            // The black modulate colour keeps only the sprite's alpha shape, so the result is a
            // dark silhouette at 0.2 of the body's alpha.
            DrawTextureRectRegion(tex, new Rect2(Vector2.Zero, new Vector2(cell, cell)), src,
                                  new Color(0, 0, 0, 0.2f * alpha));
            DrawSetTransform(Vector2.Zero, 0, Vector2.One);
        }

        /// <summary>
        /// Entries are (from, to, start, kind), and each lives 320 ms. Pruning first means the
        /// remaining entries have now − start ≤ 320, so t does not pass 1.
        /// </summary>
        private void DrawProjectiles(double now)
        {
            World.Projectiles.RemoveAll(p => now - p.T0 > 320);
            foreach (var (a, b, start, kind) in World.Projectiles)
            {
                float t = (float)((now - start) / 320.0);
                var p = a.Lerp(b, t);
                // Hand-drawn kinds centre on c, 16 px right of and 8 px below the interpolated
                // corner; the default sprite uses p itself.
                var c = p + new Vector2(16, 8);
                var d = (b - a).Normalized();
                switch (kind)
                {
                    case 2: // arrow
                    case 5: // poison arrow
                        // The poison arrow has a longer, darker and thicker shaft and gets no
                        // fletching.
                        float len = kind == 5 ? 22 : 14;
                        var tail = c - d * len;
                        DrawLine(tail, c, kind == 5 ? new Color("8b5a2b") : new Color("c8a070"), kind == 5 ? 3 : 2);
                        DrawLine(c - d * 4, c, new("dfe6ec"), 3); // head, wide and light so it reads
                        if (kind == 2) DrawLine(tail, tail + d * 4, new Color("f2efe6"), 3); // fletching
                        break;
                    case 3: // energy charge
                        DrawCircle(c, 6, new Color(0.7f, 0.9f, 1, 0.6f));
                        DrawCircle(c, 3, new Color(1, 1, 1));
                        DrawLine(c - d * 14, c, new Color(0.6f, 0.85f, 1, 0.7f), 3);
                        break;
                    case 4: // ultimate energy charge
                        // A sawtooth from 0 to 2 every 80 ms of absolute time, so the outer glow
                        // radius flickers between 6 and 8.
                        float pulse = (float)(now / 40.0 % 2.0);
                        DrawCircle(c, 6 + pulse, new Color(0.75f, 0.5f, 1f, 0.6f));
                        DrawCircle(c, 3, new Color(1, 1, 0.7f));
                        // A perpendicular to the flight line; the two streaks start 10 px behind,
                        // 4 px to either side, and meet at the head.
                        var side = new Vector2(-d.Y, d.X);
                        DrawLine(c - d * 10 + side * 4, c, new Color(1, 1, 0.6f, 1), 2);
                        DrawLine(c - d * 10 - side * 4, c, new Color(0.8f, 0.6f, 1f, 1), 2);
                        break;
                    case 6: // demon bolt: dark matter with two glowing eyes
                        DrawLine(c - d * 14, c, new Color(0.35f, 0.1f, 0.45f, 0.55f), 5);
                        DrawCircle(c, 7, new Color(0.45f, 0.15f, 0.6f, 0.55f));
                        DrawCircle(c, 4, new Color(0.08f, 0.02f, 0.1f));
                        DrawCircle(c + new Vector2(-1.5f, -1), 1.2f, new Color(0.85f, 0.5f, 1));
                        DrawCircle(c + new Vector2(1.5f, -1), 1.2f, new Color(0.85f, 0.5f, 1));
                        break;
                    case 7: // rock with a green speck and two trailing chips
                        var wob = new Vector2(-d.Y, d.X);
                        DrawCircle(c, 5, new Color("7a5a32"));
                        DrawCircle(c + wob * 2 - d * 1, 2.5f, new Color("9ccf3a"));
                        DrawCircle(c - d * 8 + wob * 3, 1.5f, new Color("8b6a3a"));
                        DrawCircle(c - d * 12 - wob * 2, 1.2f, new Color("8b6a3a"));
                        break;
                    case 8: // green healing bolt
                        DrawLine(c - d * 16, c, new Color(0.5f, 1f, 0.6f, 0.5f), 5);
                        DrawCircle(c, 4, new Color(0.7f, 1f, 0.75f));
                        DrawCircle(c, 2, new Color(1, 1, 1));
                        break;
                    case 9: // a blob of blood, round and matte
                        DrawLine(c - d * 18, c, new Color(0.45f, 0.02f, 0.05f, 0.6f), 5);
                        DrawCircle(c, 4, new Color(0.75f, 0.05f, 0.1f, 1));
                        break;
                    case 10: // holy lance: a white beam
                        // A faint wash back to where it was loosed, fading as it flies
                        DrawLine(a + new Vector2(16, 8), c, new Color(1, 1, 0.9f, 0.35f * (1 - t)), 4);
                        DrawLine(c - d * 20, c, new Color(1, 1, 1, 1), 3);
                        DrawLine(c - d * 4, c, new Color("dfe6ec"), 4);
                        break;
                    case 11: // boulder — a shaded rock arcing over the gap
                        // Lift is 72·t(1−t): 0 at both ends and 18 px at t = 0.5. The shadow disc
                        // rides with the rock rather than staying on the ground.
                        var rp = c + new Vector2(0, -72 * t * (1 - t));
                        DrawCircle(rp + new Vector2(2, 3), 7, new Color(0, 0, 0, 0.25f));
                        DrawCircle(rp, 7.5f, new Color("2a2622"));
                        DrawCircle(rp, 6.5f, new Color("7d7468"));
                        DrawCircle(rp + new Vector2(-2, -2), 3, new Color("a59c8e"));
                        DrawCircle(rp + new Vector2(2.5f, 2), 1.5f, new Color("4e4740"));
                        break;
                    case 12: // axe, spinning end over end
                        // Spins one radian per 45 ms of absolute time, whatever the projectile's
                        // start. The handle runs −6..+2 along sp, the steel head +1..+8, and the
                        // gold crossbar lies across sp at +1.
                        float spin = (float)(now / 45.0);
                        Vector2 sp = new(Mathf.Cos(spin), Mathf.Sin(spin));
                        DrawLine(c - sp * 6, c + sp * 2, new Color("1a1410"), 4);
                        DrawLine(c - sp * 5, c + sp * 1, new Color("6b4a2a"), 2);
                        DrawLine(c + sp * 1, c + sp * 8, new Color("2a2a30"), 4); // steel head
                        DrawLine(c + sp * 1, c + sp * 8, new Color("dfe6ec"), 2);
                        Vector2 ax = new(-sp.Y, sp.X);
                        DrawLine(c + sp - ax * 3, c + sp + ax * 3, new Color("c8a040"), 2);
                        break;
                    default:
                        // Every other kind is one untinted 32×32 cell from _fields at source
                        // (0,160), placed at p.
                        DrawTextureRectRegion(_fields, new Rect2(p, new Vector2(32, 32)), new Rect2(0, 160, 32, 32));
                        break;
                }
            }
        }


        /// <summary>
        /// UltimateBeam always lasts 1500 ms. Other effects last their VfxBank animation's total
        /// length, or the fallback table if none exists. Pruning and progress both use this value,
        /// so an effect is removed exactly when t reaches 1.
        /// </summary>
        public static double FxDuration(SpellFx fx) => fx switch
        {
            SpellFx.UltimateBeam => 1500,
            _ => VfxBank.Get(fx)?.TotalMs ?? FallbackDuration(fx),
        };

        /// <summary>Lifetime of an effect drawn by hand when no animation sheet exists.</summary>
        private static double FallbackDuration(SpellFx fx) => fx switch
        {
            SpellFx.Heal => 750,
            SpellFx.HealBig => 950,
            SpellFx.Strike => 380,
            SpellFx.StrikeBig => 560,
            SpellFx.Wound => 600,
            SpellFx.Bleed => 500,
            SpellFx.Whirl => 520,
            SpellFx.Quake => 700,
            SpellFx.UltimateBeam => 1500,
            SpellFx.Light => 650,
            SpellFx.Shield => 750,
            _ => 450,
        };

        /// <summary>
        /// Entries are (target id, effect, start, last position). Because removal tests now − start
        /// &gt; duration, entries scheduled in the future are kept.
        /// </summary>
        private void DrawSpellEffects(double now)
        {
            var effects = World.SpellEffects;
            effects.RemoveAll(e => now - e.T0 > FxDuration(e.Fx));
            for (int n = 0; n < effects.Count; n++)
            {
                var (id, fx, start, at) = effects[n];
                // A scheduled effect stays invisible until its start time.
                if (now < start) continue;
                // The effect follows its target while the target is known.
                if (World.Entities.TryGetValue(id, out var target))
                {
                    // Writing the new position back means that if the target later disappears, the
                    // effect stays where it was last seen rather than at its first spot.
                    at = target.PixelPos(now);
                    effects[n] = (id, fx, start, at);
                }
                // t runs from 0 to 1 over the effect's lifetime, and fade runs from 1 to 0.
                float t = (float)((now - start) / FxDuration(fx));
                float fade = 1 - t;
                var chest = at + new Vector2(16, 10);
                var feet = at + new Vector2(16, 28);

                if (VfxBank.Get(fx) is { } anim)
                {
                    // Elapsed time is wrapped by the animation length; Max(1, …) keeps the modulo
                    // off zero. UltimateBeam, held for 1500 ms, loops a shorter sheet this way.
                    // Frames are then walked by summing their durations. With 100, 100 and 200 ms
                    // and ms = 150: end goes to 100, 150 ≥ 100 moves to frame 1 with end 200, and
                    // 150 < 200 stops there. The last frame caps the walk.
                    double ms = (now - start) % System.Math.Max(1, anim.TotalMs);
                    int frame = 0;
                    double end = anim.Frames[0].Ms;
                    while (frame < anim.Frames.Count - 1 && ms >= end)
                        end += anim.Frames[++frame].Ms;
                    Rect2 src = anim.Frames[frame].Rect;
                    // Bottom centres on the feet with the image's bottom 8 px below them. Feet
                    // centres on the feet. Head centres 11.2 px above the tile's top. Anything
                    // else centres on the chest.
                    Vector2 corner = VfxBank.AnchorOf(fx) switch
                    {
                        VfxBank.Anchor.Bottom => feet + new Vector2(-src.Size.X / 2, -src.Size.Y + 8),
                        VfxBank.Anchor.Feet => feet - src.Size / 2,
                        VfxBank.Anchor.Head => at + new Vector2(16 - src.Size.X / 2, -11.2f - src.Size.Y / 2),
                        _ => chest - src.Size / 2,
                    };
                    // Sheet effects are drawn untinted and with no fade; the frames carry their
                    // own look.
                    DrawTextureRectRegion(anim.Texture, new Rect2(corner.Round(), src.Size), src);
                    // A sheet animation replaces the hand-drawn version entirely.
                    continue;
                }

                // An effect with no case here draws nothing but still lasts its fallback time, 450
                // ms for unlisted ones.
                switch (fx)
                {
                    case SpellFx.Heal:
                    case SpellFx.HealBig:
                    {
                        bool great = fx == SpellFx.HealBig;
                        if (great)
                        {
                            // Two ground rings expand under the target, gold from 10 to 36 px and
                            // green from 6 to 22 px.
                            Ellipse(feet, 10 + t * 26, new Color(1, 0.9f, 0.4f, fade * 0.9f), 3);
                            Ellipse(feet, 6 + t * 16, new Color(0.5f, 1, 0.5f, fade * 0.7f), 2);
                        }
                        int count = great ? 12 : 7;
                        for (int k = 0; k < count; k++)
                        {
                            // Steps by the golden angle so crosses spread around without lining
                            // up; only the cosine is used, so they spread sideways.
                            float angle = k * 2.39996f;
                            // Each cross is staggered by 0.13 and wraps, climbing from 12 px below
                            // the chest for 30 px (38 for the great heal). For k = 2 at t = 0.9,
                            // rise = 1.16 % 1 = 0.16.
                            float rise = (t + k * 0.13f) % 1;
                            var cp = chest + new Vector2(Mathf.Cos(angle) * (great ? 14 : 10), 12 - rise * (great ? 38 : 30));
                            var col = k % 3 == 0 && great ? new Color(1, 0.95f, 0.5f, fade) : new Color(0.45f, 1, 0.45f, fade);
                            float arm = great ? 3.5f : 2.5f;
                            DrawLine(cp - new Vector2(arm, 0), cp + new Vector2(arm, 0), col, 1.6f);
                            DrawLine(cp - new Vector2(0, arm), cp + new Vector2(0, arm), col, 1.6f);
                        }
                        break;
                    }
                    case SpellFx.Strike:
                    case SpellFx.StrikeBig:
                    {
                        bool big = fx == SpellFx.StrikeBig;
                        // The radius grows linearly: Hit from 5 to 19 px, Explosion from 8 to 34
                        // px.
                        float radius = (big ? 8 : 5) + t * (big ? 26 : 14);
                        DrawArc(chest, radius, 0, Mathf.Tau, 28,
                                big ? new Color(1, 0.55f, 0.2f, fade) : new Color(1, 1, 1, fade), big ? 4 : 2);
                        // A flash for the first 35% of the lifetime, shrinking to 30% of its
                        // starting size by t = 0.35.
                        if (t < 0.35f)
                            DrawCircle(chest, (big ? 10 : 6) * (1 - t * 2), new Color(1, 1, 0.85f, 0.9f));
                        int rays = big ? 10 : 6;
                        for (int k = 0; k < rays; k++)
                        {
                            // The rays are evenly spaced and turned 0.3 rad; each runs from 60% of
                            // the ring radius to 6 (or 10) px past it.
                            var ray = Vector2.Right.Rotated(k * Mathf.Tau / rays + 0.3f);
                            DrawLine(chest + ray * radius * 0.6f, chest + ray * (radius + (big ? 10 : 6)),
                                     new Color(1, 1, 0.8f, fade), big ? 2.5f : 1.5f);
                        }
                        break;
                    }
                    case SpellFx.Wound:
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            // Three cuts, each starting 0.12 later and reaching full length 0.25
                            // after its start; cut 2 runs from t = 0.24 to 0.49. Each cut is a
                            // thick dark stroke with a pale core over it.
                            float reach = Mathf.Clamp((t - k * 0.12f) / 0.25f, 0f, 1f);
                            if (reach <= 0) continue;
                            var from = chest + new Vector2(-10 + k * 6, -12 + k * 3);
                            var to = from + new Vector2(14, 16) * reach;
                            DrawLine(from, to, new Color(0.85f, 0.05f, 0.05f, fade), 3);
                            DrawLine(from, to, new Color(1, 0.6f, 0.6f, fade * 0.8f), 1);
                        }
                        // Four drops fall 18 px over the lifetime, and every other one sits 4 px
                        // lower.
                        for (int k = 0; k < 4; k++)
                            DrawCircle(chest + new Vector2(-6 + k * 5, 2 + t * 18 + k % 2 * 4), 1.8f,
                                       new Color(0.7f, 0, 0, fade));
                        break;
                    }
                    case SpellFx.Bleed:
                    {
                        // Three drops fall 16 px, each 3 px lower than the one before.
                        for (int k = 0; k < 3; k++)
                            DrawCircle(chest + new Vector2(-5 + k * 5, -2 + t * 16 + k * 3), 2,
                                       new Color(0.75f, 0.02f, 0.02f, fade));
                        break;
                    }
                    case SpellFx.Whirl:
                    {
                        float reach = 33.6f;
                        for (int arm = 0; arm < 3; arm++)
                        {
                            // Three arms 120° apart make 1.5 turns over the lifetime. Each has six
                            // segments trailing 0.12 rad apart, fainter toward the tail, with a
                            // thicker head segment. Inner and outer ends lie on flattened ellipses
                            // raised 10 px above the feet.
                            float head = t * Mathf.Tau * 1.5f + arm * Mathf.Tau / 3;
                            for (int k = 0; k < 6; k++)
                            {
                                float angle = head - k * 0.12f;
                                var inner = feet + new Vector2(Mathf.Cos(angle) * reach * 0.35f, Mathf.Sin(angle) * reach * 0.2f) - new Vector2(0, 10);
                                var outer = feet + new Vector2(Mathf.Cos(angle) * reach, Mathf.Sin(angle) * reach * 0.6f) - new Vector2(0, 10);
                                DrawLine(inner, outer, new Color(0.85f, 0.9f, 1, fade * (1 - k / 6f) * 0.8f), k == 0 ? 3 : 2);
                            }
                        }
                        Ellipse(feet, reach, new Color(1, 1, 1, fade * 0.35f), 2);
                        break;
                    }
                    case SpellFx.Quake:
                    {
                        // The ring grows from 8 px to 8 + 2.4·T.
                        float ring = 8 + t * T * 2.4f;
                        Ellipse(feet, ring, new Color(0.55f, 0.38f, 0.2f, fade), 5);
                        Ellipse(feet, ring * 0.7f, new Color(0.75f, 0.6f, 0.35f, fade * 0.6f), 3);
                        for (int k = 0; k < 8; k++)
                        {
                            var ray = Vector2.Right.Rotated(k * Mathf.Tau / 8 + 0.2f);
                            var flat = new Vector2(ray.X, ray.Y * 0.6f);
                            // Cracks reach their full 1.4·T length by t = 1/3 and then hold.
                            // Debris squares ride the outer ring and rise by 14·sin(πt), peaking
                            // at 14 px halfway through.
                            DrawLine(feet + flat * 6, feet + flat * (6 + Mathf.Min(t * 3, 1f) * T * 1.4f),
                                     new Color(0.25f, 0.17f, 0.1f, fade), 2);
                            float lift = Mathf.Sin(t * Mathf.Pi) * 14;
                            DrawRect(new Rect2(feet + flat * ring - new Vector2(2, lift + 2), new Vector2(4, 4)),
                                     new Color(0.45f, 0.32f, 0.2f, fade));
                        }
                        break;
                    }
                    case SpellFx.UltimateBeam:
                    {
                        // Three stars orbit a point above the head on an 11 by 4 px ellipse, one
                        // radian per 260 ms of absolute time. Alpha is fade × 3 capped at 1, so
                        // they stay solid until the last third.
                        var over = at + new Vector2(16, -8);
                        for (int k = 0; k < 3; k++)
                        {
                            float angle = (float)(now / 260.0) + k * Mathf.Tau / 3;
                            Star(over + new Vector2(Mathf.Cos(angle) * 11, Mathf.Sin(angle) * 4), 4,
                                 new Color(1, 0.9f, 0.2f, Mathf.Min(1f, fade * 3)));
                        }
                        break;
                    }
                    case SpellFx.Light:
                        // Two discs expand, a wide faint one from 6 to 36 px and a bright one from
                        // 4 to 14 px.
                        DrawCircle(chest, 6 + t * 30, new Color(1, 0.95f, 0.6f, fade * 0.35f));
                        DrawCircle(chest, 4 + t * 10, new Color(1, 1, 0.85f, fade * 0.8f));
                        break;
                    case SpellFx.Shield:
                        // The outer ring stays at radius 20, while the inner ring pulls in by up
                        // to 4 px at mid-life and returns.
                        DrawArc(chest, 20, 0, Mathf.Tau, 32, new Color(0.45f, 0.65f, 1, fade), 3);
                        DrawArc(chest, 20 - 4 * Mathf.Sin(t * Mathf.Pi), 0, Mathf.Tau, 32,
                                new Color(0.75f, 0.85f, 1, fade * 0.6f), 2);
                        DrawCircle(chest, 19, new Color(0.4f, 0.6f, 1, fade * 0.15f));
                        break;
                    // Two growing discs plus seven sparks fanned from −1.05 to +1.05 rad around
                    // straight up. The sparks move out from 6 to 28 px while shrinking from 3 to
                    // 0.5 px.
                    case SpellFx.FireBig:
                    {
                        DrawCircle(chest, 6 + t * 18, new Color(1, 0.45f, 0.1f, fade * 0.6f));
                        DrawCircle(chest, 3 + t * 9, new Color(1, 0.85f, 0.3f, fade * 0.9f));
                        for (int k = 0; k < 7; k++)
                        {
                            var ray = Vector2.Up.Rotated((k - 3) * 0.35f);
                            DrawCircle(chest + ray * (6 + t * 22), 2.5f * fade + 0.5f, new Color(1, 0.6f, 0.15f, fade));
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>A flattened ring on the ground.</summary>
        private void Ellipse(Vector2 center, float radius, Color color, float width)
        {
            // 33 points, with angles stepping a 32nd of a turn and the vertical radius 0.55 of
            // the horizontal, so the ring reads as lying on the ground.
            var points = new Vector2[33];
            for (int k = 0; k <= 32; k++)
            {
                float angle = k * Mathf.Tau / 32;
                points[k] = center + new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius * 0.55f);
            }
            DrawPolyline(points, color, width);
        }
    }
}
