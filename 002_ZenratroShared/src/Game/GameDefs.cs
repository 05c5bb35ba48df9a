/*
 * Holds the JSON-mapped definitions for items, equipment sets, loot drops, monster conditions,
 * taming, monsters, monster spells and ally healing. System.Text.Json fills them through the
 * JsonPropertyName attributes and init setters, and the property initialisers supply defaults for
 * absent keys. ItemDef derives flags such as timed, wand and ranged from its raw fields, and maps
 * its slot and weapon-type strings to EquipSlot and SkillType, returning null on no match. Its
 * tooltip reads the set table from GameData.Default when it is called, so sets must be loaded
 * before any item is described. Set bonuses in that tooltip are formatted by SetDef.Describe.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenratro.Shared.Game;

/// <summary>Data-driven item definition, deserialized from JSON.</summary>
public sealed class ItemDef
{
    [JsonPropertyName("key")] public string Key { get; init; } = "";
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("id")] public ushort Id { get; init; }
    [JsonPropertyName("slot")] public string? SlotName { get; init; }
    [JsonPropertyName("mount")] public int Mount { get; init; }
    [JsonPropertyName("rune")] public string? Rune { get; init; }
    [JsonPropertyName("attack")] public int Attack { get; init; }
    [JsonPropertyName("armor")] public int Armor { get; init; }
    [JsonPropertyName("heal")] public int Heal { get; init; }
    [JsonPropertyName("healSec")] public int HealSec { get; init; }
    [JsonPropertyName("poisonDamage")] public int PoisonDamage { get; init; }
    [JsonPropertyName("poisonSec")] public int PoisonSec { get; init; }
    [JsonPropertyName("dotFire")] public bool DotFire { get; init; }
    [JsonPropertyName("bonusHp")] public int BonusHp { get; init; }
    [JsonPropertyName("bonusMana")] public int BonusMana { get; init; }
    [JsonPropertyName("bonusRegen")] public int BonusRegen { get; init; }
    [JsonPropertyName("resistPoison")] public int ResistPoison { get; init; }
    [JsonPropertyName("resistFire")] public int ResistFire { get; init; }
    [JsonPropertyName("set")] public string? Set { get; init; }
    [JsonPropertyName("lifeSteal")] public int LifeSteal { get; init; }
    [JsonPropertyName("weaponType")] public string? WeaponType { get; init; }
    [JsonPropertyName("tool")] public string? Tool { get; init; }
    [JsonPropertyName("light")] public int Light { get; init; }
    [JsonPropertyName("burnSec")] public int BurnSec { get; init; }
    [JsonPropertyName("wearSec")] public int WearSec { get; init; }
    /// <summary>
    /// Timed and OnePiece are recomputed on every read from init-only fields, so reading
    /// TrainingSec before its declaration causes no ordering problem.
    /// </summary>
    public bool Timed => BurnSec > 0 || WearSec > 0 || TrainingSec > 0;
    public bool OnePiece => Timed || Container;
    [JsonPropertyName("firework")] public bool Firework { get; init; }
    [JsonPropertyName("instrument")] public string? Instrument { get; init; }
    [JsonPropertyName("trainingSec")] public int TrainingSec { get; init; }
    /// <summary>
    /// WearSec wins whenever it is positive, otherwise TrainingSec is used. For example, WearSec 0
    /// and TrainingSec 1800 give 1800. BurnSec is never consulted, so a burn-only item yields 0.
    /// </summary>
    public int FullSec => WearSec > 0 ? WearSec : TrainingSec;
    [JsonPropertyName("instantHp")] public int InstantHp { get; init; }
    [JsonPropertyName("instantMana")] public int InstantMana { get; init; }
    [JsonPropertyName("questItem")] public bool QuestItem { get; init; }
    [JsonPropertyName("container")] public bool Container { get; init; }
    [JsonPropertyName("text")] public string? Text { get; init; }
    [JsonPropertyName("revealMap")] public int[]? RevealMap { get; init; }
    [JsonPropertyName("range")] public int Range { get; init; }
    [JsonPropertyName("ammoType")] public string? AmmoType { get; init; }
    [JsonPropertyName("infiniteAmmo")] public bool InfiniteAmmo { get; init; }
    [JsonPropertyName("element")] public string? Element { get; init; }
    [JsonPropertyName("elementDamage")] public int ElementDamage { get; init; }
    [JsonPropertyName("resistIce")] public int ResistIce { get; init; }
    [JsonPropertyName("resistEnergy")] public int ResistEnergy { get; init; }
    [JsonPropertyName("buff")] public string? Buff { get; init; }
    [JsonPropertyName("buffSec")] public int BuffSec { get; init; }
    [JsonPropertyName("book")] public bool Book { get; init; }
    [JsonPropertyName("level")] public int Level { get; init; }
    [JsonPropertyName("damageMin")] public int DamageMin { get; init; }
    [JsonPropertyName("damageMax")] public int DamageMax { get; init; }
    [JsonPropertyName("manaCost")] public int ManaCost { get; init; }
    [JsonPropertyName("resistDeath")] public int ResistDeath { get; init; }
    [JsonPropertyName("resistEarth")] public int ResistEarth { get; init; }
    [JsonPropertyName("resistHeat")] public int ResistHeat { get; init; }
    [JsonPropertyName("icon")] public string? Icon { get; init; }
    [JsonPropertyName("furniture")] public string? Furniture { get; init; }
    [JsonPropertyName("seedOf")] public string? SeedOf { get; init; }
    [JsonPropertyName("desc")] public string? Desc { get; init; }
    /// <summary>
    /// JsonIgnore plus an internal setter means the value never comes from JSON and only code in
    /// this assembly can assign it; it stays 0 until that happens.
    /// </summary>
    [JsonIgnore] public ushort IconId { get; internal set; }
    [JsonPropertyName("quality")] public int Quality { get; init; }
    [JsonPropertyName("upgrade")] public int Upgrade { get; init; }
    [JsonPropertyName("upgradeFrom")] public string? UpgradeFrom { get; init; }
    [JsonPropertyName("upgradeTo")] public string? UpgradeTo { get; init; }
    [JsonPropertyName("recipeScroll")] public string? RecipeScroll { get; init; }
    /// <summary>
    /// An absent key leaves an empty list, so Describe adds no class restriction for such items.
    /// </summary>
    [JsonPropertyName("vocations")] public List<int> Vocations { get; init; } = new();
    [JsonPropertyName("partyBuff")] public bool PartyBuff { get; init; }
    [JsonPropertyName("perks")] public Dictionary<string, int> Perks { get; init; } = new();
    /// <summary>
    /// GetValueOrDefault turns a missing perk key into 0, so callers can read any perk without
    /// checking presence.
    /// </summary>
    public int Perk(string key) => Perks.GetValueOrDefault(key);
    [JsonPropertyName("stackable")] public bool Stackable { get; init; }
    /// <summary>
    /// The default of 1 applies when the key is omitted, whatever Stackable says.
    /// </summary>
    [JsonPropertyName("maxStack")] public int MaxStack { get; init; } = 1;
    [JsonPropertyName("contents")] public List<ItemContent> Contents { get; init; } = new();
    public bool IsWand => WeaponType == "wand";
    /// <summary>
    /// This lists the same three weapon types that WeaponSkill maps to Distance; editing one list
    /// without the other would make them disagree.
    /// </summary>
    public bool IsRanged => WeaponType is "bow" or "crossbow" or "spear";
    /// <summary>The weapon skill a tool or weapon trains; null for gear and keys.</summary>
    public SkillType? WeaponSkill => WeaponType switch
    {
        "sword" => SkillType.Sword,
        "axe" => SkillType.Axe,
        "bow" or "crossbow" or "spear" => SkillType.Distance,
        "wand" => SkillType.Magic,
        _ => null,
    };
    /// <summary>
    /// SlotName must match one of these exact lowercase strings. A recognised slot takes precedence
    /// over Tool, and an unrecognised or null SlotName falls back to the Tool slot only when Tool
    /// is set, otherwise null.
    /// </summary>
    public EquipSlot? Slot => SlotName switch
    {
        "head" => EquipSlot.Head,
        "body" => EquipSlot.Body,
        "legs" => EquipSlot.Legs,
        "feet" => EquipSlot.Feet,
        "ring" => EquipSlot.Ring,
        "ammo" => EquipSlot.Ammo,
        "fur_head" => EquipSlot.FurHead,
        "fur_body" => EquipSlot.FurBody,
        "fur_feet" => EquipSlot.FurFeet,
        "weapon" => EquipSlot.Weapon,
        "shield" => EquipSlot.Shield,
        "amulet" => EquipSlot.Amulet,
        _ when Tool is not null => EquipSlot.Tool1,
        _ => null,
    };
    /// <summary>Short description for tooltips/inspect.</summary>
    public string Describe(int count = 1)
    {
        // 12 is only the starting capacity; the list grows if more segments are added.
        var parts = new List<string>(12);
        // The title segment is chosen in the order burning, worn, training, then plain. For the
        // timed cases count is remaining seconds printed as m:ss, so count 125 gives "2:05". For
        // worn and training items a count of 1 or less is shown as the full duration in whole
        // minutes, so WearSec 90 gives 1. For other items count is a stack size shown only when
        // above 1.
        parts.Add(BurnSec > 0 ? $"{Name} (płonie jeszcze {count / 60}:{count % 60:00})"
            : WearSec > 0 ? (count > 1 ? $"{Name} (działa jeszcze {count / 60}:{count % 60:00})"
                : $"{Name} (działa {WearSec / 60} min po założeniu)")
            : TrainingSec > 0 ? (count > 1 ? $"{Name} (zostało {count / 60}:{count % 60:00})" : $"{Name} ({TrainingSec / 60} min)")
            : count > 1 ? $"{Name} ({count})" : Name);
        // Usage hints come directly after the title and before any stats, in this fixed order.
        if (TrainingSec > 0) parts.Add("kliknij w świątyni, żeby wejść do Sali Treningowej (i w sali, żeby wrócić); czas płynie tylko w sali");
        if (WearSec > 0) parts.Add("czas płynie tylko, gdy jest założony");
        // The open hint depends on a non-empty Contents list, not on the Container flag.
        if (Contents.Count > 0) parts.Add("kliknij, żeby otworzyć");
        if (Attack > 0) parts.Add($"atak {Attack}");
        if (Armor > 0) parts.Add($"obrona {Armor}");
        // HealSec is printed as stored, even if it is 0.
        if (Heal > 0) parts.Add($"odnawia {Heal} HP i many w {HealSec} s");
        if (BonusHp > 0) parts.Add($"+{BonusHp} życia");
        if (BonusMana > 0) parts.Add($"+{BonusMana} many");
        if (BonusRegen > 0) parts.Add($"regeneracja +{BonusRegen} co 10 s");
        if (ResistPoison > 0) parts.Add($"odporność na truciznę {ResistPoison}%");
        if (ResistFire > 0) parts.Add($"odporność na ogień {ResistFire}%");
        if (ResistIce > 0) parts.Add($"odporność na lód {ResistIce}%");
        if (ResistEnergy > 0) parts.Add($"odporność na energię {ResistEnergy}%");
        if (ResistDeath > 0) parts.Add($"odporność na śmierć {ResistDeath}%");
        if (ResistEarth > 0) parts.Add($"odporność na ziemię {ResistEarth}%");
        if (ResistHeat > 0) parts.Add($"odporność na upał {ResistHeat}%");
        // The range test covers every EquipSlot value from FurHead through FurFeet, so it relies
        // on the enum's declared order. The heat or cold label depends only on whether ResistHeat
        // is positive.
        if (Slot is EquipSlot es && es is >= EquipSlot.FurHead and <= EquipSlot.FurFeet)
            parts.Add(ResistHeat > 0 ? "odzież na upał (okno „+” przy ekwipunku)" : "odzież na mróz (okno „+” przy ekwipunku)");
        // Wands always show element and damage range, and Element is passed on even when null.
        if (IsWand) parts.Add($"{Rules.ElementName(Element)} {DamageMin}–{DamageMax}, {ManaCost} many za strzał");
        if (Range > 0) parts.Add($"zasięg {Range}");
        if (Tool == "quiver") parts.Add("zakłada się w miejsce na narzędzie · 5 miejsc na strzały i bełty (kliknij założony kołczan) · łuk bierze z niego strzały, gdy zabraknie ich w miejscu na amunicję");
        if (WeaponType == "bow") parts.Add("potrzebuje strzał");
        if (WeaponType == "crossbow") parts.Add("potrzebuje bełtów");
        // This line is separate from the wand line, so a wand that also has ElementDamage shows
        // its element twice.
        if (Element != null && ElementDamage > 0) parts.Add($"{Rules.ElementName(Element)} +{ElementDamage}");
        if (LifeSteal > 0) parts.Add($"kradzież życia {LifeSteal}%");
        if (InstantHp > 0) parts.Add($"natychmiast +{InstantHp} życia");
        if (InstantMana > 0) parts.Add($"natychmiast +{InstantMana} many");
        // DotFire only changes the verb; fire and poison share the PoisonDamage and PoisonSec
        // fields.
        if (PoisonDamage > 0) parts.Add($"{(DotFire ? "podpala" : "zatruwa")}: +{PoisonDamage} obrażeń w {PoisonSec} s");
        // Perks appear in the dictionary's enumeration order, each formatted by
        // Rules.DescribePerk.
        foreach (var (key, value) in Perks) parts.Add(Rules.DescribePerk(key, value));
        // The set is looked up by key on every call, and an unknown key adds nothing rather than
        // throwing. The segment shows the set name, its piece count and the comma-separated
        // bonuses from SetDef.Describe.
        if (Set is not null && GameData.Default.Sets.GetValueOrDefault(Set) is { } set)
            parts.Add($"{set.Name} ({set.Pieces} części: {set.Describe()})");
        // Requirements, class limits, quality and upgrade hints come after all stats and set
        // bonuses.
        if (Level > 0) parts.Add($"wymaga poziomu {Level}");
        if (Vocations.Count > 0) parts.Add("tylko: " + string.Join(", ", Vocations.Select(Rules.VocationName)));
        // Only Quality 2 gets the two-star text; any other positive value, such as 1 or 3, gets
        // the one-star text.
        if (Quality > 0) parts.Add(Quality == 2 ? "★★ Mistrzowska jakość" : "★ Wyborna jakość");
        if (UpgradeTo is not null) parts.Add("można ulepszyć u kowadła");
        // Desc is shown only for buff or recipe-scroll items, and only when both that field and
        // Desc are set.
        if ((Buff is not null || RecipeScroll is not null) && Desc is not null) parts.Add(Desc);
        // The title segment is always present, so the result is never empty, even for an item with
        // no stats.
        return string.Join(" · ", parts);
    }
}

/// <summary>
/// Describes an equipment set's bonuses; an omitted pieces key means 4.
/// </summary>
public sealed class SetDef
{
    [JsonPropertyName("key")] public string Key { get; init; } = "";
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("pieces")] public int Pieces { get; init; } = 4;
    [JsonPropertyName("armorPercent")] public int ArmorPercent { get; init; }
    [JsonPropertyName("resistFire")] public int ResistFire { get; init; }
    [JsonPropertyName("perks")] public Dictionary<string, int> Perks { get; init; } = new();
    /// <summary>
    /// Joins armour percent, fire resistance and perks with commas. With no bonuses it returns an
    /// empty string, so the item tooltip would end in "części: )".
    /// </summary>
    public string Describe()
    {
        var parts = new List<string>(3);
        if (ArmorPercent > 0) parts.Add($"obrona +{ArmorPercent}%");
        if (ResistFire > 0) parts.Add($"odporność na ogień +{ResistFire}%");
        foreach (var (key, value) in Perks) parts.Add(Rules.DescribePerk(key, value));
        return string.Join(", ", parts);
    }
}

/// <summary>
/// One possible drop. Min and Max default to 1 and Chance defaults to 0 when the keys are omitted.
/// </summary>
public sealed class LootEntry
{
    [JsonPropertyName("item")] public string Item { get; init; } = "";
    [JsonPropertyName("chance")] public double Chance { get; init; }
    [JsonPropertyName("min")] public int Min { get; init; } = 1;
    [JsonPropertyName("max")] public int Max { get; init; } = 1;
}

/// <summary>
/// DurationSec is nullable, so a missing duration can be told apart from an explicit 0.
/// </summary>
public sealed class MonsterCondition
{
    [JsonPropertyName("type")] public string Type { get; init; } = "";
    [JsonPropertyName("chance")] public double Chance { get; init; }
    [JsonPropertyName("durationSec")] public int? DurationSec { get; init; }
    [JsonPropertyName("ignoresArmor")] public bool IgnoresArmor { get; init; }
}

public sealed class TameDef
{
    [JsonPropertyName("minLevel")] public int MinLevel { get; init; }
    [JsonPropertyName("petName")] public string PetName { get; init; } = "";
    [JsonPropertyName("word")] public string Word { get; init; } = "";
}

/// <summary>
/// Monster tuning data. Numeric fields default to 0 and flags to false, except SpriteSize and
/// Scale, which default to 1. Nested definitions stay null when their keys are absent.
/// </summary>
public sealed class MonsterDef
{
    [JsonPropertyName("key")] public string Key { get; init; } = "";
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("id")] public ushort Id { get; init; }
    [JsonPropertyName("tame")] public TameDef? Tame { get; init; }
    [JsonPropertyName("hp")] public int Hp { get; init; }
    [JsonPropertyName("damageMin")] public int DamageMin { get; init; }
    [JsonPropertyName("damageMax")] public int DamageMax { get; init; }
    [JsonPropertyName("armor")] public int Armor { get; init; }
    [JsonPropertyName("attackMs")] public int AttackMs { get; init; }
    [JsonPropertyName("stepMs")] public int StepMs { get; init; }
    [JsonPropertyName("minStepPercent")] public int MinStepPercent { get; init; }
    [JsonPropertyName("sight")] public int Sight { get; init; }
    [JsonPropertyName("aggressive")] public bool Aggressive { get; init; }
    [JsonPropertyName("exp")] public int Exp { get; init; }
    [JsonPropertyName("respawnSec")] public int RespawnSec { get; init; }
    [JsonPropertyName("boss")] public bool Boss { get; init; }
    [JsonPropertyName("worldBoss")] public bool WorldBoss { get; init; }
    [JsonPropertyName("undead")] public bool Undead { get; init; }
        /// <summary>
        /// Not serialized; it is true if either boss flag is set.
        /// </summary>
        [JsonIgnore] public bool IsBoss => Boss || WorldBoss;
    [JsonPropertyName("deathSound")] public string? DeathSound { get; init; }
    /// <summary>
    /// Loot, Skills, Resist and Preys default to empty collections rather than null.
    /// </summary>
    [JsonPropertyName("loot")] public List<LootEntry> Loot { get; init; } = new();
    [JsonPropertyName("skills")] public List<MonsterSkill> Skills { get; init; } = new();
    [JsonPropertyName("resist")] public Dictionary<string, int> Resist { get; init; } = new();
    [JsonPropertyName("meleeElement")] public string? MeleeElement { get; init; }
    [JsonPropertyName("spriteSize")] public int SpriteSize { get; init; } = 1;
    [JsonPropertyName("scale")] public double Scale { get; init; } = 1.0;
    [JsonPropertyName("stealGold")] public double StealGold { get; init; }
    [JsonPropertyName("healAllies")] public HealAlliesDef? HealAllies { get; init; }

    /// <summary>
    /// Condition, Ranged, Breath and HealAllies are null for monsters whose JSON omits them, so
    /// callers must check before using them.
    /// </summary>
    [JsonPropertyName("condition")] public MonsterCondition? Condition { get; init; }
    [JsonPropertyName("ranged")] public RangedAttack? Ranged { get; init; }
    [JsonPropertyName("breath")] public BreathAttack? Breath { get; init; }
    [JsonPropertyName("keepDistance")] public int KeepDistance { get; init; }
    [JsonPropertyName("fleeHpPercent")] public int FleeHpPercent { get; init; }
    [JsonPropertyName("deathField")] public string? DeathField { get; init; }
    [JsonPropertyName("lavaWalk")] public bool LavaWalk { get; init; }
    [JsonPropertyName("lavaOnly")] public bool LavaOnly { get; init; }
    [JsonPropertyName("training")] public bool Training { get; init; }
    [JsonPropertyName("stationary")] public bool Stationary { get; init; }
    [JsonPropertyName("trailField")] public string? TrailField { get; init; }
    [JsonPropertyName("rebirth")] public bool Rebirth { get; init; }
    [JsonPropertyName("lavaPhase")] public bool LavaPhase { get; init; }
    [JsonPropertyName("invulnerableWhile")] public string? InvulnerableWhile { get; init; }
    [JsonPropertyName("townAnimal")] public bool TownAnimal { get; init; }
    [JsonPropertyName("decor")] public bool Decor { get; init; }
    [JsonPropertyName("sprite")] public string? Sprite { get; init; }
    [JsonPropertyName("skittish")] public int Skittish { get; init; }
    [JsonPropertyName("noRare")] public bool NoRare { get; init; }
    [JsonPropertyName("preys")] public List<string> Preys { get; init; } = new();
}

/// <summary>Monster spell configuration (data-driven, like items).</summary>
public sealed class RangedAttack
{
    /// <summary>
    /// Element defaults to "fire" when omitted; every other RangedAttack field defaults to 0 or
    /// false.
    /// </summary>
    [JsonPropertyName("element")] public string Element { get; init; } = "fire";
    [JsonPropertyName("range")] public int Range { get; init; }
    [JsonPropertyName("damageMin")] public int DamageMin { get; init; }
    [JsonPropertyName("damageMax")] public int DamageMax { get; init; }
    [JsonPropertyName("cooldownMs")] public int CooldownMs { get; init; }
    [JsonPropertyName("fireField")] public bool FireField { get; init; }
    [JsonPropertyName("poisonField")] public bool PoisonField { get; init; }
    [JsonPropertyName("notAdjacent")] public bool NotAdjacent { get; init; }
    [JsonPropertyName("whileFleeing")] public bool WhileFleeing { get; init; }
    [JsonPropertyName("area")] public int Area { get; init; }
}

/// <summary>
/// Omitted keys give Range 5 and CooldownMs 6000, but Amount 0.
/// </summary>
public sealed class HealAlliesDef
{
    [JsonPropertyName("amount")] public int Amount { get; init; }
    [JsonPropertyName("range")] public int Range { get; init; } = 5;
    [JsonPropertyName("cooldownMs")] public int CooldownMs { get; init; } = 6000;
}
