/*
 * Parses a generated test WAD and checks its lump types, palette, composed wall textures, sprite
 * graphics with their origins, flats and animation ranges, then checks that a wrong header, a
 * missing palette or a missing patch index is refused with its message.
 */
using System;
using System.Drawing;
using DOOM.WAD;
using Xunit;

namespace DOOM.Tests
{
    public class WadTests
    {
        [Fact]
        public void ReadsLumpsPalettesTexturesGraphicsAndFlats()
        {
            Wad WadFile = new Wad(new TestWad().Write());

            Assert.Equal(Wad.LumpType.Palette, WadFile.Lumps[0].Type);
            Assert.Equal(Color.FromArgb(7, 7, 7), WadFile.Palettes[0].Colours[7]);
            Wad.WallTexture Sky = (Wad.WallTexture)WadFile.Textures["SKY1"];
            // SKY1 is composed from patches, so this pixel comes from the patch data placed into
            // the texture.
            Assert.Equal(Color.FromArgb(1 + 2 + 8 * 3, 1 + 2 + 8 * 3, 1 + 2 + 8 * 3), Sky.Texture.GetPixel(8 + 2, 3));
            Wad.Lump Sprite = WadFile.Lumps[(int)WadFile.LumpIndex["TROOA1"]];
            Assert.Equal(Wad.LumpType.Graphic, Sprite.Type);
            Assert.Equal(new Point(4, 8), ((Wad.Graphic)Sprite.DecodedData).Origin);
            // Origins may be negative, as for TGRNA0.
            Assert.Equal(new Point(-4, -8), ((Wad.Graphic)WadFile.Lumps[(int)WadFile.LumpIndex["TGRNA0"]].DecodedData).Origin);
            Wad.Lump Flat = WadFile.Lumps[(int)WadFile.LumpIndex["NUKAGE2"]];
            Assert.Equal(Wad.LumpType.Flat, Flat.Type);
            // The colours are compared by ToArgb, because Color equality also compares how a
            // colour was made, and a pixel read back is not the same kind as FromArgb gives.
            Assert.Equal(Color.FromArgb(50, 50, 50).ToArgb(), ((Bitmap)Flat.DecodedData).GetPixel(63, 63).ToArgb());
            Assert.Equal(new[] { "SLADRIP1", "SLADRIP2", "SLADRIP3" }, WadFile.AnimatedTextures[0].AllTextureNames);
            Assert.Equal(new[] { "NUKAGE1", "NUKAGE2", "NUKAGE3" }, WadFile.AnimatedFlats[0].AllTextureNames);
        }

        [Fact]
        public void RefusesWadsWithoutHeaderPaletteOrPatchIndex()
        {
            TestWad NotIwad = new TestWad();
            NotIwad.Header = "PWAD";
            // A PWAD header is refused.
            Assert.Equal("Invalid WAD header.", Assert.Throws<Exception>(() => new Wad(NotIwad.Write())).Message);

            TestWad NoPalette = new TestWad();
            NoPalette.Remove("PLAYPAL");
            Assert.Equal("No palette information in the WAD file.", Assert.Throws<Exception>(() => new Wad(NoPalette.Write())).Message);

            TestWad NoPatchIndex = new TestWad();
            NoPatchIndex.Remove("PNAMES");
            Assert.Equal("No patch index file in the WAD file.", Assert.Throws<Exception>(() => new Wad(NoPatchIndex.Write())).Message);
        }
    }
}
