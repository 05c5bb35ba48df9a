/*
 * Holds the game's fixed rule values and pure formulas in one static class, with no state beyond
 * readonly tables, so the same inputs always give the same answers. Timings are in milliseconds
 * unless a name says seconds or minutes. Several formulas build on each other: MaxHp and MaxMana
 * use the per-vocation tables HpPerLevel and ManaPerLevel, TotalTries sums TriesForNextLevel, the
 * upgrade helpers share UpgradeLevel, and every experience helper derives from ExpForLevel.
 * Vocations are plain integers 1 to 4; 5 is a requirement meaning 3 or 4, and any other value is
 * named as having no vocation.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zenratro.Shared.Game;

public static class Rules
{
    public const int BackpackSize = 20;
    public const int MaxBags = 100;
    public const string StarterBag = "bag_brown";
    /// <summary>
    /// EquipRef, QuiverRef, StorageRef and BagViewRef are base numbers spaced at least 100 apart,
    /// so EquipRef plus EquipSlotCount (2015) stays below QuiverRef (2100).
    /// </summary>
    public const int EquipRef = 2000;
    public const int EquipSlotCount = 15;
    public const int QuiverRef = 2100;
    public const int StorageRef = 3000;
    public const int LinkMoveLockMs = 450;
    public const int LinkReuseMs = 1500;
    public const int BagViewRef = 4000;
    public const int QuiverSize = 5;
    public const int PlayerAttackMs = 1300;
    public const int PushDelayMs = 1000;
    public const int BaseAttack = 4;
    /// <summary>
    /// Food ticks fall between these two bounds, and MaxFoodSeconds caps the stored food time at 10
    /// minutes.
    /// </summary>
    public const int FoodTickMinMs = 2000;
    public const int FoodTickMaxMs = 4000;
    public const int MaxFoodSeconds = 600;
    public const int StarterMeat = 5;
    public const int PassiveRegenMs = 10000;
    public const int ColdTickMs = 6000;
    public const int PartyMaxSize = 5;
    public const int PartyShareRange = 12;
    public const int PartyBonusPercent = 10;
    /// <summary>
    /// The world boss first appears after 30 minutes, then every 3 hours, and stays for 40 minutes.
    /// These products are computed in int, and the largest, 10,800,000, fits easily.
    /// </summary>
    public const int WorldBossFirstMs = 30 * 60 * 1000;
    public const int WorldBossEveryMs = 3 * 60 * 60 * 1000;
    public const int WorldBossStayMs = 40 * 60 * 1000;
    public const double WorldBossMinShare = 0.03;
    public const int WeatherMinMs = 10 * 60 * 1000;
    public const int WeatherMaxMs = 20 * 60 * 1000;
    public const int LightningEveryMs = 15000;
    public const int LightningDamage = 60;
    public const int MarketFeePercent = 2;
    public const int MarketMaxOffers = 20;
    public const int MarketHistoryDays = 30;
    public const int MarketRange = 4;
    public const int NpcPriceHalfAt = 300;
    public const int PuzzleOpenMs = 90000;
    public const int TrapDamagePercent = 8;
    public const int SequenceLength = 7;
    public const int SequenceFlashMs = 700;
    public const int ClockTowerMinutes = 60;
    public const int ClockTowerMinParty = 2;
    public const int StealGoldMax = 300;
    public const int ArenaGoldPerWave = 50;
    public const double DailyExpFactor = 3.0;
    public const int DailyGoldPerLevel = 20;
    public const int PetAttackMs = 1500;
    public const int TameMaxHpPercent = 30;
    public const int TameRange = 2;
    public const double TameChance = 0.45;
    public const int FishCooldownMs = 3000;
    public const int FishRange = 4;
    public const int MonsterMinStepPercent = 115;
    public const int MonsterRetreatStepPercent = 170;
    public const int RangedHoldDistance = 5;
    public const int PlayerBaseSpeed = 220;
    public const int PlayerSpeedPerLevel = 1;
    public const int PlayerSpeedMaxLevel = 200;
    public const int SnowStepPercent = 145;
    public const int ChopCooldownMs = 1500;
    public const int TreeMaxChops = 5;
    public const int PlanksMaxPerChop = 3;
    public const double BarrenTreeChance = 0.2;
    public const int TreeRegrowMs = 60 * 60 * 1000;
    public const int ColdDamage = 14;
    public const int ColdImmuneResist = 50;
    public const int NpcTalkRange = 3;
    public const int NpcRoamRadius = 2;
    public const int NpcStrollMinMs = 6000;
    public const int NpcStrollMaxMs = 16000;
    public const int NpcStepMs = 1100;
    public const double DeathDropChance = 0.12;
    public const double DeathExpLoss = 0.08;
    public const double BlessedExpLossFactor = 0.5;
    public const int MinionLifeMs = 60000;
    /// <summary>
    /// Percent values are out of 100 and Permille values out of 1000, so EclipsePermille 4 means
    /// 0.4% and BloodMoonExpPercent 150 means ×1.5.
    /// </summary>
    public const int BloodMoonPercent = 15, BloodMoonDamagePercent = 125, BloodMoonExpPercent = 150, BloodMoonRareFactor = 5, EclipsePermille = 4, EclipseUndeadPercent = 130;
    public const int StarPercent = 12;
    public const long EclipseMs = 8 * 60 * 1000, StarMs = 30 * 60 * 1000, WorldEventCheckMs = 5 * 60 * 1000;
    public const long FortunePrice = 500;
    public const int RarePermille = 8, RareHpPercent = 250, RareDamagePercent = 140, RareExpMult = 3;
    /// <summary>
    /// The cooldown is derived as twice the bounty duration, so it becomes 2 hours and follows any
    /// change to BountyMs.
    /// </summary>
    public const long BountyMs = 60 * 60 * 1000, BountyCooldownMs = 2 * BountyMs;
    public const int PreyScanMs = 8000, PreySight = 7;
    public const int BearTrapMs = 2000, BearTrapPercent = 8;
    public const int WebSlowMs = 2500, SporeDamage = 30, MineGasDamage = 60;
    public const int GroundItemLifetimeMs = 10 * 60 * 1000;
    public const int CorpseMs = 4 * 60 * 1000, CorpsePlayerMs = 10 * 60 * 1000;
    public const int MaxCharactersPerAccount = 10;
    public const int PotionOtherRange = 7;
    public const int GuildCost = 10000, GuildMinLevel = 20, GuildMaxMembers = 50;
    public const int GatherRegrowMs = 5 * 60 * 1000;
    /// <summary>
    /// Vocations 3 and 4 regenerate much faster. At level 40 they get 4 + 10 = 14, while every
    /// other vocation gets 1 + 2 = 3. Integer division floors each step.
    /// </summary>
    public static int ManaRegen(int level, int vocation) => vocation is 3 or 4 ? 4 + level / 4 : 1 + level / 20;
    /// <summary>
    /// The multiplier grows linearly with owner level: level 0 gives 1.0, level 40 gives 2.0 and
    /// level 80 gives 3.0.
    /// </summary>
    public static double PetDamageMultiplier(int ownerLevel) => 1.0 + ownerLevel / 40.0;
    /// <summary>
    /// Speed rises by one per level from 220 at level 1 and stops at 419 from level 200 on. The
    /// clamp bound 199 equals PlayerSpeedMaxLevel − 1, and the +1 per level equals
    /// PlayerSpeedPerLevel.
    /// </summary>
    public static int PlayerSpeed(int level) => PlayerBaseSpeed + System.Math.Clamp(level - 1, 0, 199);
    /// <summary>
    /// Step time is inversely proportional to speed and uses integer division. Level 1 gives 57200
    /// / 220 = 260 ms, and level 200 or more gives 57200 / 419 = 136 ms.
    /// </summary>
    public static int PlayerStepMs(int level) => 57200 / PlayerSpeed(level);
    // Błogosławieństwo: do 30: 10k, do 70: +700/pkt, od 71: +1k/pkt.
    public static long BlessingPrice(int level) => level <= 30 ? 10000
        : level <= 70 ? 10000 + 700L * (level - 30) : 38000 + 1000L * (level - 70);
    /// <summary>
    /// Each entry pairs an outfit key with its display name. Key is what RewardOutfits and
    /// OutfitPets refer to.
    /// </summary>
    public static readonly (string Key, string Name)[] Outfits =
    {
        ("player", "Rycerz"), ("outfit_knight_f", "Rycerka"), ("outfit_mage", "Mag"), ("outfit_mage_f", "Czarodziejka"),
        ("outfit_ranger", "Łowca"), ("outfit_ranger_f", "Łowczyni"), ("outfit_druid", "Druid"), ("outfit_druid_f", "Druidka"),
        ("outfit_barbarian", "Barbarzyńca"), ("outfit_noble", "Szlachcic"),
        ("outfit_pirate", "Pirat"), ("outfit_guard", "Gwardzista Garum"), ("outfit_merchant", "Kupiec z Kesh'Ar"),
        ("outfit_warden", "Strażnik Lasu"), ("outfit_smith", "Kowal Klanu"), ("outfit_corsair", "Korsarz Bractwa"), ("outfit_veteran", "Weteran Taberny"),
        ("outfit_citizen", "Obywatel"), ("outfit_citizen_f", "Obywatelka"),
    };
    /// <summary>
    /// A subset of the Outfits keys, kept in a set for constant-time membership checks.
    /// </summary>
    public static readonly HashSet<string> RewardOutfits = new()
    {
        "outfit_pirate", "outfit_guard", "outfit_merchant", "outfit_warden", "outfit_smith", "outfit_corsair", "outfit_veteran",
    };
    /// <summary>
    /// Maps an outfit key to a companion key; outfits not listed here have no entry.
    /// </summary>
    public static readonly Dictionary<string, string> OutfitPets = new() { ["outfit_pirate"] = "parrot" };
    /// <summary>
    /// Each mount has a key, a display name and a Speed value from 30 to 40.
    /// </summary>
    public static readonly (string Key, string Name, int Speed)[] Mounts =
    {
        ("mount_horse", "Gniady koń", 30), ("mount_warhorse", "Rumak bojowy", 40), ("mount_wolf", "Wilk wierzchowy", 35),
        ("mount_camel", "Wielbłąd", 30), ("mount_stag", "Biały jeleń", 40), ("mount_goat", "Kozica górska", 40),
        ("mount_trotter", "Gniady kłusak", 35),
    };
    public const int HealOtherRange = 5;
    public const int ManaStealCapPercent = 4;
    public const double KnightMagicRate = 0.018;   // Rycerz: szkoła magii opanowana bardzo słabo
    public const double ArcherMagicRate = 0.18;
    public const int VocationMinLevel = 8;
    public const int VocationChangeCost = 50000;
    public const int SkillCount = 5;
    public const double SkillTriesAt70 = 57600;    // Tibia: próby potrzebne na przejście 70→71
    public const double MagicTriesAt70 = 32400;
    public const double SkillGrowthAbove70 = 1.0644; // Tibia: potem ×1,0644 na poziom
    public const int ManaPerMagicTry = 10;         // Tibia: 1 próba magii za 10 skalkulowanej many
    /// <summary>
    /// Promoted titles exist only for vocations 1 to 4. For any other vocation, and whenever
    /// promoted is false, the result falls back to the base name from the overload below.
    /// </summary>
    public static string VocationName(int v, bool promoted)
    {
        if (!promoted) return VocationName(v);
        return v switch
        {
            1 => "Rycerz Elitarny", 2 => "Królewski Strzelec", 3 => "Arcyczarnoksiężnik", 4 => "Wielki Alchemik", _ => VocationName(v),
        };
    }
    /// <summary>
    /// Vocation 5 is not a playable class. It is the label for a requirement satisfied by either 3
    /// or 4, as VocationMatches shows.
    /// </summary>
    public static string VocationName(int v) => v switch
    {
        1 => "Rycerz", 2 => "Strzelec", 3 => "Czarnoksiężnik", 4 => "Alchemik", 5 => "Czarnoksiężnik lub Alchemik", _ => "bez profesji",
    };
    public static bool HealsOthers(int vocation) => vocation == 4;
    /// <summary>
    /// A requirement of 0 accepts everyone. Because `is 3 or 4` binds tighter than &amp;&amp; and
    /// &amp;&amp; binds tighter than ||, required 5 accepts exactly vocations 3 and 4.
    /// </summary>
    public static bool VocationMatches(int required, int vocation) =>
        required == 0 || required == vocation || required == 5 && vocation is 3 or 4;
    /// <summary>
    /// Per-vocation, per-skill rate factors. 1.6 marks a vocation's main skills and values below 1
    /// mark weak ones. Any vocation outside 1 to 4 gets 1.0 for every skill.
    /// </summary>
    public static double SkillRate(int vocation, SkillType s) => vocation switch
    {
        1 => s switch
        {
            SkillType.Sword or SkillType.Axe or SkillType.Defense => 1.6,
            SkillType.Magic => KnightMagicRate,
            SkillType.Distance => 0.8,
            _ => 1.0,
        },
        2 => s switch { SkillType.Defense => 1.0, SkillType.Magic => ArcherMagicRate, SkillType.Distance => 1.6, _ => 0.8 },
        3 => s switch { SkillType.Defense => 0.8, SkillType.Magic => 1.8, _ => 0.7 },
        4 => s switch { SkillType.Defense => 0.9, SkillType.Magic => 1.6, SkillType.Distance => 0.8, _ => 0.7 },
        _ => 1.0,
    };
    /// <summary>
    /// Magic level limit: knights stop at 16, archers at 45, and every other vocation is
    /// effectively unlimited.
    /// </summary>
    public static int MagicCap(int vocation) => vocation switch { 1 => 16, 2 => 45, _ => int.MaxValue };
    /// <summary>
    /// Converts a skill level and the tries already made toward the next level into total tries
    /// counted from level 0. It adds the cost of every completed level. For example, level 2 with 5
    /// tries gives 20 + 23 + 5 = 48. The loop runs level times.
    /// </summary>
    public static double TotalTries(int level, double tries, SkillType s)
    {
        var total = tries;
        for (var i = 0; i < level; i++) total += TriesForNextLevel(i, s);
        return total;
    }
    public static string SkillName(SkillType s) => s switch
    {
        SkillType.Sword => "Walka mieczem", SkillType.Axe => "Walka toporem", SkillType.Magic => "Magia",
        SkillType.Distance => "Walka na dystans", _ => "Obrona",
    };
    /// <summary>
    /// Three joined segments. Up to 30 it grows by ×1.15 per level (level 10 ≈ 81, level 30 ≈
    /// 1324). From 31 to 70 it interpolates geometrically from that 1324 to the level-70 target
    /// (level 50 ≈ 8734 for non-magic skills). Above 70 it grows ×1.0644 per level (level 80 ≈
    /// 107500). The segments agree at 30 and at 70, so the curve has no jumps. The skill argument
    /// matters only above level 30.
    /// </summary>
    public static double TriesForNextLevel(int skillLevel, SkillType skill = SkillType.Sword)
    {
        var at30 = 20.0 * System.Math.Pow(1.15, 30);
        if (skillLevel <= 30) return 20.0 * System.Math.Pow(1.15, skillLevel);
        var at70 = skill == SkillType.Magic ? MagicTriesAt70 : SkillTriesAt70;
        if (skillLevel <= 70) return at30 * System.Math.Pow(at70 / at30, (skillLevel - 30) / 40.0);
        return at70 * System.Math.Pow(SkillGrowthAbove70, skillLevel - 70);
    }
    /// <summary>
    /// Each skill point adds 5%, so skill 20 doubles the weapon's contribution.
    /// </summary>
    public static double WeaponSkillMultiplier(int skillLevel) => 1.0 + 0.05 * skillLevel;
    /// <summary>
    /// Defense scales armor by 5% per point and also adds half a point flat. Armor 10 at defense 20
    /// gives 10·2.0 + 10 = 30.
    /// </summary>
    public static double EffectiveArmor(int armor, int defenseLevel) => armor * (1.0 + 0.05 * defenseLevel) + defenseLevel / 2.0;
    public const int BuildStageWindows = 4;
    public const int GardenGrowMs = 30 * 60 * 1000;
    public const int BeehiveMs = 5 * 60 * 1000;
    public const int HiveBees = 5, HiveCapacity = 15, HiveWaxEvery = 5, HiveWaxCap = 5;
    public const int BeeCatchPercent = 55, BeeRegrowMs = 5 * 60 * 1000;
    public const int FireplaceRange = 4;
    public const int CraftMax = 100, MonsterMinSight = 8, MonsterSightWide = 3;
    public const int EmberTickMs = 6000, EmberDamage = 60, EmberImmuneResist = 40;
    public const int LavaDamage = 150, LavaReserveMs = 4000, LavaPhasePercent = 15, LavaPhaseMinDamage = 300, LavaPhaseRadius = 9;
    public const int LavaIslets = 4, LavaIsletMs = 20000;
    public const int TrailFieldMs = 15000, ScrollLearnChance = 50, FeastRange = 5;
    /// <summary>
    /// CraftSkills and CraftSkillNames are parallel arrays, and the display name sits at the same
    /// index as its key. "mining" is a craft skill but has no station in CraftStations.
    /// </summary>
    public static readonly string[] CraftSkills = { "smithing", "tailoring", "alchemy", "cooking", "construction", "mining" };
    public static readonly string[] CraftSkillNames = { "Kowalstwo", "Krawiectwo", "Alchemia", "Gotowanie", "Budownictwo", "Górnictwo" };
    /// <summary>
    /// Keyed by the world object. Mat is the item produced, and Mining, Crowbar and Max are
    /// per-node values as named. For "iron_ore" the produced item key equals the node key.
    /// </summary>
    public static readonly Dictionary<string, (string Mat, int Mining, int Crowbar, int Max)> Ores = new()
    {
        ["iron_ore"] = ("iron_ore", 0, 0, 5),
        ["obsidian_vein"] = ("obsidian", 40, 0, 5),
        ["rock"] = ("stone", 0, 1, 3),
        ["copper_vein"] = ("copper_ore", 0, 0, 4),
        ["tin_vein"] = ("tin_ore", 0, 0, 4),
        ["coal_vein"] = ("coal", 5, 1, 4),
        ["silver_vein"] = ("silver_ore", 20, 0, 3),
        ["gold_vein"] = ("gold_ore", 35, 0, 3),
        ["crystal_vein"] = ("mountain_crystal", 45, 0, 2),
        ["mithril_vein"] = ("mithril_ore", 60, 0, 2),
    };
    public const int OreVeinUses = 4;
    public const int OreRespawnMs = 5 * 60 * 1000;
    public const int MineCooldownMs = 2000;
    /// <summary>
    /// A single hit can yield from 0 to 5 ore.
    /// </summary>
    public const int OreMinPerHit = 0, OreMaxPerHit = 5;
    public const int OrePerBar = 5;
    public const int SmeltGoldPerOre = 1;
    /// <summary>
    /// The extra-ore chance is half the mining level and reaches its 60% cap at level 120.
    /// </summary>
    public static int MiningExtraPct(int level) => System.Math.Min(60, level / 2);
    /// <summary>
    /// Gem chance in permille, two per level, capped at 150 (15%) from level 75.
    /// </summary>
    public static int MiningGemPermille(int level) => System.Math.Min(150, level * 2);
    /// <summary>
    /// A bonus of 0 gives 2000 ms, the same as MineCooldownMs, and +25% gives 1600 ms. Negative
    /// bonuses are treated as 0, so mining is never slower than 2000 ms.
    /// </summary>
    public static int MineMs(int speedPct) => 200000 / (100 + System.Math.Max(0, speedPct));
    public const int SpellCooldownMs = 1000;
    public const int FireFieldMs = 5 * 60 * 1000;
    public const int BurnSec = 10, BurnDamage = 20;
    public const int PoisonFieldMs = 2 * 60 * 1000, PoisonFieldSec = 30, PoisonFieldDamage = 60;
    public const double WeaponDamageRate = 0.8;
    public const int MaxTradeQty = 100;
    public const int DialogOptionsPerPage = 10;
    /// <summary>
    /// A full day–night cycle is 40 minutes: 30 of day and 10 of night.
    /// </summary>
    public const int DayMs = 30 * 60 * 1000, NightMs = 10 * 60 * 1000;
    public const int RaidEveryMs = 90 * 60 * 1000, RaidFirstMs = 20 * 60 * 1000, RaidDurationMs = 15 * 60 * 1000;
    public const int RaidWave2Ms = 4 * 60 * 1000, RaidWarnMs = 60 * 1000;
    public const int FieldEventCheckMs = 8 * 60 * 1000, FieldEventPercent = 60, FieldEventMs = 15 * 60 * 1000;
    public const int RaidPenaltyPercent = 25, RaidPenaltyMs = 60 * 60 * 1000;
    public const int MinBet = 10, MaxBet = 5000, RouletteZeroPays = 30;
    public const int LotteryTicket = 100, LotteryBase = 5000, LotteryPotPercent = 80, LotteryMaxTickets = 50, LotteryHour = 21;
    public const int InstrumentCooldownMs = 60000, InstrumentBuffSec = 300;
    public const int BargainMs = 15 * 60 * 1000;
    public const int RaidTownRadius = 160, RaidMinKills = 2;
    public const int WandRange = 4;
    public const double CritMultiplier = 1.5;
    public const int LowHpPercent = 20;
    public const int HeatTickMs = 6000, HeatDamage = 16, HeatImmuneResist = 50;
    /// <summary>
    /// Build stages in order. The second field rises from 0 to 17 along the sequence.
    /// </summary>
    public static readonly (string Name, int Level)[] BuildStages =
    {
        ("Fundamenty", 0), ("Mury", 4), ("Dach", 8),
        ("Okna", 11), ("Drzwi", 14), ("Wystrój", 17),
    };
    /// <summary>
    /// Maps a station object key to the craft skill it trains. Several different stations can share
    /// a skill.
    /// </summary>
    public static readonly Dictionary<string, string> CraftStations = new()
    {
        ["anvil"] = "smithing", ["orc_anvil"] = "smithing", ["forge_furnace"] = "smithing", ["smithy"] = "smithing",
        ["sewing_table"] = "tailoring", ["fletching_table"] = "tailoring",
        ["cauldron"] = "alchemy", ["alchemy_table"] = "alchemy",
        ["kitchen_stove"] = "cooking", ["campfire"] = "cooking", ["fireplace"] = "cooking",
        ["brick_kiln"] = "construction", ["sawmill"] = "construction", ["carpenter_bench"] = "construction",
        ["mason_bench"] = "construction",
    };
    /// <summary>
    /// Only the construction stations get a short key and a display name. StationName searches by
    /// that short key, not by the dictionary key.
    /// </summary>
    public static readonly Dictionary<string, (string Key, string Name)> ConstructionStations = new()
    {
        ["brick_kiln"] = ("kiln", "Piec"), ["sawmill"] = ("sawmill", "Tartak"),
        ["carpenter_bench"] = ("carpenter", "Stół stolarski"), ["mason_bench"] = ("mason", "Ława kamieniarza"),
    };
    /// <summary>
    /// Returns −1 for a skill that is not in CraftSkills. Callers that index CraftSkillNames with
    /// the result must check for that first.
    /// </summary>
    public static int CraftIndex(string skill) => System.Array.IndexOf(CraftSkills, skill);
    /// <summary>
    /// Linear search over the values: "kiln" returns "Piec", but "brick_kiln" matches no short key
    /// and returns an empty string.
    /// </summary>
    public static string StationName(string key)
    {
        foreach (var (_, station) in ConstructionStations) if (station.Key == key) return station.Name;
        return "";
    }
    /// <summary>
    /// Quadratic growth: level 0 needs 2 tries, level 10 needs 11 and level 50 needs 67.
    /// </summary>
    public static double CraftTriesForNext(int level) => 2.0 + level * 0.8 + level * level / 100.0;
    /// <summary>
    /// Tries shrink as skill outgrows the recipe. The factor is 1 at or below the requirement,
    /// falls 0.04 per point above it, and bottoms out at 0.1 from 22.5 points over. For example,
    /// required 20 and skill 30 give 3.0 × 0.6 = 1.8, or 2.7 with the alchemist bonus.
    /// </summary>
    public static double CraftTries(int skill, int required, bool alchemistBonus)
    {
        var factor = System.Math.Clamp(1.0 - (skill - required) / 25.0, 0.1, 1.0);
        return (1.0 + required / 10.0) * factor * (alchemistBonus ? 1.5 : 1.0);
    }
    /// <summary>
    /// Integer math truncates diff·5/2. At the requirement the chance is 25%, at 3 over it is 25 −
    /// 7 = 18%, at 4 over 15%, and from 10 over it is 0. Being below the requirement never exceeds
    /// 25%.
    /// </summary>
    public static int CraftFailPct(int skill, int required) => System.Math.Clamp(25 - (skill - required) * 5 / 2, 0, 25);
    /// <summary>
    /// With the bonus the quality is ¾ of the excess skill, capped at 35 (reached at 47 over).
    /// Without it the quality is half the excess, capped at 25 (reached at 50 over). A skill at or
    /// below the requirement gives 0.
    /// </summary>
    public static int CraftQualityPct(int skill, int required, bool alchemistBonus) => alchemistBonus
        ? System.Math.Clamp((skill - required) * 3 / 4, 0, 35) : System.Math.Clamp((skill - required) / 2, 0, 25);
    /// <summary>
    /// Zero up to skill 80, then it jumps straight to 21‰ at 81 and reaches 40‰ at 100.
    /// </summary>
    public static int CraftMasterPermille(int skill) => skill <= 80 ? 0 : 20 + (skill - 80);
    /// <summary>
    /// Any n outside 1 to 4, including 0 and negative values, gets the top requirement of 90.
    /// </summary>
    public static int UpgradeLevel(int n) => n switch { 1 => 40, 2 => 52, 3 => 65, 4 => 77, _ => 90 };
    /// <summary>
    /// The first two upgrades never fail. From the third, the base is 15%, 25% or 35%, reduced by
    /// each skill point above UpgradeLevel(n), with a floor of 5%. For example, n = 3 at skill 65
    /// gives 15%, and at skill 75 or more gives 5%.
    /// </summary>
    public static int UpgradeFailPct(int n, int skill) => n < 3 ? 0 : System.Math.Max(5, (n - 2) * 10 + 5 - System.Math.Max(0, skill - UpgradeLevel(n)));
    /// <summary>
    /// A new array is built on each call. As with UpgradeLevel, any n other than 1 to 4 uses the
    /// last tier.
    /// </summary>
    public static (string Mat, int Count)[] UpgradeMaterials(int n) => n switch
    {
        1 => new[] { ("iron_bar", 5) },
        2 => new[] { ("iron_bar", 8), ("bronze_bar", 4) },
        3 => new[] { ("iron_bar", 10), ("silver_bar", 4) },
        4 => new[] { ("iron_bar", 12), ("gold_bar", 4) },
        _ => new[] { ("iron_bar", 15), ("mithril_bar", 3) },
    };
    /// <summary>
    /// Cost grows with the square of the upgrade number: 200, 800, 1800, 3200, 5000 for n = 1 to 5.
    /// </summary>
    public static int UpgradeGold(int n) => 200 * n * n;
    /// <summary>
    /// Keyed by metal. Each entry gives the output bar, the ores it consumes and a third OreCount
    /// value. The iron recipe's five ores agree with OrePerBar.
    /// </summary>
    public static readonly Dictionary<string, (string Output, (string Mat, int Count)[] Materials, int OreCount)> Smelts = new()
    {
        ["iron"] = ("iron_bar", new[] { ("iron_ore", 5) }, 5),
        ["bronze"] = ("bronze_bar", new[] { ("copper_ore", 1), ("tin_ore", 1) }, 10),
        ["silver"] = ("silver_bar", new[] { ("silver_ore", 3) }, 40),
        ["gold"] = ("gold_bar", new[] { ("gold_ore", 3) }, 60),
        ["mithril"] = ("mithril_bar", new[] { ("mithril_ore", 4) }, 250),
    };
    /// <summary>
    /// VillageNeed is declared further down the class, which C# allows within a type.
    /// </summary>
    public sealed record VillageStage(string Name, string Desc, VillageNeed[] Needs);
    public const int MonsterDiagonalPauseMs = 300;
    public const int PromotionLevel = 100, PromotionCost = 250000, PromotionStatPercent = 5;
    public const int TalentMaxRank = 10, TalentResetCost = 50000;
    /// <summary>
    /// Points come only after promotion, one per level above 100. A promoted level 130 character
    /// gets 30, and an unpromoted character always gets 0.
    /// </summary>
    public static int TalentPoints(int level, bool promoted) => promoted ? System.Math.Max(0, level - 100) : 0;
    /// <summary>
    /// The four Fight arrays are parallel and indexed by fight mode 0 to 2. Full defense trades
    /// attack down to 0.35 for armor ×1.8 and 20% less damage taken.
    /// </summary>
    public static readonly double[] FightAttack = { 1.0, 0.7, 0.35 };
    public static readonly double[] FightArmor = { 1.0, 1.4, 1.8 };
    public static readonly double[] FightTaken = { 1.0, 0.9, 0.8 };
    public static readonly string[] FightModeNames = { "pełny atak", "pół na pół", "pełna obrona" };
    /// <summary>
    /// Coin values in gold, in ascending order: one platinum equals 100 gold and one mithril coin
    /// equals 10000.
    /// </summary>
    public static readonly (string Key, long Gold)[] Coins = { ("gold", 1), ("platinum_coin", 100), ("mithril_coin", 10000) };
    public sealed record VillageNeed(string Item, int Count);
    /// <summary>
    /// Rebuild stages in the order they are completed. Each stage lists the item counts it needs.
    /// </summary>
    public static readonly VillageStage[] VillageStages =
    {
        new("Uprzątnięcie gruzów", "Najpierw trzeba wywieźć gruz i śmieci, żeby było gdzie stawiać.",
            new[] { new VillageNeed("plank", 150), new VillageNeed("stone", 150) }),
        new("Karczma", "Ludzie wrócą tam, gdzie można zjeść i się ogrzać.",
            new[] { new VillageNeed("plank", 300), new VillageNeed("brick", 200), new VillageNeed("nails", 100) }),
        new("Palisada i straż", "Za palisadą potwory nie będą się już tu kręcić.",
            new[] { new VillageNeed("beam", 120), new VillageNeed("iron_bar", 60), new VillageNeed("plank", 200) }),
        new("Kaplica i latarnie", "Na koniec kaplica, latarnie przy drogach i trochę kwiatów.",
            new[] { new VillageNeed("stone", 200), new VillageNeed("glass", 60), new VillageNeed("mortar", 80) }),
    };
    /// <summary>
    /// Below level 8 every vocation gains 6 mana per level. From level 8 the vocation rate applies.
    /// Level 8 gives 82, and level 20 for vocation 3 gives 82 + 12·23 = 358.
    /// </summary>
    public static int MaxMana(int level, int vocation = 0) => 40 + (System.Math.Min(level, 8) - 1) * 6 + System.Math.Max(0, level - 8) * ManaPerLevel(vocation);
    public static int SpellBase(int weaponSkill, int weaponAttack, int level) => weaponSkill + weaponAttack + level / 5;
    public static int MagicBase(int level, int magicLevel) => level / 5 + magicLevel * 3;
    public static int MagicAttackBase(int level, int magicLevel) => level * 2 + magicLevel * 3;
    public static int ArcherBase(int distance, int weaponAttack, int ammoAttack, int level) => distance + weaponAttack + ammoAttack + level / 5;
    public static int FireEnterDamage(FieldType f) => f switch { FieldType.FireBig => 20, FieldType.FireMedium => 15, _ => 10 };
    /// <summary>
    /// Linear scan of Coins. Any key that is not a coin, including "", has value 0.
    /// </summary>
    public static long CoinValue(string key) { foreach (var (id, v) in Coins) if (id == key) return v; return 0; }
    /// <summary>
    /// Any unrecognised element key falls through to the poison name.
    /// </summary>
    public static string ElementName(string element) => element switch
    {
        "fire" => "ogień", "ice" => "lód (spowalnia)", "energy" => "energia", "death" => "śmierć", "earth" => "ziemia", _ => "trucizna",
    };
    /// <summary>
    /// Builds a Polish description of a perk from its key and value. The key may carry an argument
    /// after the first colon only, so "dmg:fire:x" has the argument "fire:x". Unknown keys return
    /// the raw key and value.
    /// </summary>
    public static string DescribePerk(string key, int v)
    {
        var parts = key.Split(':', 2); var k = parts[0]; var arg = parts.Length > 1 ? parts[1] : "";
        switch (k)
        {
            case "skill": return $"+{v} " + arg switch { "sword" => "miecze", "axe" => "topory", "distance" => "dystans", "magic" => "magia", _ => arg };
            case "block": return $"{v}% szansy na zablokowanie ciosu w zwarciu";
            case "lowHp": return $"poniżej {Rules.LowHpPercent}% życia zadaje +{v}% obrażeń";
            case "speed": return $"szybkość +{v}";
            case "range": return $"zasięg broni +{v} pole";
            case "cdAll": return $"czasy odnowienia wszystkich czarów −{v}%";
            case "ignoreArmor": return $"ignoruje {v}% obrony celu";
            // With no argument the text is generic. Otherwise the argument, in title case, names
            // what heals.
            case "heal": return (arg == "" ? "leczenie" : TitleCase(arg) + " leczy") + $" +{v}%";
            case "dmg": return $"{(arg switch { "fire" => "czary ognia", "death" => "czary śmierci", "vulnus" => "krwawienie z Vulnus zadaje", _ => TitleCase(arg) + " zadaje" })} +{v}% obrażeń";
            // Here v is in milliseconds and is shown in seconds with at most one decimal: 1500 →
            // "1.5 s". The decimal separator comes from the current culture.
            case "stun": return $"ogłuszenie z {TitleCase(arg)} trwa +{v / 1000.0:0.#} s";
            case "mineSpeed": return $"kopanie rudy {v}% szybsze";
            case "mineYield": return $"+{v}% szansy na dodatkową bryłę rudy";
            case "discount": return $"NPC dają {v}% zniżki w sklepach";
            case "healOthers": return $"leczenie innych +{v}%";
            // The 10-second interval in the text matches PassiveRegenMs.
            case "manaRegen": return $"regeneracja many +{v} co 10 s";
            case "mana": return $"{TitleCase(arg)} kosztuje {v}% mniej many";
            case "doubleHit": return $"{v}% szansy na podwójny cios";
            case "knockback": return $"{v}% szansy na odrzucenie wroga o 1 pole";
            case "manaSteal": return $"kradzież many {v}%";
            case "extraShot": return $"{v}% szansy na drugi strzał bez zużycia amunicji";
            case "cd": return $"czas odnowienia {TitleCase(arg)} −{v / 1000.0:0.#} s";
            // v is in permille and is shown as a percent, so 25 becomes 2.5%.
            case "mineGem": return $"+{v / 10.0:0.#}% szansy na kryształ górski przy kopaniu";
            case "slowSec": return $"spowalnia cel na {v} s";
            // Both this text and the "pull" text ignore v.
            case "splash": return "obrażenia żywiołu na polu 3×3 wokół celu";
            case "undead": return $"+{v}% obrażeń przeciw nieumarłym";
            case "potion": return $"mikstury leczą +{v}%";
            // The ×1,5 in the text matches CritMultiplier.
            case "crit": return $"{v}% szansy na trafienie krytyczne (×1,5)";
            case "potionSave": return $"{v}% szansy, że mikstura nie zostanie zużyta";
            case "pull": return "przyciąga cel o 1 pole";
            default: return $"{key} {v}";
        }

        // Capitalises the first character of each space-separated word and keeps empty words, so
        // repeated spaces survive. char.ToUpper follows the current culture.
        static string TitleCase(string s) => string.Join(' ', s.Split(' ').Select(w => w.Length > 0 ? char.ToUpper(w[0]) + w.Substring(1) : w));
    }
    /// <summary>
    /// Kill-count thresholds for each bestiary stage. Bosses use much smaller ones.
    /// </summary>
    public static readonly int[] BestiaryStages = { 50, 250, 1000 };
    public static readonly int[] BossBestiaryStages = { 1, 2, 3 };
    /// <summary>
    /// Returns one of the shared static arrays rather than a copy.
    /// </summary>
    public static int[] BestiaryStagesFor(MonsterDef m) => m.IsBoss ? BossBestiaryStages : BestiaryStages;
    /// <summary>
    /// Ranks in ascending order of points. The 0-point rank has an empty title.
    /// </summary>
    public static readonly (int Points, string Title)[] FameRanks =
    {
        (0, ""), (120, "Znany w okolicy"), (350, "Szanowany"), (800, "Sławny"), (1600, "Bohater Taberny"), (3000, "Legenda Taberny"),
    };
    /// <summary>
    /// Every vocation gains 12 HP per level up to level 8, reaching 184. After that the vocation
    /// rate applies, so level 20 for vocation 2 gives 184 + 12·9 = 292.
    /// </summary>
    public static int MaxHp(int level, int vocation = 0) => 100 + (System.Math.Min(level, 8) - 1) * 12 + System.Math.Max(0, level - 8) * HpPerLevel(vocation);
    /// <summary>
    /// Vocations 1, 0, 5 and any unknown value all get the knight rate of 12.
    /// </summary>
    public static int HpPerLevel(int vocation) => vocation switch { 2 => 9, 3 or 4 => 6, _ => 12 };
    public static int ManaPerLevel(int vocation) => vocation switch { 2 => 11, 3 or 4 => 23, _ => 6 };
    /// <summary>
    /// Cubic curve computed in long. The division by 9 is integer division, so level 2 needs 300/9
    /// = 33, level 3 needs 66 and level 10 needs 3100. The polynomial is zero at level 1, which
    /// matches the early return.
    /// </summary>
    public static long ExpForLevel(int level)
    {
        if (level <= 1) return 0;
        long l = level;
        return 50 * (l * l * l - 6 * l * l + 17 * l - 12) / 9;
    }
    /// <summary>
    /// Quadratic curve: level 2 needs 100 and level 10 needs 4050 + 450 = 4500.
    /// </summary>
    public static long OldExpForLevel(int level) => level <= 1 ? 0 : 50L * (level - 1) * (level - 1) + 50L * (level - 1);
    public const double MonsterExpRate = 0.5;
    /// <summary>
    /// Halves the raw value with Math.Round, whose default rounds halves to even. Any positive
    /// input gives at least 1, and the result is capped at int.MaxValue. For example, exp 1 gives
    /// 0.5 → 0 → 1, exp 5 gives 2.5 → 2, and exp 7 gives 3.5 → 4.
    /// </summary>
    public static int MonsterExp(long exp) => exp <= 0 ? 0 : (int)System.Math.Min(int.MaxValue, System.Math.Max(1, System.Math.Round(exp * MonsterExpRate)));
    /// <summary>
    /// Level 1 and level 2 both need 33, and level 10 needs 4333 − 3100 = 1233.
    /// </summary>
    public static long ExpToNextLevel(int level) => ExpForLevel(level + 1) - ExpForLevel(level);
    // Zwyczajowe NPC-questy dają maksymalnie poziomową pulę questową.
    public static int QuestExp(int level, long exp) => exp <= 0 ? 0 : (int)System.Math.Min(exp, ExpToNextLevel(System.Math.Max(1, level)));
    /// <summary>
    /// Walks up from level 1 while the next threshold is met, so 65 exp gives level 2 and 66 gives
    /// level 3. Zero or negative exp stays at 1. The walk takes one step per level.
    /// </summary>
    public static int LevelForExp(long exp) { var level = 1; while (ExpForLevel(level + 1) <= exp) level++; return level; }
}
