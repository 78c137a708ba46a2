/*
 * Runs the program's entry point with a test WAD and checks its usage text, that the window is
 * shown with a device while it runs, its console report and cleanup message, and where the player
 * starts.
 */
using System;
using Microsoft.DirectX;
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
            // The callback is handed the running viewer, so it records whether the window was
            // visible and had a device.
            string Output = Run.Main(Game => Rendered = Game.Visible && Game.RenderDevice != null, new TestWad().Write(), "E1M1");

            Assert.True(Rendered);
            Assert.Contains("2 sectors split into 2 groups: 12 triangles.", Output);
            Assert.EndsWith("Cleaning up.", Output.Trim());
        }

        [Fact]
        public void PlacesThePlayerOnTheLastPlayer1Start()
        {
            Vector3 Position = new Vector3();
            float View = 0;
            Run.Main(Game => { Position = Game.PlayerPosition; View = Game.PlayerView; }, new TestWad().Write(), "E1M1");

            // The start is at (64, 96) facing a quarter turn, pi / 2 radians.
            Assert.Equal(new float[] { 64, 96, 0 }, new[] { Position.X, Position.Y, Position.Z });
            Assert.Equal(Math.PI / 2, View, 5);
        }
    }
}
