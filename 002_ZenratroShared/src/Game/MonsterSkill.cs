/*
 * Holds one special skill of a monster as read from JSON. Every property is init-only, and the
 * initializer values act as defaults for keys the data leaves out. A bare entry therefore becomes
 * a "combo" skill with one hit, range 1 and a 6000 ms cooldown.
 */
using System.Text.Json.Serialization;

namespace Zenratro.Shared.Game;

/// <summary>Umiejętność specjalna potwora.</summary>
public sealed class MonsterSkill
{
    [JsonPropertyName("type")] public string Type { get; init; } = "combo";
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("damageMin")] public int DamageMin { get; init; }
    [JsonPropertyName("damageMax")] public int DamageMax { get; init; }
    /// <summary>
    /// Hits defaults to a single hit with HitMs 220. DamageMin and DamageMax stay 0 unless the data
    /// gives them.
    /// </summary>
    [JsonPropertyName("hits")] public int Hits { get; init; } = 1;
    [JsonPropertyName("hitMs")] public int HitMs { get; init; } = 220;
    [JsonPropertyName("range")] public int Range { get; init; } = 1;
    [JsonPropertyName("radius")] public int Radius { get; init; } = 1;     // AoE hit; 1 = single target
    [JsonPropertyName("cooldownMs")] public int CooldownMs { get; init; } = 6000;
    /// <summary>Żywioł obrażeń; domyślnie physical.</summary>
    [JsonPropertyName("element")] public string Element { get; init; } = "physical";
    /// <summary>Szansa (0..1) nałożenia na cel efektu <c>condition</c>.</summary>
    [JsonPropertyName("conditionChance")] public double ConditionChance { get; init; } = 0.3;
    [JsonPropertyName("conditionSec")] public int ConditionSec { get; init; } = 8;
    /// <summary>
    /// Condition has no default, so ConditionChance and ConditionSec carry values even when no
    /// condition is named.
    /// </summary>
    [JsonPropertyName("condition")] public string? Condition { get; init; }
    /// <summary>Nie używa na celu sąsiadującym z potworem.</summary>
    [JsonPropertyName("notAdjacent")] public bool NotAdjacent { get; init; }
    /// <summary>
    /// Max, StunMs, Summon and BelowPercent are plain data here, and nothing in this type checks
    /// them against Type.
    /// </summary>
    [JsonPropertyName("max")] public int Max { get; init; } = 2;
    [JsonPropertyName("stunMs")] public int StunMs { get; init; } = 1000;
    [JsonPropertyName("summon")] public string? Summon { get; init; }
    [JsonPropertyName("belowPercent")] public int BelowPercent { get; init; } = 50;
}
