/*
 * Holds the main scene's shared state and the lookups it reads: a fixed table of Polish labels for
 * object and tile ids, a set of ids the player can use, and Polish phrase fragments for rejected
 * spells. Several queues store scripted input (keys, clicks, drags, talk options, walk text) to be
 * consumed later. DockHeight turns a dock's stored height or preferred-height callback into one
 * number. FindItemSlot walks the node tree depth-first for the first visible slot with a given
 * reference. GroundScreenPos picks a tile next to the player, projects it to the screen, and then
 * refines that point until the renderer maps it back to the same tile.
 */
using System;
using System.Collections.Generic;
using Godot;
using Zenratro.Client.UI;
using Zenratro.Client.World;
using Zenratro.Shared.Game;

namespace Zenratro.Client;

public partial class Main : Node2D
{
    /// <summary>
    /// Scale between world pixels and screen pixels; GroundScreenPos multiplies world offsets by it
    /// and divides screen offsets by it.
    /// </summary>
    private float Zoom = 2f;
    private readonly ClientWorld _world = new();
    /// <summary>
    /// _pendingPassword starts as an empty string rather than null, unlike the test strings, so code
    /// can use it directly without a null check.
    /// </summary>
    private string _pendingName = "", _pendingPassword = "", _lastCharacter = "";
    /// <summary>
    /// Character list for the selection panel; it starts empty and is replaced rather than mutated,
    /// since the field is not readonly.
    /// </summary>
    private List<CharacterSelectPanel.Entry> _charEntries = new();
    /// <summary>
    /// Starts at -1 rather than the int default of 0, so index 0 is an ordinary value here and not
    /// the unset state.
    /// </summary>
    private int _charSelectTest = -1;
    private string _pendingCode = "";
    private readonly Updater _updater = new();
    private float _nightLevel = -1f;              // 0 amanhecer .. 1 noite cheia
    private int _uiStatusH = -1;               // altura do HP/MP/VIP/Rec (arrastável)
    private int _uiVipH = -1;                  // altura da lista VIP (arrastável)
    private int _uiHuntH = -1;                 // altura do Cyclopedia (arrastável)
    private bool _uiVipOn = true;              // o jogador liga/desliga cada quadro
    private bool _uiHuntOn = true;
    private bool _uiShowKeys = true;           // mostrar teclas sob os itens
    private bool _uiTrackOn = true;            // painel de rastreio visível
    private bool _uiBattleOn = true;           // painel de batalha visível
    private readonly List<DockWin> _docks = new();
    private ConfigFile _uiCfg = new();         // persistência do layout
    private string _playerMenuName = "";
    private readonly Queue<Key> _autoPress = new();
    /// <summary>
    /// Fixed-size buffer of 48 entries allocated once, so filling it does not allocate each time.
    /// </summary>
    private readonly Vector3[] _lightData = new Vector3[MaxLights];
    private string _host = "";
    private readonly List<BagWindow> _bags = new();
    private readonly List<CorpsePanel> _corpses = new();
    private Queue<int> _autoTalkOptions = new();
    private string _myName = "";
    /// <summary>
    /// Tile coordinate pairs kept in FIFO order, so the oldest pair comes out first.
    /// </summary>
    private readonly Queue<(int, int)> _predicted = new();
    private double _predStepMs = Zenratro.Shared.GameConstants.StepMs;
    private double _screenshotAt = -1d;
    private double _screenshotDelay = 3.5;
    private double _quitAt = -1d;
    /// <summary>
    /// Default port, used until something overwrites it.
    /// </summary>
    private int _port = 7300;
    private string _autoWalk = "";
    /// <summary>
    /// Pending screen clicks, each a position plus a flag, handled in the order they were queued.
    /// </summary>
    private readonly Queue<(Vector2, bool)> _uiClicks = new();
    private readonly Queue<(int, int)> _autoDrags = new();
    private readonly Queue<InputEvent> _fakeInput = new();
    /// <summary>
    /// Private-message tabs as (name, label) pairs in a list, so a lookup by name is a linear scan.
    /// </summary>
    private readonly List<(string Name, RichTextLabel Log)> _pmTabs = new();
    /// <summary>
    /// Starts at -1 rather than 0, so slot 0 stays a valid slot and cannot be mistaken for "no
    /// slot".
    /// </summary>
    private int _aimSlot = -1;
    private double _spellSentAt = -10000d;
    /// <summary>
    /// Starts at -1, which no applied height can equal, so the first comparison against a real
    /// height, even 0, always shows a difference.
    /// </summary>
    private int _appliedBottomH = -1;

    /// <summary>
    /// Height of the strip along the bottom of the window; GroundScreenPos subtracts it from the
    /// viewport height before centring vertically, so the playfield centre sits above this strip.
    /// </summary>
    private static int BottomH = DefaultBottomH;

    /// <summary>
    /// Partial phrases, not full sentences; "wymaga" appears twice, which is harmless for a
    /// membership test.
    /// </summary>
    private static readonly string[] SpellRejections =
    {
        "Nie znasz", "Za mało many", "się nie odnowił", "Najpierw wybierz cel", "nie ma żadnego wroga",
        "na innym poziomie", "wymaga", "zużywa", "za daleko", "w pełni sił", "Nie widzisz", "Kogo leczyć",
        "nie ma miejsca", "Nie ma wolnego miejsca", "Nikt w pobliżu", "W strefie ochronnej", "leczy innych",
        "Runy", "wymaga", "kamienia runicznego", "miejsca w plecaku",
    };

    /// <summary>
    /// Keys are object or tile ids, values are the Polish labels shown to the player, some with a
    /// click hint in parentheses. Labels are not unique, for example rock, mountain_wall and
    /// sand_rock all map to "skała", so a label cannot be turned back into an id.
    /// </summary>
    private static readonly Dictionary<string, string> ObjectNames = new()
    {
        ["wall"] = "mur", ["tree"] = "drzewo", ["pine"] = "sosna", ["rock"] = "skała", ["bush"] = "krzak",
        ["flowers"] = "kwiaty", ["cave_wall"] = "ściana jaskini", ["stairs_down"] = "zejście w dół",
        ["ladder"] = "drabina", ["stalagmite"] = "stalagmit", ["iron_ore"] = "złoże rudy żelaza",
        ["depleted_ore"] = "wyczerpane złoże", ["rubble"] = "rumowisko", ["jason_corpse"] = "ciało Jasona",
        ["market_stall"] = "stragan", ["mountain_wall"] = "skała", ["stairs_up"] = "wejście w górę",
        ["locked_door"] = "zamknięte drzwi", ["open_door"] = "otwarte drzwi", ["chest"] = "skrzynia",
        ["dragon_bones"] = "smocze kości", ["fence"] = "płot", ["grave"] = "grób", ["sewer_grate"] = "krata kanału",
        ["swamp_tree"] = "bagienne drzewo", ["reeds"] = "trzcina", ["caravan"] = "wóz Pabla", ["raft"] = "tratwa",
        ["temple_wall"] = "ściana świątyni", ["anvil"] = "kowadło", ["house_door"] = "drzwi domu",
        ["house_chest"] = "skrzynia domowa", ["rock_stairs"] = "kamienne schody",
        ["bed"] = "łóżko (kliknij, żeby się położyć i wylogować)", ["grass"] = "trawa", ["dirt"] = "ziemia",
        ["water"] = "woda", ["cobble"] = "bruk", ["bridge"] = "most", ["sand"] = "piasek", ["floor"] = "podłoga",
        ["cave_floor"] = "dno jaskini", ["rock_floor"] = "skalisty grunt", ["mud"] = "błoto",
        ["sewer_floor"] = "posadzka kanału", ["temple_floor"] = "posadzka świątyni", ["snow"] = "śnieg",
        ["ice"] = "lód", ["lava_floor"] = "rozżarzona skała", ["snow_rock"] = "ośnieżona skała",
        ["snow_pine"] = "ośnieżona sosna", ["ice_crystal"] = "lodowy kryształ", ["palm"] = "palma",
        ["shipwreck"] = "wrak statku", ["ship"] = "statek Wojtka",
        ["notice_board"] = "tablica ogłoszeń (kliknij – zlecenie dnia)", ["ranking_board"] = "tablica rankingu (kliknij)",
        ["bookshelf"] = "regał z księgami (kliknij, żeby poczytać)", ["pirate_tent"] = "piracki namiot",
        ["barrel_rum"] = "beczka rumu", ["lava_rock"] = "lawowy głaz", ["elf_tree"] = "elfie drzewo",
        ["fern"] = "paproć", ["snowy_rock"] = "ośnieżony głaz", ["campfire"] = "ognisko", ["dune"] = "wydma",
        ["sandstone_floor"] = "płyty z piaskowca", ["deck"] = "pokład", ["pyramid_stone"] = "blok piramidy",
        ["tomb_floor"] = "posadzka grobowca", ["sandstone_wall"] = "mur z piaskowca", ["cactus"] = "kaktus",
        ["dead_bush"] = "uschły krzak", ["sand_rock"] = "skała", ["broken_column"] = "złamana kolumna",
        ["obelisk"] = "obelisk", ["ship_mast"] = "maszt", ["ship_mainmast"] = "maszt z żaglem",
        ["ship_mast_big"] = "grotmaszt", ["ship_mast_fore"] = "fokmaszt", ["pier_ladder"] = "drabina na trap",
        ["ship_wheel"] = "ster (kliknij, by odpłynąć)", ["ship_anchor"] = "kotwica", ["rope_coil"] = "zwój liny",
        ["ship_hatch"] = "luk ładowni", ["ship_cannon_w"] = "armata", ["ship_cannon_e"] = "armata",
        ["ship_bell"] = "dzwon okrętowy", ["ship_crate"] = "skrzynia z ładunkiem", ["ship_barrels"] = "beczki z wodą",
        ["ship_lantern"] = "latarnia okrętowa", ["ship_net"] = "sieć rybacka", ["water_well"] = "studnia",
        ["desert_tent"] = "namiot", ["amphora"] = "amfora", ["desert_bones"] = "kości", ["sphinx_statue"] = "sfinks",
        ["fallen_pillar"] = "przewrócona kolumna", ["dry_grass"] = "sucha trawa", ["cannon"] = "armata",
        ["market_board"] = "tablica giełdy (kliknij)", ["lever_off"] = "dźwignia (podniesiona)",
        ["lever_on"] = "dźwignia (opuszczona)", ["pressure_plate"] = "płyta w posadzce",
        ["trap_plate"] = "podejrzana płyta w posadzce", ["gate_closed"] = "zamknięta krata",
        ["gate_open"] = "otwarta krata", ["crystal_dark"] = "uśpiony kryształ", ["crystal_blue"] = "świecący kryształ",
        ["rune_stone"] = "kamień z inskrypcją (kliknij, żeby przeczytać)", ["brazier_lit"] = "płonąca kadzielnica",
        ["brazier_unlit"] = "wygasła kadzielnica", ["statue_knight"] = "posąg strażnika (kliknij, żeby wysłuchać)",
        ["altar"] = "ołtarz", ["dungeon_chest"] = "złota skrzynia", ["tavern_floor"] = "deski karczmy",
        ["bank_floor"] = "marmurowa posadzka", ["shop_floor"] = "parkiet", ["magic_floor"] = "fioletowe płyty",
        ["desert_floor"] = "terakotowe płytki", ["tavern_table"] = "stół karczemny", ["chair"] = "krzesło",
        ["beer_barrel"] = "beczka piwa z kranikiem", ["wine_barrel"] = "beczka wina", ["barrel_stack"] = "beczki",
        ["vase"] = "wazon", ["trash_bin"] = "kubeł na resztki", ["crates"] = "skrzynki z jabłkami",
        ["bearskin_rug"] = "niedźwiedzia skóra", ["cauldron"] = "bulgoczący kocioł",
        ["potion_shelf"] = "regał z miksturami", ["herb_rack"] = "suszarnia ziół", ["fireplace"] = "kominek",
        ["wall_lamp"] = "lampa oliwna na ścianie", ["wall_candles"] = "świecznik", ["painting"] = "obraz w ramie",
        ["potted_plant"] = "roślina w donicy", ["bank_desk"] = "biurko z księgą rachunkową",
        ["grandfather_clock"] = "zegar stojący", ["iron_safe"] = "sejf", ["marble_bust"] = "marmurowe popiersie",
        ["wall_shelf"] = "półka", ["cobweb"] = "pajęczyna",
        ["display_sword"] = "Ostrze Świtu – legendarny miecz (nie na sprzedaż)",
        ["display_armor"] = "Zbroja Złotego Króla – legendarna (nie na sprzedaż)",
        ["display_crown"] = "Korona Pierwszego Króla Taberny (eksponat)",
        ["display_shield"] = "Tarcza z Łusek Pradawnego Smoka (nie na sprzedaż)",
        ["display_staff"] = "Kostur Lodowego Arcymaga (eksponat)",
        ["display_bow"] = "Srebrny Łuk Pierwszego Elfa (nie na sprzedaż)",
        ["display_axe"] = "Runiczny Topór Thorgrima (eksponat)",
        ["display_helmet"] = "Skrzydlaty Hełm Wiatru (nie na sprzedaż)",
        ["crystal_ball"] = "kryształowa kula", ["skull_candle"] = "czaszka ze świecą",
        ["mandrake_pots"] = "doniczki z mandragorą", ["spellbook_lectern"] = "księga zaklęć na pulpicie",
        ["globe"] = "globus", ["reading_desk"] = "pulpit z księgami", ["training_dummy"] = "kukła treningowa",
        ["weapon_rack"] = "stojak z bronią", ["counter"] = "lada", ["counter_scales"] = "lada z wagą",
        ["counter_ledger"] = "lada z księgą", ["counter_mugs"] = "lada z kuflami",
        ["counter_potions"] = "lada z miksturami", ["counter_herbs"] = "lada z moździerzem i ziołami",
        ["counter_bell"] = "lada z dzwonkiem", ["counter_coins"] = "lada ze szkatułą",
        ["counter_bread"] = "lada z chlebem", ["counter_jewels"] = "lada z klejnotami",
        ["counter_candle"] = "lada ze świecą", ["forge_furnace"] = "piec hutniczy", ["coal_pile"] = "węgiel",
        ["quench_barrel"] = "beczka z wodą", ["fishing_nets"] = "sieci rybackie", ["mine_cart"] = "wózek z rudą",
        ["lantern_post"] = "latarnia", ["merchant_wagon"] = "wóz kupiecki", ["desert_wagon"] = "wóz karawany",
        ["stall_fruit"] = "stragan z owocami", ["stall_bags"] = "stragan z torbami",
        ["stall_spice"] = "stragan z przyprawami", ["stall_carpet"] = "stragan z dywanami",
        ["stall_pottery"] = "stragan z garnkami", ["stall_fish"] = "stragan z rybami", ["fisher_hut"] = "chata rybaka",
        ["miner_hut"] = "szałas górnika", ["pirate_shack"] = "piracka buda", ["bedouin_tent"] = "namiot",
        ["smithy"] = "kuźnia", ["dock_shed"] = "szopa portowa", ["clock_workshop"] = "pracownia zegarmistrza",
        ["shrine"] = "kapliczka",
    };

    /// <summary>
    /// Four column labels indexed 0 to 3, one per DockWin.Col.
    /// </summary>
    private static readonly string[] ColNames = { "lewy pasek", "dodatkowy lewy pasek", "dodatkowy prawy pasek", "prawy pasek" };

    /// <summary>
    /// Membership set of object ids. It holds ids absent from ObjectNames (crystal_red, herb_plant
    /// and others), so a usable object may have no entry in that table.
    /// </summary>
    private static readonly HashSet<string> UsableObjects = new()
    {
        "iron_ore", "depleted_ore", "jason_corpse", "locked_door", "chest", "caravan", "raft", "house_chest", "bed",
        "ship", "ship_wheel", "notice_board", "ranking_board", "bookshelf", "market_board", "lever_off", "lever_on",
        "crystal_dark", "crystal_blue", "crystal_red", "crystal_green", "brazier_lit", "brazier_unlit", "rune_stone",
        "statue_knight", "gate_closed", "gate_open", "dungeon_chest", "star_fragment", "herb_plant", "wild_mushrooms",
        "swamp_herb_plant", "frost_flower", "street_sign", "signpost", "wild_bees", "altar", "hunt_portal",
        "lore_note", "notice_post", "elf_inscription", "rune_monolith", "hieroglyph_stele", "hidden_cache",
        "tombstone", "stone_cross", "trash_heap", "collapsed_beams", "grave", "fallen_log", "anvil", "loot_pile",
        "broken_barrel", "sarcophagus", "obsidian_vein", "phoenix_nest", "orc_anvil", "forge_furnace", "smithy",
        "sewing_table", "fletching_table", "cauldron", "alchemy_table", "kitchen_stove", "campfire", "fireplace",
        "brick_kiln", "sawmill", "carpenter_bench", "mason_bench", "copper_vein", "tin_vein", "silver_vein",
        "gold_vein", "coal_vein", "crystal_vein", "mithril_vein", "rock", "reeds", "plot_sign", "plot_stake",
        "garden_bed", "garden_bed_sprout", "garden_bed_ripe", "beehive", "armor_stand", "crystal_lamp",
    };

    /// <summary>
    /// A negative H means no fixed height, so the Pref callback is asked instead; with no callback
    /// the result is -1. Example: H = -1 and Pref null gives -1, while H = 120 gives 120 and Pref
    /// is never called.
    /// </summary>
    private static float DockHeight(DockWin d) => d.H < 0 ? d.Pref?.Invoke() ?? -1f : d.H;

    /// <summary>
    /// The equipment slot is indexed by the enum's integer value; if the item lookup yields null,
    /// the null-conditional makes the comparison false rather than throwing.
    /// </summary>
    private bool HasRodIn(EquipSlot s) =>
        GameData.Default.Item(_world.Equipment[(int)s].Id)?.Tool == "rod";

    /// <summary>
    /// Pre-order depth-first search that returns the first match or null. A node with the right
    /// SlotRef that is hidden in the tree is skipped, but its children are still searched.
    /// </summary>
    internal static ItemSlot? FindItemSlot(Node n, int slotRef)
    {
        // IsVisibleInTree also requires every ancestor to be visible, so a slot inside a hidden
        // window never matches.
        if (n is ItemSlot slot && slot.SlotRef == slotRef && slot.IsVisibleInTree()) return slot;
        foreach (Node child in n.GetChildren())
        {
            var found = FindItemSlot(child, slotRef);
            // Stops at the first hit, so among several visible slots with the same reference the
            // one earliest in tree order wins.
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Returns a screen point over a tile next to the player, chosen by code.
    /// </summary>
    private Vector2 GroundScreenPos(int code)
    {
        // Only -1, -3 and -4 have their own offsets; every other code, -2 included, falls back to
        // (1, 1), the tile diagonally below and to the right.
        var (dx, dy) = code switch
        {
            -1 => (2, 0),
            -3 => (1, 0),
            -4 => (2, 1),
            _ => (1, 1),
        };
        var me = _world.Me;
        int tx = me.X + dx, ty = me.Y + dy;
        // Tiles are 32 pixels, so the +0.5 targets the tile centre. Example: player at (10, 5)
        // with code -1 gives tile (12, 5) and centre (400, 176).
        var tileCenter = new Vector2((tx + 0.5f) * Entity.TileSize, (ty + 0.5f) * Entity.TileSize);
        var view = GetViewport().GetVisibleRect().Size;
        // Horizontal centre is the midpoint between FieldL and the view width minus FieldR;
        // vertical centre is half of the height left above BottomH.
        var center = new Vector2((FieldL + view.X - FieldR) / 2f, (view.Y - BottomH) / 2f);
        // The +16 puts the camera on the centre of the player's own tile. PixelPos is sampled at
        // the current tick count, so the point matches the player's position at this moment,
        // including part-way through a step.
        var camera = me.PixelPos(Time.GetTicksMsec()) + new Vector2(16f, 16f);
        // Example: camera at (336, 176) and target centre (400, 176) differ by (64, 0); at Zoom 2
        // the guess lands 128 pixels right of the centre.
        var guess = center + (tileCenter - camera) * Zoom;
        // Tries offsets in 4-pixel steps inside squares that grow up to 60 pixels from the guess;
        // r = 0 tests the guess alone. Each larger square rescans the smaller ones, so inner
        // points are tested again.
        for (int r = 0; r < 64; r += 4)
            for (int oy = -r; oy <= r; oy += 4)
                for (int ox = -r; ox <= r; ox += 4)
                {
                    var p = guess + new Vector2(ox, oy);
                    // Applies the inverse of the projection above, so the renderer's own tile
                    // lookup has the final say on which tile a screen point falls in.
                    var tile = _renderer.TileAt(camera + (p - center) / Zoom);
                    if (tile.Item1 == tx && tile.Item2 == ty) return p;
                }
        // If no tested point maps to the target tile, the unrefined projection is returned as is.
        return guess;
    }
}
