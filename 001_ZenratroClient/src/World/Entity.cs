/*
 * Models one creature on the client and owns its walk animation. StartMove records the tile left,
 * the target tile and timing, and PixelPos or FlatPos interpolate between them from one shared
 * frame clock. Elevation comes from the static ElevationAt lookup and is blended separately from
 * the flat path. Teleport clears the interpolation, and every elevated position passes through
 * Snap.
 */
using System;
using Godot;
using Zenratro.Shared.Protocol;
using Zenratro.Shared.World;

namespace Zenratro.Client.World;

/// <summary>One creature or person.</summary>
public sealed class Entity
{
    public int Id;
    public EntityKind Kind;
    public ushort Look;
    public int X, Y;
    public Direction Facing = Direction.South;
    public bool FacingLeft;
    public byte HpPercent = 100;
    public int Mount;
    public bool Rare;
    /// <summary>Fame rank.</summary>
    public int FameRank;
    public string Name = "";
    public int[] Colors = new int[4];

    // Movement state lives here: position for prediction, timing for animation.
    // The renderer only draws.
    public Vector2 FromPixel;
    public int FromX, FromY;
    /// <summary>One elevation step, in pixels.</summary>
    public const float ElevH = 32f;
    /// <summary>
    /// Raised things shift left by half their lift; for example, level 2 gives Lift (-32, -64).
    /// </summary>
    public const float Shear = 0.5f;
    /// <summary>Elevation lookup for a tile.</summary>
    public static Func<int, int, int> ElevationAt = (_, _) => 0;
    /// <summary>The pixel offset for an elevation: up a full step per
    /// level, and left by half of that.</summary>
    public static Vector2 Lift(float level) => new(-level * ElevH * Shear, -level * ElevH);
    public double MoveStart;
    public double MoveDuration;
    public int StepCount;

    /// <summary>Frame clock: one value per _Process, everything drawing reads
    /// it.</summary>
    public static double FrameMs;
    /// <summary>
    /// Falls back to the engine's millisecond tick count while no frame time has been stored.
    /// </summary>
    public static double Now => FrameMs > 0 ? FrameMs : Godot.Time.GetTicksMsec();
    /// <summary>One tile, in pixels.</summary>
    public const int TileSize = Zenratro.Shared.GameConstants.TileSize;
    public Vector2 TilePixel => new(X * TileSize, Y * TileSize);

    /// <summary>Snap every drawn position to this many points per pixel.</summary>
    public static float PixelSnap = 2f;
    /// <summary>
    /// With PixelSnap 2, x 10.3 becomes 20.6, rounds to 21 and ends as 10.5; zero or less turns
    /// snapping off.
    /// </summary>
    public static Vector2 Snap(Vector2 v) =>
        PixelSnap <= 0 ? v : (v * PixelSnap).Round() / PixelSnap;

    /// <summary>How far along the walk is, from 0 to 1.</summary>
    public double Progress(double now) =>
        MoveDuration <= 0 ? 1.0 : Math.Clamp((now - MoveStart) / MoveDuration, 0, 1);
    /// <summary>Ms left until the walk lands.</summary>
    public double Remaining(double now) => Math.Max(0, MoveStart + MoveDuration - now);

    /// <summary>The point to draw at: flat screen, plus the elevation blended
    /// from the tile the walk left to the tile it goes to.</summary>
    public Vector2 PixelPos(double now)
    {
        // Example: at t 0.5 going from elevation 0 to 2, lift is 1, so the point sits 16 left of
        // and 32 above the flat midpoint.
        var t = (float)Progress(now);
        int from = ElevationAt(FromX, FromY), to = ElevationAt(X, Y);
        float lift = Mathf.Lerp(from, to, t);
        return Snap(FromPixel.Lerp(TilePixel, t) + Lift(lift));
    }
    /// <summary>Plain screen position, without elevation.</summary>
    public Vector2 FlatPos(double now) => FromPixel.Lerp(TilePixel, (float)Progress(now));

    /// <summary>0 when standing; 1 and 2 alternate by step while walking.</summary>
    public int AnimFrame(double now)
    {
        if (Progress(now) >= 1) return 0;
        // Each StartMove bumps StepCount, so consecutive steps alternate between frames 1 and 2.
        return StepCount % 2 == 0 ? 1 : 2;
    }

    private void SetFacing(Direction dir)
    {
        Facing = dir.SpriteFacing();
        // North and south leave FacingLeft unchanged, so the last left or right choice carries
        // over.
        if (Facing == Direction.West) FacingLeft = true;
        else if (Facing == Direction.East) FacingLeft = false;
    }

    /// <summary>Start a walk to (x, y). <paramref name="startAt"/> sets when
    /// the walk began, if not now.</summary>
    public void StartMove(int x, int y, Direction dir, double durationMs, double now, double? startAt = null)
    {
        // Begins from where the creature is drawn now, so a step issued mid-walk continues without
        // a jump. Elevation is left out here because PixelPos blends it from FromX/FromY.
        FromPixel = FlatPos(now);
        FromX = X; FromY = Y;
        X = x; Y = y;
        SetFacing(dir);
        // A startAt in the past makes Progress begin partway, which shortens the visible walk.
        MoveStart = startAt ?? now;
        MoveDuration = durationMs;
        StepCount++;
    }

    /// <summary>Jump without animating: login, or a move we refused.</summary>
    public void Teleport(int x, int y, Direction dir)
    {
        var same = x == X && y == Y;
        X = x; Y = y;
        SetFacing(dir);
        // A status line or a fresh appearance arrives at the spot we drew:
        // keep on walking if we are. Anything else is a snap.
        if (same && MoveDuration > 0) return;
        // With FromPixel on the tile and MoveDuration 0, Progress is 1 and the creature is drawn
        // on the new tile at once.
        FromPixel = TilePixel;
        FromX = x; FromY = y;
        MoveDuration = 0;
    }

    // Speech above the head: say, whisper, spell.
    public string? Speech;
    public bool SpeechSpell;
    public double SpeechUntil;
    public double HurtUntil;
}
