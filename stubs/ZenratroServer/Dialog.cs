/*
 * A plain stand-in of the game server, for running and testing the client: talking to NPCs (F14).
 * Every NPC of the map answers with the same menus, each option a row of the dialog window: its
 * quests (Quests.cs; the row carries the quest's mark and takes or hands it in), the daily task
 * (Weekly.cs; marked the same way), the bank (deposit and withdraw rows with a quantity slider,
 * a transfer row to another character's account), the Tavern badge exchange (quantity rows priced
 * in badges) and farewell. ClientOp.NpcTalk: 255 greets, any other byte picks an option of the menu
 * shown last, with the quantity and recipient when the client sends them (else the row's default).
 */
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

internal sealed partial class Session
{
    /// <summary>A dialog row: its text, what choosing it does (quantity, recipient), slider max/default, unit price, kind (1 transfer, 2 badges), quest mark.</summary>
    private sealed record DialogOption(string Text, Action<int, string> Choose, int Max = 0, int Cur = 1, int Unit = 0, int Kind = 0, int Mark = 0);

    /// <summary>The NPC and menu of the open conversation, and that menu's rows.</summary>
    private (Creature Npc, string Menu)? _talk;
    private List<DialogOption> _talkOptions = new();

    /// <summary>Items the Tavern badges buy, and their price in badges.</summary>
    private static readonly (string Item, int Badges)[] BadgeRewards = [("health_potion", 2), ("mana_potion", 2), ("bread", 1)];

    /// <summary>Reputation with the NPC's faction for a daily task handed in.</summary>
    private const int DailyReputation = 25;

    private void OnNpcTalk(ref PacketReader r)
    {
        int npcId = r.I32();
        byte option = r.U8();
        int? quantity = r.Remaining >= 4 ? r.I32() : null;
        string recipient = r.Remaining >= 2 ? r.Str().Trim() : "";
        if (_me is null || _character is null) return;
        if (World.Creatures.GetValueOrDefault(npcId) is not { Kind: EntityKind.Npc } npc) return;
        if (Math.Max(Math.Abs(npc.X - _me.X), Math.Abs(npc.Y - _me.Y)) > Rules.NpcTalkRange) { SystemLine($"Podejdź bliżej do: {npc.Name}."); return; }
        if (option == 255 || _talk?.Npc != npc) { ShowMenu(npc, "main", null); return; }
        if (option >= _talkOptions.Count) { ShowMenu(npc, _talk.Value.Menu, "Nie rozumiem. Wybierz jedną z odpowiedzi."); return; }
        var chosen = _talkOptions[option];
        chosen.Choose(quantity ?? chosen.Cur, recipient);
    }

    private void ShowMenu(Creature npc, string menu, string? reply)
    {
        var (text, options) = menu switch
        {
            "bank" => BankMenu(npc),
            "badges" => BadgeMenu(npc),
            "daily" => DailyMenu(npc),
            _ => MainMenu(npc),
        };
        _talk = (npc, menu);
        _talkOptions = options;
        Send(Packets.NpcDialog(npc.Id, npc.Name, reply ?? text, options.Select(o => (o.Text, o.Max, o.Cur, o.Unit, o.Kind, o.Mark)).ToList()));
    }

    private (string, List<DialogOption>) MainMenu(Creature npc)
    {
        var c = _character!;
        var options = Quest.All.Where(q => q.Giver == npc.Name && q.Mark(c) != 0)
            .Select(q => new DialogOption("Zadanie: " + q.Name, (_, _) => ShowMenu(npc, "main", QuestStep(q) ? null
                : "Jak idzie? " + string.Join(", ", q.Tasks.Select(t => $"{t.Text}: {Math.Min(t.Have(c), t.Need)}/{t.Need}")) + "."), Mark: q.Mark(c)))
            .ToList();
        options.Add(new("Zlecenie dnia", (_, _) => ShowMenu(npc, "daily", null), Mark: DailyMark()));
        options.Add(new("Bank", (_, _) => ShowMenu(npc, "bank", null)));
        options.Add(new("Odznaki Taberny", (_, _) => ShowMenu(npc, "badges", null)));
        options.Add(new("Do widzenia", (_, _) =>
        {
            _talk = null;
            Send(Packets.NpcDialogClose(npc.Id, npc.Name));
            Send(Packets.Chat(npc.Id, npc.Name, $"Do zobaczenia, {c.Name}!", ChatChannel.Say));
        }));
        return ($"Witaj, {c.Name}! Jestem {npc.Name}. W czym mogę pomóc?", options);
    }

    /// <summary>The daily task's mark: 1 to take, 3 in progress, 2 to hand in, 0 none left today.</summary>
    private int DailyMark()
    {
        var daily = Daily();
        if (daily.Done || DailyTask(daily.Day) is not { } task) return 0;
        return !daily.Taken ? 1 : daily.Have >= task.Need ? 2 : 3;
    }

    private (string, List<DialogOption>) DailyMenu(Creature npc)
    {
        var options = new List<DialogOption>();
        var daily = Daily();
        if (DailyTask(daily.Day) is { } task && !daily.Done)
        {
            if (!daily.Taken)
                options.Add(new("Przyjmuję zlecenie", (_, _) =>
                {
                    _character!.Daily = daily with { Taken = true };
                    Send(WeeklyPacket(false));
                    ShowMenu(npc, "daily", $"Dobrze! Masz {task.Name}, potem wróć do mnie.");
                }, Mark: 1));
            else if (daily.Have >= task.Need)
                options.Add(new("Oddaję zlecenie", (_, _) => HandInDaily(npc, task), Mark: 2));
        }
        options.Add(new("Wróć", (_, _) => ShowMenu(npc, "main", null)));
        return (DailyText(), options);
    }

    private void HandInDaily(Creature npc, Challenge task)
    {
        var c = _character!;
        var (exp, gold) = DailyReward(task);
        c.Daily = Daily() with { Done = true };
        c.Exp += exp;
        c.Level = Math.Max(c.Level, Rules.LevelForExp(c.Exp));
        GiveGold(gold);
        Send(Packets.PlayerStats(c));
        if (Factions.FirstOrDefault(f => f.Representative == npc.Name) is { } faction) AddReputation(faction.Key, DailyReputation);
        Send(WeeklyPacket(false));
        ShowMenu(npc, "main", $"Dziękuję! Otrzymujesz {exp} doświadczenia i {gold} zł.");
    }

    private (string, List<DialogOption>) BankMenu(Creature npc)
    {
        var c = _character!;
        int carried = (int)Math.Min(GoldOf(), int.MaxValue), saved = (int)Math.Min(c.Bank, int.MaxValue);
        var options = new List<DialogOption>
        {
            new("Wpłać złoto", (n, _) =>
            {
                n = (int)Math.Min(n, GoldOf());
                if (n <= 0) { ShowMenu(npc, "bank", "Nie masz złota w plecaku."); return; }
                SpendGold(n);
                c.Bank += n;
                ShowMenu(npc, "bank", $"Wpłacasz {n} zł. Na koncie masz {c.Bank} zł.");
            }, carried, carried, 1),
            new("Wypłać złoto", (n, _) =>
            {
                n = (int)Math.Min(n, c.Bank);
                if (n <= 0) { ShowMenu(npc, "bank", "Twoje konto jest puste."); return; }
                c.Bank -= n;
                GiveGold(n);
                ShowMenu(npc, "bank", $"Wypłacasz {n} zł. Na koncie masz {c.Bank} zł.");
            }, saved, saved, 1),
            new("Przelej złoto", (n, to) => ShowMenu(npc, "bank", Transfer(n, to)), saved, 1, 1, 1),
            new("Wróć", (_, _) => ShowMenu(npc, "main", null)),
        };
        return ($"Na koncie masz {c.Bank} zł, w plecaku {GoldOf()} zł.", options);
    }

    /// <summary>Moves n gold from this character's account to the recipient's; the reply to show.</summary>
    private string Transfer(int n, string to)
    {
        var c = _character!;
        if (to.Length == 0) return "Komu przelać? Wpisz imię odbiorcy.";
        if (Accounts.FindCharacter(to) is not { } other) return $"Nie znam nikogo o imieniu {to}.";
        if (other == c) return "Nie możesz przelać złota samemu sobie.";
        if (n <= 0 || n > c.Bank) return $"Na koncie masz tylko {c.Bank} zł.";
        c.Bank -= n;
        other.Bank += n;
        World.Player(other.Name)?.Session?.SystemLine($"{c.Name} przelewa ci {n} zł na konto w banku.");
        return $"Przelewasz {n} zł dla: {other.Name}. Na koncie masz {c.Bank} zł.";
    }

    private (string, List<DialogOption>) BadgeMenu(Creature npc)
    {
        var c = _character!;
        var options = BadgeRewards.Select(b =>
        {
            var item = GameData.Default.ItemsByKey[b.Item];
            return new DialogOption($"{item.Name} – {b.Badges} odzn./szt.", (n, _) =>
            {
                n = Math.Clamp(n, 1, Rules.MaxTradeQty);
                if (n * b.Badges > c.Badges) { ShowMenu(npc, "badges", $"Masz za mało odznak ({c.Badges})."); return; }
                if (!Give(item, n)) { ShowMenu(npc, "badges", "Nie masz miejsca w plecaku."); return; }
                c.Badges -= n * b.Badges;
                ShowMenu(npc, "badges", $"Proszę: {item.Describe(n)}. Zostało ci {c.Badges} odznak.");
            }, Math.Min(c.Badges / b.Badges, Rules.MaxTradeQty), 1, b.Badges, 2);
        }).ToList();
        options.Add(new("Wróć", (_, _) => ShowMenu(npc, "main", null)));
        return ($"Masz {c.Badges} odznak Taberny. Co wybierasz?", options);
    }

    /// <summary>Gold into the backpack as the largest coins (Rules.Coins); what does not fit stays in the bank.</summary>
    private void GiveGold(long amount)
    {
        foreach (var (key, value) in Rules.Coins.Reverse())
        {
            long n = amount / value;
            if (n == 0) continue;
            amount %= value;
            if (!Give(GameData.Default.ItemsByKey[key], (int)n)) _character!.Bank += n * value;
        }
    }
}

public static partial class Packets
{
    /// <summary>The dialog: text, the rows, then per row (max, default, unit price, kind), then per row its quest mark.</summary>
    public static PacketWriter NpcDialog(int npcId, string npcName, string text, List<(string Text, int Max, int Cur, int Unit, int Kind, int Mark)> options)
    {
        var w = new PacketWriter(ServerOp.NpcDialog).I32(npcId).Str(npcName).Str(text).U8(0).U8((byte)options.Count);
        foreach (var o in options) w.Str(o.Text);
        foreach (var o in options) w.I32(o.Max).I32(o.Cur).I32(o.Unit).U8((byte)o.Kind);
        foreach (var o in options) w.U8((byte)o.Mark);
        return w;
    }

    /// <summary>Closes that NPC's dialog.</summary>
    public static PacketWriter NpcDialogClose(int npcId, string npcName) =>
        new PacketWriter(ServerOp.NpcDialog).I32(npcId).Str(npcName).Str("").U8(1).U8(0);
}
