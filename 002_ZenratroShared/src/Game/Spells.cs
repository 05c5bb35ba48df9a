/*
 * Describes spells as records that System.Text.Json reads, with each property bound to a short
 * JSON key and nested records for damage or heal over time, rune fields, buffs, crafting, timed
 * debuffs and execute bonuses. Properties are init-only, so a loaded spell never changes, and a
 * key missing from the JSON keeps the initializer value or the type default. For area casts,
 * AreaOffsets turns Pattern and Radius into the (x, y) tile offsets struck around the cast centre.
 * It draws on two fixed shapes that the type's static initialization builds once.
 */
using System.Text.Json.Serialization;

namespace Zenratro.Shared.Game;

/// <summary>
/// A spell, mirrored from the web sim's SPELLS table. Damage is computed server-side from the caster's
/// level, magic level and section (orthodox "enhanced damage"); how the caster picks the target — and
/// what "range" means — follows <see cref="Shape"/>.
/// </summary>
public sealed class SpellDef
{
    [JsonPropertyName("words")]   public string Words { get; init; } = "";    // base phrase ('!' for runes, '#' for animate dead)
    [JsonPropertyName("name")]    public string Name { get; init; } = "";
    [JsonPropertyName("voc")]     public int Voc { get; init; }               // 0=any 1=knight 2=paladin 3=druid 4=sorcerer 5=monk
    [JsonPropertyName("level")]   public int Level { get; init; }
    [JsonPropertyName("mana")]    public int Mana { get; init; }
    [JsonPropertyName("cd")]      public int CooldownMs { get; init; }
    [JsonPropertyName("price")]   public int Price { get; init; }
    [JsonPropertyName("element")] public string Element { get; init; } = "physical"; // physical|fire|ice|earth|energy|death|drown|holy|healing|void
    /// <summary>
    /// There is no initializer, so a spell whose JSON omits "basis" holds null here, and Damaging
    /// then reports false.
    /// </summary>
    [JsonPropertyName("basis")]   public string Basis { get; init; }          // B|M|D|H|none (the orthodox basis letter)
    [JsonPropertyName("min")]     public double Min { get; init; }            // formula constants
    /// <summary>
    /// Damaging also needs this to be above zero, so a spell with basis "M" and max 0 does not
    /// count as damaging.
    /// </summary>
    [JsonPropertyName("max")]     public double Max { get; init; }
    [JsonPropertyName("shape")]   public string Shape { get; init; } = "target"; // target|rune|self|area
    /// <summary>
    /// Defaults to 1 when the JSON omits the key. Under the Chebyshev measure a diagonal neighbour
    /// is also at distance 1, so range 1 reaches all eight surrounding tiles.
    /// </summary>
    [JsonPropertyName("range")]   public int Range { get; init; } = 1;        // target spells: max Chebyshev distance
    /// <summary>
    /// Drives only the square layout in AreaOffsets, where radius r strikes (2r+1)² tiles. The
    /// default 0 strikes just the centre, and 2 strikes 25. It is ignored when Pattern selects
    /// RuneCircle or Ultimate.
    /// </summary>
    [JsonPropertyName("radius")]  public int Radius { get; init; }            // area shape: Chebyshev half-size of the square (1 → 3x3)
    [JsonPropertyName("legacy")]  public bool Legacy { get; init; }           // only usable with -V
    [JsonPropertyName("heal")]    public bool Heal { get; init; }             // damage/min/max are healing
    [JsonPropertyName("fx")]        public string Fx { get; init; }           // SpellFx name played on the TARGET (area: each struck tile)
    [JsonPropertyName("fxCaster")]  public string FxCaster { get; init; }     // ... on the CASTER when the cast lands
    [JsonPropertyName("fxTile")]    public string FxTile { get; init; }       // ... on target spells: also on the TILE NEXT TO the target, on the target's side
    [JsonPropertyName("fxCenter")]  public string FxCenter { get; init; }     // ... at the CAST CENTRE of area spells (target under the rune / caster centre)
    [JsonPropertyName("fxFront")]   public string FxFront { get; init; }      // ... on the target's front line
    [JsonPropertyName("fxWarn")]    public string FxWarn { get; init; }       // ... as a looping warning on the target for the cast's delay
    [JsonPropertyName("fxHits")]    public List<string> FxHits { get; init; } // ... cycled over struck tiles, by order (runes' themed animations)
    /// <summary>
    /// Nullable, so an omitted key reads as null and never as projectile id 0.
    /// </summary>
    [JsonPropertyName("projectile")]    public int? Projectile { get; init; } // Projectile id fired caster → target (target spells only)
    [JsonPropertyName("projectileBack")]public int? ProjectileBack { get; init; } // same, fired back onto the caster
    [JsonPropertyName("dot")]     public SpellDot Dot { get; init; }          // applies a timed damage field on the target tile
    [JsonPropertyName("hot")]     public SpellHot Hot { get; init; }          // applies a timed heal on the target
    [JsonPropertyName("field")]   public SpellField Field { get; init; }      // orthodox runes: leaves a field ON its target tile
    [JsonPropertyName("buff")]    public SpellBuff Buff { get; init; }        // timed buff on the caster
    [JsonPropertyName("armorBreak")] public SpellTimed ArmorBreak { get; init; }   // lowers armor (absolute %, expires)
    [JsonPropertyName("blind")]      public SpellTimed Blind { get; init; }        // lowers melee/ranged/magic damage dealt (%, expires)
    [JsonPropertyName("healDebuff")] public SpellTimed HealDebuff { get; init; }   // lowers healing received (%, applies to anything healing the target)
    [JsonPropertyName("execute")] public SpellExecute Execute { get; init; }  // extra damage below x% target HP
    [JsonPropertyName("stunMs")]  public int StunMs { get; init; }            // target loses its next turn if within this window
    [JsonPropertyName("freezeMs")] public int FreezeMs { get; init; }         // as STUN (skip the next turn), but only from ANOTHER tile
    [JsonPropertyName("rootMs")]  public int RootMs { get; init; }           // target can't move for ms (status + effect)
    [JsonPropertyName("slowMs")]  public int SlowMs { get; init; }           // target's actions land slower for ms (status)
    [JsonPropertyName("tauntMs")] public int TauntMs { get; init; }           // target re-targets the caster for ms
    [JsonPropertyName("knockback")] public int Knockback { get; init; }       // target is pushed this many tiles away from the caster
    [JsonPropertyName("lifeDrain")] public int LifeDrain { get; init; }       // this % (0-100) of damage dealt is healed back to the caster
    [JsonPropertyName("missingHp")]  public bool MissingHp { get; init; }     // basis 'H' computed from TARGET'S MISSING hp
    [JsonPropertyName("ignoreArmor")] public bool IgnoreArmor { get; init; }  // damage skips shield/armor mitigation
    [JsonPropertyName("hitMs")]     public int HitMs { get; init; }           // computed damage lands this many ms after the cast; effects (stun/taunt) resolve at cast
    [JsonPropertyName("delayMs")]   public int DelayMs { get; init; }        // delayed self-cast
    [JsonPropertyName("ammo")]      public int Ammo { get; init; }           // distance shots: the caster's quiver loses this many each cast
    [JsonPropertyName("pierce")]    public int Pierce { get; init; }         // area over a line: stop after this many tiles
    /// <summary>
    /// AreaOffsets compares this with exact, case-sensitive string equality. Any value other than
    /// "runeCircle" or "ultimate", including a different spelling, yields the square.
    /// </summary>
    [JsonPropertyName("pattern")]   public string Pattern { get; init; }     // 'area' shape layout: null/"square" = full Chebyshev square; "runeCircle" = RuneCircle; "ultimate" = Ultimate
    [JsonPropertyName("healPct")]  public double HealPct { get; init; }   // heal % of the CASTER's max HP
    /// <summary>
    /// Keys are vocation numbers written as strings, such as "3", because JSON object keys are
    /// strings. HealRateFor reads them.
    /// </summary>
    [JsonPropertyName("vocHeal")]  public Dictionary<string, double> VocHeal { get; init; } // per-caster-vocation multiplier on that heal
    [JsonPropertyName("cleanse")]  public bool Cleanse { get; init; }        // heals also purge harmful conditions
    [JsonPropertyName("selfOk")]   public bool SelfOk { get; init; }         // target spells may be cast on the caster (heals)
    [JsonPropertyName("allyHealPct")] public int AllyHealPct { get; init; }   // area heals also restore allies (party/guild/pet) in the field by % of THEIR max HP
    [JsonPropertyName("allyHealL")]   public double AllyHealL { get; init; } // ... ally healing evaluated at the caster's level
    [JsonPropertyName("runeOnly")] public bool RuneOnly { get; init; }        // orthodox spell ('!' words): reaching it means crafting the rune (needs Craft)
    [JsonPropertyName("craft")]   public SpellCraft Craft { get; init; }
    [JsonPropertyName("desc")]    public string Desc { get; init; } = "";
    [JsonPropertyName("hits")]    public int Hits { get; init; } = 1;         // how many separate hits the cast is spent on

    /// <summary>Rune circle offsets (x, y) around the cast centre: six rows of widths 2/4/6/6/4/2.</summary>
    public static readonly (int, int)[] RuneCircle = BuildRuneCircle();
    /// <summary>Ultimate offsets (x, y): a ring around the caster plus the horizontal line through it (x ±6).</summary>
    public static readonly (int, int)[] Ultimate = BuildUltimate();

    /// <summary>
    /// Each tuple gives a row dy and its inclusive column range, producing rows of 2, 4, 6, 6, 4
    /// and 2 tiles, 24 in all. Even widths cannot centre on dx 0, so rows and columns both span
    /// −3..2, and the centre (0, 0) is included. A list keeps the order row by row, top first, left
    /// to right.
    /// </summary>
    private static (int, int)[] BuildRuneCircle()
    {
        var offsets = new List<(int, int)>();
        // (row, first column, last column)
        foreach (var (dy, fromX, toX) in new[] { (-3, -1, 0), (-2, -2, 1), (-1, -3, 2), (0, -3, 2), (1, -2, 1), (2, -1, 0) })
            for (int dx = fromX; dx <= toX; dx++) offsets.Add((dx, dy));
        return offsets.ToArray();
    }

    /// <summary>
    /// Builds a hollow ring about five tiles out, plus a horizontal bar through it. The centre (0,
    /// 0) is never added.
    /// </summary>
    private static (int, int)[] BuildUltimate()
    {
        // A set would drop any tile added twice by the three loops. With the current ranges they
        // never overlap, giving 10 + 16 + 12 = 38 tiles.
        var offsets = new HashSet<(int, int)>();
        // Top and bottom edges of the ring: dx −2..2 at dy −5 and at dy 5.
        for (int dx = -2; dx <= 2; dx++) { offsets.Add((dx, -5)); offsets.Add((dx, 5)); }
        // Fills the diagonal arcs between the edges and the bar. Steps 1..4 give |dx| 3, 4, 5, 6
        // paired with |dy| 4, 3, 2, 1, so step 2 adds (±4, ±3). The two sign loops mirror each
        // point into all four quadrants.
        for (int step = 1; step <= 4; step++)
            foreach (int sx in new[] { -1, 1 })
                foreach (int sy in new[] { -1, 1 })
                    offsets.Add((sx * (step + 2), sy * (5 - step)));
        // The bar runs from dx −6 to 6 at dy 0 and skips the centre. Its ends sit next to the
        // ring's (±6, ±1) points from step 4.
        for (int dx = -6; dx <= 6; dx++) if (dx != 0) offsets.Add((dx, 0));
        // The array follows the set's enumeration order, which HashSet does not promise to match
        // insertion order.
        return offsets.ToArray();
    }

    /// <summary>The (x, y) offsets an area cast strikes, relative to its centre, per <see cref="Pattern"/>.</summary>
    public (int, int)[] AreaOffsets()
    {
        // Both named patterns return the shared static arrays themselves, not copies, and ignore
        // Radius. Writing into a returned array would change that shape for every later cast.
        if (Pattern == "runeCircle") return RuneCircle;
        if (Pattern == "ultimate") return Ultimate;
        // Any other Pattern, null included, falls through to the full square, which is built fresh
        // on each call.
        var offsets = new List<(int, int)>();
        // Rows run top to bottom (dy outer) and left to right. Radius 1 therefore yields (−1,−1),
        // (0,−1), (1,−1), (−1,0) … (1,1), nine offsets with the centre fifth. A negative Radius
        // gives an empty array because the loops never run.
        for (int dy = -Radius; dy <= Radius; dy++)
            for (int dx = -Radius; dx <= Radius; dx++) offsets.Add((dx, dy));
        return offsets.ToArray();
    }

    /// <summary>A damaging spell: basis B/M/D with a positive max.</summary>
    public bool Damaging => Basis is "B" or "M" or "D" && Max > 0;
    /// <summary>
    /// Looks up the vocation number as a string key, so with VocHeal {"3": 1.2} vocation 3 gets 1.2
    /// and vocation 4 gets 1.0. A missing map or a missing entry both give the neutral 1.0.
    /// </summary>
    public double HealRateFor(int vocation) => VocHeal != null && VocHeal.TryGetValue(vocation.ToString(), out var r) ? r : 1.0;
    /// <summary>
    /// Passes the spell's Voc first and the caster's vocation second to Rules.VocationMatches.
    /// </summary>
    public bool ForVocation(int vocation) => Rules.VocationMatches(Voc, vocation);
}

/// <summary>Damage over time on the target tile.</summary>
public sealed class SpellDot
{
    [JsonPropertyName("mult")]   public double Mult { get; init; }
    [JsonPropertyName("ticks")]  public int Ticks { get; init; }
    [JsonPropertyName("tickMs")] public int TickMs { get; init; }
    /// <summary>
    /// Holds a FieldType member name as text, so renaming a FieldType member breaks spell JSON that
    /// names it.
    /// </summary>
    [JsonPropertyName("fx")]     public string Fx { get; init; }              // FieldType name
    [JsonPropertyName("key")]    public string Key { get; init; } = "";       // condition key (burning|poison)
}
public sealed class SpellHot
{
    [JsonPropertyName("mult")]   public double Mult { get; init; }
    [JsonPropertyName("pct")]    public double Pct { get; init; }              // % of the CASTER's max HP
    [JsonPropertyName("ticks")]  public int Ticks { get; init; }
    [JsonPropertyName("tickMs")] public int TickMs { get; init; }
    [JsonPropertyName("fx")]     public string Fx { get; init; }
}

/// <summary>An orthodox rune's field, left on the target tile.</summary>
public sealed class SpellField
{
    /// <summary>
    /// Defaults to "fire" when the JSON omits "type".
    /// </summary>
    [JsonPropertyName("type")]   public string Type { get; init; } = "fire"; // fire|poison|energy|holy
    [JsonPropertyName("mult")]   public double Mult { get; init; }
    [JsonPropertyName("tickMs")] public int TickMs { get; init; }
    [JsonPropertyName("ticks")]  public int Ticks { get; init; }
    [JsonPropertyName("ms")]     public int Ms { get; init; }                 // lifetime
    [JsonPropertyName("ring")]   public bool Ring { get; init; }              // field only on the outer ring, not the centre
}
/// <summary>A timed buff condition on the caster; <see cref="Value"/> is tuned per key.</summary>
public sealed class SpellBuff
{
    [JsonPropertyName("key")]   public string Key { get; init; } = "";        // haste|light|shield|tank|skin|fog|bloom
    [JsonPropertyName("ms")]    public int Ms { get; init; }                  // duration override
    [JsonPropertyName("value")] public int Value { get; init; }               // per-key tuning
}
/// <summary>
/// Reached through SpellDef.Craft for rune-only spells. Count defaults to 1 and Stone to
/// "rune_stone" when their keys are absent.
/// </summary>
public sealed class SpellCraft
{
    [JsonPropertyName("rune")]  public string Rune { get; init; } = "";       // rune type id
    [JsonPropertyName("count")] public int Count { get; init; } = 1;          // runes made per cast
    [JsonPropertyName("stone")] public string Stone { get; init; } = "rune_stone"; // the "special blank rune"
}
/// <summary>
/// One shape reused by three SpellDef debuffs, ArmorBreak, Blind and HealDebuff, each of which
/// reads Pct as its own percentage and Ms as its duration.
/// </summary>
public sealed class SpellTimed
{
    [JsonPropertyName("pct")] public int Pct { get; init; }                   // effect magnitude (%)
    [JsonPropertyName("ms")]  public int Ms { get; init; }
}
public sealed class SpellExecute
{
    [JsonPropertyName("below")] public int Below { get; init; }               // target HP% threshold
    [JsonPropertyName("mult")]  public double Mult { get; init; }            // damage multiplier below the threshold
}
