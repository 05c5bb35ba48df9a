// Plain stand-in of the Godot API for building and running the client without the engine:
// TextServer, only for its nested enums (numbered as in the engine); no text is shaped.
#nullable disable
namespace Godot;

public partial class TextServer : RefCounted
{
    public enum AutowrapMode : long
    {
        Off = 0,
        Arbitrary = 1,
        Word = 2,
        WordSmart = 3,
    }

    public enum Direction : long
    {
        Auto = 0,
        Ltr = 1,
        Rtl = 2,
        Inherited = 3,
    }

    public enum FontAntialiasing : long
    {
        None = 0,
        Gray = 1,
        Lcd = 2,
    }

    public enum Hinting : long
    {
        None = 0,
        Light = 1,
        Normal = 2,
    }

    [Flags]
    public enum JustificationFlag : long
    {
        None = 0,
        Kashida = 1,
        WordBound = 2,
    }

    public enum Orientation : long
    {
        Horizontal = 0,
        Vertical = 1,
    }

    public enum OverrunBehavior : long
    {
        NoTrimming = 0,
        TrimChar = 1,
        TrimWord = 2,
        TrimEllipsis = 3,
        TrimWordEllipsis = 4,
    }

    public enum SubpixelPositioning : long
    {
        Disabled = 0,
        Auto = 1,
        OneHalf = 2,
        OneQuarter = 3,
    }
}
