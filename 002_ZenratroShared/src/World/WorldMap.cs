/*
 * Holds a tile map as parallel row-major arrays for ground, objects and elevation, indexed
 * y*Width+x, plus ordered lists of areas, links, regions and temples. LoadJson builds the map from
 * a JSON file: it copies the layers, applies sparse elevation entries and adds a whole-map area
 * when the file has none. Tile reads go through the *At accessors, which return 0 off the map, so
 * neighbour checks never index out of range. CanStep, IsWalkable, CanHoldItems and IsEdgeWall
 * combine those reads with TileDefs lookups to decide movement and placement.
 */
using System.Text.Json.Serialization;

namespace Zenratro.Shared.World;

// Warstwowa mapa 2D: warstwa podloza + jeden obiekt na kratke, poziom
// wysokosci kratek, strefy (Areas), wejscia (Links) i regiony (Regions).
// Mapa bez stref dostaje przy wczytaniu wbudowana strefe "Świat".
public sealed class WorldMap
{
    /// <summary>
    /// All three layers have the same width*height length. A map with zero width or height gets
    /// empty layers, and InBounds then rejects every tile.
    /// </summary>
    public WorldMap(int width, int height)
    {
        Width = width;
        Height = height;
        Ground = new ushort[width * height];
        Objects = new ushort[width * height];
        Elevation = new byte[width * height];   // poziom wysokosci
    }

    // Poziom wysokosci (row-major); 0 jako domyslny poziom.
    public byte[] Elevation { get; }

    // Wejscia miedzy strefami.
    public List<MapLink> Links { get; } = [];

    // Regiony; moga nakladac sie na strefy.
    public List<MapRegion> Regions { get; } = [];

    // Rozmieszczenie swiatyn.
    public List<MapTemple> Temples { get; } = [];

    public int Width { get; }
    public int Height { get; }
    public ushort[] Ground { get; }
    public ushort[] Objects { get; }
    public (int X, int Y) Spawn { get; set; }

    // Strefy: kazda ma wlasny rozmiar.
    public List<MapArea> Areas { get; } = [];

    // Pierwszy region obejmujacy kratke (null gdy zaden).
    public MapRegion? RegionAt(int x, int y) =>
        Regions.FirstOrDefault(r => r.Contains(x, y));

    // Strefa obejmujaca kratke; pierwsza pasujaca (kolejnosc = priorytet).
    public MapArea? AreaAt(int x, int y) =>
        Areas.FirstOrDefault(a => a.Contains(x, y));

    // Liczba segmentow 16x16 w poziomie i pionie.
    public int ChunksX => (Width + GameConstants.ChunkSize - 1) / GameConstants.ChunkSize;
    /// <summary>
    /// Both counts round up, so a partial strip still counts as a chunk: a height of 33 gives
    /// (33+15)/16 = 3.
    /// </summary>
    public int ChunksY => (Height + GameConstants.ChunkSize - 1) / GameConstants.ChunkSize;

    public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;
    /// <summary>
    /// Off-map reads return 0 instead of throwing, so the edge checks below can probe the
    /// neighbours of border tiles. Callers that must tell 0 apart from off-map use InBounds.
    /// </summary>
    public ushort GroundAt(int x, int y) => InBounds(x, y) ? Ground[y * Width + x] : (ushort)0;
    public ushort ObjectAt(int x, int y) => InBounds(x, y) ? Objects[y * Width + x] : (ushort)0;
    public int ElevationAt(int x, int y) => InBounds(x, y) ? Elevation[y * Width + x] : 0;

    // Schody: zmiana poziomu (tylko o 1) wolna TYLKO przez kratke z obiektem
    // "schody"/"drabina" na nizszym poziomie.
    public bool CanStep(int fx, int fy, int tx, int ty, TileDefs defs)
    {
        // The target tile must be standable by itself; only after that are wall edges and
        // elevation checked.
        if (!IsWalkable(tx, ty, defs)) return false;
        bool fromIndoor = Inside(fx, fy, defs), toIndoor = Inside(tx, ty, defs);
        // Przejscie wnetrze <-> zewnatrz nie przez krawedz sciany.
        if (fromIndoor != toIndoor
            && ((fromIndoor && IsEdgeWall(fx, fy, defs))
                || (toIndoor && IsEdgeWall(tx, ty, defs)))) return false;
        // Bez ruchu na skos przez rog sciany miedzy wnetrzem a zewnatrzem.
        if (fx != tx && fy != ty
            && (IsEdgeWall(fx, ty, defs) || IsEdgeWall(tx, fy, defs))
            && !(fromIndoor == toIndoor)) return false;

        // A flat move passes at once. A climb or drop of more than one level is always refused.
        int fromZ = ElevationAt(fx, fy), toZ = ElevationAt(tx, ty);
        if (fromZ == toZ) return true;
        if (Math.Abs(fromZ - toZ) != 1) return false;
        // Picks the lower of the two tiles: going from level 2 to 1 checks the target, and going
        // from 1 to 2 checks the start. Only that tile's object must be stairs or a ladder.
        int lx = fromZ >= toZ ? tx : fx, ly = fromZ >= toZ ? ty : fy;
        ushort lo = ObjectAt(lx, ly);
        return lo == defs.ObjectId("rock_stairs") || lo == defs.ObjectId("pier_ladder");
    }

    // Kratka do stania/wejscia: podloze kroczne + obiekt bez kolizji. Wyjatek:
    // sciana lub mount na krawedzi budynku, gdy kratki na wschod i na poludnie
    // sa wnetrzem.
    public bool IsWalkable(int x, int y, TileDefs defs)
    {
        // GroundAt and ObjectAt give 0 off the map, so InBounds is what rejects off-map tiles
        // here. The wall exception also needs the east and south neighbours both to have indoor
        // ground.
        ushort g = GroundAt(x, y), o = ObjectAt(x, y);
        return InBounds(x, y)
            && defs.IsGroundWalkable(g)
            && (defs.IsObjectWalkable(o)
                || ((o == defs.WallId || defs.IsMount(o)) && IsEdgeWall(x, y, defs)
                    && defs.IsIndoor(GroundAt(x + 1, y))
                    && defs.IsIndoor(GroundAt(x, y + 1))));
    }

    // Kratka moze trzymac przedmioty: kroczna albo sciana/mount na krawedzi budynku.
    public bool CanHoldItems(int x, int y, TileDefs defs)
    {
        // This is wider than IsWalkable: any wall or mount on an edge tile can hold items, with no
        // check of the east and south neighbours or of whether its ground is walkable.
        return IsWalkable(x, y, defs)
            || ((ObjectAt(x, y) == defs.WallId || defs.IsMount(ObjectAt(x, y)))
                && IsEdgeWall(x, y, defs));
    }

    // Sciana albo mebel krawedziowy/mount na kratce wnetrza przylegajacej do zewnatrza.
    public bool IsEdgeWall(int x, int y, TileDefs defs)
    {
        ushort o = ObjectAt(x, y);
        // An empty tile, or one whose ground is not indoor, is never an edge, whatever it holds. A
        // wall on indoor ground always is.
        if (o == 0 || !defs.IsIndoor(GroundAt(x, y))) return false;
        if (o == defs.WallId) return true;
        if (!defs.IsEdgeFurniture(o) && !defs.IsMount(o)) return false;
        // Furniture or a mount counts as an edge when any of its four neighbours (west, east,
        // north or south) lacks indoor ground.
        return !(defs.IsIndoor(GroundAt(x - 1, y)) && defs.IsIndoor(GroundAt(x + 1, y)) && defs.IsIndoor(GroundAt(x, y - 1)))
            || !defs.IsIndoor(GroundAt(x, y + 1));
    }

    // Kratka lezy wewnatrz budynku.
    public bool Inside(int x, int y, TileDefs defs) => defs.IsIndoor(GroundAt(x, y));

    public static WorldMap LoadJson(string path)
    {
        using var fs = File.OpenRead(path);
        // A JSON null document deserializes to null and is rejected as an empty map.
        var f = System.Text.Json.JsonSerializer.Deserialize<FileModel>(fs)
                ?? throw new InvalidDataException("Pusta mapa");
        // Each layer must hold exactly Width*Height entries, or loading stops before any map is
        // built.
        if (f.Ground.Length != f.Width * f.Height || f.Objects.Length != f.Width * f.Height)
            throw new InvalidDataException("Rozmiar warstw nie zgadza sie z wymiarami mapy");

        // Spawn is taken from the first two entries of the spawn array.
        var map = new WorldMap(f.Width, f.Height) { Spawn = (f.Spawn[0], f.Spawn[1]) };
        f.Ground.CopyTo(map.Ground, 0);
        f.Objects.CopyTo(map.Objects, 0);
        if (f.Areas is not null) map.Areas.AddRange(f.Areas);
        if (f.Links is not null) map.Links.AddRange(f.Links);
        if (f.Regions is not null) map.Regions.AddRange(f.Regions);
        if (f.Temples is not null) map.Temples.AddRange(f.Temples);
        // Elevation is stored sparsely as [x, y, level] triples. Entries of any other length, or
        // outside the map, are skipped, and unlisted tiles keep level 0.
        foreach (var e in f.Elevation ?? [])
            if (e.Length == 3 && map.InBounds(e[0], e[1]))
                map.Elevation[e[1] * map.Width + e[0]] = (byte)e[2];   // [x, y, poziom]
        // Makes sure AreaAt finds an area for every in-bounds tile when the file defines none.
        // Listed areas keep their file order, which sets their priority.
        if (map.Areas.Count == 0)
            map.Areas.Add(new MapArea("Świat", 0, 0, f.Width, f.Height, false));   // wbudowane
        return map;
    }

    /// <summary>
    /// Mirrors the JSON layout. The optional lists are null when their keys are absent, and the
    /// code above treats each of them as empty.
    /// </summary>
    private sealed record FileModel(
        [property: JsonPropertyName("width")] int Width,
        [property: JsonPropertyName("height")] int Height,
        [property: JsonPropertyName("spawn")] int[] Spawn,
        [property: JsonPropertyName("ground")] ushort[] Ground,
        [property: JsonPropertyName("objects")] ushort[] Objects,
        [property: JsonPropertyName("areas")] List<MapArea>? Areas = null,
        [property: JsonPropertyName("links")] List<MapLink>? Links = null,
        [property: JsonPropertyName("elevation")] int[][]? Elevation = null,
        [property: JsonPropertyName("regions")] List<MapRegion>? Regions = null,
        [property: JsonPropertyName("temples")] List<MapTemple>? Temples = null);
}
