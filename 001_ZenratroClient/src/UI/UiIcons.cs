/*
 * Loads a UI icon texture by name from the assets folder once and caches it; a missing file is
 * cached as null.
 */
using Godot;
using System.Collections.Generic;

namespace Zenratro.Client.UI;

/// <summary>Ikony PNG: res://assets/ui/&lt;nazwa&gt;.png (null, gdy brak pliku).</summary>
public static class UiIcons
{
    static readonly Dictionary<string, Texture2D> Cache = new();

    public static Texture2D Get(string name)
    {
        // A cached null also returns here, so a missing icon is checked only once.
        if (Cache.TryGetValue(name, out var t)) return t;
        var png = $"res://assets/ui/{name}.png";
        t = ResourceLoader.Exists(png) ? GD.Load<Texture2D>(png) : null;
        Cache[name] = t;
        return t;
    }
}
