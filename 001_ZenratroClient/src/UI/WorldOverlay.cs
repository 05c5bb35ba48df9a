/*
 * Draws a screen-space layer over the world view on every frame. _Process queues a redraw, and
 * _Draw maps each entity's pixel position through WorldNode's canvas transform, then stacks name,
 * rank title, party shield, cooldown and health bars, speech or spell words and quest marks above
 * the entity's body top. ShowHit and StartCooldown are called from outside and only record state:
 * floating texts, the cooldown window and the hurt time. _Draw later reads and ages that state.
 * Notice board marks come from scanning map tiles around the player. Nothing is drawn until both
 * World and WorldNode are set.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zenratro.Client.World;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Client.UI;

/// Nakładka nad światem: napisy, paski i znaczniki nad postaciami.
public partial class WorldOverlay : Godot.Control
{
    static readonly Color MyName = new("f2d16b");
    static readonly Color OtherName = new("7ee07e");
    static readonly Color MonsterName = new("e6e6e6");
    static readonly Color RareName = new("ffcf40");
    static readonly Color NpcName = new("8fd3ff");
    static readonly Color SpeechColor = new("f5e663");
    /// <summary>
    /// Indexed by fame rank, and the index is clamped to the last entry, so ranks past the end
    /// reuse the final colour.
    /// </summary>
    static readonly Godot.Color[] FameColors =
        [Colors.White, new(.75f, .85f, .75f), new(.6f, .85f, 1f), new(.85f, .7f, 1f),
        new(1f, .82f, .35f), new(1f, .55f, 0.3f)];

    /// <summary>
    /// ShowHit appends to this list and _Draw removes entries once they are more than 1100 ms old.
    /// </summary>
    readonly List<FloatingText> _floating = [];
    /// <summary>
    /// The cooldown window is in Entity.Now units, and _Draw treats the player as cooling only
    /// while now &lt; _cdEnd.
    /// </summary>
    double _cdStart, _cdEnd;
    /// <summary>
    /// ushort.MaxValue marks the board object id as not yet looked up. DrawBoardMarks resolves it
    /// lazily on its first run.
    /// </summary>
    ushort _boardId = ushort.MaxValue;
    const int SpeechLineH = 16;
    public ClientWorld? World { get; set; }
    /// Node2D, którego transformacja płótna wyznacza układ rysowania.
    public Node2D? WorldNode { get; set; }

    /// <summary>
    /// Only lengthens the cooldown: it returns false when the new window would end no later than
    /// the current one. For example, with 500 ms left, a 300 ms request fails; an 800 ms request
    /// restarts the bar from now with progress 0.
    /// </summary>
    public bool StartCooldown(double durationMs)
    {
        var now = Entity.Now;
        if (now + durationMs <= _cdEnd) return false;
        _cdStart = now; _cdEnd = now + durationMs;
        return true;
    }
    /// <summary>
    /// With _cdEnd at 0 the now &lt; _cdEnd test fails, so the bar disappears on the next frame.
    /// </summary>
    public void CancelCooldown() => _cdEnd = 0;
    /// Podgląd obszaru czaru: środek (x,y) i kafle względem niego.
    public (int X, int Y, (int dx, int dy)[] Cells)? AimArea { get; set; }

    /// Czerwone kafle pod kursorem (czarów obszarowych).
    void DrawAim(Transform2D xform)
    {
        // Does nothing without an aim area or a loaded map. The deconstruction pattern also binds
        // the centre and the offsets.
        if (AimArea is not var (ax, ay, cells) || World?.Map is not { } wm) return;
        const float tile = Entity.TileSize;
        foreach (var (dx, dy) in cells)
        {
            var x = ax + dx; var y = ay + dy;
            // Both corners get the same tile elevation lift, so the tile is shifted up as a unit
            // before the transform takes it to screen space.
            var a = xform * (new Vector2(x * tile, y * tile) + Entity.Lift(wm.ElevationAt(x, y)));
            var b = xform * (new Vector2((x + 1) * tile, (y + 1) * tile) + Entity.Lift(wm.ElevationAt(x, y)));
            var r = new Rect2(a, b - a);
            // The centre cell gets a stronger fill and a 2 px border so it stands out among the
            // area cells.
            var center = x == ax && y == ay;
            DrawRect(r, new Color(1f, .25f, .15f, center ? .35f : .18f), true);
            DrawRect(r, new Color(1f, .45f, .3f, center ? .95f : .5f), false, center ? 2 : 1);
        }
    }
    /// <summary>
    /// Ignoring the mouse lets clicks pass through the overlay to the world underneath.
    /// </summary>
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Process(double delta)
    {
        // The overlay redraws every frame because positions, pulses, bounces and floating texts
        // all change with time.
        QueueRedraw();
    }

    public void ShowHit(Entity e, int amount, HitKind kind)
    {
        var now = Entity.Now;
        var (text, color) = kind switch
        {
            HitKind.Miss => ("pudło", new Color("c8c8c8")),
            HitKind.Player => ($"{amount}", new Color("6fdc4a")),
            HitKind.Monster => ($"{amount}", new Color("e0a050")),
            HitKind.Heal => ($"+{amount}", new Color("7af0a8")),
            HitKind.Exp => ($"+{amount} dośw.", Colors.White),
            HitKind.Mana => ($"+{amount} many", new Color("6fa8ff")),
            HitKind.Fire => ($"{amount}", new Color("ff9a2a")),
            HitKind.Energy => ($"{amount}", new Color("8fdcff")),
            HitKind.Poison => ($"{amount}", new Color("c890ff")),
            HitKind.Death => ($"{amount}", new Color("b05cd8")),
            HitKind.Earth => ($"{amount}", new Color("9ccf3a")),
            HitKind.Block => ("blok", new Color("d8d8d8")),
            _ => ($"{amount}", new Color("ff4a3a")),
        };
        // Counts recent texts (under 400 ms) at the same spot, and each one shifts the new Start
        // back by 250 ms. A third quick hit gets stagger 2, so it begins at age 500/1100, about 14
        // px higher and already fading sooner.
        var stagger = _floating.FindAll(f => f.WorldPos.DistanceTo(e.PixelPos(now)) < 1 && now - f.Start < 400).Count;
        _floating.Add(new FloatingText
        {
            WorldPos = e.PixelPos(now), Text = text, Color = color, Start = now - stagger * 250
        });
        // The Fire..Earth range depends on the order of the HitKind values. Damage kinds flag the
        // entity as hurt for 150 ms, while misses, blocks, heals, mana and experience do not.
        if (kind is HitKind.Physical or HitKind.Player or HitKind.Monster or (>= HitKind.Fire and <= HitKind.Earth))
            e.HurtUntil = now + 150;
    }

    public override void _Draw()
    {
        if (World == null || WorldNode == null) return;
        var font = ThemeDB.FallbackFont;
        // The canvas transform maps world pixels to overlay coordinates. Its X scale sizes the
        // rare glow.
        var xform = WorldNode.GetCanvasTransform();
        var scale = xform.Scale.X;
        var now = Entity.Now;
        const float tile = Entity.TileSize;

        // Aim tiles are drawn first so every label lands on top of them.
        DrawAim(xform);

        foreach (var e in World.Entities.Values)
        {
            // Postać spoza naszego piętra (i duch): tylko przygaszone imię.
            if (!World.OnMyFloor(e) || e.Kind == EntityKind.Ghost)
            {
                // Uses the tile's top middle with no body height, because these entities get only
                // a dimmed name.
                var peek = xform * (e.PixelPos(now) + new Vector2(tile / 2, 0));
                DrawLabel(font, peek + new Vector2(0, -8), e.Name, 12,
                    new Color(.8f, .8f, .85f, .5f));
                continue;
            }

            // Facing values outside 0..3 fall back to 2, because facing indexes the per-direction
            // Saddle, Seat and Tops arrays.
            var facing = (int)e.Facing is >= 0 and <= 3 ? (int)e.Facing : 2;
            var mount = SpriteBank.MountFor(e);
            float bodyTop;
            if (mount is not null && SpriteBank.RiderFor(e) is { } rdr)
            {
                // Places the rider's top in the mount's frame: the saddle offset minus the seat
                // offset positions the rider, then the rider's own top is added.
                var topAbs = mount.Saddle[facing].Y - rdr.Seat[facing].Y + rdr.Tops[facing];
                // Math.Min picks whichever top sits higher, mount or rider. The height above the
                // foot, less one tile plus 3 px, becomes the label lift, and it never goes below
                // 0.
                bodyTop = Math.Max(0, mount.FootY - Math.Min(mount.TopY, topAbs) - tile + 3);
            }
            else if (SpriteBank.For(e) is { } spr)
                bodyTop = Math.Max(0, (spr.FootY - spr.TopY) * SpriteBank.ScaleFor(e) - tile + 3);
            else
                // potwory wielkokadrowe bez grafiki: napisy o jedno pole wyżej
                bodyTop = e.Kind is EntityKind.Monster or EntityKind.Pet
                    && GameData.Default.Monster(e.Look)?.SpriteSize == 2 ? tile : 0;
            // The lift is negative because screen Y grows downward.
            var top = new Vector2(0, -bodyTop);
            var center = xform * (e.PixelPos(now) + new Vector2(tile / 2, 0) + top);
            if (e.Rare)
                DrawRareGlow(xform * (e.PixelPos(now) + new Vector2(tile / 2, tile * .8f)),
                    scale, now);
            // Priority: the local player first, then monsters (gold when rare), then peaceful
            // NPCs, then everyone else.
            var nameColor = e.Id == World.MyId ? MyName
                : e.Kind == EntityKind.Monster ? (e.Rare ? RareName : MonsterName)
                : e.Kind == EntityKind.Npc ? NpcName : OtherName;

            // Objects get only a name and no bars, speech or marks.
            if (e.Kind == EntityKind.Object)
            {
                DrawLabel(font, center + new Vector2(0, -20), e.Name, 12,
                    new Color(.92f, .86f, .62f, .9f));
                continue;
            }

            // Peaceful NPCs and pets get a name without bars. Only peaceful NPCs can carry a quest
            // mark.
            if (e.Kind is EntityKind.Npc or EntityKind.Pet)
            {
                DrawLabel(font, center + new Vector2(0, -6), e.Name, 13, nameColor);
                if (e.Kind == EntityKind.Npc
                    && World.QuestMarks.TryGetValue(e.Id, out var mark))
                    DrawQuestMark(font, center + new Vector2(0, -30), mark, now);
            }
            else
            {
                // Only the local player can be cooling. The name and title then move up 6 px to
                // make room for the cooldown bar at -12.
                var cooling = e.Id == World.MyId && now < _cdEnd;
                var textW = DrawLabel(font, center + new Vector2(0, cooling ? -18 : -12), e.Name, 13, nameColor);
                // Rank 0 gets no title, and ranks beyond the FameRanks table are skipped.
                if (e.Kind == EntityKind.Player && e.FameRank > 0 && e.FameRank < Zenratro.Shared.Game.Rules.FameRanks.Length)
                    DrawLabel(font, center + new Vector2(0, cooling ? -32 : -26),
                        "✦ " + Zenratro.Shared.Game.Rules.FameRanks[e.FameRank].Title + " ✦", 10,
                        FameColors[Math.Min(e.FameRank, FameColors.Length - 1)]);
                // DrawLabel's returned text width puts the shield just left of the name. The
                // dictionary value says whether that member leads.
                if (World.Party.TryGetValue(e.Id, out var isLeader))
                    DrawPartyShield(center + new Vector2(-textW / 2 - 9, cooling ? -11 : -5), isLeader);
                if (cooling)
                    DrawCooldownBar(center + new Vector2(0, -12),
                        (float)((now - _cdStart) / (_cdEnd - _cdStart)));
                DrawHealthBar(center + new Vector2(0, -7), e.HpPercent, scale);
            }
            // Spell speech shows as small translucent words in place of the yellow speech lines.
            if (e.Speech != null && now < e.SpeechUntil && e.SpeechSpell)
                DrawSpellWords(center + new Vector2(0, -32), e.Speech);
            else if (e.Speech != null && now < e.SpeechUntil)
            {
                // The speaker's name heads the lines, which are drawn bottom-up so the last sits
                // at -32. With three lines, they land at -64, -48 and -32.
                var lines = new List<string> { e.Name + ":" };
                lines.AddRange(Wrap(e.Speech, 34));
                for (int i = 0; i < lines.Count; i++)
                    DrawSpeech(center + new Vector2(0, -32 - (lines.Count - 1 - i) * SpeechLineH), lines[i]);
            }
        }

        // Board marks are drawn after all entities so they are not covered.
        DrawBoardMarks(font, xform, now);

        // Expired entries are pruned before drawing, so age stays within 0..1 below.
        _floating.RemoveAll(f => now - f.Start > 1100);
        foreach (var f in _floating)
        {
            var age = Math.Max(0, (now - f.Start) / 1100.0);
            var p = xform * (f.WorldPos + new Vector2(tile / 2, tile / 3));
            // Alpha stays at 1 for the first half of the life, then falls linearly, e.g. age 0.75
            // gives 0.5. The text also rises 30 px over its life.
            var c = f.Color; c.A = (float)Math.Min(1, (1 - age) * 2);
            DrawLabel(font, p + new Vector2(0, (float)-age * 30), f.Text, 15, c);
        }
    }

    void DrawRareGlow(Vector2 feet, float scale, double now)
    {
        // The pulse completes a sine cycle every 1600 ms, swinging between 0 and 1.
        var phase = (float)(now % 1600 / 1600.0);
        var pulse = .5f + .5f * Mathf.Sin(phase * Mathf.Tau);
        var rx = 15 * scale;
        var ry = 6 * scale;
        // 33 points with the last equal to the first, so the polyline closes the ellipse.
        var pts = new Vector2[33];
        for (int i = 0; i <= 32; i++)
        {
            var a = i / 32f * Mathf.Tau;
            pts[i] = feet + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry);
        }
        DrawPolyline(pts, new Color(1f, .82f, .25f, .35f + .4f * pulse), 2 * scale / 2 + 1);
        for (int i = 0; i < 4; i++)
        {
            var a = (phase + i / 4f) * Mathf.Tau;
            // Each of the four sparkles has its own phase offset. It rises up to 26 px times scale
            // and fades out as k nears 1.
            var k = (phase * 2 + i * .37f) % 1f;
            var p = feet + new Vector2(Mathf.Cos(a) * rx * .9f, -k * 26 * scale + Mathf.Sin(a) * ry);
            DrawRect(new Rect2(p - new Vector2(1, 1) * scale, new Vector2(2, 2) * scale),
                new Color(1f, .9f, .4f, 1 - k), true);
        }
    }

    /// Podskakujący znacznik zadania: złoty wykrzyknik, a dla mark 2 znak zapytania.
    void DrawQuestMark(Font font, Vector2 bottom, byte mark, double now)
    {
        // The mark bounces up to 6 whole pixels. The period of the absolute sine is about 691 ms
        // (π × 220).
        var hover = Mathf.Round(Mathf.Abs(Mathf.Sin((float)(now / 220.0))) * 6);
        var text = mark == 2 ? "?" : "!";
        // The passed font is replaced by UiTheme.Bold, so the caller's font has no effect here.
        font = UiTheme.Bold;
        var color = mark == 2 ? QuestSilver : QuestGold;
        var w = font.GetStringSize(text, fontSize: 30).X;
        var pos = new Vector2(Mathf.Round(bottom.X - w / 2 - .5f), Mathf.Round(bottom.Y - hover + 4));
        var outline = new Color(.08f, .05f, .02f);
        // Drawing twice, 1 px apart, thickens the glyph.
        DrawStringOutline(font, pos, text, fontSize: 30, size: 5, modulate: outline);
        DrawStringOutline(font, pos + new Vector2(1, 0), text, fontSize: 30, size: 5, modulate: outline);
        DrawString(font, pos, text, fontSize: 30, modulate: color);
        DrawString(font, pos + new Vector2(1, 0), text, fontSize: 30, modulate: color);
    }

    static readonly Color QuestGold = new("ffcc33"), QuestSilver = new("8fd0ff");

    /// Znaczniki nad tablicami ogłoszeń w pobliżu gracza, gdy czeka na nich zadanie.
    void DrawBoardMarks(Font font, Transform2D xform, double now)
    {
        // BoardMark 0 means no board quests. World! relies on _Draw having checked World first.
        if (World!.BoardMark == 0 || World.Me is not { } me || World.Map is not { } map)
            return;
        if (_boardId == ushort.MaxValue) _boardId = TileDefs.Default.ObjectId("notice_board");
        const float tile = Entity.TileSize;
        // Scans a 33×25 tile window around the player. Each tile is bounds-checked before reading
        // its object.
        for (int y = me.Y - 12; y <= me.Y + 12; y++)
            for (int x = me.X - 16; x <= me.X + 16; x++)
                if (map.InBounds(x, y) && map.ObjectAt(x, y) == _boardId)
                    DrawQuestMark(font,
                        xform * (new Vector2(x * tile + tile / 2, y * tile - 22) + Entity.Lift(map.ElevationAt(x, y))),
                        World.BoardMark, now);
    }

    void DrawHealthBar(Vector2 center, byte percent, float scale)
    {
        const float w = 26, h = 4;
        var r = new Rect2(Mathf.Round(center.X - w / 2), Mathf.Round(center.Y), w, h);
        DrawRect(r.Grow(1), Colors.Black);
        // Above 60 the bar is green, from 31 to 60 yellow, and 30 or less red. The fill width is w
        // × percent / 100, so 100 fills the bar exactly.
        var c = percent > 60 ? new Color("3fbf3f") : percent > 30 ? new Color("d9c23a") : new Color("d93a2f");
        DrawRect(new Rect2(r.Position, new Vector2(w * percent / 100, h)), c);
    }

    void DrawCooldownBar(Vector2 center, float progress)
    {
        const float w = 26, h = 3;
        var r = new Rect2(Mathf.Round(center.X - w / 2), Mathf.Round(center.Y), w, h);
        DrawRect(r.Grow(1), Colors.Black);
        DrawRect(r, new Color("1d2a44"));
        // Progress is clamped so the fill never goes past the bar or below zero.
        DrawRect(new Rect2(r.Position, new Vector2(w * Math.Clamp(progress, 0, 1), h)), new Color("5aa8ff"));
    }

    /// <summary>
    /// The outline takes the text's alpha, so fading floating texts lose their outline with them.
    /// The returned width lets callers place things beside the label.
    /// </summary>
    float DrawLabel(Font font, Vector2 center, string text, int size, Color color)
    {
        var w = font.GetStringSize(text, fontSize: size).X;
        var pos = new Vector2(Mathf.Round(center.X - w / 2), Mathf.Round(center.Y));
        var outline = new Color(0, 0, 0, color.A);
        DrawStringOutline(font, pos, text, fontSize: size, size: 4, modulate: outline);
        DrawString(font, pos, text, fontSize: size, modulate: color);
        return w;
    }

    /// Słowa czaru: drobniejsze i półprzezroczyste.
    void DrawSpellWords(Vector2 center, string text)
    {
        var font = UiTheme.Body;
        var w = font.GetStringSize(text, fontSize: 11).X;
        var pos = new Vector2(Mathf.Round(center.X - w / 2), Mathf.Round(center.Y));
        DrawStringOutline(font, pos, text, fontSize: 11, size: 3, modulate: new Color(0, 0, 0, .5f));
        DrawString(font, pos, text, fontSize: 11, modulate: new Color(SpeechColor, .7f));
    }

    void DrawSpeech(Vector2 center, string text)
    {
        var font = UiTheme.Bold;
        // The extra pixel accounts for the duplicate copy drawn 1 px to the right when centring.
        var w = font.GetStringSize(text, fontSize: 13).X + 1;
        var pos = new Vector2(Mathf.Round(center.X - w / 2), Mathf.Round(center.Y));
        var outline = new Color(0, 0, 0, .95f);
        DrawStringOutline(font, pos, text, fontSize: 13, size: 5, modulate: outline);
        DrawStringOutline(font, pos + new Vector2(1, 0), text, fontSize: 13, size: 5, modulate: outline);
        DrawString(font, pos, text, fontSize: 13, modulate: SpeechColor);
        DrawString(font, pos + new Vector2(1, 0), text, fontSize: 13, modulate: SpeechColor);
    }

    static readonly Color ShieldBlue = new("2f6fd6");
    static readonly Color ShieldGold = new("e8b83a");
    static readonly Color ShieldRim = new("f3e7c4");

    void DrawPartyShield(Vector2 center, bool leader)
    {
        // The local function captures center, so rounding it on the next line takes effect before
        // any of the polygons is built.
        Vector2[] ShieldPoints(float k) => // tarcza 12×14 px, skalowana o k
        [
            center + new Vector2(-6, -7) * k, center + new Vector2(6, -7) * k, center + new Vector2(6, 0) * k,
            center + new Vector2(3.5f, 4.5f) * k, center + new Vector2(0, 7) * k,
            center + new Vector2(-3.5f, 4.5f) * k, center + new Vector2(-6, 0) * k,
        ];
        center = new Vector2(Mathf.Round(center.X), Mathf.Round(center.Y));
        // Three nested scales make a black edge, a light rim and the fill. Leaders get gold and a
        // cross; others get blue and a single bar.
        DrawColoredPolygon(ShieldPoints(1.25f), Colors.Black);
        DrawColoredPolygon(ShieldPoints(1.05f), ShieldRim);
        DrawColoredPolygon(ShieldPoints(0.85f), leader ? ShieldGold : ShieldBlue);
        DrawRect(new Rect2(center.X - 1, center.Y - 5, 2, 10), leader ? new Color("fff3c0") : new Color("9cc4ff"));
        if (leader) DrawRect(new Rect2(center.X - 4, center.Y - 2, 8, 2), new Color("fff3c0"));
    }

    /// <summary>
    /// Greedy word wrap by character count. A word longer than max stays whole on its own line, and
    /// an empty text gives an empty list.
    /// </summary>
    static List<string> Wrap(string text, int max)
    {
        var lines = new List<string>();
        var cur = "";
        foreach (var word in text.Split(' '))
        {
            if (cur.Length > 0 && cur.Length + word.Length + 1 > max) { lines.Add(cur); cur = word; }
            else cur = cur.Length == 0 ? word : cur + " " + word;
        }
        if (cur.Length > 0) lines.Add(cur);
        return lines;
    }

    /// <summary>
    /// WorldPos is captured when the hit happens, so the text stays where the hit occurred even if
    /// the entity moves on.
    /// </summary>
    sealed class FloatingText
    {
        public Vector2 WorldPos;
        public Color Color;
        public double Start;
        public string Text = "";
    }
}
