/*
 * A plain stand-in of the game server, for running and testing the client: the hunt analyzer's
 * messages (F13). The fights and items code tells this player what happened: a monster killed,
 * loot taken from a corpse, a supply used up, damage dealt, healing done; each goes out as one Hunt
 * message, and the client sums them. A unit price is the item's value as a coin (Rules.Coins): the
 * game data has no NPC prices, so other items count 0. A kill also counts for the weekly
 * challenges, the daily task and hunting reputation.
 */
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

internal sealed partial class Session
{
    /// <summary>Everything a monster killed by this player counts for.</summary>
    internal void MonsterKilled(MonsterDef def)
    {
        if (_character is null) return;
        Send(Packets.HuntKill(def.Name));
        CountKill(def);
        HuntingReputation(def);
        SendQuestMarks();
    }

    internal void HuntLoot(ushort item, int count) => Send(Packets.HuntItem(2, item, count));

    internal void HuntSupply(ushort item, int count) => Send(Packets.HuntItem(3, item, count));

    internal void HuntDamage(int damage) => Send(Packets.HuntAmount(4, damage));

    internal void HuntHealing(int healing) => Send(Packets.HuntAmount(5, healing));
}

public static partial class Packets
{
    public static PacketWriter HuntKill(string monster) => new PacketWriter(ServerOp.Hunt).U8(1).Str(monster);

    /// <summary>2 = loot, 3 = supply used: item, count, unit price.</summary>
    public static PacketWriter HuntItem(byte kind, ushort item, int count) =>
        new PacketWriter(ServerOp.Hunt).U8(kind).U16(item).I32(count).I32((int)Rules.CoinValue(GameData.Default.Item(item)?.Key ?? ""));

    /// <summary>4 = damage dealt, 5 = healing.</summary>
    public static PacketWriter HuntAmount(byte kind, int amount) => new PacketWriter(ServerOp.Hunt).U8(kind).I32(amount);
}
