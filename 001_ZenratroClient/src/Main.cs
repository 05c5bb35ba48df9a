/*
 * Main is the root Node2D of the client and holds the state for the whole session. That state
 * covers the login and account forms, the game HUD panels and their dock layout, chat, movement
 * and path state, and automated test switches. _Ready builds everything in one fixed order: audio,
 * theme, world renderer and camera, the UI, saved settings, the update check, then command-line
 * arguments, the login screen and an optional automatic connect. Two shader sources are kept here
 * as strings: a darkness layer with light holes and a texture filter that keeps pixel art sharp.
 */
using System;
using System.Collections.Generic;
using Godot;
using KeyCode = Godot.Key;
using Zenratro.Client.Audio;
using Zenratro.Client.Net;
using Zenratro.Client.UI;
using Zenratro.Client.World;
using Zenratro.Shared.Protocol;

namespace Zenratro.Client;

/// <summary>Punkt wejścia klienta: logowanie, zapytania do serwera i rysowanie świata.</summary>
public partial class Main : Node2D
{
    /// <summary>
    /// Lives in Godot's per-user data directory. Interface layout is stored separately under
    /// UiCfgPath.
    /// </summary>
    private const string SettingsPath = "user://ustawienia.cfg";
    private NetClient _net;
    private System.Threading.Tasks.Task _connectTask;
    private bool _pendingCreate;
    private bool _pendingAccount;               // login por conta com senha (sem personagem)
    private Control _loginForm;                 // holder do bloco de login (nome/senha/criar) — escondido na tela de conta
    private CharacterSelectPanel _charSelect;   // tela "escolha seu personagem"
    private EmailBindPanel _emailBind;
    /// <summary>
    /// These test strings start as null, not empty, so a null check and an empty-string check give
    /// different answers for them.
    /// </summary>
    private string _newCharTest = null;
    private string _bindEmailTest = null;
    private string _codeTest = null;
    private Label _codeLabel;                   // campo "código recebido"
    private LineEdit _codeEdit;
    /// <summary>Strona internetowa (zakładanie kont, regulaminy, pomoc).</summary>
    public const string SiteUrl = "https://portal.example";

    private WorldRenderer _renderer;
    private Camera2D _camera;
    private Control _login;
    private LineEdit _nameEdit, _passwordEdit, _hostEdit;
    private Label _loginError, _updateLabel;
    /// <summary>
    /// Starts at -1, like _nightChangeAt and _screenshotAt, which keeps it apart from a real time
    /// value of 0.
    /// </summary>
    private double _updateRetryAt = -1;
    private bool _updateApplied;
    private Button _loginButton, _createButton;
    private LineEdit _repeatEdit;
    private Label _repeatLabel, _modeHint, _hostLabel;
    private LinkButton _modeSwitch;
    private Label _nameLabel;
    private bool _createMode;
    // zmiana pory dnia: czas, w ktorym niebo zaczyna sciemnienie/rozjasnienie
    private double _nightChangeAt = -1;        // quando o estado noturno (rede) mudou
    /// <summary>
    /// The sky change that starts at _nightChangeAt takes 90000 ms, so 90 seconds.
    /// </summary>
    private const double DuskMs = 90000;
    // przeglądarka / Android: host serwera jest stały (host strony) i nie da się go zmienić
    private bool _fixedServer;
    // ekran gry: HUD wokół widoku mapy
    private Control _hud;
    private StatusPanel _status;
    private InventoryPanel _inventory;
    private StoragePanel _storage;
    private BagViewPanel _bagView;
    private (int X, int Y)? _pendingMove;
    private int _autoCount;
    private bool _keysLockedAfterLink;
    /// <summary>
    /// Fixed panel widths in pixels around the map view. ExtraW is added on each side whose extra
    /// column is switched on.
    /// </summary>
    private const int LeftW = 200, RightW = 212, ExtraW = 200;
    private bool _extraLeft, _extraRight;
    private (bool L, bool R)? _appliedSides;
    private WorldDropZone _dropZone;      // arrastar item até o grid = largar no chão
    private CountDialog _countDialog;     // diálogo de quantidade (stack listado/removido)
    // _textPanel: livro aberto (ler, digitar, salvar); _market: balcão do mercado
    private TextPanel _textPanel;    private MarketPanel _market;
    private OutfitPanel _outfits;         // guarda-roupa (menu Outfit)
    private BestiaryPanel _bestiary;      // Bestiário de monstros
    private QuestLogPanel _questLog;      // diário de missões
    private CraftPanel _craft;            // estação de criação
    private BuildPanel _build;            // utilitário de construção
    private BeehivePanel _beehive;        // gestão da colmeia
    private RecipeBookPanel _recipeBook;  // receitas conhecidas
    private ReputationPanel _reputation;  // reputação com facções
    private TalentPanel _talents;         // árvore de talentos
    private WeeklyPanel _weekly;          // recompensa semanal
    private WhatsNewPanel _whatsNew;      // novidades da versão instalada
    /// <summary>
    /// Both flags start false; _bagsSendAt starts at 0, not -1, so its "unset" value differs from
    /// the -1 fields above.
    /// </summary>
    private bool _bagsOpened;
    private List<(int Link, int Col, int Ord)> _savedBags;
    private bool _restoringBags;
    private double _bagsSendAt;
    private AudioManager _audio;          // UI/weather sounds + music
    private (int FromIndex, int Count, int Item)? _pendingThrow;
    /// <summary>
    /// Limit on how many corpse containers may be open at once.
    /// </summary>
    private const int MaxOpenCorpses = 8;
    /// <summary>
    /// The explicit 0 is the same as the int default, so removing the initialiser changes nothing.
    /// </summary>
    private int _corpseSeq = 0;
    private (int X, int Y)? _mineTarget;
    private double _nextMineAt;
    private string _autoTalk;
    private double _nextAutoTalkAt;
    /// <summary>
    /// The bottom area's height starts at DefaultBottomH and is kept within the 84 to 520 pixel
    /// range.
    /// </summary>
    private const int DefaultBottomH = 196, MinBottomH = 84, MaxBottomH = 520;
    private const string UiCfgPath = "user://interfejs.cfg";
    private float _dragBase = -1;
    private Button _btnVip, _btnHunt;
    private ScrollContainer _statusClip;  // recorte do lado esquerdo
    /// <summary>
    /// One declaration gives three fields of the same type; each starts null until it is assigned.
    /// </summary>
    private ResizeHandle _hMinimap, _hStatus, _hChat; // zoom-aware drag to resize
    private VBoxContainer _panelToggles;
    private Control _leftBg, _rightBg, _bottomBg;
    private Control _gameFrame;           // invisível: define onde a cena fica (fora da barra inferior)
    private Control _hotkeyDock;          // dock arrastável das hotkeys
    private Control _bottomBox;           // faixa da barra inferior (quadrada na base)
    private DockWin _dragDock;
    private Vector2 _dragDockOffset;      // grab point while dragging an extra panel
    private PopupMenu _dockMenu;
    private DockWin _menuDock;
    private VipPanel _vip;                // painel de amigos
    private HuntPanel _hunt;              // Cyclopedia
    private const int VipH = 132;

    private int _uiCellIndex;
    private int _uiActionButton;          // 0 Esquerdo · 1 Direito · 2 Do meio
    private SettingsPanel _settingsPanel;
    private DeathPanel _death;
    private DialogPanel _dialog;
    private Minimap _minimap;
    private Vector2? _minimapPanTest;
    private DayClock _dayClock;
    private NoticeFeed _notices;
    private NoticeFeed _pmNotices;        // DMs em espelho na área dos outros avisos
    private int _worldEvent;
    private double _eclipseEnd;
    private string _pmNoticeTest;
    private LevelBanner _banner;          // aviso de level up
    private BestiaryTrackerPanel _tracker; // bestiary tracker (sidebar)
    private BattlePanel _battle;          // lista de batalha
    private Button _btnBattle;
    private double _battleRefreshAt;
    private Button _btnTrack;             // atalho do rastreio na barra de builds
    private double _nextTurnAt;
    private PopupMenu _playerMenu;        // right-click menu on another player
    private int _playerMenuId;
    private PopupMenu _selfMenu;          // right-click menu on yourself
    private ColorRect _darkness;          // dim overlay behind the UI but under the HUD
    private ShaderMaterial _darknessMat;
    private HotkeyBar _hotkeys;
    /// <summary>
    /// Must match the size of the lights array in DarknessShader, which holds 48 entries. The
    /// shader loop never reads past 48 even if count is larger.
    /// </summary>
    private const int MaxLights = 48;
    private double _nextAutoPressAt;
    /// <summary>
    /// Each light is a vec3 with its position in pixels of the rect in xy and its radius in z.
    /// Darkness is fully removed within 0.2 times the radius and fades back in at the full radius.
    /// For a light with z = 100, a pixel 20 away gets f = 0 and is fully lit, while one 100 or more
    /// away is untouched. Separately, the center of the rect stays clear out to inner and the
    /// darkness reaches full strength at the edges. Near lights, the colour blends toward a warm
    /// orange by the square of the strongest light's closeness.
    /// </summary>
    private const string DarknessShader = @"
shader_type canvas_item;
uniform vec4 dark : source_color = vec4(0.0, 0.0, 0.02, 0.78);
uniform vec2 rect_size = vec2(1.0, 1.0);
uniform float inner = 0.3;
uniform int count = 0;
uniform vec3 lights[48];
void fragment() {
    vec2 p = UV * rect_size;
    float a = smoothstep(inner, 1.0, length((UV - vec2(0.5)) * 2.0));
    float warm = 0.0;
    for (int i = 0; i < 48; i++) {
        if (i >= count) break;
        float f = smoothstep(lights[i].z * 0.2, lights[i].z, distance(p, lights[i].xy));
        a *= f;
        warm = max(warm, 1.0 - f);
    }
    // przy zrodle swiatla ciemnosc ustepuje cieplemu, migoczacemu blaskowi
    float glow = warm * warm;
    COLOR = vec4(mix(dark.rgb, vec3(1.0, 0.62, 0.25), glow), max(dark.a * a, 0.2 * glow));
}";
    private bool _minimapLoaded;
    private int _pendingTalkId;
    private (int X, int Y)? _pendingOpen;
    private (Vector2 Pos, int Cid, int Secondary)? _groundPress;
    private (Vector2 Pos, int Id, bool Walk)? _playerPress;
    private (int Cid, int Index, Action Then)? _pendingGround;
    private RichTextLabel _chatLog;
    private LineEdit _chatInput;
    private WorldOverlay _overlay;
    private bool _awaitingMove;
    private (int X, int Y) _confirmedPos;
    private double _lastPredictAt;
    private double _awaitingSince, _moveBlockedUntil;
    private string _screenshotPath, _autoSay;
    private bool _autoFight, _autoOpenCorpse;
    private (int X, int Y)? _autoPush;
    private int _fakeCorpses;
    private (int X, int Y)? _autoClick;
    /// <summary>
    /// Starts null; a non-null array is the only thing that sets it apart from the unset state.
    /// </summary>
    private float[] _dockDragTest;
    private double _nextUiClickAt;
    private bool _openFurs, _openOutfits, _fxDemo, _showHotkeys, _showQuestLog, _bannerTest;
    private string _openPm;
    private ushort _autoMarketItem;
    private double _nextFxDemoAt;
    private bool _follow;
    private int _followPlayerId;

    private string _autoCast;
    /// <summary>
    /// The left field width is 200 normally and 400 with the extra left column. FieldR works the
    /// same way, giving 212 or 412.
    /// </summary>
    private float FieldL => LeftW + (_extraLeft ? ExtraW : 0);
    private float FieldR => RightW + (_extraRight ? ExtraW : 0);
    /// <summary>
    /// The hotkey dock is one cell tall plus 10 pixels of padding. Before the hotkey bar exists,
    /// the first entry of HotkeyBar.CellSizes is used.
    /// </summary>
    private int HotkeyDockH => (_hotkeys?.Cell ?? HotkeyBar.CellSizes[0]) + 10;
    /// <summary>
    /// Maps _uiActionButton to sides: 0 means right only, 1 means left only, and 2 means both sides
    /// act.
    /// </summary>
    private bool LeftIsAction => _uiActionButton is 1 or 2;
    private bool RightIsAction => _uiActionButton is 0 or 2;
    private double _nextFakeInputAt, _nextAutoCastAt;
    private List<(int X, int Y)> _path;
    private (int X, int Y)? _walkGoal;
    private int _pathFailures;
    private double _nextAutoFightAt;
    private const string ServerDownText =
        "Serwer jest niedostępny. Poczekaj chwilę i spróbuj ponownie lub skontaktuj się z Administratorem.";
    private TabBar _chatTabs;             // abas da caixa de chat
    private Control _chatLogs;            // pilha só com a visível; cada aba guarda o texto dela
    private Texture2D _tabCloseIcon;      // ícone para fechar abas extras
    private Label _fpsLabel;
    /// <summary>
    /// Three doubles share this declaration and three more follow; all six start at 0.
    /// </summary>
    private double _fpsWorst, _fpsWorstShown, _fpsResetAt;
    private double _gcPauseLast;
    private double _gcWorst, _gcWorstShown;
    private string _aimWords, _aimTest;
    private const string RuneKey = "#runa";
    /// <summary>
    /// Fixed index used for corpse containers.
    /// </summary>
    private const int CorpseIndex = 127;
    private ColorRect[] _extraSep;
    private DockWin _quiverDock;
    private bool _quiverRestored;
    private TextureRect _dragGhost;       // ghost seguindo o mouse ao arrastar um item
    private ColorRect _dropMarker;
    /// <summary>
    /// Starts null like the other material fields and holds nothing until it is assigned.
    /// </summary>
    private ShaderMaterial _pixelAaMat;
    /// <summary>
    /// Works in texel units and snaps each sample to the nearest texel seam. Within about one
    /// screen pixel of that seam, it blends linearly using the fwidth derivative, so scaled pixel
    /// art stays sharp without jagged edges. The per-vertex colour is multiplied in afterwards.
    /// </summary>
    private const string PixelAaShader = @"
shader_type canvas_item;
varying vec4 vcol;
void vertex() { vcol = COLOR; }
void fragment() {
    vec2 size = vec2(textureSize(TEXTURE, 0));
    vec2 uv = UV * size;
    vec2 seam = floor(uv + 0.5);
    vec2 dudv = max(fwidth(uv), vec2(1e-4));
    uv = seam + clamp((uv - seam) / dudv, -0.5, 0.5);
    COLOR = texture(TEXTURE, uv / size) * vcol;
}";

    public override void _Ready()
    {
        _audio = new AudioManager();
        // The audio node is added to the tree before it is attached to the world.
        AddChild(_audio);
        _audio.Attach(_world);
        // The theme is merged and the fallback font set before BuildUi, so every control created
        // afterwards picks up the custom look.
        ThemeDB.GetDefaultTheme().MergeWith(UiTheme.Build());
        ThemeDB.FallbackFont = UiTheme.Body;
        _renderer = new WorldRenderer { World = _world, Zoom = Zoom };
        AddChild(_renderer);
        _camera = new Camera2D { Zoom = new Vector2(Zoom, Zoom) };
        AddChild(_camera);
        // Makes this camera the active one, so the world is drawn through its zoom.
        _camera.MakeCurrent();
        // Builds the controls that LoadSettings and the update check then read and fill.
        BuildUi();
        LoadSettings();
        LoadFixedServer();
        // Uses the trimmed host field, so it must run after the settings and any fixed server host
        // have been applied.
        _updater.Check(_hostEdit.Text.Trim(), _port);
        ParseArgs(out bool autoConnect);
        // Shows the login screen with no error first. Only then does a requested automatic connect
        // start, using the create flag that ParseArgs may have set.
        ShowLogin(null);
        if (autoConnect) Connect(_pendingCreate);
        if (_screenshotPath != null)
            _screenshotAt = Time.GetTicksMsec() + _screenshotDelay * 1000;
    }
}
