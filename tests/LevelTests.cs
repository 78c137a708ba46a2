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
            string Output = Run.CapturingOutput(() => Map = new Level(new Wad(new TestWad().Write()), "E1M1"));

            Assert.Equal(1, Map.LevelIndex);
            Assert.Equal(new[] { 0, 1, 2, 3 }, Map.Sectors[0].ContainedLineDefs.Select(l => l.ID));
            Assert.Equal(new[] { Map.Sectors[1] }, Map.Sectors[0].AdjacentSectors);
            Assert.Equal(0, Map.Lines[2].RightSector);
            Assert.Equal(1, Map.Lines[2].LeftSector);

            Level.Wall[] Startan = Map.Walls.Single(g => g.Texture.Name == "STARTAN").Walls;
            Assert.Equal(6, Startan.Length);
            Level.Wall Upper = Startan.Single(w => w.Type == Level.Wall.WallType.Upper);
            Assert.Equal(new[] { 112, 128 }, new[] { Upper.Floor, Upper.Ceiling });
            Level.Wall Lower = Startan.Single(w => w.Type == Level.Wall.WallType.Lower);
            Assert.Equal(new[] { 0, 16 }, new[] { Lower.Floor, Lower.Ceiling });
            Assert.Equal(Map.Sectors[1], Map.Walls.Single(g => g.Texture.Name == "SLADRIP2").Walls.Single().Sector);

            Assert.Equal(new[] { "FLOOR", "NUKAGE1" }, Map.Floors.Select(f => f.Texture.Name).OrderBy(n => n));
            Assert.Contains("2 sectors split into 2 groups: 12 triangles.", Output);
        }

        [Fact]
        public void RefusesMissingLevelsAndLumps()
        {
            Wad WadFile = new Wad(new TestWad().Write());
            Assert.Equal("Level not found.", Assert.Throws<Exception>(() => new Level(WadFile, "E1M2")).Message);

            TestWad NoVertices = new TestWad();
            NoVertices.Remove("VERTEXES");
            Assert.Equal("Could not find vertex lump.", Assert.Throws<Exception>(() => new Level(new Wad(NoVertices.Write()), "E1M1")).Message);
        }
    }
}
