/*
 * A plain stand-in of the game server, for running and testing the client: beehives (F9). A hive
 * on the map comes with its Rules.HiveBees bees and had been working for Rules.HiveWaxEvery periods
 * when the world came up. While it has its bees and room, every Rules.BeehiveMs adds one honey (up
 * to Rules.HiveCapacity) and every Rules.HiveWaxEvery honey one wax (up to Rules.HiveWaxCap); a full
 * hive stops its clock until honey is taken. The clock is read when the hive is looked at. Using
 * the hive opens its window; ClientOp.Beehive takes all (1), one honey (2) or the wax (3) into the
 * backpack of a player standing next to it.
 */
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

public sealed class Hive
{
    public int Bees { get; set; }
    public int Honey { get; set; }
    public int Wax { get; set; }
    /// <summary>Honey made so far (every Rules.HiveWaxEvery-th adds wax).</summary>
    public int Made { get; set; }
    /// <summary>When the running honey period began (ms, Environment.TickCount64).</summary>
    public long Since { get; set; }
}

public sealed partial class World
{
    public Dictionary<(int X, int Y), Hive> Hives { get; } = new();

    /// <summary>The hive on that tile with its clock read up to now.</summary>
    public Hive HiveAt(int x, int y, long now)
    {
        if (!Hives.TryGetValue((x, y), out var hive))
            Hives[(x, y)] = hive = new Hive { Bees = Rules.HiveBees, Since = _startedAt - Rules.HiveWaxEvery * (long)Rules.BeehiveMs };
        if (hive.Bees < Rules.HiveBees) { hive.Since = now; return hive; }
        while (hive.Honey < Rules.HiveCapacity && now - hive.Since >= Rules.BeehiveMs)
        {
            hive.Honey++;
            hive.Since += Rules.BeehiveMs;
            if (++hive.Made % Rules.HiveWaxEvery == 0 && hive.Wax < Rules.HiveWaxCap) hive.Wax++;
        }
        if (hive.Honey >= Rules.HiveCapacity) hive.Since = now;
        return hive;
    }
}

internal sealed partial class Session
{
    /// <summary>B7 on a beehive: its window.</summary>
    private void UseHive(int x, int y) => Send(HiveWindow(x, y, World.HiveAt(x, y, Environment.TickCount64)));

    /// <summary>F9: 1 takes all, 2 one honey, 3 the wax.</summary>
    private void OnBeehive(ref PacketReader r)
    {
        int x = r.U16(), y = r.U16();
        byte kind = r.U8();
        if (_me is null || _character is null || !World.Map.InBounds(x, y)) return;
        if (World.Defs.Object(World.Map.ObjectAt(x, y))?.Name != "beehive") { SystemLine("Tu nie ma ula."); return; }
        if (Math.Max(Math.Abs(x - _me.X), Math.Abs(y - _me.Y)) > 1) { SystemLine("Podejdź bliżej do ula."); return; }
        var hive = World.HiveAt(x, y, Environment.TickCount64);
        int honey = kind switch { 1 => hive.Honey, 2 => Math.Min(1, hive.Honey), _ => 0 };
        int wax = kind is 1 or 3 ? hive.Wax : 0;
        if (honey + wax == 0) SystemLine("W ulu nie ma nic do wyjęcia.");
        var data = GameData.Default;
        if (honey > 0)
        {
            if (!Give(data.ItemsByKey["honey"], honey)) { SystemLine("Nie masz miejsca w plecaku."); Send(HiveWindow(x, y, hive)); return; }
            hive.Honey -= honey;
            SystemLine("Wyjmujesz: " + data.ItemsByKey["honey"].Describe(honey) + ".");
            CountGathered(data.ItemsByKey["honey"], honey);
        }
        if (wax > 0)
        {
            if (!Give(data.ItemsByKey["beeswax"], wax)) SystemLine("Nie masz miejsca w plecaku na wosk.");
            else
            {
                hive.Wax -= wax;
                SystemLine("Wyjmujesz: " + data.ItemsByKey["beeswax"].Describe(wax) + ".");
            }
        }
        Send(HiveWindow(x, y, hive));
    }

    private static PacketWriter HiveWindow(int x, int y, Hive hive)
    {
        bool running = hive.Bees >= Rules.HiveBees && hive.Honey < Rules.HiveCapacity;
        int seconds = running ? (int)Math.Ceiling((hive.Since + Rules.BeehiveMs - Environment.TickCount64) / 1000.0) : 0;
        return Packets.BeehiveWindow(x, y, hive.Bees, hive.Honey, hive.Wax, seconds);
    }
}

public static partial class Packets
{
    /// <summary>Open, the hive's tile, bees and bees needed, honey and capacity, wax, seconds to the next honey.</summary>
    public static PacketWriter BeehiveWindow(int x, int y, int bees, int honey, int wax, int seconds) =>
        new PacketWriter(ServerOp.BeehiveWindow).U8(1).U16((ushort)x).U16((ushort)y).U8((byte)bees).U8((byte)Rules.HiveBees)
            .U8((byte)honey).U8((byte)Rules.HiveCapacity).U8((byte)wax).U16((ushort)Math.Max(0, seconds));
}
