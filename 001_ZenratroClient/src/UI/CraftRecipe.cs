using System.Collections.Generic;

namespace Zenratro.Client.UI;

/// <summary>Przepis craftingu.</summary>
public sealed record CraftRecipe(
    string Key, int Skill, bool Known, ushort Result, int Count, int Level, int FailPct, int QualityPct,
    string Source, List<(ushort Item, int Need)> Ingredients);
