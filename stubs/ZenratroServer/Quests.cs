/*
 * A plain stand-in of the game server, for running and testing the client: quests, the quest log
 * and the quest marks (F5), and the achievements (F4). The stand-in has two quests of its own,
 * whose tasks are counted from the character's records: monsters killed (Character.Kills) and items
 * carried. A notice board quest is taken and handed in by using the notice board; an NPC quest by
 * choosing it in its giver's dialog (Dialog.cs). Marks: 1 "!" can be taken, 3 in progress, 2 "?"
 * ready to hand in; the board carries the board quest's mark, each giver NPC the mark of its quest,
 * sent again when the log is asked for, a quest changes or a monster is killed. Handing in gives
 * experience by Rules.QuestExp. Achievements are worked out from the records when asked for.
 */
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

/// <summary>A task: kill Need of a monster (Character.Kills), or bring Need of an item (handed over with the quest).</summary>
public sealed record QuestTask(string Text, string? Monster, string? Item, int Need)
{
    public int Have(Character c) => Monster is not null
        ? c.Kills.GetValueOrDefault(GameData.Default.MonstersByKey[Monster].Id)
        : c.Backpack.Where(s => s.Id == GameData.Default.ItemsByKey[Item!].Id).Sum(s => s.Count);
}

/// <summary>A quest: its giver (an NPC of the map, or null for the notice board), its tasks, base experience.</summary>
public sealed record Quest(string Key, string Name, string? Giver, string Description, int Exp, QuestTask[] Tasks)
{
    public const string Board = "Tablica ogłoszeń";

    public static readonly Quest[] All =
    {
        new("szczury", "Plaga szczurów", null, "Na łąkach za miastem zalęgły się szczury. Przetrzeb je i zgłoś się znów do tablicy ogłoszeń.", 100,
            [new("Zabij szczury", "rat", null, 5)]),
        new("sztabki", "Żelazo dla kupca", "Kupiec Bogdan", "Kupiec Bogdan potrzebuje żelaza. Wykop rudę, przetop ją przy kowadle i przynieś mu sztabki.", 150,
            [new("Przynieś sztabki żelaza", null, "iron_bar", 2)]),
    };

    public bool Ready(Character c) => Tasks.All(t => t.Have(c) >= t.Need);

    /// <summary>1 can be taken, 3 in progress, 2 ready; 0 once handed in.</summary>
    public byte Mark(Character c) => !c.Quests.TryGetValue(Key, out bool done) ? (byte)1 : done ? (byte)0 : Ready(c) ? (byte)2 : (byte)3;
}

internal sealed partial class Session
{
    private void OnQuestLog()
    {
        if (_character is null) return;
        Send(Packets.QuestLog(_character));
        SendQuestMarks();
    }

    /// <summary>Marks over the notice boards and the giver NPCs, and the givers on the minimap.</summary>
    private void SendQuestMarks()
    {
        var c = _character!;
        byte board = Quest.All.Where(q => q.Giver is null).Select(q => q.Mark(c)).FirstOrDefault(m => m != 0);
        var givers = World.Creatures.Values.Where(n => n.Kind == EntityKind.Npc)
            .SelectMany(n => Quest.All.Where(q => q.Giver == n.Name && q.Mark(c) != 0).Select(q => (n, q))).ToList();
        Send(Packets.QuestMarks(board, givers.Select(g => (g.n.Id, g.q.Mark(c)))));
        Send(Packets.NpcMarks(givers.Select(g => (g.n.Name, g.q.Name, g.n.X, g.n.Y))));
    }

    /// <summary>Using the notice board takes or hands in its quest; false when there is nothing to do (the board shows its notices).</summary>
    private bool BoardQuest() => Quest.All.Where(q => q.Giver is null).Any(QuestStep);

    /// <summary>Takes the quest, or hands it in when ready (spending what the tasks hand over); false when neither.</summary>
    private bool QuestStep(Quest q)
    {
        var c = _character!;
        string from = q.Giver ?? Quest.Board;
        switch (q.Mark(c))
        {
            case 1:
                c.Quests[q.Key] = false;
                Send(Packets.ShowText(q.Name, $"{q.Description}\n\n" + string.Join("\n", q.Tasks.Select(t => $"• {t.Text}: {t.Need}"))
                    + "\n\nZadanie jest w dzienniku zadań."));
                break;
            case 2:
                foreach (var t in q.Tasks.Where(t => t.Item is not null)) SpendItems(GameData.Default.ItemsByKey[t.Item!].Id, t.Need);
                c.Quests[q.Key] = true;
                int exp = Rules.QuestExp(c.Level, q.Exp);
                c.Exp += exp;
                c.Level = Math.Max(c.Level, Rules.LevelForExp(c.Exp));
                Send(Packets.PlayerStats(c));
                Send(Packets.ShowText(q.Name, $"{from}: dziękuję, zadanie wykonane!\n\nOtrzymujesz {exp} doświadczenia."));
                break;
            default:
                return false;
        }
        SendQuestMarks();
        return true;
    }

    /// <summary>F4: each achievement, done or with its progress, worked out from the records.</summary>
    private void Achievements()
    {
        var c = _character!;
        var list = new (string Name, long Have, long Need)[]
        {
            ("Pierwsza krew – pokonaj potwora", c.Kills.Values.Sum(), 1),
            ("Badacz bestii – poznaj pierwszy etap wiedzy o stworzeniu",
                c.Kills.Count(k => GameData.Default.Monster(k.Key) is { } m && k.Value >= Rules.BestiaryStagesFor(m)[0]), 1),
            ("Zleceniobiorca – wykonaj zadanie", c.Quests.Count(q => q.Value), 1),
            ("Rzemieślnik – osiągnij 10. poziom rzemiosła", c.Crafts.Max(s => s.Level), 10),
            ("Kupiec – sprzedaj coś na giełdzie", World.Sales.Count(s => s.Seller == c), 1),
            ("Wyjątkowy strój – zdobądź strój-nagrodę", c.Outfits.Count, 1),
            ("Doświadczony – osiągnij 10. poziom", c.Level, 10),
        };
        int done = list.Count(a => a.Have >= a.Need);
        Send(Packets.ShowText("Osiągnięcia", $"Zdobyte: {done} z {list.Length}\n\n"
            + string.Join("\n", list.Select(a => a.Have >= a.Need ? $"✔ {a.Name}" : $"• {a.Name} ({Math.Min(a.Have, a.Need)}/{a.Need})"))));
    }
}

public static partial class Packets
{
    /// <summary>The quests taken: status 2 once handed in, ready 1 when every task is met, the giver, the tasks.</summary>
    public static PacketWriter QuestLog(Character c)
    {
        var taken = Quest.All.Where(q => c.Quests.ContainsKey(q.Key)).ToList();
        var w = new PacketWriter(ServerOp.QuestLog, 256).U16((ushort)taken.Count);
        foreach (var q in taken)
        {
            bool done = c.Quests[q.Key];
            w.Str(q.Name).U8((byte)(done ? 2 : 0)).U8((byte)(!done && q.Ready(c) ? 1 : 0)).Str(q.Giver ?? Quest.Board).Str(q.Description)
                .U8((byte)q.Tasks.Length);
            foreach (var t in q.Tasks) w.Str(t.Text).I32(done ? t.Need : Math.Min(t.Have(c), t.Need)).I32(t.Need);
        }
        return w;
    }

    public static PacketWriter NpcMarks(IEnumerable<(string Giver, string Quest, int X, int Y)> marks)
    {
        var list = marks.ToList();
        var w = new PacketWriter(ServerOp.NpcMarks).U16((ushort)list.Count);
        foreach (var (giver, quest, x, y) in list) w.Str(giver).Str(quest).U16((ushort)x).U16((ushort)y);
        return w;
    }
}
