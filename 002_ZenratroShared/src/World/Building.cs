namespace Zenratro.Shared.World;

/// <summary>
/// A house, as an x/y rectangle with its storeys and roof.
/// </summary>
public sealed record Building(int X0, int Y0, int X1, int Y1, int Storeys, int Roof);
