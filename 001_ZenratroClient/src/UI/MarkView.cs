/*
 * Godot calls _GetTooltip with the pointer's local position, so routing it through TooltipFor lets
 * one control show different hints for different regions.
 */
using Godot;

namespace Zenratro.Client.UI;

/// <summary>
/// A Control whose tooltip text is worked out per hover position through <see cref="TooltipFor"/>,
/// falling back to <see cref="Control.TooltipText"/> when no callback is set or it returns null.
/// </summary>
public partial class MarkView : Control
{
    public System.Func<Vector2, string?>? TooltipFor;

    public override string _GetTooltip(Vector2 atPosition) => TooltipFor?.Invoke(atPosition) ?? TooltipText;
}
