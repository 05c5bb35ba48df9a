/*
 * A plain stand-in of the game server, for running and testing the client: the item requests
 * (E1–E13). Items live in the character's equipment, backpack pages, quiver and house chest
 * (Accounts.cs) and in the world's ground piles (World.cs), each slot an (item id, count) pair of
 * Shared's GameData. A bag in the backpack owns a page of Backpack (Character.BagLinks, sent with
 * Inventory); a bag anywhere else carries its contents as a Bag, which becomes pages again when
 * the bag comes back into the backpack. Slot refs are the client's: backpack 0.., equipment
 * 2000+EquipSlot, quiver 2100+, house chest 3000+ and the opened bag view 4000+.
 *
 * Sub-actions of ClientOp.Inventory follow InventoryAction: use a backpack item (eat, drink, put
 * on, read; a rune goes at the target), take off, use a worn tool (a torch lights), move between
 * slots (stacks split and merge; equipment slots take what GameData says fits), throw onto the
 * map, pick up or move a ground item, and quick move between backpack and chest. ClientOp.PickUp
 * takes from a pile (255: all), ClientOp.OpenBag opens a bag lying on the ground or in the chest
 * in the bag view (nested bags, 3 = up, 4 = close). Ground piles and the chest need the player
 * next to them.
 */
using Zenratro.Shared;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

/// <summary>The contents of a bag outside the backpack: its slots and, by slot, the bags inside it.</summary>
public sealed class Bag
{
    public (ushort Id, ushort Count)[] Slots { get; } = new (ushort, ushort)[Rules.BackpackSize];
    public Dictionary<int, Bag> Inner { get; } = new();
}

public sealed partial class World
{
    /// <summary>Contents of the bags lying on the ground, by tile and place in the tile's pile.</summary>
    public Dictionary<(int X, int Y, int Index), Bag> GroundBags { get; } = new();

    /// <summary>Contents of the bags in each character's house chest, by chest slot.</summary>
    public Dictionary<(Character Owner, int Slot), Bag> ChestBags { get; } = new();

    /// <summary>Takes n of the item at a pile's index; a bag taken whole brings its contents.</summary>
    public ((ushort Id, ushort Count) Item, Bag? Bag) TakeGround(int x, int y, int index, int n)
    {
        var pile = GroundItems[(x, y)];
        var (id, count) = pile[index];
        if (n < count)
        {
            pile[index] = (id, (ushort)(count - n));
            return ((id, (ushort)n), null);
        }
        pile.RemoveAt(index);
        if (pile.Count == 0 && pile is not CorpsePile) GroundItems.Remove((x, y));   // a corpse stays until it decays
        GroundBags.Remove((x, y, index), out var bag);
        foreach (var k in GroundBags.Keys.Where(k => k.X == x && k.Y == y && k.Index > index).OrderBy(k => k.Index).ToList())
        {
            GroundBags[(x, y, k.Index - 1)] = GroundBags[k];
            GroundBags.Remove(k);
        }
        return ((id, count), bag);
    }

    /// <summary>Lays items on a tile: onto a stack of the same kind while it holds them, else on top.</summary>
    public void PutGround(int x, int y, ushort id, int n, Bag? bag)
    {
        var def = GameData.Default.Item(id);
        if (def is { Stackable: true } && GroundItems.TryGetValue((x, y), out var pile)
            && pile.FindIndex(s => s.Id == id && s.Count + n <= def.MaxStack) is var i and >= 0)
        {
            pile[i] = (id, (ushort)(pile[i].Count + n));
            return;
        }
        DropItem(x, y, id, (ushort)n);
        if (bag is not null) GroundBags[(x, y, GroundItems[(x, y)].Count - 1)] = bag;
    }

    /// <summary>Tells everyone who sees the tile what lies on it now.</summary>
    public void TellGround(int x, int y)
    {
        var items = GroundItems.GetValueOrDefault((x, y)) ?? [];
        foreach (var s in Sessions)
            if (s.Me is { } p && InView(p.X, p.Y, x, y)) s.Send(Packets.GroundItems(x, y, items));
    }
}

public static partial class Packets
{
    /// <summary>The opened bag: its item id, how deep it lies in the opened bag, its slots; or closed.</summary>
    public static PacketWriter BagView(ushort bagId, int depth, Bag? bag)
    {
        var w = new PacketWriter(ServerOp.BagView, 96).U8((byte)(bag is null ? 0 : 1));
        if (bag is null) return w;
        w.U16(bagId).U8((byte)depth).U16((ushort)bag.Slots.Length);
        foreach (var (id, count) in bag.Slots) w.U16(id).U16(count);
        return w;
    }
}

internal sealed partial class Session
{
    /// <summary>The house chest's slots, as many as the client's chest window shows.</summary>
    private const int ChestSlots = 200;
    /// <summary>BagLinks entry of a page taken out during a request; dropped by Settle.</summary>
    private const int DeadPage = -2;

    /// <summary>A slot an item ref names: what lies there, the bag contents travelling with it, what it takes.</summary>
    private sealed class Place
    {
        public required Func<(ushort Id, ushort Count)> Get { get; init; }
        public required Action<(ushort Id, ushort Count)> Set { get; init; }
        /// <summary>Takes out the contents of the bag lying here (null when it is no bag).</summary>
        public Func<Bag?> TakeBag { get; init; } = () => null;
        public Action<Bag> PutBag { get; init; } = _ => { };
        /// <summary>Why an item can't be put here, or null.</summary>
        public Func<ItemDef, string?> Refuses { get; init; } = _ => null;
        /// <summary>Why the item lying here can't leave, or null.</summary>
        public Func<string?> Keeps { get; init; } = () => null;
    }

    /// <summary>The bag opened in the bag view: in the chest (Depot) or on a tile, and the bags opened inside it.</summary>
    private sealed class View
    {
        public ContainerSource Source;
        public int X, Y, Index;
        public required Bag Root;
        public List<int> Path { get; } = new();
    }

    private View? _view;

    private static ItemDef? Def(ushort id) => id == 0 ? null : GameData.Default.Item(id);

    /// <summary>A container with contents of its own (a quiver's arrows live in Character.Quiver).</summary>
    private static bool IsBag(ushort id) => Def(id) is { Container: true } d && d.Tool != "quiver";

    private bool Near(int x, int y) => Math.Max(Math.Abs(x - _me!.X), Math.Abs(y - _me.Y)) <= 1;

    private bool NearChest()
    {
        for (int y = _me!.Y - 1; y <= _me.Y + 1; y++)
            for (int x = _me.X - 1; x <= _me.X + 1; x++)
                if (World.Map.InBounds(x, y) && World.Defs.Object(World.Map.ObjectAt(x, y))?.Name == "house_chest") return true;
        return false;
    }

    // ===== requests =====

    private void OnInventory(ref PacketReader r)
    {
        var action = (InventoryAction)r.U8();
        if (_me is null || _character is null) return;
        Settle();
        switch (action)
        {
            case InventoryAction.UseBackpack: Use(r.U16()); break;
            case InventoryAction.Unequip: Unequip(r.U16()); break;
            case InventoryAction.UseEquipped: UseEquipped(r.U16()); break;
            case InventoryAction.QuickMove: QuickMove(r.U16()); break;
            case InventoryAction.Move:
                int from = r.U16(), to = r.U16();
                Move(from, to, r.Remaining >= 2 ? r.U16() : 0);
                break;
            case InventoryAction.Throw:
                int slot = r.U16(), tx = r.U16(), ty = r.U16();
                Throw(slot, tx, ty, r.U16());
                break;
            case InventoryAction.PickTo:
                int px = r.U16(), py = r.U16(), pi = r.U8(), pto = r.U16();
                PickTo(px, py, pi, pto, r.U16());
                break;
            case InventoryAction.MoveGround:
                int sx = r.U16(), sy = r.U16(), si = r.U8(), dx = r.U16(), dy = r.U16();
                MoveGround(sx, sy, si, dx, dy, r.U16());
                break;
        }
    }

    /// <summary>E7: takes one item of a pile or corpse into the backpack, or all that fit (index 255).</summary>
    private void OnPickUp(ref PacketReader r)
    {
        int x = r.U16(), y = r.U16(), index = r.U8();
        if (_me is null || _character is null) return;
        Settle();
        if (!World.GroundItems.TryGetValue((x, y), out var pile)) { World.TellGround(x, y); return; }
        if (!Near(x, y)) { SystemLine("Podejdź bliżej."); return; }
        if (index != 255) { PickTo(x, y, index, ushort.MaxValue, 0); return; }
        // What fits is taken, in pile order; the rest stays.
        bool full = false;
        for (int i = 0; i < pile.Count;)
        {
            if (FitSlot(pile[i].Id, pile[i].Count, -1) is var slot and >= 0) Pick(x, y, i, pile[i].Count, slot);
            else (full, i) = (true, i + 1);
        }
        if (full) SystemLine("Plecak jest pełny.");
        Done(ground: (x, y));
    }

    /// <summary>E9: opens a bag on the ground, in the chest or inside the opened bag; 3 goes up, 4 closes.</summary>
    private void OnOpenBag(ref PacketReader r)
    {
        var source = (ContainerSource)r.U8();
        if (_me is null || _character is null) return;
        Settle();
        switch ((byte)source)
        {
            case 3:
                if (ViewBag(out _) is not null && _view!.Path.Count > 0) _view.Path.RemoveAt(_view.Path.Count - 1);
                SendView();
                return;
            case 4:
                _view = null;
                return;
        }
        if (source == ContainerSource.Depot)
        {
            int i = r.U16();
            if (!NearChest()) { SystemLine("Podejdź do skrzyni domowej."); return; }
            if (i >= _character.Storage.Count || !IsBag(_character.Storage[i].Id)) return;
            if (!World.ChestBags.TryGetValue((_character, i), out var bag)) World.ChestBags[(_character, i)] = bag = new Bag();
            _view = new View { Source = source, Index = i, Root = bag };
        }
        else if (source == ContainerSource.ViewedContainer)
        {
            int i = r.U16();
            if (ViewBag(out _) is not { } bag || i >= bag.Slots.Length || !IsBag(bag.Slots[i].Id)) return;
            if (!bag.Inner.ContainsKey(i)) bag.Inner[i] = new Bag();
            _view!.Path.Add(i);
        }
        else
        {
            int x = r.U16(), y = r.U16(), i = r.U8();
            if (!World.GroundItems.TryGetValue((x, y), out var pile) || i >= pile.Count) { World.TellGround(x, y); return; }
            if (!Near(x, y)) { SystemLine("Podejdź bliżej."); return; }
            if (!IsBag(pile[i].Id)) { SystemLine("To nie jest pojemnik."); return; }
            if (!World.GroundBags.TryGetValue((x, y, i), out var bag)) World.GroundBags[(x, y, i)] = bag = new Bag();
            _view = new View { Source = ContainerSource.Ground, X = x, Y = y, Index = i, Root = bag };
        }
        SendView();
    }

    // ===== E2: use, put on, take off =====

    /// <summary>A backpack item: read, eat, drink or put on (GameData's slot decides where).</summary>
    private void Use(int slot)
    {
        var c = _character!;
        if (slot >= c.Backpack.Length || Def(c.Backpack[slot].Id) is not { } def) return;
        if (def.Book || def.Text is not null) { Send(Packets.ShowText(def.Name, def.Text ?? "")); return; }
        if (def.Heal > 0) { Eat(slot, def); return; }
        if (def.InstantHp > 0 || def.InstantMana > 0)
        {
            Consume(slot);
            HuntSupply(def.Id, 1);
            c.Hp = Math.Min(Rules.MaxHp(c.Level, c.Vocation), c.Hp + def.InstantHp);
            if (def.InstantHp > 0) HuntHealing(def.InstantHp);
            c.Mana = Math.Min(Rules.MaxMana(c.Level, c.Vocation), c.Mana + def.InstantMana);
            SystemLine($"Wypijasz: {def.Name}.");
            Send(Packets.PlayerStats(c));
            Done();
            return;
        }
        if (def.Rune is not null)
        {
            // Without a tile it goes at the target, as a ranged spell said without one (Cast).
            if ((World.Creatures.GetValueOrDefault(_targetId) is { } t ? UseAt(slot, t.X, t.Y) : "Najpierw wybierz cel.") is { } refusal) SystemLine(refusal);
            return;
        }
        if (IsBag(def.Id)) return;   // the client opens its window
        if (def.Slot is not { } to) { SystemLine($"{def.Name}: tego nie da się użyć."); return; }
        // A tool goes into a free tool slot, else in place of the first one.
        if (to == EquipSlot.Tool1 && c.Equipment[(int)EquipSlot.Tool1].Id != 0 && c.Equipment[(int)EquipSlot.Tool2].Id == 0) to = EquipSlot.Tool2;
        Move(slot, Rules.EquipRef + (int)to, 0);
    }

    /// <summary>Food: one piece, its Heal in life and mana, HealSec more of Fed up to Rules.MaxFoodSeconds.</summary>
    private void Eat(int slot, ItemDef def)
    {
        var c = _character!;
        long now = Environment.TickCount64;
        int fed = c.Conditions.FindIndex(x => x.Type == ConditionType.Fed && x.EndsAt > now);
        long left = fed < 0 ? 0 : c.Conditions[fed].EndsAt - now;
        if (left + def.HealSec * 1000L > Rules.MaxFoodSeconds * 1000L) { SystemLine("Jesteś najedzony."); return; }
        c.Conditions.RemoveAll(x => x.Type == ConditionType.Fed);
        c.Conditions.Add((ConditionType.Fed, now + left + def.HealSec * 1000L));
        Consume(slot);
        c.Hp = Math.Min(Rules.MaxHp(c.Level, c.Vocation), c.Hp + def.Heal);
        c.Mana = Math.Min(Rules.MaxMana(c.Level, c.Vocation), c.Mana + def.Heal);
        SystemLine($"Zjadasz: {def.Name}.");
        Send(Packets.PlayerStats(c));
        Send(Packets.Conditions(c, now));
        Done();
    }

    private void Consume(int slot)
    {
        var (id, count) = _character!.Backpack[slot];
        _character.Backpack[slot] = count > 1 ? (id, (ushort)(count - 1)) : default;
    }

    /// <summary>Takes a worn item off into the backpack (onto its own kind first, else the first free slot).</summary>
    private void Unequip(int slot)
    {
        var c = _character!;
        if (slot >= Rules.EquipSlotCount || c.Equipment[slot].Id == 0) return;
        int to = FitSlot(c.Equipment[slot].Id, c.Equipment[slot].Count, -1);
        if (to < 0) { SystemLine("Plecak jest pełny."); return; }
        Move(Rules.EquipRef + slot, to, 0);
    }

    /// <summary>A worn tool: a light (torch) is lit or put out (the Light condition of GameData); other tools work on the map.</summary>
    private void UseEquipped(int slot)
    {
        var c = _character!;
        if (slot >= Rules.EquipSlotCount || Def(c.Equipment[slot].Id) is not { } def) return;
        if (def.Light <= 0) { SystemLine($"{def.Name}: kliknij na mapie miejsce, gdzie chcesz tego użyć."); return; }
        long now = Environment.TickCount64;
        if (c.Conditions.RemoveAll(x => x.Type == ConditionType.Light && x.EndsAt > now) > 0) SystemLine($"Gasisz: {def.Name}.");
        else
        {
            c.Conditions.Add((ConditionType.Light, now + GameData.Default.Conditions[ConditionType.Light].DurationSec * 1000L));
            SystemLine($"Zapalasz: {def.Name}.");
        }
        Send(Packets.Conditions(c, now));
    }

    // ===== E3, E6, E10, E11: moving between slots =====

    /// <summary>
    /// Moves count of an item (0 = all) between two slot refs: onto an empty slot (a part splits
    /// the stack), onto its own kind (merges up to MaxStack), or swaps with another whole item.
    /// </summary>
    private void Move(int from, int to, int count)
    {
        if (from == to || At(from) is not { } a || At(to) is not { } b) return;
        var x = a.Get();
        var y = b.Get();
        if (Def(x.Id) is not { } dx) return;
        int n = count <= 0 || count > x.Count ? x.Count : count;
        if (n == x.Count && a.Keeps() is { } keep) { SystemLine(keep); return; }
        if (b.Refuses(dx) is { } no) { SystemLine(no); return; }
        if (IntoItself(from, to)) { SystemLine("Torby nie włożysz do niej samej."); return; }
        if (y.Id == 0)
        {
            var bag = n == x.Count ? a.TakeBag() : null;
            a.Set(n == x.Count ? default : (x.Id, (ushort)(x.Count - n)));
            b.Set((x.Id, (ushort)n));
            if (bag is not null) b.PutBag(bag);
        }
        else if (y.Id == x.Id && dx.Stackable)
        {
            int m = Math.Min(n, dx.MaxStack - y.Count);
            if (m <= 0) { SystemLine("Tu już się nie zmieści."); return; }
            a.Set(m == x.Count ? default : (x.Id, (ushort)(x.Count - m)));
            b.Set((y.Id, (ushort)(y.Count + m)));
        }
        else
        {
            if (n < x.Count) { SystemLine("Tu leży już coś innego."); return; }
            if ((b.Keeps() ?? a.Refuses(Def(y.Id)!)) is { } no2) { SystemLine(no2); return; }
            if (IntoItself(to, from)) { SystemLine("Torby nie włożysz do niej samej."); return; }
            var bagA = a.TakeBag();
            var bagB = b.TakeBag();
            a.Set(y);
            b.Set(x);
            if (bagB is not null) a.PutBag(bagB);
            if (bagA is not null) b.PutBag(bagA);
        }
        Done(from, to);
    }

    /// <summary>Whether the bag at one ref would end up inside itself at the other.</summary>
    private bool IntoItself(int bagRef, int to)
    {
        var c = _character!;
        if (bagRef < c.Backpack.Length && to < c.Backpack.Length && c.BagLinks.IndexOf(bagRef) + 1 is var page and > 0)
            for (int p = to / Rules.BackpackSize; p > 0; p = c.BagLinks[p - 1] / Rules.BackpackSize)
                if (p == page) return true;
        // The chest slot of the bag opened in the view, and the view itself.
        return _view is { Source: ContainerSource.Depot } v && bagRef == Rules.StorageRef + v.Index && to >= Rules.BagViewRef;
    }

    /// <summary>E11: a whole stack from the backpack into the chest, or from the chest into the backpack.</summary>
    private void QuickMove(int slotRef)
    {
        var c = _character!;
        if (!NearChest()) { SystemLine("Podejdź do skrzyni domowej."); return; }
        if (slotRef < c.Backpack.Length && c.Backpack[slotRef].Id != 0)
        {
            var (id, count) = c.Backpack[slotRef];
            int i = c.Storage.FindIndex(s => s.Id == id && Def(id)!.Stackable && s.Count + count <= Def(id)!.MaxStack);
            if (i < 0) i = c.Storage.FindIndex(s => s.Id == 0);
            if (i < 0) i = c.Storage.Count < ChestSlots ? c.Storage.Count : -1;
            if (i < 0) { SystemLine("Skrzynia jest pełna."); return; }
            Move(slotRef, Rules.StorageRef + i, 0);
        }
        else if (slotRef >= Rules.StorageRef && slotRef - Rules.StorageRef < c.Storage.Count && c.Storage[slotRef - Rules.StorageRef] is { Id: > 0 } item)
        {
            int to = FitSlot(item.Id, item.Count, -1);
            if (to < 0) { SystemLine("Plecak jest pełny."); return; }
            Move(slotRef, to, 0);
        }
    }

    /// <summary>The slot a ref names, or null (with the reason when the player can't reach it).</summary>
    private Place? At(int r)
    {
        var c = _character!;
        if (r >= 0 && r < c.Backpack.Length)
            return new Place
            {
                Get = () => c.Backpack[r],
                Set = v => c.Backpack[r] = v,
                TakeBag = () => IsBag(c.Backpack[r].Id) ? TakePage(r) : null,
                PutBag = bag => AddPage(r, bag),
            };
        if (r >= Rules.EquipRef && r < Rules.EquipRef + Rules.EquipSlotCount)
        {
            int s = r - Rules.EquipRef;
            return new Place
            {
                Get = () => c.Equipment[s],
                Set = v => c.Equipment[s] = v,
                Refuses = d => Fits(s, d),
                Keeps = () => s == (int)EquipSlot.Backpack ? "Nie możesz zdjąć plecaka, który nosisz."
                    : Def(c.Equipment[s].Id)?.Tool == "quiver" && c.Quiver.Any(q => q.Id != 0) ? "Najpierw opróżnij kołczan." : null,
            };
        }
        if (r >= Rules.QuiverRef && r < Rules.QuiverRef + Rules.QuiverSize)
            return new Place
            {
                Get = () => c.Quiver[r - Rules.QuiverRef],
                Set = v => c.Quiver[r - Rules.QuiverRef] = v,
                Refuses = d => !QuiverWorn() ? "Załóż najpierw kołczan."
                    : d.Slot != EquipSlot.Ammo ? "Do kołczanu wkłada się tylko strzały i bełty." : null,
            };
        if (r >= Rules.StorageRef && r < Rules.StorageRef + ChestSlots)
        {
            if (!NearChest()) { SystemLine("Podejdź do skrzyni domowej."); return null; }
            int i = r - Rules.StorageRef;
            return new Place
            {
                Get = () => i < c.Storage.Count ? c.Storage[i] : default,
                Set = v =>
                {
                    while (c.Storage.Count <= i) c.Storage.Add(default);
                    c.Storage[i] = v;
                },
                TakeBag = () => World.ChestBags.Remove((c, i), out var bag) ? bag : null,
                PutBag = bag => World.ChestBags[(c, i)] = bag,
            };
        }
        if (r < Rules.BagViewRef || r >= Rules.BagViewRef + Rules.BackpackSize) return null;
        if (ViewBag(out string? far) is not { } view)
        {
            if (far is not null) SystemLine(far);
            return null;
        }
        int at = r - Rules.BagViewRef;
        return new Place
        {
            Get = () => view.Slots[at],
            Set = v => view.Slots[at] = v,
            TakeBag = () => view.Inner.Remove(at, out var bag) ? bag : null,
            PutBag = bag => view.Inner[at] = bag,
        };
    }

    /// <summary>Why an item can't go into an equipment slot: its GameData slot, level and vocations.</summary>
    private string? Fits(int slot, ItemDef d)
    {
        var c = _character!;
        if (slot == (int)EquipSlot.Backpack) return "Tu nosisz swój plecak.";
        bool fits = slot is (int)EquipSlot.Tool1 or (int)EquipSlot.Tool2 ? d.Tool is not null : d.Slot == (EquipSlot)slot;
        if (!fits) return $"{d.Name}: to miejsce jest na co innego.";
        if (d.Level > c.Level) return $"{d.Name}: wymaga poziomu {d.Level}.";
        if (d.Vocations.Count > 0 && !d.Vocations.Any(v => Rules.VocationMatches(v, c.Vocation)))
            return $"{d.Name}: tylko {string.Join(", ", d.Vocations.Select(Rules.VocationName))}.";
        if (d.Tool == "quiver" && QuiverWorn()) return "Masz już kołczan.";
        return null;
    }

    private bool QuiverWorn() =>
        new[] { EquipSlot.Tool1, EquipSlot.Tool2 }.Any(s => Def(_character!.Equipment[(int)s].Id)?.Tool == "quiver");

    /// <summary>
    /// The backpack slot where count of the item goes: the preferred one when free or holding its
    /// kind with room, else the first such slot (page by page); -1 when the backpack is full.
    /// </summary>
    private int FitSlot(ushort id, int count, int preferred)
    {
        var pack = _character!.Backpack;
        var def = Def(id);
        bool Fit(int i) => pack[i].Id == 0 || (pack[i].Id == id && def is { Stackable: true } && pack[i].Count + count <= def.MaxStack);
        if (preferred >= 0 && preferred < pack.Length && Fit(preferred)) return preferred;
        if (def is { Stackable: true })
            for (int i = 0; i < pack.Length; i++)
                if (pack[i].Id == id && Fit(i)) return i;
        return Array.FindIndex(pack, s => s.Id == 0);
    }

    // ===== E4, E7, E8: the ground =====

    /// <summary>E4: count of a backpack, equipment or quiver item onto a tile in view.</summary>
    private void Throw(int from, int tx, int ty, int count)
    {
        if (from >= Rules.StorageRef || At(from) is not { } a || a.Get() is not { Id: > 0 } x) return;
        int n = Math.Clamp(count, 1, x.Count);
        if (n == x.Count && a.Keeps() is { } keep) { SystemLine(keep); return; }
        if (!World.InView(_me!.X, _me.Y, tx, ty) || !World.Map.IsWalkable(tx, ty, World.Defs)) { SystemLine("Tam niczego nie położysz."); return; }
        var bag = n == x.Count ? a.TakeBag() : null;
        a.Set(n == x.Count ? default : (x.Id, (ushort)(x.Count - n)));
        World.PutGround(tx, ty, x.Id, n, bag);
        Done(from, ground: (tx, ty));
    }

    /// <summary>E8: count (0 = all) of a pile's item into a backpack slot (0xFFFF or a taken slot: where it fits).</summary>
    private void PickTo(int x, int y, int index, int to, int count)
    {
        if (!World.GroundItems.TryGetValue((x, y), out var pile) || index >= pile.Count) { SystemLine("Nic tu nie leży."); World.TellGround(x, y); return; }
        if (!Near(x, y)) { SystemLine("Podejdź bliżej."); return; }
        var (id, have) = pile[index];
        int n = count <= 0 || count > have ? have : count;
        int slot = FitSlot(id, n, to);
        if (slot < 0) { SystemLine("Plecak jest pełny."); return; }
        Pick(x, y, index, n, slot);
        Done(ground: (x, y));
    }

    private void Pick(int x, int y, int index, int n, int slot)
    {
        var pack = _character!.Backpack;
        if (World.GroundItems.GetValueOrDefault((x, y)) is CorpsePile { Kind: EntityKind.Monster } corpse) HuntLoot(corpse[index].Id, n);
        var (item, bag) = World.TakeGround(x, y, index, n);
        pack[slot] = (item.Id, (ushort)(pack[slot].Count + item.Count));
        if (bag is not null) AddPage(slot, bag);
    }

    /// <summary>E8: count of a pile's item onto another tile in view.</summary>
    private void MoveGround(int sx, int sy, int index, int tx, int ty, int count)
    {
        if (index == 127) { SystemLine("Ciała nie da się przesunąć."); return; }   // the client's whole-corpse index
        if (!World.GroundItems.TryGetValue((sx, sy), out var pile) || index >= pile.Count) { SystemLine("Nic tu nie leży."); World.TellGround(sx, sy); return; }
        if (!Near(sx, sy)) { SystemLine("Podejdź bliżej."); return; }
        if ((sx, sy) == (tx, ty)) return;
        if (!World.InView(_me!.X, _me.Y, tx, ty) || !World.Map.IsWalkable(tx, ty, World.Defs)) { SystemLine("Tam niczego nie położysz."); return; }
        var (item, bag) = World.TakeGround(sx, sy, index, Math.Clamp(count, 1, pile[index].Count));
        World.PutGround(tx, ty, item.Id, item.Count, bag);
        World.TellGround(tx, ty);
        Done(ground: (sx, sy));
    }

    // ===== E5, E9: bag pages and the bag view =====

    /// <summary>Takes the page of the bag at a backpack slot (and the pages inside it) out as contents.</summary>
    private Bag TakePage(int slot)
    {
        var c = _character!;
        var bag = new Bag();
        int page = c.BagLinks.IndexOf(slot) + 1;
        if (page <= 0) return bag;
        int at = page * Rules.BackpackSize;
        Array.Copy(c.Backpack, at, bag.Slots, 0, Rules.BackpackSize);
        Array.Fill(c.Backpack, default, at, Rules.BackpackSize);
        c.BagLinks[page - 1] = DeadPage;
        for (int i = 0; i < Rules.BackpackSize; i++)
            if (c.BagLinks.Contains(at + i)) bag.Inner[i] = TakePage(at + i);
        return bag;
    }

    /// <summary>Gives the bag at a backpack slot a new last page with its contents (and pages for the bags inside).</summary>
    private void AddPage(int slot, Bag bag)
    {
        var c = _character!;
        var pack = c.Backpack;
        int at = pack.Length;
        Array.Resize(ref pack, at + Rules.BackpackSize);
        Array.Copy(bag.Slots, 0, pack, at, Rules.BackpackSize);
        c.Backpack = pack;
        c.BagLinks.Add(slot);
        foreach (var (i, inner) in bag.Inner) AddPage(at + i, inner);
    }

    /// <summary>Every bag in the backpack gets a page, pages of bags gone are dropped, and the rest close up.</summary>
    private void Settle()
    {
        var c = _character!;
        for (int s = 0; s < c.Backpack.Length; s++)
            if (IsBag(c.Backpack[s].Id) && !c.BagLinks.Contains(s)) AddPage(s, new Bag());
        foreach (int link in c.BagLinks.ToList())
            if (link >= 0 && !IsBag(c.Backpack[link].Id)) TakePage(link);
        var keep = Enumerable.Range(0, c.Backpack.Length / Rules.BackpackSize).Where(p => p == 0 || c.BagLinks[p - 1] != DeadPage).ToList();
        if (keep.Count * Rules.BackpackSize == c.Backpack.Length) return;
        var pack = new (ushort Id, ushort Count)[keep.Count * Rules.BackpackSize];
        var links = new List<int>();
        for (int n = 0; n < keep.Count; n++)
        {
            Array.Copy(c.Backpack, keep[n] * Rules.BackpackSize, pack, n * Rules.BackpackSize, Rules.BackpackSize);
            if (n == 0) continue;
            int old = c.BagLinks[keep[n] - 1];
            links.Add(keep.IndexOf(old / Rules.BackpackSize) * Rules.BackpackSize + old % Rules.BackpackSize);
        }
        c.Backpack = pack;
        c.BagLinks.Clear();
        c.BagLinks.AddRange(links);
    }

    /// <summary>
    /// The bag shown in the bag view while its root still lies where it was opened and the player
    /// is next to it; else null (far names why when the player only stands too far).
    /// </summary>
    private Bag? ViewBag(out string? far)
    {
        far = null;
        if (_view is not { } v) return null;
        var c = _character!;
        bool there = v.Source == ContainerSource.Depot
            ? World.ChestBags.GetValueOrDefault((c, v.Index)) == v.Root
            : World.GroundBags.GetValueOrDefault((v.X, v.Y, v.Index)) == v.Root;
        if (!there) return null;
        if (v.Source == ContainerSource.Depot ? !NearChest() : !Near(v.X, v.Y)) { far = "Podejdź bliżej."; return null; }
        var bag = v.Root;
        foreach (int i in v.Path)
            if (Def(bag.Slots[i].Id) is not { Container: true } || !bag.Inner.TryGetValue(i, out bag!)) return null;
        return bag;
    }

    /// <summary>Sends the bag view as it is now: the opened bag, or closed when it is gone.</summary>
    private void SendView()
    {
        if (_view is not { } v) return;
        if (ViewBag(out _) is not { } bag)
        {
            _view = null;
            Send(Packets.BagView(0, 0, null));
            return;
        }
        var parent = v.Root;
        foreach (int i in v.Path.SkipLast(1)) parent = parent.Inner[i];
        ushort id = v.Path.Count > 0 ? parent.Slots[v.Path[^1]].Id
            : v.Source == ContainerSource.Depot ? _character!.Storage[v.Index].Id
            : World.GroundItems[(v.X, v.Y)][v.Index].Id;
        Send(Packets.BagView(id, v.Path.Count, bag));
    }

    /// <summary>After a change: pages settle, the inventory goes out, and what else the refs touched.</summary>
    private void Done(int from = -1, int to = -1, (int X, int Y)? ground = null)
    {
        var c = _character!;
        Settle();
        Send(Packets.Inventory(c));
        bool Touched(int lo, int hi) => from >= lo && from < hi || to >= lo && to < hi;
        if (Touched(Rules.EquipRef, Rules.QuiverRef)) Send(Packets.PlayerStats(c));
        if (Touched(Rules.StorageRef, Rules.StorageRef + ChestSlots)) Send(Packets.Storage(true, c.Storage));
        if (ground is var (gx, gy)) World.TellGround(gx, gy);
        if (_view is not null) SendView();
    }
}
