/*
 * A plain stand-in of the game server, for running and testing the client: crafting stations and
 * the recipe book (F6, F7). Using a station of Rules.CraftStations opens its window with the
 * recipes of its craft skill. The recipes come from Rules.Smelts (a bar from its ores at the
 * smithing stations; the level is the highest mining level of the veins those ores come from), the
 * only recipes the Shared code holds, so the other stations list none. A craft needs the
 * ingredients in the backpack; each try fails at Rules.CraftFailPct (half the ingredients are lost)
 * and trains the skill by Rules.CraftTries; a success is of better quality at
 * Rules.CraftQualityPct / CraftMasterPermille (told in the line: the game data has no quality
 * variants, so the item is the plain one). Smithing stations also upgrade a weapon into the item
 * whose UpgradeFrom names it, by Rules.UpgradeLevel/Materials/Gold/FailPct.
 */
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

/// <summary>A recipe: craft skill index, result and count, required skill level, ingredients per craft.</summary>
public sealed record Recipe(string Key, int Skill, ushort Result, int Count, int Level, List<(ushort Item, int Need)> Ingredients)
{
    public static readonly List<Recipe> All = Rules.Smelts.Select(s => new Recipe(s.Key, Rules.CraftIndex("smithing"),
        Id(s.Value.Output), 1,
        s.Value.Materials.Max(m => Rules.Ores.Values.Where(o => o.Mat == m.Mat).Select(o => o.Mining).DefaultIfEmpty(0).Max()),
        s.Value.Materials.Select(m => (Id(m.Mat), m.Count)).ToList())).ToList();

    private static ushort Id(string key) => GameData.Default.ItemsByKey[key].Id;

    /// <summary>Display names of the stations in Rules.CraftStations.</summary>
    public static readonly Dictionary<string, string> StationNames = new()
    {
        ["anvil"] = "Kowadło", ["orc_anvil"] = "Orkowe kowadło", ["forge_furnace"] = "Piec kuźniczy", ["smithy"] = "Kuźnia",
        ["sewing_table"] = "Stół krawiecki", ["fletching_table"] = "Stół łuczarski", ["cauldron"] = "Kocioł alchemiczny",
        ["alchemy_table"] = "Stół alchemiczny", ["kitchen_stove"] = "Piec kuchenny", ["campfire"] = "Ognisko", ["fireplace"] = "Kominek",
        ["brick_kiln"] = "Piec", ["sawmill"] = "Tartak", ["carpenter_bench"] = "Stół stolarski", ["mason_bench"] = "Ława kamieniarza",
    };

    /// <summary>Where a skill's recipes are made: the names of its stations.</summary>
    public static string Facility(int skill) =>
        "Wyrabia się przy: " + string.Join(", ", Rules.CraftStations.Where(s => Rules.CraftIndex(s.Value) == skill).Select(s => StationNames[s.Key])) + ".";

    /// <summary>The item a smith makes of this one, or null.</summary>
    public static ItemDef? UpgradeOf(ushort item) =>
        GameData.Default.Item(item) is { } def ? GameData.Default.Items.Values.FirstOrDefault(i => i.UpgradeFrom == def.Key) : null;

    /// <summary>Percent of the way to the next level.</summary>
    public static int Percent((int Level, double Tries) s) => (int)Math.Min(99, s.Tries * 100 / Rules.CraftTriesForNext(s.Level));
}

internal sealed partial class Session
{
    /// <summary>The station whose window is open: object key and tile.</summary>
    private (string Key, int X, int Y)? _station;

    private void OpenCraft(string station, int x, int y)
    {
        _station = (station, x, y);
        Send(CraftWindow());
    }

    private PacketWriter CraftWindow()
    {
        int skill = Rules.CraftIndex(Rules.CraftStations[_station!.Value.Key]);
        var c = _character!;
        var upgrades = skill == Rules.CraftIndex("smithing")
            ? Enumerable.Range(0, c.Backpack.Length).Where(i => c.Backpack[i].Id != 0 && Recipe.UpgradeOf(c.Backpack[i].Id) is not null).ToList()
            : [];
        return Packets.CraftWindow(c, skill, Recipe.All.Where(r => r.Skill == skill), upgrades, Recipe.StationNames[_station.Value.Key]);
    }

    private void OnCraft(ref PacketReader r)
    {
        var action = (CraftAction)r.U8();
        if (_me is null || _character is null) return;
        if (action == CraftAction.Book) { Send(Packets.RecipeBook(_character)); return; }
        if (_station is not { } st || Math.Max(Math.Abs(st.X - _me.X), Math.Abs(st.Y - _me.Y)) > 1)
        {
            SystemLine("Podejdź do stanowiska rzemieślniczego.");
            return;
        }
        if (action == CraftAction.Craft)
        {
            string key = r.Str();
            Craft(key, r.U16());
        }
        else if (action == CraftAction.Upgrade) Upgrade(r.U16());
    }

    /// <summary>Up to n tries of the recipe, while the ingredients last.</summary>
    private void Craft(string key, int n)
    {
        var c = _character!;
        int skill = Rules.CraftIndex(Rules.CraftStations[_station!.Value.Key]);
        var recipe = Recipe.All.Find(x => x.Key == key);
        if (recipe is null || recipe.Skill != skill) { SystemLine("Tego nie wyrobisz przy tym stanowisku."); return; }
        ref var s = ref c.Crafts[skill];
        string skillName = Rules.CraftSkillNames[skill];
        if (s.Level < recipe.Level) { SystemLine($"Wymaga: {skillName} {recipe.Level}."); return; }
        var result = GameData.Default.Item(recipe.Result)!;
        bool alchemist = c.Vocation == 4 && Rules.CraftSkills[skill] == "alchemy";
        int made = 0, failed = 0, fine = 0, master = 0;
        for (int i = 0; i < Math.Min(n, Rules.CraftMax); i++)
        {
            if (recipe.Ingredients.Any(g => CountOf(g.Item) < g.Need)) break;
            if (Random.Shared.Next(100) < Rules.CraftFailPct(s.Level, recipe.Level))
            {
                foreach (var (item, need) in recipe.Ingredients) SpendItems(item, (need + 1) / 2);
                failed++;
            }
            else
            {
                foreach (var (item, need) in recipe.Ingredients) SpendItems(item, need);
                if (!Give(result, recipe.Count)) { SystemLine("Nie masz miejsca w plecaku."); break; }
                made++;
                if (Random.Shared.Next(1000) < Rules.CraftMasterPermille(s.Level)) master++;
                else if (Random.Shared.Next(100) < Rules.CraftQualityPct(s.Level, recipe.Level, alchemist)) fine++;
            }
            s.Tries += Rules.CraftTries(s.Level, recipe.Level, alchemist);
            while (s.Level < Rules.CraftMax && s.Tries >= Rules.CraftTriesForNext(s.Level))
            {
                s.Tries -= Rules.CraftTriesForNext(s.Level);
                s.Level++;
                SystemLine($"Twoja umiejętność „{skillName}” wzrasta do poziomu {s.Level}.");
            }
        }
        if (made + failed == 0) { SystemLine("Brakuje składników."); return; }
        if (made > 0)
            SystemLine($"Wyrabiasz: {made * recipe.Count}× {result.Name}" + (fine > 0 ? $", ★ wyborna jakość: {fine}" : "")
                + (master > 0 ? $", ★★ mistrzowska: {master}" : "") + ".");
        if (failed > 0) SystemLine($"Nieudane próby: {failed} – przepada połowa składników.");
        Send(CraftWindow());
    }

    /// <summary>Upgrades the weapon in that backpack slot: materials and gold are spent, and on a failure only they are lost.</summary>
    private void Upgrade(int slot)
    {
        var c = _character!;
        int smithing = Rules.CraftIndex("smithing");
        if (Rules.CraftIndex(Rules.CraftStations[_station!.Value.Key]) != smithing) { SystemLine("Ulepsza się tylko w kuźni."); return; }
        if (slot >= c.Backpack.Length || Recipe.UpgradeOf(c.Backpack[slot].Id) is not { } to) { SystemLine("Tego nie da się ulepszyć."); return; }
        var from = GameData.Default.Item(c.Backpack[slot].Id)!;
        int level = c.Crafts[smithing].Level, step = to.Upgrade;
        if (level < Rules.UpgradeLevel(step)) { SystemLine($"Wymaga: {Rules.CraftSkillNames[smithing]} {Rules.UpgradeLevel(step)}."); return; }
        var materials = Rules.UpgradeMaterials(step).Select(m => (Item: GameData.Default.ItemsByKey[m.Mat], m.Count)).ToList();
        if (materials.Any(m => CountOf(m.Item.Id) < m.Count)) { SystemLine("Brakuje materiałów."); return; }
        long gold = Rules.UpgradeGold(step);
        if (GoldOf() + c.Bank < gold) { SystemLine($"Potrzebujesz {gold} zł (w plecaku albo w banku)."); return; }
        foreach (var (item, count) in materials) SpendItems(item.Id, count);
        SpendGold(gold);
        if (Random.Shared.Next(100) < Rules.UpgradeFailPct(step, level))
            SystemLine($"Ulepszenie się nie udaje – {from.Name} zostaje, materiały przepadają.");
        else
        {
            c.Backpack[slot] = (to.Id, 1);
            Send(Packets.Inventory(c));
            SystemLine($"Ulepszasz: {from.Name} → {to.Name}.");
        }
        Send(CraftWindow());
    }
}

public static partial class Packets
{
    /// <summary>The station's skill with its level and progress, its recipes, the weapons it can upgrade (backpack slots), its name.</summary>
    public static PacketWriter CraftWindow(Character c, int skill, IEnumerable<Recipe> recipes, List<int> upgrades, string station)
    {
        var s = c.Crafts[skill];
        bool alchemist = c.Vocation == 4 && Rules.CraftSkills[skill] == "alchemy";
        var list = recipes.ToList();
        var w = new PacketWriter(ServerOp.CraftWindow, 256).U8((byte)skill).U16((ushort)s.Level).U8((byte)Recipe.Percent(s)).U8((byte)list.Count);
        foreach (var r in list)
        {
            w.Str(r.Key).U16(r.Result).U16((ushort)r.Count).U16((ushort)r.Level)
                .U8((byte)Rules.CraftFailPct(s.Level, r.Level)).U8((byte)Rules.CraftQualityPct(s.Level, r.Level, alchemist))
                .U8((byte)r.Ingredients.Count);
            foreach (var (item, need) in r.Ingredients) w.U16(item).U16((ushort)need);
        }
        w.U8((byte)upgrades.Count);
        foreach (int slot in upgrades)
        {
            var to = Recipe.UpgradeOf(c.Backpack[slot].Id)!;
            var materials = Rules.UpgradeMaterials(to.Upgrade);
            w.U16((ushort)slot).U16(c.Backpack[slot].Id).U16(to.Id).U16((ushort)Rules.UpgradeLevel(to.Upgrade))
                .U8((byte)Rules.UpgradeFailPct(to.Upgrade, s.Level)).I32(Rules.UpgradeGold(to.Upgrade)).U8((byte)materials.Length);
            foreach (var (mat, count) in materials) w.U16(GameData.Default.ItemsByKey[mat].Id).U16((ushort)count);
        }
        return w.Str(station);
    }

    /// <summary>Level and progress per craft skill, then every recipe (all known) with where it is made.</summary>
    public static PacketWriter RecipeBook(Character c)
    {
        var w = new PacketWriter(ServerOp.RecipeBook, 256);
        foreach (var s in c.Crafts) w.U16((ushort)s.Level).U8((byte)Recipe.Percent(s));
        w.U16((ushort)Recipe.All.Count);
        foreach (var r in Recipe.All)
        {
            bool alchemist = c.Vocation == 4 && Rules.CraftSkills[r.Skill] == "alchemy";
            w.Str(r.Key).U8((byte)r.Skill).U8(1).U16(r.Result).U16((ushort)r.Count).U16((ushort)r.Level)
                .U8((byte)Rules.CraftQualityPct(c.Crafts[r.Skill].Level, r.Level, alchemist)).Str(Recipe.Facility(r.Skill))
                .U8((byte)r.Ingredients.Count);
            foreach (var (item, need) in r.Ingredients) w.U16(item).U16((ushort)need);
        }
        return w;
    }
}
