/*
 * A plain stand-in of the game server, for running and testing the client: the writers of the
 * messages the client reads, one method per message, each in the field order of the client's
 * reader (Main.Packets.cs HandlePacket) and computed from the state handed in.
 */
using Zenratro.Shared;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Server;

public static partial class Packets
{
    public static PacketWriter LoginOk(int myId, WorldMap map, int stepMs) =>
        new PacketWriter(ServerOp.LoginOk).I32(myId).U16((ushort)map.Width).U16((ushort)map.Height).U16((ushort)stepMs);

    public static PacketWriter LoginFail(string reason) => new PacketWriter(ServerOp.LoginFail).Str(reason);

    /// <summary>Without the trailing keep byte: the client closes the connection.</summary>
    public static PacketWriter Logout(string reason) => new PacketWriter(ServerOp.Logout).Str(reason);

    public static PacketWriter TwoFactorRequired(string message) => new PacketWriter(ServerOp.TwoFactorRequired).Str(message);

    public static PacketWriter CharacterList(Account account, string notice)
    {
        var w = new PacketWriter(ServerOp.CharacterList).Str(account.Email).Str(notice).U8((byte)account.Characters.Count);
        // Per character: id, name, level, vocation, outfit (index into Rules.Outfits), colours.
        foreach (var c in account.Characters)
        {
            w.I32(c.Id).Str(c.Name).U16((ushort)c.Level).U8((byte)c.Vocation).U16((ushort)c.Look);
            foreach (int color in c.Colors) w.I32(color);
        }
        return w;
    }

    public static PacketWriter AskEmail(string prompt) => new PacketWriter(ServerOp.AskEmail).Str(prompt);

    /// <summary>status 1 = bound, 2 = new account (repeat the password), anything else = error.</summary>
    public static PacketWriter BindEmailResult(byte status, string message) => new PacketWriter(ServerOp.BindEmailResult).U8(status).Str(message);

    /// <summary>16×16 tiles from (cx*16, cy*16): ground ids, object ids, elevations; 0 off the map.</summary>
    public static PacketWriter MapChunk(WorldMap map, int cx, int cy)
    {
        int n = GameConstants.ChunkSize;
        var ground = new ushort[n * n];
        var objects = new ushort[n * n];
        var w = new PacketWriter(ServerOp.MapChunk, 8 + n * n * 5).U16((ushort)cx).U16((ushort)cy);
        for (int i = 0; i < n * n; i++)
        {
            ground[i] = map.GroundAt(cx * n + i % n, cy * n + i / n);
            objects[i] = map.ObjectAt(cx * n + i % n, cy * n + i / n);
        }
        w.U16Array(ground).U16Array(objects);
        for (int i = 0; i < n * n; i++) w.U8((byte)map.ElevationAt(cx * n + i % n, cy * n + i / n));
        return w;
    }

    public static PacketWriter EntityAdd(Creature c)
    {
        var w = new PacketWriter(ServerOp.EntityAdd).I32(c.Id).U8((byte)c.Kind).U16(c.Look).Str(c.Name)
            .U16((ushort)c.X).U16((ushort)c.Y).U8(c.Dir).U8(HpPercent(c));
        if (c.Character is { } ch)
        {
            foreach (int color in ch.Colors) w.I32(color);
            w.U8((byte)ch.Mount);
        }
        if (c.Kind == EntityKind.Monster) w.U8((byte)(c.Rare ? 1 : 0));
        return w;
    }

    public static PacketWriter EntityRemove(int id) => new PacketWriter(ServerOp.EntityRemove).I32(id);

    public static PacketWriter EntityMove(Creature c, int stepMs) =>
        new PacketWriter(ServerOp.EntityMove).I32(c.Id).U16((ushort)c.X).U16((ushort)c.Y).U8(c.Dir).U16((ushort)stepMs);

    public static PacketWriter MoveDenied(Creature c) =>
        new PacketWriter(ServerOp.MoveDenied).U16((ushort)c.X).U16((ushort)c.Y).U8(c.Dir);

    /// <summary>A jump to the tile (links) or, on the same tile, a turn.</summary>
    public static PacketWriter EntityTeleport(Creature c) =>
        new PacketWriter(ServerOp.EntityTeleport).I32(c.Id).U16((ushort)c.X).U16((ushort)c.Y).U8(c.Dir);

    /// <summary>A chat line; partner names the private tab (PrivateReceive only).</summary>
    public static PacketWriter Chat(int speakerId, string name, string text, ChatChannel channel, string? partner = null)
    {
        var w = new PacketWriter(ServerOp.Chat).I32(speakerId).Str(name).Str(text).U8((byte)channel);
        if (partner is not null) w.Str(partner);
        return w;
    }

    public static PacketWriter TileUpdate(WorldMap map, int x, int y) =>
        new PacketWriter(ServerOp.TileUpdate).U16((ushort)x).U16((ushort)y).U16(map.GroundAt(x, y)).U16(map.ObjectAt(x, y));

    public static PacketWriter ShowText(string title, string body) => new PacketWriter(ServerOp.ShowText).Str(title).Str(body);

    public static PacketWriter MapReveal(int x, int y, int w, int h) =>
        new PacketWriter(ServerOp.MapReveal).U16((ushort)x).U16((ushort)y).U16((ushort)w).U16((ushort)h);

    /// <summary>kind 1 = blood moon, 2 = eclipse; the time left in ms.</summary>
    public static PacketWriter WorldEvent(byte kind, int durationMs) => new PacketWriter(ServerOp.WorldEvent).U8(kind).I32(durationMs);

    public static PacketWriter Storage(bool open, List<(ushort Id, ushort Count)> items)
    {
        var w = new PacketWriter(ServerOp.Storage).U8((byte)(open ? 1 : 0)).U16((ushort)items.Count);
        foreach (var (id, count) in items) w.U16(id).U16(count);
        return w;
    }

    /// <summary>Kills per monster id (Bestiary: U16 count; BestiaryTrack: U8 count).</summary>
    public static PacketWriter Bestiary(Character c)
    {
        var w = new PacketWriter(ServerOp.Bestiary).U16((ushort)c.Kills.Count);
        foreach (var (id, kills) in c.Kills) w.U16(id).I32(kills);
        return w;
    }

    public static PacketWriter BestiaryTrack(Character c)
    {
        var w = new PacketWriter(ServerOp.BestiaryTrack).U8((byte)c.Tracked.Count);
        foreach (ushort id in c.Tracked) w.U16(id).I32(c.Kills.GetValueOrDefault(id));
        return w;
    }

    public static PacketWriter PlayerStats(Character c)
    {
        var items = GameData.Default;
        int attack = Rules.BaseAttack, armor = 0;
        foreach (var (id, _) in c.Equipment)
            if (items.Item(id) is { } def) { attack += def.Attack; armor += def.Armor; }
        int level = c.Level;
        return new PacketWriter(ServerOp.PlayerStats)
            .U16((ushort)c.Hp).U16((ushort)Rules.MaxHp(level, c.Vocation)).U16((ushort)level)
            .I64(c.Exp).I64(Rules.ExpForLevel(level)).I64(Rules.ExpForLevel(level + 1))
            .U16((ushort)attack).U16((ushort)armor)
            .U16((ushort)c.Mana).U16((ushort)Rules.MaxMana(level, c.Vocation)).U8((byte)c.Vocation)
            .U8((byte)(c.Promoted ? 1 : 0)).U16((ushort)c.FreeTalentPoints);
    }

    public static PacketWriter Skills(Character c)
    {
        var w = new PacketWriter(ServerOp.Skills).U8((byte)c.Skills.Length);
        for (int i = 0; i < c.Skills.Length; i++) w.U8((byte)i).U16((ushort)c.Skills[i].Level).U8((byte)c.Skills[i].Pct);
        return w;
    }

    public static PacketWriter OpenBags(List<(int Link, int Col, int Order)> bags)
    {
        var w = new PacketWriter(ServerOp.OpenBags).U8((byte)bags.Count);
        foreach (var (link, col, order) in bags) w.U16((ushort)(short)link).U8((byte)col).U8((byte)order);
        return w;
    }

    /// <summary>Backpack pages of 20, the 15 equipment slots, the pages, then the quiver and the bag links.</summary>
    public static PacketWriter Inventory(Character c)
    {
        var w = new PacketWriter(ServerOp.Inventory, 256).U8((byte)(c.Backpack.Length / Rules.BackpackSize));
        foreach (var (id, count) in c.Equipment) w.U16(id).U16(count);
        foreach (var (id, count) in c.Backpack) w.U16(id).U16(count);
        w.U8((byte)c.Quiver.Length);
        foreach (var (id, count) in c.Quiver) w.U16(id).U16(count);
        w.U16((ushort)c.BagLinks.Count);
        foreach (int link in c.BagLinks) w.I32(link);
        return w;
    }

    /// <summary>Spells the character's vocation and level allow (the stand-in teaches no spells, so none is bought).</summary>
    public static PacketWriter KnownSpells(Character c)
    {
        var known = GameData.Default.SpellList
            .Where(s => s.Level <= c.Level && Rules.VocationMatches(s.Voc, c.Vocation)).ToList();
        var w = new PacketWriter(ServerOp.KnownSpells).U16((ushort)known.Count);
        foreach (var s in known) w.Str(s.Words);
        return w;
    }

    public static PacketWriter Conditions(Character c, long now)
    {
        var active = c.Conditions.Where(x => x.EndsAt > now).ToList();
        var w = new PacketWriter(ServerOp.Conditions).U8((byte)active.Count);
        foreach (var (type, endsAt) in active) w.U8((byte)type).U16((ushort)((endsAt - now) / 1000));
        return w;
    }

    public static PacketWriter TimeOfDay(bool night, int secondsToChange) =>
        new PacketWriter(ServerOp.TimeOfDay).U8((byte)(night ? 1 : 0)).U16((ushort)secondsToChange);

    public static PacketWriter Weather(Weather weather) => new PacketWriter(ServerOp.Weather).U8((byte)weather);

    public static PacketWriter Areas(WorldMap map)
    {
        var w = new PacketWriter(ServerOp.Areas).U8((byte)map.Areas.Count);
        foreach (var a in map.Areas)
            w.Str(a.Name).U16((ushort)a.X).U16((ushort)a.Y).U16((ushort)a.W).U16((ushort)a.H).U8((byte)(a.Dark ? 1 : 0));
        return w;
    }

    public static PacketWriter FightMode(Character c) => new PacketWriter(ServerOp.FightMode).U8(c.FightMode);

    public static PacketWriter VipList(IEnumerable<(string Name, bool Online)> entries)
    {
        var list = entries.ToList();
        var w = new PacketWriter(ServerOp.VipList).U8((byte)list.Count);
        foreach (var (name, online) in list) w.Str(name).U8((byte)(online ? 1 : 0));
        return w;
    }

    /// <summary>Members of the own party: entity id and whether it leads.</summary>
    public static PacketWriter PartyList(IEnumerable<(int Id, bool Leader)> members)
    {
        var list = members.ToList();
        var w = new PacketWriter(ServerOp.PartyList).U8((byte)list.Count);
        foreach (var (id, leader) in list) w.I32(id).U8((byte)(leader ? 1 : 0));
        return w;
    }

    /// <summary>One byte per Rules.Outfits entry: reward outfits only once earned.</summary>
    public static PacketWriter Outfits(Character c)
    {
        var w = new PacketWriter(ServerOp.Outfits).U8((byte)Rules.Outfits.Length);
        foreach (var (key, _) in Rules.Outfits)
            w.U8((byte)(!Rules.RewardOutfits.Contains(key) || c.Outfits.Contains(key) ? 1 : 0));
        return w;
    }

    /// <summary>The notice board's mark, then a mark per entity id (NPCs with something for the player).</summary>
    public static PacketWriter QuestMarks(byte boardMark, IEnumerable<(int Id, byte Mark)> marks)
    {
        var list = marks.ToList();
        var w = new PacketWriter(ServerOp.QuestMarks).U8(boardMark).U16((ushort)list.Count);
        foreach (var (id, mark) in list) w.I32(id).U8(mark);
        return w;
    }

    public static PacketWriter Buildings(IReadOnlyList<House> houses)
    {
        var w = new PacketWriter(ServerOp.Buildings).U8((byte)houses.Count);
        foreach (var h in houses)
            w.U16((ushort)h.X0).U16((ushort)h.Y0).U16((ushort)h.X1).U16((ushort)h.Y1).U8((byte)h.Storeys).U8((byte)h.Roof);
        return w.U8(0);   // no plain wall plots
    }

    public static PacketWriter GroundItems(int x, int y, List<(ushort Id, ushort Count)> items)
    {
        var w = new PacketWriter(ServerOp.GroundItems).U16((ushort)x).U16((ushort)y).U8((byte)items.Count);
        foreach (var (id, count) in items) w.U16(id).U16(count);
        if (items is CorpsePile corpse) w.U8(1).U8((byte)corpse.Kind).U16(corpse.Look).Str(corpse.Name);
        return w;
    }

    private static byte HpPercent(Creature c) => (byte)(c.MaxHp > 0 ? Math.Clamp(c.Hp * 100 / c.MaxHp, 0, 100) : 100);
}
