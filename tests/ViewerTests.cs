/*
 * Drives the viewer form directly to check that held keys move, turn and lower the player at set
 * rates per millisecond, that Escape disposes the form and stops its animation timer, that texture
 * frames advance on each timer tick, that type 48 walls scroll their texture, and that sector
 * light types swing their floor colour.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace DOOM.Tests
{
    public class ViewerTests
    {
        static object AnimatedFloor(DOOM Game)
        {
            return ((object[])Run.Field(Game, "Floors")).Single(f => ((ICollection)Run.Field(f, "TextureList")).Count == 3);
        }

        static int Frame(object Animation)
        {
            return (int)Run.Field(Animation, "TextureIndex");
        }

        /// <summary>
        /// Holds the key over one frame of at least 50 ms and gives how long the frame was at most.
        /// </summary>
        static double HoldKeyOverAFrame(DOOM Game, Keys Key)
        {
            // The clock starts before the first frame, so the returned time is an upper bound on
            // how long the key was held.
            DateTime Start = DateTime.Now;
            Game.Render();
            Run.Key(Game, Key, true);
            // Sleeping 50 ms makes the held frame long enough for the lower bounds below.
            Thread.Sleep(50);
            Game.Render();
            Run.Key(Game, Key, false);
            return (DateTime.Now - Start).TotalMilliseconds;
        }

        [Fact]
        public void HeldKeysMoveTheViewerAndEscapeClosesIt()
        {
            DOOM Game = Run.Viewer(new TestWad());
            Game.PlayerPosition = new Vector3(64, 64, 0);

            double Most = HoldKeyOverAFrame(Game, Keys.Up);
            Vector3 Released = Game.PlayerPosition;
            Assert.Equal(64, Released.X, 3);
            // Movement is 0.7 units a millisecond along Y; the lower bound uses 45 ms to allow for
            // timer slack.
            Assert.InRange(Released.Y - 64, 0.7 * 45, 0.7 * Most);
            Thread.Sleep(20);
            Game.Render();
            // A frame after release leaves the position unchanged, so movement only happens while
            // the key is held.
            Assert.Equal(Released, Game.PlayerPosition);

            Most = HoldKeyOverAFrame(Game, Keys.Right);
            // Turning is 2 radians a second, at least 0.09 over the 45 ms bound.
            Assert.InRange(Game.PlayerView, 2 * 0.045, 2 * Most / 1000);
            Most = HoldKeyOverAFrame(Game, Keys.Z);
            Vector3 Sunk = Game.PlayerPosition;
            // Z lowers at 0.6 units a millisecond.
            Assert.InRange(-Sunk.Z, 0.6 * 45, 0.6 * Most);

            string Output = Run.CapturingOutput(() => Run.Key(Game, Keys.Escape, true));
            Assert.Equal("Cleaning up.", Output.Trim());
            Assert.True(Game.IsDisposed);
            // Closing also stops the animation timer, so no tick runs on the disposed form.
            Assert.False(((System.Windows.Forms.Timer)Run.Field(Game, "AnimateTextures")).Enabled);
        }

        [Fact]
        public void AnimatesTexturesEachTickAndScrollsType48Walls()
        {
            DOOM Game = Run.Viewer(new TestWad(SlantedLineType: 48));
            object Sladrip = Run.SingleWalls(Game, "TransparentWalls");
            object Nukage = AnimatedFloor(Game);

            // The wall starts on its own frame, SLADRIP2; the floor on the group's first.
            Assert.Equal(new[] { 1, 0 }, new[] { Frame(Sladrip), Frame(Nukage) });
            // Each tick advances both animations one frame and wraps after the last, so the wall
            // goes 1, 2, 0 while the floor goes 0, 1, 2.
            Assert.True(Run.PumpUntil(() => Frame(Sladrip) != 1));
            Assert.Equal(new[] { 2, 1 }, new[] { Frame(Sladrip), Frame(Nukage) });
            Assert.True(Run.PumpUntil(() => Frame(Sladrip) != 2));
            Assert.Equal(new[] { 0, 2 }, new[] { Frame(Sladrip), Frame(Nukage) });

            object Startan = Run.SingleWalls(Game, "SolidWalls");
            // The single offset is where the scrolling wall's six vertices start in the wall
            // group's vertex array.
            int Scrolling = ((int[])Run.Field(Startan, "ScrollingWallOffsets")).Single();
            DateTime Start = DateTime.Now;
            Game.UpdateEnvironment();
            CustomVertex.PositionColoredTextured[] Before = Run.Vertices(Startan);
            Thread.Sleep(100);
            Game.UpdateEnvironment();
            double Most = (DateTime.Now - Start).TotalMilliseconds;
            CustomVertex.PositionColoredTextured[] After = Run.Vertices(Startan);

            // Only those six vertices scroll, by one unit of Tu every 1280 ms, so after the 100 ms
            // sleep at least 90 / 1280 has gone; all other vertices keep their Tu.
            for (int i = 0; i < After.Length; i++)
                if (i >= Scrolling && i < Scrolling + 6)
                    Assert.InRange(Before[i].Tu - After[i].Tu, 90f / 1280, (float)Most / 1280);
                else
                    Assert.Equal(Before[i].Tu, After[i].Tu);
            Game.Close();
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(8)]
        [InlineData(12)]
        [InlineData(13)]
        public void SectorLightsChangeBetweenTheirLightAndTheirDarkestNeighbours(int Type)
        {
            DOOM Game = Run.Viewer(new TestWad(TriangleSectorType: Type));
            object Nukage = AnimatedFloor(Game);
            // Distinct colours across all the floor's vertices, so each check needs the whole
            // floor in one colour.
            Func<int[]> Colours = () => Run.Vertices(Nukage).Select(v => v.Color).Distinct().ToArray();

            // For every light type the floor reaches 0xA0A0A0 and then 0xFFFFFF while the timer is
            // pumped.
            Assert.True(Run.PumpUntil(() => Colours().SequenceEqual(new[] { 0xA0A0A0 })));
            Assert.True(Run.PumpUntil(() => Colours().SequenceEqual(new[] { 0xFFFFFF })));
            Game.Close();
        }
    }
}
