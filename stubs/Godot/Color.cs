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
            // Only hex codes are accepted, and anything of another length throws here, color names
            // included; Godot's constructor also accepts the standard names of Colors.
            default:
                throw new ArgumentOutOfRangeException(nameof(code), $"Invalid color code: {code}");
        }
    }

    public readonly int R8 => (int)Math.Round(R * 255f);
    public readonly int G8 => (int)Math.Round(G * 255f);
    public readonly int B8 => (int)Math.Round(B * 255f);

    /// <summary>Hue in [0, 1).</summary>
    public readonly float H
    {
        get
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
    }

    public readonly float S
    {
        get
        {
            float max = Math.Max(R, Math.Max(G, B)), min = Math.Min(R, Math.Min(G, B));
            return max == 0 ? 0 : (max - min) / max;
        }
    }

    public readonly float V => Math.Max(R, Math.Max(G, B));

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

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({Mathf.Fmt(R)}, {Mathf.Fmt(G)}, {Mathf.Fmt(B)}, {Mathf.Fmt(A)})";
}

/// <summary>
/// Only Black, Transparent and White exist in this stub; Godot's Colors defines the full set of
/// named colors.
/// </summary>
public static class Colors
{
    public static Color Black => new(0, 0, 0, 1);
    public static Color Transparent => new(1, 1, 1, 0);
    public static Color White => new(1, 1, 1, 1);
}
