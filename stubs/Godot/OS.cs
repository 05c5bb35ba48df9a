// Plain stand-in of the Godot API for building and running the client without the engine:
// OS (an editor run on Linux), Time, Engine and DisplayServer (window mode and clipboard kept in
// memory).
#nullable disable
using System.Diagnostics;

namespace Godot;

public static class OS
{
    private static string[] _userArgs = System.Array.Empty<string>();

    /// <summary>Host only: the switches after <c>--</c> that <see cref="GetCmdlineUserArgs"/> gives.</summary>
    public static void SetCmdlineUserArgs(string[] args) => _userArgs = args.ToArray();

    public static string[] GetCmdlineUserArgs() => _userArgs.ToArray();

    public static string GetName() => "Linux";

    /// <summary>An editor run: no feature tag such as "template" is set.</summary>
    public static bool HasFeature(string tagName) => false;

    public static string GetExecutablePath() => Environment.ProcessPath ?? "";

    public static int GetProcessId() => Environment.ProcessId;

    /// <summary>Starts the program and returns its process id, or -1.</summary>
    public static int CreateProcess(string path, string[] arguments, bool openConsole = false)
    {
        try
        {
            var info = new ProcessStartInfo(path) { UseShellExecute = false };
            foreach (var a in arguments) info.ArgumentList.Add(a);
            return Process.Start(info)?.Id ?? -1;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return -1;
        }
    }

    /// <summary>Opens nothing; prints the address.</summary>
    public static Error ShellOpen(string uri)
    {
        Console.WriteLine("ShellOpen: " + uri);
        return Error.Ok;
    }

    private const long Special = 1L << 22;
    private const long CodeMask = (1L << 23) - 1;
    private const long MaskShift = 1L << 25, MaskAlt = 1L << 26, MaskMeta = 1L << 27, MaskCtrl = 1L << 28;

    /// <summary>Godot's key names by keycode.</summary>
    private static readonly Lazy<Dictionary<long, string>> _keyNames = new(() =>
    {
        var names = new Dictionary<long, string>();
        string[] special =
        {
            "Escape", "Tab", "Backtab", "Backspace", "Enter", "Kp Enter", "Insert", "Delete", "Pause", "Print",
            "SysReq", "Clear", "Home", "End", "Left", "Up", "Right", "Down", "PageUp", "PageDown", "Shift",
            "Ctrl", "Meta", "Alt", "CapsLock", "NumLock", "ScrollLock",
        };
        for (int i = 0; i < special.Length; i++) names[Special | (i + 1)] = special[i];
        for (int i = 1; i <= 35; i++) names[Special | (0x1B + i)] = "F" + i;
        string[] keypad = { "Kp Multiply", "Kp Divide", "Kp Subtract", "Kp Period", "Kp Add" };
        for (int i = 0; i < keypad.Length; i++) names[Special | (0x81 + i)] = keypad[i];
        for (int i = 0; i <= 9; i++) names[Special | (0x86 + i)] = "Kp " + i;
        names[Special | 0x42] = "Menu";
        string[] ascii =
        {
            "Space", "Exclam", "QuoteDbl", "NumberSign", "Dollar", "Percent", "Ampersand", "Apostrophe",
            "ParenLeft", "ParenRight", "Asterisk", "Plus", "Comma", "Minus", "Period", "Slash",
        };
        for (int i = 0; i < ascii.Length; i++) names[0x20 + i] = ascii[i];
        for (char c = '0'; c <= '9'; c++) names[c] = c.ToString();
        string[] mid = { "Colon", "Semicolon", "Less", "Equal", "Greater", "Question", "At" };
        for (int i = 0; i < mid.Length; i++) names[0x3A + i] = mid[i];
        for (char c = 'A'; c <= 'Z'; c++) names[c] = c.ToString();
        string[] brackets = { "BracketLeft", "BackSlash", "BracketRight", "AsciiCircum", "UnderScore", "QuoteLeft" };
        for (int i = 0; i < brackets.Length; i++) names[0x5B + i] = brackets[i];
        string[] braces = { "BraceLeft", "Bar", "BraceRight", "AsciiTilde" };
        for (int i = 0; i < braces.Length; i++) names[0x7B + i] = braces[i];
        return names;
    });

    /// <summary>The key's name with its modifiers, e.g. "Ctrl+Q", "Kp 2", "F11".</summary>
    public static string GetKeycodeString(Key code)
    {
        long c = (long)code;
        var parts = new List<string>();
        if ((c & MaskShift) != 0) parts.Add("Shift");
        if ((c & MaskAlt) != 0) parts.Add("Alt");
        if ((c & MaskCtrl) != 0) parts.Add("Ctrl");
        if ((c & MaskMeta) != 0) parts.Add("Meta");
        c &= CodeMask;
        if (c != 0) parts.Add(_keyNames.Value.TryGetValue(c, out var name) ? name : char.ConvertFromUtf32((int)c));
        return string.Join("+", parts);
    }

    /// <summary>The keycode for a name as <see cref="GetKeycodeString"/> writes it (case does not matter).</summary>
    public static Key FindKeycodeFromString(string @string)
    {
        var parts = @string.Split('+');
        long code = 0;
        foreach (var (c, name) in _keyNames.Value)
            if (string.Equals(name, parts[^1], StringComparison.OrdinalIgnoreCase)) { code = c; break; }
        for (int i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].ToLowerInvariant())
            {
                case "shift": code |= MaskShift; break;
                case "ctrl": code |= MaskCtrl; break;
                case "meta": code |= MaskMeta; break;
                case "alt": code |= MaskAlt; break;
            }
        }
        return (Key)code;
    }
}

public static class Time
{
    private static readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>Host only: the engine starts, so the ticks count from 0 again (a new SceneTree does this).</summary>
    internal static void Restart() => _clock.Restart();

    /// <summary>Milliseconds since the engine started.</summary>
    public static ulong GetTicksMsec() => (ulong)_clock.ElapsedMilliseconds;

    /// <summary>Microseconds since the engine started.</summary>
    public static ulong GetTicksUsec() => (ulong)(_clock.ElapsedTicks * 1_000_000.0 / Stopwatch.Frequency);
}

public static class Engine
{
    /// <summary>The host's frame rate.</summary>
    public static double GetFramesPerSecond() => 60.0;
}

public static class DisplayServer
{
    public enum WindowMode : long
    {
        Windowed = 0,
        Maximized = 2,
        Fullscreen = 3,
    }

    private static WindowMode _mode = WindowMode.Windowed;
    private static string _clipboard = "";

    public static WindowMode WindowGetMode(int windowId = 0) => _mode;

    public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;

    public static Vector2I WindowGetPosition(int windowId = 0) => Vector2I.Zero;

    public static void ClipboardSet(string clipboard) => _clipboard = clipboard;
}
