/*
 * Holds the drawing state of a Godot Node2D that renders the world: zoom, light points, texture
 * arrays, lookup tables keyed by object id or tile position, profiling timers, colours and fixed
 * direction tables. The fields start empty or at sentinel values, and the rest of the partial
 * class fills and reads them.
 */
using System.Collections.Generic;
using Godot;
using Zenratro.Shared.World;

namespace Zenratro.Client.World;

public partial class WorldRenderer : Node2D
{
    public float Zoom { get; set; } = 2f;
    public List<(Vector2 At, float Radius)> Lights { get; } = new();
    /// <summary>
    /// Glow of light-giving ground (lava) in the last drawn window, read by Main's darkness shader
    /// together with Lights.
    /// </summary>
    public IEnumerable<(Vector2 At, float Radius)> LavaLights => _lavaLights;
    private int[] _priority = System.Array.Empty<int>();
    private readonly List<(Vector2 At, float Radius)> _lavaLights = new();
    private readonly System.Diagnostics.Stopwatch[] _prof = { new(), new(), new(), new() };
    private readonly Dictionary<ushort, int> _blockKind = new();
    private ImageTexture[][] _blockTex = System.Array.Empty<ImageTexture[]>();
    private ImageTexture[] _roofTex = System.Array.Empty<ImageTexture>();
    private readonly List<Rect2I> _ships = new();
    private int _shipsVersion = -1;
    /// <summary>
    /// Both start at 65535, which is ushort.MaxValue.
    /// </summary>
    private ushort _gateClosed = 65535, _gateOpen = 65535;
    private readonly Dictionary<(int, int), (ushort Obj, int Height)> _rockH = new();

    private static readonly Godot.Color Unknown = new(0.04f, 0.04f, 0.05f, 1f);
    private static readonly Godot.Color Shore = new("1f4d7a");
    /// <summary>
    /// True only when ZENRATRO_PROFILE is exactly "1". An unset variable or any other value leaves
    /// it false. It is read once, when the type initialises.
    /// </summary>
    private static readonly bool Profile = System.Environment.GetEnvironmentVariable("ZENRATRO_PROFILE") == "1";
    /// <summary>
    /// In Godot texture space, where v grows downward, these run bottom-left, bottom-right,
    /// top-right, top-left. Vertices paired with them must follow that order.
    /// </summary>
    private static readonly Godot.Vector2[] QuadUv = { new(0, 1), new(1, 1), new(1, 0), new(0, 0) };
    private static readonly Godot.Color BloodDark = new(0.36f, 0.02f, 0.03f, 1f);
    private static readonly Godot.Color BloodFresh = new(0.55f, 0.04f, 0.05f, 1f);
    private readonly List<Building> _openBuildings = new();
    private readonly List<ushort> _borderTypes = new(8);
    /// <summary>
    /// The three decor tables have 256 slots, one per byte value from 0 to 255. Slots in the two
    /// jagged arrays stay null until filled.
    /// </summary>
    private float[] _decorDensity = new float[256];
    private int[][] _decorItems = new int[256][];
    private float[][] _decorWeights = new float[256][];
    private readonly Dictionary<(int, int), int> _townWallPlain = new();
    private readonly Dictionary<(int, int), int> _townWallCell = new();
    private int _townCols = 1;
    private readonly Dictionary<(int, int, int, int), RoofArt> _roofOf = new();
    private ImageTexture[] _hedgeTex = System.Array.Empty<ImageTexture>();
    private readonly HashSet<int> _swayDecor = new();
    private readonly Dictionary<int, (int x, int y)> _lastTile = new();
    readonly List<(float X, float Y, Direction Facing, double At, bool Left)> _footprints = new();
    private ushort[] _printGrounds = System.Array.Empty<ushort>();
    private readonly Dictionary<ushort, AnimObj> _anim = new();
    private Godot.Color _wallTint = Godot.Colors.White;
    private readonly HashSet<ushort> _flat = new();
    private readonly Dictionary<ushort, int> _bigRow = new();
    private sealed record RoofArt(Rect2 Src, Vector2 Pos, Vector2? Smoke);
    private readonly record struct AnimObj(int Row, int Frames, int Ms);

    private float _ghostAlpha = 1f;
    private readonly List<(Entity E, Rect2 PaintBox)> _watched = new();
    private readonly HashSet<Entity> _covered = new();

    /// <summary>
    /// Negative y is north because screen y grows downward. Index order is shared with the tables
    /// below, so index 0 means north or north-east in each.
    /// </summary>
    private static readonly (int dx, int dy)[] Sides = { (0, -1), (1, 0), (0, 1), (-1, 0) }; // N E S W
    private static readonly (int, int)[] Corners = { (1, -1), (1, 1), (-1, 1), (-1, -1) }; // NE SE SW NW

    /// <summary>
    /// Angles are in degrees. -90 points up on screen.
    /// </summary>
    private static readonly float[] RoundAngle = { -90, 0, 90, 180 };     // N E S W
    private static readonly Godot.Vector2[] RoundCenter = { new(18, 14), new(18, 18), new(14, 18), new(14, 14) };

    /// <summary>
    /// These are pixel corners of a 32 by 32 square. Index 0 is (32,0), the top-right corner.
    /// </summary>
    private static readonly Godot.Vector2[] SquareCorner = { new(32, 0), new(32, 32), new(0, 32), new(0, 0) }; // NE SE SW NW

    /// <summary>Tile size in world pixels; map coordinates are multiplied by it.</summary>
    private const int T = Zenratro.Shared.GameConstants.TileSize;
    /// <summary>Block set of sandstone: tomb walls, desert counters and pyramid ramps.</summary>
    private const int KSandstone = 4;
    /// <summary>Block sets in blocks.png; set 10 (snow rock) is the highest index the drawers use.</summary>
    private const int BlockSets = 11;
    /// <summary>
    /// Radius of rounded corners: RoundCenter lies 14 px from both edges of its corner. Counters use
    /// it as their height too.
    /// </summary>
    private const float RoundR = 14f;
    /// <summary>Height of a counter beside another one; equal to the counter's own, so the faces between them stay hidden.</summary>
    private const float CounterH = RoundR;
    /// <summary>Width of a cliff, tomb or pyramid sheet cell; the cells are 112 px tall.</summary>
    private const int CliffW = 96;
    /// <summary>
    /// Border sheet columns per set.
    /// </summary>
    private const int BorderCols = 36;
    /// <summary>Height of one terrace step of a non-mountain block (RockHeight).</summary>
    private const int TerraceH = 20;
    /// <summary>How long a footprint stays on the ground, in ms.</summary>
    private const double FootprintMs = 20000;

    /// <summary>
    /// Ids looked up by name in LoadInterior, LoadTown and LoadTiles; a name with no definition
    /// leaves 0 (the chapel carpet falls back to 65535).
    /// </summary>
    private ushort _blocker, _lanternPost, _streetLamp, _stoneLamp, _elfLamp, _elfFloor, _hedgeId, _marbleId, _carpetId, _chapelCarpetId;
    private ushort _stairsUp, _fence, _caveMouth, _lockedDoor, _openDoor, _rockStairs, _pierLadder, _mastBig, _mastFore, _pewId;
    private ushort _pyramidId, _cliffEdge, _bridge, _deckId, _snowId, _water, _grassId, _rockFloorId;
    /// <summary>Sheets; each stays null while its file is missing.</summary>
    private Texture2D? _objects, _bigObjects, _animObjects, _ground, _borders, _cliffs, _tombWalls, _pyramid, _fields, _decor;
    private Texture2D? _townWalls, _townRoofs, _items, _creatures, _big, _npcs, _knight;
    /// <summary>Size of one town-wall cell and where a tile sits in it, from town_walls.json.</summary>
    private Vector2 _townCell, _townOrigin;
    private HashSet<ushort>? _tallPlantsSet;
    /// <summary>Face of the gate DrawWallGate is drawing, for Up(u, v, w): its along-the-wall origin and direction.</summary>
    private (Vector2 At, bool Vertical) _gateFrame;
}
