/*
 * A plain stand-in of the game server, for running and testing the client: one ready account, so
 * the late features can be tried without playing for weeks. weteran@example.com (password
 * Haslo123!) holds the character Weteran: a promoted knight of level 130 (its talent points), with
 * Budownictwo 20 and the materials of every stage of the map's plot, coins for a talent reset, a
 * bank balance, Tavern badges, and Honorowany with Straż Garum and the Strażnicy Lasu (fast travel);
 * fire runes and arrows in the backpack and a worn quiver, for runes (D7) and the quiver (E6).
 */
using Zenratro.Shared.Game;

namespace Zenratro.Server;

public static class Veteran
{
    public const string Email = "weteran@example.com", Password = "Haslo123!", Name = "Weteran";

    public static void AddTo(Accounts accounts)
    {
        accounts.Create(Email, Password, out var account);
        var c = accounts.CreateCharacter(Name, account, null);
        c.Vocation = 1;
        c.Promoted = true;
        c.Level = 130;
        c.Exp = Rules.ExpForLevel(c.Level);
        c.Hp = Rules.MaxHp(c.Level, c.Vocation);
        c.Mana = Rules.MaxMana(c.Level, c.Vocation);
        c.Crafts[Rules.CraftIndex("construction")] = (20, 0);
        var items = GameData.Default.ItemsByKey;
        (string Key, int Count)[] pack =
        [
            ("stone", 20), ("plank", 64), ("brick", 40), ("mortar", 10), ("beam", 8), ("nails", 14), ("glass", 8), ("iron_bar", 2),
            ("beeswax", 4), ("mithril_coin", 6), ("fire_rune", 10), ("arrow", 40),
        ];
        int slot = Array.FindIndex(c.Backpack, s => s.Id == 0);
        foreach (var (key, count) in pack) c.Backpack[slot++] = (items[key].Id, (ushort)count);
        c.Equipment[(int)EquipSlot.Tool2] = (items["quiver"].Id, 1);
        c.Bank = 1000;
        c.Badges = 12;
        c.Reputation["guard"] = 800;
        c.Reputation["corsairs"] = -800;
        c.Reputation["wardens"] = 900;
        c.Reputation["merchants"] = 350;
    }
}
