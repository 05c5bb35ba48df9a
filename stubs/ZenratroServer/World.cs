/*
 * A plain stand-in of the game server, for running and testing the client: the world. The map is
 * map.json beside the program, read through WorldMap.LoadJson and TileDefs.Default; the same file
 * also lists the NPCs, monsters and ground items placed at start ("npcs", "monsters", "items",
 * keys WorldMap does not read, and "teleports": tiles that move whoever steps on or uses them).
 * Creatures are held by id; players join and leave with sessions. WorldClock.cs runs its timers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zenratro.Shared;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Server;

/// <summary>Anything standing on the map: a player, a monster or an NPC.</summary>
public sealed class Creature
{
    public required int Id { get; init; }
    public required EntityKind Kind { get; init; }
    public required ushort Look { get; set; }
    public required string Name { get; init; }
    public int X { get; set; }
    public int Y { get; set; }
    public byte Dir { get; set; } = 2;
    public int Hp { get; set; }
    public int MaxHp { get; set; }
    public bool Rare { get; init; }
    /// <summary>Monsters and NPCs: the spawn tile they roam around, their step time, their next stroll.</summary>
    public (int X, int Y) Home { get; init; }
    public int StepMs { get; init; }
    public long NextMoveAt { get; set; }
    /// <summary>The character and its connection, for players.</summary>
    public Character? Character { get; init; }
    internal Session? Session { get; init; }
}

/// <summary>A house: inclusive tile bounds of one block of indoor ground.</summary>
public sealed record House(int X0, int Y0, int X1, int Y1, int Storeys, int Roof);

public sealed partial class World
{
    public WorldMap Map { get; }
    public TileDefs Defs { get; } = TileDefs.Default;
    public Dictionary<int, Creature> Creatures { get; } = new();
    public Dictionary<(int X, int Y), List<(ushort Id, ushort Count)>> GroundItems { get; } = new();
    public List<House> Houses { get; } = new();
    public Weather Weather { get; set; } = Weather.Clear;
    /// <summary>Tile → destination of the links read from the map file.</summary>
    public Dictionary<(int X, int Y), (int X, int Y)> Teleports { get; } = new();
    /// <summary>The monsters the map file places, alive or waiting to respawn.</summary>
    public List<MonsterDef> PlacedMonsters { get; } = new();
    private readonly long _startedAt = Environment.TickCount64;
    private int _nextId = 1000;

    public World(string mapPath)
    {
        Map = WorldMap.LoadJson(mapPath);
        var extra = JsonSerializer.Deserialize<Placements>(File.ReadAllText(mapPath)) ?? new Placements();
        var data = GameData.Default;
        foreach (var n in extra.Npcs ?? [])
            Add(new Creature { Id = _nextId++, Kind = EntityKind.Npc, Look = n.Look, Name = n.Name, X = n.X, Y = n.Y, Hp = 100, MaxHp = 100,
                Home = (n.X, n.Y), StepMs = Rules.NpcStepMs });
        foreach (var m in extra.Monsters ?? [])
        {
            var def = data.MonstersByKey[m.Key];
            PlacedMonsters.Add(def);
            Add(new Creature { Id = _nextId++, Kind = EntityKind.Monster, Look = def.Id, Name = def.Name, X = m.X, Y = m.Y, Hp = def.Hp, MaxHp = def.Hp,
                Home = (m.X, m.Y), StepMs = def.StepMs });
        }
        foreach (var i in extra.Items ?? [])
            DropItem(i.X, i.Y, data.ItemsByKey[i.Key].Id, i.Count);
        foreach (var t in extra.Teleports ?? [])
            Teleports[(t.X, t.Y)] = (t.ToX, t.ToY);
        FindHouses();
    }

    public void Add(Creature c) => Creatures[c.Id] = c;

    /// <summary>The players in the world, each with its connection.</summary>
    internal List<Session> Sessions => Creatures.Values.Where(c => c.Session is not null).Select(c => c.Session!).ToList();

    /// <summary>The online player of that character name (any case), or null.</summary>
    public Creature? Player(string name) =>
        Creatures.Values.FirstOrDefault(c => c.Character?.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>Sets a tile's object and tells every player who holds that tile's chunk.</summary>
    public void SetObject(int x, int y, ushort obj)
    {
        Map.Objects[y * Map.Width + x] = obj;
        foreach (var s in Sessions) s.TileChanged(x, y);
    }

    public int NextId() => _nextId++;

    public void DropItem(int x, int y, ushort id, ushort count)
    {
        if (!GroundItems.TryGetValue((x, y), out var list)) GroundItems[(x, y)] = list = new();
        list.Add((id, count));
    }

    /// <summary>Whether a tile lies in the streaming rectangle around (cx, cy).</summary>
    public static bool InView(int cx, int cy, int x, int y) =>
        Math.Abs(x - cx) <= GameConstants.ChunkStreamRangeX && Math.Abs(y - cy) <= GameConstants.ChunkStreamRangeY;

    /// <summary>The map chunks that overlap the streaming rectangle around (x, y).</summary>
    public IEnumerable<(int Cx, int Cy)> ChunksAround(int x, int y)
    {
        int size = GameConstants.ChunkSize;
        int cx0 = Math.Max(0, (x - GameConstants.ChunkStreamRangeX) / size), cx1 = Math.Min(Map.ChunksX - 1, (x + GameConstants.ChunkStreamRangeX) / size);
        int cy0 = Math.Max(0, (y - GameConstants.ChunkStreamRangeY) / size), cy1 = Math.Min(Map.ChunksY - 1, (y + GameConstants.ChunkStreamRangeY) / size);
        for (int cy = cy0; cy <= cy1; cy++)
            for (int cx = cx0; cx <= cx1; cx++)
                yield return (cx, cy);
    }

    /// <summary>A creature standing on the tile, or null.</summary>
    public Creature? CreatureAt(int x, int y) => Creatures.Values.FirstOrDefault(c => c.X == x && c.Y == y);

    /// <summary>The spawn tile, or the nearest free walkable tile around it.</summary>
    public (int X, int Y) FreeTileNear(int x, int y)
    {
        for (int r = 0; r < 8; r++)
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                    if (Map.IsWalkable(x + dx, y + dy, Defs) && CreatureAt(x + dx, y + dy) is null)
                        return (x + dx, y + dy);
        return (x, y);
    }

    /// <summary>Day and night follow Rules.DayMs and Rules.NightMs from the moment the stand-in started.</summary>
    public (bool Night, int SecondsToChange) DayPhase()
    {
        long t = (Environment.TickCount64 - _startedAt) % (Rules.DayMs + Rules.NightMs);
        return t < Rules.DayMs ? (false, (int)((Rules.DayMs - t) / 1000)) : (true, (int)((Rules.DayMs + Rules.NightMs - t) / 1000));
    }

    /// <summary>Every 4-connected block of indoor ground becomes one house (its bounding box).</summary>
    private void FindHouses()
    {
        var seen = new HashSet<(int, int)>();
        for (int y = 0; y < Map.Height; y++)
            for (int x = 0; x < Map.Width; x++)
            {
                if (!Map.Inside(x, y, Defs) || !seen.Add((x, y))) continue;
                int x0 = x, y0 = y, x1 = x, y1 = y;
                var open = new Stack<(int X, int Y)>([(x, y)]);
                while (open.TryPop(out var t))
                {
                    (x0, y0, x1, y1) = (Math.Min(x0, t.X), Math.Min(y0, t.Y), Math.Max(x1, t.X), Math.Max(y1, t.Y));
                    foreach (var (nx, ny) in new[] { (t.X + 1, t.Y), (t.X - 1, t.Y), (t.X, t.Y + 1), (t.X, t.Y - 1) })
                        if (Map.Inside(nx, ny, Defs) && seen.Add((nx, ny))) open.Push((nx, ny));
                }
                Houses.Add(new House(x0, y0, x1, y1, 1, Houses.Count));
            }
    }

    private sealed record Placements(
        [property: JsonPropertyName("npcs")] List<NpcPlace>? Npcs = null,
        [property: JsonPropertyName("monsters")] List<MonsterPlace>? Monsters = null,
        [property: JsonPropertyName("items")] List<ItemPlace>? Items = null,
        [property: JsonPropertyName("teleports")] List<TeleportPlace>? Teleports = null);

    private sealed record NpcPlace(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("look")] ushort Look,
        [property: JsonPropertyName("x")] int X,
        [property: JsonPropertyName("y")] int Y);

    private sealed record MonsterPlace(
        [property: JsonPropertyName("key")] string Key,
        [property: JsonPropertyName("x")] int X,
        [property: JsonPropertyName("y")] int Y);

    private sealed record TeleportPlace(
        [property: JsonPropertyName("x")] int X,
        [property: JsonPropertyName("y")] int Y,
        [property: JsonPropertyName("toX")] int ToX,
        [property: JsonPropertyName("toY")] int ToY);

    private sealed record ItemPlace(
        [property: JsonPropertyName("key")] string Key,
        [property: JsonPropertyName("count")] ushort Count,
        [property: JsonPropertyName("x")] int X,
        [property: JsonPropertyName("y")] int Y);
}
