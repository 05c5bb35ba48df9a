/*
 * A plain stand-in of the game server, for running and testing the client: chat and the social
 * requests (C1–C5). Speech goes as a Say line to every player within GameConstants.SayRangeX/Y;
 * a line starting with "/" is a command (party, bestiary, outfit here; the other features' commands
 * in their own files; an unknown one gets a System line). Private messages go to the online player
 * of that name and back to the sender as its echo, or an error line on channel Private. The VIP
 * list is kept per character and sent again to its owner when a listed player comes or goes.
 * Parties live while their members are online; the first member leads.
 */
using Zenratro.Shared;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;

namespace Zenratro.Server;

/// <summary>A party: its members in joining order; the first one leads.</summary>
internal sealed class Party
{
    public List<Session> Members { get; } = new();
}

internal sealed partial class Session
{
    private Party? _party;
    /// <summary>Players whose party invitation this one may accept.</summary>
    private readonly HashSet<Session> _invitedBy = new();

    /// <summary>C1: speech to the players around, or a command.</summary>
    private void OnSay(ref PacketReader r)
    {
        string text = r.Str();
        if (_me is null || string.IsNullOrWhiteSpace(text)) return;
        if (text.TrimStart().StartsWith('/')) { Command(text.Trim()); return; }
        if (CastSpoken(text)) return;
        foreach (var s in World.Sessions)
            if (s.Me is { } p && Math.Abs(p.X - _me.X) <= GameConstants.SayRangeX && Math.Abs(p.Y - _me.Y) <= GameConstants.SayRangeY)
                s.Send(Packets.Chat(_me.Id, _me.Name, text, ChatChannel.Say));
    }

    /// <summary>"/name sub rest": the rest may hold spaces (character names).</summary>
    private void Command(string text)
    {
        var parts = text.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string sub = parts.Length > 1 ? parts[1] : "", rest = parts.Length > 2 ? parts[2].Trim() : "";
        switch (parts[0])
        {
            case "/druzyna" when sub == "zapros": Invite(rest); break;
            case "/druzyna" when sub == "dolacz": Join(rest); break;
            case "/druzyna" when sub == "opusc":
                if (_party is null) SystemLine("Nie jesteś w drużynie.");
                else LeaveParty();
                break;
            case "/druzyna": SystemLine("Użycie: /druzyna zapros <imię>, /druzyna dolacz <imię>, /druzyna opusc."); break;
            case "/bestiariusz" when sub == "sledz": Track(rest); break;
            case "/bestiariusz": Send(Packets.Bestiary(_character!)); break;
            case "/wyglad": Outfit(sub); break;
            case "/osiagniecia": Achievements(); break;
            case "/conowego": News(); break;
            case "/reputacja": SendReputation(); break;
            case "/podroz": Travel(sub); break;
            default: SystemLine($"Nieznane polecenie: {parts[0]}."); break;
        }
    }

    /// <summary>Starts or stops tracking a monster (by key) in the bestiary.</summary>
    private void Track(string key)
    {
        if (!GameData.Default.MonstersByKey.TryGetValue(key, out var def)) { SystemLine($"Nie ma takiego stworzenia: {key}."); return; }
        if (!_character!.Tracked.Remove(def.Id)) _character.Tracked.Add(def.Id);
        Send(Packets.BestiaryTrack(_character));
    }

    /// <summary>Puts on the outfit of that index in Rules.Outfits; a reward outfit only once earned.</summary>
    private void Outfit(string index)
    {
        if (!int.TryParse(index, out int i) || i < 0 || i >= Rules.Outfits.Length) { SystemLine("Nie ma takiego stroju."); return; }
        var (key, name) = Rules.Outfits[i];
        if (Rules.RewardOutfits.Contains(key) && !_character!.Outfits.Contains(key)) { SystemLine($"Strój „{name}” trzeba najpierw zdobyć."); return; }
        _character!.Look = i;
        _me!.Look = (ushort)i;
        Send(Packets.EntityAdd(_me));
        foreach (var other in Others()) other.ShowAgain(_me);
    }

    /// <summary>A creature this player sees is sent again (its look changed).</summary>
    internal void ShowAgain(Creature c)
    {
        if (_seen.Contains(c.Id)) Send(Packets.EntityAdd(c));
    }

    // ===== private messages (C2) =====

    private void OnPrivateMessage(ref PacketReader r)
    {
        string to = r.Str().Trim(), text = r.Str();
        if (_me is null || string.IsNullOrWhiteSpace(text)) return;
        if (World.Player(to) is not { Session: { } other } p)
        {
            Send(Packets.Chat(0, "", Accounts.FindCharacter(to) is { } known ? $"{known.Name} nie jest teraz w grze." : $"Nie ma gracza o nicku {to}.", ChatChannel.Private));
            return;
        }
        other.Send(Packets.Chat(_me.Id, _me.Name, text, ChatChannel.PrivateReceive, _me.Name));
        if (other != this) Send(Packets.Chat(_me.Id, _me.Name, text, ChatChannel.PrivateReceive, p.Name));
    }

    // ===== VIP list (C3) =====

    /// <summary>1 adds an existing character, 2 removes a name; either way the list comes back.</summary>
    private void OnVip(ref PacketReader r)
    {
        byte action = r.U8();
        string name = r.Str().Trim();
        if (_character is null) return;
        var vip = _character.Vip;
        if (action == 1)
        {
            if (Accounts.FindCharacter(name) is not { } c) { SystemLine($"Nie ma postaci o nazwie {name}."); return; }
            if (vip.Any(n => n.Equals(c.Name, StringComparison.OrdinalIgnoreCase))) { SystemLine($"{c.Name} jest już na liście VIP."); return; }
            vip.Add(c.Name);
        }
        else if (action == 2) vip.RemoveAll(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
        Send(VipList());
    }

    private PacketWriter VipList() => Packets.VipList(_character!.Vip.Select(n => (n, World.Player(n) is not null)));

    /// <summary>Players who list this character get their list again (it came or went).</summary>
    private void TellVipOwners()
    {
        foreach (var s in World.Sessions)
            if (s != this && s._character!.Vip.Any(n => n.Equals(_character!.Name, StringComparison.OrdinalIgnoreCase)))
                s.Send(s.VipList());
    }

    // ===== party (C4) =====

    private void Invite(string name)
    {
        if (World.Player(name) is not { Session: { } other } p) { SystemLine($"{name} nie jest teraz w grze."); return; }
        if (other == this) { SystemLine("Nie możesz zaprosić samego siebie."); return; }
        if (_party is not null && _party.Members[0] != this) { SystemLine("Zapraszać może tylko przywódca drużyny."); return; }
        if (other._party is not null) { SystemLine($"{p.Name} jest już w drużynie."); return; }
        if (_party is not null && _party.Members.Count >= Rules.PartyMaxSize) { SystemLine($"W drużynie może być najwyżej {Rules.PartyMaxSize} osób."); return; }
        other._invitedBy.Add(this);
        SystemLine($"Zapraszasz {p.Name} do drużyny.");
        other.Send(Packets.Chat(_me!.Id, _me.Name, "zaprasza cię do drużyny (menu gracza: „Przyjmij zaproszenie do drużyny”).", ChatChannel.Party));
    }

    /// <summary>Accepts the invitation of that player: into its party, or a new one it leads.</summary>
    private void Join(string name)
    {
        if (World.Player(name) is not { Session: { } leader } || !_invitedBy.Contains(leader)) { SystemLine($"{name} nie zaprasza cię do drużyny."); return; }
        if (_party is not null) { SystemLine("Najpierw opuść swoją drużynę."); return; }
        if (leader._party is not null && leader._party.Members.Count >= Rules.PartyMaxSize) { SystemLine("Ta drużyna jest już pełna."); return; }
        _invitedBy.Remove(leader);
        if (leader._party is null)
        {
            leader._party = new Party();
            leader._party.Members.Add(leader);
        }
        _party = leader._party;
        _party.Members.Add(this);
        foreach (var m in _party.Members)
        {
            m.Send(PartyList(_party));
            m.Send(Packets.Chat(_me!.Id, _me.Name, "dołącza do drużyny.", ChatChannel.Party));
        }
    }

    /// <summary>Leaves the party (also on logout); a party of one falls apart.</summary>
    private void LeaveParty()
    {
        if (_party is not { } party) return;
        party.Members.Remove(this);
        _party = null;
        Send(Packets.PartyList([]));
        SystemLine("Opuszczasz drużynę.");
        foreach (var m in party.Members)
            m.Send(Packets.Chat(_me!.Id, _me.Name, "opuszcza drużynę.", ChatChannel.Party));
        if (party.Members.Count != 1)
        {
            foreach (var m in party.Members) m.Send(PartyList(party));
            return;
        }
        var last = party.Members[0];
        party.Members.Clear();
        last._party = null;
        last.Send(Packets.PartyList([]));
        last.SystemLine("Drużyna się rozpadła.");
    }

    private static PacketWriter PartyList(Party party) =>
        Packets.PartyList(party.Members.Select((m, i) => (m.Me!.Id, i == 0)));
}
