/*
 * Loads the test map into a Level and checks how lines are shared between its square room and the
 * triangle sector beside it, how walls are split into upper, middle and lower pieces and grouped
 * by texture, how floors become trapezium strips, where points fall, and which missing data is
 * refused.
 */
using System;
using System.Drawing;
using System.Linq;
using DOOM.Levels;
using DOOM.WAD;
using Xunit;

namespace DOOM.Tests
{
    public class LevelTests
    {
        [Fact]
        public void LoadsTheMapIntoSectorsWallGroupsAndFloorGroups()
        {
            Level Map = null;
            // The level's console report is captured while loading, so Map is assigned inside the
            // lambda.
            string Output = Run.CapturingOutput(() => Map = new Level(new Wad(new TestWad().Write()), "E1M1"));

            Assert.Equal(1, Map.LevelIndex);
            Assert.Equal(new[] { 0, 1, 2, 3 }, Map.Sectors[0].ContainedLineDefs.Select(l => l.ID));
            Assert.Equal(new[] { Map.Sectors[1] }, Map.Sectors[0].AdjacentSectors);
            Assert.Equal(new[] { Map.Sectors[0] }, Map.Sectors[1].AdjacentSectors);
            Assert.Equal(0, Map.Lines[2].RightSector);
            Assert.Equal(1, Map.Lines[2].LeftSector);

            Level.Wall[] Startan = Map.Walls.Single(g => g.Texture.Name == "STARTAN").Walls;
            Assert.Equal(6, Startan.Length);
            Level.Wall Upper = Startan.Single(w => w.Type == Level.Wall.WallType.Upper);
            // An upper wall spans 112 to 128 and a lower wall 0 to 16, heights taken from the two
            // sectors it separates.
            Assert.Equal(new[] { 112, 128 }, new[] { Upper.Floor, Upper.Ceiling });
            Level.Wall Lower = Startan.Single(w => w.Type == Level.Wall.WallType.Lower);
            Assert.Equal(new[] { 0, 16 }, new[] { Lower.Floor, Lower.Ceiling });
            Assert.Equal(Map.Sectors[1], Map.Walls.Single(g => g.Texture.Name == "SLADRIP2").Walls.Single().Sector);
            // A left side's wall belongs to the sector on the left, and takes its light.
            Level.Wall Left = new Level(new Wad(new TestWad(SharedLeftMiddle: "SLADRIP1").Write()), "E1M1").Walls.Single(g => g.Texture.Name == "SLADRIP1").Walls.Single();
            // The left-side wall gets sector 1 and light level 255.
            Assert.Equal(new[] { 1, 255 }, new[] { Left.Sector.ID, Left.LightLevel });

            Assert.Equal(new[] { "FLOOR", "NUKAGE1" }, Map.Floors.Select(f => f.Texture.Name).OrderBy(n => n));
            // The report counts triangles across all floor groups: 12 for the two sectors.
            Assert.Contains("2 sectors split into 2 groups: 12 triangles.", Output);
        }

        [Fact]
        public void FindsTheSectorAtAPoint()
        {
            Level Map = new Level(new Wad(new TestWad().Write()), "E1M1");

            // (64, 64) lies in the square room and (160, 64) in the triangle, while (300, 64) lies
            // outside every sector.
            Assert.Same(Map.Sectors[0], Map.GetSectorAtPoint(new Point(64, 64)));
            Assert.Same(Map.Sectors[1], Map.GetSectorAtPoint(new Point(160, 64)));
            Assert.Null(Map.GetSectorAtPoint(new Point(300, 64)));
            // West of the room, outside the triangle's shared edge, which is the left side of line 2.
            Assert.Null(Map.GetSectorAtPoint(new Point(-50, 64)));
        }

        [Fact]
        public void SplitsATriangleIntoOneStripARow()
        {
            Level Map = new Level(new Wad(new TestWad().Write()), "E1M1");

            // The floor is given bottom first, so its Top corners are the row's lower Y.
            Level.FloorTrapezium[] Floor = Map.Floors.Single(f => f.Texture.Name == "NUKAGE1").FloorTrapezia.Where(t => t.Height == 16).ToArray();
            // The triangle with corners (128, 0), (256, 64) and (128, 128) splits at y 64 into two
            // rows, each a trapezium with one edge collapsed to a point.
            Assert.Equal(2, Floor.Length);
            Assert.Equal(new[] { new PointF(128, 64), new PointF(256, 64), new PointF(128, 0), new PointF(128, 0) },
                new[] { Floor[0].TopLeft, Floor[0].TopRight, Floor[0].BtmLeft, Floor[0].BtmRight });
            Assert.Equal(new[] { new PointF(128, 128), new PointF(128, 128), new PointF(128, 64), new PointF(256, 64) },
                new[] { Floor[1].TopLeft, Floor[1].TopRight, Floor[1].BtmLeft, Floor[1].BtmRight });
            Assert.Equal(255, Floor[0].LightLevel);
        }

        [Theory]
        [InlineData(4, -16, 0)]
        [InlineData(4 | 8 | 16, 0, 112)]
        public void PegsUpperAndLowerWalls(int Flags, int UpperOffset, int LowerOffset)
        {
            // Flag 4 alone gives offsets of -16 and 0. In the DOOM map format 8 and 16 are the
            // upper- and lower-unpegged bits, and adding them gives 0 and 112.
            Level Map = new Level(new Wad(new TestWad(SharedLineFlags: Flags).Write()), "E1M1");

            Level.Wall[] Walls = Map.Walls.Single(g => g.Texture.Name == "STARTAN").Walls;
            Assert.Equal(UpperOffset, Walls.Single(w => w.Type == Level.Wall.WallType.Upper).TextureOffset.Y);
            Assert.Equal(LowerOffset, Walls.Single(w => w.Type == Level.Wall.WallType.Lower).TextureOffset.Y);
        }

        [Fact]
        public void RefusesMissingLevelsAndLumps()
        {
            Wad WadFile = new Wad(new TestWad().Write());
            // Only E1M1 is in the test WAD, so E1M2 is not found.
            Assert.Equal("Level not found.", Assert.Throws<Exception>(() => new Level(WadFile, "E1M2")).Message);

            TestWad NoVertices = new TestWad();
            NoVertices.Remove("VERTEXES");
            // Without VERTEXES the level is found but cannot load.
            Assert.Equal("Could not find vertex lump.", Assert.Throws<Exception>(() => new Level(new Wad(NoVertices.Write()), "E1M1")).Message);
        }
    }
}
