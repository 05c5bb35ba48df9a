/*
 * Converts between the eight movement directions and unit grid offsets, sorts out diagonals, and
 * picks which way a sprite faces. Offsets use screen-style coordinates where y grows southward, so
 * North is (0,-1). Pathfinder walks All and uses Offset and IsDiagonal, so the order of All is the
 * order in which neighbours are expanded. StepDuration applies the same 1.5 ratio that Pathfinder
 * expresses in integer costs.
 */
namespace Zenratro.Shared.World;

/// <summary>Kardynalne oraz ukośne kierunki poruszania się (8-kierunkowy ruch).</summary>
public static class DirectionExtensions
{
    /// <summary>Mnożnik czasu ruchu po przekątnej – ukos kosztuje 1,5× prostego kroku.</summary>
    public const double DiagonalCostMultiplier = 1.5;

    /// <summary>Wszystkie 8 kierunków (N, E, S, W, NE, SE, SW, NW).</summary>
    public static readonly Direction[] All =
    {
        Direction.North, Direction.East, Direction.South, Direction.West,
        Direction.NorthEast, Direction.SouthEast, Direction.SouthWest, Direction.NorthWest,
    };

    public static (int dx, int dy) Offset(this Direction d) => d switch
    {
        Direction.North => (0, -1),
        Direction.East => (1, 0),
        Direction.South => (0, 1),
        Direction.West => (-1, 0),
        Direction.NorthEast => (1, -1),
        Direction.SouthEast => (1, 1),
        Direction.SouthWest => (-1, 1),
        Direction.NorthWest => (-1, -1),
        _ => (0, 0),
    };

    /// <summary>Czy kierunek jest ukośny.</summary>
    public static bool IsDiagonal(this Direction d) => (byte)d >= (byte)Direction.NorthEast;

    /// <summary>
    /// Kierunek sprite'a: ukosy wyglądają jak wschód lub zachód.
    /// </summary>
    public static Direction SpriteFacing(this Direction d) => d switch
    {
        Direction.NorthEast or Direction.SouthEast => Direction.East,
        Direction.NorthWest or Direction.SouthWest => Direction.West,
        _ => d,
    };

    /// <summary>
    /// Only the signs of the deltas matter, so (5,-2) becomes (1,-1), which is NorthEast. (0,0) has
    /// no direction and returns null.
    /// </summary>
    public static Direction? FromOffset(int dx, int dy) => (Math.Sign(dx), Math.Sign(dy)) switch
    {
        (0, -1) => Direction.North,
        (1, 0) => Direction.East,
        (0, 1) => Direction.South,
        (-1, 0) => Direction.West,
        (1, -1) => Direction.NorthEast,
        (1, 1) => Direction.SouthEast,
        (-1, 1) => Direction.SouthWest,
        (-1, -1) => Direction.NorthWest,
        _ => null,
    };

    /// <summary>
    /// Accepts raw bytes 0 through 7, eight values in all, and rejects anything higher.
    /// </summary>
    public static bool IsValid(byte value) => value <= 7;

    /// <summary>Czas kroku: ukos trwa 1,5× prostego kroku.</summary>
    public static int StepDuration(this Direction d, int baseMs) =>
        d.IsDiagonal() ? (int)(baseMs * DiagonalCostMultiplier) : baseMs;
}
