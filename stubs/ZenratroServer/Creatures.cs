/*
 * A plain stand-in of the game server, for running and testing the client: the creatures' signs
 * of life around the players (B13). A monster that gets a living player into its sight makes its
 * sound (MonsterSound, named by its key), an NPC greets a player who comes within GreetRange
 * (a Say line: a speech bubble), once each time the player comes; a monster or NPC that ended up
 * beyond Rules.NpcRoamRadius of its spawn (it chased someone) and has nobody to chase goes back
 * there at its next stroll, as a teleport.
 */
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

public sealed partial class World
{
    /// <summary>How near a player comes before an NPC greets him.</summary>
    private const int GreetRange = 3;

    /// <summary>(creature, player) pairs where the creature already noticed the player.</summary>
    private readonly HashSet<(int Creature, int Player)> _noticed = new();

    /// <summary>Monsters that see a player anew make their sound; NPCs greet a player who came near.</summary>
    private void Notice()
    {
        var players = Creatures.Values.Where(p => p.Session is not null).ToList();
        foreach (var c in Creatures.Values.Where(c => c.Kind is EntityKind.Monster or EntityKind.Npc).ToList())
        {
            var def = c.Kind == EntityKind.Monster ? GameData.Default.Monster(c.Look) : null;
            int range = def?.Sight ?? GreetRange;
            foreach (var p in players)
            {
                if (p.Hp <= 0 || Distance(c, p.X, p.Y) > range || Map.ElevationAt(p.X, p.Y) != Map.ElevationAt(c.X, c.Y))
                {
                    _noticed.Remove((c.Id, p.Id));
                    continue;
                }
                if (!_noticed.Add((c.Id, p.Id))) continue;
                if (def is not null) ToWatchers(c, Packets.MonsterSound(c.Id, def.Key));
                else ToViewers(c.X, c.Y, Packets.Chat(c.Id, c.Name, $"Witaj, {p.Name}!", ChatChannel.Say));
            }
        }
    }

    /// <summary>Whether the creature stands beyond its roam radius; if so it goes back to its spawn.</summary>
    private bool BackHome(Creature c)
    {
        if (Distance(c, c.Home.X, c.Home.Y) <= Rules.NpcRoamRadius) return false;
        (c.X, c.Y) = FreeTileNear(c.Home.X, c.Home.Y);
        foreach (var s in Sessions) s.TeleportCreature(c);
        return true;
    }
}

public static partial class Packets
{
    /// <summary>A sound of a creature (0 = the world's own), by name.</summary>
    public static PacketWriter MonsterSound(int actorId, string sound) => new PacketWriter(ServerOp.MonsterSound).I32(actorId).Str(sound);
}
