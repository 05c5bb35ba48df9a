/*
 * Maps spell effects to snake_case text keys and back; the reverse lookup uses a dictionary built
 * once from every enum value.
 */
namespace Zenratro.Shared.Protocol;

// Klucze tekstowe efektow zaklec w snake_case (np. Blizzard -> "blizzard").
public static class SpellFxNames
{
    /// <summary>
    /// Each upper-case letter after the first gets an underscore in front, and every letter is
    /// lower-cased, so Blizzard gives blizzard.
    /// </summary>
    public static string Key(SpellFx fx) =>
        string.Concat(fx.ToString().Select((c, i) =>
            char.IsUpper(c) && i > 0
                ? "_" + char.ToLowerInvariant(c)
                : char.ToLowerInvariant(c).ToString()));

    // Efekt dla klucza; null gdy klucz nieznany.
    public static SpellFx? FromKey(string? key) =>
        key is not null && ByKey.TryGetValue(key, out var fx) ? fx : null;

    /// <summary>
    /// ToDictionary throws if two enum names produce the same key, so every key must be unique.
    /// </summary>
    private static readonly Dictionary<string, SpellFx> ByKey =
        Enum.GetValues<SpellFx>().ToDictionary(Key, f => f);
}
