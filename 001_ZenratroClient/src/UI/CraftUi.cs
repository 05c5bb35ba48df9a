/*
 * Builds parts of a crafting screen. Item lookups by id feed IngredientRow, which combines an icon
 * cut from the atlas, the item name and a tally of backpack count against the required amount,
 * colored by whether enough is carried.
 */
using System.Linq;
using Godot;
using Zenratro.Client.World;
using Zenratro.Shared.Game;

namespace Zenratro.Client.UI;

internal static class CraftUi
{
    public static readonly string[] Icons = { "🔨", "🧵", "⚗", "🍲", "🧱", "⛏" };
    public static readonly Color Gold = new("f2d16b"), Dim = new(1, 1, 1, 0.5f), Green = new("8fd46a"), Red = new("e8735a");

    /// <summary>
    /// Sums counts over every backpack stack with this id, so split stacks add up; a null world
    /// counts as zero.
    /// </summary>
    public static int Have(ClientWorld w, ushort id) => w is null ? 0 : w.Backpack.Where(s => s.Id == id).Sum(s => s.Count);
    public static string Name(ushort id) => GameData.Default.Item(id)?.Name ?? "?";
    public static Texture2D Icon(Texture2D atlas, ushort id) => new AtlasTexture { Atlas = atlas, Region = ItemIcons.Src(id) };

    /// <summary>One ingredient line with a real item icon, its name and a need/have tally (red when short).</summary>
    public static HBoxContainer IngredientRow(Texture2D atlas, ClientWorld w, ushort id, int need, int times = 1)
    {
        HBoxContainer row = new();
        row.AddThemeConstantOverride("separation", 6);
        row.AddChild(new TextureRect { Texture = Icon(atlas, id), CustomMinimumSize = new Vector2(24, 24), ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, TextureFilter = CanvasItem.TextureFilterEnum.Nearest });
        int have = Have(w, id);
        // Required total is need times times, e.g. need 3, times 2 and 5 carried shows 5/6 in red.
        Label label = Ui.Label($"{Name(id)}  {have}/{need * times}", 13, have >= need * times ? Green : Red);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        row.AddChild(label);
        return row;
    }

}
