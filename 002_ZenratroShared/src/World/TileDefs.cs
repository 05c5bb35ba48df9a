/*
 * Reads tile definitions from a JSON resource embedded in the assembly, once, on first access to
 * Default, and indexes ground and object tiles by id. The query methods answer false for unknown
 * ids, so an unlisted ground tile is never walkable, protected, indoor or hazardous. The one
 * exception is object id 0, which counts as walkable. Name lookups come in two kinds: GroundId and
 * ObjectId throw when the name is missing, while the named-id properties fall back to 0 and cache
 * their result.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenratro.Shared.World;

/// <summary>
/// Definicje kafli widoczne dla serwera i klienta, wczytywane z JSON-a osadzonego w bibliotece.
/// </summary>
public sealed class TileDefs
{
    private TileDefs(FileModel model)
    {
        // ToDictionary throws on a duplicate id, so a repeated id in the JSON makes loading fail.
        // If the "ground" or "objects" array is absent, the list is null and this throws too.
        Ground = model.Ground.ToDictionary(t => t.Id, t => t);
        Objects = model.Objects.ToDictionary(t => t.Id, t => t);
    }

    public IReadOnlyDictionary<ushort, TileDef> Ground { get; }
    public IReadOnlyDictionary<ushort, TileDef> Objects { get; }

    /// <summary>
    /// Lazy with a factory runs LoadEmbedded once, even under concurrent access. If loading throws,
    /// that exception is cached and rethrown on every later access to Default.
    /// </summary>
    private static readonly Lazy<TileDefs> _default = new(LoadEmbedded);

    public static TileDefs Default => _default.Value;

    /// <summary>Wczytuje definicje ze wspólnego JSON-a osadzonego w DLL.</summary>
    private static TileDefs LoadEmbedded()
    {
        // The resource name must match the embedded manifest name exactly; a null stream becomes
        // InvalidOperationException.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("Zenratro.tiles.json")
            ?? throw new InvalidOperationException("Brak osadzonego zasobu tiles.json");
        // Deserialize returns null only for a JSON literal null. Malformed JSON throws
        // JsonException instead.
        var model = JsonSerializer.Deserialize<FileModel>(stream)
            ?? throw new InvalidOperationException("Niepoprawny tiles.json");
        return new TileDefs(model);
    }

    public bool IsProtectionZone(ushort groundId) =>
        Ground.TryGetValue(groundId, out var t) && t.Pz;

    public bool IsGroundWalkable(ushort id) => Ground.TryGetValue(id, out var t) && t.Walkable;

    /// <summary>
    /// Object id 0 stands for "no object" and is walkable; ground ids have no such special case.
    /// </summary>
    public bool IsObjectWalkable(ushort id) => id == 0 || (Objects.TryGetValue(id, out var t) && t.Walkable);

    /// <summary>Czy kratka jest wnętrzem domu.</summary>
    public bool IsIndoor(ushort groundId) => Ground.TryGetValue(groundId, out var t) && t.Indoor;

    /// <summary>Czy kratka jest niebezpieczna.</summary>
    public bool IsHazard(ushort groundId) => Ground.TryGetValue(groundId, out var t) && t.Hazard;

    /// <summary>
    /// Returns null for an unknown id rather than throwing.
    /// </summary>
    public TileDef? Object(ushort id) => Objects.TryGetValue(id, out var t) ? t : null;
    /// <summary>Czy obiekt jest meblem ściennym.</summary>
    public bool IsEdgeFurniture(ushort id) => Objects.TryGetValue(id, out var t) && t.Edge;
    /// <summary>Czy obiekt jest siedziskiem.</summary>
    public bool IsMount(ushort id) => Objects.TryGetValue(id, out var t) && t.Mount;

    /// <summary>
    /// First throws InvalidOperationException when no ground tile has this name. If several share
    /// it, the first in dictionary order wins.
    /// </summary>
    public ushort GroundId(string name) => Ground.Values.First(t => t.Name == name).Id;

    /// <summary>
    /// ??= caches the result, including the 0 fallback, so the scan runs only once. A cached 0 is
    /// the same value IsObjectWalkable treats as "no object".
    /// </summary>
    public ushort HouseChestId => _chestId ??= Objects.Values.FirstOrDefault(t => t.Name == "house_chest")?.Id ?? 0;
    public ushort BedId => _bedId ??= Objects.Values.FirstOrDefault(t => t.Name == "bed")?.Id ?? 0;
    public ushort WallId => _wallId ??= Objects.Values.FirstOrDefault(t => t.Name == "wall")?.Id ?? 0;
    public ushort FloorId => _floorId ??= Ground.Values.FirstOrDefault(t => t.Name == "floor")?.Id ?? 0;
    public ushort ObjectId(string name) => Objects.Values.First(t => t.Name == name).Id;

    /// <summary>
    /// These caches start null and are filled on first read of the matching property; they are
    /// never reset.
    /// </summary>
    private ushort? _wallId, _floorId, _chestId, _bedId;

    /// <summary>Model odzwierciedlający JSON.</summary>
    private sealed record FileModel(
        [property: JsonPropertyName("ground")] List<TileDef> Ground,
        [property: JsonPropertyName("objects")] List<TileDef> Objects);
}

/// <summary>Definicja kafla.</summary>
/// <param name="Id">Identyfikator typu.</param>
/// <param name="Name">Nazwa (klucz asetu w kliencie).</param>
/// <param name="Walkable">Czy na kafel da się wejść.</param>
/// <param name="Pz">Czy kafel to strefa bezpieczna (Protection Zone).</param>
public sealed record TileDef(
    [property: JsonPropertyName("id")] ushort Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("walkable")] bool Walkable,
    [property: JsonPropertyName("pz")] bool Pz = false)
{
    /// <summary>Wnętrze domu.</summary>
    [JsonPropertyName("indoor")] public bool Indoor { get; init; }
    /// <summary>Mebel ścienny.</summary>
    [JsonPropertyName("edge")] public bool Edge { get; init; }
    /// <summary>Siedzisko.</summary>
    [JsonPropertyName("mount")] public bool Mount { get; init; }
    [JsonPropertyName("counter")] public string Counter { get; init; }
    /// <summary>Bufor sąsiedztwa mebla w kratkach.</summary>
    [JsonPropertyName("big")] public int[] Big { get; init; }
    /// <summary>Emisja światła.</summary>
    [JsonPropertyName("light")] public float Light { get; init; }
    /// <summary>Niebezpieczna kratka.</summary>
    [JsonPropertyName("hazard")] public bool Hazard { get; init; }
}
