/*
 * Checks that the default game data loads non-empty item, monster and spell tables whose key, id
 * and spell-word lookups return the same objects. It also checks that ItemDef.Describe builds its
 * tooltip text in a fixed order. In the title rows, the count argument also serves as the seconds
 * left for timed items.
 */
using Zenratro.Shared.Game;

namespace Zenratro.Tests;

// GameData reads only its embedded resources, so loading is tested on them; item tooltips are
// built from definitions made in code.
public class GameDataTests
{
    [Fact]
    public void Default_LoadsEmbeddedDataIndexedByIdAndKey()
    {
        var data = GameData.Default;
        Assert.NotEmpty(data.Items);
        Assert.NotEmpty(data.Monsters);
        Assert.NotEmpty(data.SpellList);
        // Assert.Same, not Equal: the by-key table and the by-id lookup must hand out the very
        // same definition object.
        Assert.All(data.ItemsByKey, kv => Assert.Same(kv.Value, data.Item(kv.Value.Id)));
        Assert.All(data.MonstersByKey, kv => Assert.Same(kv.Value, data.Monster(kv.Value.Id)));
        Assert.All(data.SpellList, s => Assert.Same(s, data.Spells[s.Words]));
    }

    /// <summary>
    /// With BurnSec 60 and count 125 the title reads 2:05. A worn item with count 1 shows its full
    /// WearSec instead (90 s shown as 1 min). TrainingSec 1800 shows as 30 min, and a plain item
    /// shows its count only above 1.
    /// </summary>
    [Theory]
    [InlineData(60, 0, 0, 125, "Pochodnia (płonie jeszcze 2:05)")]
    [InlineData(0, 90, 0, 1, "Pochodnia (działa 1 min po założeniu)")]
    [InlineData(0, 90, 0, 125, "Pochodnia (działa jeszcze 2:05)")]
    [InlineData(0, 0, 1800, 1, "Pochodnia (30 min)")]
    [InlineData(0, 0, 0, 3, "Pochodnia (3)")]
    [InlineData(0, 0, 0, 1, "Pochodnia")]
    public void Describe_TitleShowsTimeLeftFullDurationOrStackSize(int burnSec, int wearSec, int trainingSec, int count, string title)
    {
        var item = new ItemDef { Name = "Pochodnia", BurnSec = burnSec, WearSec = wearSec, TrainingSec = trainingSec };
        // Only the text before the first " · " separator is the title, so the rest of the
        // description can't affect these rows.
        Assert.Equal(title, item.Describe(count).Split(" · ")[0]);
    }

    [Fact]
    public void Describe_ListsStatsPerksAndRequirementsInOrder()
    {
        var wand = new ItemDef
        {
            Name = "Różdżka", WeaponType = "wand", Attack = 3, Element = "fire", DamageMin = 10, DamageMax = 20,
            ManaCost = 5, Range = 4, Level = 20, Vocations = [3, 4], Quality = 2,
            Perks = new() { ["dmg:fire"] = 10 },
        };
        // The order traced here is name, attack, element damage with mana per shot, range, perk
        // bonus, level, vocations by name, then quality stars.
        Assert.Equal("Różdżka · atak 3 · ogień 10–20, 5 many za strzał · zasięg 4 · czary ognia +10% obrażeń"
            + " · wymaga poziomu 20 · tylko: Czarnoksiężnik, Alchemik · ★★ Mistrzowska jakość", wand.Describe());
    }
}
