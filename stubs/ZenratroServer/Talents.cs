/*
 * A plain stand-in of the game server, for running and testing the client: talents (F11). A
 * promoted character gets Rules.TalentPoints(level, promoted) points; each talent below is a perk
 * of Rules.DescribePerk, worth its step per rank, up to Rules.TalentMaxRank. ClientOp.Talent: 0
 * sends the window, 1 spends a free point on a talent, 2 gives every point back for
 * Rules.TalentResetCost gold (backpack coins first, then the bank). PlayerStats carries the free
 * points.
 */
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

public sealed partial class Character
{
    /// <summary>Rank per talent key.</summary>
    public Dictionary<string, int> Talents { get; } = new();

    /// <summary>Talent points not spent yet.</summary>
    public int FreeTalentPoints => Rules.TalentPoints(Level, Promoted) - Talents.Values.Sum();
}

internal sealed partial class Session
{
    /// <summary>Each talent: the perk key it raises, its name, the perk value per rank.</summary>
    private static readonly (string Key, string Name, int Step)[] TalentList =
    [
        ("crit", "Celne oko", 1),
        ("doubleHit", "Furia", 1),
        ("block", "Tarczownik", 1),
        ("manaRegen", "Skupienie", 1),
        ("potion", "Zielarz", 2),
        ("speed", "Zwinność", 2),
    ];

    private void OnTalent(ref PacketReader r)
    {
        byte action = r.U8();
        if (_character is null) return;
        var c = _character;
        switch (action)
        {
            case 1:
                string key = r.Str();
                int rank = c.Talents.GetValueOrDefault(key);
                if (!c.Promoted) SystemLine("Talenty odblokowuje awans.");
                else if (!TalentList.Any(t => t.Key == key)) SystemLine("Nie ma takiego talentu.");
                else if (c.FreeTalentPoints <= 0) SystemLine("Nie masz wolnych punktów talentów.");
                else if (rank >= Rules.TalentMaxRank) SystemLine("Ten talent ma już najwyższy poziom.");
                else
                {
                    c.Talents[key] = rank + 1;
                    Send(Packets.PlayerStats(c));
                }
                break;
            case 2:
                if (c.Talents.Values.Sum() == 0) { SystemLine("Nie masz rozdanych punktów talentów."); break; }
                if (GoldOf() + c.Bank < Rules.TalentResetCost) { SystemLine($"Rozdanie punktów od nowa kosztuje {Rules.TalentResetCost} zł (w plecaku i w banku)."); break; }
                SpendGold(Rules.TalentResetCost);
                c.Talents.Clear();
                SystemLine($"Punkty talentów wracają do puli (−{Rules.TalentResetCost} zł).");
                Send(Packets.PlayerStats(c));
                break;
        }
        Send(Packets.Talents(c, TalentList.Select(t => (t.Key, t.Name, TalentText(t.Key, t.Step, c.Talents.GetValueOrDefault(t.Key)),
            c.Talents.GetValueOrDefault(t.Key)))));
    }

    /// <summary>What a point gives, or what the ranks give now, in the words of Rules.DescribePerk.</summary>
    private static string TalentText(string key, int step, int rank) =>
        rank == 0 ? "Za punkt: " + Rules.DescribePerk(key, step) : "Teraz: " + Rules.DescribePerk(key, rank * step);
}

public static partial class Packets
{
    /// <summary>Promoted, free and total points, the reset cost, then per talent its key, name, text, rank and maximum.</summary>
    public static PacketWriter Talents(Character c, IEnumerable<(string Key, string Name, string Text, int Rank)> talents)
    {
        var list = talents.ToList();
        var w = new PacketWriter(ServerOp.Talents).U8((byte)(c.Promoted ? 1 : 0)).U16((ushort)c.FreeTalentPoints)
            .U16((ushort)Rules.TalentPoints(c.Level, c.Promoted)).I32(Rules.TalentResetCost).U8((byte)list.Count);
        foreach (var (key, name, text, rank) in list) w.Str(key).Str(name).Str(text).U8((byte)rank).U8(Rules.TalentMaxRank);
        return w;
    }
}
