/*
 * Holds the client's copy of server state: the map, entities keyed by id, the player's own
 * inventory, stats and cooldowns, and purely visual leftovers such as ground items, corpses, blood
 * and spell effects. Reset starts a session by setting my id and a blank map of the given size,
 * and ApplyChunk then fills that map 16×16 tiles at a time. Chunks that arrive while Map is null
 * are dropped. LoadMap and ApplyChunk both point the static Entity.ElevationAt at this instance's
 * Map, so entity elevation lookups follow whichever map is currently loaded.
 */
using Godot;
using Zenratro.Client.Game;
using Zenratro.Shared.World;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Client.World;

/// <summary>Client-side world state. The server is the source of truth; this mirrors it locally for rendering.</summary>
public sealed class ClientWorld
{
    public Dictionary<int, Entity> Entities { get; } = new();
    public WorldMap? Map { get; private set; }
    public int MyId { get; private set; } = -1;
    public int StepMs { get; private set; } = 260;
    public Dictionary<int, bool> Party { get; } = new();
    public Dictionary<int, byte> QuestMarks { get; } = new();
    public List<(string,string,int,int)> NpcMarks { get; } = new();

    public PlayerStats Stats { get; } = new();
    public ItemSlotData[] Equipment { get; } = new ItemSlotData[15];
    public ItemSlotData[] Quiver { get; } = new ItemSlotData[5];
    /// <summary>
    /// Backpack pages are 20 slots each, so page 1 covers slots 20..39 and FreeSlotIn stops early
    /// at the array's end. ChildPage maps a slot back to a page through BagLinks: with BagLinks {7,
    /// 12}, slot 12 gives page 2, and a slot listed twice gives its first match.
    /// </summary>
    public ItemSlotData[] Backpack { get; set; } = new ItemSlotData[20];
    /// <summary>Which backpack slot each opened container bag currently sits in; a page can't surface in two slots at once.</summary>
    public int[] BagLinks { get; set; } = Array.Empty<int>();
    /// <summary>Which child page of the main bag is surfaced in <paramref name="slot"/>'s place, or -1.</summary>
    public int ChildPage(int slot) { int i = Array.IndexOf(BagLinks, slot); return i >= 0 ? i + 1 : -1; }
    /// <summary>First empty slot on a backpack page, or -1 if it is full.</summary>
    public int FreeSlotIn(int page) { for (int i = page * 20; i < (page + 1) * 20 && i < Backpack.Length; i++) if (Backpack[i].IsEmpty) return i; return -1; }
    public List<ActiveCondition> Conditions { get; } = new();
    /// <summary>Cooldown per spell: when it's castable again (Entity.Now seconds).</summary>
    public Dictionary<string,(double Ready,double Haste)> SpellReady { get; } = new();
    /// <summary>
    /// Returns the seconds until the spell is castable, never negative. A spell with no recorded
    /// cooldown gives 0.
    /// </summary>
    public double SpellLeft(string words) => SpellReady.TryGetValue(words, out var r) ? Math.Max(0, r.Ready - Entity.Now) : 0;
    public List<Building> Buildings { get; } = new();
    public List<(int x0, int y0, int x1, int y1)> PlainWallPlots { get; } = new();

    // ===== visual features state (drawing only) =====
    public Dictionary<(int, int), List<ItemSlotData>> Ground { get; } = new();   // items lying on the ground
    public Dictionary<(int X, int Y), Corpse> Corpses { get; } = new();    // bodies
    public Dictionary<(int, int), FieldType> Fields { get; } = new();  // spell fields
    public List<(Vector2 From, Vector2 To, double T0, int Kind)> Projectiles { get; } = new();  // (from, to, t0, kind)
    public List<(int Id, SpellFx Fx, double T0, Vector2 At)> SpellEffects { get; } = new();
    public List<BloodSplat> Blood { get; } = new();                    // blood left under fresh corpses
    public const double BloodMs = 120_000, BloodFadeFromMs = 60_000;
    /// <summary>
    /// The oldest splat is dropped once more than 400 are held, so the list tops out at 401. The
    /// seed is masked to be non-negative.
    /// </summary>
    public void AddBlood(int x, int y, bool pool, double now) { if (Blood.Count > 400) Blood.RemoveAt(0); Blood.Add(new BloodSplat { X = x, Y = y, Start = now, Pool = pool, Seed = (int)GD.Randi() & int.MaxValue }); }
    public int TargetId { get; set; }
    public byte BoardMark { get; set; }
    /// <summary>Known words of power.</summary>
    public HashSet<string>? KnownSpells { get; set; }
    public bool Night { get; set; }
    public double PhaseChangeAt { get; set; }
    public Weather Weather { get; set; }
    public ItemSlotData[]? Storage { get; set; }
    /// <summary>My own entity, or null when it isn't known yet.</summary>
    public Entity? Me => Entities.GetValueOrDefault(MyId);
    /// <summary>Whether an entity stands on the same elevation as me (true when that can't be told).</summary>
    public bool OnMyFloor(Entity e)
    {
        var me = Me;
        // Unknown position data counts as the same floor, so entities are not hidden before the
        // map or my entity arrives.
        return me == null || Map == null || Map.ElevationAt(e.X, e.Y) == Map.ElevationAt(me.X, me.Y);
    }
    /// <summary>
    /// The override wins. Otherwise this is the first area in Areas that contains my tile, or null
    /// while my entity is unknown.
    /// </summary>
    public Zenratro.Shared.World.MapArea? CurrentArea =>
        AreaOverride ?? (Me is { } m ? Areas.Find(a => a.Contains(m.X, m.Y)) : null);
    /// <summary>Area set when we just stepped through a dungeon entrance. The server hasn't moved us onto
    /// the exit tile yet, so Me.X/Y are still in the overworld — this keeps music/subtitles/regen on the
    /// right area until the transition broadcast arrives.</summary>
    public Zenratro.Shared.World.MapArea? AreaOverride { get; set; }
    /// <summary>All map areas.</summary>
    public List<MapArea> Areas { get; } = new();
    public (int Level, int Progress)[] Skills { get; } = new (int, int)[5];
    public int[] SkillBonus { get; } = new int[5];

    public void LoadMap(WorldMap map)
    {
        Map = map;
        // The lambda reads the Map property at call time, so a later Reset or LoadMap is picked up
        // without rebinding.
        Entity.ElevationAt = (x, y) => Map?.ElevationAt(x, y) ?? 0;
    }

    public void Reset(int myId, int width, int height, int stepMs)
    {
        MyId = myId; StepMs = stepMs;
        // The new map starts blank, and tiles appear only once ApplyChunk writes them.
        LoadMap(new WorldMap(width, height));
        Entities.Clear(); Party.Clear(); QuestMarks.Clear(); BoardMark = 0; KnownSpells = null;
        Ground.Clear(); Corpses.Clear(); Blood.Clear(); Fields.Clear();
        Projectiles.Clear(); SpellEffects.Clear(); Conditions.Clear();
        TargetId = 0;
    }

    public int MapVersion { get; private set; }

    /// <summary>Writes a 16×16 chunk into the map from the server stream.</summary>
    public void ApplyChunk(int cx, int cy, ushort[] ground, ushort[] objects, byte[] elevation)
    {
        if (Map == null) return;
        // Bumped on every accepted chunk, so readers can tell that map contents changed.
        MapVersion++;
        Entity.ElevationAt = (x, y) => Map?.ElevationAt(x, y) ?? 0;

        for (int ty = 0; ty < 16; ty++)
            for (int tx = 0; tx < 16; tx++)
            {
                // Chunk coordinates scale by 16: chunk (2,1) with tile (3,4) lands on map tile
                // (35,20). The chunk arrays are row-major and 16 wide.
                int x = cx * 16 + tx, y = cy * 16 + ty;
                // Chunks that overhang the right or bottom map edge keep only their in-map tiles.
                if (!Map.InBounds(x, y)) continue;
                Map.Ground[y * Map.Width + x] = ground[ty * 16 + tx];
                Map.Objects[y * Map.Width + x] = objects[ty * 16 + tx];
                Map.Elevation[y * Map.Width + x] = elevation[ty * 16 + tx];
            }
    }
}
