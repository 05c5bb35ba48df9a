/*
 * Draws a price chart on a translucent dark background from a list of daily (average, volume, NPC)
 * tuples; SetData stores the list and requests a redraw, and _Draw derives the scales, then paints
 * a grid, bars, two lines and labels.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenratro.Client.UI;

// Mini wykres "pulsu ekonomii": dzienny kurs gracza (żółty), skup NPC (niebieski)
// i obrót (szare słupki), ostatnie 30 dni.
public partial class PriceChart : Control
{
    private List<(int Avg, int Vol, int Npc)> _days = new();

    /// <summary>
    /// Keeps the caller's list reference, so later changes to it show up on the next redraw.
    /// </summary>
    public void SetData(List<(int, int, int)> days) { _days = days; QueueRedraw(); }

    public override void _Draw()
    {
        Vector2 s = Size;
        DrawRect(new Rect2(Vector2.Zero, s), new Color(0, 0, 0, 0.35f), true);
        if (_days.Count == 0) return;
        // With a 300×120 control the plot is (46, 8, 246, 94).
        Rect2 plot = new(46, 8, s.X - 46 - 8, s.Y - 8 - 18);   // miejsce na os Y po lewej i oś X na dole
        // Average and NPC prices share one scale so the two lines can be compared. The floor of 1
        // prevents division by zero when every value is 0.
        int max = Math.Max(1, _days.Max(d => Math.Max(d.Avg, d.Npc)));
        int volMax = Math.Max(1, _days.Max(d => d.Vol));
        Font font = ThemeDB.FallbackFont;
        // Siatka i podpisy osi Y (0..max).
        for (int g = 0; g <= 4; g++)
        {
            float y = plot.End.Y - plot.Size.Y * g / 4;
            DrawLine(new Vector2(plot.Position.X, y), new Vector2(plot.End.X, y), new Color(1, 1, 1, 0.08f));
            // Integer division truncates the labels: with max 10, the first gridline reads 2.
            DrawString(font, new Vector2(2, y + 4), $"{max * g / 4}", HorizontalAlignment.Left, 42, 10, new Color(1, 1, 1, 0.55f));
        }
        // Each day gets an equal slot, for example 246/30 ≈ 8.2 px.
        float bw = plot.Size.X / _days.Count;
        Vector2? prevA = null, prevN = null;
        for (int i = 0; i < _days.Count; i++)
        {
            (int avg, int vol, int npc) = _days[i];
            float x = plot.Position.X + bw * (i + 0.5f);
            if (vol > 0)   // słupki obrotu w dolnej części wykresu
            {
                // Bars fill at most 35% of the plot height, scaled to the busiest day.
                float bh = plot.Size.Y * 0.35f * vol / volMax;
                DrawRect(new Rect2(x - bw * 0.3f, plot.End.Y - bh, bw * 0.6f, bh), new Color(0.6f, 0.6f, 0.6f, 0.35f));
            }
            if (avg > 0)   // linia kursu graczy
            {
                Vector2 p = new(x, plot.End.Y - plot.Size.Y * avg / max);
                // Days with zero values are skipped without resetting the previous point, so the
                // line bridges across gaps.
                if (prevA != null) DrawLine(prevA.Value, p, new Color("f2d16b"), 2);
                DrawCircle(p, 2.5f, new Color("f2d16b"));
                prevA = p;
            }
            if (npc > 0)   // linia przerywana skupu NPC
            {
                Vector2 p = new(x, plot.End.Y - plot.Size.Y * npc / max);
                if (prevN != null) DrawDashedLine(prevN.Value, p, new Color(0.45f, 0.7f, 1f), 1.5f, 4);
                prevN = p;
            }
        }
        DrawString(font, new Vector2(plot.Position.X, s.Y - 3), "30 dni temu", HorizontalAlignment.Left, 120, 10, new Color(1, 1, 1, 0.5f));
        DrawString(font, new Vector2(plot.End.X - 40, s.Y - 3), "dziś", HorizontalAlignment.Left, 60, 10, new Color(1, 1, 1, 0.5f));
        DrawString(font, new Vector2(plot.End.X - 230, 18), "— kurs graczy   - - skup NPC   ▮ obrót", HorizontalAlignment.Left, 230, 10, new Color(1, 1, 1, 0.6f));
    }
}
