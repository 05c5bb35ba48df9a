/*
 * Maps an item id to its 32×32 source rectangle on the icon sheet, where icon rows fill columns of
 * 512 from top to bottom: row 600 gives x 32, y 2816.
 */
using Godot;
using G = Zenratro.Shared.Game.GameData;

namespace Zenratro.Client.UI;

/// <summary>
/// Wycinanie sprite'ów przedmiotów z arkusza ikon. Każdy sprite to 32×32 px, ułożone
/// kolumnami po 512 wierszy.
/// </summary>
public static class ItemIcons
{
    public const int T = 32;
    public const int Rows = 512;

    public static Rect2 Src(ushort id)
    {
        int r = G.Default.IconRow(id);
        return new Rect2((r / Rows) * T, (r % Rows) * T, T, T);
    }
}
