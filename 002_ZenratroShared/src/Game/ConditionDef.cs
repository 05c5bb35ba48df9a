/*
 * Defines one effect loaded from JSON and maps its raw "type" string onto the ConditionType enum,
 * which the game data uses as the lookup key for conditions.
 */
using System.Text.Json.Serialization;

namespace Zenratro.Shared.Game;

/// <summary>Definicja efektu (przypadłości lub wzmocnienia).</summary>
public sealed class ConditionDef
{
    [JsonPropertyName("durationSec")] public int DurationSec { get; init; }
    [JsonPropertyName("intervalMs")] public int IntervalMs { get; init; }
    [JsonPropertyName("damageMin")] public int DamageMin { get; init; }
    [JsonPropertyName("damageMax")] public int DamageMax { get; init; }
    [JsonPropertyName("name")] public string Name { get; init; } = "";

    [JsonPropertyName("type")] public string TypeName { get; init; } = "";
    /// <summary>
    /// Recomputed on every read. The match is exact and case-sensitive, and any other string,
    /// including the empty default, throws InvalidDataException, so a bad type aborts building the
    /// condition table.
    /// </summary>
    public ConditionType Type => TypeName switch
    {
        "poison" => ConditionType.Poison,
        "burning" => ConditionType.Burning,
        "strength" => ConditionType.Strength,
        "light" => ConditionType.Light,
        "fleas" => ConditionType.Fleas,
        "wisdom" => ConditionType.Wisdom,
        "clarity" => ConditionType.Clarity,
        "slow" => ConditionType.Slow,
        "oil_ice" => ConditionType.OilIce,
        "vigor" => ConditionType.Vigor,
        "resist_ice" => ConditionType.ResistIceBuff,
        "mana_shield" => ConditionType.ManaShield,
        "resist_fire" => ConditionType.ResistFireBuff,
        "oil_fire" => ConditionType.OilFire,
        "stoneskin" => ConditionType.Stoneskin,
        _ => throw new InvalidDataException("Nieznany efekt " + TypeName),
    };
}
