/*
 * Plain data records for timed conditions, corpses and blood splats, each carrying a timestamp
 * (EndsAt, Since or Start) that decides when it ends, how long it has lain, or when it began.
 */
using Zenratro.Client.World;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;


namespace Zenratro.Client.Game;

public sealed class ActiveCondition
{
    public ConditionType Type;
    public double EndsAt;
}

/// <summary>A body where a creature died, until it rots away.</summary>
public sealed class Corpse
{
    public string Name = "";
    public EntityKind Kind;
    public ushort Look;
    public double Since;
}

/// <summary>Blood where a creature died; it dissolves after two
/// minutes.</summary>
public sealed class BloodSplat
{
    public int X, Y, Seed;
    public double Start;
    public bool Pool;
}
