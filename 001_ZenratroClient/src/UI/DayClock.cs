/*
 * Draws a day-and-night clock face and keeps its tooltip current, using only MsToChange and Night,
 * which are set from outside. Phase turns those two values into a fraction of a full cycle. _Draw
 * uses that fraction for the hand angle, and Hour uses it for the world time shown in the tooltip.
 * _Process redraws the clock every frame and rebuilds the tooltip text through Describe.
 */
using Godot;
using Zenratro.Shared.Game;

namespace Zenratro.Client.UI;

/// <summary>Zegar dnia i nocy jako czesc HUD-u, rysowany kreskami (bez gotowych grafik).
/// Trzy czwarte tarczy to dzien (30 min realnych), cwierc to noc (10 min realnych).
/// Wskazowka pokazuje pore doby. Pod tarcza widac odliczanie do zmiany pory, a po
/// najechaniu podpowiedz z godzina swiata.</summary>
public partial class DayClock : Control
{
    /// <summary>Odleglosc w ms do zmiany pory (ujemna, gdy niezsynchronizowano).</summary>
    public double MsToChange { get; set; } = -1;

    public bool Night { get; set; }

    public const float Dim = 60f;
    const float R = 26f;
    double _lastTip;

    public override void _Ready()
    {
        // The extra 14 px of height below the square dial hold the countdown box that _Draw places
        // at y = Dim - 1.
        CustomMinimumSize = new Vector2(Dim, Dim + 14f);
        MouseFilter = MouseFilterEnum.Stop; // zeby najechanie pokazalo odliczanie
    }

    public override void _Process(double delta)
    {
        QueueRedraw(); // odliczanie i wskazowka aktualizuja sie ruchem
        double now = Time.GetTicksMsec();
        // _lastTip starts at 0, so the tooltip text is rebuilt at most once per second instead of
        // every frame.
        if (now - _lastTip > 1000) { _lastTip = now; TooltipText = Describe(); }
    }

    /// <summary>Ulamek doby 0..1 (0 = poczatek dnia, 0,75 = poczatek nocy); licznik
    /// rosnie miarowo w tempie czasu swiata.</summary>
    double Phase()
    {
        // Full cycle: 2,400,000 ms (30 min of day plus 10 min of night). Day covers fractions 0 to
        // 0.75 and night covers 0.75 to 1.
        double day = Rules.DayMs, night = Rules.NightMs, full = day + night;
        if (MsToChange < 0)
            return Night ? (day + night / 2) / full : (day / 2) / full;
        double left = System.Math.Max(0, MsToChange);
        // Example: by day with 600,000 ms left, (1,800,000 - 600,000) / 2,400,000 = 0.5. A
        // countdown longer than the phase is clamped to that phase's start.
        return Night ? (day + System.Math.Max(0, night - left)) / full
                     : System.Math.Max(0, day - left) / full;
    }

    /// <summary>Godzina swiata 06:00-06:00 wg delty (dzien 06-21, noc 21-06).</summary>
    string Hour()
    {
        double split = 0.75;
        double p = Phase();
        // Day fractions map linearly to 6-21 h and night fractions to 21-30 h. Example: p = 0.875
        // gives 21 + 0.5 × 9 = 25.5 h.
        double h = p < split ? 6 + p / split * 15 : 21 + (p - split) / (1 - split) * 9;
        // The modulo wraps past midnight: 25.5 h is 1530 min, and 1530 % 1440 = 90, which prints
        // as "1:30". The hour is not zero-padded.
        int total = (int)(h * 60) % 1440;
        return $"{total / 60}:{total % 60:00}";
    }

    static string Minutes(double ms)
    {
        int m = (int)System.Math.Ceiling(ms / 60000);
        // Minutes are rounded up, so 90,000 ms gives 2. Counts of 1 or less, zero included, use a
        // separate wording, and counts from 5 up use a different plural form.
        return m <= 1 ? "niecałą minutę" : m < 5 ? $"ok. {m} minuty" : $"ok. {m} minut";
    }

    string Describe()
    {
        string now = Night ? "Noc" : "Dzień";
        if (MsToChange < 0)
            return $"{now} (godz. {Hour()})";
        string what = Night ? "Do świtu" : "Do zmroku";
        return $"{now}, godz. {Hour()}\n{what}: {Minutes(MsToChange)}";
    }

    public override void _Draw()
    {
        Vector2 c = new(Dim / 2f, Dim / 2f);
        double full = Rules.DayMs + Rules.NightMs;
        float split = (float)(Rules.DayMs / full * Mathf.Tau);
        // An angle of Pi points left, and Godot's y axis points down, so larger angles run
        // clockwise on screen from there.
        float top = Mathf.Pi;

        // tarcza pergaminowa w drewnianej ramie
        DrawCircle(c, Dim / 2f, new Color(0.1f, 0.08f, 0.06f));
        DrawArc(c, Dim / 2f - 1f, 0, Mathf.Tau, 48, new Color("b08a4a"), 2f, true);

        // dzien (blekit), noc (granat)
        DrawSector(c, R, top, top + split, new Color(0.42f, 0.66f, 0.9f));
        // The night sector ends at top + Tau, which closes the full circle back at the dawn
        // boundary.
        DrawSector(c, R, top + split, top + Mathf.Tau, new Color(0.1f, 0.12f, 0.3f));

        // Pora Dnia (pomaranczowy "oddech") – wystaje od granicy dzien->noc
        DrawSector(c, R, top + split - 0.18f, top + split, new Color(0.95f, 0.55f, 0.25f, 0.75f));
        // swit (zolty) – wystaje od granicy noc->dzien
        DrawSector(c, R, top, top + 0.12f, new Color(0.98f, 0.72f, 0.4f, 0.6f));

        // gwiazdy w nocy (kropki)
        foreach ((float f, float rr) in new[] { (0.25f, 0.55f), (0.55f, 0.8f), (0.75f, 0.45f) })
        {
            // Each pair gives the star's position as a fraction along the night arc and as a
            // fraction of R out from the centre.
            float a = top + split + f * (Mathf.Tau - split);
            Vector2 p = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * R * rr;
            DrawCircle(p, 1f, new Color(1f, 1f, 0.85f, 0.9f));
        }

        // podzialki (8 kresek)
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.Tau / 8f;
            Vector2 dir = new(Mathf.Cos(a), Mathf.Sin(a));
            // Even-numbered ticks are 5 px long and odd-numbered ones 3 px.
            DrawLine(c + dir * (R - (i % 2 == 0 ? 5 : 3)), c + dir * R, new Color(0.08f, 0.06f, 0.04f, 0.7f), 1f);
        }
        DrawArc(c, R, 0, Mathf.Tau, 48, new Color(0.08f, 0.06f, 0.04f), 1.5f, true);

        // wskazowka dnia (zlota czworokat przez srodek)
        float ang = top + (float)(Phase() * Mathf.Tau);
        Vector2 u = new(Mathf.Cos(ang), Mathf.Sin(ang));
        Vector2 v = new(-u.Y, u.X);
        // This builds a kite shape: the tip reaches R - 2 along the hand, the side corners sit 3
        // px out on either side, and the tail extends 5 px behind the centre.
        Vector2[] pts = { c + u * (R - 2), c + v * 3, c - u * 5, c - v * 3 };
        DrawColoredPolygon(pts, new Color("f2d16b"));
        // Repeating pts[0] at the end closes the outline.
        DrawPolyline(new[] { pts[0], pts[1], pts[2], pts[3], pts[0] }, new Color(0.2f, 0.12f, 0.02f), 1f, true);

        // slonce (dzien) / ksiezyc (noc) w srodku tarczy
        if (Night)
        {
            DrawCircle(c, 6.5f, new Color(0.08f, 0.08f, 0.16f));
            DrawCircle(c, 5f, new Color(0.93f, 0.93f, 0.8f));
            // The offset circle uses the night sector's colour and hides part of the moon, leaving
            // a crescent.
            DrawCircle(c + new Vector2(2.2f, -1.6f), 4.2f, new Color(0.1f, 0.12f, 0.3f)); // cien tworzacy sierp
        }
        else
        {
            for (int i = 0; i < 8; i++)
            {
                float a = i * Mathf.Tau / 8f + 0.2f;
                Vector2 d = new(Mathf.Cos(a), Mathf.Sin(a));
                DrawLine(c + d * 5, c + d * 8, new Color(1f, 0.78f, 0.2f), 1.5f);
            }
            DrawCircle(c, 5f, new Color(1f, 0.86f, 0.3f));
            DrawArc(c, 5f, 0, Mathf.Tau, 24, new Color(0.55f, 0.32f, 0.05f), 1f, true);
        }

        // odliczanie do kresu (pasek pod zegarem); brak gdy niezsynchronizowano
        if (MsToChange >= 0)
        {
            int min = (int)System.Math.Ceiling(MsToChange / 60000);
            // The icon shows the phase that comes next, so at night a sun counts down to dawn.
            string txt = (Night ? "☀ " : "☾ ") + (min <= 1 ? "<1 min" : $"{min} min");
            Font font = ThemeDB.FallbackFont;
            Vector2 size = font.GetStringSize(txt, fontSize: 11);
            var box = new Rect2(c.X - size.X / 2 - 4, Dim - 1f, size.X + 8, 14);
            DrawRect(box, new Color(0.1f, 0.08f, 0.06f, 0.9f), true);
            DrawRect(box, new Color("b08a4a"), false, 1f);
            DrawString(font, new Vector2(box.Position.X + 4, box.Position.Y + 11), txt,
                       fontSize: 11, modulate: Night ? new Color(1f, 0.86f, 0.4f) : new Color(0.75f, 0.8f, 1f));
        }
    }

    void DrawSector(Vector2 c, float r, float a0, float a1, Color col)
    {
        // The arc gets about one point per 0.12 rad, with at least 3. The day span of about 4.71
        // rad therefore uses 39 steps.
        int steps = Mathf.Max(3, (int)((a1 - a0) / 0.12f));
        var pts = new Vector2[steps + 2];
        // The centre comes first and the arc points follow, so the polygon fills as a fan.
        pts[0] = c;
        for (int i = 0; i <= steps; i++)
        {
            float a = a0 + (a1 - a0) * i / steps;
            pts[i + 1] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
        }
        DrawColoredPolygon(pts, col);
    }
}
