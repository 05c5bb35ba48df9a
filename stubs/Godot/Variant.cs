// Plain stand-in of the Godot API for building and running the client without the engine:
// Variant, a tagged value with Godot's lenient conversions.
#nullable disable
using System.Globalization;

namespace Godot;

public partial struct Variant
{
    /// <summary>Godot's Variant types (numbered as in the engine); only those the client holds.</summary>
    public enum Type : long
    {
        Nil = 0,
        Bool = 1,
        Int = 2,
        Float = 3,
        String = 4,
        Vector2 = 5,
        Color = 20,
        PackedVector3Array = 36,
    }

    private readonly Type _type;
    private readonly object _obj;

    private Variant(Type type, object obj) { _type = type; _obj = obj; }

    public readonly Type VariantType => _type;

    public static implicit operator Variant(bool from) => new(Type.Bool, from);
    public static implicit operator Variant(int from) => new(Type.Int, (long)from);
    public static implicit operator Variant(long from) => new(Type.Int, from);
    public static implicit operator Variant(float from) => new(Type.Float, (double)from);
    public static implicit operator Variant(double from) => new(Type.Float, from);
    public static implicit operator Variant(string from) => new(Type.String, from ?? "");
    public static implicit operator Variant(Vector2 from) => new(Type.Vector2, from);
    public static implicit operator Variant(Color from) => new(Type.Color, from);
    public static implicit operator Variant(Vector3[] from) => new(Type.PackedVector3Array, from.ToArray());

    /// <summary>
    /// Any other held value counts as true here, unlike Godot, where a zero Vector2 or an empty
    /// packed array converts to false.
    /// </summary>
    public static explicit operator bool(Variant from) => from._obj switch
    {
        bool b => b,
        long l => l != 0,
        double d => d != 0,
        string s => s.Length > 0,
        null => false,
        _ => true,
    };

    /// <summary>
    /// A string that is not a plain integer ("1.5", "12px") gives 0 here, unlike Godot, which drops
    /// the non-digit characters and stops at the first point, giving 1 and 12.
    /// </summary>
    public static explicit operator long(Variant from) => from._obj switch
    {
        long l => l,
        double d => (long)d,
        bool b => b ? 1 : 0,
        string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0,
        _ => 0,
    };

    public static explicit operator int(Variant from) => (int)(long)from;

    public static explicit operator double(Variant from) => from._obj switch
    {
        double d => d,
        long l => l,
        bool b => b ? 1 : 0,
        string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0,
        _ => 0,
    };

    public static explicit operator float(Variant from) => (float)(double)from;

    public static explicit operator string(Variant from) => from.ToString();

    /// <summary>The value as Godot prints it: <c>&lt;null&gt;</c>, <c>true</c>, <c>12</c>, <c>1.0</c>, the text itself, …</summary>
    public override readonly string ToString() => _obj switch
    {
        null => "<null>",
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => FormatFloat(d),
        string s => s,
        _ => _obj.ToString() ?? "",
    };

    /// <summary>Godot writes a whole float with ".0" so it reads back as a float.</summary>
    internal static string FormatFloat(double d)
    {
        if (double.IsPositiveInfinity(d)) return "inf";
        if (double.IsNegativeInfinity(d)) return "-inf";
        if (double.IsNaN(d)) return "nan";
        string s = d.ToString("R", CultureInfo.InvariantCulture).Replace("E", "e");
        return s.Contains('.') || s.Contains('e') ? s : s + ".0";
    }

    internal readonly object Boxed => _obj;
}

