using Godot;
using Zenratro.Client.World;
using Zenratro.Shared.World;

namespace Zenratro.Tests;

// The renderer rule Main relies on to turn the mouse into a tile (issue 7).
public class RendererTests
{
    [Fact]
    public void TileAt_PicksARaisedFloorUnderItsLiftAndThePlainTileElsewhere()
    {
        var world = new ClientWorld();
        var map = new WorldMap(20, 20);
        map.Elevation[5 * 20 + 5] = 1;
        world.LoadMap(map);
        var renderer = new WorldRenderer { World = world, Zoom = 2f };
        Vector2 Centre(int x, int y) => new(x * 32 + 16, y * 32 + 16);

        // A screen point goes through the camera as Main does: camera + (p - centre) / Zoom.
        Vector2 camera = Centre(8, 8), screenCentre = new(640, 360);
        Vector2 Screen(Vector2 world) => screenCentre + (world - camera) * renderer.Zoom;
        Assert.Equal((5, 5), renderer.TileAt(camera + (Screen(Centre(5, 5) + Entity.Lift(1)) - screenCentre) / renderer.Zoom));
        Assert.Equal((9, 3), renderer.TileAt(camera + (Screen(Centre(9, 3)) - screenCentre) / renderer.Zoom));
        // Left of the map the floor rounds down, not towards zero.
        Assert.Equal((-1, 0), renderer.TileAt(new Vector2(-0.5f, 4)));
    }
}
