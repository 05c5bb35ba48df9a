/*
 * Recolors player outfit sheets. Each sheet may have a companion mask image whose red channel
 * marks pixels as one of four sections, and each section can take a custom color from an int array
 * in which bit 24 flags an RRGGBB value. MaskFor reads and caches the mask together with
 * per-section brightness statistics. Apply walks a region, copying pixels and passing masked, dyed
 * ones through Dye, and Tinted, Preview and Stone build textures from that. Finished textures
 * share one cache keyed by sheet key and color list, which is emptied whole once it reaches 48
 * entries.
 */
using Godot;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.Game;

namespace Zenratro.Client.World;

/// <summary>Outfit dyeing: recolors each of the four outfit sections of a sprite using a per-sprite mask, keeping its shading.</summary>
public static class OutfitDye
{
    /// <summary>Number of outfit sections.</summary>
    public const int Parts = 4;
    /// <summary>Display names of the sections.</summary>
    public static readonly string[] PartNames = { "Włosy / głowa", "Góra / suknia", "Spodnie", "Buty" };
    /// <summary>Flag bit marking a dyed color (RRGGBB in the low 24 bits).</summary>
    public static bool IsDyed(int c) => (c & 0x1000000) != 0;
    /// <summary>
    /// Ignores the flag bit: 0x1FF8000 gives red 1, green 128/255 and blue 0.
    /// </summary>
    public static Color ToColor(int c) => new((c >> 16 & 255) / 255f, (c >> 8 & 255) / 255f, (c & 255) / 255f);
    /// <summary>
    /// Always sets the flag, so any color picked through here counts as custom, even black, which
    /// becomes 0x1000000.
    /// </summary>
    public static int FromColor(Color c) => 0x1000000 | c.R8 << 16 | c.G8 << 8 | c.B8;
    static bool AnyDyed(int[] c) => Array.Exists(c, IsDyed);
    /// <summary>Texture for an entity: the dyed outfit for a player with custom colors, otherwise the sheet's own.</summary>
    public static Texture2D TextureFor(Entity e, SpriteBank.Sheet s)
        => e.Kind == EntityKind.Player && e.Look < Rules.Outfits.Length && AnyDyed(e.Colors)
            ? Tinted(Rules.Outfits[e.Look].Key, s, e.Colors)
            : s.Texture;
    /// <summary>Monochrome stone version of the figure: the head row is remapped onto a gray scale that keeps only the shading. Cached by outfit and colors.</summary>
    public static Texture2D Stone(Entity e, SpriteBank.Sheet s)
    {
        // A look past the outfit list falls back to the "player" key.
        string lib = e.Look < Rules.Outfits.Length ? Rules.Outfits[e.Look].Key : "player";
        // The colors are part of the key, and the "stone:" prefix keeps these entries apart from
        // Tinted entries in the shared cache.
        string key = "stone:" + lib + ":" + string.Join(':', e.Colors);
        if (_cache.TryGetValue(key, out var t)) return t;

        Image img = (AnyDyed(e.Colors) ? Tinted(lib, s, e.Colors) : s.Texture).GetImage();
        if (img.IsCompressed()) img.Decompress();
        img = (Image)img.Duplicate();
        // Edits happen on a duplicate converted to RGBA8, so the per-pixel reads and writes below
        // all use one format.
        img.Convert(Image.Format.Rgba8);

        // Only the first cell of the third cell row is turned to stone, clipped to the image size.
        int head = 2 * s.Cell;
        for (int y = head; y < Math.Min(img.GetHeight(), 3 * s.Cell); y++)
            for (int x = 0; x < Math.Min(img.GetWidth(), s.Cell); x++)
            {
                Color c = img.GetPixel(x, y);
                if (c.A < 0.05f) continue;
                // Luminance is stretched around 0.5 by 1.25 and lifted to 0.56. A mid-gray pixel
                // (luma 0.5) becomes 0.56, while white would reach 1.185 and is clamped to 0.95.
                // Nearly transparent pixels are left as they are.
                float v = Mathf.Clamp((c.R * 0.3f + c.G * 0.59f + c.B * 0.11f - 0.5f) * 1.25f + 0.56f, 0.12f, 0.95f);
                // The channels are scaled unevenly so the gray leans slightly warm; alpha is kept.
                img.SetPixel(x, y, new Color(v * 0.98f, v * 0.95f, v * 0.88f, c.A));
            }

        if (_cache.Count >= CacheMax) _cache.Clear();
        return _cache[key] = ImageTexture.CreateFromImage(img);
    }

    /// <summary>Sheet texture recolored per section; cached.</summary>
    public static Texture2D Tinted(string key, SpriteBank.Sheet s, int[] colors)
    {
        // With no dyed section, the original texture is returned and nothing is cached.
        if (!AnyDyed(colors)) return s.Texture;
        string ck = key + ":" + string.Join(':', colors);
        if (_cache.TryGetValue(ck, out var hit)) return hit;
        var m = MaskFor(key, s);
        // A sheet without a usable mask is drawn undyed.
        if (m == null) return s.Texture;
        var img = Apply(m, colors, new Rect2I(0, 0, m.Source.GetWidth(), m.Source.GetHeight()));
        if (_cache.Count >= CacheMax) _cache.Clear();
        return _cache[ck] = ImageTexture.CreateFromImage(img);
    }
    /// <summary>Preview: one region of the sheet dyed according to the colors.</summary>
    public static Texture2D Preview(string key, SpriteBank.Sheet s, Rect2I region, int[] colors)
    {
        var mask = MaskFor(key, s);
        // Without a mask, the preview is just the undyed region of the sheet. Previews are never
        // cached.
        if (mask == null) return new AtlasTexture { Atlas = s.Texture, Region = region };
        return ImageTexture.CreateFromImage(Apply(mask, colors, region));
    }
    /// <summary>Whether the sprite's mask has the section (at least 30 pixels).</summary>
    public static bool HasPart(string key, SpriteBank.Sheet s, int part)
    { var m = MaskFor(key, s); return m != null && m.Count[part + 1] >= 30; }

    const int CacheMax = 48;
    static readonly Dictionary<string, Texture2D> _cache = new();

    sealed class Mask
    {
        public required Image Source;
        public required byte[] Part;                       // section (1..4) per pixel, 0 = none
        /// <summary>
        /// Indexed by section 1..4; index 0 is unused. LoV and HiV hold the 5th and 95th percentile
        /// brightness of each section.
        /// </summary>
        public readonly float[] MeanS = new float[5], MeanV = new float[5], LoV = new float[5], HiV = new float[5];
        public readonly int[] Count = new int[5];
    }
    static readonly Dictionary<string, Mask> _masks = new();

    /// <summary>Replace color: preserve lightness (percentile spread for contrast) and shade, take hue+saturation from the target.</summary>
    /// <summary>Section 4 = shoes: the target's saturation and value are capped so dark leather keeps its shade.</summary>
    const float Contrast = 1.35f, ShoeS = 0.55f, ShoeV = 0.6f;
    static Color Dye(Color px, Color target, Mask m, int p) // p = 1..4 section
    {
        if (p == 4)
        {
            // Shoes: the target's saturation is capped at 0.55 and its value at 0.6 before the
            // usual mapping.
            target = dye(target);
            static Color dye(Color t) => Color.FromHsv(t.H, Mathf.Min(t.S, ShoeS), Mathf.Min(t.V, ShoeV));
        }
        float mean = m.MeanV[p];
        float down = (mean - m.LoV[p]) * Contrast, up = (m.HiV[p] - mean) * Contrast;
        float lo = 0.07f + down, hi = 1f - up;
        // lo<=hi: the section's pixels fit with headroom, so the target value is clamped into that range.
        // lo>hi: the section is too flat for the full spread, so the midpoint of the two bounds is used.
        float vLine = lo <= hi ? Mathf.Clamp(target.V, lo, hi) : (lo + hi) / 2f;
        // Example: mean 0.5, LoV 0.3 and HiV 0.8 give lo 0.34 and hi 0.595. A target value of 0.9
        // is clamped to 0.595, and a pixel of value 0.6 ends at 0.595 + 0.1 × 1.35 = 0.73, so
        // shading around the mean is kept and slightly strengthened.
        float v = Mathf.Clamp(vLine + (px.V - mean) * Contrast, 0.03f, 1f);
        // Saturation follows the target but keeps half of the pixel's own deviation from the
        // section's mean saturation.
        float s = Mathf.Clamp(target.S + (px.S - m.MeanS[p]) * 0.5f, 0, 1);
        // Highlights on a colored target lose up to 35% of their saturation: at v = 1 the factor
        // is 1 − 0.3 = 0.7.
        if (target.S > 0.02f && px.V > mean) s *= 1f - Mathf.Clamp((v - 0.85f) * 2f, 0f, 0.35f);
        // A near-gray target (saturation under 0.02) takes hue 0 instead of its own hue.
        return Color.FromHsv(target.S < 0.02f ? 0f : target.H, s, v, px.A);
    }

    static Image? Pixels(Texture2D tex)
    {
        // Returns null when the texture yields no image, which MaskFor then treats as no mask.
        if (tex.GetImage() is not Image img) return null;
        img = (Image)img.Duplicate();
        if (img.IsCompressed()) img.Decompress();
        img.Convert(Image.Format.Rgba8);
        return img;
    }
    /// <summary>Section mask of a sprite (1..4 per pixel), read from the red channel of <c>&lt;key&gt;_mask.png</c> in steps of 50; null when there is none.</summary>
    static Mask? MaskFor(string key, SpriteBank.Sheet s)
    {
        // Masks are cached by key alone, so the first sheet passed for a key supplies the Source
        // image used from then on.
        if (_masks.TryGetValue(key, out var hit)) return hit;
        Mask? m = null;
        try
        {
            string path = "res://assets/sprites/" + key + "_mask.png";
            // The mask must match the sheet's width and height exactly; otherwise the sheet gets
            // no mask.
            if (ResourceLoader.Exists(path) && GD.Load<Texture2D>(path) is { } texm)
                if (Pixels(s.Texture) is Image img && Pixels(texm) is Image mi && mi.GetWidth() == img.GetWidth() && mi.GetHeight() == img.GetHeight())
                {
                    int w = img.GetWidth(), h = img.GetHeight();
                    m = new Mask { Source = img, Part = new byte[w * h] };
                    double[] ss = new double[5], vs = new double[5];
                    var vals = new List<float>[5]; for (int i = 0; i <= 4; i++) vals[i] = new List<float>();
                    for (int yy = 0; yy < h; yy++)
                        for (int xx = 0; xx < w; xx++)
                        {
                            // Red maps to sections in steps of 50: red 100 gives 2 and red 200
                            // gives 4. Red 0, or red 255 (which rounds to 5), falls outside 1..4
                            // and stays unmasked.
                            int p = (int)Math.Round(mi.GetPixel(xx, yy).R * 255 / 50);  // section
                            if (p < 1 || p > 4) continue;
                            m.Part[yy * w + xx] = (byte)p;
                            var cc = img.GetPixel(xx, yy);
                            ss[p] += cc.S; vs[p] += cc.V; m.Count[p]++; vals[p].Add(cc.V);
                        }
                    // Per-section means and light range (5th to 95th percentile).
                    for (int p = 1; p <= 4; p++) if (m.Count[p] > 0)
                    {
                        m.MeanS[p] = (float)(ss[p] / m.Count[p]); m.MeanV[p] = (float)(vs[p] / m.Count[p]);
                        vals[p].Sort();
                        // The percentile indexes always stay inside the list: with 10 values they
                        // pick indexes 0 and 9, and with one value both pick index 0.
                        m.LoV[p] = vals[p][(int)(vals[p].Count * 0.05f)];
                        m.HiV[p] = vals[p][(int)(vals[p].Count * 0.95f)];
                    }
                }
        }
        catch (Exception e) { GD.PrintErr("OutfitDye " + key + ": " + e.Message); }
        // Null results are cached too, so a missing or failing mask is tried only once per key.
        return _masks[key] = m;
    }

    static Image Apply(Mask m, int[] colors, Rect2I r)
    {
        var src = m.Source;
        int w = src.GetWidth();
        var img = Image.CreateEmpty(r.Size.X, r.Size.Y, false, Image.Format.Rgba8);
        var tgt = new Color[5]; var hasClr = new bool[5];
        // colors must hold at least four entries; section p+1 takes colors[p], and sections
        // without the flag keep their pixels.
        for (int p = 0; p < Parts; p++) { hasClr[p + 1] = IsDyed(colors[p]); tgt[p + 1] = ToColor(colors[p]); }
        for (int yy = 0; yy < r.Size.Y; yy++)
            for (int xx = 0; xx < r.Size.X; xx++)
            {
                // The region must lie inside the source image. Output pixel (xx, yy) is read from
                // (sx, sy) in the sheet.
                int sx = r.Position.X + xx, sy = r.Position.Y + yy;
                Color p = src.GetPixel(sx, sy);
                int pp = m.Part[sy * w + sx];
                if (pp > 0 && hasClr[pp]) p = Dye(p, tgt[pp], m, pp);
                img.SetPixel(xx, yy, p);
            }
        return img;
    }
}
