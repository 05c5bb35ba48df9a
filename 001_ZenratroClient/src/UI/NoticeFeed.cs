/*
 * Push adds a label stamped with its birth time in milliseconds, or refreshes the newest one if
 * the text repeats. _Process then ages every label each frame: it stays fully opaque for ShowMs,
 * fades linearly over FadeMs, and is freed after that. _lines is kept in insertion order, so index
 * 0 is always the oldest entry.
 */
using System.Collections.Generic;
using Godot;

namespace Zenratro.Client.UI;

/// <summary>
/// A screen-corner feed of self-fading, single-line items. New lines push older ones up; the
/// oldest is freed once we're past <see cref="MaxLines"/>.
/// </summary>
public partial class NoticeFeed : VBoxContainer
{
    public Color TextColor = new(1f, 1f, 1f);
    public int FontSize = 14;
    public int MaxLines = 4;
    public double ShowMs = 4500.0;
    public double FadeMs = 900.0;

    readonly List<(Label Lbl, double BornMs)> _lines = new();

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Alignment = AlignmentMode.End;
        AddThemeConstantOverride("separation", 0);
    }

    public void Push(string text, Color? color = null)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Only the newest line is checked, so a repeat resets its birth time and restarts its full
        // display and fade instead of stacking a duplicate.
        if (_lines.Count > 0 && _lines[^1].Lbl.Text == text)
        {
            _lines[^1] = (_lines[^1].Lbl, Time.GetTicksMsec());
            return;
        }
        var lbl = new Label
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        lbl.AddThemeFontSizeOverride("font_size", FontSize);
        lbl.AddThemeColorOverride("font_color", color ?? TextColor);
        lbl.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.9f));
        lbl.AddThemeConstantOverride("outline_size", 4);
        AddChild(lbl);
        _lines.Add((lbl, Time.GetTicksMsec()));
        // Trimming from index 0 drops the oldest labels first until at most MaxLines remain.
        while (_lines.Count > MaxLines)
        {
            _lines[0].Lbl.QueueFree();
            _lines.RemoveAt(0);
        }
    }

    public override void _Process(double delta)
    {
        double now = Time.GetTicksMsec();
        // Walking backwards means RemoveAt never shifts entries that are still to be visited.
        for (int i = _lines.Count - 1; i >= 0; i--)
        {
            double age = now - _lines[i].BornMs;
            if (age > ShowMs + FadeMs)
            {
                _lines[i].Lbl.QueueFree();
                _lines.RemoveAt(i);
            }
            else
            {
                // Example with ShowMs 4500 and FadeMs 900: at age 4950 the alpha is 1 - 450/900 =
                // 0.5.
                float a = age < ShowMs ? 1f : (float)(1.0 - (age - ShowMs) / FadeMs);
                _lines[i].Lbl.Modulate = new Color(1f, 1f, 1f, a);
            }
        }
    }
}
