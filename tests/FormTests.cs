/*
 * Builds the viewer form from a generated test WAD and checks its size, title, icon and sky, the
 * vertices of its wall and floor groups, which things get sprites and how often each sprite is
 * loaded, and which sky each level name picks. The Direct3D device is the stub, so the checks read
 * back the state and the last sprite draw it kept, not pixels.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace DOOM.Tests
{
    public class FormTests
    {
        [Fact]
        public void ShowsTheLevelWithItsSkyFloorsAndWalls()
        {
            using (DOOM Game = Run.Viewer(new TestWad()))
            {
                // The form scales its 634 x 448 with the font, as Windows Forms does.
                SizeF Scale = new SizeF(Game.CurrentAutoScaleDimensions.Width / 6, Game.CurrentAutoScaleDimensions.Height / 13);
                // With font dimensions of 7 x 15, for example, the expected client size is 740 x
                // 517.
                Assert.Equal(new Size((int)Math.Round(634 * Scale.Width), (int)Math.Round(448 * Scale.Height)), Game.ClientSize);
                Assert.Equal("DOOM", Game.Text);
                Assert.Equal(16, Game.Icon.Width);
                Assert.NotNull(Game.SkyTexture);

                // STARTAN is opaque, the SLADRIP frames are not.
                object Startan = Run.SingleWalls(Game, "SolidWalls");
                object Sladrip = Run.SingleWalls(Game, "TransparentWalls");
                // The three textures are the SLADRIP1 to SLADRIP3 animation frames.
                Assert.Equal(3, ((ICollection)Run.Field(Sladrip, "TextureList")).Count);
                CustomVertex.PositionColoredTextured[] Wall = Run.Vertices(Startan);
                // Six STARTAN walls, each drawn as two triangles of six vertices.
                Assert.Equal(6 * 6, Wall.Length);
                Assert.Equal(new float[] { 0, 0, 128, 0, 0 }, new[] { Wall[0].X, Wall[0].Y, Wall[0].Z, Wall[0].Tu, Wall[0].Tv });
                Assert.Equal(new float[] { 0, 128, 0, 16, 16 }, new[] { Wall[5].X, Wall[5].Y, Wall[5].Z, Wall[5].Tu, Wall[5].Tv });
                Assert.Equal(0xA0A0A0, Wall[0].Color);

                object[] Floors = (object[])Run.Field(Game, "Floors");
                // The first floor vertex at height 16 is used, whichever floor group it comes
                // from.
                CustomVertex.PositionColoredTextured Floor = Floors.SelectMany(Run.Vertices).First(v => v.Z == 16);
                // Texture coordinates are world position over 64 with V flipped, so a vertex at
                // (128, 64) gets (2, 0).
                Assert.Equal(new[] { Floor.X / 64, 1 - Floor.Y / 64 }, new[] { Floor.Tu, Floor.Tv });
                Assert.Equal(0xFFFFFF, Floor.Color);

                // One frame is drawn before the depth-write state is checked.
                Game.Render();
                Assert.True(Game.RenderDevice.RenderState.ZBufferWriteEnable);
                Game.Close();
            }

            // The only sky in this WAD is SKY2, so the sky for this level is missing and building
            // the viewer throws.
            Exception Missing = Assert.Throws<Exception>(() => Run.Viewer(new TestWad(SkyName: "SKY2")));
            Assert.Equal("No sky texture in WAD!", Missing.Message);
        }

        [Fact]
        public void ShowsEachThingWithItsSpriteLoadedOnce()
        {
            using (DOOM Game = Run.Viewer(new TestWad()))
            {
                // Two player starts, two imps, a teleport landing, a tall green firestick and a
                // former human, whose sprite the WAD lacks.
                Assert.Equal(new[] { true, true, true, true, false, true, false }, Game.WorkingThings.Select(t => t.Visible));
                // The two imps share index 1, so three sprite textures serve five visible things,
                // and both hidden things have index -1.
                Assert.Equal(new[] { 0, 1, 0, 1, -1, 2, -1 }, Game.WorkingThings.Select(t => t.TextureIndex));
                Assert.Equal(3, Game.SpriteTextures.Count);

                // Each frame draws the visible things, the firestick last.
                Game.Render();
                // The stub sprite keeps only its last draw, so this shows the firestick, index 2,
                // was drawn last.
                Assert.Same(Game.SpriteTextures[2].Image, Game.SpriteRenderer.Texture);
                Assert.Equal(new float[] { 112, 16, 0 }, new[] { Game.SpriteRenderer.Position.X, Game.SpriteRenderer.Position.Y, Game.SpriteRenderer.Position.Z });
                Game.Close();
            }
        }

        [Theory]
        [InlineData("E2M1", "SKY2")]
        [InlineData("MAP11", "SKY1")]
        [InlineData("MAP12", "SKY2")]
        [InlineData("MAP21", "SKY3")]
        public void ChoosesTheSkyByLevelName(string LevelName, string SkyName)
        {
            // Each WAD holds only the paired sky, and a missing sky throws, so the test passes
            // when closing succeeds. The pairs put E2M1 on SKY2 and the MAP levels on SKY1 up to
            // 11, SKY2 from 12 and SKY3 from 21.
            Run.Viewer(new TestWad(LevelName: LevelName, SkyName: SkyName), LevelName).Close();
        }
    }
}
