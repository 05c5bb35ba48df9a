// Plain stand-in of the Godot API for building and running the client without the engine:
// real files under res:// and user://: ConfigFile (Godot's INI-like text format), FileAccess,
// DirAccess.
#nullable disable
using System.Globalization;
using System.Text;

namespace Godot;

/// <summary>
/// Sections of key=value pairs, saved as Godot writes them (<c>[section]</c>, a blank line, then
/// <c>key=value</c> lines; strings quoted, whole floats with ".0"). Holds strings, ints, floats
/// and bools.
/// </summary>
public partial class ConfigFile : RefCounted
{
    private readonly Dictionary<string, Dictionary<string, Variant>> _values = new();

    /// <summary>Sets a value; a nil value erases the key (and the section when it empties).</summary>
    public void SetValue(string section, string key, Variant value)
    {
        if (value.VariantType == Variant.Type.Nil)
        {
            if (_values.TryGetValue(section, out var keys))
            {
                keys.Remove(key);
                if (keys.Count == 0) _values.Remove(section);
            }
            return;
        }
        if (!_values.TryGetValue(section, out var map)) _values[section] = map = new Dictionary<string, Variant>();
        map[key] = value;
    }

    /// <summary>The value, or <paramref name="default"/> when the key is absent (an error if that is nil too).</summary>
    public Variant GetValue(string section, string key, Variant @default = default)
    {
        if (_values.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value)) return value;
        if (@default.VariantType == Variant.Type.Nil)
            GD.PushError($"Couldn't find the given section \"{section}\" and key \"{key}\", and no default was given.");
        return @default;
    }

    public bool HasSectionKey(string section, string key) => _values.TryGetValue(section, out var keys) && keys.ContainsKey(key);

    public Error Load(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file)) return Error.FileNotFound;
        string text;
        try { text = File.ReadAllText(file, Encoding.UTF8); }
        catch (IOException) { return Error.FileCantOpen; }
        return Parse(text, path);
    }

    public Error Save(string path)
    {
        var sb = new StringBuilder();
        bool first = true;
        foreach (var (section, keys) in _values)
        {
            if (!first) sb.Append('\n');
            first = false;
            if (section.Length > 0) sb.Append('[').Append(section).Append("]\n\n");
            foreach (var (key, value) in keys) sb.Append(EncodeKey(key)).Append('=').Append(Write(value)).Append('\n');
        }
        try
        {
            File.WriteAllText(ProjectSettings.GlobalizePath(path), sb.ToString(), new UTF8Encoding(false));
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Error.FileCantOpen;
        }
    }

    private static string EncodeKey(string key) =>
        key.Length > 0 && key.All(c => char.IsAsciiLetterOrDigit(c) || c is '_' or '/' or '.' or '-') ? key : Quote(key);

    private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static string Write(Variant value) => value.Boxed switch
    {
        string s => Quote(s),
        null => "null",
        _ => value.ToString(),
    };

    // Parsing: a small reader of the same text form.
    private Error Parse(string text, string path)
    {
        int i = 0, line = 1;
        string section = "";
        while (true)
        {
            SkipSpace(text, ref i, ref line);
            if (i >= text.Length) return Error.Ok;
            char c = text[i];
            if (c is ';' or '#')
            {
                while (i < text.Length && text[i] != '\n') i++;
                continue;
            }
            if (c == '[')
            {
                int end = text.IndexOf(']', i);
                if (end < 0) return Fail(path, line, "Unterminated section tag");
                section = text[(i + 1)..end];
                i = end + 1;
                continue;
            }
            string key;
            if (c == '"')
            {
                if (!ReadString(text, ref i, ref line, out key)) return Fail(path, line, "Unterminated string");
                SkipSpace(text, ref i, ref line);
                if (i >= text.Length || text[i] != '=') return Fail(path, line, "Expected '='");
            }
            else
            {
                int eq = text.IndexOf('=', i);
                int nl = text.IndexOf('\n', i);
                if (eq < 0 || (nl >= 0 && nl < eq)) return Fail(path, line, "Expected '='");
                key = text[i..eq].Trim();
                i = eq;
            }
            i++; // '='
            while (i < text.Length && text[i] is ' ' or '\t') i++;
            if (!ReadValue(text, ref i, ref line, out var value)) return Fail(path, line, "Unexpected value");
            SetValue(section, key, value);
        }
    }

    private static Error Fail(string path, int line, string what)
    {
        GD.PushError($"ConfigFile parse error at {path}:{line}: {what}.");
        return Error.ParseError;
    }

    private static void SkipSpace(string text, ref int i, ref int line)
    {
        while (i < text.Length && char.IsWhiteSpace(text[i]))
        {
            if (text[i] == '\n') line++;
            i++;
        }
    }

    /// <summary>
    /// This stub reads only quoted strings, true, false, null, inf, nan and plain integers or
    /// floats. Godot's ConfigFile parser also reads constructor forms such as Vector2(1, 2), arrays
    /// and dictionaries. Here those fail the whole load with a parse error.
    /// </summary>
    private static bool ReadValue(string text, ref int i, ref int line, out Variant value)
    {
        value = default;
        if (i >= text.Length) return false;
        if (text[i] == '"')
        {
            if (!ReadString(text, ref i, ref line, out var s)) return false;
            value = s;
            return true;
        }
        int start = i;
        while (i < text.Length && text[i] is not ('\n' or '\r' or ';')) i++;
        string word = text[start..i].Trim();
        switch (word)
        {
            case "true": value = true; return true;
            case "false": value = false; return true;
            case "null": value = default; return true;
            case "inf": value = double.PositiveInfinity; return true;
            case "-inf" or "inf_neg": value = double.NegativeInfinity; return true;
            case "nan": value = double.NaN; return true;
        }
        if (long.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l)) { value = l; return true; }
        if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) { value = d; return true; }
        return false;
    }

    private static bool ReadString(string text, ref int i, ref int line, out string value)
    {
        var sb = new StringBuilder();
        value = "";
        i++; // opening quote
        while (i < text.Length)
        {
            char c = text[i++];
            if (c == '"') { value = sb.ToString(); return true; }
            if (c == '\n') line++;
            if (c != '\\' || i >= text.Length) { sb.Append(c); continue; }
            char e = text[i++];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 't': sb.Append('\t'); break;
                case 'r': sb.Append('\r'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u' when i + 4 <= text.Length:
                    sb.Append((char)int.Parse(text.AsSpan(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    i += 4;
                    break;
                default: sb.Append(e); break;
            }
        }
        return false;
    }
}

public partial class FileAccess : RefCounted, IDisposable
{
    /// <summary>
    /// Only Read and Write are defined in this stub, unlike Godot's ModeFlags, which also has
    /// ReadWrite and WriteRead.
    /// </summary>
    public enum ModeFlags : long
    {
        Read = 1,
        Write = 2,
    }

    private FileStream _stream;

    /// <summary>Opens the file to read, or creates (truncates) it to write; null (and an error) if it can't be opened.</summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        try
        {
            string file = ProjectSettings.GlobalizePath(path);
            // Any flag other than Write opens the file read-only in this stub, so a combined
            // read-and-write mode gives a read-only stream. Godot would open such a file for both.
            return new FileAccess { _stream = flags == ModeFlags.Write ? File.Create(file) : File.OpenRead(file) };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            GD.PushError($"Can't open file from path '{path}'.");
            return null;
        }
    }

    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));

    /// <summary>The whole file as UTF-8 text, or "" if it can't be read.</summary>
    public static string GetFileAsString(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        // An existing file that can't be read throws an exception in this stub. Godot instead
        // reports an error and returns an empty string.
        return File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : "";
    }

    /// <summary>The whole file's bytes, or an empty array if it can't be read.</summary>
    public static byte[] GetFileAsBytes(string path)
    {
        string file = ProjectSettings.GlobalizePath(path);
        return File.Exists(file) ? File.ReadAllBytes(file) : System.Array.Empty<byte>();
    }

    /// <summary>The whole file as UTF-8 text, read from its start; the position is kept.</summary>
    public string GetAsText(bool skipCr = false)
    {
        long pos = _stream.Position;
        _stream.Position = 0;
        string text = new StreamReader(_stream, Encoding.UTF8, true, 4096, leaveOpen: true).ReadToEnd();
        _stream.Position = pos;
        return skipCr ? text.Replace("\r", "") : text;
    }

    public bool StoreBuffer(byte[] buffer)
    {
        _stream.Write(buffer);
        return true;
    }

    public void Dispose()
    {
        _stream?.Dispose();
        _stream = null;
    }
}

public partial class DirAccess : RefCounted
{
    public static Error MakeDirRecursiveAbsolute(string path)
    {
        try
        {
            Directory.CreateDirectory(ProjectSettings.GlobalizePath(path));
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Error.CantCreate;
        }
    }
}
