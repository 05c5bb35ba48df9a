// Plain stand-in of the Godot API for building and running the client without the engine:
// TextServer, only for its nested enums (numbered as in the engine, only the members used); no text
// is shaped.
#nullable disable
namespace Godot;

public partial class TextServer : RefCounted
{
    public enum AutowrapMode : long
    {
        Off = 0,
        WordSmart = 3,
    }

    public enum Direction : long
    {
        Auto = 0,
    }

    public enum FontAntialiasing : long
    {
        Gray = 1,
    }

    public enum Hinting : long
    {
        Light = 1,
    }

    [Flags]
    public enum JustificationFlag : long
    {
        Kashida = 1,
        WordBound = 2,
    }

    public enum Orientation : long
    {
        Horizontal = 0,
    }

    public enum OverrunBehavior : long
    {
        NoTrimming = 0,
        TrimEllipsis = 3,
    }

    public enum SubpixelPositioning : long
    {
        Auto = 1,
        OneHalf = 2,
    }
}
