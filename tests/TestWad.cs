using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DOOM.Tests
{
    /// <summary>
    /// Writes a tiny IWAD. Palette entry i is the grey (i, i, i); the patch WALL is 8 x 8 with the
    /// palette index 1 + column + 8 * row at each pixel. Textures: STARTAN (8 x 8), the animation
    /// SLADRIP1 to SLADRIP3 (8 x 16, the lower half transparent) and the sky named (16 x 8).
    /// Flats FLOOR and NUKAGE1 to NUKAGE3 come last, between F_START and F_END.
    /// The map holds a square room, sector 0 (0,0)-(128,128), light 160, and east of it a
    /// triangle, sector 1, through (256,64), with floor 16, ceiling 112, light 255 and the type
    /// given. They share the two-sided line 2, whose side in the room has upper and lower walls
    /// and the flags given, and whose side in the triangle has the middle texture given; line 5
    /// has the line type given. Things: Player1Start at (32,32) facing 0, an imp at (96,32),
    /// Player1Start at (64,96) facing 180, an imp at (96,96), a teleport landing, a tall green
    /// firestick, whose sprite's offsets are negative, and a former human with no sprite lump.
    /// </summary>
    class TestWad
    {
        public readonly List<KeyValuePair<string, byte[]>> Lumps = new List<KeyValuePair<string, byte[]>>();
        public string Header = "IWAD";

        public TestWad(int TriangleSectorType = 0, int SharedLineFlags = 4, int SlantedLineType = 0, string SharedLeftMiddle = "-", string LevelName = "E1M1", string SkyName = "SKY1")
        {
            byte[] Palette = new byte[768];
            for (int i = 0; i < Palette.Length; i++)
                Palette[i] = (byte)(i / 3);
            Add("PLAYPAL", Palette);
            Add("PNAMES", Int(1), Name("WALL"));
            Add("TEXTURE1", Textures(new[] { "STARTAN", "SLADRIP1", "SLADRIP2", "SLADRIP3", SkyName }));
            Add("WALL", Patch());
            Add("PLAYA1", Patch());
            Add("TROOA1", Patch());
            Add("TGRNA0", Patch(-4, -8));

            Add(LevelName);
            Add("THINGS",
                Thing(32, 32, 0, 1), Thing(96, 32, 0, 3001), Thing(64, 96, 180, 1),
                Thing(96, 96, 0, 3001), Thing(16, 16, 0, 14), Thing(112, 16, 0, 45), Thing(48, 112, 0, 3004));
            // Lines 0, 1 and 3 close the room; 2 is shared; 4 and 5 close the triangle.
            Add("LINEDEFS",
                Line(0, 1, 1, 0, 0, -1), Line(1, 2, 1, 0, 1, -1), Line(2, 3, SharedLineFlags, 0, 2, 3),
                Line(3, 0, 1, 0, 4, -1), Line(2, 4, 1, 0, 5, -1), Line(4, 3, 1, SlantedLineType, 6, -1));
            Add("SIDEDEFS",
                Side(0, "-", "-", "STARTAN"), Side(0, "-", "-", "STARTAN"), Side(0, "STARTAN", "STARTAN", "-"),
                Side(1, "-", "-", SharedLeftMiddle), Side(0, "-", "-", "STARTAN"), Side(1, "-", "-", "SLADRIP2"),
                Side(1, "-", "-", "STARTAN"));
            Add("VERTEXES", Short(0), Short(0), Short(0), Short(128), Short(128), Short(128), Short(128), Short(0), Short(256), Short(64));
            Add("SEGS",
                Seg(0, 1, 0, 0), Seg(1, 2, 1, 0), Seg(2, 3, 2, 0), Seg(3, 2, 2, 1),
                Seg(3, 0, 3, 0), Seg(2, 4, 4, 0), Seg(4, 3, 5, 0));
            Add("SSECTORS", Short(5), Short(0), Short(2), Short(5));
            Add("NODES", new byte[24], Short(0x8000), Short(0x8001));
            Add("SECTORS", Sector(0, 128, "FLOOR", 160, 0), Sector(16, 112, "NUKAGE1", 255, TriangleSectorType));

            Add("F_START");
            foreach (string Flat in new[] { "FLOOR", "NUKAGE1", "NUKAGE2", "NUKAGE3" })
                Add(Flat, Enumerable.Repeat((byte)(Flat[Flat.Length - 1]), 4096).ToArray());
            Add("F_END");
        }

        public void Add(string LumpName, params byte[][] Parts)
        {
            Lumps.Add(new KeyValuePair<string, byte[]>(LumpName, Parts.SelectMany(p => p).ToArray()));
        }

        public void Remove(string LumpName)
        {
            Lumps.RemoveAll(l => l.Key == LumpName);
        }

        /// <summary>
        /// Writes the WAD to a new temporary file and gives its path.
        /// </summary>
        public string Write()
        {
            string Path = System.IO.Path.GetTempFileName();
            using (BinaryWriter W = new BinaryWriter(File.Create(Path)))
            {
                W.Write(Encoding.ASCII.GetBytes(Header));
                W.Write(Lumps.Count);
                W.Write(12 + Lumps.Sum(l => l.Value.Length));
                foreach (var Lump in Lumps)
                    W.Write(Lump.Value);
                int Position = 12;
                foreach (var Lump in Lumps)
                {
                    W.Write(Position);
                    W.Write(Lump.Value.Length);
                    W.Write(Name(Lump.Key));
                    Position += Lump.Value.Length;
                }
            }
            return Path;
        }

        /// <summary>
        /// A MUS song with one instrument, 30, around the score given.
        /// </summary>
        public static byte[] Mus(params byte[] Score)
        {
            return Encoding.ASCII.GetBytes("MUS\x1A").Concat(Short(Score.Length)).Concat(Short(18)).Concat(Short(1)).Concat(Short(0))
                .Concat(Short(1)).Concat(Short(0)).Concat(Short(30)).Concat(Score).ToArray();
        }

        static byte[] Short(int Value)
        {
            return new[] { (byte)Value, (byte)(Value >> 8) };
        }

        static byte[] Int(int Value)
        {
            return BitConverter.GetBytes(Value);
        }

        static byte[] Name(string Text)
        {
            byte[] Bytes = new byte[8];
            Encoding.ASCII.GetBytes(Text, 0, Text.Length, Bytes, 0);
            return Bytes;
        }

        static byte[] Patch(int X = 4, int Y = 8)
        {
            List<byte> Data = new List<byte>();
            Data.AddRange(Short(8).Concat(Short(8)).Concat(Short(X)).Concat(Short(Y)));
            for (int Column = 0; Column < 8; Column++)
                Data.AddRange(Int(8 + 32 + Column * 13));
            for (int Column = 0; Column < 8; Column++)
            {
                Data.AddRange(new byte[] { 0, 8, 0 });
                for (int Row = 0; Row < 8; Row++)
                    Data.Add((byte)(1 + Column + 8 * Row));
                Data.AddRange(new byte[] { 0, 0xFF });
            }
            return Data.ToArray();
        }

        static byte[] Textures(string[] Names)
        {
            List<byte> Definitions = new List<byte>();
            List<byte> Header = new List<byte>(Int(Names.Length));
            foreach (string TextureName in Names)
            {
                Header.AddRange(Int(4 + 4 * Names.Length + Definitions.Count));
                int Width = TextureName.StartsWith("SKY") ? 16 : 8;
                int Height = TextureName.StartsWith("SLADRIP") ? 16 : 8;
                Definitions.AddRange(Name(TextureName).Concat(Int(0)).Concat(Short(Width)).Concat(Short(Height)).Concat(Int(0)));
                Definitions.AddRange(Short(Width / 8));
                for (int x = 0; x < Width; x += 8)
                    Definitions.AddRange(Short(x).Concat(Short(0)).Concat(Short(0)).Concat(Short(1)).Concat(Short(0)));
            }
            return Header.Concat(Definitions).ToArray();
        }

        static byte[] Thing(int X, int Y, int Angle, int Type)
        {
            return Short(X).Concat(Short(Y)).Concat(Short(Angle)).Concat(Short(Type)).Concat(Short(7)).ToArray();
        }

        static byte[] Line(int Start, int End, int Flags, int Type, int Right, int Left)
        {
            return Short(Start).Concat(Short(End)).Concat(Short(Flags)).Concat(Short(Type)).Concat(Short(0))
                .Concat(Short(Right)).Concat(Short(Left)).ToArray();
        }

        static byte[] Side(int Sector, string Upper, string Lower, string Middle)
        {
            return Short(0).Concat(Short(0)).Concat(Name(Upper)).Concat(Name(Lower)).Concat(Name(Middle)).Concat(Short(Sector)).ToArray();
        }

        static byte[] Seg(int Start, int End, int Line, int Direction)
        {
            return Short(Start).Concat(Short(End)).Concat(Short(0)).Concat(Short(Line)).Concat(Short(Direction)).Concat(Short(0)).ToArray();
        }

        static byte[] Sector(int Floor, int Ceiling, string Flat, int Light, int Type)
        {
            return Short(Floor).Concat(Short(Ceiling)).Concat(Name(Flat)).Concat(Name(Flat)).Concat(Short(Light))
                .Concat(Short(Type)).Concat(Short(0)).ToArray();
        }
    }
}
