/*
 * Plays all of the client's sound and decides which music and background loops fit where the
 * player is. Setup builds the audio buses, two music players, two ambience players, one weather
 * player, one fire player and a pool of effect players, then loads and applies the saved volumes.
 * Game code calls the public On… handlers, which choose an effect name, play it and, for hits,
 * record the combat times that later drive the music mood. Every frame, _Process moves each loop's
 * volume toward its target and plays step sounds. Every 700 ms it samples the tiles around the
 * player to choose the music mood, the ambience, the weather loop and the fire volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Zenratro.Client.World;
using Zenratro.Shared.Game;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Client.Audio;

/// <summary>
/// Cały dźwięk gry: dwa odtwarzacze muzyki zmieniające się w krzyżowym
/// wyciszeniu, pętla otoczenia i pula odtwarzaczy efektów 2D. Reaguje na
/// zdarzenia protokołu i na teren pod graczem.
/// </summary>
public partial class AudioManager : Node
{
    /// <summary>
    /// Linear volumes from 0 to 1 per bus; they take effect only when ApplyVolumes runs, and Save
    /// writes them together with Muted and Footsteps.
    /// </summary>
    public float Master = 0.8f, Music = 0.55f, Ambient = 0.6f, Effects = 0.8f;
    public bool Muted;
    public bool Footsteps = true;
    /// <summary>
    /// When false, or when there is no local entity, _Process switches to title music and silences
    /// every background loop.
    /// </summary>
    public bool InGame;
    private const string CfgPath = "user://dzwiek.cfg";

    private ClientWorld? _world;
    private readonly AudioStreamPlayer[] _music = new AudioStreamPlayer[2];
    /// <summary>
    /// Index, 0 or 1, of the music player that currently fades toward full volume; StartTrack flips
    /// it so the other player fades out.
    /// </summary>
    private int _cur;
    private string _mood = "";
    private string _track = "";
    /// <summary>
    /// Per-player music level now and level wanted; _Process moves the first toward the second, so
    /// a crossfade is just two opposite targets.
    /// </summary>
    private readonly float[] _musicFade = new float[2], _musicTarget = new float[2];
    /// <summary>
    /// Time in milliseconds at which the next track starts after the current one ends; 0 means not
    /// scheduled yet.
    /// </summary>
    private double _nextTrackAt;

    private readonly AudioStreamPlayer[] _amb = new AudioStreamPlayer[2];
    private readonly string[] _ambName = { "", "" };
    private readonly float[] _ambFade = new float[2], _ambTarget = new float[2];
    private int _ambCur;
    private AudioStreamPlayer _weather = null!, _fire = null!;
    private string _weatherName = "";
    private float _weatherFade, _weatherTarget, _fireFade, _fireTarget;
    /// <summary>
    /// Set by UpdateEnvironment from the area name; while true, combat sounds and projectiles stay
    /// silent and music and ambience use the training choices.
    /// </summary>
    private bool _training;

    private readonly List<AudioStreamPlayer> _pool = new();
    private readonly Dictionary<string, AudioStream?> _cache = new();
    /// <summary>
    /// Last start time per effect name (not per variant), used by Play to drop repeats closer
    /// together than minGapMs.
    /// </summary>
    private readonly Dictionary<string, double> _lastPlayed = new();
    private readonly Dictionary<string, int> _variants = new();
    private readonly Random _rng = new();
    /// <summary>
    /// Start far in the past so that no combat or boss window counts as recent before the first
    /// hit.
    /// </summary>
    private double _lastCombat = -1e9, _bossSeen = -1e9, _combatStart;
    /// <summary>
    /// Step counter of the local entity at the last check; a change means at least one step was
    /// taken.
    /// </summary>
    private int _lastStep = -1;
    private int _lastStepId;
    private double _envAt, _nextHowl;
    private long _lastCash = -1;
    private readonly Dictionary<string, bool> _bossByName = new();
    private readonly Dictionary<string, string> _deathByName = new();
    /// <summary>
    /// Until this tick time, OnSpellFx plays nothing.
    /// </summary>
    private double _breathUntil;

    /// <summary>Lista muzyczna per nastrój; wybór losowy bez powtórki względem poprzednicy.</summary>
    private static readonly Dictionary<string, string[]> Moods = new()
    {
        ["title"] = new[] { "title" },
        ["town"] = new[] { "garum", "garum_2" },
        ["field"] = new[] { "field", "field_2" },
        ["night"] = new[] { "night" },
        ["cave"] = new[] { "cave", "cave_2" },
        ["desert"] = new[] { "desert" },
        ["snow"] = new[] { "snow" },
        ["sea"] = new[] { "sea" },
        ["volcano"] = new[] { "volcano" },
        ["battle"] = new[] { "battle" },
        ["boss"] = new[] { "boss" },
        ["training"] = new[] { "training" },
        ["jungle"] = new[] { "jungle" },
        ["swamp"] = new[] { "swamp" },
        ["wildwood"] = new[] { "wildwood" },
    };
    private string _fireName = "";

    /// <summary>
    /// Set by _Ready to the last AudioManager that became ready.
    /// </summary>
    public static AudioManager? Instance { get; private set; }

    public override void _Ready()
    {
        Instance = this;
        // Always keeps the fades and music scheduling running while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        // Magistrale, których nie dostarcza template.
        foreach (var bus in new[] { "Music", "Ambient", "Effects" })
        {
            // Any missing bus is appended at the end and routed into Master, so the Music, Ambient
            // and Effects volumes always exist for ApplyVolumes.
            if (AudioServer.GetBusIndex(bus) < 0)
            {
                AudioServer.AddBus();
                int n = AudioServer.BusCount - 1;
                AudioServer.SetBusName(n, bus);
                AudioServer.SetBusSend(n, "Master");
            }
        }
        for (int i = 0; i < 2; i++)
        {
            _music[i] = new AudioStreamPlayer { Bus = "Music" };
            AddChild(_music[i]);
            _amb[i] = new AudioStreamPlayer { Bus = "Ambient" };
            AddChild(_amb[i]);
        }
        _weather = new AudioStreamPlayer { Bus = "Ambient" };
        _fire = new AudioStreamPlayer { Bus = "Ambient" };
        AddChild(_weather);
        AddChild(_fire);
        // Fourteen effect players bound how many effects can sound at once; Play takes over a busy
        // one when all are in use.
        for (int i = 0; i < 14; i++)
        {
            var p = new AudioStreamPlayer { Bus = "Effects" };
            AddChild(p);
            _pool.Add(p);
        }
        // Saved settings must be loaded before ApplyVolumes so the buses start at the user's
        // levels, not the field defaults.
        Load();
        ApplyVolumes();
        // Wszystkie przyciski w grze (bez pól wyboru) klikają.
        GetTree().NodeAdded += n =>
        {
            // Only buttons added to the tree after this subscription get the click; check boxes
            // are excluded.
            if (n is BaseButton b && n is not CheckBox)
                b.Pressed += () => Play("click", 0.45f);
        };
    }

    public void Attach(ClientWorld world) => _world = world;

    public void ApplyVolumes()
    {
        void Set(string bus, float v)
        {
            // A bus that doesn't exist is skipped.
            int i = AudioServer.GetBusIndex(bus);
            if (i < 0) return;
            // The linear level is floored at 0.0001 (about -80 dB) because converting 0 to
            // decibels gives minus infinity; at 0.001 or below the bus is muted outright.
            AudioServer.SetBusVolumeDb(i, Mathf.LinearToDb(Math.Max(0.0001f, v)));
            AudioServer.SetBusMute(i, v <= 0.001f);
        }
        // Bus 0 is Master; Muted acts only here, so muting silences everything while the other bus
        // levels stay as they are.
        AudioServer.SetBusVolumeDb(0, Mathf.LinearToDb(Math.Max(0.0001f, Master)));
        AudioServer.SetBusMute(0, Muted || Master <= 0.001f);
        Set("Music", Music);
        Set("Ambient", Ambient);
        Set("Effects", Effects);
    }

    public void Save()
    {
        var c = new ConfigFile();
        c.SetValue("dzwiek", "ogolna", Master);
        c.SetValue("dzwiek", "muzyka", Music);
        c.SetValue("dzwiek", "otoczenie", Ambient);
        c.SetValue("dzwiek", "efekty", Effects);
        c.SetValue("dzwiek", "wyciszony", Muted);
        c.SetValue("dzwiek", "kroki", Footsteps);
        c.Save(CfgPath);
    }

    private void Load()
    {
        var c = new ConfigFile();
        // If the file is missing or can't be read, the field defaults stay; each key that is
        // absent falls back to its current value.
        if (c.Load(CfgPath) != Error.Ok) return;
        Master = (float)c.GetValue("dzwiek", "ogolna", Master);
        Music = (float)c.GetValue("dzwiek", "muzyka", Music);
        Ambient = (float)c.GetValue("dzwiek", "otoczenie", Ambient);
        Effects = (float)c.GetValue("dzwiek", "efekty", Effects);
        Muted = (bool)c.GetValue("dzwiek", "wyciszony", Muted);
        Footsteps = (bool)c.GetValue("dzwiek", "kroki", Footsteps);
    }

    private AudioStream? Stream(string path)
    {
        // Missing files are cached as null too, so a name that has no file costs only one
        // existence check.
        if (_cache.TryGetValue(path, out var s)) return s;
        s = ResourceLoader.Exists(path) ? GD.Load<AudioStream>(path) : null;
        _cache[path] = s;
        return s;
    }

    /// <summary>Liczba wariantów <c>{name}_1..n</c>; 0, gdy ich brak.</summary>
    private int Variants(string name)
    {
        if (_variants.TryGetValue(name, out int n)) return n;
        n = 0;
        while (ResourceLoader.Exists($"res://assets/audio/sfx/{name}_{n + 1}.ogg")) n++;
        _variants[name] = n;
        return n;
    }

    public void Play(string name, float volume = 1f, float pitchVar = 0.06f, double minGapMs = 60)
    {
        // Near-silent requests, such as PlayAt from 13 or more tiles away, return before the
        // repeat time is recorded, so they don't block a closer copy of the same sound.
        if (volume <= 0.01f) return;
        double now = Godot.Time.GetTicksMsec();
        // The gap is measured per name; for example, with a 60 ms gap a second step sound 40 ms
        // after the first is dropped.
        if (_lastPlayed.TryGetValue(name, out double last) && now - last < minGapMs) return;
        _lastPlayed[name] = now;
        int n = Variants(name);
        // Z wariantami: losowy wybór jednego z nich.
        string key = n > 0 ? $"res://assets/audio/sfx/{name}_{_rng.Next(1, n + 1)}.ogg"
            : $"res://assets/audio/sfx/{name}.ogg";
        AudioStream? s = Stream(key);
        if (s is null) return;
        // Prefers an idle player; otherwise takes the one furthest into its playback, cutting off
        // the sound that has run longest.
        var p = _pool.FirstOrDefault(x => !x.Playing)
                ?? _pool.OrderBy(x => x.GetPlaybackPosition()).Last();
        p.Stream = s;
        // The volume is clamped to 0.01–1.5 before conversion, so a call can boost up to 1.5
        // times, about +3.5 dB.
        p.VolumeDb = Mathf.LinearToDb(Math.Clamp(volume, 0.01f, 1.5f));
        // Pitch is chosen at random within ±pitchVar; the default 0.06 gives 0.94–1.06, and 0
        // gives exact pitch.
        p.PitchScale = 1f + ((float)_rng.NextDouble() * 2f - 1f) * pitchVar;
        p.Play();
    }

    /// <summary>Dźwięk w świecie: ściszany wraz z odległością od gracza.</summary>
    public void PlayAt(string name, int x, int y, float volume = 1f, double minGapMs = 60)
    {
        Entity? me = _world?.Me;
        // Without a local entity the sound plays at full requested volume with no distance
        // falloff.
        if (me is null) { Play(name, volume, 0.06f, minGapMs); return; }
        float d = MathF.Sqrt((x - me.X) * (x - me.X) + (y - me.Y) * (y - me.Y));
        // Distance is measured in tiles and falls off to silence at 13, and the factor is squared:
        // at 6.5 tiles near is 0.5 and volume is scaled by 0.25.
        float near = Math.Clamp(1f - d / 13f, 0f, 1f);
        Play(name, volume * near * near, 0.06f, minGapMs);
    }

    public void OnHit(Entity e, int amount, HitKind kind)
    {
        Entity? me = _world?.Me;
        // A hit counts as fighting when it lands on the local player or on the player's current
        // target; only such hits mark combat.
        bool self = me is not null && e.Id == me.Id;
        bool fighting = self || (_world is not null && e.Id == _world.TargetId);
        if (fighting && e.Kind is EntityKind.Player or EntityKind.Monster) MarkCombat(e);
        // Combat is still marked before this return, but in training nothing sounds.
        if (_training) return;  // sala treningowa: cisza bojowa
        switch (kind)
        {
            // Melee hits that dealt no damage make no sound.
            case HitKind.Physical when amount > 0:
                if (self) Play("player_hurt", 0.8f);
                else PlayAt("hit", e.X, e.Y, fighting ? 0.9f : 0.55f, 40);
                break;
            case HitKind.Miss: PlayAt("miss", e.X, e.Y, fighting ? 0.7f : 0.4f, 40); break;
            case HitKind.Block: PlayAt("block", e.X, e.Y, fighting ? 0.75f : 0.45f, 50); break;
        }
    }

    private void MarkCombat(Entity e)
    {
        double now = Godot.Time.GetTicksMsec();
        // A gap over 4 s since the last hit starts a new fight, which resets the 5 s wait before
        // battle music.
        if (now - _lastCombat > 4000) _combatStart = now;  // nowa walka, nie kontynuacja
        _lastCombat = now;
        // When the local player is the one hit, the boss check looks at the current target
        // instead.
        Entity? enemy = e.Kind == EntityKind.Monster ? e : _world?.Entities.GetValueOrDefault(_world.TargetId);
        if (enemy is not null && IsBoss(enemy.Name)) _bossSeen = now;
    }

    private bool IsBoss(string name)
    {
        // The result is cached per name, including false, so the monster list is scanned once per
        // name.
        if (_bossByName.TryGetValue(name, out bool b)) return b;
        b = GameData.Default.Monsters.Values.Any(m => m.Name == name && m.IsBoss);
        _bossByName[name] = b;
        return b;
    }

    public void OnEntityHealth(Entity e, byte hp)
    {
        // Only the health update that reaches 0 on a monster plays a death sound.
        if (hp == 0 && e.Kind == EntityKind.Monster)
            PlayAt(DeathSound(e.Name), e.X, e.Y, 0.7f, 80);
    }

    private string DeathSound(string name)
    {
        if (_deathByName.TryGetValue(name, out string? s)) return s;
        string? typ = GameData.Default.Monsters.Values.FirstOrDefault(m => m.Name == name)?.DeathSound;
        // The monster's own death sound is used only if at least one numbered file exists for it;
        // otherwise the generic one plays, and the result is cached per name.
        s = typ != null && Variants("monster_die_" + typ) > 0 ? "monster_die_" + typ : "monster_die";
        _deathByName[name] = s;
        return s;
    }

    public void OnProjectile(int type, Entity shooter)
    {
        if (_training) return;
        // Monster shots with an element get their own sound and skip the mapping used for players'
        // shots; any other shot falls through to it.
        if (shooter.Kind == EntityKind.Monster && MonsterElement(type) is { } mel)
        {
            PlayAt("monster_" + mel, shooter.X, shooter.Y, 0.75f, 60);
            return;
        }
        string? sfx = type switch
        {
            2 /* Arrow */ => "arrow",
            5 /* Axe */ or 12 /* Hammer */ => "throw",
            11 /* Boulder */ => "boulder",
            1 /* Fireball */ => "spell_fire",
            _ => null,
        };
        if (sfx is null) return;
        // Fire spells sound at 0.5, other projectiles at 0.6.
        PlayAt(sfx, shooter.X, shooter.Y, sfx == "spell_fire" ? 0.5f : 0.6f, 50);
    }

    /// <summary>Strzał potwora ma dźwięk swojego żywiołu, nie zaklęcia gracza.</summary>
    private string? MonsterElement(int projectile) => projectile switch
    {
        1 /* Fireball */ => "fire",
        3 /* Frost */ => "ice",
        4 /* Energy */ => "energy",
        6 /* Death */ => "death",
        7 /* Earth */ => "earth",
        _ => null,
    };

    /// <summary>
    /// Named world sounds repeat at most once every 3 s and vary less in pitch than other effects.
    /// </summary>
    public void OnWorldSound(string name) => Play(name, 0.9f, 0.04f, 3000);

    /// <summary>Dźwięk potwora; oddech (breath_) na chwilę wycisza efekty zaklęć.</summary>
    public void OnMonsterSound(string name, Entity monster)
    {
        // Starts a 900 ms window in which OnSpellFx stays silent.
        if (name.StartsWith("breath_")) _breathUntil = Godot.Time.GetTicksMsec() + 900;
        PlayAt(name, monster.X, monster.Y, name.StartsWith("breath_") ? 1.0f : 0.8f, 200);
    }

    public void OnSpellFx(SpellFx fx, int x, int y)
    {
        // Effect types not listed in the switch below play nothing.
        if (Godot.Time.GetTicksMsec() < _breathUntil) return;  // pod czyimś oddechem smoka nie
        string? sfx = fx switch
        {
            SpellFx.HealRain or SpellFx.ThunderbolttAura or SpellFx.Bloom
                or SpellFx.Drain or SpellFx.DrainSerpentHeal or SpellFx.DrainSpiderHeal
                or SpellFx.DrainWormHeal => "spell_heal",
            SpellFx.Light or SpellFx.Arc or SpellFx.ThunderGround or SpellFx.FireBarrier
                or SpellFx.HasteTornado or SpellFx.Whirl or SpellFx.Taunt => "spell_strike",
            SpellFx.FirewallPersistent or SpellFx.StoneSpike or SpellFx.Quake
                or SpellFx.Cleanse or SpellFx.FireRain => "spell_earth",
            SpellFx.FireBurst or SpellFx.ComboFire or SpellFx.FieryWeapon
                or SpellFx.WallField or SpellFx.FireRing => "spell_fire",
            SpellFx.Frost or SpellFx.IceBlock
                or SpellFx.PoisonBubbles or SpellFx.Blizzard => "spell_ice",
            SpellFx.Hail or SpellFx.Hailstone => "spell_energy",
            SpellFx.DeathHand or SpellFx.DeathMist or SpellFx.ManaDrainMonster
                or SpellFx.ShadowCloud
                or SpellFx.Curse => "spell_death",
            SpellFx.BloodyField or SpellFx.ToxicField => "spell_poison",
            SpellFx.EnergyRing or SpellFx.HealAura or SpellFx.ManaFountain
                or SpellFx.GazillionBubbles or SpellFx.Shield
                or SpellFx.TargetMark or SpellFx.ReleaseBlock
                or SpellFx.Lifted => "spell_buff",
            SpellFx.Arrow => "arrow",
            SpellFx.Splash => "splash",
            _ => null,
        };
        if (sfx is not null) PlayAt(sfx, x, y, 0.75f, 150);
    }

    public void OnDeath()
    {
        // The music fades out and the mood is cleared, so the next environment check starts a
        // fresh track for the current place.
        StopMusic();
        Play("death", 0.9f, 0f);
        _nextTrackAt = Godot.Time.GetTicksMsec() + 12000;
    }

    public void OnAnnounce(string title)
    {
        // Picks the sound by the title's text: a level prefix, a completion word or a set prefix;
        // any other title gets the skill sound.
        if (title.StartsWith("Poziom")) Play("levelup", 0.9f, 0f);
        else if (title.Contains("ukończone") || title.StartsWith("Komplet")) Play("quest", 0.85f, 0f);
        else Play("skillup", 0.75f, 0f);
    }

    public void OnSystemText(string text)
    {
        if (text.StartsWith("Zadanie wykonane")) Play("quest", 0.85f, 0f, 1000);
    }

    public void OnPrivateMessage() => Play("pm", 0.8f, 0f, 400);

    public void OnUseItem(ItemDef def)
    {
        if (def.InstantHp > 0 || def.InstantMana > 0) Play("drink", 0.7f);
        else if (def.Heal > 0 || def.Buff is not null) Play("eat", 0.7f);
    }

    public void OnGather(string objectName)
    {
        if (objectName is "tree" or "pine" or "elf_tree") Play("chop", 0.7f);
        else Play("dig", 0.7f);
    }

    public void OnTileUpdate(int x, int y, ushort oldObj, ushort newObj)
    {
        // An update that leaves the object unchanged makes no sound.
        if (oldObj == newObj) return;
        string a = ObjName(oldObj), b = ObjName(newObj);
        // A door or gate on either side gives the door sound; a chest gives its sound only when it
        // becomes open.
        if (a.Contains("door") || b.Contains("door") || a.StartsWith("gate") || b.StartsWith("gate"))
            PlayAt("door", x, y, 0.7f, 200);
        else if (b.Contains("chest_open") || (a.Contains("chest") && b.Contains("open")))
            PlayAt("chest", x, y, 0.7f, 200);
    }

    public void OnInventory(ClientWorld world)
    {
        long cash = 0;
        foreach (var s in world.Backpack)
        {
            // Empty slots and unknown items add nothing to the total.
            if (s.Id == 0) continue;
            var d = GameData.Default.Item(s.Id);
            if (d is null) continue;
            // Coin values are counted in gold: 1, 100 and 10 000 each; for example 3 platinum and
            // 50 gold give 350.
            cash += d.Key switch
            {
                "gold" => s.Count, "platinum_coin" => s.Count * 100L, "mithril_coin" => s.Count * 10000L,
                _ => 0,
            };
        }
        // Plays only when the total rises, and never on the first snapshot, while _lastCash is
        // still -1.
        if (_lastCash >= 0 && cash > _lastCash) Play("coins", 0.6f, 0.04f, 150);
        _lastCash = cash;
    }

    public void OnEquip() => Play("equip", 0.6f, 0.05f, 120);

    private static string ObjName(ushort id)
        => id != 0 && TileDefs.Default.Objects.TryGetValue(id, out var d) ? d.Name : "";

    // --- MUZYKA ---

    private void StopMusic() { _musicTarget[0] = _musicTarget[1] = 0; _mood = ""; }

    /// <summary>
    /// Repeating the same mood does nothing, so calling this every environment check doesn't
    /// restart the music.
    /// </summary>
    private void SetMood(string mood)
    {
        if (mood == _mood) return;
        _mood = mood;
        StartTrack();
    }

    private void StartTrack()
    {
        // The mood must be a key of Moods, or the lookup throws.
        var pool = Moods[_mood];
        // With more than one track the current one is excluded, so a mood with two tracks
        // alternates between them.
        string pick = pool.Length == 1 ? pool[0] : pool.Where(t => t != _track).OrderBy(_ => _rng.Next()).First();
        var s = Stream("res://assets/audio/music/" + pick + ".ogg");
        // If the file is missing, the current player keeps playing and the mood stays recorded.
        if (s is null) return;
        _musicTarget[_cur] = 0;
        _cur = 1 - _cur;
        var p = _music[_cur];
        p.Stream = s;
        // The new player starts silent and fades in while the old one fades to 0, a crossfade of
        // about 2.5 s.
        p.VolumeDb = -60;
        _musicFade[_cur] = 0;
        _musicTarget[_cur] = 1;
        p.Play();
        _track = pick;
        _nextTrackAt = 0;
        GD.Print($"Muzyka: {_mood} ({pick})");
    }

    /// <summary>Pętla tła bez krzyżowego wyciszenia; głośność ustawia <c>_Process</c>.</summary>
    private void SetLoop(AudioStreamPlayer p, string name, ref string current)
    {
        // The same name does nothing; an empty name is recorded but leaves the player as it is,
        // and its volume comes only from the caller's target.
        if (current == name) return;
        current = name;
        if (name == "") return;
        var s = Stream("res://assets/audio/ambient/" + name + ".ogg");
        // Ambient files are forced to loop, so the player never stops by itself.
        if (s is AudioStreamOggVorbis ov) ov.Loop = true;
        p.Stream = s;
        if (s is not null) p.Play();
    }

    private void SetAmbient(string name)
    {
        // Same name: only the target is set again, which lets an ambience that is fading out come
        // back.
        if (_ambName[_ambCur] == name) { _ambTarget[_ambCur] = name != "" ? 1 : 0; return; }
        _ambTarget[_ambCur] = 0;
        _ambCur = 1 - _ambCur;
        _ambName[_ambCur] = name;
        GD.Print("Otoczenie: " + (name == "" ? "cisza" : name));
        // Silence takes the other slot with a target of 0, so the old ambience still fades out
        // over about 2 s.
        if (name == "") { _ambTarget[_ambCur] = 0; return; }
        var s = Stream("res://assets/audio/ambient/" + name + ".ogg");
        if (s is AudioStreamOggVorbis ov) ov.Loop = true;
        var p = _amb[_ambCur];
        p.Stream = s;
        p.VolumeDb = -60;
        _ambFade[_ambCur] = 0;
        _ambTarget[_ambCur] = 1;
        if (s is not null) p.Play();
    }

    // --- PĘTLA ---

    public override void _Process(double delta)
    {
        double now = Godot.Time.GetTicksMsec();
        float dt = (float)delta;

        for (int i = 0; i < 2; i++)
        {
            // Moving by dt/2.5 per frame takes 2.5 s to go from 0 to full; ambience takes 2 s,
            // weather 3 s and fire 1 s.
            _musicFade[i] = Mathf.MoveToward(_musicFade[i], _musicTarget[i], dt / 2.5f);
            // The 0.0005 floor keeps the decibel value finite when the level reaches 0.
            _music[i].VolumeDb = Mathf.LinearToDb(Math.Max(0.0005f, _musicFade[i]));
            // A player is stopped only when it is faded out and meant to stay off, not when it is
            // about to fade in.
            if (_musicFade[i] <= 0.001f && _music[i].Playing && _musicTarget[i] == 0) _music[i].Stop();
            _ambFade[i] = Mathf.MoveToward(_ambFade[i], _ambTarget[i], dt / 2f);
            // Ambience never goes above 0.8 of its bus.
            _amb[i].VolumeDb = Mathf.LinearToDb(Math.Max(0.0005f, _ambFade[i] * 0.8f));
            if (_ambFade[i] <= 0.001f && _amb[i].Playing && _ambTarget[i] == 0) _amb[i].Stop();
        }
        _weatherFade = Mathf.MoveToward(_weatherFade, _weatherTarget, dt / 3f);
        _weather.VolumeDb = Mathf.LinearToDb(Math.Max(0.0005f, _weatherFade));
        _fireFade = Mathf.MoveToward(_fireFade, _fireTarget, dt / 1f);
        _fire.VolumeDb = Mathf.LinearToDb(Math.Max(0.0005f, _fireFade));

        // Następny utwór po ciszy; krótsza w walce i na tytule.
        var p = _music[_cur];
        // A music track that ended by itself while still wanted schedules the next one instead of
        // starting it at once.
        if (_mood != "" && !p.Playing && _musicTarget[_cur] > 0)
        {
            // Battle, boss, title and training wait 0.5 s; other moods wait a random 20–50 s of
            // silence.
            if (_nextTrackAt == 0) _nextTrackAt = now + (_mood is "battle" or "boss" or "title" or "training" ? 500 : 20000 + _rng.Next(30000));
            else if (now >= _nextTrackAt) StartTrack();
        }

        Entity? me = _world?.Me;
        if (!InGame || me is null)
        {
            SetMood("title");
            SetAmbient("");
            _weatherTarget = 0;
            _fireTarget = 0;
            // Resetting the cash total keeps the first inventory after entering the game from
            // playing the coin sound.
            _lastCash = -1;
            return;
        }

        // Krok gracza.
        Steps();

        // Otoczenie co 700 ms.
        if (now - _envAt < 700) return;
        _envAt = now;
        UpdateEnvironment(now);
    }

    private void Steps()
    {
        var me = _world!.Me!;
        // A new local entity id only sets the baseline, so no step sounds on login or switch.
        if (me.Id != _lastStepId) { _lastStepId = me.Id; _lastStep = me.StepCount; return; }
        // Several steps since the last frame still give one sound.
        if (me.StepCount == _lastStep) return;
        _lastStep = me.StepCount;
        if (!Footsteps || _world.Map is null) return;
        string ground = GroundName(_world.Map.GroundAt(me.X, me.Y));
        string mat = ground switch
        {
            "grass" => "grass",
            "sand" or "dune" or "desert_floor" or "ash" => "sand",
            "snow" or "ice" => "snow",
            "floor" or "deck" or "tavern_floor" or "bank_floor" or "shop_floor" or "magic_floor"
                or "elf_floor" or "bridge" or "carpet" or "chapel_carpet" => "wood",
            "temple_floor" or "marble_floor" or "chapel_floor" or "tomb_floor" or "cave_floor"
                or "rock_floor" or "ruin_floor" or "cliff_edge" or "sewer_floor" or "cobble"
                or "basalt" or "pyramid_stone" or "sandstone_floor" => "stone",
            _ => "dirt",
        };
        Play("step_" + mat, 0.32f, 0.08f, 90);
    }

    private static string GroundName(ushort id)
        => TileDefs.Default.Ground.TryGetValue(id, out var d) ? d.Name : "";

    private void UpdateEnvironment(double now)
    {
        var w = _world!;
        Entity me = w.Me!;
        WorldMap? m = w.Map;
        MapArea? area = w.CurrentArea;
        string aname = area?.Name ?? "";
        bool dark = area?.Dark == true;
        int total = 0, water = 0, sand = 0, snow = 0, lava = 0;
        int palm = 0, mud = 0, cobweb = 0, forest = 0, safe = 0;
        float nearFire = 99f;
        bool indoor = false;
        if (m is not null)
        {
            indoor = TileDefs.Default.IsIndoor(m.GroundAt(me.X, me.Y));
            // Samples a 17 × 17 square around the player; tiles off the map are skipped and left
            // out of the total, so fractions stay right at map edges.
            for (int dy = -8; dy <= 8; dy++)
            for (int dx = -8; dx <= 8; dx++)
            {
                int x = me.X + dx, y = me.Y + dy;
                if (!m.InBounds(x, y)) continue;
                total++;
                string g = GroundName(m.GroundAt(x, y));
                switch (g)
                {
                    case "water": water++; break;
                    case "sand" or "dune" or "desert_floor" or "sandstone_floor": sand++; break;
                    case "snow" or "ice": snow++; break;
                    case "lava" or "ash" or "basalt" or "lava_floor": lava++; break;
                    case "mud": mud++; break;
                }
                // Counts protection-zone tiles; above 12 % of the square, about 35 of 289 tiles,
                // the place counts as a town.
                if (TileDefs.Default.IsProtectionZone(m.GroundAt(x, y))) safe++;
                string obj = ObjName(m.ObjectAt(x, y));
                // Objects are checked in order, so a palm never also counts as forest; swamp
                // objects add to the mud ground count.
                if (obj is "palm" or "jungle_tree" or "lizard_hut") palm++;
                else if (obj is "bog_lantern" or "peat_stack" or "reeds" or "swamp_tree") mud++;
                else if (obj is "spider_web_big" or "web_cocoon" or "spider_web") cobweb++;
                else if (obj.Contains("tree") || obj.Contains("pine") || obj == "fir") forest++;
                if (obj is "campfire" or "brazier_lit" or "fireplace" or "lava_vent"
                    or "forge_furnace" or "ember_brazier" or "temple_brazier" or "brick_kiln")
                    nearFire = Math.Min(nearFire, MathF.Sqrt(dx * dx + dy * dy));
            }
        }
        // With no sampled tiles every fraction is 0, so fraction tests fail and the count tests
        // decide.
        float Frac(int n) => total == 0 ? 0f : (float)n / total;
        bool coast = aname.Contains("Pirack") || aname.Contains("Przystań")
                     || aname.Contains("Archipelag") || aname.Contains("Wysp");
        bool volcanic = aname.Contains("magm") || aname.Contains("wulkan") || aname.Contains("Wulkan");
        _training = aname == "Sala Treningowa";

        string mood;
        // Checked in order: training, then boss if a hit came within 6 s and a boss was seen
        // within 15 s, then battle if the fight has lasted over 5 s.
        if (_training) mood = "training";
        else if (now - _lastCombat < 6000 && now - _bossSeen < 15000) mood = "boss";
        else if (now - _lastCombat < 6000 && now - _combatStart > 5000) mood = "battle";
        else if (_mood is "battle" or "boss" && now - _lastCombat < 10000) mood = _mood;
        else if (volcanic || Frac(lava) > 0.2f) mood = "volcano";
        else if (dark) mood = "cave";
        else if (Frac(safe) > 0.12f) mood = Frac(sand) > 0.15f ? "desert" : (coast ? "sea" : "town");
        else if (Frac(sand) > 0.35f) mood = "desert";
        else if (Frac(snow) > 0.3f) mood = "snow";
        else if (palm >= 8) mood = "jungle";
        else if (Frac(mud) > 0.25f) mood = "swamp";
        else if (cobweb >= 3) mood = "wildwood";
        else if (coast || Frac(water) > 0.35f) mood = "sea";
        else mood = w.Night ? "night" : "field";
        SetMood(mood);

        string ambient;
        if (_training) ambient = "";
        else if (lava > 0 && (dark || volcanic || Frac(lava) > 0.1f)) ambient = "lava";
        else if (dark) ambient = "cave";
        else if (indoor) ambient = "";
        else if (Frac(snow) > 0.3f) ambient = "wind";
        else if (Frac(sand) > 0.35f) ambient = "desert";
        else if (Frac(water) > 0.15f) ambient = "waves";
        else if (w.Night) ambient = "";
        else if (Frac(safe) <= 0.12f) ambient = "birds";
        else ambient = "";
        SetAmbient(ambient);

        // Wycie wilków co jakiś czas nocą w lesie, z dala od strefy ochronnej.
        if (w.Night && !dark && !indoor && !_training && forest >= 25 && Frac(safe) < 0.05f && now >= _nextHowl)
        {
            // The first time the conditions hold, only a time is set, so a howl never sounds on
            // arrival; later howls come 60–180 s apart.
            if (_nextHowl > 0) Play("wolf_howl", 0.35f + (float)_rng.NextDouble() * 0.25f, 0.08f, 30000);
            _nextHowl = now + 60000 + _rng.NextDouble() * 120000;
        }

        string weather = dark ? "" : w.Weather switch
        {
            Zenratro.Shared.Protocol.Weather.Rain => "rain",
            Zenratro.Shared.Protocol.Weather.Storm => "storm",
            Zenratro.Shared.Protocol.Weather.Sandstorm => "desert",
            _ => "",
        };
        // Pogoda jako pętla; bez pogody poprzednia pętla jest tylko wyciszana.
        if (weather != "") SetLoop(_weather, weather, ref _weatherName);
        // Weather is quieter indoors, 0.35 instead of 0.9.
        _weatherTarget = weather == "" ? 0 : (indoor ? 0.35f : 0.9f);

        // The fire loop is loaded and started once and keeps running; only its volume changes.
        SetLoop(_fire, "fire", ref _fireName);
        // Fire volume falls off linearly to 0 at 7 tiles and peaks at 0.9; at 3.5 tiles it is
        // 0.45.
        _fireTarget = nearFire < 7f ? Math.Clamp(1f - nearFire / 7f, 0f, 1f) * 0.9f : 0f;
    }
}
