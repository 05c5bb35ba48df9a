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
    Login = 1,          // string account, string password (create account if new)
    Move = 2,           // byte direction
    Say = 3,            // string text
    /// <summary>
    /// The id is an unsigned 32-bit entity id. The value 0 is reserved to drop the current target
    /// and is never treated as an entity here.
    /// </summary>
    Attack = 4,         // uint32 targetEntityId (0 = clear)
    /// <summary>
    /// The index byte picks one item within the stack on that tile, so at most 256 stack positions
    /// per tile can be addressed.
    /// </summary>
    PickUp = 5,         // int32 x, int32 y, byte index
    /// <summary>
    /// The action byte is an InventoryAction, numbered from UseBackpack = 1 through QuickMove = 9.
    /// </summary>
    Inventory = 6,      // byte action (InventoryAction), byte slot, int32 data
    Respawn = 7,
    NpcTalk = 8,        // string? keyword (null = greet / say hi)
    UseTile = 9,        // int32 x, int32 y (ropes, shovels, Tools, portals)
    /// <summary>
    /// The action byte is a MarketAction, numbered from 0: Search 0, Details 1, Buy 2, Sell 3,
    /// Cancel 4, Close 5.
    /// </summary>
    Market = 10,        // byte action (MarketAction), ...
    CastAt = 11,        // uint32 targetEntityId, string words (spellbook exact spell)
    /// <summary>
    /// The action byte is a bare number from 1 to 3 with no enum of its own, unlike Inventory,
    /// Market and Craft.
    /// </summary>
    Vip = 12,           // byte action (1=add,2=remove,3=request list), string name
    /// <summary>
    /// ServerOp.FightMode sends the same three bytes back in the same order.
    /// </summary>
    FightMode = 13,     // byte mode (0=attack,1=balanced,2=defend), byte chaseMode, byte secureMode
    Turn = 14,          // byte direction
    Inspect = 15,       // int32 x, int32 y, byte index — look at a stack, no auto-stop
    QuestLog = 16,      // ask the server to send the quest log
    PrivateMessage = 17, // string recipient, string text
    Logout = 18,        // client closing — persist and drop
    /// <summary>
    /// The first byte is a CraftAction, Book 0, Craft 1 or Upgrade 2, and it decides which string
    /// fields follow.
    /// </summary>
    Craft = 19,         // byte action (CraftAction), then string fields per action
    Weekly = 20,        // request the Weekly Task board
    PushPlayer = 21,    // uint32 target entity id — Push that creature
    Build = 22,         // string template, bool confirmed — build/upgrade a modular building at the player's tile
    Beehive = 23,       // harvest the beehive in front of the player
    OpenBags = 24,      // open the configured set of bags (main panel)
    OutfitColors = 25,  // byte head, body, legs, feet — change outfit colors
    /// <summary>
    /// First step of a two-step sign-in. The server replies with CharacterList, AskEmail or
    /// TwoFactorRequired, and the client then reconnects with SelectCharacter.
    /// </summary>
    AccountLogin = 26,  // string account, password — log in as an OWNER ACCOUNT (reconnect toward SelectCharacter)
    SelectCharacter = 27, // string name — pick a character on the signed-in account (reconnect toward it)
    CreateAccount = 28, // string account, password, string email — create an owner account
    CreateCharacter = 29, // string name, byte sex — create a character on the signed-in account
    BindEmail = 30,     // string email — bind or replace the signed-in account's email (recovery + 2FA)
    Talent = 31,        // byte talent — arm the next skill ascension with that path (0 clears)
    OpenBag = 32,
}

/// <summary>Sub-actions of <see cref="ClientOp.Craft"/>.</summary>
public enum CraftAction : byte { Book, Craft, Upgrade }
/// <summary>Sub-actions of <see cref="ClientOp.Inventory"/>.</summary>
public enum InventoryAction : byte { UseBackpack = 1, Unequip, DropBackpack, UseEquipped, Move, Throw, PickTo, MoveGround, QuickMove }
/// <summary>Sub-actions of <see cref="ClientOp.Market"/>.</summary>
public enum MarketAction : byte { Search, Details, Buy, Sell, Cancel, Close }

/// <summary>
/// Codes start at 101 and run without gaps to 164.
/// </summary>
public enum ServerOp : byte
{
    LoginOk = 101,
    LoginFail = 102,
    MapChunk = 103,
    EntityAdd = 104,
    EntityRemove = 105,
    EntityMove = 106,     // uint32 id, int32 x, int32 y, byte dir
    /// <summary>
    /// Same payload layout as EntityMove, so one reader can parse both, and only the code tells
    /// them apart.
    /// </summary>
    EntityTeleport = 107, // uint32 id, int32 x, int32 y, byte dir
    Chat = 108,           // byte channel, string from, string text
    /// <summary>
    /// Only a percentage in a single byte is sent, never absolute hit points.
    /// </summary>
    EntityHealth = 109,   // uint32 id, byte percent
    Hit = 110,            // int32 x, int32 y, byte kind, int32 amount
    /// <summary>
    /// Each listed field is a signed 16-bit integer, limited to −32768..32767.
    /// </summary>
    PlayerStats = 111,    // int16 hp, maxHp, mana, maxMana, level, exp, expInLevel, expForLevel, soul
    Inventory = 112,      // 14x (string type, int32 count)
    GroundItems = 113,    // per item: int32 x, int32 y, byte index, string type, int32 count (0 type = stop)
    Target = 114,         // uint32 id (0 = none)
    Conditions = 115,     // uint32 mask (Condition bitset)
    Death = 116,          // first string = corpse container message; then string reason, int32 respawnX, Y, bool inOwnCity
    NpcDialog = 117,      // string npcName, string text
    Skills = 118,         // byte count, then per skill: byte type, SkillInfo
    Areas = 119,          // byte count, then per area: byte id, string name
    TileUpdate = 120,     // int32 x, int32 y, byte floor, ushort?serverId, bool walkable, ground?, corpse?, stackCount, bool door, bool blocksMissiles
    Field = 121,          // int32 x, int32 y, byte type (FieldType, 0 = gone)
    Projectile = 122,     // int32 fromX, int32 fromY, int32 toX, int32 toY, byte type (3 if missed)
    TimeOfDay = 123,      // byte hour, byte minute, byte daylight (0-255), byte fullMoon
    Storage = 124,        // uint32 id, int32 value, int32 value2 (0 value = gone) — a quest-chest / guild rank flag
    Buildings = 125,      // per record: int32 x, int32 y, byte building (BuildingType), byte direction, byte parts, uint32 ownerToken, byte flags (bit0 remove button, bit1 free repair button)
    Logout = 126,         // byte canLogout (0 in combat, minutes left otherwise)
    /// <summary>
    /// The spellFx byte holds a SpellFx code from 1 to 49. The signed 16-bit number is limited to
    /// −32768..32767, and 0 shows the effect without a number.
    /// </summary>
    SpellEffect = 127,    // uint32 targetEntityId, byte spellFx (SpellFx), int16 value (signed heal/damage number, 0 = effect only)
    /// <summary>
    /// Aims at a tile and floor instead of an entity, and carries no number, unlike SpellEffect.
    /// </summary>
    TileEffect = 128,     // int32 x, y, byte floor, byte spellFx (effect only, no number)
    ShowText = 129,       // byte color, string text — a floating text above a tile
    MarketList = 130,     // market item type + offers
    MarketItem = 131,     // single market item details
    MarketMine = 132,     // player's offers / history
    Weather = 133,        // byte weather
    Bestiary = 134,       // bestiary races (entire snapshot)
    VipList = 135,        // byte count, then per entry: string name, bool online
    FightMode = 136,      // byte mode, byte chaseMode, byte secureMode
    QuestLog = 137,       // list of quests with done percentages
    WhatsNew = 138,       // recent changes (client popup)
    MoveDenied = 139,     // int32 pushX, pushY, byte toDir (bounce)
    Announce = 140,       // byte kind, string text (chat line + prominent alert)
    PartyList = 141,      // party members to show party marks above their head
    KnownSpells = 142,    // the spells the player knows
    Outfits = 143,        // byte count, then per outfit: ushort look, string name (the outfit set)
    CraftWindow = 144,    // the crafting station window
    RecipeBook = 145,     // full craftable recipe list for the batch-book modal
    Reputation = 146,     // byte track, string key, string label, int32 value
    QuestMarks = 147,     // byte count, then string quest keys with active quest-help marks
    NpcMarks = 148,       // byte count, then string NPC names with quest yellow marks
    Weekly = 149,         // full Weekly Task board: current state + each open personal board
    Hunt = 150,           // hunting-task offer state + slots
    BuildWindow = 151,    // guild-house building planner
    BeehiveWindow = 152,  // beehive status
    MonsterSound = 153,   // byte race id + bool phrase: a monster producing sound
    BestiaryTrack = 154,  // byte race id (0 = no tracker)
    OpenBags = 155,       // byte type + byte slot menu
    /// <summary>
    /// The reply to a successful AccountLogin. The client takes one of these names for
    /// SelectCharacter.
    /// </summary>
    CharacterList = 156,  // byte count, then per character: string name, string city, string vocation, int32 level, bool online (reply to AccountLogin)
    AskEmail = 157,       // the client must prompt for / create a recovery email (account login with an email-less account)
    BindEmailResult = 158, // byte 0 = bound, else a deny code
    TwoFactorRequired = 159, // the account's email 2FA is armed: type the code sent by email (reconnect toward AccountLogin)
    WorldEvent = 160,     // world event state
    Talents = 161,        // the talent picker grid
    MapReveal = 162,      // reveal a map area on the client
    /// <summary>
    /// Carries a single group, so several running cooldowns need one message each.
    /// </summary>
    SpellCooldown = 163,  // one cooldown group counting DOWN on the client HUD
    BagView = 164,        // one window's snapshot (a stash kind or a bag stack)
}

/// <summary>
/// Numbered from 0 in declaration order, Player 0 through Statue 5.
/// </summary>
public enum EntityKind : byte { Player, Monster, Npc, Pet, Sleeper, Statue }

public enum HitKind : byte
{
    /// <summary>
    /// Implicit values run Physical 0 through Mana 6, then Fire 7 through Block 12. Appending at
    /// the end keeps the existing numbers stable.
    /// </summary>
    Physical, Miss, Poison, Fleas, Heal, Exp, Mana,
    Fire, Ice, Energy, Death, Earth, Block,  // elemental types
}

/// <summary>
/// Numbered 0–5 from Clear in declaration order.
/// </summary>
public enum Weather : byte { Clear, Rain, Storm, Fog, Heat, Sandstorm }

/// <summary>
/// Say 0 through Event 5. Chat messages carry the channel as their first byte.
/// </summary>
public enum ChatChannel : byte { Say, System, Party, Guild, Private, Event }

/// <summary>SpellFx codes follow the orthodox SetEffectState sequence.</summary>
public enum SpellFx : byte
{
    /// <summary>
    /// Codes run 1–49 with no member at 0. SpellDef effect fields store these member names as text,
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
}
