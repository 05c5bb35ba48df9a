// Plain stand-in of the Godot API for building and running the client without the engine:
// Color (RGBA floats, HTML codes, HSV) and the named Colors the client uses.
#nullable disable
using System.Globalization;

namespace Godot;

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a) : this(c.R, c.G, c.B, a) { }

    /// <summary>
    /// Constructs a color from an HTML code: RGB, RGBA, RRGGBB or RRGGBBAA, with or without a
    /// leading <c>#</c>.
    /// </summary>
    public Color(string code)
    {
        string c = code.StartsWith('#') ? code[1..] : code;
        int Hex(int at, int len)
        {
            int v = int.Parse(c.AsSpan(at, len), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return len == 1 ? v * 17 : v;
        }
        switch (c.Length)
        {
            case 3: case 4:
                R = Hex(0, 1) / 255f; G = Hex(1, 1) / 255f; B = Hex(2, 1) / 255f; A = c.Length == 4 ? Hex(3, 1) / 255f : 1f;
                break;
            case 6: case 8:
                R = Hex(0, 2) / 255f; G = Hex(2, 2) / 255f; B = Hex(4, 2) / 255f; A = c.Length == 8 ? Hex(6, 2) / 255f : 1f;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(code), $"Invalid color code: {code}");
        }
    }

    public int R8 { readonly get => (int)Math.Round(R * 255f); set => R = value / 255f; }
    public int G8 { readonly get => (int)Math.Round(G * 255f); set => G = value / 255f; }
    public int B8 { readonly get => (int)Math.Round(B * 255f); set => B = value / 255f; }
    public int A8 { readonly get => (int)Math.Round(A * 255f); set => A = value / 255f; }

    /// <summary>Hue in [0, 1).</summary>
    public float H
    {
        readonly get
        {
            float max = Math.Max(R, Math.Max(G, B)), min = Math.Min(R, Math.Min(G, B));
            float delta = max - min;
            if (delta == 0) return 0;
            float h;
            if (R == max) h = (G - B) / delta;
            else if (G == max) h = 2 + (B - R) / delta;
            else h = 4 + (R - G) / delta;
            h /= 6f;
            if (h < 0) h += 1f;
            return h;
        }
        set => this = FromHsv(value, S, V, A);
    }

    public float S
    {
        readonly get
        {
            float max = Math.Max(R, Math.Max(G, B)), min = Math.Min(R, Math.Min(G, B));
            return max == 0 ? 0 : (max - min) / max;
        }
        set => this = FromHsv(H, value, V, A);
    }

    public float V
    {
        readonly get => Math.Max(R, Math.Max(G, B));
        set => this = FromHsv(H, S, value, A);
    }

    public static Color FromHsv(float hue, float saturation, float value, float alpha = 1f)
    {
        if (saturation == 0) return new Color(value, value, value, alpha);
        hue *= 6f;
        hue %= 6f;
        int i = (int)hue;
        float f = hue - i;
        float p = value * (1 - saturation);
        float q = value * (1 - saturation * f);
        float t = value * (1 - saturation * (1 - f));
        return i switch
        {
            0 => new Color(value, t, p, alpha),
            1 => new Color(q, value, p, alpha),
            2 => new Color(p, value, t, alpha),
            3 => new Color(p, q, value, alpha),
            4 => new Color(t, p, value, alpha),
            _ => new Color(value, p, q, alpha),
        };
    }

    public readonly Color Lerp(Color to, float weight) => new(
        Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));

    public readonly Color Lightened(float amount) => new(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);

    public static Color operator *(Color a, Color b) => new(a.R * b.R, a.G * b.G, a.B * b.B, a.A * b.A);
    public static Color operator *(Color c, float s) => new(c.R * s, c.G * s, c.B * s, c.A * s);
    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({Mathf.Fmt(R)}, {Mathf.Fmt(G)}, {Mathf.Fmt(B)}, {Mathf.Fmt(A)})";
}

public static class Colors
{
    public static Color Black => new(0, 0, 0, 1);
    public static Color Transparent => new(1, 1, 1, 0);
    public static Color White => new(1, 1, 1, 1);
}
