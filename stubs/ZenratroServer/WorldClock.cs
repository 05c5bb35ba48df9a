/*
 * A plain stand-in of the game server, for running and testing the client: the world's clock. The
 * server ticks it under its lock (GameServer.TickMs): day and night after Rules.DayMs/NightMs, the
 * weather every Rules.WeatherMinMs–WeatherMaxMs, the world events (a blood moon on
 * Rules.BloodMoonPercent of the nights, an eclipse at Rules.EclipsePermille per
 * Rules.WorldEventCheckMs), monsters and NPCs noticing players and strolling around their spawn
 * (Creatures.cs), and spent ore veins and felled trees growing back.
 */
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Server;

public sealed partial class World
{
    private bool _night;
    private long _weatherAt = -1, _eventCheckAt = -1;
    private readonly List<(int X, int Y, ushort Obj, long At)> _regrow = new();

    /// <summary>The running world event: kind (1 blood moon, 2 eclipse) and when it ends; kind 0 = none.</summary>
    public (byte Kind, long EndsAt) Event { get; private set; }

    /// <summary>Hits taken so far per ore vein or tree, until it is spent.</summary>
    public Dictionary<(int X, int Y), int> Uses { get; } = new();

    /// <summary>Puts the object back on the tile at the given time (a spent vein, a felled tree).</summary>
    public void Regrow(int x, int y, ushort obj, long at) => _regrow.Add((x, y, obj, at));

    public void Tick(long now)
    {
        var (night, toChange) = DayPhase();
        if (night != _night)
        {
            _night = night;
            foreach (var s in Sessions) s.Send(Packets.TimeOfDay(night, toChange));
            if (night && Random.Shared.Next(100) < Rules.BloodMoonPercent)
                StartEvent(1, Rules.NightMs, now, $"Krwawa noc! Potwory zadają {Rules.BloodMoonDamagePercent}% obrażeń i dają {Rules.BloodMoonExpPercent}% doświadczenia.");
        }

        if (_weatherAt < 0) _weatherAt = now + Random.Shared.Next(Rules.WeatherMinMs, Rules.WeatherMaxMs);
        if (now >= _weatherAt)
        {
            var all = Enum.GetValues<Weather>();
            Weather = all[Random.Shared.Next(all.Length)];
            foreach (var s in Sessions) s.Send(Packets.Weather(Weather));
            _weatherAt = now + Random.Shared.Next(Rules.WeatherMinMs, Rules.WeatherMaxMs);
        }

        if (Event.Kind != 0 && now >= Event.EndsAt) Event = (0, 0);
        if (_eventCheckAt < 0) _eventCheckAt = now + Rules.WorldEventCheckMs;
        if (now >= _eventCheckAt)
        {
            _eventCheckAt = now + Rules.WorldEventCheckMs;
            if (Event.Kind == 0 && Random.Shared.Next(1000) < Rules.EclipsePermille)
                StartEvent(2, (int)Rules.EclipseMs, now, $"Zaćmienie! Nieumarli są silniejsi ({Rules.EclipseUndeadPercent}%).");
        }

        Fight(now);
        Notice();
        foreach (var c in Creatures.Values.Where(c => c.Session is null).ToList())
            if (now >= c.NextMoveAt) Stroll(c, now);

        foreach (var r in _regrow.Where(r => now >= r.At && CreatureAt(r.X, r.Y) is null).ToList())
        {
            _regrow.Remove(r);
            Uses.Remove((r.X, r.Y));
            SetObject(r.X, r.Y, r.Obj);
        }
    }

    /// <summary>WorldEvent to every player, and its line to the notice feed.</summary>
    private void StartEvent(byte kind, int durationMs, long now, string line)
    {
        Event = (kind, now + durationMs);
        foreach (var s in Sessions)
        {
            s.Send(Packets.WorldEvent(kind, durationMs));
            s.Send(Packets.Chat(0, "", line, ChatChannel.Event));
        }
    }

    /// <summary>
    /// One step in a random direction, within Rules.NpcRoamRadius of the spawn, where the map
    /// allows and nobody stands; monsters keep out of protection zones.
    /// </summary>
    private void Stroll(Creature c, long now)
    {
        c.NextMoveAt = now + Random.Shared.Next(Rules.NpcStrollMinMs, Rules.NpcStrollMaxMs);
        if (BackHome(c)) return;
        var dir = (Direction)Random.Shared.Next(8);
        var (dx, dy) = dir.Offset();
        int tx = c.X + dx, ty = c.Y + dy;
        if (Math.Max(Math.Abs(tx - c.Home.X), Math.Abs(ty - c.Home.Y)) > Rules.NpcRoamRadius
            || !Map.CanStep(c.X, c.Y, tx, ty, Defs) || CreatureAt(tx, ty) is not null
            || (c.Kind == EntityKind.Monster && Defs.IsProtectionZone(Map.GroundAt(tx, ty)))) return;
        (c.X, c.Y, c.Dir) = (tx, ty, (byte)dir);
        int stepMs = dir.StepDuration(c.StepMs);
        foreach (var s in Sessions) s.MoveCreature(c, stepMs);
    }
}
