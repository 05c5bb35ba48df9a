/*
 * The map's named rectangles and the lists WorldMap.LoadJson reads beside its layers: areas (each
 * with its own name and darkness), regions, links between areas and temples.
 */
using System.Text.Json.Serialization;

namespace Zenratro.Shared.World;

// Strefa mapy: prostokat w kratkach; Dark = bez swiatla dziennego.
public sealed record MapArea(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("x")] int X,
    [property: JsonPropertyName("y")] int Y,
    [property: JsonPropertyName("w")] int W,
    [property: JsonPropertyName("h")] int H,
    [property: JsonPropertyName("dark")] bool Dark = false)
{
    public bool Contains(int x, int y) => x >= X && y >= Y && x < X + W && y < Y + H;
}

// Region: prostokat, moze nakladac sie na strefy.
public sealed record MapRegion(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("x")] int X,
    [property: JsonPropertyName("y")] int Y,
    [property: JsonPropertyName("w")] int W,
    [property: JsonPropertyName("h")] int H)
{
    public bool Contains(int x, int y) => x >= X && y >= Y && x < X + W && y < Y + H;
}

// Wejscie miedzy strefami (nic w kodzie nie czyta jego pol).
public sealed record MapLink;

// Swiatynia (nic w kodzie nie czyta jej pol).
public sealed record MapTemple;
