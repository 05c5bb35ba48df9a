/*
 * A plain stand-in of the game server, for running and testing the client: faction reputation and
 * fast travel (F10). The four factions below each have a city on this map and a reward outfit of
 * Rules.RewardOutfits; the guard and the brotherhood are rivals (a gain with one is the same loss
 * with the other). Points come from hunting (Straż Garum, at most HuntPerDay a day) and from the
 * daily task (its giver's faction). "/reputacja" sends the window; "/podroz <key>" moves a player
 * standing in a protection zone ("the temple") to the city of a faction where it is at least
 * Honorowany, once every TravelWaitMinutes.
 */
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

public sealed partial class Character
{
    /// <summary>Reputation points per faction key.</summary>
    public Dictionary<string, int> Reputation { get; } = new();
    /// <summary>Hunting reputation gained on a day.</summary>
    public (DateOnly Day, int Points) HuntReputation { get; set; }
    /// <summary>When the character last travelled (ms, Environment.TickCount64), or null.</summary>
    public long? TravelAt { get; set; }
}

internal sealed partial class Session
{
    internal sealed record Faction(string Key, string Name, string Color, string Heraldry, string Representative,
        string City, int CityX, int CityY, string Rival, string Outfit);

    internal static readonly Faction[] Factions =
    [
        new("wardens", "Strażnicy Lasu", "#48a860", "dębowy liść", "Leśniczy Wit", "Leśna Osada", 6, 12, "", "outfit_warden"),
        new("guard", "Straż Garum", "#4a78d0", "srebrna wieża na błękicie", "Kapitan Borys", "Garum", 24, 25, "corsairs", "outfit_guard"),
        new("merchants", "Kupcy z Kesh'Ar", "#d0a040", "złota waga", "Kupiec Bogdan", "Kesh'Ar", 22, 20, "", "outfit_merchant"),
        new("corsairs", "Bractwo Wybrzeża", "#c04848", "czaszka i kotwica", "Kapitanka Roza", "Zatoka", 14, 36, "guard", "outfit_corsair"),
    ];

    /// <summary>Reputation tiers: points from which each holds, and its name.</summary>
    private static readonly (int Points, string Name)[] Tiers =
        [(0, "Obcy"), (100, "Znany"), (300, "Lubiany"), (700, "Honorowany"), (1500, "Czczony"), (3000, "Wywyższony")];

    /// <summary>The tier that allows fast travel, the tier that gives the outfit.</summary>
    private const int TravelTier = 3, OutfitTier = 4;
    private const int TravelWaitMinutes = 60;
    private const int HuntPerDay = 200;

    private static int Tier(int points) => Math.Max(0, Array.FindLastIndex(Tiers, t => points >= t.Points));

    /// <summary>Adds points with a faction (and takes them from its rival); the outfit comes with OutfitTier.</summary>
    private void AddReputation(string key, int points)
    {
        var c = _character!;
        var faction = Factions.First(f => f.Key == key);
        int before = c.Reputation.GetValueOrDefault(key);
        c.Reputation[key] = before + points;
        if (faction.Rival != "") c.Reputation[faction.Rival] = c.Reputation.GetValueOrDefault(faction.Rival) - points;
        if (Tier(before) < OutfitTier && Tier(before + points) >= OutfitTier && c.Outfits.Add(faction.Outfit))
        {
            Send(Packets.Outfits(c));
            SystemLine($"{faction.Name} nagradza cię strojem „{Rules.Outfits.First(o => o.Key == faction.Outfit).Name}”.");
        }
    }

    /// <summary>A monster killed: Straż Garum pays a point per 10 experience (at least 1), HuntPerDay a day.</summary>
    private void HuntingReputation(MonsterDef def)
    {
        var c = _character!;
        var today = DateOnly.FromDateTime(DateTime.Now);
        int sofar = c.HuntReputation.Day == today ? c.HuntReputation.Points : 0;
        int points = Math.Min(Math.Max(1, def.Exp / 10), HuntPerDay - sofar);
        if (points <= 0) return;
        c.HuntReputation = (today, sofar + points);
        AddReputation("guard", points);
    }

    private int TravelWait()
    {
        if (_character!.TravelAt is not { } at) return 0;
        long left = at + TravelWaitMinutes * 60_000L - Environment.TickCount64;
        return left > 0 ? (int)Math.Ceiling(left / 60_000.0) : 0;
    }

    /// <summary>"/reputacja": the window.</summary>
    private void SendReputation()
    {
        var c = _character!;
        var rows = Factions.Select(f =>
        {
            int points = c.Reputation.GetValueOrDefault(f.Key), tier = Tier(points);
            int next = tier + 1 < Tiers.Length ? Tiers[tier + 1].Points : 0;
            string reward = (tier + 1) switch
            {
                TravelTier => "szybka podróż do: " + f.City,
                OutfitTier => $"strój „{Rules.Outfits.First(o => o.Key == f.Outfit).Name}”",
                var t when t < Tiers.Length => "tytuł " + Tiers[t].Name,
                _ => "",
            };
            return (f, points, tier, points < 0 ? "Wrogi" : Tiers[tier].Name, Tiers[tier].Points, next, reward,
                f.Rival == "" ? "" : Factions.First(x => x.Key == f.Rival).Name);
        }).ToList();
        Send(Packets.Reputation(rows, TravelWait()));
    }

    /// <summary>"/podroz key": fast travel to the faction's city.</summary>
    private void Travel(string key)
    {
        var c = _character!;
        if (Factions.FirstOrDefault(f => f.Key == key) is not { } faction) { SystemLine($"Nie ma frakcji „{key}”."); return; }
        if (Tier(c.Reputation.GetValueOrDefault(key)) < TravelTier)
        {
            SystemLine($"Szybka podróż do: {faction.City} wymaga poziomu {Tiers[TravelTier].Name} u frakcji {faction.Name}.");
            return;
        }
        if (TravelWait() is var wait and > 0) { SystemLine($"Szybka podróż będzie dostępna za {wait} min."); return; }
        if (!World.Defs.IsProtectionZone(World.Map.GroundAt(_me!.X, _me.Y))) { SystemLine("Szybka podróż działa tylko ze świątyni (w strefie ochronnej)."); return; }
        c.TravelAt = Environment.TickCount64;
        Teleport(faction.CityX, faction.CityY);
        SystemLine($"Podróżujesz do: {faction.City}.");
    }
}

public static partial class Packets
{
    internal static PacketWriter Reputation(
        List<(Session.Faction F, int Points, int Tier, string TierName, int From, int Next, string Reward, string Rival)> rows, int travelWaitMinutes)
    {
        var w = new PacketWriter(ServerOp.Reputation).U8((byte)rows.Count);
        foreach (var (f, points, tier, tierName, from, next, reward, rival) in rows)
            w.Str(f.Key).Str(f.Name).Str(f.Color).Str(f.Heraldry).I32(points).U8((byte)tier).Str(tierName)
                .I32(from).I32(next).Str(reward).Str(f.Representative).Str(f.City).Str(rival);
        return w.U16((ushort)travelWaitMinutes);
    }
}
