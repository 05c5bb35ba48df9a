/*
 * Loads sprite metadata once, on first use, from sprites.json plus one texture per entry, and
 * picks the sheet, scale or corpse image for an entity. KeyFor maps an entity's kind, look and
 * mount to a sheet name, and For looks that name up. MountFor and RiderFor pair a riderless mount
 * sheet with the outfit's riding sheet. Missing files leave the tables empty instead of failing,
 * after which the lookups return null.
 */
using System.Text.Json;
using Godot;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.Game;

namespace Zenratro.Client.World;

/// <summary>Sprite sheets described in <c>assets/sprites/sprites.json</c>, plus the corpse atlas.</summary>
public static class SpriteBank
{
    /// <summary>One sprite sheet.</summary>
    public sealed class Sheet
    {
        public required Texture2D Texture;
        public int Cell, Frames, FootY, TopY;
        public Vector2[] Saddle = null!;         // where the rider sits, per direction
        public Vector2[] Seat = null!;           // rider's seat offset, per direction
        /// <summary>
        /// Per-direction tops, always set together with Seat.
        /// </summary>
        public int[] Tops = null!;
    }

    static Dictionary<string, Sheet>? _sheets;

    public static Sheet? ByKey(string key) => Sheets.TryGetValue(key, out var s) ? s : null;

    static Dictionary<string, Sheet> Sheets
    {
        get
        {
            // Built once; a missing sprites.json leaves the table empty for the rest of the run.
            if (_sheets != null) return _sheets;
            _sheets = new();
            if (!FileAccess.FileExists("res://assets/sprites/sprites.json")) return _sheets;
            using var doc = JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/sprites/sprites.json"));
            // Entries without a matching PNG are skipped. For the others, cell, frames, footY and
            // topY must all be present.
            foreach (var prop in doc.RootElement.EnumerateObject())
                if (GD.Load<Texture2D>("res://assets/sprites/" + prop.Name + ".png") is { } tex)
                {
                    var s = prop.Value;
                    _sheets[prop.Name] = new Sheet
                    {
                        Texture = tex, Cell = s.GetProperty("cell").GetInt32(),
                        Frames = s.GetProperty("frames").GetInt32(),
                        FootY = s.GetProperty("footY").GetInt32(), TopY = s.GetProperty("topY").GetInt32()
                    };
                    // Saddle points are kept only when exactly four are given, one per direction.
                    // Otherwise Saddle stays null and MountFor rejects the sheet.
                    if (s.TryGetProperty("saddle", out var sd) && sd.GetArrayLength() == 4)
                    {
                        var sv = new Vector2[4];
                        for (int i = 0; i < 4; i++) sv[i] = new Vector2(sd[i][0].GetSingle(), sd[i][1].GetSingle());
                        _sheets[prop.Name].Saddle = sv;
                    }
                    // Seat and tops are set together, and only with four seat points; tops is read
                    // at indexes 0..3.
                    if (s.TryGetProperty("seat", out var st) && st.GetArrayLength() == 4 && s.TryGetProperty("tops", out var tp))
                    {
                        var sv = new Vector2[4]; var tops = new int[4];
                        for (int i = 0; i < 4; i++) { sv[i] = new Vector2(st[i][0].GetSingle(), st[i][1].GetSingle()); tops[i] = tp[i].GetInt32(); }
                        _sheets[prop.Name].Seat = sv; _sheets[prop.Name].Tops = tops;
                    }
                }
            return _sheets;
        }
    }

    /// <summary>Sprite scale of a monster-like entity (1 = normal); everything else is drawn at 1.</summary>
    public static float ScaleFor(Entity e)
    {
        var m = e.Kind is EntityKind.Monster or EntityKind.PlayerCorpse ? Zenratro.Shared.Game.GameData.Default.Monster(e.Look) : null;
        // Only a positive scale other than 1 is used, so a scale of 0 or a missing monster gives
        // 1.
        return m != null && m.Scale > 0 && m.Scale != 1 ? (float)m.Scale : 1f;
    }

    static Texture2D? _corpseTex;
    static Dictionary<string, (Rect2 Cell, float Ox)>? _corpses;
    /// <summary>Corpse image of an entity from the corpse atlas, or null when it has none.</summary>
    public static (Texture2D Tex, Rect2 Cell, float Ox)? CorpseFor(Entity e)
    {
        // The atlas is read once. If the JSON or the PNG is missing, the table stays empty and
        // every lookup returns null.
        if (_corpses == null)
        {
            _corpses = new();
            if (FileAccess.FileExists("res://assets/corpses.json") && GD.Load<Texture2D>("res://assets/corpses.png") is { } tex)
            {
                _corpseTex = tex;
                using var doc = JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/corpses.json"));
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    // Each entry is [x, y, size, ox]: a square cell of that size at (x, y), plus a
                    // horizontal offset.
                    var v = prop.Value; int c = v[2].GetInt32();
                    _corpses[prop.Name] = (new Rect2(v[0].GetInt32(), v[1].GetInt32(), c, c), (float)v[3].GetDouble());
                }
            }
        }
        string? key = KeyFor(e);
        return _corpseTex != null && key != null && _corpses.TryGetValue(key, out var hit) ? (_corpseTex, hit.Cell, hit.Ox) : null;
    }
    /// <summary>Sprite sheet of an entity, or null.</summary>
    public static Sheet? For(Entity e) => KeyFor(e) is { } k && Sheets.TryGetValue(k, out var s) ? s : null;

    /// <summary>Riderless mount sheet <c>&lt;mount&gt;_bare</c> (with saddle points) for a mounted player whose outfit has a riding sheet; otherwise null.</summary>
    public static Sheet? MountFor(Entity e)
        => e.Kind == EntityKind.Player && e.Mount > 0 && e.Mount <= Rules.Mounts.Length
           && RiderFor(e) != null
           && Sheets.TryGetValue(Rules.Mounts[e.Mount - 1].Key + "_bare", out var s) && s.Saddle != null ? s : null;
    /// <summary>Riding sheet <c>&lt;outfit&gt;_ride</c> (with seat points) of the entity's outfit, or null.</summary>
    public static Sheet? RiderFor(Entity e)
        => e.Look < Rules.Outfits.Length && Sheets.TryGetValue(Rules.Outfits[e.Look].Key + "_ride", out var s) && s.Seat != null ? s : null;

    /// <summary>
    /// Mount is 1-based into Rules.Mounts. A mounted player without a usable rider and mount pair
    /// is drawn with the mount sheet alone. Otherwise a look past the outfit list indexes the
    /// mounts: with 10 outfits, look 12 picks Mounts[2], and anything beyond that falls back to
    /// "player". Other kinds use "player" only for look 0.
    /// </summary>
    static string? KeyFor(Entity e) => e.Kind switch
    {
        EntityKind.Npc => $"npc_{e.Look}",
        EntityKind.Monster or EntityKind.PlayerCorpse => Zenratro.Shared.Game.GameData.Default.Monster(e.Look) is { } m ? m.Sprite ?? m.Key : null,
        EntityKind.Player when e.Mount > 0 && e.Mount <= Rules.Mounts.Length && MountFor(e) == null => Rules.Mounts[e.Mount - 1].Key,
        EntityKind.Player or EntityKind.Statue => e.Look < Rules.Outfits.Length ? Rules.Outfits[e.Look].Key
            : e.Look - Rules.Outfits.Length < Rules.Mounts.Length ? Rules.Mounts[e.Look - Rules.Outfits.Length].Key
            : "player",
        _ => e.Look == 0 ? "player" : null,
    };
}
