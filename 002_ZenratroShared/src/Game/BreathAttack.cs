/*
 * Describes a monster's area attack loaded from JSON. When absent, Element defaults to "fire",
 * Shape to an empty array, and the other numbers to 0.
 */
using System.Text.Json.Serialization;

namespace Zenratro.Shared.Game;

/// <summary>Atak obszarowy potwora.</summary>
public sealed class BreathAttack
{
    [JsonPropertyName("damageMin")] public int DamageMin { get; init; }
    [JsonPropertyName("damageMax")] public int DamageMax { get; init; }
    [JsonPropertyName("element")] public string Element { get; init; } = "fire";
    [JsonPropertyName("cooldownMs")] public int CooldownMs { get; init; }
    [JsonPropertyName("fieldFrom")] public int FieldFrom { get; init; }
    /// <summary>Offsety pól względem stwora.</summary>
    [JsonPropertyName("shape")] public int[][] Shape { get; init; } = [];
}
