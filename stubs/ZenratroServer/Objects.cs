/*
 * A plain stand-in of the game server, for running and testing the client: using a map tile (B7–B9).
 * The object on the tile, named by TileDefs, decides: doors open, levers switch and move the
 * nearest gate, braziers are lit and put out, links (World.Teleports) move the player, the bed
 * logs the player out, the notice board and signposts show their text (a signpost also reveals
 * its area on the minimap), the house chest opens the character's storage, ore veins and trees
 * yield by Rules into the backpack until spent, and water (with a rod) is fished. Anything else
 * gets a System line.
 */
using Zenratro.Shared;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Server;

internal sealed partial class Session
{
    /// <summary>Objects that turn into another when used (both ways where both are listed).</summary>
    private static readonly Dictionary<string, string> Switches = new()
    {
        ["locked_door"] = "open_door", ["lever_off"] = "lever_on", ["lever_on"] = "lever_off",
        ["brazier_unlit"] = "brazier_lit", ["brazier_lit"] = "brazier_unlit",
    };

    private static readonly Dictionary<string, string> Gates = new() { ["gate_closed"] = "gate_open", ["gate_open"] = "gate_closed" };

    /// <summary>How far a lever reaches for its gate.</summary>
    private const int LeverRange = 8;

    private void OnUseTile(ref PacketReader r)
    {
        int x = r.U16(), y = r.U16();
        if (_me is null || _character is null || !World.Map.InBounds(x, y)) return;
        var defs = World.Defs;
        string? obj = defs.Object(World.Map.ObjectAt(x, y))?.Name;
        int distance = Math.Max(Math.Abs(x - _me.X), Math.Abs(y - _me.Y));
        if (obj is null && defs.Ground.GetValueOrDefault(World.Map.GroundAt(x, y))?.Name == "water")
        {
            Fish(distance);
            return;
        }
        if (obj is null) return;
        if (distance > 1) { SystemLine("Podejdź bliżej."); return; }
        if (World.Teleports.TryGetValue((x, y), out var to)) { Teleport(to.X, to.Y); return; }
        if (Switches.TryGetValue(obj, out string? next))
        {
            World.SetObject(x, y, defs.ObjectId(next));
            if (obj.StartsWith("lever")) SwitchGate(x, y);
            return;
        }
        if (Rules.Ores.ContainsKey(obj) || obj == "depleted_ore") { Mine(x, y, obj); return; }
        switch (obj)
        {
            case var f when UseFeature(x, y, f): break;
            case "tree" or "pine": Chop(x, y, obj); break;
            case "plot_sign" or "plot_stake": UsePlot(x, y); break;
            case "beehive": UseHive(x, y); break;
            case "gate_closed" or "gate_open": SystemLine("Krata nie drgnie – porusza nią dźwignia."); break;
            case "bed":
                Send(Packets.Logout($"{_character.Name} kładzie się spać. Do zobaczenia!"));
                Close();
                break;
            case "notice_board": Send(Packets.ShowText("Tablica ogłoszeń", Notices())); break;
            case "signpost" or "street_sign":
                var area = World.Map.AreaAt(x, y);
                if (area is not null) Send(Packets.MapReveal(area.X, area.Y, area.W, area.H));
                Send(Packets.ShowText("Drogowskaz", area is null ? $"Jesteś na ({x}, {y})." : $"{area.Name}: od ({area.X}, {area.Y}) do ({area.X + area.W - 1}, {area.Y + area.H - 1}). Okolica jest już na twojej mapie."));
                break;
            case "house_chest": Send(Packets.Storage(true, _character.Storage)); break;
            default: SystemLine("Tego na razie nie da się tu użyć."); break;
        }
    }

    /// <summary>The nearest gate within LeverRange of the lever opens or closes (not on someone).</summary>
    private void SwitchGate(int lx, int ly)
    {
        var map = World.Map;
        (int X, int Y)? gate = null;
        for (int y = Math.Max(0, ly - LeverRange); y <= Math.Min(map.Height - 1, ly + LeverRange); y++)
            for (int x = Math.Max(0, lx - LeverRange); x <= Math.Min(map.Width - 1, lx + LeverRange); x++)
                if (World.Defs.Object(map.ObjectAt(x, y)) is { } d && Gates.ContainsKey(d.Name)
                    && (gate is not { } g || Math.Max(Math.Abs(x - lx), Math.Abs(y - ly)) < Math.Max(Math.Abs(g.X - lx), Math.Abs(g.Y - ly))))
                    gate = (x, y);
        if (gate is not { } at) return;
        if (World.CreatureAt(at.X, at.Y) is not null) { SystemLine("Coś blokuje kratę."); return; }
        World.SetObject(at.X, at.Y, World.Defs.ObjectId(Gates[World.Defs.Object(map.ObjectAt(at.X, at.Y))!.Name]));
    }

    /// <summary>The board: who is in the world, the time of day and the weather.</summary>
    private string Notices()
    {
        var (night, toChange) = World.DayPhase();
        var names = World.Creatures.Values.Where(c => c.Character is not null).Select(c => c.Name).ToList();
        return $"W grze ({names.Count}): {string.Join(", ", names)}.\n"
            + $"{(night ? "Noc" : "Dzień")} – do {(night ? "świtu" : "zmroku")} {toChange / 60} min.\n"
            + "Pogoda: " + World.Weather switch
            {
                Weather.Rain => "deszcz", Weather.Storm => "burza", Weather.Fog => "mgła",
                Weather.Heat => "upał", Weather.Sandstorm => "burza piaskowa", _ => "pogodnie",
            } + ".";
    }

    // ===== gathering (B8, B9) =====

    private bool Carries(Func<ItemDef, bool> what) =>
        _character!.Equipment.Concat(_character.Backpack).Any(s => s.Id != 0 && GameData.Default.Item(s.Id) is { } d && what(d));

    /// <summary>
    /// One hit at an ore vein: needs a pickaxe and the vein's level of the "mining" craft skill;
    /// yields OreMinPerHit..min(OreMaxPerHit, the vein's Max) of its material; after
    /// Rules.OreVeinUses hits the vein is spent and comes back after Rules.OreRespawnMs.
    /// </summary>
    private void Mine(int x, int y, string obj)
    {
        if (obj == "depleted_ore") { SystemLine("To złoże jest wyczerpane."); return; }
        if (!Carries(d => d.Tool == "pickaxe")) { SystemLine("Potrzebujesz kilofa."); return; }
        var (mat, mining, _, max) = Rules.Ores[obj];
        if (mining > _character!.Crafts[Rules.CraftIndex("mining")].Level) { SystemLine($"To złoże wymaga poziomu górnictwa {mining}."); return; }
        var item = GameData.Default.ItemsByKey[mat];
        int n = Random.Shared.Next(Rules.OreMinPerHit, Math.Min(Rules.OreMaxPerHit, max) + 1);
        if (n > 0 && !Give(item, n)) { SystemLine("Nie masz miejsca w plecaku."); return; }
        SystemLine(n > 0 ? $"Wydobywasz: {item.Describe(n)}." : "Tym razem nic nie odpadło.");
        if (n > 0) CountGathered(item, n);
        int uses = World.Uses[(x, y)] = World.Uses.GetValueOrDefault((x, y)) + 1;
        if (uses < Rules.OreVeinUses) return;
        World.SetObject(x, y, World.Defs.ObjectId("depleted_ore"));
        World.Regrow(x, y, World.Defs.ObjectId(obj), Environment.TickCount64 + Rules.OreRespawnMs);
        SystemLine("Złoże się wyczerpało.");
    }

    /// <summary>
    /// One chop at a tree: needs an axe; a chop is barren at Rules.BarrenTreeChance, else gives
    /// 1..Rules.PlanksMaxPerChop planks; after Rules.TreeMaxChops the tree falls and grows back after
    /// Rules.TreeRegrowMs.
    /// </summary>
    private void Chop(int x, int y, string obj)
    {
        if (!Carries(d => d.WeaponType == "axe")) { SystemLine("Potrzebujesz siekiery."); return; }
        var plank = GameData.Default.ItemsByKey["plank"];
        int n = Random.Shared.NextDouble() < Rules.BarrenTreeChance ? 0 : Random.Shared.Next(1, Rules.PlanksMaxPerChop + 1);
        if (n > 0 && !Give(plank, n)) { SystemLine("Nie masz miejsca w plecaku."); return; }
        SystemLine(n > 0 ? $"Ścinasz: {plank.Describe(n)}." : "Z tego cięcia nic nie będzie.");
        if (n > 0) CountGathered(plank, n);
        int uses = World.Uses[(x, y)] = World.Uses.GetValueOrDefault((x, y)) + 1;
        if (uses < Rules.TreeMaxChops) return;
        World.SetObject(x, y, 0);
        World.Regrow(x, y, World.Defs.ObjectId(obj), Environment.TickCount64 + Rules.TreeRegrowMs);
        SystemLine("Drzewo pada.");
    }

    /// <summary>Fishing needs a rod in a tool slot and water within Rules.FishRange; the game data has no fish.</summary>
    private void Fish(int distance)
    {
        bool rod = new[] { EquipSlot.Tool1, EquipSlot.Tool2 }.Any(s => GameData.Default.Item(_character!.Equipment[(int)s].Id)?.Tool == "rod");
        if (!rod) SystemLine("Potrzebujesz wędki w ręce.");
        else if (distance > Rules.FishRange) SystemLine("Woda jest za daleko, żeby zarzucić wędkę.");
        else SystemLine("Zarzucasz wędkę… nic nie bierze.");
    }

    /// <summary>Puts n of the item into the backpack (stacks first, then empty slots) and sends the inventory; false when it does not fit.</summary>
    private bool Give(ItemDef item, int n)
    {
        var pack = (((ushort Id, ushort Count)[])_character!.Backpack.Clone());
        int per = item.Stackable ? item.MaxStack : 1;
        for (int i = 0; i < pack.Length && n > 0; i++)
            if (pack[i].Id == item.Id && pack[i].Count < per)
            {
                int add = Math.Min(n, per - pack[i].Count);
                pack[i].Count += (ushort)add;
                n -= add;
            }
        for (int i = 0; i < pack.Length && n > 0; i++)
            if (pack[i].Id == 0)
            {
                int add = Math.Min(n, per);
                pack[i] = (item.Id, (ushort)add);
                n -= add;
            }
        if (n > 0) return false;
        _character.Backpack = pack;
        Send(Packets.Inventory(_character));
        return true;
    }
}
