/*
 * Pins the values of the shared Rules, SpellDef and GameConstants helpers with worked numbers. It
 * covers the level and experience thresholds, the halving of monster experience, vocation names,
 * which vocations may cast a spell, mining swing time, bestiary stages for bosses, spell area
 * shapes, and password checks.
 */
using Zenratro.Shared;
using Zenratro.Shared.Game;

namespace Zenratro.Tests;

// Rules and spell computations whose results the client shows (bestiary, character panel,
// mining timer, aiming, password hints).
public class RulesTests
{
    [Theory]
    [InlineData(2, 33)]
    [InlineData(3, 66)]
    [InlineData(10, 3100)]
    [InlineData(100, 5_231_600)]
    public void LevelForExp_IsReachedExactlyAtExpForLevel(int level, long exp)
    {
        Assert.Equal(exp, Rules.ExpForLevel(level));
        // The level is reached at exactly its threshold and not one point before; level 2, for
        // example, needs 33 exp, and 32 exp still counts as level 1.
        Assert.Equal(level, Rules.LevelForExp(exp));
        Assert.Equal(level - 1, Rules.LevelForExp(exp - 1));
        // The exp to the next level is the gap between thresholds; at level 2 that is 66 - 33 =
        // 33.
        Assert.Equal(Rules.ExpForLevel(level + 1) - exp, Rules.ExpToNextLevel(level));
    }

    /// <summary>
    /// The cases fit rounding half to even: 5 / 2 = 2.5 gives 2, and 7 / 2 = 3.5 gives 4. A
    /// positive 1 would round to 0 but is raised to 1, zero and negatives give 0, and huge values
    /// are capped at int.MaxValue.
    /// </summary>
    [Theory]
    [InlineData(0L, 0)]
    [InlineData(-5L, 0)]
    [InlineData(1L, 1)]
    [InlineData(5L, 2)]
    [InlineData(7L, 4)]
    [InlineData(300L, 150)]
    [InlineData(long.MaxValue, int.MaxValue)]
    public void MonsterExp_HalvesToEvenWithAFloorOfOneAndAnIntCap(long exp, int shown)
    {
        Assert.Equal(shown, Rules.MonsterExp(exp));
    }

    /// <summary>
    /// Vocation 5 keeps its combined name even when promoted, and 0 gives the no-vocation name.
    /// </summary>
    [Theory]
    [InlineData(1, true, "Rycerz Elitarny")]
    [InlineData(4, true, "Wielki Alchemik")]
    [InlineData(2, false, "Strzelec")]
    [InlineData(5, true, "Czarnoksiężnik lub Alchemik")]
    [InlineData(0, true, "bez profesji")]
    public void VocationName_PromotedTitleOnlyForVocationsOneToFour(int vocation, bool promoted, string name)
    {
        Assert.Equal(name, Rules.VocationName(vocation, promoted));
    }

    /// <summary>
    /// A spell with Voc 0 allows any vocation, a spell with Voc 5 allows vocation 3 or 4, and any
    /// other spell needs an exact match.
    /// </summary>
    [Theory]
    [InlineData(0, 3, true)]
    [InlineData(2, 2, true)]
    [InlineData(2, 3, false)]
    [InlineData(5, 3, true)]
    [InlineData(5, 4, true)]
    [InlineData(5, 1, false)]
    public void SpellForVocation_AcceptsAnyoneForZeroAndThreeOrFourForFive(int required, int vocation, bool ok)
    {
        Assert.Equal(ok, new SpellDef { Voc = required }.ForVocation(vocation));
    }

    /// <summary>
    /// The cases fit 2000 * 100 / (100 + bonus): a bonus of 25 gives 1600 and 100 gives 1000, while
    /// a negative bonus still gives 2000.
    /// </summary>
    [Theory]
    [InlineData(0, 2000)]
    [InlineData(25, 1600)]
    [InlineData(100, 1000)]
    [InlineData(-50, 2000)]
    public void MineMs_SpeedBonusShortensButNeverLengthensTheSwing(int speedPct, int ms)
    {
        Assert.Equal(ms, Rules.MineMs(speedPct));
    }

    [Fact]
    public void BestiaryStagesFor_EitherBossFlagSelectsTheBossThresholds()
    {
        Assert.Equal(Rules.BestiaryStages, Rules.BestiaryStagesFor(new MonsterDef()));
        Assert.Equal(Rules.BossBestiaryStages, Rules.BestiaryStagesFor(new MonsterDef { Boss = true }));
        Assert.Equal(Rules.BossBestiaryStages, Rules.BestiaryStagesFor(new MonsterDef { WorldBoss = true }));
    }

    [Theory]
    [InlineData(null, 9, 5)]
    [InlineData("square", 25, 13)]
    [InlineData("runeCircle", 24, -1)]
    [InlineData("ultimate", 38, -1)]
    public void AreaOffsets_FollowThePattern(string? pattern, int count, int centreIndex)
    {
        // A null pattern is passed through as it is, with radius 1.
        var offsets = new SpellDef { Pattern = pattern!, Radius = pattern == null ? 1 : 2 }.AreaOffsets();
        // Radius 1 with no pattern gives 9 offsets (3 by 3), and a radius-2 square gives 25 (5 by
        // 5).
        Assert.Equal(count, offsets.Length);
        Assert.Equal(count, offsets.Distinct().Count());
        // centreIndex counts from 1, so the 5th of 9 or the 13th of 25 is the middle tile.
        if (centreIndex >= 0) Assert.Equal((0, 0), offsets[centreIndex - 1]);
        // The rune circle has rows of 2/4/6/6/4/2 tiles; the ultimate ring leaves the caster out.
        if (pattern == "runeCircle")
            Assert.Equal(new[] { 2, 4, 6, 6, 4, 2 }, offsets.GroupBy(o => o.Item2).OrderBy(g => g.Key).Select(g => g.Count()));
        if (pattern == "ultimate")
            Assert.DoesNotContain((0, 0), offsets);
    }

    /// <summary>
    /// A short password gets only the length message even when it has every class; a trailing space
    /// does not count as a special character.
    /// </summary>
    [Theory]
    [InlineData("Abcd1!x", "Hasło musi mieć co najmniej 8 znaków.")]
    [InlineData("abcdefgh", "Hasło musi zawierać też dużą literę, cyfrę, znak specjalny (np. ! ? # @ %).")]
    [InlineData("Abcdefg1 ", "Hasło musi zawierać też znak specjalny (np. ! ? # @ %).")]
    [InlineData("Abcdef1!", null)]
    public void PasswordProblem_NamesLengthFirstThenEveryMissingClass(string password, string? problem)
    {
        Assert.Equal(problem, GameConstants.PasswordProblem(password));
    }
}
