/*
 * A plain stand-in of the game server, for running and testing the client: accounts and
 * characters, kept in memory only (nothing survives a restart).
 *
 * Two-step rule: an account whose e-mail starts with "2fa" (e.g. 2fa.jan@example.com) asks for a
 * code at every account login. The code is six digits drawn once when the account is created; the
 * stand-in prints it to its console at creation and whenever it asks for it (CodeFor reads it).
 */
using Zenratro.Shared;
using Zenratro.Shared.Game;

namespace Zenratro.Server;

public sealed class Account
{
    public required string Email { get; init; }
    public required string Password { get; init; }
    /// <summary>Null when the account has no two-step verification.</summary>
    public string? Code { get; init; }
    public List<Character> Characters { get; } = new();
}

/// <summary>One character and everything the world sends about it.</summary>
public sealed partial class Character
{
    public required int Id { get; init; }
    public required string Name { get; init; }
    /// <summary>Password of a legacy character (one made without an account); null on an account.</summary>
    public string? Password { get; init; }
    public Account? Account { get; set; }
    public int Level { get; set; } = 1;
    public long Exp { get; set; }
    public int Vocation { get; set; }
    public bool Promoted { get; set; }
    /// <summary>Index into Rules.Outfits.</summary>
    public int Look { get; set; }
    public int[] Colors { get; } = new int[4];
    public int Mount { get; set; }
    public int Hp { get; set; }
    public int Mana { get; set; }
    public int X { get; set; } = -1;
    public int Y { get; set; } = -1;
    public byte Dir { get; set; } = 2;
    public byte FightMode { get; set; }
    /// <summary>Level and percent per SkillType.</summary>
    public (int Level, int Pct)[] Skills { get; } = new (int, int)[Rules.SkillCount];
    public (ushort Id, ushort Count)[] Equipment { get; } = new (ushort, ushort)[Rules.EquipSlotCount];
    public (ushort Id, ushort Count)[] Backpack { get; set; } = new (ushort, ushort)[Rules.BackpackSize];
    public (ushort Id, ushort Count)[] Quiver { get; } = new (ushort, ushort)[Rules.QuiverSize];
    public List<(ConditionType Type, long EndsAt)> Conditions { get; } = new();
    public List<string> Vip { get; } = new();
    public HashSet<string> Outfits { get; } = new();
    /// <summary>Bag windows as the client last reported them (OpenBags); null until it does.</summary>
    public List<(int Link, int Col, int Order)>? SavedBags { get; set; }
    /// <summary>Backpack slot of the bag whose contents are page i+1 of Backpack (Items.cs keeps them).</summary>
    public List<int> BagLinks { get; } = new();
    /// <summary>The house chest (opened with a click on it).</summary>
    public List<(ushort Id, ushort Count)> Storage { get; } = new();
    /// <summary>Kills per monster id, for the bestiary, and the monster ids tracked.</summary>
    public Dictionary<ushort, int> Kills { get; } = new();
    public List<ushort> Tracked { get; } = new();
    /// <summary>Gold kept in the bank (market sales), level and tries per Rules.CraftSkills entry, quests taken (true once handed in).</summary>
    public long Bank { get; set; }
    public (int Level, double Tries)[] Crafts { get; } = new (int, double)[Rules.CraftSkills.Length];
    public Dictionary<string, bool> Quests { get; } = new();
}

public sealed class Accounts
{
    private readonly Dictionary<string, Account> _byEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Character> _byName = new(StringComparer.OrdinalIgnoreCase);
    private int _nextCharacterId = 1;

    public Account? Find(string email) => _byEmail.GetValueOrDefault(email);
    public Character? FindCharacter(string name) => _byName.GetValueOrDefault(name);

    /// <summary>The two-step code of an account, or null (for tests and the console).</summary>
    public string? CodeFor(string email) => Find(email)?.Code;

    /// <summary>Creates an account; returns the reason it can't, or null.</summary>
    public string? Create(string email, string password, out Account? account)
    {
        account = null;
        if (!email.Contains('@')) return "Podaj adres e-mail.";
        if (_byEmail.ContainsKey(email)) return "Konto z tym adresem e-mail już istnieje.";
        if (GameConstants.PasswordProblem(password) is { } problem) return problem;
        account = new Account
        {
            Email = email,
            Password = password,
            Code = email.StartsWith("2fa", StringComparison.OrdinalIgnoreCase) ? Random.Shared.Next(1000000).ToString("D6") : null,
        };
        _byEmail[email] = account;
        if (account.Code is not null) Console.WriteLine($"[2FA] kod dla {email}: {account.Code}");
        return null;
    }

    /// <summary>Why a character name can't be taken, or null.</summary>
    public string? NameProblem(string name)
    {
        name = name.Trim();
        if (name.Length < GameConstants.MinNameLength || name.Length > GameConstants.MaxNameLength)
            return $"Nazwa postaci musi mieć od {GameConstants.MinNameLength} do {GameConstants.MaxNameLength} znaków.";
        if (name.Contains('@')) return "Nazwa postaci nie może zawierać znaku @.";
        if (_byName.ContainsKey(name)) return "Ta nazwa postaci jest już zajęta.";
        return null;
    }

    /// <summary>
    /// A new level-1 character with the starting kit, on an account or (password set) legacy. The kit
    /// holds the gathering tools (a fishing rod and a pickaxe in the tool slots, an axe in the
    /// backpack), so mining, woodcutting and fishing can be tried at once.
    /// </summary>
    public Character CreateCharacter(string name, Account? account, string? password)
    {
        var c = new Character { Id = _nextCharacterId++, Name = name.Trim(), Password = password, Account = account };
        c.Hp = Rules.MaxHp(c.Level, c.Vocation);
        c.Mana = Rules.MaxMana(c.Level, c.Vocation);
        for (int i = 0; i < c.Skills.Length; i++) c.Skills[i] = ((SkillType)i == SkillType.Magic ? 0 : 10, 0);
        var data = GameData.Default;
        c.Equipment[(int)EquipSlot.Backpack] = (data.ItemsByKey[Rules.StarterBag].Id, 1);
        // The first food in the item list (an item that heals over time), StarterMeat pieces.
        if (data.Items.Values.Where(i => i.HealSec > 0).OrderBy(i => i.Id).FirstOrDefault() is { } food)
            c.Backpack[0] = (food.Id, (ushort)Rules.StarterMeat);
        c.Equipment[(int)EquipSlot.Tool1] = (data.ItemsByKey["fishing_rod"].Id, 1);
        c.Equipment[(int)EquipSlot.Tool2] = (data.ItemsByKey["pickaxe"].Id, 1);
        c.Backpack[1] = (data.ItemsByKey["hand_axe"].Id, 1);
        _byName[c.Name] = c;
        account?.Characters.Add(c);
        return c;
    }
}
