/*
 * Window handle. A right press raises MenuRequested. A left press records the start point, and
 * motion beyond 6 px turns it into a drag that reports each global position through DragMoved.
 * Releasing the left button raises Released only after a real drag, so a plain click raises
 * nothing. Small dots are drawn while hovered or dragging.
 */
using System;
using Godot;

namespace Zenratro.Client.UI;

/// <summary>
/// Chwyt okna: lewy przycisk przeciąga (DragMoved, po puszczeniu Released),
/// prawy przycisk otwiera menu (MenuRequested).
/// </summary>
public partial class DockGrip : Control
{
    /// <summary>
    /// Non-null only while the left button is held; motion without it is ignored.
    /// </summary>
    Vector2? _press;
    bool _dragging, _hover;
    public event Action<Vector2> DragMoved;
    /// <summary>Puszczenie lewego przycisku po przeciągnięciu (pozycja ekranowa).</summary>
    public event Action<Vector2> Released;
    public event Action MenuRequested;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Stop; // musi chwytać klik (nie przechodzić pod spodem)
        MouseDefaultCursorShape = CursorShape.Move;
        MouseEntered += () => { _hover = true; QueueRedraw(); };
        MouseExited += () => { _hover = false; QueueRedraw(); };
    }

    public override void _GuiInput(InputEvent ev)
    {
        if (ev is InputEventMouseButton pb && pb.ButtonIndex == MouseButton.Right && pb.Pressed)
        { MenuRequested?.Invoke(); AcceptEvent(); return; }
        if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            // A new press clears _dragging so an earlier drag cannot carry over.
            if (mb.Pressed) { _press = mb.GlobalPosition; _dragging = false; }
            else
            {
                if (_dragging) Released?.Invoke(mb.GlobalPosition);
                _press = null; _dragging = false;
            }
            // Accepting both press and release keeps them from reaching controls underneath; the
            // redraw updates the dots.
            AcceptEvent(); QueueRedraw();
            return;
        }
        if (ev is InputEventMouseMotion mm && _press is Vector2 p0)
        {
            // przeciąganie zaczyna się po przesunięciu o więcej niż 6 px
            if (!_dragging && mm.GlobalPosition.DistanceTo(p0) > 6) _dragging = true;
            // Every motion from the threshold-crossing one onward is reported.
            if (_dragging) DragMoved?.Invoke(mm.GlobalPosition);
            AcceptEvent();
        }
    }

    public override void _Draw()
    {
        if (!_hover && !_dragging) return;
        // uchwyt: kropki, akcent gdy aktywny
        var col = UiTheme.Accent; col.A = _dragging ? 0.8f : 0.45f;
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 2; j++)
                DrawRect(new Rect2(Size.X - 14 + j * 4, Size.Y / 2 - 5 + i * 4, 2, 2), col);
    }
}
