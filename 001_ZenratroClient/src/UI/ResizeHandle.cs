/*
 * Turns left-button presses, pointer motion and releases into drag events that carry the vertical
 * offset from where the press began, plus a separate double-click event. startY holds the press
 * position and is also the only sign that a drag is active. _hover tracks the pointer being over
 * the control. Both feed _Draw, which brightens the grip.
 */
using System;
using Godot;

namespace Zenratro.Client.UI
{
    /// <summary>
    /// Niewidoczny uchwyt do zmiany wysokości panelu.
    /// Przeciągnięcie zgłasza przesunięcie kursora w pionie, dwuklik przywraca domyślny rozmiar.
    /// Wyraźniej widoczny po najechaniu i w trakcie przeciągania.
    /// </summary>
    public partial class ResizeHandle : Control
    {
        public event Action<float> Dragged;          // przesunięcie w pionie od początku przeciągnięcia [px]
        public event Action DragStarted;             // lewy przycisk myszy w dół
        public event Action DragEnded;               // lewy przycisk myszy w górę
        public event Action DoubleClicked;           // reset do domyślnego rozmiaru

        /// <summary>
        /// Null means no drag is active, so motion is ignored and a release raises no DragEnded.
        /// </summary>
        float? startY;                               // pozycja Y kursora na początku przeciągnięcia
        bool _hover;

        public override void _Ready()
        {
            // Stop makes the control consume mouse input, so clicks reach _GuiInput instead of
            // passing to controls behind it.
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.Vsize;
            TooltipText = "Przeciągnij, by zmienić wysokość. Dwuklik – domyślny rozmiar.";
            MouseEntered += () => { _hover = true; QueueRedraw(); };
            MouseExited += () => { _hover = false; QueueRedraw(); };
        }

        public override void _GuiInput(InputEvent ev)
        {
            if (ev is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
            {
                // Checked before the plain-press branch because the second press of a double click
                // also has Pressed set. Clearing startY here means no drag starts and the
                // following release raises no DragEnded.
                if (mb.Pressed && mb.DoubleClick)
                {
                    startY = null;
                    DoubleClicked?.Invoke();
                    AcceptEvent();
                    return;
                }
                if (mb.Pressed)
                {
                    startY = mb.GlobalPosition.Y;
                    DragStarted?.Invoke();
                }
                else if (startY.HasValue)
                {
                    startY = null;
                    DragEnded?.Invoke();
                }
                AcceptEvent();
                QueueRedraw();
            }
            else if (ev is InputEventMouseMotion mm && startY.HasValue)
            {
                // The offset is measured from the press, not the previous event: pressed at Y 300
                // with the pointer now at 280 gives -20.
                Dragged?.Invoke(mm.GlobalPosition.Y - startY.Value);
                AcceptEvent();
            }
        }

        public override void _Draw()
        {
            var color = UiTheme.Accent;
            color.A = (_hover || startY.HasValue) ? 0.85f : 0.28f;
            var c = Size.Y / 2f;
            var cx = Size.X / 2f;
            DrawLine(new Vector2(cx - 18, c), new Vector2(cx + 18, c), color, 2f);
            if (_hover || startY.HasValue)
            {
                // A faint full-width line, inset 4 px on each side, appears only while hovered or
                // dragging.
                color.A = 0.25f;
                DrawLine(new Vector2(4, c), new Vector2(Size.X - 4, c), color, 1f);
            }
        }
    }
}
