using Xunit;

namespace DOOM.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void PrintsUsageWithoutAWadAndALevel()
        {
            Assert.Equal("Usage: DOOM <wad> <level>", Run.Main(null, "only.wad").Trim());
        }

        [Fact]
        public void ShowsTheLevelUntilTheWindowCloses()
        {
            bool Rendered = false;
            string Output = Run.Main(Game => Rendered = Game.Visible && Game.RenderDevice != null, new TestWad().Write(), "E1M1");

            Assert.True(Rendered);
            Assert.Contains("2 sectors split into 2 groups: 12 triangles.", Output);
            Assert.EndsWith("Cleaning up.", Output.Trim());
        }
    }
}
