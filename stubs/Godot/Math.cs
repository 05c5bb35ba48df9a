// Plain stand-in of the Godot API for building and running the client without the engine:
// Mathf and the 2D value types (Vector2, Vector2I, Vector3, Rect2, Rect2I, Transform2D), real math
// with Godot's semantics.
#nullable disable
using System.Globalization;

namespace Godot;

public static class Mathf
{
    public const float Pi = 3.14159265358979323846f;
    public const float Tau = 6.28318530717958647692f;

    public static float Abs(float s) => Math.Abs(s);

    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

    public static float Sin(float s) => MathF.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);

    public static float DegToRad(float deg) => deg * (Pi / 180f);

    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;

    /// <summary>Converts from linear energy to decibels (audio).</summary>
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;

    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;

    public static float MoveToward(float from, float to, float delta) =>
        Math.Abs(to - from) <= delta ? to : from + Math.Sign(to - from) * delta;

    /// <summary>Rounds to the nearest whole number, halfway cases away from zero.</summary>
    public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);

    internal static string Fmt(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Right => new(1, 0);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly Vector2 Floor() => new(MathF.Floor(X), MathF.Floor(Y));
    public readonly Vector2 Round() => new(Mathf.Round(X), Mathf.Round(Y));
    public readonly Vector2 Lerp(Vector2 to, float weight) => new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight));

    public readonly Vector2 Normalized()
    {
        float l = LengthSquared();
        if (l == 0) return Zero;
        l = MathF.Sqrt(l);
        return new(X / l, Y / l);
    }

    public readonly Vector2 Rotated(float angle)
    {
        float s = MathF.Sin(angle), c = MathF.Cos(angle);
        return new(X * c - Y * s, X * s + Y * c);
    }

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 v) => new(-v.X, -v.Y);
    public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object obj) => obj is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    /// <summary>
    /// Each component is printed with at most three decimals, trailing zeros dropped, in the
    /// invariant culture, so (0.5, 1.3333) prints as "(0.5, 1.333)"; Godot's own Vector2.ToString
    /// does not round to three decimals.
    /// </summary>
    public override readonly string ToString() => $"({Mathf.Fmt(X)}, {Mathf.Fmt(Y)})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public static Vector2I Zero => new(0, 0);

    public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
    public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
    public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);

    public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
    /// <summary>Truncates toward zero, as Godot's conversion does.</summary>
    public static explicit operator Vector2I(Vector2 v) => new((int)v.X, (int)v.Y);

    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object obj) => obj is Vector2I v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Vector3
{
    public float X;
    public float Y;
    public float Z;

    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
}

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position;
    public Vector2 Size;

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    /// <summary>Ending corner, <c>Position + Size</c>.</summary>
    public readonly Vector2 End => Position + Size;

    public readonly Vector2 GetCenter() => Position + Size * 0.5f;
    public readonly Rect2 Grow(float by) => new(Position.X - by, Position.Y - by, Size.X + by * 2, Size.Y + by * 2);

    /// <summary>True if the point lies inside; the ending edges are outside, as in Godot.</summary>
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;

    public readonly bool Intersects(Rect2 b, bool includeBorders = false)
    {
        if (includeBorders)
            return !(Position.X > b.Position.X + b.Size.X || Position.X + Size.X < b.Position.X
                || Position.Y > b.Position.Y + b.Size.Y || Position.Y + Size.Y < b.Position.Y);
        return !(Position.X >= b.Position.X + b.Size.X || Position.X + Size.X <= b.Position.X
            || Position.Y >= b.Position.Y + b.Size.Y || Position.Y + Size.Y <= b.Position.Y);
    }

    public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object obj) => obj is Rect2 r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Rect2I : IEquatable<Rect2I>
{
    public Vector2I Position;
    public Vector2I Size;

    public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
    public Rect2I(int x, int y, int width, int height) : this(new Vector2I(x, y), new Vector2I(width, height)) { }

    public readonly Vector2I End => Position + Size;

    /// <summary>The overlap of both rectangles, or an empty Rect2I when they do not meet.</summary>
    public readonly Rect2I Intersection(Rect2I b)
    {
        int x0 = Math.Max(Position.X, b.Position.X), y0 = Math.Max(Position.Y, b.Position.Y);
        int x1 = Math.Min(Position.X + Size.X, b.Position.X + b.Size.X), y1 = Math.Min(Position.Y + Size.Y, b.Position.Y + b.Size.Y);
        if (x1 <= x0 || y1 <= y0) return new Rect2I();
        return new Rect2I(x0, y0, x1 - x0, y1 - y0);
    }

    public static implicit operator Rect2(Rect2I r) => new(r.Position, r.Size);
    public static explicit operator Rect2I(Rect2 r) => new((Vector2I)r.Position, (Vector2I)r.Size);

    public static bool operator ==(Rect2I a, Rect2I b) => a.Equals(b);
    public static bool operator !=(Rect2I a, Rect2I b) => !a.Equals(b);
    public readonly bool Equals(Rect2I other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object obj) => obj is Rect2I r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

/// <summary>2×3 matrix: basis columns X and Y and the translation Origin.</summary>
public struct Transform2D : IEquatable<Transform2D>
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;

    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }

    public static Transform2D Identity => new(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

    /// <summary>The length of each basis column (the sign of Y follows the determinant).</summary>
    public readonly Vector2 Scale
    {
        get
        {
            float detSign = Math.Sign(X.X * Y.Y - X.Y * Y.X);
            return new Vector2(X.Length(), detSign * Y.Length());
        }
    }

    public readonly Transform2D AffineInverse()
    {
        float det = X.X * Y.Y - X.Y * Y.X;
        if (det == 0) throw new InvalidOperationException("Determinant is zero.");
        float idet = 1f / det;
        var inv = new Transform2D(new Vector2(Y.Y * idet, -X.Y * idet), new Vector2(-Y.X * idet, X.X * idet), Vector2.Zero);
        inv.Origin = -inv.BasisXform(Origin);
        return inv;
    }

    private readonly Vector2 BasisXform(Vector2 v) => new(X.X * v.X + Y.X * v.Y, X.Y * v.X + Y.Y * v.Y);

    public static Vector2 operator *(Transform2D t, Vector2 v) => t.BasisXform(v) + t.Origin;

    public static Transform2D operator *(Transform2D l, Transform2D r)
    {
        l.Origin = l * r.Origin;
        Vector2 x = l.BasisXform(r.X), y = l.BasisXform(r.Y);
        l.X = x; l.Y = y;
        return l;
    }

    public readonly bool Equals(Transform2D other) => X == other.X && Y == other.Y && Origin == other.Origin;
    public override readonly bool Equals(object obj) => obj is Transform2D t && Equals(t);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
}
