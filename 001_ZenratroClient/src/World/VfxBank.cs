/*
 * Loads spell effect animations once, on the first Get, from vfx.json plus one PNG per entry, and
 * hands them out by the effect's asset key. Each animation is a list of atlas rectangles with
 * per-frame durations, plus a loop flag. Effects without a loaded entry get null and are not
 * drawn.
 */
using System.Text.Json;
using Godot;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.Game;

namespace Zenratro.Client.World;

/// <summary>Spell effect animations described in <c>assets/vfx/vfx.json</c>. An effect without an asset is not drawn.</summary>
public static class VfxBank
{
    public sealed class Anim
    {
        public Texture2D Texture = null!;
        public readonly List<(Rect2 Rect, int Ms)> Frames = new();
        /// <summary>
        /// Sum of all frame durations, in milliseconds.
        /// </summary>
        public int TotalMs;
        public bool Loop;
    }
    public enum Anchor { Center, Feet, Bottom, Head }

    /// <summary>Asset key of a spell effect.</summary>
    public static string Key(SpellFx fx) => SpellFxNames.Key(fx);

    /// <summary>Where the animation is placed: over the figure (Head) or centered on the tile (Center).</summary>
    public static Anchor AnchorOf(SpellFx fx) => fx switch
    {
        SpellFx.IaHur or SpellFx.IhurLit or SpellFx.IaLitom or SpellFx.IfidLit or SpellFx.IpotLit
            or SpellFx.JoHayak or SpellFx.JoVomIyido or SpellFx.IhurVom => Anchor.Head,
        _ => Anchor.Center,
    };

    public static Anim? Get(SpellFx fx)
    {
        // Loaded lazily on the first call. A missing vfx.json yields an empty table, so every Get
        // returns null.
        _anims ??= Load();
        return _anims.TryGetValue(Key(fx), out var a) ? a : null;
    }

    static Dictionary<string, Anim>? _anims;
    static Dictionary<string, Anim> Load()
    {
        var dict = new Dictionary<string, Anim>();
        if (!FileAccess.FileExists("res://assets/vfx/vfx.json")) return dict;
        using var doc = JsonDocument.Parse(FileAccess.GetFileAsString("res://assets/vfx/vfx.json"));
        foreach (var prop in doc.RootElement.EnumerateObject())
        {
            if (GD.Load<Texture2D>("res://assets/vfx/" + prop.Name + ".png") is not { } tex) continue;  // no PNG: animation skipped
            var a = new Anim { Texture = tex, Loop = prop.Value.GetProperty("loop").GetBoolean() };
            foreach (var fr in prop.Value.GetProperty("frames").EnumerateArray())
            {
                // Each frame is five integers [x, y, w, h, ms]: frames [0,0,32,32,100] and
                // [32,0,32,32,80] give a TotalMs of 180.
                var v = new int[5]; int i = 0;
                foreach (var n in fr.EnumerateArray()) v[i++] = n.GetInt32();
                a.Frames.Add((new Rect2(v[0], v[1], v[2], v[3]), v[4]));
                a.TotalMs += v[4];
            }
            dict[prop.Name] = a;
        }
        return dict;
    }
}
