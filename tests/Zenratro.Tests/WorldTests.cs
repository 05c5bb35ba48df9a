using Zenratro.Shared.World;

namespace Zenratro.Tests;

// Walkability and stepping on WorldMap with the embedded tile definitions, the pathfinder the
// client walks with, and WorldMap.LoadJson. Tiles are picked by what they are, not by data names,
// except the names the code itself looks up.
public class WorldTests
{
    private static readonly TileDefs Defs = TileDefs.Default;
    private static readonly ushort Grass = Defs.Ground.Values.First(t => t.Walkable && !t.Indoor && t.Id != 0).Id;
    private static readonly ushort Floor = Defs.Ground.Values.First(t => t.Walkable && t.Indoor).Id;
    private static readonly ushort Rock = Defs.Ground.Values.First(t => !t.Walkable && !t.Indoor && t.Id != 0).Id;
    private static readonly ushort Blocker = Defs.Objects.Values.First(t => !t.Walkable && t.Id != Defs.WallId && !t.Mount && !t.Edge).Id;
    private static readonly ushort Mount = Defs.Objects.Values.First(t => !t.Walkable && t.Mount).Id;

    // '.' open ground, '#' blocked ground, 'f' indoor floor, 'W' wall on indoor floor,
    // 'M' mount on indoor floor, 'X' blocking object, 'S' stairs, 'L' ladder (both on open ground).
    private static WorldMap Map(params string[] rows)
    {
        var map = new WorldMap(rows[0].Length, rows.Length);
        for (int y = 0; y < rows.Length; y++)
            for (int x = 0; x < rows[y].Length; x++)
            {
                char c = rows[y][x];
                map.Ground[y * map.Width + x] = c switch { '#' => Rock, 'f' or 'W' or 'M' => Floor, _ => Grass };
                map.Objects[y * map.Width + x] = c switch
                {
                    'W' => Defs.WallId, 'M' => Mount, 'X' => Blocker,
                    'S' => Defs.ObjectId("rock_stairs"), 'L' => Defs.ObjectId("pier_ladder"), _ => 0,
                };
            }
        return map;
    }

    [Theory]
    [InlineData(0, 0, true)]
    [InlineData(2, 0, false)]
    [InlineData(1, 1, false)]
    [InlineData(-1, 0, false)]
    [InlineData(3, 0, false)]
    [InlineData(0, 2, false)]
    public void IsWalkable_NeedsOpenGroundNoBlockingObjectAndATileOnTheMap(int x, int y, bool walkable)
    {
        Assert.Equal(walkable, Map("..#", ".X.").IsWalkable(x, y, Defs));
    }

    [Theory]
    [InlineData(1, 1, true)]   // mount beside the outside
    [InlineData(2, 2, false)]  // mount in the middle of the room
    [InlineData(1, 3, false)]  // wall with no floor to its south
    public void IsWalkable_WallOrMountIsStandableOnlyOnTheBuildingEdge(int x, int y, bool walkable)
    {
        Assert.Equal(walkable, Map(".fff", ".Mff", ".fMf", ".Wff").IsWalkable(x, y, Defs));
    }

    [Theory]
    [InlineData("S.", 1, true, true)]
    [InlineData("S.", 1, false, true)]
    [InlineData("L.", 1, true, true)]
    [InlineData("..", 1, true, false)]
    [InlineData(".S", 1, false, false)]
    [InlineData("S.", 2, true, false)]
    [InlineData("..", 0, true, true)]
    public void CanStep_LevelChangeOfOneOnlyViaStairsOrLadderOnTheLowerTile(string row, int upperZ, bool up, bool allowed)
    {
        // Tile 0 is the lower one, tile 1 is upperZ levels above it.
        var map = Map(row);
        map.Elevation[1] = (byte)upperZ;
        Assert.Equal(allowed, up ? map.CanStep(0, 0, 1, 0, Defs) : map.CanStep(1, 0, 0, 0, Defs));
    }

    [Theory]
    [InlineData(0, 1, 1, 1, true)]   // through the doorway
    [InlineData(0, 2, 1, 2, false)]  // into the wall from outside
    [InlineData(2, 2, 1, 2, true)]   // onto the wall from inside
    [InlineData(1, 2, 0, 2, false)]  // out through the wall
    [InlineData(0, 2, 1, 1, false)]  // diagonally past the wall's corner
    [InlineData(0, 0, 1, 1, true)]   // diagonally with no wall at the corner
    public void CanStep_WallEdgeSeparatesInsideFromOutside(int fx, int fy, int tx, int ty, bool allowed)
    {
        var house = Map(".fff", ".fff", ".Wff", ".fff");
        Assert.Equal(allowed, house.CanStep(fx, fy, tx, ty, Defs));
    }

    [Theory]
    [InlineData(3, 0, 3)]
    [InlineData(3, 3, 3)]
    [InlineData(4, 2, 4)]
    public void Find_ReturnsACheapestPathWithoutTheStart(int gx, int gy, int steps)
    {
        var path = Pathfinder.Find(0, 0, (x, y) => x is >= 0 and < 10 && y is >= 0 and < 10, (x, y) => (x, y) == (gx, gy));
        Assert.NotNull(path);
        Assert.Equal(steps, path.Count);
        Assert.Equal((gx, gy), path[^1]);
        var prev = (x: 0, y: 0);
        foreach (var p in path)
        {
            Assert.True(Math.Max(Math.Abs(p.x - prev.x), Math.Abs(p.y - prev.y)) == 1);
            prev = p;
        }
        // Diagonals cost 1.5 straight steps, so the path never takes more of them than it needs.
        int diagonals = path.Zip(path.Prepend((0, 0)), (b, a) => a.Item1 != b.x && a.Item2 != b.y).Count(d => d);
        Assert.Equal(Math.Min(gx, gy), diagonals);
    }

    [Fact]
    public void Find_WithMapCanStep_GoesThroughTheOnlyGap()
    {
        var map = Map(".....", "####.", ".....");
        var path = Pathfinder.Find(0, 0, (fx, fy, x, y) => map.CanStep(fx, fy, x, y, Defs), (x, y) => (x, y) == (0, 2));
        Assert.NotNull(path);
        Assert.Contains((4, 1), path);
        Assert.Equal((0, 2), path[^1]);
    }

    [Theory]
    [InlineData("outside", 8000, false)]
    [InlineData("start", 8000, false)]
    [InlineData("far", 8000, true)]
    [InlineData("far", 50, false)]
    public void Find_GivesNullWhenTheGoalIsUnreachableOrTheBudgetRunsOut(string goal, int maxNodes, bool found)
    {
        // "outside": the goal lies outside the passable 5x2 patch; "start": only the start tile is a
        // goal, which never counts; "far": an open, unbounded plane with the goal 30 tiles east.
        Func<int, int, bool> passable = goal == "far" ? (_, _) => true : (x, y) => x is >= 0 and < 5 && y is >= 0 and < 2;
        Func<int, int, bool> isGoal = goal switch
        {
            "outside" => (x, y) => (x, y) == (0, 3),
            "start" => (x, y) => (x, y) == (0, 0),
            _ => (x, y) => (x, y) == (30, 0),
        };
        Assert.Equal(found, Pathfinder.Find(0, 0, passable, isGoal, maxNodes) is not null);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LoadJson_ReadsLayersAndSparseElevationAndAreasInPriorityOrder(bool withAreas)
    {
        var areas = withAreas
            ? """, "areas": [ { "name": "Jaskinia", "x": 1, "y": 0, "w": 1, "h": 1, "dark": true }, { "name": "Las", "x": 0, "y": 0, "w": 3, "h": 2 } ]"""
            : "";
        var map = WithFile($$"""
            { "width": 3, "height": 2, "spawn": [2, 1], "ground": [1, 2, 3, 4, 5, 6], "objects": [0, 0, 7, 0, 0, 0],
              "elevation": [ [1, 0, 2], [9, 9, 1], [0, 1] ]{{areas}} }
            """, WorldMap.LoadJson);

        Assert.Equal((2, 1), map.Spawn);
        Assert.Equal(6, map.GroundAt(2, 1));
        Assert.Equal(7, map.ObjectAt(2, 0));
        Assert.Equal(new byte[] { 0, 2, 0, 0, 0, 0 }, map.Elevation);
        if (withAreas)
        {
            Assert.Equal(("Jaskinia", true), (map.AreaAt(1, 0)!.Name, map.AreaAt(1, 0)!.Dark));
            Assert.Equal("Las", map.AreaAt(2, 1)!.Name);
        }
        else Assert.Equal("Świat", map.AreaAt(2, 1)!.Name);
        Assert.Null(map.AreaAt(3, 0));
    }

    [Fact]
    public void LoadJson_LayersNotMatchingTheSize_AreRejected()
    {
        Assert.Throws<InvalidDataException>(() => WithFile(
            """{ "width": 2, "height": 2, "spawn": [0, 0], "ground": [1, 1, 1], "objects": [0, 0, 0, 0] }""",
            WorldMap.LoadJson));
    }

    private static T WithFile<T>(string json, Func<string, T> load)
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, json);
            return load(path);
        }
        finally { File.Delete(path); }
    }
}
