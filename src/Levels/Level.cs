/*
 * Turns one map of a WAD into geometry that can be drawn. The constructor finds the map's marker
 * lump and takes the vertex, line, side, sector, segment, subsector, thing and node lumps that
 * follow it. It then links neighbouring sectors and builds wall pieces for each side, grouped by
 * texture ID. Last, SplitUpFloors cuts each sector into horizontal bands of trapezia and groups
 * them by flat name. SplitUpFloors and GetSectorAtPoint read each sector's contained lines and
 * segments, so the constructor calls Sector.IndexLineDefs on every sector before either of them
 * runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using DOOM.WAD;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace DOOM.Levels
{
    public class Level
    {
        public readonly string Name = "";
        public FloorGroup[] Floors;
        /// <summary>
        /// Added to a point before TranslatePoint divides it by four.
        /// </summary>
        private Point Offset;
        private Random R = new Random();
        public Point[] Vertices;
        public Wad.Line[] Lines;
        public Wad.Side[] Sides;
        public Wad.Sector[] Sectors;
        public TextureWallGroup[] Walls;
        public Wad.Segment[] Segments;
        public Wad.SubSector[] SubSectors;
        public Wad.Thing[] Things;
        public Wad.BspNode[] Nodes;
        /// <summary>
        /// Counts marker lumps up to and including this map's marker. If the map is the third
        /// marker in the WAD, this is 3.
        /// </summary>
        public readonly int LevelIndex;
        public Wad WadFile;
        /// <summary>
        /// One clipped piece of a sector's boundary line that lies inside a single horizontal band.
        /// SplitUpFloors sorts these pieces left to right and pairs them into the left and right
        /// edges of trapezia.
        /// </summary>
        private class VerticalWallSpan : IComparable<VerticalWallSpan>
        {
            public readonly PointF Start, End;

            #region IComparable<VerticalWallSpan> Members

            /// <summary>
            /// Orders spans by Start.X + End.X, which is twice the midpoint X. Swapping Start and
            /// End does not change the order. A span from (0,0) to (2,8) sums to 2, and one from
            /// (10,0) to (12,8) sums to 22, so the first sorts before the second.
            /// </summary>
            public int CompareTo(VerticalWallSpan Other)
            {
                // This class does not override Equals, so only the same instance short-circuits to
                // 0. Distinct spans with equal sums also get 0 from the float compare.
                if (Other.Equals(this)) return 0;
                float SumX = Start.X + End.X;
                float OtherSumX = Other.Start.X + Other.End.X;
                return SumX.CompareTo(OtherSumX);
            }

            #endregion

            public VerticalWallSpan(PointF Start, PointF End)
            {
                this.Start = Start;
                this.End = End;
            }
        }
        /// <summary>
        /// Holds every floor or ceiling trapezium that uses one flat. SplitUpFloors keys these
        /// groups by flat name.
        /// </summary>
        public class FloorGroup
        {
            public List<FloorTrapezium> FloorTrapezia;
            public readonly Wad.Lump Texture;
            public readonly bool IsSky;
            public FloorGroup(Wad.Lump Texture)
            {
                this.Texture = Texture;
                this.FloorTrapezia = new List<FloorTrapezium>();
                // A group counts as sky only by its flat name. The sector sky flags are checked
                // separately in SplitUpFloors.
                this.IsSky = (Texture.Name == "F_SKY1");
            }
        }
        /// <summary>
        /// A quad with two edges parallel to the X axis, drawn at Height, which is the sector's
        /// floor or ceiling height. For a ceiling the rows are swapped, so the corner names follow
        /// the order SplitUpFloors passes them in.
        /// </summary>
        public class FloorTrapezium
        {
            public readonly PointF TopLeft, TopRight, BtmLeft, BtmRight;
            public readonly int Height;
            public readonly int LightLevel;
            public readonly Wad.Sector Sector;
            public FloorTrapezium(PointF TopLeft, PointF TopRight, PointF BtmLeft, PointF BtmRight, int Height, int LightLevel, Wad.Sector Sector)
            {
                this.TopLeft = TopLeft;
                this.TopRight = TopRight;
                this.BtmLeft = BtmLeft;
                this.BtmRight = BtmRight;
                this.Height = Height;
                this.LightLevel = LightLevel;
                this.Sector = Sector;
            }
        }
        /// <summary>
        /// For each sector, sorts the distinct Y values of its sloped lines and treats each pair of
        /// neighbouring values as a band. It clips the lines to the band and pairs the resulting
        /// spans left to right into trapezia. Each trapezium is added once as floor and once as
        /// ceiling, unless that surface is sky.
        /// </summary>
        public FloorGroup[] SplitUpFloors()
        {
            Hashtable FloorGroups = new Hashtable();
            foreach (Wad.Sector Sector in this.Sectors)
            {
                // Lines parallel to the X axis and lines whose two ends are the same vertex are
                // dropped. Such lines never bound a band from the side, and clipping them would
                // divide by a zero Y difference.
                List<Wad.Line> Lines = new List<Wad.Line>();
                foreach (Wad.Line Line in Sector.ContainedLineDefs)
                {
                    //NEVER EVER BUILD A LINE BETWEEN TWO VERTICES AT THE SAME POSISTION.
                    if (this.Vertices[Line.StartVertex].Y != this.Vertices[Line.EndVertex].Y && Line.StartVertex != Line.EndVertex)
                        Lines.Add(Line);
                }
                // Only the kept lines contribute Y values, so every band edge lies at the height
                // of some vertex of a sloped line.
                List<int> YHeights = new List<int>();
                foreach (Wad.Line Line in Lines)
                {
                    if (!YHeights.Contains(this.Vertices[Line.StartVertex].Y)) YHeights.Add(this.Vertices[Line.StartVertex].Y);
                    if (!YHeights.Contains(this.Vertices[Line.EndVertex].Y)) YHeights.Add(this.Vertices[Line.EndVertex].Y);
                }
                YHeights.Sort();
                // Ys of {0, 64, 128} give two bands, 0 to 64 and 64 to 128. Fewer than two
                // distinct Ys give no band and no trapezia for the sector.
                for (int i = 0; i < YHeights.Count - 1; i++)
                {
                    int UpperY = YHeights[i];
                    int LowerY = YHeights[i + 1];
                    List<VerticalWallSpan> WallSpansInRow = new List<VerticalWallSpan>();
                    WallSpansInRow.Clear();
                    foreach (Wad.Line Line in Lines)
                    {
                        PointF p = this.Vertices[Line.StartVertex];
                        PointF q = this.Vertices[Line.EndVertex];
                        // Lines entirely above or below the band are skipped. A line that only
                        // touches a band edge passes here, but it clips to a single point and is
                        // removed below.
                        if (Math.Max(p.Y, q.Y) < UpperY) continue;
                        if (Math.Min(p.Y, q.Y) > LowerY) continue;
                        if (p.Y == q.Y) continue;
                        PointF orig_p = p;
                        PointF orig_q = q;
                        // Both clips use the unclipped endpoints, so the second clip interpolates
                        // along the original line rather than along the one already clipped.
                        this.ClipPoint(ref p, orig_p, orig_q, UpperY, LowerY);
                        this.ClipPoint(ref q, orig_p, orig_q, UpperY, LowerY);
                        // A line with the sector on both sides lies inside the sector and is not a
                        // boundary. A line that lists the sector on neither side adds no span.
                        if (Line.LeftSector == Sector.ID && Line.RightSector == Sector.ID) continue;
                        if (Line.LeftSector == Sector.ID) WallSpansInRow.Add(new VerticalWallSpan(q, p));
                        if (Line.RightSector == Sector.ID) WallSpansInRow.Add(new VerticalWallSpan(p, q));
                    }
                    // Removes spans that clipped down to one point. For example, a line from (5,0)
                    // to (9,64) against the band 64 to 128 collapses to (9,64) at both ends.
                    List<VerticalWallSpan> ValidWallSpansInRow = new List<VerticalWallSpan>();
                    foreach (VerticalWallSpan VWS in WallSpansInRow)
                        if (VWS.Start != VWS.End) ValidWallSpansInRow.Add(VWS);
                    // After sorting, spans at even indexes act as left edges and the following
                    // span as the right edge. If the count is odd, the last span is left unpaired.
                    ValidWallSpansInRow.Sort();
                    for (int j = 0; j < ValidWallSpansInRow.Count - 1; j += 2)
                    {
                        VerticalWallSpan FirstVWS = ValidWallSpansInRow[j];
                        VerticalWallSpan SecondVWS = ValidWallSpansInRow[j + 1];
                        // For each span, picks the end with the smaller Y as its top point and the
                        // other as its bottom point, whichever way the span runs.
                        PointF FirstLeftVertexTopY = (FirstVWS.Start.Y < FirstVWS.End.Y ? FirstVWS.Start : FirstVWS.End);
                        PointF FirstRightVertexTopY = (SecondVWS.Start.Y < SecondVWS.End.Y ? SecondVWS.Start : SecondVWS.End);
                        PointF SecondLeftVertexBtmY = (FirstVWS.Start.Y > FirstVWS.End.Y ? FirstVWS.Start : FirstVWS.End);
                        PointF SecondRightVertexBtmY = (SecondVWS.Start.Y > SecondVWS.End.Y ? SecondVWS.Start : SecondVWS.End);
                        PointF TopLeft, TopRight, BtmLeft, BtmRight;
                        // Orders each row by X, so the left corners come from whichever span lies
                        // further left in that row.
                        if (FirstLeftVertexTopY.X < FirstRightVertexTopY.X)
                        { TopLeft = FirstLeftVertexTopY; TopRight = FirstRightVertexTopY; }
                        else { TopLeft = FirstRightVertexTopY; TopRight = FirstLeftVertexTopY; }
                        if (SecondLeftVertexBtmY.X < SecondRightVertexBtmY.X)
                        { BtmLeft = SecondLeftVertexBtmY; BtmRight = SecondRightVertexBtmY; }
                        else { BtmLeft = SecondRightVertexBtmY; BtmRight = SecondLeftVertexBtmY; }
                        // The floor passes the bottom row first and the ceiling passes the top row
                        // first, so the two quads list their corners in opposite row order.
                        if (!Sector.SkyFloor) AddFloorTrapezium(ref FloorGroups, new PointF[] { BtmLeft, BtmRight, TopLeft, TopRight }, Sector.LightLevel, Sector.FloorHeight, Sector.FloorTexture, Sector);
                        if (!Sector.SkyCeiling) AddFloorTrapezium(ref FloorGroups, new PointF[] { TopLeft, TopRight, BtmLeft, BtmRight }, Sector.LightLevel, Sector.CeilingHeight, Sector.CeilingTexture, Sector);
                    }
                }
            }
            bool WriteDebugInfo = false;
            // The array is sized by the number of distinct flat names that received a trapezium.
            FloorGroup[] FloorGroupsAsArray = new FloorGroup[FloorGroups.Keys.Count];
            int Count = (WriteDebugInfo ? 1 : 0);
            // A group whose flat is the sky is written at index 0. The rest are written in turn
            // from Count, which starts at 1 only when WriteDebugInfo is set.
            foreach (FloorGroup FG in FloorGroups.Values) if (FG.IsSky) FloorGroupsAsArray[0] = FG; else
                    FloorGroupsAsArray[Count++] = FG;

            int TrapeziumCount = 0;
            foreach (FloorGroup FG in FloorGroupsAsArray)
                TrapeziumCount += FG.FloorTrapezia.Count;
            // Each trapezium is reported as two triangles.
            Console.WriteLine("{0} sectors split into {1} groups: {2} triangles.", Sectors.Length, FloorGroupsAsArray.Length, TrapeziumCount * 2);
            return FloorGroupsAsArray;
        }
        /// <summary>
        /// Finds or creates the group for the flat's name and appends the quad. Points gives the
        /// corners in the order TopLeft, TopRight, BtmLeft, BtmRight.
        /// </summary>
        private void AddFloorTrapezium(ref Hashtable FloorGroups, PointF[] Points, int LightLevel, int Height, Wad.Lump Flat, Wad.Sector Sector)
        {
            string FlatName = Flat.Name;
            object FGg = FloorGroups[FlatName];
            FloorGroup FG;
            if (FGg == null)
            {
                FG = new FloorGroup(Flat);
                FloorGroups[FlatName] = FG;
            }
            else FG = (FloorGroup)FGg;
            FG.FloorTrapezia.Add(new FloorTrapezium(Points[0], Points[1], Points[2], Points[3], Height, LightLevel, Sector));
        }
        /// <summary>
        /// Clamps the point's Y into the range UpperY to LowerY. If it moved, X is recomputed on
        /// the line through LineStart and LineEnd using decimal arithmetic, then rounded to even.
        /// For the line (0,0) to (10,20) and the band 5 to 15, the point (0,0) becomes Y 5 and X =
        /// 5*10/20 = 2.5, which rounds to 2. LineStart.Y must differ from LineEnd.Y.
        /// </summary>
        private void ClipPoint(ref PointF Pt, PointF LineStart, PointF LineEnd, int UpperY, int LowerY)
        {
            bool WasClipped = false;
            if (Pt.Y < UpperY) { Pt.Y = UpperY; WasClipped = true; }
            if (Pt.Y > LowerY) { Pt.Y = LowerY; WasClipped = true; }
            if (WasClipped)
                Pt.X = (float)Math.Round((((decimal)Pt.Y - (decimal)LineStart.Y) * ((decimal)LineEnd.X - (decimal)LineStart.X)) / ((decimal)LineEnd.Y - (decimal)LineStart.Y) + (decimal)LineStart.X);
        }
        /// <summary>
        /// Adds Offset and then divides by four with integer division, which truncates toward zero.
        /// For example, 10 gives 2 and -10 gives -2.
        /// </summary>
        private Point TranslatePoint(Point P)
        {
            return new Point((P.X + Offset.X) / 4, (P.Y + Offset.Y) / 4);
        }
        /// <summary>
        /// One vertical strip of wall between two map points, running from height Floor to height
        /// Ceiling, for one side and one texture slot.
        /// </summary>
        public class Wall
        {
            public enum WallType
            {
                Middle, Upper, Lower
            }
            public readonly Point Start;
            public readonly Point End;
            public readonly int Floor;
            public readonly int Ceiling;
            public readonly int LightLevel;
            /// <summary>
            /// Texture holds the wall texture's ID. TextureOffset is the side's X and Y offset plus
            /// the pegging shift worked out in AddSideAsWall.
            /// </summary>
            public readonly int Texture;
            public readonly Point TextureOffset;
            public readonly Wad.Line.LineFlags Flags;
            public readonly WallType Type;
            public readonly Wad.Sector Sector;
            public readonly bool Scrolling;

            public Wall(Point Start, Point End, int Floor, int Ceiling, int LightLevel, int Texture, Point TextureOffset, Wad.Line.LineFlags Flags, WallType Type, Wad.Sector Sector, bool Scrolling)
            {
                this.Start = Start;
                this.End = End;
                this.Floor = Floor;
                this.Ceiling = Ceiling;
                this.LightLevel = LightLevel;
                this.Texture = Texture;
                this.TextureOffset = TextureOffset;
                this.Flags = Flags;
                this.Type = Type;
                this.Sector = Sector;
                this.Scrolling = Scrolling;
            }

            public override string ToString()
            {
                return Start.ToString() + ", " + End.ToString() + " (" + Type.ToString() + ")";
            }
        }
        /// <summary>
        /// All walls that use one wall texture. The constructor keeps only groups with at least one
        /// wall.
        /// </summary>
        public class TextureWallGroup
        {
            public readonly Wall[] Walls;
            public readonly Wad.WallTexture Texture;
            public TextureWallGroup(Wall[] Walls, Wad.WallTexture Texture)
            {
                this.Walls = Walls;
                this.Texture = Texture;
            }
        }
        /// <summary>
        /// Returns the first sector for which no segment gives a positive Ccw. With a segment from
        /// (0,0) to (10,0), the point (5,5) gives vectors (-5,-5) and (5,-5), so Ccw is 50 and the
        /// sector is rejected. The point (5,-5) gives -50 and the sector is kept. A sector with no
        /// segments matches any point. If no sector matches, the method returns null.
        /// </summary>
        public Wad.Sector GetSectorAtPoint(Point Pt)
        {
            foreach (Wad.Sector Sector in this.Sectors)
            {
                bool Contained = true;
                foreach (Wad.Segment Segment in Sector.ContainedSegments)
                {
                    Vector2 VR = new Vector2(this.Vertices[Segment.StartVertex].X, this.Vertices[Segment.StartVertex].Y) - new Vector2(Pt.X, Pt.Y);
                    Vector2 VL = new Vector2(this.Vertices[Segment.EndVertex].X, this.Vertices[Segment.EndVertex].Y) - new Vector2(Pt.X, Pt.Y);
                    // Each segment runs with its own sector on its right.
                    float dir = Vector2.Ccw(VR, VL);
                    if (dir > 0) { Contained = false; break; }
                }
                if (Contained) return Sector;
            }
            return null;
        }
        /// <summary>
        /// Throws if the map marker or any of its eight required lumps is missing. All further
        /// work, including wall and floor building, happens here.
        /// </summary>
        public Level(Wad WadFile, string LevelName)
        {
            this.WadFile = WadFile;
            int LevelStart = 0;
            LevelIndex = 0;
            // Stops with LevelStart on the matching marker. If no marker matches, the loop ends at
            // LumpCount.
            for (; LevelStart < WadFile.LumpCount; LevelStart++)
            {
                if (WadFile.Lumps[LevelStart].Type == Wad.LumpType.Marker)
                {
                    LevelIndex++;
                    if (WadFile.Lumps[LevelStart].Name == LevelName) break;
                }
            }

            if (LevelStart == WadFile.LumpCount)
                throw new Exception("Level not found.");

            Name = LevelName;

            Wad.Lump VertexLump = null, LinedefLump = null, SidedefLump = null, SectorLump = null, SubsectorLump = null, SegmentLump = null, ThingsLump = null, NodesLump = null;
            // Scans only the lumps between this marker and the next one. The first lump of each
            // type wins, later duplicates are skipped by continue, and lumps of other types are
            // ignored.
            for (int i = LevelStart + 1; i < WadFile.LumpCount; i++)
            {
                Wad.Lump Lump = WadFile.Lumps[i];
                // We've reached the next map, quit here.
                if (Lump.Type == Wad.LumpType.Marker) break;

                switch (Lump.Type)
                {
                    case Wad.LumpType.VertexList: if (VertexLump == null) VertexLump = Lump; else continue;
                        break;
                    case Wad.LumpType.LineDefinitions: if (LinedefLump == null) LinedefLump = Lump; else continue;
                        break;
                    case Wad.LumpType.SideDefinitions: if (SidedefLump == null) SidedefLump = Lump; else continue;
                        break;
                    case Wad.LumpType.SectorList: if (SectorLump == null) SectorLump = Lump; else continue;
                        break;
                    case Wad.LumpType.SubsectorList: if (SubsectorLump == null) SubsectorLump = Lump; else continue;
                        break;
                    case Wad.LumpType.SegmentList: if (SegmentLump == null) SegmentLump = Lump; else continue;
                        break;
                    case Wad.LumpType.Things: if (ThingsLump == null) ThingsLump = Lump; else continue;
                        break;
                    case Wad.LumpType.NodeList: if (NodesLump == null) NodesLump = Lump; else continue;
                        break;
                }
            }

            if (VertexLump == null) throw new Exception("Could not find vertex lump.");
            if (LinedefLump == null) throw new Exception("Could not find linedef lump.");
            if (SidedefLump == null) throw new Exception("Could not find sidedef lump.");
            if (SectorLump == null) throw new Exception("Could not find sector lump.");
            if (SegmentLump == null) throw new Exception("Could not find segment lump.");
            if (SubsectorLump == null) throw new Exception("Could not find subsector lump.");
            if (ThingsLump == null) throw new Exception("Could not find things lump.");
            if (NodesLump == null) throw new Exception("Could not find nodes lump.");

            // The decoded data of each lump is cast to the array type that its lump type should
            // hold.
            this.Vertices = (Point[])VertexLump.DecodedData;
            this.Lines = (Wad.Line[])LinedefLump.DecodedData;
            this.Sides = (Wad.Side[])SidedefLump.DecodedData;
            this.Sectors = (Wad.Sector[])SectorLump.DecodedData;
            this.Segments = (Wad.Segment[])SegmentLump.DecodedData;
            this.SubSectors = (Wad.SubSector[])SubsectorLump.DecodedData;
            this.Things = (Wad.Thing[])ThingsLump.DecodedData;
            this.Nodes = (Wad.BspNode[])NodesLump.DecodedData;

            Console.WriteLine("Indexing line definitions by sector.");

            // Resets each sector's neighbour list, so the linking pass below starts from empty
            // lists.
            foreach (Wad.Sector Sector in Sectors)
            {
                Sector.IndexLineDefs(Lines, Sides, Segments);
                Sector.AdjacentSectors = new List<Wad.Sector>();
            }

            Console.WriteLine("Linking adjacent sectors.");

            // A sector value of -1 means the line has no sector on that side, so only two-sided
            // lines link sectors. The Contains checks stop duplicates when several lines join the
            // same pair. A line with the same sector on both sides adds that sector to its own
            // list once.
            foreach (Wad.Line Line in Lines)
            {
                if (Line.LeftSector != -1 && Line.RightSector != -1)
                {
                    Wad.Sector S1 = Sectors[Line.LeftSector];
                    Wad.Sector S2 = Sectors[Line.RightSector];

                    if (!S1.AdjacentSectors.Contains(S2)) S1.AdjacentSectors.Add(S2);
                    if (!S2.AdjacentSectors.Contains(S1)) S2.AdjacentSectors.Add(S1);
                }
            }

            Hashtable AllWalls = new Hashtable();
            Hashtable AllTextures = new Hashtable();

            // Registers an empty wall list and the texture object for each distinct texture ID
            // used by any side. AddSideAsWall casts these lists without checking them, so this
            // pass must run first.
            foreach (Wad.Side Side in this.Sides)
            {
                if (Side.MiddleTexture != null)
                {
                    object o = AllWalls[Side.MiddleTexture.ID];
                    if (o == null) { AllWalls[Side.MiddleTexture.ID] = new List<Wall>(); AllTextures[Side.MiddleTexture.ID] = Side.MiddleTexture; }
                }
                if (Side.UpperTexture != null)
                {
                    object o = AllWalls[Side.UpperTexture.ID];
                    if (o == null) { AllWalls[Side.UpperTexture.ID] = new List<Wall>(); AllTextures[Side.UpperTexture.ID] = Side.UpperTexture; }
                }
                if (Side.LowerTexture != null)
                {
                    object o = AllWalls[Side.LowerTexture.ID];
                    if (o == null) { AllWalls[Side.LowerTexture.ID] = new List<Wall>(); AllTextures[Side.LowerTexture.ID] = Side.LowerTexture; }
                }
            }

            foreach (Wad.Line Line in this.Lines)
            {
                Wad.Sector SectorOnLeft, SectorOnRight;
                // On a one-sided line, both variables point to the single sector present. The
                // walls then see equal heights on both sides, and a middle wall spans the full
                // floor to ceiling.
                SectorOnLeft = Line.LeftSector == -1 ? this.Sectors[Line.RightSector] : this.Sectors[Line.LeftSector];
                SectorOnRight = Line.RightSector == -1 ? this.Sectors[Line.LeftSector] : this.Sectors[Line.RightSector];

                // The right side is added running from the start vertex to the end vertex, and the
                // left side the other way.
                if (Line.RightSide != -1)
                    AddSideAsWall(Sides[Line.RightSide], ref AllWalls, SectorOnRight, SectorOnLeft, Line, false);
                if (Line.LeftSide != -1)
                    AddSideAsWall(Sides[Line.LeftSide], ref AllWalls, SectorOnLeft, SectorOnRight, Line, true);
            }

            List<TextureWallGroup> ValidWalls = new List<TextureWallGroup>();
            // Hashtable enumeration order is unspecified, so Walls is not in texture or file
            // order. Lists that stay empty are dropped, for example a texture used only by upper
            // parts between two sky ceilings.
            foreach (int ID in AllWalls.Keys)
            {
                TextureWallGroup TWG = new TextureWallGroup(((List<Wall>)AllWalls[ID]).ToArray(), (Wad.WallTexture)AllTextures[ID]);
                if (TWG.Walls.Length > 0) ValidWalls.Add(TWG);
            }
            this.Walls = ValidWalls.ToArray();
            this.Floors = SplitUpFloors();
        }
        /// <summary>
        /// Adds up to three walls for one side: middle, upper and lower. Each goes into the list
        /// for its texture ID, with Sector set to the sector the side faces. Upper and lower walls
        /// are bounded by the gap between the two sectors' ceilings or floors.
        /// </summary>
        private void AddSideAsWall(Wad.Side SideToAdd, ref Hashtable AllWalls, Wad.Sector SectorSideSurrounds, Wad.Sector Adjacent, Wad.Line LineSideIsPartOf, bool OnLeft)
        {
            Point A, B;
            // Reversing the vertices for a left side makes every wall run with its own sector on
            // the same hand.
            if (!OnLeft) { A = this.Vertices[LineSideIsPartOf.StartVertex]; B = this.Vertices[LineSideIsPartOf.EndVertex]; }
            else { A = this.Vertices[LineSideIsPartOf.EndVertex]; B = this.Vertices[LineSideIsPartOf.StartVertex]; }
            // Ceilings of 128 and 192 give a maximum of 192 and a bottom of 128. The middle wall
            // fills the opening from the higher floor up to the lower ceiling.
            int MaximumCeilingHeight = Math.Max(SectorSideSurrounds.CeilingHeight, Adjacent.CeilingHeight);
            int BottomCeilingHeight = Math.Min(SectorSideSurrounds.CeilingHeight, Adjacent.CeilingHeight);
            int MaximumFloorHeight = Math.Max(SectorSideSurrounds.FloorHeight, Adjacent.FloorHeight);
            int BottomFloorHeight = Math.Min(SectorSideSurrounds.FloorHeight, Adjacent.FloorHeight);
            int LightLevel = Math.Min(SectorSideSurrounds.LightLevel, Adjacent.LightLevel);
            LightLevel = SectorSideSurrounds.LightLevel;
            if (SideToAdd.MiddleTexture != null)
            {
                int YOffset = 0;
                // With LowerUnpegged set, the texture is shifted so its bottom meets the floor. A
                // 128-high texture in a 96-high opening gets a Y shift of 32.
                if ((LineSideIsPartOf.Flags & Wad.Line.LineFlags.LowerUnpegged) != 0)
                    YOffset = SideToAdd.MiddleTexture.Height - (BottomCeilingHeight - MaximumFloorHeight);
                ((List<Wall>)AllWalls[SideToAdd.MiddleTexture.ID]).Add(new Wall(A, B, MaximumFloorHeight, BottomCeilingHeight, LightLevel, SideToAdd.MiddleTexture.ID, new Point(SideToAdd.X, SideToAdd.Y + YOffset), LineSideIsPartOf.Flags, Wall.WallType.Middle, SectorSideSurrounds, LineSideIsPartOf.Type == Wad.Line.LineType.ScrollingWall));
            }
            // The upper and lower walls need both sectors' heights.
            if (Adjacent != null)
            {
                if (SideToAdd.UpperTexture != null)
                {
                    // The upper wall is skipped only when both ceilings are sky.
                    if (!(SectorSideSurrounds.SkyCeiling && Adjacent.SkyCeiling))
                    {
                        int YOffset = 0;
                        // Without UpperUnpegged, the Y shift is the bottom ceiling minus the
                        // maximum ceiling. Ceilings of 128 and 192 give -64, and equal ceilings
                        // give 0.
                        if ((LineSideIsPartOf.Flags & Wad.Line.LineFlags.UpperUnpegged) == 0)
                            YOffset = BottomCeilingHeight - MaximumCeilingHeight;
                        ((List<Wall>)AllWalls[SideToAdd.UpperTexture.ID]).Add(new Wall(A, B, Math.Min(MaximumCeilingHeight, BottomCeilingHeight), Math.Max(MaximumCeilingHeight, BottomCeilingHeight), LightLevel, SideToAdd.UpperTexture.ID, new Point(SideToAdd.X, SideToAdd.Y + YOffset), LineSideIsPartOf.Flags, Wall.WallType.Upper, SectorSideSurrounds, LineSideIsPartOf.Type == Wad.Line.LineType.ScrollingWall));
                    }
                }
                if (SideToAdd.LowerTexture != null)
                {
                    // The lower wall is skipped only when both floors are sky. It spans from the
                    // lower floor to the higher floor.
                    if (!(SectorSideSurrounds.SkyFloor && Adjacent.SkyFloor))
                    {
                        int YOffset = 0;
                        // With LowerUnpegged set, the Y shift is the maximum ceiling minus the
                        // maximum floor. For example, 192 and 32 give 160.
                        if ((LineSideIsPartOf.Flags & Wad.Line.LineFlags.LowerUnpegged) != 0)
                            YOffset = MaximumCeilingHeight - MaximumFloorHeight;
                        ((List<Wall>)AllWalls[SideToAdd.LowerTexture.ID]).Add(new Wall(A, B, Math.Min(MaximumFloorHeight, BottomFloorHeight), Math.Max(MaximumFloorHeight, BottomFloorHeight), LightLevel, SideToAdd.LowerTexture.ID, new Point(SideToAdd.X, SideToAdd.Y + YOffset), LineSideIsPartOf.Flags, Wall.WallType.Lower, SectorSideSurrounds, LineSideIsPartOf.Type == Wad.Line.LineType.ScrollingWall));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first sector, other than CurrentSector, whose contained lines include
        /// SeperatingLine. Returns null when no other sector lists it.
        /// </summary>
        private Wad.Sector FindSectorOnOtherSideOfLine(Wad.Sector[] AllSectors, Wad.Sector CurrentSector, Wad.Line SeperatingLine)
        {
            foreach (Wad.Sector Sector in AllSectors)
            {
                if (Sector.Equals(CurrentSector)) continue;
                if (Sector.ContainedLineDefs.Contains(SeperatingLine)) return Sector;
            }
            return null;
        }
    }
}
