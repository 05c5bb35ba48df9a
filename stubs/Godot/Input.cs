// Plain stand-in of the Godot API for building and running the client without the engine:
// input events, Input (events parsed during a frame are dispatched at the start of the next, as
// Godot's buffered input is; pressed keys and buttons follow the events seen) and the key and
// mouse button enums (Godot's values).
namespace Godot;

public enum Key : long
{
    None = 0, Special = 4194304, Escape = 4194305, Tab = 4194306, Backtab = 4194307,
    Backspace = 4194308, Enter = 4194309, KpEnter = 4194310, Insert = 4194311, Delete = 4194312,
    Pause = 4194313, Print = 4194314, Sysreq = 4194315, Clear = 4194316, Home = 4194317, End = 4194318,
    Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322, Pageup = 4194323, Pagedown = 4194324,
    Shift = 4194325, Ctrl = 4194326, Meta = 4194327, Alt = 4194328, Capslock = 4194329, Numlock = 4194330,
    Scrolllock = 4194331, F1 = 4194332, F2 = 4194333, F3 = 4194334, F4 = 4194335, F5 = 4194336, F6 = 4194337,
    F7 = 4194338, F8 = 4194339, F9 = 4194340, F10 = 4194341, F11 = 4194342, F12 = 4194343, F13 = 4194344,
    F14 = 4194345, F15 = 4194346, F16 = 4194347, F17 = 4194348, F18 = 4194349, F19 = 4194350, F20 = 4194351,
    F21 = 4194352, F22 = 4194353, F23 = 4194354, F24 = 4194355, F25 = 4194356, F26 = 4194357, F27 = 4194358,
    F28 = 4194359, F29 = 4194360, F30 = 4194361, F31 = 4194362, F32 = 4194363, F33 = 4194364, F34 = 4194365,
    F35 = 4194366, KpMultiply = 4194433, KpDivide = 4194434, KpSubtract = 4194435, KpPeriod = 4194436,
    KpAdd = 4194437, Kp0 = 4194438, Kp1 = 4194439, Kp2 = 4194440, Kp3 = 4194441, Kp4 = 4194442, Kp5 = 4194443,
    Kp6 = 4194444, Kp7 = 4194445, Kp8 = 4194446, Kp9 = 4194447, Menu = 4194370, Hyper = 4194371, Help = 4194373,
    Back = 4194376, Forward = 4194377, Stop = 4194378, Refresh = 4194379, Volumedown = 4194380,
    Volumemute = 4194381, Volumeup = 4194382, Mediaplay = 4194388, Mediastop = 4194389, Mediaprevious = 4194390,
    Medianext = 4194391, Mediarecord = 4194392, Homepage = 4194393, Favorites = 4194394, Search = 4194395,
    Standby = 4194396, Openurl = 4194397, Launchmail = 4194398, Launchmedia = 4194399, Launch0 = 4194400,
    Launch1 = 4194401, Launch2 = 4194402, Launch3 = 4194403, Launch4 = 4194404, Launch5 = 4194405,
    Launch6 = 4194406, Launch7 = 4194407, Launch8 = 4194408, Launch9 = 4194409, Launcha = 4194410,
    Launchb = 4194411, Launchc = 4194412, Launchd = 4194413, Launche = 4194414, Launchf = 4194415,
    Globe = 4194416, Keyboard = 4194417, JisEisu = 4194418, JisKana = 4194419, Unknown = 8388607, Space = 32,
    Exclam = 33, Quotedbl = 34, Numbersign = 35, Dollar = 36, Percent = 37, Ampersand = 38, Apostrophe = 39,
    Parenleft = 40, Parenright = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Key0 = 48, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Key8 = 56,
    Key9 = 57, Colon = 58, Semicolon = 59, Less = 60, Equal = 61, Greater = 62, Question = 63, At = 64, A = 65,
    B = 66, C = 67, D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77, N = 78,
    O = 79, P = 80, Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90,
    Bracketleft = 91, Backslash = 92, Bracketright = 93, Asciicircum = 94, Underscore = 95, Quoteleft = 96,
    Braceleft = 123, Bar = 124, Braceright = 125, Asciitilde = 126, Yen = 165, Section = 167,
}

[Flags]
public enum KeyModifierMask : long
{
    CodeMask = 8388607, ModifierMask = 2130706432, MaskCmdOrCtrl = 16777216, MaskShift = 33554432, MaskAlt = 67108864,
    MaskMeta = 134217728, MaskCtrl = 268435456, MaskKpad = 536870912, MaskGroupSwitch = 1073741824,
}

public enum MouseButton : long
{
    None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5, WheelLeft = 6, WheelRight = 7, Xbutton1 = 8, Xbutton2 = 9,
}

[Flags]
public enum MouseButtonMask : long
{
    Left = 1, Right = 2, Middle = 4, MbXbutton1 = 128, MbXbutton2 = 256,
}

public class InputEvent : Resource
{
    /// <summary>A copy with its positions carried through the transform (Godot's xformed_by).</summary>
    internal virtual InputEvent XformedBy(Transform2D xform) => (InputEvent)MemberwiseClone();
}

public class InputEventWithModifiers : InputEvent
{
    public bool ShiftPressed { get; set; }
    public bool AltPressed { get; set; }
    public bool CtrlPressed { get; set; }
}

public class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
    public bool Echo { get; set; }

    /// <summary>The keycode with the modifier bits of the pressed modifiers.</summary>
    public Key GetKeycodeWithModifiers()
    {
        // Shift, Alt and Ctrl are folded in, but no Meta bit is, since this stub has no
        // MetaPressed; Godot also sets the Meta bit when Meta is held.
        long k = (long)Keycode;
        if (ShiftPressed) k |= (long)KeyModifierMask.MaskShift;
        if (AltPressed) k |= (long)KeyModifierMask.MaskAlt;
        if (CtrlPressed) k |= (long)KeyModifierMask.MaskCtrl;
        return (Key)k;
    }
}

public class InputEventMouse : InputEventWithModifiers
{
    public MouseButtonMask ButtonMask { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }

    /// <summary>
    /// Only Position is carried through the transform; in Godot a mouse-motion event also carries
    /// Relative through the basis, which this copy leaves as it was.
    /// </summary>
    internal override InputEvent XformedBy(Transform2D xform)
    {
        var copy = (InputEventMouse)base.XformedBy(xform);
        copy.Position = xform * Position;
        return copy;
    }
}

public class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public bool DoubleClick { get; set; }
}

public class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

public static class Input
{
    public enum CursorShape : long
    {
        Arrow = 0, Ibeam = 1, PointingHand = 2, Cross = 3, Wait = 4, Busy = 5, Drag = 6, CanDrop = 7, Forbidden = 8,
        Vsize = 9, Hsize = 10, Bdiagsize = 11, Fdiagsize = 12, Move = 13, Vsplit = 14, Hsplit = 15, Help = 16,
    }

    private static readonly List<InputEvent> _buffered = new();
    private static readonly HashSet<Key> _keysPressed = new();
    private static MouseButtonMask _mouseButtonMask;

    /// <summary>Where the mouse is, in the root viewport.</summary>
    internal static Vector2 MousePosition { get; private set; }

    public static bool IsKeyPressed(Key keycode)
    {
        lock (_buffered) return _keysPressed.Contains(keycode);
    }

    public static bool IsMouseButtonPressed(MouseButton button)
        => button != MouseButton.None && (_mouseButtonMask & (MouseButtonMask)(1L << ((int)button - 1))) != 0;

    /// <summary>Feeds an event to the game as if it came from the device; it is dispatched at the start of the next frame.</summary>
    public static void ParseInputEvent(InputEvent @event)
    {
        lock (_buffered) _buffered.Add(@event);
    }

    /// <summary>No cursor is shown here.</summary>
    public static void SetDefaultCursorShape(CursorShape shape = CursorShape.Arrow) { }

    /// <summary>Moves the mouse to the position (root viewport coordinates); no event is sent.</summary>
    public static void WarpMouse(Vector2 position) => MousePosition = position;

    /// <summary>A new tree starts with nothing pressed and nothing buffered.</summary>
    internal static void Reset()
    {
        lock (_buffered)
        {
            _buffered.Clear();
            _keysPressed.Clear();
        }
        _mouseButtonMask = 0;
        MousePosition = Vector2.Zero;
    }

    /// <summary>Dispatches the events parsed since the last frame to the root viewport, in order.</summary>
    internal static void FlushBufferedEvents(Viewport root)
    {
        InputEvent[] events;
        lock (_buffered) { events = _buffered.ToArray(); _buffered.Clear(); }
        foreach (var ev in events)
        {
            switch (ev)
            {
                case InputEventKey k when !k.Echo && k.Keycode != Key.None:
                    lock (_buffered) { if (k.Pressed) _keysPressed.Add(k.Keycode); else _keysPressed.Remove(k.Keycode); }
                    break;
                case InputEventMouseButton mb:
                    var mask = (MouseButtonMask)(1L << ((int)mb.ButtonIndex - 1));
                    if (mb.ButtonIndex != MouseButton.None) _mouseButtonMask = mb.Pressed ? _mouseButtonMask | mask : _mouseButtonMask & ~mask;
                    MousePosition = mb.Position;
                    break;
                case InputEventMouseMotion mm:
                    MousePosition = mm.Position;
                    break;
            }
            root.PushInput(ev);
        }
    }
}
