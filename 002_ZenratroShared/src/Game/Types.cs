/*
 * Declares byte-backed enums for field kinds, skills, equipment slots and HUD conditions. Their
 * numbers travel in network messages, and some of their names are referenced from spell JSON.
 */
namespace Zenratro.Shared.Game;

/// <summary>
/// SpellDot.Fx stores a member name of this enum, so renaming a member breaks spell data. None = 0
/// is the value a Field message uses to remove a field.
/// </summary>
public enum FieldType : byte
{
    None = 0,
    Poison = 1,
    FireBig = 2,
    FireMedium = 3,
    FireSmall = 4,
    Trap = 5,
    Lava = 6,
}

/// <summary>Skill tracks, server-side order.</summary>
public enum SkillType : byte
{
    /// <summary>
    /// Values are implicit, 0 to 4 in declaration order, so inserting or reordering a skill shifts
    /// every later number.
    /// </summary>
    Sword, Axe, Defense, Magic, Distance,
}

/// <summary>Equipment slots.</summary>
public enum EquipSlot : byte
{
    /// <summary>
    /// Implicit numbering gives Head 0 through Ammo 10, then FurHead 11, FurBody 12, FurFeet 13 and
    /// Backpack 14.
    /// </summary>
    Head, Body, Legs, Feet, Weapon, Shield, Tool1, Tool2, Ring, Amulet, Ammo,
    // The three fur slots follow Ammo; the Backpack stands alone in the last slot.
    FurHead, FurBody, FurFeet, Backpack,
}

/// <summary>Conditions shown as HUD icons; the Conditions message lists each with its seconds left.</summary>
public enum ConditionType : byte
{
    Fleas = 1,          // irritating random damage
    Poison = 2,         // timed damage field on the tile
    Fed = 3,            // well fed (regeneration)
    Burning = 4,        // timed damage (from a burning field)
    Light = 5,          // magic light
    ManaShield = 6,
    Slow = 7,           // halved walk speed (from a poison/ice field)
    Strength = 8,       // +melee damage multiplier
    Vigor = 9,          // +magic damage multiplier
    Clarity = 10,       // +heal multiplier
    ResistFireBuff = 11,// -fire damage multiplier
    ResistIceBuff = 12, // -ice damage multiplier
    Wisdom = 13,        // -cast mana multiplier
    OilFire = 14,       // item buff: -5% fire damage received
    OilIce = 15,        // item buff: -5% ice damage received
    Stoneskin = 16,     // flat hit reduction
    Immunity = 17,      // lava can be entered safely
}
