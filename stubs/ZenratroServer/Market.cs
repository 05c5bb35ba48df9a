/*
 * A plain stand-in of the game server, for running and testing the client: the market (F1). Using
 * the market board opens it (MarketList of the items on offer, and the player's own offers); it
 * works while the player stays within Rules.MarketRange of that board. Offers are shared by all
 * players and kept in memory: a sale takes the items out of the backpack, a purchase pays from the
 * backpack's coins and then the bank, and the seller gets the price less Rules.MarketFeePercent in
 * the bank. Every purchase is recorded for the chart of the last Rules.MarketHistoryDays days. The
 * game data has no NPC prices, so the NPC columns stay 0.
 */
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

/// <summary>A market offer: who sells how many of which item at what unit price.</summary>
public sealed class MarketOffer
{
    public required int Id { get; init; }
    public required Character Seller { get; init; }
    public required ushort Item { get; init; }
    public required int Count { get; set; }
    public required int Price { get; init; }
}

public sealed partial class World
{
    public List<MarketOffer> Offers { get; } = new();
    /// <summary>Every purchase: item, unit price, count, seller and when (Environment.TickCount64).</summary>
    public List<(ushort Item, int Price, int Count, Character Seller, long At)> Sales { get; } = new();
    private int _nextOfferId = 1;

    public int NextOfferId() => _nextOfferId++;
}

internal sealed partial class Session
{
    /// <summary>The market board this player opened, while the window is open.</summary>
    private (int X, int Y)? _marketBoard;

    /// <summary>Using the market board opens the market window.</summary>
    private void OpenMarket(int x, int y)
    {
        _marketBoard = (x, y);
        Send(Packets.MarketList(World, World.Offers.Select(o => o.Item).Distinct()));
        Send(Packets.MarketMine(World, _character!));
    }

    private void OnMarket(ref PacketReader r)
    {
        var action = (MarketAction)r.U8();
        if (_me is null || _character is null) return;
        if (action == MarketAction.Close) { _marketBoard = null; return; }
        if (_marketBoard is not { } board || Math.Max(Math.Abs(board.X - _me.X), Math.Abs(board.Y - _me.Y)) > Rules.MarketRange)
        {
            SystemLine("Giełda działa tylko przy tablicy giełdy.");
            return;
        }
        switch (action)
        {
            case MarketAction.Search:
                string query = r.Str().Trim();
                Send(Packets.MarketList(World, query.Length == 0
                    ? World.Offers.Select(o => o.Item).Distinct()
                    : GameData.Default.Items.Values.Where(i => i.Name.Contains(query, StringComparison.OrdinalIgnoreCase)).Select(i => i.Id)));
                break;
            case MarketAction.Details:
                Send(Packets.MarketItem(World, _character, r.U16(), Environment.TickCount64));
                break;
            case MarketAction.Buy:
                int offerId = r.I32();
                Buy(offerId, r.U16());
                break;
            case MarketAction.Sell:
                int slot = r.U16(), count = r.U16();
                Sell(slot, count, r.I32());
                break;
            case MarketAction.Cancel:
                Withdraw(r.I32());
                break;
        }
    }

    /// <summary>Lists count of the item in that backpack slot (more from other slots of the same item) at the unit price.</summary>
    private void Sell(int slot, int count, int price)
    {
        var c = _character!;
        if (slot >= c.Backpack.Length || c.Backpack[slot].Id == 0) { SystemLine("Nie masz tego przedmiotu w plecaku."); return; }
        ushort item = c.Backpack[slot].Id;
        if (price <= 0) { SystemLine("Cena musi być większa od zera."); return; }
        if (count <= 0 || CountOf(item) < count) { SystemLine("Nie masz tylu sztuk w plecaku."); return; }
        if (World.Offers.Count(o => o.Seller == c) >= Rules.MarketMaxOffers) { SystemLine($"Możesz mieć najwyżej {Rules.MarketMaxOffers} ofert naraz."); return; }
        SpendItems(item, count, slot);
        World.Offers.Add(new MarketOffer { Id = World.NextOfferId(), Seller = c, Item = item, Count = count, Price = price });
        SystemLine($"Wystawiasz na giełdę: {count}× {GameData.Default.Item(item)!.Name} po {price} zł/szt.");
        Send(Packets.MarketMine(World, c));
        Send(Packets.MarketItem(World, c, item, Environment.TickCount64));
    }

    /// <summary>Buys count from the offer: the items into the backpack, the price from the coins and the bank.</summary>
    private void Buy(int offerId, int count)
    {
        var c = _character!;
        var offer = World.Offers.Find(o => o.Id == offerId);
        if (offer is null) { SystemLine("Tej oferty już nie ma."); return; }
        if (offer.Seller == c) { SystemLine("Nie możesz kupić własnej oferty."); return; }
        if (count <= 0 || count > offer.Count) { SystemLine($"W tej ofercie jest tylko {offer.Count} szt."); return; }
        long cost = (long)count * offer.Price;
        if (GoldOf() + c.Bank < cost) { SystemLine($"Potrzebujesz {cost} zł (w plecaku i w banku)."); return; }
        var def = GameData.Default.Item(offer.Item)!;
        if (!Give(def, count)) { SystemLine("Nie masz miejsca w plecaku."); return; }
        SpendGold(cost);
        offer.Count -= count;
        if (offer.Count == 0) World.Offers.Remove(offer);
        World.Sales.Add((offer.Item, offer.Price, count, offer.Seller, Environment.TickCount64));
        long paid = cost - cost * Rules.MarketFeePercent / 100;
        offer.Seller.Bank += paid;
        SystemLine($"Kupujesz: {count}× {def.Name} za {cost} zł.");
        Send(Packets.MarketItem(World, c, offer.Item, Environment.TickCount64));
        if (World.Player(offer.Seller.Name)?.Session is { } seller)
        {
            seller.SystemLine($"{c.Name} kupuje na giełdzie: {count}× {def.Name}; {paid} zł (po prowizji {Rules.MarketFeePercent}%) trafia do twojego banku.");
            if (seller._marketBoard is not null) seller.Send(Packets.MarketMine(World, offer.Seller));
        }
    }

    /// <summary>Withdraws an own offer: what is left goes back into the backpack.</summary>
    private void Withdraw(int offerId)
    {
        var c = _character!;
        var offer = World.Offers.Find(o => o.Id == offerId && o.Seller == c);
        if (offer is null) { SystemLine("Nie masz takiej oferty."); return; }
        var def = GameData.Default.Item(offer.Item)!;
        if (!Give(def, offer.Count)) { SystemLine("Nie masz miejsca w plecaku."); return; }
        World.Offers.Remove(offer);
        SystemLine($"Wycofujesz z giełdy: {offer.Count}× {def.Name}.");
        Send(Packets.MarketMine(World, c));
        Send(Packets.MarketItem(World, c, offer.Item, Environment.TickCount64));
    }

    // ===== backpack items and coins (also used by crafting) =====

    private int CountOf(ushort item) => _character!.Backpack.Where(s => s.Id == item).Sum(s => s.Count);

    /// <summary>Takes n of the item from the backpack, from the slot first, then the others (the caller checked there are n); sends the inventory.</summary>
    private void SpendItems(ushort item, int n, int first = 0)
    {
        var pack = _character!.Backpack;
        foreach (int i in new[] { first }.Concat(Enumerable.Range(0, pack.Length)))
        {
            if (n == 0) break;
            if (i >= pack.Length || pack[i].Id != item) continue;
            int take = Math.Min(n, pack[i].Count);
            pack[i] = pack[i].Count == take ? default : (item, (ushort)(pack[i].Count - take));
            n -= take;
        }
        Send(Packets.Inventory(_character));
    }

    /// <summary>The value of the coins in the backpack, in gold (Rules.Coins).</summary>
    private long GoldOf() =>
        _character!.Backpack.Where(s => s.Id != 0).Sum(s => Rules.CoinValue(GameData.Default.Item(s.Id)?.Key ?? "") * s.Count);

    /// <summary>Pays from the backpack's coins (change back as coins), the rest from the bank; the caller checked both suffice.</summary>
    private void SpendGold(long cost)
    {
        var c = _character!;
        long coins = GoldOf(), fromPack = Math.Min(coins, cost);
        c.Bank -= cost - fromPack;
        if (fromPack == 0) return;
        for (int i = 0; i < c.Backpack.Length; i++)
            if (c.Backpack[i].Id != 0 && Rules.CoinValue(GameData.Default.Item(c.Backpack[i].Id)!.Key) > 0) c.Backpack[i] = default;
        long change = coins - fromPack;
        foreach (var (key, value) in Rules.Coins.Reverse())
        {
            long n = change / value;
            if (n == 0) continue;
            change %= value;
            if (!Give(GameData.Default.ItemsByKey[key], (int)n)) c.Bank += n * value;
        }
        Send(Packets.Inventory(c));
    }
}

public static partial class Packets
{
    /// <summary>Per item: the lowest price and number of its offers, then the NPC prices (none in the game data).</summary>
    public static PacketWriter MarketList(World world, IEnumerable<ushort> items)
    {
        var list = items.Take(ushort.MaxValue).ToList();
        var w = new PacketWriter(ServerOp.MarketList).U8(0).U16((ushort)list.Count);
        foreach (ushort item in list)
        {
            var offers = world.Offers.Where(o => o.Item == item).ToList();
            w.U16(item).I32(offers.Count > 0 ? offers.Min(o => o.Price) : 0).U16((ushort)offers.Count).I32(0).I32(0);
        }
        return w;
    }

    /// <summary>The item's offers, cheapest first (mine = the viewer's), then one entry per day, oldest first: volume-weighted average price and volume.</summary>
    public static PacketWriter MarketItem(World world, Character viewer, ushort item, long now)
    {
        var offers = world.Offers.Where(o => o.Item == item).OrderBy(o => o.Price).ToList();
        var w = new PacketWriter(ServerOp.MarketItem).U16(item).U16((ushort)offers.Count);
        foreach (var o in offers) w.I32(o.Id).Str(o.Seller.Name).U16((ushort)o.Count).I32(o.Price).U8((byte)(o.Seller == viewer ? 1 : 0));
        w.U8(Rules.MarketHistoryDays);
        for (int day = Rules.MarketHistoryDays - 1; day >= 0; day--)
        {
            var sales = world.Sales.Where(s => s.Item == item && (now - s.At) / DayMs == day).ToList();
            int volume = sales.Sum(s => s.Count);
            w.I32(volume == 0 ? 0 : (int)(sales.Sum(s => (long)s.Price * s.Count) / volume)).I32(volume).I32(0);
        }
        return w;
    }

    public static PacketWriter MarketMine(World world, Character c)
    {
        var mine = world.Offers.Where(o => o.Seller == c).ToList();
        var w = new PacketWriter(ServerOp.MarketMine).U16((ushort)mine.Count);
        foreach (var o in mine) w.I32(o.Id).U16(o.Item).U16((ushort)o.Count).I32(o.Price);
        return w;
    }

    private const long DayMs = 24L * 60 * 60 * 1000;
}
