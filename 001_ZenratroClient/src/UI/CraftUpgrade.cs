using System.Collections.Generic;

namespace Zenratro.Client.UI;

/// <summary>One upgrade step (precomputed by the parent for the selected gear).</summary>
public sealed record CraftUpgrade(int Slot, ushort From, ushort To, int Level, int FailPct, int Gold, List<(ushort Id, int N)> Ingredients);
