/*
 * Stacks three square buttons for the fight stances (0, 1, 2) and turns a click into the
 * ModeChosen event with that mode. The outside code reports the current stance back through
 * SetMode, which marks one button active and forces all of them to redraw. Each button draws its
 * own background, frame and icon in _Draw: a sword, a smaller sword and shield, or a shield. It
 * then darkens itself when it is not active.
 */
using Godot;

namespace Zenratro.Client.UI;

/// <summary>
/// Przełącznik trybu walki: trzy przyciski (AD, 50/50, AO) jeden pod drugim.
/// </summary>
public partial class FightModeButtons : VBoxContainer
{
    /// <summary>Bok jednego przycisku w pikselach.</summary>
    public const int Dim = 20;

    /// <summary>
    /// Indexed by mode, so SetMode can reach a button directly.
    /// </summary>
    private readonly ModeButton[] _buttons = new ModeButton[3];

    /// <summary>
    /// Tooltip texts, in the same order as the modes.
    /// </summary>
    private static readonly string[] Tips =
    {
        "Pełny atak: pełne obrażenia broni, zwykła obrona.",
        "Pół na pół: obrażenia broni ×0,7, obrona ×1,4 (otrzymujesz 10% mniej).",
        "Pełna obrona: obrażenia broni ×0,35, obrona ×1,8 (otrzymujesz 20% mniej) – do bezpiecznego trenowania broni.",
    };

    /// <summary>Klik przycisku: docelowy tryb (0/1/2).</summary>
    public event System.Action<int>? ModeChosen;

    public override void _Ready()
    {
        AddThemeConstantOverride("separation", 2);
        for (int m = 0; m < 3; m++)
        {
            // A per-iteration copy is needed because a lambda capturing the loop variable m would
            // see 3 on every click.
            int mode = m;
            var b = new ModeButton
            {
                Mode = m,
                CustomMinimumSize = new Vector2(Dim, Dim),
                TooltipText = Tips[m],
                FocusMode = Control.FocusModeEnum.None,
            };
            b.Pressed += () => ModeChosen?.Invoke(mode);
            _buttons[m] = b;
            AddChild(b);
        }
        // Starts with the first stance marked until SetMode reports the actual one.
        SetMode(0);
    }

    /// <summary>Zaznacza aktywny tryb (0..2).</summary>
    public void SetMode(int mode)
    {
        for (int i = 0; i < 3; i++)
        {
            // A value outside 0..2 leaves every button inactive.
            _buttons[i].Active = (i == mode);
            // Active is a plain field, so nothing repaints until QueueRedraw is called.
            _buttons[i].QueueRedraw();
        }
    }

    /// <summary>Jeden przycisk: płaski, ikona trybu = miecz (AD),
    /// miecz + tarcza 0,7 (50/50), tarcza (AO); rysowany w _Draw.</summary>
    private partial class ModeButton : Button
    {
        /// <summary>0 AD, 1 mieszany, 2 AO.</summary>
        public int Mode;

        /// <summary>Aktywny tryb: ramka i jaśniejsze tło.</summary>
        public bool Active;

        public override void _Ready() => Flat = true;

        public override void _Draw()
        {
            var rect = new Rect2(Vector2.Zero, Size);
            var paper = Active ? new Color(0.35f, 0.27f, 0.12f) : new Color(0.12f, 0.10f, 0.08f);
            DrawRect(rect, paper);
            DrawRect(rect, Active ? new Color("f2d16b") : new Color("5a4a30"),
                     false, Active ? 2f : 1f);

            // rysuj ikonę w skali przycisku (bazowo 30 px)
            float sc = Size.X / 30f;
            DrawSetTransform(Vector2.Zero, 0f, new Vector2(sc, sc));
            var c = new Vector2(15, 15);
            var dark = new Color(0.05f, 0.04f, 0.03f);
            // In mode 1 the sword moves 4 units left and the shield 4 right and 2 down at 0.7
            // size, so both fit side by side.
            if (Mode is 0 or 1) DrawSword(Mode == 0 ? c : c + new Vector2(-4, 0), dark);
            if (Mode is 1 or 2) DrawShield(Mode == 2 ? c : c + new Vector2(4, 2),
                                      Mode == 2 ? 1.0f : 0.7f, dark);
            // The transform is reset before the dimming overlay so that it covers the full,
            // unscaled rectangle.
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);

            if (!Active)                      // nieaktywny: lekko przyciemniony
                DrawRect(rect, new Color(0, 0, 0, 0.25f));
        }

        static readonly Color Light = new(0.86f, 0.84f, 0.80f);
        static readonly Color Mid   = new(0.55f, 0.53f, 0.50f);

        // Miecz: skośna klinga z obrysem, jelec i rękojeść.
        private void DrawSword(Vector2 c, Color dark)
        {
            var tip = c + new Vector2(-7, 7);
            var pt  = c + new Vector2( 8, -8);
            // The wider dark line is drawn first and the lighter one on top, leaving a dark edge
            // around the blade and guard.
            DrawLine(tip, pt, dark, 5);           // obrys
            DrawLine(tip, pt, Light, 3);          // klinga
            DrawLine(c + new Vector2(-9, 2), c + new Vector2(-2, 9), dark, 4);
            DrawLine(c + new Vector2(-9, 2), c + new Vector2(-2, 9), Mid, 2);
            DrawLine(c + new Vector2(-8, 8), c + new Vector2(-11, 11), Mid, 3); // rękojeść
        }

        // Tarcza: pięciokąt skalowany przez s (0,7 = mniejsza), na niej
        // pionowa i pozioma jasna kreska.
        private void DrawShield(Vector2 c, float s, Color dark)
        {
            // Offsets are scaled by s around c; with s = 0.7, V(9, -9) becomes c + (6.3, -6.3).
            Vector2 V(float x, float y) => c + new Vector2(x * s, y * s);
            var poly = new[] { V(-9, -9), V(9, -9), V(9, 1), V(0, 11), V(-9, 1) };
            DrawColoredPolygon(poly, Mid);
            var outline = poly;
            // The first point is appended so that the polyline closes the outline.
            var full = new Vector2[outline.Length + 1];
            for (int i = 0; i < outline.Length; i++) full[i] = outline[i];
            full[outline.Length] = outline[0];
            DrawPolyline(full, dark, 2, true);
            DrawLine(V(0, -8), V(0, 9), Light, 2);          // pion
            DrawLine(V(-8, -2), V(8, -2), Light, 2);        // poziom
        }
    }
}
