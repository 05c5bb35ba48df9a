/*
 * Declares the per-instance state of the Main Godot node, and nothing else: pending login and
 * account values, references to the UI panels and controls, side-panel sizes and toggles, lighting
 * values, network and movement-prediction bookkeeping, and test and screenshot switches. Main is
 * partial, so every part of the class reads and writes these same fields. Most fields keep C#
 * defaults (0, false, null), but several timing and index fields start at -1 instead. Code that
 * treats 0 as "unset" would misread those fields.
 */
using Godot;
using Zenratro.Shared;
using Zenratro.Client.Audio;
using Zenratro.Client.UI;
using Zenratro.Client.World;

namespace Zenratro.Client;

public partial class Main : Node2D
{
    /// <summary>
    /// Public and marked with Export, so the Godot editor or a scene file can override it; 1 is
    /// used only when nothing overrides it.
    /// </summary>
    [Export] public float Zoom = 1f;

    // --- Login state ---
    string _pendingName = "";
    /// <summary>
    /// Starts as an empty string rather than null, unlike the test strings below, so code can use
    /// it directly without a null check.
    /// </summary>
    string _pendingPassword = "";
    bool _pendingCreate;
    bool _pendingAccount;               // login por conta com senha (sem personagem)
    Control _loginForm;                 // holder do bloco de login (nome/senha/criar) — escondido na tela de conta
    CharacterSelectPanel _charSelect;   // tela "escolha seu personagem"
    EmailBindPanel _emailBind;
    string _lastCharacter = "";
    /// <summary>
    /// Starts at -1 rather than the int default of 0, so index 0 is an ordinary value here and not
    /// the unset state.
    /// </summary>
    int _charSelectTest = -1;
    /// <summary>
    /// These test strings start as null, not empty, so a null check and an empty-string check give
    /// different answers for them.
    /// </summary>
    string _newCharTest = null;
    string _bindEmailTest = null;
    string _codeTest = null;
    Label _codeLabel;                   // campo "código recebido"
    LineEdit _codeEdit;
    string _pendingCode = null;
    WorldRenderer _renderer;
    Camera2D _camera;
    Control _login;
    LineEdit _nameEdit;
    LineEdit _passwordEdit;
    LineEdit _hostEdit;
    Label _loginError;
    Label _updateLabel;
    /// <summary>
    /// Starts at -1, like _nightChangeAt and _screenshotAt, which keeps it apart from a real time
    /// value of 0.
    /// </summary>
    double _updateRetryAt = -1;
    bool _updateApplied;
    Button _loginButton;
    Button _createButton;
    LineEdit _repeatEdit;
    Label _repeatLabel;
    Label _modeHint;
    Label _hostLabel;
    LinkButton _modeSwitch;
    Label _nameLabel;
    bool _createMode;

    // --- Iluminação estilo Tibia ---
    double _nightChangeAt = -1;        // quando o estado noturno (rede) mudou
    float _nightLevel;                 // 0 amanhecer .. 1 noite cheia

    bool _fixedServer;

    Control _hud;
    StatusPanel _status;
    InventoryPanel _inventory;
    StoragePanel _storage;
    BagViewPanel _bagView;
    int _autoCount;
    bool _keysLockedAfterLink;
    WorldDropZone _dropZone;      // arrastar item até o grid = largar no chão
    CountDialog _countDialog;     // diálogo de quantidade (stack listado/removido)
    TextPanel _textPanel;         // livro aberto (ler, digitar, salvar)
    MarketPanel _market;          // balcão do mercado
    OutfitPanel _outfits;         // guarda-roupa (menu Outfit)
    BestiaryPanel _bestiary;      // Bestiário de monstros
    QuestLogPanel _questLog;      // diário de missões
    CraftPanel _craft;            // estação de criação
    BuildPanel _build;            // utilitário de construção
    BeehivePanel _beehive;        // gestão da colmeia
    RecipeBookPanel _recipeBook;  // receitas conhecidas
    ReputationPanel _reputation;  // reputação com facções
    TalentPanel _talents;         // árvore de talentos
    WeeklyPanel _weekly;          // recompensa semanal
    WhatsNewPanel _whatsNew;      // novidades da versão instalada
    AudioManager _audio;          // UI/weather sounds + music
    bool _extraLeft;
    bool _extraRight;
    /// <summary>
    /// These heights start at 0 and the VIP and Cyclopedia toggles start off, so the default layout
    /// only holds until a saved layout from _uiCfg replaces it.
    /// </summary>
    int _uiStatusH;               // altura do HP/MP/VIP/Rec (arrastável)
    int _uiVipH;                  // altura da lista VIP (arrastável)
    int _uiHuntH;                 // altura do Cyclopedia (arrastável)
    bool _uiVipOn;                // o jogador liga/desliga cada quadro
    bool _uiHuntOn;
    float _dragBase = -1;
    ScrollContainer _statusClip;  // recorte do lado esquerdo
    /// <summary>
    /// One declaration gives three fields of the same type; each starts null until it is assigned.
    /// </summary>
    ResizeHandle _hMinimap, _hStatus, _hChat; // zoom-aware drag to resize
    Button _btnVip, _btnHunt;
    VBoxContainer _panelToggles;
    Control _leftBg, _rightBg, _bottomBg;
    Control _gameFrame;           // invisível: define onde a cena fica (fora da barra inferior)
    Control _hotkeyDock;          // dock arrastável das hotkeys
    Control _bottomBox;           // faixa da barra inferior (quadrada na base)
    int _uiCellIndex;
    bool _uiShowKeys;             // mostrar teclas sob os itens
    int _uiActionButton;          // 0 Esquerdo · 1 Direito · 2 Do meio
    SettingsPanel _settingsPanel;
    DeathPanel _death;
    DialogPanel _dialog;
    Minimap _minimap;
    DayClock _dayClock;
    NoticeFeed _notices;
    NoticeFeed _pmNotices;        // DMs em espelho na área dos outros avisos
    int _worldEvent;
    double _eclipseEnd;
    string _pmNoticeTest;
    LevelBanner _banner;          // aviso de level up
    VipPanel _vip;                // painel de amigos
    BestiaryTrackerPanel _tracker; // bestiary tracker (sidebar)
    bool _uiTrackOn;               // painel de rastreio visível
    BattlePanel _battle;          // lista de batalha
    bool _uiBattleOn;             // painel de batalha visível
    Button _btnBattle;
    double _battleRefreshAt;
    Button _btnTrack;             // atalho do rastreio na barra de builds
    Vector2 _dragDockOffset;      // grab point while dragging an extra panel
    PopupMenu _dockMenu;
    ConfigFile _uiCfg;            // persistência do layout
    HuntPanel _hunt;              // Cyclopedia
    double _nextTurnAt;
    PopupMenu _playerMenu;        // right-click menu on another player
    PopupMenu _selfMenu;          // right-click menu on yourself
    string _playerMenuName;
    HotkeyBar _hotkeys;
    double _nextAutoPressAt;
    ColorRect _darkness;          // dim overlay behind the UI but under the HUD
    ShaderMaterial _darknessMat;
    bool _minimapLoaded;

    // --- Rede ---
    string _host;
    int _pendingTalkId;

    /// <summary>
    /// Both flags start false; _bagsSendAt starts at 0, not -1, so its "unset" value differs from
    /// the -1 fields above.
    /// </summary>
    bool _bagsOpened, _restoringBags;
    double _bagsSendAt;

    /// <summary>
    /// The explicit 0 is the same as the int default, so removing the initialiser changes nothing.
    /// </summary>
    int _corpseSeq = 0;
    double _nextMineAt;
    string _autoTalk;
    double _nextAutoTalkAt;
    RichTextLabel _chatLog;
    LineEdit _chatInput;
    WorldOverlay _overlay;

    // --- Movimento e predição do próprio player ---
    string _myName;
    bool _awaitingMove;
    double _predStepMs;
    double _lastPredictAt;
    double _awaitingSince;
    double _moveBlockedUntil;

    // --- Screenshot & teste ---
    string _screenshotPath = "/tmp/zenratro-screenshot.png";
    /// <summary>
    /// _screenshotAt and _quitAt start at -1, while _screenshotDelay starts at 4 and is a plain
    /// amount, not a -1 marker.
    /// </summary>
    double _screenshotAt = -1;
    double _screenshotDelay = 4;
    double _quitAt = -1;
    int _port;
    string _autoWalk;
    string _autoSay;
    bool _autoFight;
    bool _autoOpenCorpse;
    int _fakeCorpses;
    /// <summary>
    /// Starts null; a non-null array is the only thing that sets it apart from the unset state.
    /// </summary>
    float[] _dockDragTest;
    double _nextUiClickAt;
    bool _openFurs;
    bool _openOutfits;
    bool _fxDemo;
    bool _showHotkeys;
    bool _showQuestLog;
    bool _bannerTest;
    string _openPm;
    ushort _autoMarketItem;
    double _nextFxDemoAt;
    bool _follow;
    int _followPlayerId;
    int _playerMenuId;
    string _autoCast;
    double _nextFakeInputAt;
    double _nextAutoCastAt;
    int _pathFailures;
    double _nextAutoFightAt;
    TabBar _chatTabs;             // abas da caixa de chat
    Control _chatLogs;            // pilha só com a visível; cada aba guarda o texto dela
    Texture2D _tabCloseIcon;      // ícone para fechar abas extras

    Label _fpsLabel;
    /// <summary>
    /// Three doubles share this declaration and the next; all six start at 0.
    /// </summary>
    double _fpsWorst, _fpsWorstShown, _fpsResetAt;
    double _gcPauseLast, _gcWorst, _gcWorstShown;

    string _aimWords;
    string _aimTest;
    /// <summary>
    /// Starts at -1 rather than 0, so slot 0 stays a valid slot and cannot be mistaken for "no
    /// slot".
    /// </summary>
    int _aimSlot = -1;
    double _spellSentAt;

    /// <summary>
    /// Starts at -1, which no applied height can equal, so the first comparison against a real
    /// height, even 0, always shows a difference.
    /// </summary>
    int _appliedBottomH = -1;

    bool _quiverRestored;

    // --- Painel-alvo compartilhado: separadores fixos ---
    ColorRect[] _extraSep;
    TextureRect _dragGhost;       // ghost seguindo o mouse ao arrastar um item
    ColorRect _dropMarker;

    /// <summary>
    /// Starts null like the other material fields and holds nothing until it is assigned.
    /// </summary>
    ShaderMaterial _pixelAaMat;
}
