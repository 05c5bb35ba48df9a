/*
 * A plain stand-in of the game server, for running and testing the client: weekly challenges and
 * the daily task (F12). The pool is made of this map: hunting each monster kind placed on it, and
 * gathering what its ore veins (Rules.Ores), trees (planks) and beehives (honey) give. Each ISO
 * week takes ChallengesPerWeek of them in turn; each counts the player's kills or gathering, pays
 * its Tavern badges when done, and all done pay BonusBadges more. One reroll a week swaps an
 * unfinished challenge for the next one of the pool (its progress is lost). The daily task (a
 * monster kind of the pool by the day's number) is taken and handed in at an NPC ("Zlecenie dnia",
 * Dialog.cs) and pays Rules.DailyExpFactor times the monsters' experience and
 * Rules.DailyGoldPerLevel gold a level. ClientOp.Weekly: 1 sends the board, 2 rerolls a key.
 */
using System.Globalization;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

public sealed class ChallengeProgress
{
    public required string Key { get; init; }
    public int Have { get; set; }
}

public sealed partial class Character
{
    /// <summary>The ISO week of Challenges (year × 100 + week), rerolls left, whether the bonus was paid.</summary>
    public int Week { get; set; }
    public List<ChallengeProgress> Challenges { get; } = new();
    public int Rerolls { get; set; }
    public bool WeeklyBonus { get; set; }
    /// <summary>Tavern badges earned.</summary>
    public int Badges { get; set; }
    /// <summary>The daily task of Day: taken, kills counted, handed in.</summary>
    public (DateOnly Day, bool Taken, int Have, bool Done) Daily { get; set; }
}

internal sealed partial class Session
{
    private const int ChallengesPerWeek = 3, RerollsPerWeek = 1, BonusBadges = 50;

    /// <summary>A challenge of the pool: the monster to kill or the item to gather, how many, the badges.</summary>
    private sealed record Challenge(string Key, string Kind, string Name, MonsterDef? Monster, ItemDef? Item, int Need, int Badges);

    /// <summary>The pool of this map, by key.</summary>
    private List<Challenge> Pool()
    {
        var data = GameData.Default;
        var monsters = World.PlacedMonsters.DistinctBy(m => m.Key).Select(m =>
        {
            int need = Math.Clamp(300 / Math.Max(1, m.Exp), 5, 50);
            return new Challenge("kill:" + m.Key, "Łowy", $"Zabij {need} × {m.Name}", m, null, need, need * m.Exp / 20 + 5);
        });
        var objects = World.Map.Objects.Distinct().Select(o => World.Defs.Object(o)?.Name).ToHashSet();
        var sources = Rules.Ores.Where(o => objects.Contains(o.Key)).Select(o => (Item: o.Value.Mat, Need: 20)).ToList();
        if (objects.Contains("tree") || objects.Contains("pine")) sources.Add(("plank", 30));
        if (objects.Contains("beehive")) sources.Add(("honey", 10));
        var gathered = sources.DistinctBy(g => g.Item).Select(g =>
        {
            var item = data.ItemsByKey[g.Item];
            return new Challenge("gather:" + item.Key, "Zbieractwo", $"Zbierz {g.Need} × {item.Name}", null, item, g.Need, 15);
        });
        return monsters.Concat(gathered).OrderBy(c => c.Key, StringComparer.Ordinal).ToList();
    }

    /// <summary>A new ISO week gets a new board.</summary>
    private void WeeklyBoard()
    {
        var c = _character!;
        var now = DateTime.Now;
        int week = ISOWeek.GetYear(now) * 100 + ISOWeek.GetWeekOfYear(now);
        if (c.Week == week) return;
        var pool = Pool();
        c.Week = week;
        c.Challenges.Clear();
        for (int i = 0; i < Math.Min(ChallengesPerWeek, pool.Count); i++)
            c.Challenges.Add(new ChallengeProgress { Key = pool[(week + i) % pool.Count].Key });
        c.Rerolls = RerollsPerWeek;
        c.WeeklyBonus = false;
    }

    /// <summary>The daily task's monster and count for the day (null when the map has no monsters).</summary>
    private Challenge? DailyTask(DateOnly day)
    {
        var kills = Pool().Where(p => p.Monster is not null).ToList();
        if (kills.Count == 0) return null;
        var m = kills[day.DayNumber % kills.Count].Monster!;
        int need = Math.Clamp(150 / Math.Max(1, m.Exp), 5, 30);
        return new Challenge("daily:" + m.Key, "Łowy", $"zabij {need} × {m.Name}", m, null, need, 0);
    }

    /// <summary>The day's task state: a new day starts untaken.</summary>
    private (DateOnly Day, bool Taken, int Have, bool Done) Daily()
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (_character!.Daily.Day != today) _character.Daily = (today, false, 0, false);
        return _character.Daily;
    }

    private (long Exp, long Gold) DailyReward(Challenge task) =>
        ((long)(Rules.DailyExpFactor * task.Need * Rules.MonsterExp(task.Monster!.Exp)), (long)Rules.DailyGoldPerLevel * _character!.Level);

    private string DailyText()
    {
        var daily = Daily();
        if (DailyTask(daily.Day) is not { } task) return "Dziś nie ma zlecenia.";
        var (exp, gold) = DailyReward(task);
        if (daily.Done) return "Zlecenie dnia wykonane. Następne jutro.";
        if (!daily.Taken) return $"Zlecenie dnia: {task.Name}. Nagroda: {exp} dośw. i {gold} zł. Weź je w rozmowie z mieszkańcem („Zlecenie dnia”).";
        return daily.Have >= task.Need
            ? $"Zlecenie dnia: {task.Name} – wykonane! Odbierz nagrodę w rozmowie („Zlecenie dnia”)."
            : $"Zlecenie dnia: {task.Name} – {daily.Have}/{task.Need}. Nagroda: {exp} dośw. i {gold} zł.";
    }

    private void OnWeekly(ref PacketReader r)
    {
        byte action = r.U8();
        if (_character is null) return;
        WeeklyBoard();
        var c = _character;
        if (action == 2)
        {
            string key = r.Str();
            var pool = Pool();
            var challenge = c.Challenges.Find(x => x.Key == key);
            if (challenge is null) SystemLine("Nie masz takiego wyzwania.");
            else if (challenge.Have >= pool.First(p => p.Key == key).Need) SystemLine("Wykonanego wyzwania nie można wylosować ponownie.");
            else if (c.Rerolls <= 0) SystemLine("W tym tygodniu nie możesz już losować.");
            else if (NextInPool(pool, key) is not { } next) SystemLine("Nie ma innych wyzwań do wylosowania.");
            else
            {
                c.Rerolls--;
                c.Challenges[c.Challenges.IndexOf(challenge)] = new ChallengeProgress { Key = next.Key };
                SystemLine($"Nowe wyzwanie: {next.Name}.");
            }
        }
        Send(WeeklyPacket(true));
    }

    /// <summary>The first challenge after that key in the pool (round) that is not on the board.</summary>
    private Challenge? NextInPool(List<Challenge> pool, string key)
    {
        int at = pool.FindIndex(p => p.Key == key);
        return Enumerable.Range(1, pool.Count).Select(i => pool[(at + i) % pool.Count])
            .FirstOrDefault(p => _character!.Challenges.All(x => x.Key != p.Key));
    }

    private PacketWriter WeeklyPacket(bool open)
    {
        var c = _character!;
        var pool = Pool().ToDictionary(p => p.Key);
        var now = DateTime.Now;
        int days = ((int)DayOfWeek.Monday - (int)now.DayOfWeek + 7) % 7;
        var left = now.Date.AddDays(days == 0 ? 7 : days) - now;
        return Packets.Weekly(open, 1, DailyText(), $"Nowe wyzwania za {left.Days} dni {left.Hours} godz.", c.Rerolls, c.Badges,
            c.Challenges.Select(x => pool[x.Key]).Select((p, i) => (p.Key, p.Kind, p.Name, c.Challenges[i].Have, p.Need, p.Badges)).ToList(),
            c.WeeklyBonus, BonusBadges);
    }

    /// <summary>A monster killed: weekly hunting challenges and the taken daily task.</summary>
    private void CountKill(MonsterDef def)
    {
        WeeklyBoard();
        bool changed = Progress("kill:" + def.Key, 1);
        var daily = Daily();
        if (daily.Taken && !daily.Done && DailyTask(daily.Day) is { } task && task.Monster!.Key == def.Key && daily.Have < task.Need)
        {
            _character!.Daily = daily with { Have = daily.Have + 1 };
            if (daily.Have + 1 == task.Need) SystemLine("Zlecenie dnia wykonane – odbierz nagrodę w rozmowie.");
            changed = true;
        }
        if (changed) Send(WeeklyPacket(false));
    }

    /// <summary>Items gathered (mined, chopped, taken from a hive): weekly gathering challenges.</summary>
    private void CountGathered(ItemDef item, int n)
    {
        WeeklyBoard();
        if (Progress("gather:" + item.Key, n)) Send(WeeklyPacket(false));
    }

    /// <summary>Adds to the challenge of that key on the board; pays its badges (and the bonus) when it gets done.</summary>
    private bool Progress(string key, int n)
    {
        var c = _character!;
        if (c.Challenges.Find(x => x.Key == key) is not { } challenge) return false;
        var def = Pool().First(p => p.Key == key);
        if (challenge.Have >= def.Need) return false;
        challenge.Have = Math.Min(def.Need, challenge.Have + n);
        if (challenge.Have < def.Need) return true;
        c.Badges += def.Badges;
        SystemLine($"Wyzwanie tygodnia wykonane: {def.Name} (+{def.Badges} odznak).");
        if (!c.WeeklyBonus && c.Challenges.All(x => x.Have >= Pool().First(p => p.Key == x.Key).Need))
        {
            c.WeeklyBonus = true;
            c.Badges += BonusBadges;
            SystemLine($"Komplet wyzwań tygodnia! +{BonusBadges} odznak.");
        }
        return true;
    }
}

public static partial class Packets
{
    /// <summary>Open, tab, the daily text, the time left, rerolls, badges, the challenges, bonus paid and bonus badges.</summary>
    public static PacketWriter Weekly(bool open, int tab, string daily, string until, int rerolls, int badges,
        List<(string Key, string Kind, string Name, int Have, int Need, int Badges)> challenges, bool bonusDone, int bonusBadges)
    {
        var w = new PacketWriter(ServerOp.Weekly).U8((byte)(open ? 1 : 0)).U8((byte)tab).Str(daily).Str(until).U8((byte)rerolls).I32(badges)
            .U8((byte)challenges.Count);
        foreach (var (key, kind, name, have, need, b) in challenges)
            w.Str(key).Str(kind).Str(name).I32(have).I32(need).U8((byte)b).U8((byte)(have >= need ? 1 : 0));
        return w.U8((byte)(bonusDone ? 1 : 0)).I32(bonusBadges);
    }
}
