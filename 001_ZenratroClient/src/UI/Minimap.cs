/*
 * Draws the explored part of the map in the HUD's top right corner, centred on the player and
 * shifted by a pan offset. What was explored is kept as one byte per tile (a colour class, 0 =
 * never seen): the area around the player is revealed as he walks, and the server reveals whole
 * rectangles through RevealRect. Load picks the memory file of one host and character under
 * user://mapa/, Save writes it back at most every 30 s, or at once with force. A left click walks
 * to the clicked tile, a left drag pans, a right click centres the view on the player again.
 * Quest NPC marks are drawn as yellow dots and named in the tooltip (MarkView).
 */
using System;
using System.IO;
using Godot;
using Zenratro.Client.World;
using Zenratro.Shared;
using Zenratro.Shared.World;

namespace Zenratro.Client.UI;

/// <summary>Minimapa: odkryta część mapy wokół gracza, z pamięcią odkrytych kratek na dysku.</summary>
public partial class Minimap : MarkView
{
    /// <summary>Pixels per tile.</summary>
    const int Px = 2;
    const int MinH = 48, MaxH = 400;
    const double SaveEveryMs = 30000;

    public ClientWorld World { get; set; } = null!;
    /// <summary>Kliknięcie na mapie: idź do kratki (x, y).</summary>
    public event Action<int, int>? WalkRequested;
    public int ViewHeight { get; private set; } = 142;

    // colour class per tile, row-major; 0 = never seen, 1 = revealed but its tile not known yet
    byte[] _seen = Array.Empty<byte>();
    int _w, _h;
    string? _path;
    bool _dirty;
    double _saveAt;
    Vector2 _pan;
    bool _dragging;
    Vector2 _pressPos;
    (int X, int Y, int Version) _lastView = (-1, -1, -1);

    static readonly Color[] ClassColors =
    {
        new(0.05f, 0.05f, 0.06f),   // 0 nieodkryte
        new(0.30f, 0.30f, 0.30f),   // 1 odkryte, kratka jeszcze nieznana
        new(0.30f, 0.55f, 0.25f),   // 2 trawa
        new(0.13f, 0.33f, 0.15f),   // 3 las
        new(0.20f, 0.40f, 0.80f),   // 4 woda
        new(0.85f, 0.75f, 0.45f),   // 5 piasek
        new(0.92f, 0.94f, 0.97f),   // 6 śnieg, lód
        new(0.45f, 0.45f, 0.45f),   // 7 skała, mur
        new(0.68f, 0.62f, 0.52f),   // 8 posadzka, droga
        new(0.90f, 0.40f, 0.10f),   // 9 lawa
        new(0.45f, 0.33f, 0.20f),   // 10 ziemia, błoto
    };

    public override void _Ready()
    {
        ClipContents = true;
        MouseFilter = MouseFilterEnum.Stop;
        TooltipText = "Lewy klik – idź tam. Przeciągnij – przesuń mapę. Prawy klik – wróć do postaci.";
        TooltipFor = MarkAt;
        SetViewHeight(ViewHeight);
    }

    /// <summary>Picks the memory file of this host and character and loads what was explored there.</summary>
    public void Load(string host, string character, int width, int height)
    {
        // Same file-name cleaning as the hotkey files: host srv and character A b give srv_a_b.
        string clean = string.Concat((host + "_" + character).Split(Path.GetInvalidFileNameChars())).Replace(' ', '_').ToLowerInvariant();
        DirAccess.MakeDirRecursiveAbsolute("user://mapa");
        _path = "user://mapa/" + clean + ".bin";
        _w = width; _h = height;
        _seen = new byte[width * height];
        _pan = Vector2.Zero;
        _dirty = false;
        _lastView = (-1, -1, -1);
        // Layout: U16 width, U16 height, then one byte per tile. A file for another map size is ignored.
        if (Godot.FileAccess.FileExists(_path))
        {
            byte[] data = Godot.FileAccess.GetFileAsBytes(_path);
            if (data.Length == 4 + _seen.Length && (data[0] | data[1] << 8) == width && (data[2] | data[3] << 8) == height)
                Array.Copy(data, 4, _seen, 0, _seen.Length);
        }
        QueueRedraw();
    }

    /// <summary>Writes the memory file when something new was explored, at most every 30 s unless forced.</summary>
    public void Save(bool force = false)
    {
        if (_path == null || !_dirty) return;
        double now = Time.GetTicksMsec();
        if (!force && now < _saveAt) return;
        var data = new byte[4 + _seen.Length];
        data[0] = (byte)_w; data[1] = (byte)(_w >> 8); data[2] = (byte)_h; data[3] = (byte)(_h >> 8);
        Array.Copy(_seen, 0, data, 4, _seen.Length);
        using var f = Godot.FileAccess.Open(_path, Godot.FileAccess.ModeFlags.Write);
        if (f == null) return;
        f.StoreBuffer(data);
        _dirty = false;
        _saveAt = now + SaveEveryMs;
    }

    /// <summary>Marks a rectangle of tiles as explored.</summary>
    public void RevealRect(int x, int y, int w, int h)
    {
        if (!Matches()) return;
        for (int ty = Math.Max(0, y); ty < Math.Min(_h, y + h); ty++)
            for (int tx = Math.Max(0, x); tx < Math.Min(_w, x + w); tx++)
            {
                byte c = Classify(tx, ty);
                if (c == 1 && _seen[ty * _w + tx] > 1) continue;   // keep what is already known
                if (_seen[ty * _w + tx] != c) { _seen[ty * _w + tx] = c; _dirty = true; }
            }
        QueueRedraw();
    }

    /// <summary>Shifts the view by a number of minimap pixels.</summary>
    public void PanBy(Vector2 delta)
    {
        _pan += delta;
        QueueRedraw();
    }

    public void SetViewHeight(int h)
    {
        ViewHeight = Math.Clamp(h, MinH, MaxH);
        OffsetBottom = OffsetTop + ViewHeight;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (World?.Me is not { } me || !Matches()) return;
        // The area around the player is revealed again whenever he moves or new chunks arrive.
        var view = (me.X, me.Y, World.MapVersion);
        if (view == _lastView) return;
        _lastView = view;
        RevealRect(me.X - GameConstants.SayRangeX, me.Y - GameConstants.SayRangeY,
            GameConstants.SayRangeX * 2 + 1, GameConstants.SayRangeY * 2 + 1);
        Save();
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), ClassColors[0]);
        if (World?.Me is not { } me || !Matches()) return;
        var (ox, oy) = Origin(me);
        int cols = (int)Size.X / Px + 1, rows = (int)Size.Y / Px + 1;
        for (int r = 0; r < rows; r++)
        {
            int ty = oy + r;
            if (ty < 0 || ty >= _h) continue;
            // Neighbouring tiles of one class in a row are drawn as one rectangle.
            int run = 0; byte cls = 0;
            for (int c = 0; c <= cols; c++)
            {
                int tx = ox + c;
                byte k = c < cols && tx >= 0 && tx < _w ? _seen[ty * _w + tx] : (byte)0;
                if (c > 0 && k == cls) { run++; continue; }
                if (cls != 0) DrawRect(new Rect2((c - run) * Px, r * Px, run * Px, Px), ClassColors[cls]);
                cls = k; run = 1;
            }
        }
        // znaczniki NPC z zadaniem i pozycja gracza
        foreach (var (_, _, x, y) in World.NpcMarks)
            DrawRect(new Rect2((x - ox) * Px - 1, (y - oy) * Px - 1, Px + 2, Px + 2), new Color(1f, 0.85f, 0.1f));
        DrawRect(new Rect2((me.X - ox) * Px - 1, (me.Y - oy) * Px - 1, Px + 2, Px + 2), Colors.White);
    }

    public override void _GuiInput(InputEvent ev)
    {
        if (ev is InputEventMouseButton { ButtonIndex: MouseButton.Left } mb)
        {
            if (mb.Pressed) { _pressPos = mb.Position; _dragging = false; }
            else if (!_dragging && World?.Me is { } me && Matches())
            {
                var (ox, oy) = Origin(me);
                WalkRequested?.Invoke(ox + (int)(mb.Position.X / Px), oy + (int)(mb.Position.Y / Px));
            }
            AcceptEvent();
        }
        else if (ev is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true })
        {
            _pan = Vector2.Zero;
            QueueRedraw();
            AcceptEvent();
        }
        else if (ev is InputEventMouseMotion mm && (mm.ButtonMask & MouseButtonMask.Left) != 0)
        {
            // A press that moves more than 4 px pans instead of walking; dragging right shows what lies left.
            if (!_dragging && mm.Position.DistanceTo(_pressPos) > 4) _dragging = true;
            if (_dragging) PanBy(-mm.Relative);
            AcceptEvent();
        }
    }

    /// <summary>The tile drawn at the minimap's top left corner.</summary>
    (int X, int Y) Origin(Entity me) =>
        (me.X + (int)MathF.Floor(_pan.X / Px) - (int)Size.X / Px / 2,
         me.Y + (int)MathF.Floor(_pan.Y / Px) - (int)Size.Y / Px / 2);

    /// <summary>The quest NPC mark under a point, as tooltip text; null off the marks.</summary>
    string? MarkAt(Vector2 at)
    {
        if (World?.Me is not { } me || !Matches()) return null;
        var (ox, oy) = Origin(me);
        foreach (var (giver, name, x, y) in World.NpcMarks)
            if (Math.Abs((x - ox) * Px + Px / 2f - at.X) <= 3 && Math.Abs((y - oy) * Px + Px / 2f - at.Y) <= 3)
                return giver + ": " + name;
        return null;
    }

    /// <summary>Whether the loaded memory belongs to the map the world holds now.</summary>
    bool Matches() => _path != null && World?.Map is { } m && m.Width == _w && m.Height == _h;

    /// <summary>The colour class of a tile from the map as the client knows it; 1 while its chunk has not come.</summary>
    byte Classify(int x, int y)
    {
        var map = World.Map!;
        ushort ground = map.GroundAt(x, y), obj = map.ObjectAt(x, y);
        if (ground == 0 && obj == 0) return 1;
        var defs = TileDefs.Default;
        if (obj != 0 && defs.Object(obj) is { Walkable: false } o)
            return o.Name.Contains("tree") || o.Name.Contains("pine") || o.Name.Contains("palm") || o.Name.Contains("bush") ? (byte)3 : (byte)7;
        string g = defs.Ground.TryGetValue(ground, out var t) ? t.Name : "";
        if (g.Contains("water")) return 4;
        if (g.Contains("lava")) return 9;
        if (g.Contains("sand") || g.Contains("dune") || g.Contains("desert")) return 5;
        if (g.Contains("snow") || g.Contains("ice")) return 6;
        if (g.Contains("grass")) return 2;
        if (g.Contains("dirt") || g.Contains("mud")) return 10;
        return t is { Walkable: true } ? (byte)8 : (byte)7;
    }
}
