/*
 * Defines the eight directions as byte values for the single direction byte in Move and Turn
 * requests.
 */
namespace Zenratro.Shared.World;

/// <summary>Compass-style directions. Numeric order is significant: 0–3 are cardinal, 4–7 diagonal.</summary>
public enum Direction : byte
{
    North = 0,
    East = 1,
    South = 2,
    West = 3,
    NorthEast = 4,
    SouthEast = 5,
    SouthWest = 6,
    NorthWest = 7,
}
