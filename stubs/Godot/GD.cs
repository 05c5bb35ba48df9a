// Plain stand-in of the Godot API for building and running the client without the engine:
// GD (printing, loading, random numbers), ResourceLoader, ProjectSettings (res:// and user:// paths)
// and the Error enum.
#nullable disable
namespace Godot;

/// <summary>Godot's error codes (numbered as in the engine); only those used here.</summary>
public enum Error : long
{
    Ok = 0,
    Failed = 1,
    FileNotFound = 7,
    FileCantOpen = 12,
    CantCreate = 20,
    ParseError = 43,
}

public static class GD
{
    /// <summary>Writes the arguments, joined without separators, and a newline to stdout.</summary>
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));

    /// <summary>Writes the arguments, joined without separators, and a newline to stderr.</summary>
    public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what));

    public static void PushError(params object[] what) => Console.Error.WriteLine("ERROR: " + string.Concat(what));

    public static void PushWarning(params object[] what) => Console.Error.WriteLine("WARNING: " + string.Concat(what));

    public static uint Randi() => (uint)Random.Shared.NextInt64(0, 1L << 32);

    /// <summary>
    /// Loads the resource at <paramref name="path"/> (cached per path, as Godot does): a PNG gives
    /// a texture, a TTF/OTF a FontFile, an OGG an AudioStreamOggVorbis. A missing file prints an
    /// error and gives null.
    /// </summary>
    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
}

public static class ResourceLoader
{
    private static readonly Dictionary<string, Resource> _cache = new();

    /// <summary>True if a file exists at the path.</summary>
    public static bool Exists(string path, string typeHint = "") => File.Exists(ProjectSettings.GlobalizePath(path));

    internal static T Load<T>(string path) where T : class
    {
        if (_cache.TryGetValue(path, out var cached)) return (T)(object)cached;
        string file = ProjectSettings.GlobalizePath(path);
        if (!File.Exists(file))
        {
            Console.Error.WriteLine($"ERROR: Resource file not found: {path} (expected type: {typeof(T).Name})");
            return null;
        }
        Resource res = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".png" => CompressedTexture2D.FromPng(file),
            ".ttf" or ".otf" => new FontFile(),
            ".ogg" => new AudioStreamOggVorbis(),
            _ => null,
        };
        if (res == null)
        {
            Console.Error.WriteLine($"ERROR: No loader found for resource: {path} (expected type: {typeof(T).Name})");
            return null;
        }
        _cache[path] = res;
        return (T)(object)res;
    }
}

public static class ProjectSettings
{
    /// <summary>
    /// <c>res://</c>: the folder <c>001_ZenratroClient</c>, from the environment variable
    /// ZENRATRO_RES if set, else found by walking up from the current directory or the program's
    /// folder.
    /// </summary>
    private static readonly Lazy<string> _res = new(() =>
    {
        if (Environment.GetEnvironmentVariable("ZENRATRO_RES") is { Length: > 0 } env) return Path.GetFullPath(env);
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, "001_ZenratroClient");
                if (Directory.Exists(candidate)) return candidate;
            }
        }
        return Directory.GetCurrentDirectory();
    });

    /// <summary><c>user://</c>: <c>$XDG_DATA_HOME/godot/app_userdata/Zenratro</c>, created on use.</summary>
    private static string UserDir()
    {
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg
            ? xdg
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        string dir = Path.Combine(data, "godot", "app_userdata", "Zenratro");
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Turns a <c>res://</c> or <c>user://</c> path into an absolute file system path.</summary>
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Path.Combine(_res.Value, path["res://".Length..]);
        if (path.StartsWith("user://")) return Path.Combine(UserDir(), path["user://".Length..]);
        return path;
    }
}
