/*
 * Plain data holders for the player's item slots and character stats, such as level, experience,
 * health, mana, attack, armor and talent points.
 */
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Client.Game;

public struct ItemSlotData
{
    public ushort Id;
    public ushort Count;
    /// <summary>
    /// A slot counts as empty if either the item id or the count is zero.
    /// </summary>
    public readonly bool IsEmpty => Id == 0 || Count == 0;
}

public sealed class PlayerStats
{
    public int Level = 1;
    public long Exp;
    public long ExpThisLevel;
    public long ExpNextLevel = 1;
    public int MaxHp = 1, Hp;
    public int MaxMana = 1, Mana;
    public int Attack, Armor;
    public int Vocation;
    public int TalentPoints;
    public bool Promoted;
}
