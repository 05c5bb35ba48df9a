/*
 * Draws up to three stacked level-up banners, each timed from its own millisecond start tick. Show
 * adds an entry and requests a redraw. _Process drops expired entries and redraws every frame
 * while any remain, which is what animates them. _Draw derives each entry's fade and flash from
 * elapsed time, then paints the glow, title and text, with the oldest entry on top.
 */
using System.Collections.Generic;
using Godot;

namespace Zenratro.Client.UI;

/// <summary>Надпись поверх экрана при смене уровня: заголовок и поздравление под пульсирующим свечением;
/// до 3 подряд, друг под другом; каждая плавно появляется и гаснет через 10 секунд.</summary>
public partial class LevelBanner : Control
{
    private sealed class Entry { public string Title = ""; public string Text = ""; public double Start; }
    private readonly List<Entry> _entries = new();
    private const double ShowMs = 10000, FadeInMs = 350, FadeOutMs = 1200, FlashMs = 1600;
    private const float RowH = 86f;

    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public void Show(string title, string text)
    {
        // Showing a title already on screen restarts it in the bottom row instead of duplicating
        // it.
        _entries.RemoveAll(e => e.Title == title);
        _entries.Add(new Entry { Title = title, Text = text, Start = Time.GetTicksMsec() });
        // A fourth entry evicts the oldest one, at index 0.
        if (_entries.Count > 3) _entries.RemoveAt(0);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (_entries.Count == 0) return;
        double now = Time.GetTicksMsec();
        _entries.RemoveAll(e => now - e.Start > ShowMs);
        QueueRedraw();
    }

    public override void _Draw()
    {
        double now = Time.GetTicksMsec();
        var serif = UiTheme.Heading;
        var body = UiTheme.Body;
        float cx = Size.X / 2;
        for (int i = 0; i < _entries.Count; i++)
        {
            var e = _entries[i];
            double t = now - e.Start;
            // life is the lower of the fade-in and fade-out ramps, clamped to 0..1: at t = 175 it
            // is 0.5, between 350 and 8800 it is 1, and at t = 9400 it is 0.5 again.
            float life = (float)System.Math.Clamp(System.Math.Min(t / FadeInMs, (ShowMs - t) / FadeOutMs), 0, 1);
            // A half sine over the first 1600 ms peaks at 1 at 800 ms, widening and brightening
            // the glow.
            float flash = t < FlashMs ? (float)System.Math.Sin(System.Math.PI * t / FlashMs) : 0f;
            float k = (0.5f + 0.5f * flash) * life;
            float y = 44f + i * RowH;
            DrawGlow(new Vector2(cx, y + 12f), 260f + 80f * flash, 50f + 16f * flash, k);
            var t1 = serif.GetStringSize(e.Title, fontSize: 34);
            var p1 = new Vector2(cx - t1.X / 2, y + 4f);
            DrawStringOutline(serif, p1, e.Title, fontSize: 34, size: 6, modulate: new Color(0.18f, 0.09f, 0f, 0.85f * life));
            DrawString(serif, p1, e.Title, fontSize: 34, modulate: new Color(1f, 0.86f, 0.42f, life));
            var t2 = body.GetStringSize(e.Text, fontSize: 16);
            var p2 = new Vector2(cx - t2.X / 2, y + 30f);
            DrawStringOutline(body, p2, e.Text, fontSize: 16, size: 4, modulate: new Color(0, 0, 0, 0.8f * life));
            DrawString(body, p2, e.Text, fontSize: 16, modulate: new Color(1f, 0.96f, 0.85f, life));
        }
    }

    /// <summary>Мягкий радиальный ореол: слабое тёплое свечение вокруг надписи, края плавно гаснут.</summary>
    private void DrawGlow(Vector2 c, float rx, float ry, float strength)
    {
        if (strength <= 0.001f) return;
        // Scaling x by rx/ry turns the circles into ellipses. The reset at the end keeps later
        // draws unscaled.
        DrawSetTransform(c, 0f, new Vector2(rx / ry, 1f));
        const int steps = 14;
        for (int k = 0; k < steps; k++)
        {
            // Radii shrink from full to 1/14, so overlapping translucent layers brighten the
            // centre. The four innermost layers use a paler colour.
            float frac = 1f - k / (float)steps;
            var col = k < 10
                ? new Color(1f, 0.70f, 0.22f, strength * 0.07f)
                : new Color(1f, 0.93f, 0.62f, strength * 0.10f);
            DrawCircle(Vector2.Zero, ry * frac, col);
        }
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }
}
