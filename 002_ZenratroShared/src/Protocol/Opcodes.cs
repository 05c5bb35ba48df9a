/*
 * Lists the one-byte message codes of the client–server protocol, together with the small enums
 * their payloads carry. Client requests use codes 1–32 and server messages use 101–164, so the two
 * ranges never overlap. The trailing comments give each payload's field order, which the writer
 * and the reader must follow exactly. Some payload bytes hold values of other enums, such as
 * InventoryAction, MarketAction, CraftAction, FieldType and SpellFx, so those enums' numbers are
 * part of the wire format too.
 */
namespace Zenratro.Shared.Protocol;

/// <summary>
/// Every value is explicit, and 32 is the highest in use. A new request takes an unused number,
/// because renumbering would break older peers.
/// </summary>
public enum ClientOp : byte
{
    Login = 1,          // ushort version, string account, string password, byte create (1 = create account if new)
    Move = 2,           // byte direction
    Say = 3,            // string text (chat line, spell words or a "/command args" line)
    /// <summary>
    /// The id is an unsigned 32-bit entity id. The value 0 is reserved to drop the current target
    /// and is never treated as an entity here.
    /// </summary>
    Attack = 4,         // uint32 targetEntityId (0 = clear)
    /// <summary>
    /// The index byte picks one item within the stack on that tile, so at most 255 stack positions
    /// per tile can be addressed; 255 takes the whole pile.
    /// </summary>
    PickUp = 5,         // ushort x, ushort y, byte index (255 = all) — take from a ground pile or corpse
    /// <summary>
    /// The action byte is an InventoryAction, numbered from UseBackpack = 1 through QuickMove = 9.
    /// </summary>
    Inventory = 6,      // byte action (InventoryAction), then: UseBackpack, Unequip, UseEquipped, QuickMove ushort slot; Move ushort from, ushort to [, ushort count]; Throw ushort from, ushort x, ushort y, ushort count; PickTo ushort x, ushort y, byte index, ushort to, ushort count; MoveGround ushort x, ushort y, byte index, ushort toX, ushort toY, ushort count
    Respawn = 7,
    NpcTalk = 8,        // int32 npcId, byte option (255 = greet) [, int32 quantity, string text] — greet or pick a dialog option
    UseTile = 9,        // ushort x, ushort y (ropes, shovels, Tools, portals)
    /// <summary>
    /// The action byte is a MarketAction, numbered from 0: Search 0, Details 1, Buy 2, Sell 3,
    /// Cancel 4, Close 5.
    /// </summary>
    Market = 10,        // byte action (MarketAction), ...
    CastAt = 11,        // byte 0, string words, ushort x, ushort y (spell) | byte 1, ushort backpackSlot, ushort x, ushort y (rune or potion) — cast at a tile
    /// <summary>
    /// The action byte is a bare number from 1 to 3 with no enum of its own, unlike Inventory,
    /// Market and Craft.
    /// </summary>
    Vip = 12,           // byte action (1=add,2=remove,3=request list), string name
    /// <summary>
    /// ServerOp.FightMode sends the same byte back.
    /// </summary>
    FightMode = 13,     // byte mode (0=attack,1=balanced,2=defend)
    Turn = 14,          // byte direction
    Inspect = 15,       // int32 entityId — look at a creature, no auto-stop
    QuestLog = 16,      // ask the server to send the quest log
    PrivateMessage = 17, // string recipient, string text
    Logout = 18,        // client closing — persist and drop
    /// <summary>
    /// The first byte is a CraftAction, Book 0, Craft 1 or Upgrade 2, and it decides which fields
    /// follow.
    /// </summary>
    Craft = 19,         // byte action (CraftAction), then: Book nothing; Craft string key, ushort count; Upgrade ushort slot
    Weekly = 20,        // byte action: 1 = request the Weekly Task board, 2 = reroll (string key)
    PushPlayer = 21,    // int32 target entity id, ushort x, ushort y — Push that creature onto that adjacent tile
    Build = 22,         // byte 1 — build/upgrade a modular building at the player's tile
    Beehive = 23,       // ushort x, ushort y, byte kind (1 all, 2 honey, 3 wax) — harvest the beehive at that tile
    OpenBags = 24,      // byte count (at most 40), then per bag: ushort link, byte column, byte order — open the configured set of bags (main panel)
    OutfitColors = 25,  // int32 head, body, legs, feet — change outfit colors
    /// <summary>
    /// First step of a two-step sign-in. The server replies with CharacterList, AskEmail or
    /// TwoFactorRequired, and the client then answers on the same connection with SelectCharacter
    /// or CreateCharacter.
    /// </summary>
    AccountLogin = 26,  // ushort version, string account, password [, string code] — log in as an OWNER ACCOUNT (then SelectCharacter)
    SelectCharacter = 27, // int32 characterId — pick a character on the signed-in account (same connection)
    CreateAccount = 28, // ushort version, string account, password — create an owner account
    CreateCharacter = 29, // string name — create a character on the signed-in account
    BindEmail = 30,     // string email, string password, string repeated password ("" until asked) — bind or replace the signed-in account's email (recovery + 2FA)
    Talent = 31,        // byte action: 0 = request the talent picker, 1 = spend (string key), 2 = reset
    OpenBag = 32,       // byte source, then: depot or viewed bag ushort index; ground tile ushort x, ushort y, byte index; 3 = up, 4 = close — answered by BagView
}

/// <summary>Sub-actions of <see cref="ClientOp.Craft"/>.</summary>
public enum CraftAction : byte { Book, Craft, Upgrade }
/// <summary>Sub-actions of <see cref="ClientOp.Inventory"/>.</summary>
public enum InventoryAction : byte { UseBackpack = 1, Unequip, DropBackpack, UseEquipped, Move, Throw, PickTo, MoveGround, QuickMove }
public enum ContainerSource : byte { Depot, ViewedContainer, Ground }   // source byte of ClientOp.OpenBag; 3 = up, 4 = close
/// <summary>Sub-actions of <see cref="ClientOp.Market"/>.</summary>
public enum MarketAction : byte { Search, Details, Buy, Sell, Cancel, Close }

/// <summary>
/// Codes start at 101 and run without gaps to 164.
/// </summary>
public enum ServerOp : byte
{
    LoginOk = 101,        // int32 myId, ushort mapWidth, ushort mapHeight, ushort stepMs
    LoginFail = 102,      // string reason
    MapChunk = 103,
    EntityAdd = 104,      // int32 id, byte kind (EntityKind), ushort look, string name, ushort x, ushort y, byte dir, byte hpPercent [, 4x int32 colours (Player, Statue)] [, byte mount] [, byte fameRank] (Player) [, byte rare] (Monster)
    EntityRemove = 105,   // int32 id
    EntityMove = 106,     // int32 id, ushort x, ushort y, byte dir, ushort stepMs
    /// <summary>
    /// Same payload layout as EntityMove without the step time; only the code tells them apart.
    /// </summary>
    EntityTeleport = 107, // int32 id, ushort x, ushort y, byte dir
    Chat = 108,           // int32 speakerId, string from, string text, byte channel (ChatChannel) [, string partner] (PrivateReceive)
    /// <summary>
    /// Only a percentage in a single byte is sent, never absolute hit points.
    /// </summary>
    EntityHealth = 109,   // uint32 id, byte percent
    Hit = 110,            // int32 entityId, int32 amount, byte kind (HitKind)
    /// <summary>
    /// Hit points, level, attack, armor and mana are unsigned 16-bit, experience signed 64-bit.
    /// </summary>
    PlayerStats = 111,    // ushort hp, maxHp, level, int64 exp, expThisLevel, expNextLevel, ushort attack, armor, mana, maxMana, byte vocation [, byte promoted, ushort talentPoints]
    Inventory = 112,      // byte pages, 15x (ushort id, ushort count) equipment, pages x 20x (ushort id, ushort count) backpack [, byte n, n x (ushort id, ushort count) quiver] [, ushort n, n x int32 bag links]
    GroundItems = 113,    // ushort x, ushort y, byte n, n x (ushort id, ushort count) [, byte 1, byte corpseKind (EntityKind), ushort look, string name]
    Target = 114,         // int32 id (0 = none)
    Conditions = 115,     // byte n, n x (byte type (ConditionType), ushort secondsLeft)
    Death = 116,          // string text shown on the death screen
    NpcDialog = 117,      // int32 npcId, string npcName, string text, byte close, byte n, n x string button [, n x (int32, int32, int32, byte) actions] [, n x byte colour]
    Skills = 118,         // byte count, then per skill: byte type (SkillType), ushort level, byte percent [, count x int16 bonus]
    Areas = 119,          // byte count, then per area: string name, ushort x, ushort y, ushort w, ushort h, byte dark
    TileUpdate = 120,     // ushort x, ushort y, ushort ground, ushort object
    Field = 121,          // ushort x, ushort y, byte type (FieldType, 0 = gone)
    Projectile = 122,     // int32 shooterId, ushort toX, ushort toY, byte type (3 if missed)
    TimeOfDay = 123,      // byte night (1 = night), ushort secondsToChange
    Storage = 124,        // byte open, ushort n, n x (ushort id, ushort count) — the opened storage (depot) contents
    Buildings = 125,      // byte n, n x (ushort x0, ushort y0, ushort x1, ushort y1, byte storeys, byte roof) [, byte m, m x (ushort x0, ushort y0, ushort x1, ushort y1) plain wall plots]
    Logout = 126,         // string reason [, byte keep (1 = stay connected, back to character select)] — ends play: reply to Logout or a refused login
    /// <summary>
    /// The spellFx byte holds a SpellFx code.
    /// </summary>
    SpellEffect = 127,    // int32 targetEntityId, byte spellFx (SpellFx)
    /// <summary>
    /// Aims at a tile instead of an entity, unlike SpellEffect.
    /// </summary>
    TileEffect = 128,     // ushort x, ushort y, byte spellFx (SpellFx)
    ShowText = 129,       // string title, string body — the text of a book, sign or note, shown in a window
    MarketList = 130,     // byte unused, ushort n, n x (ushort, int32, ushort, int32, int32) — market item type + offers
    MarketItem = 131,     // ushort itemId, ushort n, n x (int32, string, ushort, int32, byte) offers, byte d, d x (int32, int32, int32) sales — single market item details
    MarketMine = 132,     // ushort n, n x (int32, ushort, ushort, int32) — player's offers / history
    Weather = 133,        // byte weather
    Bestiary = 134,       // ushort n, n x (ushort monsterId, int32 kills) — bestiary races (entire snapshot)
    VipList = 135,        // byte count, then per entry: string name, byte online
    FightMode = 136,      // byte mode
    QuestLog = 137,       // ushort n, n x (string name, byte state (2 done), byte started, string giver, string place, byte s, s x (string, int32, int32) stages)
    WhatsNew = 138,       // recent changes (client popup)
    MoveDenied = 139,     // ushort pushX, pushY, byte toDir (bounce)
    Announce = 140,       // string title, string text (chat line + prominent alert)
    PartyList = 141,      // byte n, n x (int32 id, byte leader) — party members to show party marks above their head
    KnownSpells = 142,    // ushort n, n x string words — the spells the player knows
    Outfits = 143,        // byte count, then per outfit: byte unlocked (1 = yes)
    CraftWindow = 144,    // the crafting station window
    RecipeBook = 145,     // full craftable recipe list for the batch-book modal
    Reputation = 146,     // byte n, n x (string id, name, colour, plural, int32 score, byte level, string title, int32 current, next, string inRange, outRange, other, crime), ushort selected
    QuestMarks = 147,     // byte boardMark, ushort n, n x (int32 entityId, byte mark)
    NpcMarks = 148,       // ushort n, n x (string giver, string name, ushort x, ushort y) — NPCs with quest marks
    Weekly = 149,         // full Weekly Task board: current state + each open personal board
    Hunt = 150,           // hunting-task offer state + slots
    BuildWindow = 151,    // guild-house building planner
    BeehiveWindow = 152,  // beehive status
    MonsterSound = 153,   // int32 actorId, string sound: a creature producing sound
    BestiaryTrack = 154,  // byte n, n x (ushort monsterId, int32 kills) — the tracked races
    OpenBags = 155,       // byte n, n x (ushort link, byte column, byte order) — the saved open-bags layout
    /// <summary>
    /// The reply to a successful AccountLogin. The client takes one of these names for
    /// SelectCharacter.
    /// </summary>
    CharacterList = 156,  // string account, string notice, byte count, then per character: int32 id, string name, ushort look, byte vocation, ushort backpack, 4x int32 colours (reply to AccountLogin)
    AskEmail = 157,       // string prompt — the client must prompt for / create a recovery email (account login with an email-less account)
    BindEmailResult = 158, // byte status (1 = bound, 2 = new account: repeat the password, else denied), string message
    TwoFactorRequired = 159, // string message — the account's email 2FA is armed: type the code sent by email (reconnect toward AccountLogin)
    WorldEvent = 160,     // world event state
    Talents = 161,        // the talent picker grid
    MapReveal = 162,      // ushort x, ushort y, ushort w, ushort h — reveal a map area on the client
    /// <summary>
    /// Carries a single group, so several running cooldowns need one message each.
    /// </summary>
    SpellCooldown = 163,  // string group, int32 cooldownMs — one cooldown group counting DOWN on the client HUD
    BagView = 164,        // one window's snapshot (a stash kind or a bag stack)
}

/// <summary>
/// Numbered from 0 in declaration order, Player 0 through Statue 5, then PlayerCorpse 6 through
/// Ghost 10.
/// </summary>
public enum EntityKind : byte { Player, Monster, Npc, Pet, Sleeper, Statue, PlayerCorpse, Corpse, Field, Object, Ghost }

public enum HitKind : byte
{
    /// <summary>
    /// Implicit values run Physical 0 through Mana 6, then Fire 7 through Block 12, then Player 13
    /// and Monster 14. Appending at the end keeps the existing numbers stable.
    /// </summary>
    Physical, Miss, Poison, Fleas, Heal, Exp, Mana,
    Fire, Ice, Energy, Death, Earth, Block,  // elemental types
    Player, Monster,  // damage shown in the player / monster colour
}

/// <summary>
/// Numbered 0–5 from Clear in declaration order.
/// </summary>
public enum Weather : byte { Clear, Rain, Storm, Fog, Heat, Sandstorm }

/// <summary>
/// Say 0 through Event 5, then PrivateReceive 6 (an incoming private message; Private 4 is a notice
/// about one). Chat messages carry the channel after the text.
/// </summary>
public enum ChatChannel : byte { Say, System, Party, Guild, Private, Event, PrivateReceive }

/// <summary>SpellFx codes follow the orthodox SetEffectState sequence.</summary>
public enum SpellFx : byte
{
    /// <summary>
    /// Codes run 1–83 with no member at 0. SpellDef effect fields store these member names as text,
    /// so renaming a member breaks spell data that uses it.
    /// </summary>
    Heal = 1,            // Green Blink 3
    HealBig = 2,         // Healing 1
    Strike = 3,          // Red Blink 3
    StrikeBig = 4,       // Fatal Strike 1
    Wound = 5,           // Injury 2
    Bleed = 6,           // Bleeding 2
    Whirl = 7,           // Wind Circle 3
    Quake = 8,           // Ground Shaker 1
    Stun = 9,            // Fiery Groundshaker 3
    Light = 10,          // Light Bomb 1
    Shield = 11,         // Protect 3 (Shield Wall Tier N)
    FireBurst = 12,      // Fire Burst 4
    Splash = 13,         // Splash 1
    ArmorBreak = 14,     // Swaying 4
    Arc = 15,            // Electrical Wound 3
    Taunt = 16,          // Content (Endless Insult N)
    Dust = 17,           // Dust Cloud 1
    GoldenShield = 18,   // Bonfire 2
    Legion = 19,         // Dangerous Profession 1 (Warding Force Tier N)
    Triumph = 20,        // Brave Profession 3
    Spark = 21,          // Knightly Spirit 5
    DeathHand = 22,      // Death Hand 4
    AshCloud = 23,       // Ashes 7 / ash field 4
    Curse = 24,          // Veiny 2
    FireBig = 25,        // Red Film 2
    Drain = 26,          // Wound 10
    FireRain = 27,       // Fiery Rain 3
    Hourglass = 28,      // Hourglass Power 3
    FireRing = 29,       // Fire Ring 7
    DeathMist = 30,      // Death Mist 1
    StoneSpike = 31,     // Inner Earth 8
    Frost = 32,          // Magical Mist 6
    PoisonBubbles = 33,  // Water Power 5
    Thorns = 34,         // Plant Ring 4
    Bottle = 35,         // Magical Lock 8
    Hail = 36,           // Icy Fan 5
    IceBlock = 37,       // Winter Tornado 13
    LeafStorm = 38,      // Forest Area 3
    Blizzard = 39,       // Frost Whip 4
    Bloom = 40,          // Magical Mist 18
    ArrowRain = 41,      // Falcon 3
    FalconEye = 42,      // Falcon 10
    TargetMark = 43,     // White Bit 22
    Cleanse = 44,        // Clean 1
    Petal = 45,          // Orange Bit 10
    Revive = 46,         // Sun 7
    HealRain = 47,       // Sun 9
    Charge = 48,         // Halo 3
    ShadowCloud = 49,    // Magical Lock 24
    // 50 on: effects the client names on its own; the comment gives how the client plays them.
    ThunderbolttAura = 50, // heal sound
    DrainSerpentHeal = 51, // heal sound
    DrainSpiderHeal = 52,  // heal sound
    DrainWormHeal = 53,    // heal sound
    ThunderGround = 54,    // strike sound
    FireBarrier = 55,      // strike sound
    HasteTornado = 56,     // strike sound
    FirewallPersistent = 57, // earth sound
    ComboFire = 58,        // fire sound
    FieryWeapon = 59,      // fire sound
    WallField = 60,        // fire sound
    Hailstone = 61,        // energy sound
    ManaDrainMonster = 62, // death sound
    BloodyField = 63,      // poison sound
    ToxicField = 64,       // poison sound
    EnergyRing = 65,       // buff sound
    HealAura = 66,         // buff sound
    ManaFountain = 67,     // buff sound
    GazillionBubbles = 68, // buff sound
    ReleaseBlock = 69,     // buff sound
    Lifted = 70,           // buff sound
    Arrow = 71,            // arrow sound
    Shot = 72,             // on a creature: starts 300 ms late
    Diamond = 73,          // on a creature: starts 300 ms late
    Gift = 74,             // on a creature: starts 300 ms late
    IaHur = 75,            // drawn over the head
    IhurLit = 76,          // drawn over the head
    IaLitom = 77,          // drawn over the head
    IfidLit = 78,          // drawn over the head
    IpotLit = 79,          // drawn over the head
    JoHayak = 80,          // drawn over the head
    JoVomIyido = 81,       // drawn over the head
    IhurVom = 82,          // drawn over the head
    UltimateBeam = 83,     // three stars circling over the head, 1500 ms
}
