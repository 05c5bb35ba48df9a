/*
 * Loads the item, monster and spell JSON resources embedded in the assembly and indexes them into
 * read-only tables shared by server and client. Default builds the instance lazily on first use.
 * The constructor also validates the data, so a malformed or inconsistent file fails there with an
 * exception.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenratro.Shared.Game;

/// <summary>Baza definicji gry — jedna prawda dla serwera i klienta.</summary>
public sealed class GameData
{
    /// <summary>
    /// Lazy's default mode builds the instance once even under concurrent first access, and it
    /// caches any exception thrown during construction.
    /// </summary>
    private static readonly Lazy<GameData> _default = new(() => new(
        Load<ItemsFile>("Zenratro.items.json"),
        Load<MonstersFile>("Zenratro.monsters.json"),
        Load<SpellsFile>("Zenratro.spells.json")));

    public IReadOnlyDictionary<ushort, ItemDef> Items { get; }
    public IReadOnlyDictionary<string, ItemDef> ItemsByKey { get; }
    public IReadOnlyDictionary<ushort, MonsterDef> Monsters { get; }
    public IReadOnlyDictionary<string, MonsterDef> MonstersByKey { get; }
    public IReadOnlyDictionary<ConditionType, ConditionDef> Conditions { get; }
    public IReadOnlyDictionary<string, SetDef> Sets { get; }
    public IReadOnlyDictionary<string, SpellDef> Spells { get; }
    public IReadOnlyList<SpellDef> SpellList { get; }
    private readonly Dictionary<ushort, int> _iconRows = [];

    private GameData(ItemsFile items, MonstersFile monsters, SpellsFile spells)
    {
        SpellList = spells.Spells;
        // ToDictionary throws on duplicate keys, so spell words, item ids, item keys, set keys,
        // monster ids and monster keys must each be unique.
        Spells = spells.Spells.ToDictionary(x => x.Words);
        Items = items.Items.ToDictionary(i => i.Id);
        Sets = (items.Sets ?? []).ToDictionary(s => s.Key);
        ItemsByKey = items.Items.ToDictionary(i => i.Key);
        // IconId points at the item whose key Icon names, followed on while that item borrows its
        // icon too. A null or unknown Icon falls back to the item's own id.
        foreach (var it in items.Items)
        {
            var src = it;
            for (int hop = 0; hop < items.Items.Count && src.Icon != null && ItemsByKey.TryGetValue(src.Icon, out var next); hop++) src = next;
            it.IconId = src.Id;
        }
        // Rows are assigned in ascending id order, subtracting how many borrowing items came
        // before. For example, ids 1, 2 and 3 with only 2 borrowing give rows 1 and 2 for ids 1
        // and 3.
        int borrowed = 0;
        foreach (var it in items.Items.OrderBy(i => i.Id))
            if (it.IconId != it.Id) borrowed++; else _iconRows[it.Id] = it.Id - borrowed;
        Monsters = monsters.Monsters.ToDictionary(m => m.Id);
        MonstersByKey = monsters.Monsters.ToDictionary(m => m.Key);
        Conditions = monsters.Conditions.ToDictionary(c => c.Type);
        // Loot is checked last, after ItemsByKey exists, and one unknown item key rejects the
        // whole load.
        foreach (var m in monsters.Monsters)
            foreach (var l in m.Loot)
                if (!ItemsByKey.ContainsKey(l.Item))
                    throw new InvalidDataException($"Potwor {m.Key}: nieznany przedmiot w lupie '{l.Item}'");
    }

    public static GameData Default => _default.Value;

    private static T Load<T>(string resource)
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
                      ?? throw new InvalidOperationException("Brak osadzonego zasobu " + resource);
        return JsonSerializer.Deserialize<T>(s) ?? throw new InvalidDataException(resource);
    }

    public ItemDef? Item(ushort id) => Items.GetValueOrDefault(id);

    /// <summary>Wiersz ikony w arkuszu sprite'ów (przedmioty mogą dzielić ikonę).</summary>
    public int IconRow(ushort id) => Items.TryGetValue(id, out var it) && _iconRows.TryGetValue(it.IconId, out var r) ? r : 0;

    public MonsterDef? Monster(ushort id) => Monsters.GetValueOrDefault(id);

    private sealed record ItemsFile(
        [property: JsonPropertyName("items")] List<ItemDef> Items,
        [property: JsonPropertyName("sets")] List<SetDef> Sets);

    private sealed record MonstersFile(
        [property: JsonPropertyName("monsters")] List<MonsterDef> Monsters,
        [property: JsonPropertyName("conditions")] List<ConditionDef> Conditions);

    private sealed record SpellsFile([property: JsonPropertyName("spells")] List<SpellDef> Spells);
}
