/*
 * A plain stand-in of the game server, for running and testing the client: fighting (D1–D11).
 * A player fights the monster it targets (Attack) every Rules.PlayerAttackMs while that monster is
 * in its weapon's reach; a monster whose data says aggressive goes for the nearest living player in
 * its sight (outside protection zones, on its level) and hits it every AttackMs. Spells are said
 * (Say) or aimed (CastAt) and follow their SpellDef: vocation, level, mana, cooldown (answered with
 * SpellCooldown), range and area; runes and potions are used from the backpack (CastAt). A killed
 * monster leaves a corpse with its rolled loot (a CorpsePile in World.GroundItems) and comes back
 * at its spawn after RespawnSec; a killed player loses Rules.DeathExpLoss of its experience and
 * waits for Respawn, which brings it back at the map's spawn. World.Fight runs the rounds from the
 * world's clock. The stand-in teaches no spells: a spell is known when vocation and level allow it.
 *
 * The stand-in's own formulas, from Rules: a melee or bow hit rolls 0 to (BaseAttack + weapon
 * attack) × WeaponSkillMultiplier × FightAttack[mode] and loses 0 to the monster's armor; a wand
 * rolls its damage for its mana. A monster's hit loses up to half the player's EffectiveArmor ×
 * FightArmor[mode] and is scaled by FightTaken[mode]. A spell rolls its basis (B SpellBase,
 * D ArcherBase, M and H MagicAttackBase) × min..max. Skills gain a try per swing (the weapon's
 * skill), per blocked hit (Defense) and per Rules.ManaPerMagicTry mana spent (Magic), × SkillRate.
 */
using Zenratro.Shared;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Server;

/// <summary>The items of a corpse: a ground pile that also tells the client what lies dead there.</summary>
public sealed class CorpsePile(EntityKind kind, ushort look, string name) : List<(ushort Id, ushort Count)>
{
    public EntityKind Kind { get; } = kind;
    public ushort Look { get; } = look;
    public string Name { get; } = name;
}

public sealed partial class Character
{
    /// <summary>Tries made toward the next level, per SkillType.</summary>
    public double[] SkillTries { get; } = new double[Rules.SkillCount];
}

public sealed partial class World
{
    private readonly List<(long At, Action Run)> _timers = new();
    /// <summary>When each monster (by id) may hit again.</summary>
    private readonly Dictionary<int, long> _hitAt = new();

    /// <summary>Runs <paramref name="run"/> at the first round at or after <paramref name="at"/>.</summary>
    internal void After(long at, Action run) => _timers.Add((at, run));

    /// <summary>One round: the players' swings and regeneration, the monsters' chase and hits, the timers due.</summary>
    internal void Fight(long now)
    {
        foreach (var s in Sessions) s.CombatTick(now);
        foreach (var m in Creatures.Values.Where(c => c.Kind == EntityKind.Monster).ToList())
            if (Creatures.ContainsKey(m.Id)) MonsterTurn(m, now);
        var due = _timers.Where(t => now >= t.At).ToList();
        _timers.RemoveAll(t => now >= t.At);
        foreach (var (_, run) in due) run();
    }

    internal static int Distance(Creature a, int x, int y) => Math.Max(Math.Abs(a.X - x), Math.Abs(a.Y - y));

    internal bool InPz(int x, int y) => Defs.IsProtectionZone(Map.GroundAt(x, y));

    /// <summary>To every player whose client knows the creature (its own player too).</summary>
    internal void ToWatchers(Creature c, PacketWriter packet)
    {
        foreach (var s in Sessions)
            if (s.Sees(c.Id)) s.Send(packet);
    }

    /// <summary>To every player with the tile in view.</summary>
    internal void ToViewers(int x, int y, PacketWriter packet)
    {
        foreach (var s in Sessions)
            if (s.Me is { } p && InView(p.X, p.Y, x, y)) s.Send(packet);
    }

    /// <summary>An aggressive monster steps toward the nearest prey in its sight, or hits it when next to it.</summary>
    private void MonsterTurn(Creature m, long now)
    {
        if (GameData.Default.Monster(m.Look) is not { Aggressive: true, Decor: false } def) return;
        var prey = Creatures.Values
            .Where(p => p.Session is not null && p.Hp > 0 && Distance(m, p.X, p.Y) <= def.Sight && !InPz(p.X, p.Y)
                && Map.ElevationAt(p.X, p.Y) == Map.ElevationAt(m.X, m.Y))
            .OrderBy(p => Distance(m, p.X, p.Y)).FirstOrDefault();
        if (prey is null) return;
        if (Distance(m, prey.X, prey.Y) > 1)
        {
            if (now >= m.NextMoveAt) Chase(m, prey, def, now);
            return;
        }
        m.NextMoveAt = Math.Max(m.NextMoveAt, now + def.AttackMs);   // it fights instead of strolling
        if (now < _hitAt.GetValueOrDefault(m.Id)) return;
        _hitAt[m.Id] = now + def.AttackMs;
        prey.Session!.HitBy(m, def, now);
    }

    /// <summary>One step on the shortest free way to a tile next to the prey, outside protection zones.</summary>
    private void Chase(Creature m, Creature prey, MonsterDef def, long now)
    {
        m.NextMoveAt = now + def.StepMs;
        var path = Pathfinder.Find(m.X, m.Y,
            (fx, fy, x, y) => Map.CanStep(fx, fy, x, y, Defs) && !InPz(x, y) && CreatureAt(x, y) is null,
            (x, y) => Math.Max(Math.Abs(prey.X - x), Math.Abs(prey.Y - y)) <= 1, 2000);
        if (path is not { Count: > 0 } || DirectionExtensions.FromOffset(path[0].x - m.X, path[0].y - m.Y) is not { } dir) return;
        (m.X, m.Y, m.Dir) = (path[0].x, path[0].y, (byte)dir);
        int stepMs = dir.StepDuration(def.StepMs);
        m.NextMoveAt = now + stepMs;
        foreach (var s in Sessions) s.MoveCreature(m, stepMs);
    }

    /// <summary>Takes amount from a monster (0 shows the kind alone, e.g. a miss); at 0 hp it dies for <paramref name="by"/>.</summary>
    internal void HurtMonster(Creature m, int amount, HitKind kind, Session? by, long now)
    {
        m.Hp = Math.Max(0, m.Hp - amount);
        if (amount > 0) by?.HuntDamage(amount);
        ToWatchers(m, Packets.Hit(m.Id, amount, kind));
        ToWatchers(m, Packets.EntityHealth(m));
        if (m.Hp > 0) return;
        Creatures.Remove(m.Id);
        _hitAt.Remove(m.Id);
        foreach (var s in Sessions) s.HideCreature(m.Id);
        if (GameData.Default.Monster(m.Look) is not { } def) return;
        LeaveCorpse(m, def, now);
        by?.Killed(def, m.Rare);
        After(now + def.RespawnSec * 1000L, () =>
        {
            var (x, y) = FreeTileNear(m.Home.X, m.Home.Y);
            var again = new Creature { Id = NextId(), Kind = EntityKind.Monster, Look = def.Id, Name = def.Name, X = x, Y = y, Hp = def.Hp, MaxHp = def.Hp,
                Home = m.Home, StepMs = def.StepMs };
            Add(again);
            foreach (var s in Sessions) s.ShowCreature(again);
        });
    }

    /// <summary>The corpse holds what lay on the tile and the loot rolled; after Rules.CorpseMs only the items stay.</summary>
    private void LeaveCorpse(Creature m, MonsterDef def, long now)
    {
        var at = (m.X, m.Y);
        var corpse = new CorpsePile(EntityKind.Monster, def.Id, def.Name);
        if (GroundItems.TryGetValue(at, out var lying)) corpse.AddRange(lying);
        foreach (var loot in def.Loot)
            if (Random.Shared.NextDouble() < loot.Chance)
                corpse.Add((GameData.Default.ItemsByKey[loot.Item].Id, (ushort)Random.Shared.Next(loot.Min, loot.Max + 1)));
        GroundItems[at] = corpse;
        ToViewers(m.X, m.Y, Packets.GroundItems(m.X, m.Y, corpse));
        After(now + Rules.CorpseMs, () =>
        {
            if (GroundItems.GetValueOrDefault(at) != corpse) return;
            if (corpse.Count == 0) GroundItems.Remove(at);
            else GroundItems[at] = [.. corpse];
            ToViewers(at.X, at.Y, Packets.GroundItems(at.X, at.Y, GroundItems.GetValueOrDefault(at) ?? []));
        });
    }
}

internal sealed partial class Session
{
    /// <summary>The cooldown key all runes share (the client's RuneKey).</summary>
    private const string RuneKey = "#runa";
    private const string InPzLine = "W strefie ochronnej nie możesz atakować.";
    private int _targetId;
    private long _swingAt, _regenAt;
    /// <summary>When each spell (by words) and the runes (RuneKey) may be used again.</summary>
    private readonly Dictionary<string, long> _readyAt = new();

    internal bool Sees(int id) => _seen.Contains(id);

    private bool Alive => _me is not null && _character is { Hp: > 0 };

    // ===== target and fight mode (D1–D4, D11) =====

    /// <summary>The monster to fight (a visible one, not from a protection zone), or 0 to stop; the client hears back what it targets.</summary>
    private void OnAttack(ref PacketReader r)
    {
        int id = r.I32();
        if (!Alive) return;
        if (id != 0 && World.InPz(_me!.X, _me.Y))
        {
            SystemLine(InPzLine);
            id = 0;
        }
        _targetId = World.Creatures.GetValueOrDefault(id) is { Kind: EntityKind.Monster } m && Sees(id)
            && GameData.Default.Monster(m.Look) is { Decor: false } ? id : 0;
        Send(Packets.Target(_targetId));
    }

    private void OnFightMode(ref PacketReader r)
    {
        byte mode = r.U8();
        if (_character is null || mode >= Rules.FightAttack.Length) return;
        _character.FightMode = mode;
        Send(Packets.FightMode(_character));
    }

    /// <summary>A round for this player: mana regeneration, then a swing at the target when due and in reach.</summary>
    internal void CombatTick(long now)
    {
        if (!Alive) return;
        var c = _character!;
        if (now >= _regenAt)
        {
            int maxMana = Rules.MaxMana(c.Level, c.Vocation);
            if (_regenAt > 0 && c.Mana < maxMana)
            {
                c.Mana = Math.Min(maxMana, c.Mana + Rules.ManaRegen(c.Level, c.Vocation));
                Send(Packets.PlayerStats(c));
            }
            _regenAt = now + Rules.PassiveRegenMs;
        }
        if (_targetId == 0 || now < _swingAt) return;
        if (World.Creatures.GetValueOrDefault(_targetId) is not { } m || !Sees(m.Id))
        {
            _targetId = 0;
            Send(Packets.Target(0));
            return;
        }
        var weapon = GameData.Default.Item(c.Equipment[(int)EquipSlot.Weapon].Id);
        int reach = weapon is { IsWand: true } ? Math.Max(weapon.Range, Rules.WandRange) : weapon is { IsRanged: true } ? weapon.Range : 1;
        if (Reach(m.X, m.Y, reach) is not null) return;
        _swingAt = now + Rules.PlayerAttackMs;
        var def = GameData.Default.Monster(m.Look)!;
        double mode = Rules.FightAttack[c.FightMode];
        if (weapon is { IsWand: true })
        {
            if (c.Mana < weapon.ManaCost) return;
            Spend(weapon.ManaCost);
            World.ToViewers(_me!.X, _me.Y, Packets.Projectile(_me.Id, m.X, m.Y, (byte)(weapon.Element == "fire" ? 1 : 3)));
            int roll = (int)Math.Round(Random.Shared.Next(weapon.DamageMin, weapon.DamageMax + 1) * mode);
            World.HurtMonster(m, Resisted(def, weapon.Element, roll), KindOf(weapon.Element), this, now);
            return;
        }
        var skill = weapon?.WeaponSkill ?? SkillType.Sword;
        int max = (int)Math.Round((Rules.BaseAttack + (weapon?.Attack ?? 0)) * Rules.WeaponSkillMultiplier(c.Skills[(int)skill].Level) * mode);
        int damage = Random.Shared.Next(max + 1) - Random.Shared.Next(def.Armor + 1);
        if (weapon is { IsRanged: true }) World.ToViewers(_me!.X, _me.Y, Packets.Projectile(_me.Id, m.X, m.Y, 2));
        Train(skill, 1);
        World.HurtMonster(m, Math.Max(0, damage), damage > 0 ? HitKind.Physical : HitKind.Miss, this, now);
    }

    /// <summary>Why the tile can't be struck from here, or null.</summary>
    private string? Reach(int x, int y, int range) =>
        World.InPz(_me!.X, _me.Y) || World.InPz(x, y) ? InPzLine
        : World.Map.ElevationAt(x, y) != World.Map.ElevationAt(_me.X, _me.Y) ? "Cel jest na innym poziomie."
        : World.Distance(_me, x, y) > range ? "Cel jest za daleko." : null;

    private static int Resisted(MonsterDef def, string? element, int damage) =>
        Math.Max(0, damage * (100 - def.Resist.GetValueOrDefault(element ?? "physical")) / 100);

    /// <summary>The hit colour of an element; holy is shown as the client's last elemental kind.</summary>
    private static HitKind KindOf(string? element) => element switch
    {
        "fire" => HitKind.Fire, "ice" => HitKind.Ice, "energy" => HitKind.Energy, "death" => HitKind.Death,
        "earth" or "holy" => HitKind.Earth, "poison" => HitKind.Poison, _ => HitKind.Physical,
    };

    private static SpellFx? Fx(string? name) => Enum.TryParse<SpellFx>(name, out var fx) ? fx : null;

    // ===== taking hits, death and respawn (D9, D10) =====

    /// <summary>A monster's hit on this player, less its guard; a hit fully guarded is a block.</summary>
    internal void HitBy(Creature m, MonsterDef def, long now)
    {
        var c = _character!;
        double scale = (m.Rare ? Rules.RareDamagePercent / 100.0 : 1)
            * (World.Event.Kind == 1 ? Rules.BloodMoonDamagePercent / 100.0 : 1)
            * (World.Event.Kind == 2 && def.Undead ? Rules.EclipseUndeadPercent / 100.0 : 1);
        int armor = c.Equipment.Sum(e => GameData.Default.Item(e.Id)?.Armor ?? 0);
        double guard = Rules.EffectiveArmor(armor, c.Skills[(int)SkillType.Defense].Level) * Rules.FightArmor[c.FightMode];
        int damage = (int)Math.Round((Random.Shared.Next(def.DamageMin, def.DamageMax + 1) * scale - Random.Shared.NextDouble() * guard / 2)
            * Rules.FightTaken[c.FightMode]);
        if (damage <= 0)
        {
            Train(SkillType.Defense, 1);
            World.ToWatchers(_me!, Packets.Hit(_me!.Id, 0, HitKind.Block));
            return;
        }
        Hurt(damage, HitKind.Physical, def.Name);
        if (c.Hp > 0 && def.Condition is { } condition && Random.Shared.NextDouble() < condition.Chance) Afflict(condition, def.Name, now);
    }

    private void Hurt(int amount, HitKind kind, string by)
    {
        var c = _character!;
        c.Hp = _me!.Hp = Math.Max(0, c.Hp - amount);
        World.ToWatchers(_me, Packets.Hit(_me.Id, amount, kind));
        World.ToWatchers(_me, Packets.EntityHealth(_me));
        Send(Packets.PlayerStats(c));
        if (c.Hp == 0) Die(by);
    }

    /// <summary>A monster's condition (poison, burning, …): the condition line, and its damage every interval while it lasts.</summary>
    private void Afflict(MonsterCondition condition, string by, long now)
    {
        var c = _character!;
        if (GameData.Default.Conditions.Values.FirstOrDefault(d => d.TypeName == condition.Type) is not { } def) return;
        long endsAt = now + (condition.DurationSec ?? def.DurationSec) * 1000L;
        c.Conditions.RemoveAll(x => x.Type == def.Type);
        c.Conditions.Add((def.Type, endsAt));
        Send(Packets.Conditions(c, now));
        var kind = def.Type == ConditionType.Poison ? HitKind.Poison : HitKind.Fire;
        for (long at = now + def.IntervalMs; def.IntervalMs > 0 && at <= endsAt; at += def.IntervalMs)
            World.After(at, () =>
            {
                if (Alive && c.Conditions.Contains((def.Type, endsAt))) Hurt(Random.Shared.Next(def.DamageMin, def.DamageMax + 1), kind, by);
            });
    }

    private void Die(string by)
    {
        var c = _character!;
        _targetId = 0;
        c.Conditions.Clear();
        long lost = (long)(c.Exp * Rules.DeathExpLoss);
        c.Exp -= lost;
        c.Level = Rules.LevelForExp(c.Exp);
        _me!.MaxHp = Rules.MaxHp(c.Level, c.Vocation);
        Send(Packets.PlayerStats(c));
        Send(Packets.Conditions(c, Environment.TickCount64));
        Send(Packets.Death($"Zabija cię {by}. Tracisz {lost} pkt doświadczenia."));
    }

    /// <summary>A dead player comes back at the map's spawn with full health and mana.</summary>
    private void OnRespawn()
    {
        if (_me is null || _character is not { Hp: <= 0 } c) return;
        c.Hp = _me.Hp = _me.MaxHp = Rules.MaxHp(c.Level, c.Vocation);
        c.Mana = Rules.MaxMana(c.Level, c.Vocation);
        var (x, y) = World.Map.Spawn;
        Teleport(x, y);
        World.ToWatchers(_me, Packets.EntityHealth(_me));
        Send(Packets.PlayerStats(c));
        Send(Packets.Inventory(c));
    }

    // ===== experience and skills (D9) =====

    internal void Killed(MonsterDef def, bool rare)
    {
        if (_me is null || _character is not { } c) return;
        long exp = (long)Rules.MonsterExp(def.Exp) * (rare ? Rules.RareExpMult : 1) * (World.Event.Kind == 1 ? Rules.BloodMoonExpPercent : 100) / 100;
        c.Kills[def.Id] = c.Kills.GetValueOrDefault(def.Id) + 1;
        if (c.Tracked.Contains(def.Id)) Send(Packets.BestiaryTrack(c));
        Send(Packets.Hit(_me.Id, (int)exp, HitKind.Exp));
        int before = c.Level;
        c.Exp += exp;
        c.Level = Rules.LevelForExp(c.Exp);
        if (c.Level > before)
        {
            c.Hp = _me.Hp = _me.MaxHp = Rules.MaxHp(c.Level, c.Vocation);
            c.Mana = Rules.MaxMana(c.Level, c.Vocation);
            Send(Packets.Announce($"Poziom {c.Level}!", $"Awansowałeś z poziomu {before} na poziom {c.Level}."));
            Send(Packets.KnownSpells(c));
        }
        Send(Packets.PlayerStats(c));
        MonsterKilled(def);
    }

    private void Train(SkillType skill, double tries)
    {
        var c = _character!;
        int i = (int)skill;
        var (level, pct) = c.Skills[i];
        if (skill == SkillType.Magic && level >= Rules.MagicCap(c.Vocation)) return;
        c.SkillTries[i] += tries * Rules.SkillRate(c.Vocation, skill);
        while (c.SkillTries[i] >= Rules.TriesForNextLevel(level, skill)) c.SkillTries[i] -= Rules.TriesForNextLevel(level++, skill);
        int newPct = (int)(c.SkillTries[i] * 100 / Rules.TriesForNextLevel(level, skill));
        if (level == c.Skills[i].Level && newPct == pct) return;
        if (level > c.Skills[i].Level)
            Send(Packets.Announce($"{Rules.SkillName(skill)}: {level}", $"Twoja umiejętność „{Rules.SkillName(skill)}” wzrasta do poziomu {level}."));
        c.Skills[i] = (level, newPct);
        Send(Packets.Skills(c));
    }

    private void Spend(int mana)
    {
        _character!.Mana -= mana;
        Train(SkillType.Magic, (double)mana / Rules.ManaPerMagicTry);
        Send(Packets.PlayerStats(_character));
    }

    internal void Heal(int amount)
    {
        var c = _character!;
        c.Hp = _me!.Hp = Math.Min(Rules.MaxHp(c.Level, c.Vocation), c.Hp + amount);
        HuntHealing(amount);
        World.ToWatchers(_me, Packets.Hit(_me.Id, amount, HitKind.Heal));
        World.ToWatchers(_me, Packets.EntityHealth(_me));
        Send(Packets.PlayerStats(c));
    }

    internal void RestoreMana(int amount)
    {
        var c = _character!;
        c.Mana = Math.Min(Rules.MaxMana(c.Level, c.Vocation), c.Mana + amount);
        World.ToWatchers(_me!, Packets.Hit(_me!.Id, amount, HitKind.Mana));
        Send(Packets.PlayerStats(c));
    }

    // ===== spells (D6, D8, D11) =====

    /// <summary>
    /// Spell words said aloud, alone or with a player's name (healing another). A spell cast is
    /// spoken like any Say line; a spell refused is not, its System line says why. False for plain
    /// speech.
    /// </summary>
    private bool CastSpoken(string text)
    {
        string said = text.Trim(), words = said.ToLowerInvariant();
        var spells = GameData.Default.Spells;
        if ((spells.GetValueOrDefault(words) ?? spells.Values.FirstOrDefault(s => words.StartsWith(s.Words + " "))) is not { } spell) return false;
        if (Alive && Cast(spell, said[spell.Words.Length..].Trim(), null, said) is { } refusal) SystemLine(refusal);
        return true;
    }

    /// <summary>A spell aimed at a tile (ClientOp.CastAt 0), or a rune or potion from the backpack (CastAt 1).</summary>
    private void OnCastAt(ref PacketReader r)
    {
        byte mode = r.U8();
        string words = mode == 0 ? r.Str().Trim().ToLowerInvariant() : "";
        int slot = mode == 0 ? -1 : r.U16();
        int x = r.U16(), y = r.U16();
        if (!Alive) return;
        string? refusal = mode != 0 ? UseAt(slot, x, y)
            : GameData.Default.Spells.GetValueOrDefault(words) is { } spell ? Cast(spell, "", (x, y), spell.Words)
            : "Nie znasz takiego czaru.";
        if (refusal is not null) SystemLine(refusal);
    }

    /// <summary>Casts the spell if the caster may: its words are spoken, mana and cooldown spent, then it acts. Else why not.</summary>
    private string? Cast(SpellDef spell, string name, (int X, int Y)? at, string said)
    {
        var c = _character!;
        long now = Environment.TickCount64;
        if (!spell.ForVocation(c.Vocation)) return $"Nie znasz czaru „{spell.Name}” – to czar dla: {Rules.VocationName(spell.Voc)}.";
        if (c.Level < spell.Level) return $"Czar „{spell.Name}” wymaga poziomu {spell.Level}.";
        if (now < _readyAt.GetValueOrDefault(spell.Words)) return "Ten czar jeszcze się nie odnowił.";
        if (c.Mana < spell.Mana) return "Za mało many.";
        Action act = () => Buff(spell);
        string? refusal = spell.RuneOnly ? MakeRunes(spell, out act)
            : spell.Heal ? Healing(spell, name, at, out act)
            : spell.Shape == "target" ? Striking(spell, at, out act)
            : spell.Shape == "area" ? Blasting(spell, at, out act)
            : null;
        if (refusal is not null) return refusal;
        Spend(spell.Mana);
        _readyAt[spell.Words] = now + spell.CooldownMs;
        Send(Packets.SpellCooldown(spell.Words, spell.CooldownMs));
        foreach (var s in World.Sessions)
            if (s.Me is { } p && Math.Abs(p.X - _me!.X) <= GameConstants.SayRangeX && Math.Abs(p.Y - _me.Y) <= GameConstants.SayRangeY)
                s.Send(Packets.Chat(_me.Id, _me.Name, said, ChatChannel.Say));
        act();
        return null;
    }

    /// <summary>A healing spell on the caster, or on the player named or aimed at (Rules.HealsOthers or an "ally" spell).</summary>
    private string? Healing(SpellDef spell, string name, (int X, int Y)? at, out Action act)
    {
        act = null!;
        var target = name.Length > 0 ? World.Player(name)
            : at is { } a && World.CreatureAt(a.X, a.Y) is { Session: not null } p ? p : _me!;
        if (target is not { Session: { } other, Hp: > 0 } || !Sees(target.Id)) return $"Nie widzisz gracza {name}.";
        if (target != _me && spell.Shape != "ally" && !Rules.HealsOthers(_character!.Vocation)) return $"Tylko {Rules.VocationName(4)} leczy innych.";
        if (World.Distance(_me!, target.X, target.Y) > Rules.HealOtherRange) return $"{target.Name} jest za daleko.";
        var c = _character!;
        int amount = spell.HealPct > 0 ? (int)(Rules.MaxHp(c.Level, c.Vocation) * spell.HealPct / 100)
            : (int)Math.Round(Power(spell) * spell.HealRateFor(c.Vocation));
        act = () =>
        {
            if (Fx(spell.Fx) is { } fx) World.ToWatchers(target, Packets.SpellEffect(target.Id, fx));
            other.Heal(amount);
        };
        return null;
    }

    /// <summary>A spell on one monster: the one aimed at, or the target.</summary>
    private string? Striking(SpellDef spell, (int X, int Y)? at, out Action act)
    {
        act = null!;
        var target = at is { } a ? World.CreatureAt(a.X, a.Y) : World.Creatures.GetValueOrDefault(_targetId);
        if (target is not { Kind: EntityKind.Monster } || !Sees(target.Id) || GameData.Default.Monster(target.Look) is not { Decor: false } def)
            return "Najpierw wybierz cel.";
        if (Reach(target.X, target.Y, spell.Range) is { } why) return why;
        act = () =>
        {
            long now = Environment.TickCount64;
            int power = Power(spell);
            if (spell.Projectile is { } projectile) World.ToViewers(_me!.X, _me.Y, Packets.Projectile(_me.Id, target.X, target.Y, (byte)projectile));
            if (Fx(spell.Fx) is { } fx) World.ToWatchers(target, Packets.SpellEffect(target.Id, fx));
            World.HurtMonster(target, Resisted(def, spell.Element, power), KindOf(spell.Element), this, now);
            if (spell.Dot is not { } dot) return;
            int tick = Resisted(def, spell.Element, Math.Max(1, (int)Math.Round(power * dot.Mult)));
            for (int i = 1; i <= dot.Ticks; i++)
                World.After(now + i * dot.TickMs, () =>
                {
                    if (World.Creatures.GetValueOrDefault(target.Id) == target) World.HurtMonster(target, tick, KindOf(spell.Element), this, Environment.TickCount64);
                });
        };
        return null;
    }

    /// <summary>A spell on an area: around the tile aimed at, the target (spells with a range) or the caster.</summary>
    private string? Blasting(SpellDef spell, (int X, int Y)? at, out Action act)
    {
        act = null!;
        var centre = at ?? (_me!.X, _me.Y);
        if (at is null && spell.Range > 1)
        {
            if (World.Creatures.GetValueOrDefault(_targetId) is not { } t) return "Najpierw wybierz cel.";
            centre = (t.X, t.Y);
        }
        if (Reach(centre.X, centre.Y, spell.Range) is { } why) return why;
        act = () => Blast(spell, centre.X, centre.Y, Environment.TickCount64);
        return null;
    }

    /// <summary>The effect on every tile of the area, and the spell's damage on every monster there.</summary>
    private void Blast(SpellDef spell, int cx, int cy, long now)
    {
        if (Fx(spell.FxCenter) is { } centreFx) World.ToViewers(cx, cy, Packets.TileEffect(cx, cy, centreFx));
        var fx = Fx(spell.Fx);
        foreach (var (dx, dy) in spell.AreaOffsets())
        {
            int x = cx + dx, y = cy + dy;
            if (!World.Map.InBounds(x, y)) continue;
            if (fx is { } f) World.ToViewers(x, y, Packets.TileEffect(x, y, f));
            if (World.CreatureAt(x, y) is { Kind: EntityKind.Monster } m && GameData.Default.Monster(m.Look) is { Decor: false } def)
                World.HurtMonster(m, Resisted(def, spell.Element, Power(spell)), KindOf(spell.Element), this, now);
        }
    }

    /// <summary>A timed buff on the caster (its condition line), with the spell's effect.</summary>
    private void Buff(SpellDef spell)
    {
        var c = _character!;
        long now = Environment.TickCount64;
        if (spell.Buff is { } buff && GameData.Default.Conditions.Values.FirstOrDefault(d => d.TypeName == buff.Key) is { } def)
        {
            c.Conditions.RemoveAll(x => x.Type == def.Type);
            c.Conditions.Add((def.Type, now + (buff.Ms > 0 ? buff.Ms : def.DurationSec * 1000L)));
            Send(Packets.Conditions(c, now));
        }
        if (Fx(spell.Fx) is { } fx) World.ToWatchers(_me!, Packets.SpellEffect(_me!.Id, fx));
    }

    /// <summary>A rune spell said aloud turns one rune stone from the backpack into its runes.</summary>
    private string? MakeRunes(SpellDef spell, out Action act)
    {
        act = null!;
        var c = _character!;
        var items = GameData.Default.ItemsByKey;
        if (spell.Craft is not { } craft || !items.TryGetValue(craft.Rune, out var rune)) return "Tego czaru nie da się rzucić.";
        ushort stone = items[craft.Stone].Id;
        int from = Array.FindIndex(c.Backpack, s => s.Id == stone && s.Count > 0);
        if (from < 0) return "Do tego czaru potrzebujesz kamienia runicznego.";
        int to = Array.FindIndex(c.Backpack, s => s.Id == rune.Id && s.Count + craft.Count <= rune.MaxStack);
        if (to < 0) to = c.Backpack[from].Count == 1 ? from : Array.FindIndex(c.Backpack, s => s.Count == 0);
        if (to < 0) return "Nie ma miejsca w plecaku na runy.";
        act = () =>
        {
            c.Backpack[from] = c.Backpack[from].Count > 1 ? (stone, (ushort)(c.Backpack[from].Count - 1)) : default;
            c.Backpack[to] = (rune.Id, (ushort)(c.Backpack[to].Id == rune.Id ? c.Backpack[to].Count + craft.Count : craft.Count));
            Send(Packets.Inventory(c));
            if (Fx(spell.FxCaster ?? spell.Fx) is { } fx) World.ToWatchers(_me!, Packets.SpellEffect(_me!.Id, fx));
        };
        return null;
    }

    /// <summary>The caster's roll of a spell: its basis × a factor between the spell's min and max.</summary>
    private int Power(SpellDef spell)
    {
        var c = _character!;
        var weapon = GameData.Default.Item(c.Equipment[(int)EquipSlot.Weapon].Id);
        int basis = spell.Basis switch
        {
            "B" => Rules.SpellBase(c.Skills[(int)(weapon?.WeaponSkill ?? SkillType.Sword)].Level, weapon?.Attack ?? 0, c.Level),
            "D" => Rules.ArcherBase(c.Skills[(int)SkillType.Distance].Level, weapon?.Attack ?? 0, 0, c.Level),
            _ => Rules.MagicAttackBase(c.Level, c.Skills[(int)SkillType.Magic].Level),
        };
        return Math.Max(1, (int)Math.Round(basis * (spell.Min + Random.Shared.NextDouble() * (spell.Max - spell.Min))));
    }

    // ===== runes and potions (D7) =====

    /// <summary>A rune fired at a tile, or a potion given to the player standing there; one piece is used up.</summary>
    private string? UseAt(int slot, int x, int y)
    {
        var c = _character!;
        if (slot >= c.Backpack.Length || c.Backpack[slot].Count == 0 || GameData.Default.Item(c.Backpack[slot].Id) is not { } item)
            return "Tego nie da się użyć.";
        if (item.InstantHp > 0 || item.InstantMana > 0)
        {
            if (World.CreatureAt(x, y) is not { Session: { } other, Hp: > 0 } p || !Sees(p.Id)) return "Miksturę można dać tylko graczowi.";
            if (World.Distance(_me!, x, y) > Rules.PotionOtherRange) return $"{p.Name} jest za daleko.";
            UseUp(slot);
            if (item.InstantHp > 0) other.Heal(item.InstantHp);
            if (item.InstantMana > 0) other.RestoreMana(item.InstantMana);
            return null;
        }
        if (item.Rune is null || GameData.Default.Spells.GetValueOrDefault(item.Rune) is not { } spell) return "Tego nie da się użyć.";
        long now = Environment.TickCount64;
        if (now < _readyAt.GetValueOrDefault(RuneKey)) return "Runy jeszcze się nie odnowiły.";
        if (Reach(x, y, spell.Range) is { } why) return why;
        UseUp(slot);
        _readyAt[RuneKey] = now + spell.CooldownMs;
        Send(Packets.SpellCooldown(RuneKey, spell.CooldownMs));
        Blast(spell, x, y, now);
        if (spell.Field is not { } field) return null;
        var type = field.Type == "poison" ? FieldType.Poison : FieldType.FireBig;
        int tick = Math.Max(1, (int)Math.Round(Power(spell) * field.Mult));
        World.ToViewers(x, y, Packets.Field(x, y, type));
        for (int i = 1; i <= field.Ticks; i++)
            World.After(now + i * field.TickMs, () =>
            {
                if (World.CreatureAt(x, y) is { Kind: EntityKind.Monster } m && GameData.Default.Monster(m.Look) is { Decor: false } def)
                    World.HurtMonster(m, Resisted(def, spell.Element, tick), KindOf(spell.Element), this, Environment.TickCount64);
            });
        World.After(now + field.Ms, () => World.ToViewers(x, y, Packets.Field(x, y, FieldType.None)));
        return null;
    }

    private void UseUp(int slot)
    {
        var c = _character!;
        var (id, count) = c.Backpack[slot];
        c.Backpack[slot] = count > 1 ? (id, (ushort)(count - 1)) : default;
        HuntSupply(id, 1);
        Send(Packets.Inventory(c));
    }
}

public static partial class Packets
{
    public static PacketWriter Target(int id) => new PacketWriter(ServerOp.Target).I32(id);

    public static PacketWriter Hit(int id, int amount, HitKind kind) => new PacketWriter(ServerOp.Hit).I32(id).I32(amount).U8((byte)kind);

    public static PacketWriter EntityHealth(Creature c) => new PacketWriter(ServerOp.EntityHealth).I32(c.Id).U8(HpPercent(c));

    public static PacketWriter Death(string text) => new PacketWriter(ServerOp.Death).Str(text);

    /// <summary>One cooldown: spell words (or the runes' key) and its length in ms.</summary>
    public static PacketWriter SpellCooldown(string key, int ms) => new PacketWriter(ServerOp.SpellCooldown).Str(key).I32(ms);

    public static PacketWriter SpellEffect(int id, SpellFx fx) => new PacketWriter(ServerOp.SpellEffect).I32(id).U8((byte)fx);

    public static PacketWriter TileEffect(int x, int y, SpellFx fx) => new PacketWriter(ServerOp.TileEffect).U16((ushort)x).U16((ushort)y).U8((byte)fx);

    public static PacketWriter Projectile(int shooterId, int x, int y, byte type) =>
        new PacketWriter(ServerOp.Projectile).I32(shooterId).U16((ushort)x).U16((ushort)y).U8(type);

    public static PacketWriter Field(int x, int y, FieldType type) => new PacketWriter(ServerOp.Field).U16((ushort)x).U16((ushort)y).U8((byte)type);

    public static PacketWriter Announce(string title, string text) => new PacketWriter(ServerOp.Announce).Str(title).Str(text);
}
