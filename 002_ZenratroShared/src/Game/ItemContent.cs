/*
 * JSON-bound loot entry for a container, holding an item key, a min and max quantity and a draw
 * weight. Omitted numbers default to 1 and the item to empty.
 */
using System.Text.Json.Serialization;

namespace Zenratro.Shared.Game;

// Zawartosc pojemnika: przedmiot, ilosc min-max i waga losowania.
public sealed class ItemContent
{
    [JsonPropertyName("item")] public string Item { get; init; } = "";
    [JsonPropertyName("min")] public int Min { get; init; } = 1;
    [JsonPropertyName("max")] public int Max { get; init; } = 1;
    [JsonPropertyName("weight")] public int Weight { get; init; } = 1;
}
