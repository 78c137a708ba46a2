/*
 * Reads an IWAD file into memory and turns its lumps into usable map, texture and image
 * structures. The constructor reads the header and directory, wraps each lump's bytes in a Lump
 * whose type is worked out from its name, the last marker seen and its header, and decodes the
 * palette as soon as PLAYPAL appears. It then builds the patch index from PNAMES, the wall
 * textures from every TEXTURE lump and finally the animated wall and flat groups. Map lumps are
 * decoded only on demand through Lump.DecodedData, which calls the static Decode methods and
 * caches what they return. Those decoders reach back through the lump's Parent, so they rely on
 * Palettes, Textures, LumpIndex and PatchIndices being filled first.
 */
using System;

using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace DOOM.WAD
{
    /// <summary>
    /// Keeps the whole WAD in memory: every lump's raw bytes stay in Lumps for the object's
    /// lifetime, and decoded forms are cached on each lump. The fields below are filled by the
    /// constructor in a fixed order, because later decoders look up earlier results through a
    /// lump's Parent reference.
    /// </summary>
    public class Wad
    {
        #region Nested classes
        #region Linedefs
        /// <summary>
        /// An individual line which forms the base for a wall
        /// </summary>
        /// <remarks>
        /// A linedef normally appears as a single boundary blocking all except one side of
        /// a wall, meaning it can be seen as only a wall, however, a flag can be set on the
        /// line to enable both sides. In this, we can create windows and a look though from
        /// on area to another... but not through. In two-sided mode, the linedef defines
        /// texturing and sector separation.
        /// </remarks>
        public class Line
        {
            /// <summary>
            /// Defines the behaviour of a sector - ranging from stationary to moving to attack mode.
            /// </summary>
            public enum LineType
            {
                /// <summary>
                /// Nothing special.
                /// </summary>
                None = 0,
            
                /// <summary>
                /// Conveyor belt effect.
                /// </summary>
                ScrollingWall = 48,
            }

            /// <summary>
            /// Defines the physical traits and hindrances of a sector.
            /// </summary>
            [Flags()]
            public enum LineFlags
            {
                /// <summary>
                /// An immovable wall which cannot be passed through, unless scripted to be a door
                /// and moved out of the way.
                /// </summary>
                Impassable = 0x1,

                /// <summary>
                /// Blocks the movement of monsters, but not players.
                /// </summary>
                BlockMonsters = 0x2,

                /// <summary>
                /// Flags any adjoining normal (floor and ceiling) textures will be patched up for viewing
                /// through.
                /// </summary>
                TwoSided = 0x4,

                /// <summary>
                /// Forces bottom of upper texture to be pegged to ceiling height in visual rendering.
                /// </summary>
                UpperUnpegged = 0x8,

                /// <summary>
                /// Forces bottom of lower texture to be pegged to bottom height in visual rendering.
                /// </summary>
                LowerUnpegged = 0x10,

                /// <summary>
                /// Hides sector outline in automap.
                /// </summary>
                Secret = 0x20,

                /// <summary>
                /// Blocks sounds from alerting monsters through a wall.
                /// </summary>
                BlockSound = 0x40,

                /// <summary>
                /// Not draw on map even if the user has used the map turning on an array of lines.
                /// </summary>
                NotOnMap = 0x80,

                /// <summary>
                /// When set, when a level is first started, any lines which have been flagged to be drawn explicitly
                /// are already on the level, forcing it to be drawn normally from the start.
                /// </summary>
                AlreadyOnMap = 0x100,
            }

            #region Properties
            /// <summary>
            /// A unique ID to describe this linedef. Only used internally.
            /// </summary>
            public readonly int ID;

            /// <summary>
            /// Indicates the start vertex. This vertex entry will position the wall link in 2D space.
            /// </summary>
            public readonly int StartVertex;

            /// <summary>
            /// Indicates the ending vertex. OF the wall link in 2D space.
            /// </summary>
            public readonly int EndVertex;

            /// <summary>
            /// Contains the physical properties of this sector
            /// </summary>
            public readonly LineFlags Flags;

            /// <summary>
            /// Defines the behaviour of this sector.
            /// </summary>
            public readonly LineType Type;

            /// <summary>
            /// If applicable, indicates which sector this wall should affect.
            /// </summary>
            public readonly int Tag;

            /// <summary>
            /// If this a two-sided line, indicates which sidedef is on the left.
            /// </summary>
            public readonly int LeftSide;

            /// <summary>
            /// The sidedef which is on the right side of this line.
            /// </summary>
            public readonly int RightSide;

            /// <summary>
            /// If two-sided, indicates the sector which is on this line's left side.
            /// </summary>
            public int LeftSector = -1;

            /// <summary>
            /// The sector to this linedef's right side.
            /// </summary>
            public int RightSector = -1;
#endregion

            /// <summary>
            /// Creates a new linedef out of the given LINEDEFS lump.
            /// </summary>
            /// <param name="ID"></param>
            /// <param name="StartVertex"></param>
            /// <param name="EndVertex"></param>
            /// <param name="Flags"></param>
            /// <param name="Type"></param>
            /// <param name="Tag"></param>
            /// <param name="RightSide"></param>
            /// <param name="LeftSide"></param>
            public Line(int ID, int StartVertex, int EndVertex, LineFlags Flags, int Type, int Tag, int RightSide, int LeftSide)
            {
                // ID is the record's position in the LINEDEFS lump as DecodeLine computes it (byte
                // offset divided by 14), so it doubles as the index of this line in the decoded
                // array. LeftSector and RightSector are not set here; they stay -1 until
                // Sector.IndexLineDefs writes into them.
                this.ID = ID;
                this.StartVertex = StartVertex;
                this.EndVertex = EndVertex;
                this.Flags = Flags;
                // The cast accepts any number, declared in LineType or not. A line type of 1, for
                // example, becomes (LineType)1, which is equal to neither None nor ScrollingWall,
                // so callers that switch on Type must allow for values outside the two named
                // members.
                this.Type = (LineType)Type;
                this.Tag = Tag;
                // Both side numbers arrive already passed through FixSignedShort in DecodeLine, so
                // a stored 0xFFFF reaches this field as -1. Side IDs are never negative, so
                // Sector.IndexLineDefs never matches a -1 side and such a line gets no sector on
                // that side.
                this.RightSide = RightSide;
                this.LeftSide = LeftSide;
            }

        }
        #endregion

        #region Segments
        /// <summary>
        /// A segment bounds a small wall section
        /// </summary>
        /// <remarks>
        /// Subsectors are split up into one or more segments which describe the boundary
        /// and which side faces which linedef.
        /// Each segment defines which way they face and where they are so we know
        /// what to draw.
        /// </remarks>
        public class Segment
        {
            /// <summary>
            /// Indicates the starting vertice number this segment begins at
            /// </summary>
            public readonly int StartVertex;

            /// <summary>
            /// Indicates the ending vertice point
            /// </summary>
            public readonly int EndVertex;

            /// <summary>
            /// Indicates what angle the side faces (for lighting purposes)
            /// </summary>
            public readonly int Angle;

            /// <summary>
            /// The linedef this segment's orientation is based on
            /// </summary>
            public readonly int Line;

            /// <summary>
            /// Indicates if this segment faces the opposite direction to the linedef
            /// </summary>
            public readonly bool OppositeDirectionToLine;

            /// <summary>
            /// Indicates how far along the linedef the segment starts (more useful for non-orthogonal linedefs), and is used for texture alignment
            /// </summary>
            public readonly int Offset;

            /// <summary>
            /// Creates a new segment out of the given SEGMENT lump.
            /// </summary>
            /// <param name="StartVertex"></param>
            /// <param name="EndVertex"></param>
            /// <param name="Angle"></param>
            /// <param name="Line"></param>
            /// <param name="OppositeDirectionToLine"></param>
            /// <param name="Offset"></param>
            public Segment(int StartVertex, int EndVertex, int Angle, int Line, bool OppositeDirectionToLine, int Offset)
            {
                // Values are stored exactly as DecodeSegments read them. Line is an index into the
                // array DecodeLine returns for the same map; Sector.IndexLineDefs uses it directly
                // as an index into AllLineDefs, so both arrays must come from one level's lumps or
                // the lookup reads the wrong line or runs past the array.
                this.StartVertex = StartVertex;
                this.EndVertex = EndVertex;
                this.Angle = Angle;
                this.Line = Line;
                // True when the lump's direction word is nonzero. Sector.IndexLineDefs relies on
                // this to choose which of the line's two sector fields the segment belongs to:
                // true selects LeftSector, false selects RightSector.
                this.OppositeDirectionToLine = OppositeDirectionToLine;
                this.Offset = Offset;
            }
        }
        #endregion

        #region BSP Nodes
        /// <summary>
        /// A node forms part of a binary tree which describes which
        /// parts of the map are visible from any given position.
        /// </summary>
        public class BspNode
        {
            /// <summary>
            /// A unique ID to describe this node. Only used internally.
            /// </summary>
            public readonly int ID;

            /// <summary>
            /// The splitter node's starting position
            /// </summary>
            public readonly Point Start;

            /// <summary>
            /// The splitter node's ending position
            /// </summary>
            public readonly Point End;

            /// <summary>
            /// Any points found within this box will take the right-hand
            /// branch in the BSP tree...
            /// </summary>
            public readonly Rectangle RightBoundingBox;

            /// <summary>
            /// ...otherwise, go down the left
            /// </summary>
            public readonly Rectangle LeftBoundingBox;

            /// <summary>
            /// If positive, indicates a node. If negative, indicates a sub-sector.
            /// </summary>
            public readonly int RightNode = -1;

            /// <summary>
            /// If positive, indicates a node. If negative, indicates a sub-sector.
            /// </summary>
            public readonly int LeftNode = -1;

            /// <summary>
            /// If positive, indicates a node. If negative, indicates a sub-sector.
            /// </summary>
            public readonly int RightSubSector = -1;

            /// <summary>
            /// If positive, indicates a node. If negative, indicates a sub-sector.
            /// </summary>
            public readonly int LeftSubSector = -1;

            /// <summary>
            /// Creates a new node out of the given NODE lump.
            /// </summary>
            /// <param name="Start"></param>
            /// <param name="End"></param>
            /// <param name="Right"></param>
            /// <param name="Left"></param>
            public BspNode(int ID, Point Start, Point End, int Right, int Left, Rectangle RightBoundingBox, Rectangle LeftBoundingBox)
            {
                // ID is the node's position in the NODES lump (byte offset divided by 28), the
                // same number other nodes use as a child index in RightNode and LeftNode.
                this.ID = ID;
                this.Start = Start;
                // End is already absolute here; DecodeNodes adds the lump's signed change in x and
                // y to Start before calling this constructor.
                this.End = End;
                this.RightBoundingBox = RightBoundingBox;
                this.LeftBoundingBox = LeftBoundingBox;

                // The child word is a raw unsigned 16-bit value. With the high bit clear it is a
                // node index, stored in RightNode while RightSubSector keeps -1; with it set, the
                // low 15 bits are a subsector index stored in RightSubSector while RightNode keeps
                // -1. Example: 0x0036 gives RightNode 54; 0x8005 gives RightSubSector 5. Exactly
                // one field of each pair is therefore non-negative, and a child of 0 is node 0,
                // not "no child".
                if ((Right & 0x8000) == 0) RightNode = Right;
                else RightSubSector = Right & 0x7FFF;
                // Same split as the right child: e.g. a left word of 0x8000 gives LeftSubSector 0
                // and leaves LeftNode at -1, while 0x0000 gives LeftNode 0 and leaves
                // LeftSubSector at -1.
                if ((Left & 0x8000) == 0) LeftNode = Left;
                else LeftSubSector = Left & 0x7FFF;
            }
        }
        #endregion

        #region Graphics
        /// <summary>
        /// A lightweight Bitmap which represents any graphic
        /// of Doom (patch, texture, sprite, etc)
        /// </summary>
        public class Graphic
        {
            /// <summary>
            /// The actual image
            /// </summary>
            public readonly Bitmap Image;

            /// <summary>
            /// The origin specified on the lump
            /// </summary>
            public readonly Point Origin;

            /// <summary>
            /// Pairs a decoded bitmap with the signed x and y offsets from the graphic's header.
            /// DecodeGraphic is the only builder shown, and WallTexture.Texture uses only Image
            /// when it composes patches, so Origin matters only to callers that place sprites or
            /// screen graphics themselves.
            /// </summary>
            public Graphic(Bitmap Image, Point Origin)
            {
                this.Image = Image;
                this.Origin = Origin;
            }
        }
        #endregion

        #region Animated Textures
        /// <summary>
        /// Stores an animated wall texture
        /// </summary>
        public class AnimatedTexture
        {
            /// <summary>
            /// AllTextures and AllTextureNames are parallel lists: entry n of each describes the
            /// same frame. WorkOutWhichAreAnimatedTextures appends the middle frames and then the
            /// closing frame to both in the same steps, so they always stay the same length.
            /// </summary>
            public List<WallTexture> AllTextures;
            public List<string> AllTextureNames;
            /// <summary>
            /// The texture which appears in a linedef.
            /// </summary>
            public readonly string BaseTexture;

            /// <summary>
            /// Creates a new animated texture from frame 1.
            /// </summary>
            /// <param name="Frame1"></param>
            public AnimatedTexture(WallTexture Frame1)
            {
                // BaseTexture is the first frame's name, so a sidedef that names the opening
                // texture of a group can be matched to the group by comparing against this value.
                BaseTexture = Frame1.Name;

                AllTextures = new List<WallTexture>();
                AllTextureNames = new List<string>();

                AllTextures.Add(Frame1);
                AllTextureNames.Add(Frame1.Name);
            }
        }
        /// <summary>
        /// Stores an animated flat texture
        /// </summary>
        public class AnimatedFlat
        {
            /// <summary>
            /// Parallel lists like those of AnimatedTexture, but the frames are flat lumps rather
            /// than composed wall textures; a frame's Bitmap comes from its DecodedData, which for
            /// a Flat lump is built by DecodeFlat.
            /// </summary>
            public List<Lump> AllTextures;
            public List<string> AllTextureNames;

            /// <summary>
            /// The texture which appears in a linedef.
            /// </summary>
            public readonly string BaseTexture;

            /// <summary>
            /// Creates a new animated texture from frame 1.
            /// </summary>
            /// <param name="Frame1"></param>
            public AnimatedFlat(Lump Frame1)
            {
                // BaseTexture is the name of the flat that opens the group, matching the name a
                // sector stores in FloorTextureName or CeilingTextureName when it uses that flat.
                BaseTexture = Frame1.Name;

                AllTextures = new List<Lump>();
                AllTextureNames = new List<string>();

                AllTextures.Add(Frame1);
                AllTextureNames.Add(Frame1.Name);
            }
        }
        #endregion

        #region Things
        /// <summary>
        /// Describes a thing - a powerup, monster, etc
        /// </summary>
        public class Thing
        {
            /// <summary>
            /// A unique ID to describe this thing. Only used internally.
            /// </summary>
            public readonly int ID;

            /// <summary>
            /// Indicates this thing's position
            /// </summary>
            public readonly Point Position;

            /// <summary>
            /// Indicates this thing's orientation
            /// </summary>
            public readonly int Angle;

            /// <summary>
            /// Indicates this thing's type
            /// </summary>
            public readonly ThingType Type;

            /// <summary>
            /// Indicates which skill level this thing will appear in
            /// </summary>
            public readonly ThingOptions Options;

            /// <summary>
            /// Lists all types of things
            /// </summary>
            public enum ThingType
            {
                /// <summary>
                /// DecodeThings reads the type as an unsigned 16-bit word, so 0xFFFF arrives as
                /// 65535 rather than -1; that is why both 0 and 65535 have a member here, and both
                /// get an empty sprite name below.
                /// </summary>
                Nothing = 0,
                Nothing2 = 65535,
                Player1Start = 1,
                Player2Start = 2,
                Player3Start = 3,
                Player4Start = 4,
                DeathmatchStart = 11,
                TeleportLanding = 14,
                FormerHuman = 3004,
                WolfensteinSS = 84,
                FormerHumanSergeant = 9,
                HeavyWeaponDude = 65,
                Imp = 3001,
                Demon = 3002,
                Spectre = 58,
                LostSoul = 3006,
                Cacodemon = 3005,
                HellKnight = 69,
                BaronOfHell = 3003,
                Arachnotron = 68,
                PainElemental = 71,
                Revenant = 66,
                Mancubus = 67,
                ArchVile = 64,
                SpiderMastermind = 7,
                CyberDemon = 16,
                BossBrain = 88,
                BossShooter = 89,
                BossSpawnSpot = 87,
                Chainsaw = 2005,
                Shotgun = 2001,
                SuperShotgun = 82,
                Chaingun = 2002,
                RocketLauncher = 2003,
                PlasmaGun = 2004,
                Bfg9000 = 2006,
                AmmoClip = 2007,
                ShotgunShells = 2008,
                Rocket = 2010,
                CellCharge = 2047,
                AmmoCrate = 2048,
                ShellCrate = 2049,
                RocketCrate = 2046,
                CellChargePack = 17,
                Backpack = 8,
                Stimpack = 2011,
                Medikit = 2012,
                HealthPotion = 2014,
                SpiritArmour = 2015,
                GreenArmour = 2018,
                BlueArmour = 2019,
                MegaSphere = 83,
                SoulSphere = 2013,
                Invulnerability = 2022,
                Berserk = 2023,
                Invisibility = 2024,
                RadiationSuit = 2025,
                ComputerMap = 2026,
                LightAmplificationGoggles = 2045,
                BlueKeycard = 5,
                BlueSkullkey = 40,
                RedKeycard = 13,
                RedSkullkey = 38,
                YellowKeycard = 6,
                YellowSkullkey = 39,
                Barrel = 2035,
                CommanderKeen = 72,
                TallTechnoPillar = 48,
                TallGreenPillar = 30,
                TallRedPillar = 32,
                ShortGreenPillar = 31,
                ShortGreenPillarWithHeart = 36,
                ShortRedPillar = 33,
                ShortRedPillarWithSkull = 37,
                Stalagmite = 47,
                BurntTree = 43,
                LargeBrownTree = 54,
                FloorLamp = 2028,
                TallTechnoFloorLamp = 85,
                ShortTechnoFloorLamp = 86,
                Candle = 34,
                Candelabra = 35,
                TallBlueFirestick = 44,
                TallGreenFirestick = 45,
                TallRedFirestick = 46,
                ShortBlueFirestick = 55,
                ShortGreenFirestick = 56,
                ShortRedFirestick = 57,
                BurningBarrel = 70,
                EvilEye = 41,
                FloatingSkull = 42,
                HangingTwitchingVictim = 49,
                HangingTwitchingVictim2 = 63,
                HangingVictimArmsOut = 50,
                HangingVictimArmsOut2 = 59,
                HangingLegs = 52,
                HangingLegs2 = 60,
                HangingOneLeggedVictim = 51,
                HangingOneLeggedVictim2 = 61,
                HangingLeg = 53,
                HangingLeg2 = 62,
                HangingGuttedVictim = 73,
                HangingGuttedDebrainedVictim = 74,
                HangingTorsoLookingDown = 75,
                HangingTorsoOpenBrain = 76,
                HangingTorsoLookingUp = 77,
                HangingTorsoDebrained = 78,
                ImpaledHuman = 25,
                ImpaledHumanTwitching = 26,
                SkullOnPole = 27,
                FiveSkullGroup = 28,
                PileOfSkullsAndCandles = 29,
                BloodyMess = 10,
                BloodyMess2 = 12,
                PoolOfBloodAndFlesh = 24,
                PoolOfBlood = 79,
                PoolOfBlood2 = 80,
                PoolOfBrains = 81,
                DeadPlayer = 15,
                DeadFormerHuman = 18,
                DeadFormerSergent = 19,
                DeadImp = 20,
                DeadDemon = 21,
                DeadCacodemon = 22,
                DeadLostSoul = 23
            }

            /// <summary>
            /// Lists difficulty settings (of which are flags)
            /// </summary>
            [Flags()]
            public enum ThingOptions
            {
                /// <summary>
                /// These are bit flags and are combined: an options word of 0x7 decodes to
                /// Skills1And2 | Skill3 | Skills4And5, i.e. the thing appears on every skill, while
                /// 0x18 is Deaf | MultiplayerOnly with no skill bit.
                /// </summary>
                Skills1And2 = 0x1,
                Skill3 = 0x2,
                Skills4And5 = 0x4,
                Deaf = 0x8,
                MultiplayerOnly = 0x10,
            }

            /// <summary>
            /// Null means the sprite name has not been worked out yet; the getter below fills it on
            /// first read and returns the stored value afterwards.
            /// </summary>
            string _SpriteName = null;
            /// <summary>
            /// Gets the sprite to use from this thing
            /// </summary>
            public string SpriteName
            {
                get
                {
                    // The switch runs only while the cache is null. Types with no sprite are
                    // assigned an empty string, which is not null, so they are cached too; a Type
                    // value with no case here (any number not in ThingType) leaves the field null,
                    // so the getter returns null and repeats the switch on every read.
                    if (_SpriteName == null)
                        switch (Type)
                        {
                            // An empty string, not null, marks a thing that is known but has
                            // nothing to draw; callers can tell it apart from a null that comes
                            // back for an unlisted type.
                            case ThingType.Nothing:
                                _SpriteName = "";
                                break;
                            case ThingType.Nothing2:
                                _SpriteName = "";
                                break;
                            // All four player starts share one four-letter prefix, and several
                            // other types share prefixes too (the live and dead forms below, such
                            // as Imp and DeadImp), so the prefix on its own does not identify the
                            // Type.
                            case ThingType.Player1Start:
                                _SpriteName = "PLAY";
                                break;
                            case ThingType.Player2Start:
                                _SpriteName = "PLAY";
                                break;
                            case ThingType.Player3Start:
                                _SpriteName = "PLAY";
                                break;
                            case ThingType.Player4Start:
                                _SpriteName = "PLAY";
                                break;
                            case ThingType.DeathmatchStart:
                                _SpriteName = "";
                                break;
                            case ThingType.TeleportLanding:
                                _SpriteName = "";
                                break;
                            case ThingType.FormerHuman:
                                _SpriteName = "POSS";
                                break;
                            case ThingType.WolfensteinSS:
                                _SpriteName = "SSWV";
                                break;
                            case ThingType.FormerHumanSergeant:
                                _SpriteName = "SPOS";
                                break;
                            case ThingType.HeavyWeaponDude:
                                _SpriteName = "CPOS";
                                break;
                            case ThingType.Imp:
                                _SpriteName = "TROO";
                                break;
                            case ThingType.Demon:
                                _SpriteName = "SARG";
                                break;
                            case ThingType.Spectre:
                                _SpriteName = "SARG";
                                break;
                            case ThingType.LostSoul:
                                _SpriteName = "SKUL";
                                break;
                            case ThingType.Cacodemon:
                                _SpriteName = "HEAD";
                                break;
                            case ThingType.HellKnight:
                                _SpriteName = "BOS2";
                                break;
                            case ThingType.BaronOfHell:
                                _SpriteName = "BOSS";
                                break;
                            case ThingType.Arachnotron:
                                _SpriteName = "BSPI";
                                break;
                            case ThingType.PainElemental:
                                _SpriteName = "PAIN";
                                break;
                            case ThingType.Revenant:
                                _SpriteName = "SKEL";
                                break;
                            case ThingType.Mancubus:
                                _SpriteName = "FATT";
                                break;
                            case ThingType.ArchVile:
                                _SpriteName = "VILE";
                                break;
                            case ThingType.SpiderMastermind:
                                _SpriteName = "SPID";
                                break;
                            case ThingType.CyberDemon:
                                _SpriteName = "CYBR";
                                break;
                            case ThingType.BossBrain:
                                _SpriteName = "BBRN";
                                break;
                            case ThingType.BossShooter:
                                _SpriteName = "";
                                break;
                            case ThingType.BossSpawnSpot:
                                _SpriteName = "";
                                break;
                            case ThingType.Chainsaw:
                                _SpriteName = "CSAW";
                                break;
                            case ThingType.Shotgun:
                                _SpriteName = "SHOT";
                                break;
                            case ThingType.SuperShotgun:
                                _SpriteName = "SGN2";
                                break;
                            case ThingType.Chaingun:
                                _SpriteName = "MGUN";
                                break;
                            case ThingType.RocketLauncher:
                                _SpriteName = "LAUN";
                                break;
                            case ThingType.PlasmaGun:
                                _SpriteName = "PLAS";
                                break;
                            case ThingType.Bfg9000:
                                _SpriteName = "BFUG";
                                break;
                            case ThingType.AmmoClip:
                                _SpriteName = "CLIP";
                                break;
                            case ThingType.ShotgunShells:
                                _SpriteName = "SHEL";
                                break;
                            case ThingType.Rocket:
                                _SpriteName = "ROCK";
                                break;
                            case ThingType.CellCharge:
                                _SpriteName = "CELL";
                                break;
                            case ThingType.AmmoCrate:
                                _SpriteName = "AMMO";
                                break;
                            case ThingType.ShellCrate:
                                _SpriteName = "SBOX";
                                break;
                            case ThingType.RocketCrate:
                                _SpriteName = "BROK";
                                break;
                            case ThingType.CellChargePack:
                                _SpriteName = "CELP";
                                break;
                            case ThingType.Backpack:
                                _SpriteName = "BPAK";
                                break;
                            case ThingType.Stimpack:
                                _SpriteName = "STIM";
                                break;
                            case ThingType.Medikit:
                                _SpriteName = "MEDI";
                                break;
                            case ThingType.HealthPotion:
                                _SpriteName = "BON1";
                                break;
                            case ThingType.SpiritArmour:
                                _SpriteName = "BON2";
                                break;
                            case ThingType.GreenArmour:
                                _SpriteName = "ARM1";
                                break;
                            case ThingType.BlueArmour:
                                _SpriteName = "ARM2";
                                break;
                            case ThingType.MegaSphere:
                                _SpriteName = "MEGA";
                                break;
                            case ThingType.SoulSphere:
                                _SpriteName = "SOUL";
                                break;
                            case ThingType.Invulnerability:
                                _SpriteName = "PINV";
                                break;
                            case ThingType.Berserk:
                                _SpriteName = "PSTR";
                                break;
                            case ThingType.Invisibility:
                                _SpriteName = "PINS";
                                break;
                            case ThingType.RadiationSuit:
                                _SpriteName = "SUIT";
                                break;
                            case ThingType.ComputerMap:
                                _SpriteName = "PMAP";
                                break;
                            case ThingType.LightAmplificationGoggles:
                                _SpriteName = "PVIS";
                                break;
                            case ThingType.BlueKeycard:
                                _SpriteName = "BKEY";
                                break;
                            case ThingType.BlueSkullkey:
                                _SpriteName = "BSKU";
                                break;
                            case ThingType.RedKeycard:
                                _SpriteName = "RKEY"; break;
                            case ThingType.RedSkullkey:
                                _SpriteName = "RSKU";
                                break;
                            case ThingType.YellowKeycard:
                                _SpriteName = "YKEY";
                                break;
                            case ThingType.YellowSkullkey:
                                _SpriteName = "YSKU";
                                break;
                            case ThingType.Barrel:
                                _SpriteName = "BAR1";
                                break;
                            case ThingType.CommanderKeen:
                                _SpriteName = "KEEN";
                                break;
                            case ThingType.TallTechnoPillar:
                                _SpriteName = "ELEC";
                                break;
                            case ThingType.TallGreenPillar:
                                _SpriteName = "COL1";
                                break;
                            case ThingType.TallRedPillar:
                                _SpriteName = "COL2";
                                break;
                            case ThingType.ShortGreenPillar:
                                _SpriteName = "COL3";
                                break;
                            case ThingType.ShortGreenPillarWithHeart:
                                _SpriteName = "COL4";
                                break;
                            case ThingType.ShortRedPillar:
                                _SpriteName = "COL5";
                                break;
                            case ThingType.ShortRedPillarWithSkull:
                                _SpriteName = "COL6";
                                break;
                            case ThingType.Stalagmite:
                                _SpriteName = "SMIT";
                                break;
                            case ThingType.BurntTree:
                                _SpriteName = "TRE1";
                                break;
                            case ThingType.LargeBrownTree:
                                _SpriteName = "TRE2";
                                break;
                            case ThingType.FloorLamp:
                                _SpriteName = "COLU";
                                break;
                            case ThingType.TallTechnoFloorLamp:
                                _SpriteName = "TLMP";
                                break;
                            case ThingType.ShortTechnoFloorLamp:
                                _SpriteName = "TLP2";
                                break;
                            case ThingType.Candle:
                                _SpriteName = "CAND";
                                break;
                            case ThingType.Candelabra:
                                _SpriteName = "CBRA";
                                break;
                            case ThingType.TallBlueFirestick:
                                _SpriteName = "TBLU";
                                break;
                            case ThingType.TallGreenFirestick:
                                _SpriteName = "TGRN";
                                break;
                            case ThingType.TallRedFirestick:
                                _SpriteName = "TRED";
                                break;
                            case ThingType.ShortBlueFirestick:
                                _SpriteName = "SMBT";
                                break;
                            case ThingType.ShortGreenFirestick:
                                _SpriteName = "SMGT";
                                break;
                            case ThingType.ShortRedFirestick:
                                _SpriteName = "SMRT";
                                break;
                            case ThingType.BurningBarrel:
                                _SpriteName = "FCAN";
                                break;
                            case ThingType.EvilEye:
                                _SpriteName = "CEYE";
                                break;
                            case ThingType.FloatingSkull:
                                _SpriteName = "FSKU";
                                break;
                            case ThingType.HangingTwitchingVictim:
                                _SpriteName = "GOR1";
                                break;
                            case ThingType.HangingTwitchingVictim2:
                                _SpriteName = "GOR1";
                                break;
                            case ThingType.HangingVictimArmsOut:
                                _SpriteName = "GOR2";
                                break;
                            case ThingType.HangingVictimArmsOut2:
                                _SpriteName = "GOR2";
                                break;
                            case ThingType.HangingLegs:
                                _SpriteName = "GOR4";
                                break;
                            case ThingType.HangingLegs2:
                                _SpriteName = "GOR4";
                                break;
                            case ThingType.HangingOneLeggedVictim:
                                _SpriteName = "GOR3";
                                break;
                            case ThingType.HangingOneLeggedVictim2:
                                _SpriteName = "GOR3";
                                break;
                            case ThingType.HangingLeg:
                                _SpriteName = "GOR5";
                                break;
                            case ThingType.HangingLeg2:
                                _SpriteName = "GOR5";
                                break;
                            case ThingType.HangingGuttedVictim:
                                _SpriteName = "HDB1";
                                break;
                            case ThingType.HangingGuttedDebrainedVictim:
                                _SpriteName = "HDB2";
                                break;
                            case ThingType.HangingTorsoLookingDown:
                                _SpriteName = "HDB3";
                                break;
                            case ThingType.HangingTorsoOpenBrain:
                                _SpriteName = "HDB4";
                                break;
                            case ThingType.HangingTorsoLookingUp:
                                _SpriteName = "HDB5";
                                break;
                            case ThingType.HangingTorsoDebrained:
                                _SpriteName = "HDB6";
                                break;
                            case ThingType.ImpaledHuman:
                                _SpriteName = "POL1";
                                break;
                            case ThingType.ImpaledHumanTwitching:
                                _SpriteName = "POL6";
                                break;
                            case ThingType.SkullOnPole:
                                _SpriteName = "POL4";
                                break;
                            case ThingType.FiveSkullGroup:
                                _SpriteName = "POL2";
                                break;
                            case ThingType.PileOfSkullsAndCandles:
                                _SpriteName = "POL3";
                                break;
                            // Both bloody-mess types share the player start's prefix, so code that
                            // picks sprite frames from SpriteName cannot tell these apart from a
                            // player start by the name alone.
                            case ThingType.BloodyMess:
                                _SpriteName = "PLAY";
                                break;
                            case ThingType.BloodyMess2:
                                _SpriteName = "PLAY";
                                break;
                            case ThingType.PoolOfBloodAndFlesh:
                                _SpriteName = "POL5";
                                break;
                            case ThingType.PoolOfBlood:
                                _SpriteName = "POB1";
                                break;
                            case ThingType.PoolOfBlood2:
                                _SpriteName = "POB2";
                                break;
                            case ThingType.PoolOfBrains:
                                _SpriteName = "BRS1";
                                break;
                            case ThingType.DeadPlayer:
                                _SpriteName = "PLAY";
                                break;
                            case ThingType.DeadFormerHuman:
                                _SpriteName = "POSS";
                                break;
                            case ThingType.DeadFormerSergent:
                                _SpriteName = "SPOS";
                                break;
                            case ThingType.DeadImp:
                                _SpriteName = "TROO";
                                break;
                            case ThingType.DeadDemon:
                                _SpriteName = "SARG";
                                break;
                            case ThingType.DeadCacodemon:
                                _SpriteName = "HEAD";
                                break;
                            case ThingType.DeadLostSoul:
                                _SpriteName = "SKUL";
                                break;
                        }
                    // Returns the cached name; for unlisted types this is null, as described
                    // above.
                    return _SpriteName;
                }
            }

            /// <summary>
            /// Creates a thing from the data given in the THINGS lump
            /// </summary>
            /// <param name="Position"></param>
            /// <param name="Angle"></param>
            /// <param name="Type"></param>
            /// <param name="Options"></param>
            public Thing(int ID, Point Position, int Angle, ThingType Type, ThingOptions Options)
            {
                // ID is the record's position in the THINGS lump (byte offset divided by 10).
                // Position and Angle arrive already sign-corrected by DecodeThings; Type and
                // Options are casts of unsigned words and may hold values with no named member.
                this.ID = ID;
                this.Position = Position;
                this.Angle = Angle;
                this.Type = Type;
                this.Options = Options;
            }
        }
        #endregion

        #region SubSectors
        /// <summary>
        /// A SubSector groups one or more segments (which may be points of a sector) together. Every
        /// sector has at least one, at most many subsectors.
        /// </summary>
        public class SubSector
        {
            /// <summary>
            /// A unique ID to describe this subsector. Only used internally.
            /// </summary>
            public readonly int ID;

            /// <summary>
            /// How many segments is this subsector divided into?
            /// </summary>
            public readonly int SegCount;

            /// <summary>
            /// Index into the segs.lmp file
            /// </summary>
            public readonly int SegIndex;

            /// <summary>
            /// Creates a subsector from the given SSECTORS lump.
            /// </summary>
            /// <param name="SegCount"></param>
            /// <param name="SegIndex"></param>
            public SubSector(int ID, int SegCount, int SegIndex)
            {
                // SegIndex and SegCount describe a contiguous run of the segment array: segments
                // SegIndex through SegIndex + SegCount - 1. Example: SegIndex 2 and SegCount 2
                // cover segments 2 and 3 of the array DecodeSegments returns for the same map.
                this.ID = ID;
                this.SegCount = SegCount;
                this.SegIndex = SegIndex;
            }
        }
        #endregion

        #region Lumps
        /// <summary>
        /// Describes the type of this lump.
        /// </summary>
        public enum LumpType
        {
            /// <summary>
            /// Indicates lump was of an unknown type
            /// </summary>
            Unknown,

            /// <summary>
            /// This lump contains the color pallette (DOOM.WAD 10752b = 14 x 768b)
            /// </summary>
            Palette,

            /// <summary>
            /// This lump contains the various colour maps used to lighten and
            /// darken this game's graphics. They are PLAYPAL palette indexes.
            /// </summary>
            ColourMap,

            /// <summary>
            /// Final screen seen when user relinquishes control to operating
            /// system. This lump is raw text, but will include colours codes.
            /// </summary>
            DosExit,

            /// <summary>
            /// Lumps begining with "DEMO". Used in game for demonstration sequences.
            /// </summary>
            Demo,

            /// <summary>
            /// Lumps named TEXTURES.
            /// </summary>
            Texture,

            /// <summary>
            /// This lump is an index into patches (lump PNAMES).
            /// </summary>
            PatchIndex,

            /// <summary>
            /// This lump contains assignments for the FM music channels.
            /// </summary>
            MidiMap,

            /// <summary>
            /// This lump contains an assignment of instruments for the GUS.
            /// </summary>
            GusMap,

            /// <summary>
            /// These lumps begin with DP and are raw format, played through the PC speaker
            /// </summary>
            PcSpeakerSound,

            /// <summary>
            /// These lumps begin with DS and are device-independant WAV format sounds
            /// </summary>
            Wav,

            /// <summary>
            /// These lumps begin with D_ and are OPL format songs
            /// </summary>
            Song,

            /// <summary>
            /// These lumps exist between F_START and F_END markers
            /// </summary>
            Flat,

            /// <summary>
            /// These lumps exist between P_START and P_END markers - sized image file
            /// </summary>
            Graphic,

            /// <summary>
            /// Part of a map's data lumps
            /// </summary>
            Things,

            /// <summary>
            /// Part of a map's data lumps
            /// </summary>
            LineDefinitions,

            /// <summary>
            /// Part of a map's data lumps
            /// </summary>
            SideDefinitions,

            /// <summary>
            /// Part of a map's data lumps
            /// </summary>
            VertexList,

            /// <summary>
            /// Part of a map's data lumps
            /// </summary>
            SegmentList,

            /// <summary>
            /// Part of a map's data lumps
            /// </summary>
            SubsectorList,

            /// <summary>
            /// Part of a map's data lumps
            /// </summary>
            NodeList,

            /// <summary>
            /// Part of a map's data lumps
            /// </summary>
            SectorList,

            /// <summary>
            /// Part of a map's data lumps
            /// </summary>
            RejectLump,

            /// <summary>
            /// Part of a map's data lumps
            /// </summary>
            Blockmap,

            /// <summary>
            /// Used to indicate start/end sections of a group of similar lumps
            /// </summary>
            Marker,
        }

        /// <summary>
        /// A lump inside a wad, containing one of many Doom structure
        /// </summary>
        public class Lump
        {
            /// <summary>
            /// Describes the type of the lump
            /// </summary>
            public readonly LumpType Type;

            /// <summary>
            /// Describes the lump's name
            /// </summary>
            public readonly string Name;

            /// <summary>
            /// Describes the lump's size
            /// </summary>
            public readonly int Size;

            /// <summary>
            /// The lump's raw data
            /// </summary>
            public readonly byte[] Data;

            /// <summary>
            /// Cache for the decoded form; null means not decoded yet, or a lump type that has no
            /// decoder.
            /// </summary>
            object _DecodedData;
            /// <summary>
            /// The result of this Lump's raw data, decoded out of its usually
            /// compressed form into its very usable, yet very memory-hungry form.
            /// Usually, the object you get back from this is a suitable bitmap,
            /// or raw structures such as sectors and linedefs.
            /// </summary>
            public object DecodedData
            {
                get
                {
                    // Each lump is decoded at most once, and every later read returns the same
                    // object, so all callers share one Bitmap or array. Types without a case here
                    // (Palette, Texture, Marker, sounds and so on) leave the field null, and the
                    // getter then returns null on every read.
                    if (_DecodedData == null)
                        switch (Type)
                        {
                            case LumpType.Flat:
                                // DecodeFlat and DecodeGraphic colour pixels through
                                // Parent.Palettes[0]; the constructor throws when no palette was
                                // found, so any lump reachable from a finished Wad has one
                                // available.
                                _DecodedData = DecodeFlat(this);
                                break;
                            case LumpType.Graphic:
                                // Only lumps that IndentifyLumpType judged to be graphics reach
                                // this case, which is what WallTexture.Texture relies on when it
                                // casts a patch lump's DecodedData to Graphic.
                                _DecodedData = DecodeGraphic(this);
                                break;
                            case LumpType.VertexList:
                                _DecodedData = DecodeVertices(this);
                                break;
                            case LumpType.LineDefinitions:
                                _DecodedData = DecodeLine(this);
                                break;
                            case LumpType.SideDefinitions:
                                // DecodeSide resolves texture names through Parent.Textures, which
                                // the constructor fills; decoding sidedefs only after the
                                // constructor has finished ensures every name defined in a TEXTURE
                                // lump can be found.
                                _DecodedData = DecodeSide(this);
                                break;
                            case LumpType.SegmentList:
                                _DecodedData = DecodeSegments(this);
                                break;
                            case LumpType.SectorList:
                                // DecodeSectors throws when a floor or ceiling name is missing
                                // from LumpIndex, so reading DecodedData on a SECTORS lump can
                                // throw, and a failed decode leaves the cache null so the next
                                // read tries again.
                                _DecodedData = DecodeSectors(this);
                                break;
                            case LumpType.SubsectorList:
                                _DecodedData = DecodeSubSectors(this);
                                break;
                            case LumpType.NodeList:
                                // The node array, the subsector array and the segment array are
                                // decoded separately; their cross-references are plain indices, so
                                // callers must take them from the same level's lumps.
                                _DecodedData = DecodeNodes(this);
                                break;
                            case LumpType.Things:
                                _DecodedData = DecodeThings(this);
                                break;
                        }
                    return _DecodedData;
                }
            }

            /// <summary>
            /// Indicates the folder/namespace this lump lives in
            /// </summary>
            public readonly string Folder;

            /// <summary>
            /// Desceribes the parent WAD this lump is in
            /// </summary>
            public readonly Wad Parent;

            /// <summary>
            /// Creates a new Lump object. It calculates the lump's type
            /// and sets all parameters to this object.
            /// </summary>
            /// <param name="Parent"></param>
            /// <param name="Name"></param>
            /// <param name="Folder"></param>
            /// <param name="Data"></param>
            public Lump(Wad Parent, string Name, string Folder, byte[] Data)
            {
                // Parent is kept so decoders can reach the palette, lump index and textures; Size
                // is taken from the bytes actually read, which can be fewer than the directory
                // size if the file ended early.
                this.Parent = Parent;
                this.Name = Name;
                this.Folder = Folder;
                this.Data = Data;
                this.Size = Data.Length;
                // Type is computed last because IndentifyLumpType reads Size, Folder, Name and
                // Data, all of which must already be set.
                this.Type = IndentifyLumpType();
            }

            /// <summary>
            /// The order of tests decides the result: a zero-size lump is always Marker whatever
            /// its name, then any lump whose folder starts with 'F' is Flat, then exact names, then
            /// name prefixes, and finally a header check that labels whatever is left as Graphic or
            /// Unknown.
            /// </summary>
            private LumpType IndentifyLumpType()
            {
                if (Size == 0)
                    return LumpType.Marker;
                // Folder holds the name of the most recent zero-size lump before this one. Any
                // non-empty lump after a marker whose name begins with 'F' is therefore a flat,
                // and this stays true for every following lump until another zero-size lump
                // changes the folder. An empty folder (lumps before the first marker) skips the
                // test.
                if (Folder.Length > 0)
                    if (Folder[0] == 'F')
                        return LumpType.Flat;

                // Exact names come before prefix tests, so a lump called exactly "DEMO" or
                // "DSxxxx" could not be caught here; two older names, POINTS and LINES, map to the
                // same types as VERTEXES and LINEDEFS, and DOOMERR shares DosExit with ENDOOM.
                switch (Name)
                {
                    case "PLAYPAL":
                        return LumpType.Palette;
                    case "COLORMAP":
                        return LumpType.ColourMap;
                    case "ENDOOM":
                        return LumpType.DosExit;
                    case "PNAMES":
                        return LumpType.PatchIndex;
                    case "GENMIDI":
                        return LumpType.MidiMap;
                    case "THINGS":
                        return LumpType.Things;
                    case "LINEDEFS":
                        return LumpType.LineDefinitions;
                    case "SIDEDEFS":
                        return LumpType.SideDefinitions;
                    case "VERTEXES":
                        return LumpType.VertexList;
                    case "SEGS":
                        return LumpType.SegmentList;
                    case "SSECTORS":
                        return LumpType.SubsectorList;
                    case "NODES":
                        return LumpType.NodeList;
                    case "SECTORS":
                        return LumpType.SectorList;
                    case "REJECT":
                        return LumpType.RejectLump;
                    case "BLOCKMAP":
                        return LumpType.Blockmap;
                    case "DOOMERR":
                        return LumpType.DosExit;
                    case "POINTS":
                        return LumpType.VertexList;
                    case "LINES":
                        return LumpType.LineDefinitions;
                }

                // Prefix tests are checked in this order; none of the prefixes is a prefix of
                // another, so their order does not change the outcome, but they must come after
                // the exact-name switch because names such as "DEMO1" and "DSPISTOL"-style names
                // would otherwise need special handling.
                if (Name.StartsWith("D_"))
                    return LumpType.Song;
                if (Name.StartsWith("DEMO"))
                    return LumpType.Demo;
                if (Name.StartsWith("DP"))
                    return LumpType.PcSpeakerSound;
                if (Name.StartsWith("DS"))
                    return LumpType.Wav;
                if (Name.StartsWith("TEXTURE"))
                    return LumpType.Texture;
                if (Name.StartsWith("DMXGUS"))
                    return LumpType.GusMap;

                // A graphic header is eight bytes (width, height and two offsets), so anything
                // shorter cannot be treated as one.
                if (Data.Length < 8)
                    return LumpType.Unknown;

                // Little-endian 16-bit read: bytes 0x40, 0x01 give 64 + 256 = 320.
                int Width = Data[0] + (Data[1] * 256);
                int Height = Data[2] + (Data[3] * 256);

                // Both dimensions must be at most 1024; the check is only on size, so any other
                // unnamed lump of at least eight bytes whose first two words pass is labelled
                // Graphic, including one with a width or height of 0.
                if (Width > 1024 || Height > 1024) return LumpType.Unknown;

                return LumpType.Graphic;
            }
        }
        #endregion

        #region Palette
        /// <summary>
        /// Describes a DOOM colour palette, with 256 possible colours. 
        /// </summary>
        public class Palette
        {
            /// <summary>
            /// The 256-colour Doom Colour Palette
            /// </summary>
            public System.Drawing.Color[] Colours;

            /// <summary>
            /// The array starts with 256 default Color values; DecodePalette overwrites every
            /// entry, so a Palette read before that holds no real colours.
            /// </summary>
            public Palette()
            {
                Colours = new Color[256];
            }
        }
        #endregion

        #region Sidedefs
        /// <summary>
        /// A Side (or SideDef) describes offsets and textures for a single side
        /// of a linedef.
        /// </summary>
        /// <remarks>
        /// A linedef normally has a single side unless converted to a two-sided linedef,
        /// which allows it to act as a window, an adjustoable gate, or other mechanical
        /// part. In two-sided mode, the sidedef defines, surprisingly, which sector it
        /// is a part of. The linedef doesn't store this information. In single-sided 
        /// mode, the side defines which sector it's ON, obviously.
        /// </remarks>
        public class Side
        {
            /// <summary>
            /// A unique ID to describe this sidedef. Only used internally.
            /// </summary>
            public readonly int ID;

            /// <summary>
            /// X texture offset - where to start drawing
            /// </summary>
            public readonly int X;

            /// <summary>
            /// Y texture offest - where to start drawing
            /// </summary>
            public readonly int Y;

            /// <summary>
            /// Name of the upper (top-most area) texture
            /// </summary>
            public readonly WallTexture UpperTexture;

            /// <summary>
            /// Name of the lower (bottom-most area) texture
            /// </summary>
            public readonly WallTexture LowerTexture;

            /// <summary>
            /// Name of the middle (center area) texture
            /// </summary>
            public readonly WallTexture MiddleTexture;

            /// <summary>
            /// This sidedef faces what sector?
            /// </summary>
            public readonly int Sector;

            /// <summary>
            /// Creates a new SideDef from raw lump data.
            /// </summary>
            /// <param name="X"></param>
            /// <param name="Y"></param>
            /// <param name="UpperTexture"></param>
            /// <param name="LowerTexture"></param>
            /// <param name="MiddleTexture"></param>
            /// <param name="Sector"></param>
            public Side(int ID, int X, int Y, WallTexture UpperTexture, WallTexture LowerTexture, WallTexture MiddleTexture, int Sector)
            {
                // ID is the record's position in SIDEDEFS (byte offset divided by 30), the number
                // linedefs store in RightSide and LeftSide. Each texture is a resolved
                // WallTexture, or null when the name was "-" or was not found in Parent.Textures.
                this.ID = ID;
                this.X = X;
                this.Y = Y;
                this.UpperTexture = UpperTexture;
                this.LowerTexture = LowerTexture;
                this.MiddleTexture = MiddleTexture;
                this.Sector = Sector;
            }
        }
        #endregion

        #region Wall Textures
        /// <summary>
        /// A wall texture defined in a TEXTURE lump: its size and a list of patches, composed into
        /// a single Bitmap on first access through Texture.
        /// </summary>
        public class WallTexture
        {
            /// <summary>
            /// A unique ID to describe this texture. Only used internally.
            /// </summary>
            public readonly int ID;

            /// <summary>
            /// Contains the name of this texture
            /// </summary>
            public readonly string Name;

            /// <summary>
            /// The width in pixels of this texture
            /// </summary>
            public readonly int Width;

            /// <summary>
            /// The height in pixels of this texture
            /// </summary>
            public readonly int Height;

            /// <summary>
            /// Indicates which patches to print to make up this image
            /// </summary>
            private readonly PatchDescriptor[] Patches;

            /// <summary>
            /// Null until Texture is first read; after that it holds the composed image for the
            /// life of the object.
            /// </summary>
            Bitmap _Texture = null;
            /// <summary>
            /// Retrieves a dynamically assempled texture from patches
            /// </summary>
            /// <remarks>
            /// This uses LOTS of memory, as it shouldn't be release until end of use and all the
            /// patches used to make it are also loaded while this image is required.
            /// </remarks>
            public Bitmap Texture
            {
                get
                {
                    // Built once; every later read returns the same Bitmap instance, so callers
                    // must not dispose it while others may still use it.
                    if (_Texture != null) return _Texture;
                    // The two-argument Bitmap constructor gives a 32-bit ARGB image that starts
                    // fully transparent, so any part of the texture no patch covers stays
                    // transparent.
                    Bitmap Texture = new Bitmap(Width, Height);
                    Graphics T = System.Drawing.Graphics.FromImage(Texture);

                    // Patches are drawn in definition order, so where two overlap the later one
                    // paints over the earlier one.
                    foreach (var Item in Patches)
                    {
                        // Two-step lookup: the descriptor's PatchIndex is a position in PNAMES,
                        // PatchIndices turns that into a lump number, and the lump's DecodedData
                        // is decoded through DecodeGraphic. The referenced lump must have been
                        // typed Graphic; otherwise DecodedData is null or not a Graphic and this
                        // line throws. Patches missing from the WAD were mapped to lump 0 by
                        // DecodePatchIndices.
                        Graphic G = (Graphic)Parent.Lumps[Parent.PatchIndices[Item.PatchIndex]].DecodedData;
                        // The patch is placed at its descriptor position; negative or large
                        // positions leave part of the patch outside the canvas, and that part is
                        // clipped. The patch's own Origin is not used here.
                        T.DrawImage(G.Image, Item.Position);
                    }
                    // The Graphics object is released before the bitmap is cached; the bitmap
                    // itself stays alive in _Texture.
                    T.Dispose();

                    _Texture = Texture;
                    return _Texture;
                }
            }

            /// <summary>
            /// Needed for the patch lookups above; the texture keeps its Wad alive as long as the
            /// texture is referenced.
            /// </summary>
            private readonly Wad Parent;

            /// <summary>
            /// Creates a new WallTexture
            /// </summary>
            /// <param name="Name"></param>
            /// <param name="Height"></param>
            /// <param name="Width"></param>
            /// <param name="Patches"></param>
            public WallTexture(Wad Parent, int ID, string Name, int Width, int Height, PatchDescriptor[] Patches)
            {
                // ID comes from the Wad's running counter, so it is unique across all TEXTURE
                // lumps of one Wad and follows load order.
                this.Parent = Parent;
                this.ID = ID;
                this.Name = Name;
                this.Width = Width;
                this.Height = Height;
                this.Patches = Patches;
            }
        }

        /// <summary>
        /// This small item contains a descriptor for
        /// printing a patch to a texture. Stored in
        /// each WallTexture for reuilding the bitmap
        /// from individual patches.
        /// </summary>
        public class PatchDescriptor
        {
            /// <summary>
            /// The x and y positions to put this particular patch
            /// </summary>
            public readonly Point Position;

            /// <summary>
            /// Indicates which patch number from patch index to use
            /// </summary>
            public readonly int PatchIndex;

            /// <summary>
            /// Creates a new patch descriptor.
            /// </summary>
            /// <param name="Position"></param>
            /// <param name="PatchIndex"></param>
            public PatchDescriptor(Point Position, int PatchIndex)
            {
                // Position is already sign-corrected by DecodeTextures, and PatchIndex is a raw
                // PNAMES position that WallTexture.Texture resolves through PatchIndices.
                this.Position = Position;
                this.PatchIndex = PatchIndex;
            }
        }
        #endregion

        #region Sectors
        /// <summary>
        /// Sectors are the individual areas of the level.
        /// </summary>
        /// <remarks>
        /// A sector groups a lot of different things together, from common textures,
        /// light levels, movement speed and behaviour .
        /// </remarks>
        public class Sector
        {
            /// <summary>
            /// Defines the types of sector behaviour there are.
            /// </summary>
            /// <remarks>
            /// Each of these sectors behaves differently and has various
            /// speeds indenpendant from other sectors using those.
            /// </remarks>
            public enum SectorType
            {
                /// <summary>
                /// Just ordinary sectors
                /// </summary>
                Normal = 0,

                /// <summary>
                /// The sector blinks randomly, unsynchronized with other sectors
                /// </summary>
                LightRandomOff = 1,

                /// <summary>
                /// The sector blinks slower than Damage5 and Damage10 and is synchronized
                /// to other sectors of the same type.
                /// </summary>
                LightBlinkHalfSecond = 2,

                /// <summary>
                /// The sector blinks at about one second and is synchronized to other
                /// sectors of the same type.
                /// </summary>
                LightBlinkWholeSecond = 3,

                /// <summary>
                /// The sector will blink about every second and cause damage at about
                /// twice per second. Both the blinking and the damage are
                /// synchronized with other sectors of the same type.
                /// </summary>
                LightBlinkAndDamage20 = 4,

                /// <summary>
                /// Members are declared out of numeric order; DecodeSectors casts the raw lump
                /// value, so only each member's number matters, e.g. a stored 6 becomes
                /// CrushingCeiling and a stored 5 becomes Damage10.
                /// </summary>
                CrushingCeiling = 6,

                /// <summary>
                /// The sector negatively affects the player when standing on the floor,
                /// using about 10 percent of health per second. Damage is stopped if the
                /// player is wearing protection.
                /// </summary>
                Damage10 = 5,

                /// <summary>
                /// The sector negatively affects the player when standing on the floor,
                /// using about 5 percent of health per second. Damage is stopped if the
                /// player is wearing protection.
                /// </summary>
                Damage5 = 7,

                /// <summary>
                /// The lighting in the sector will oscillate and is synchronized with
                /// other sectors with the same type.
                /// </summary>
                LightOscillates = 8,

                /// <summary>
                /// Shows up as a common sector on the automap but is counted in a Doom's
                /// engines end-of-level statistics as a secret sector. Player credit.
                /// </summary>
                Secret = 9,

                /// <summary>
                /// Used on some sector types which cause quickly closing doors.
                /// Implemented in linedef 26 (closing speed), 27 and 28
                /// </summary>
                DoorClose = 10,

                /// <summary>
                /// Used for finishing the exit area of the level, such as the red switch
                /// on the last room of the first level of DOOM (E1m9).
                /// </summary>
                End = 11,

                /// <summary>
                /// The lighting will blink - slower than sector types 12 and 17,	and
                /// synchronized with other sectors of the same type.
                /// </summary>
                LightBlinkHalfSecondSynchronized = 13,

                /// <summary>
                /// The lighting will blink - faster than Light blink synchronized by 0.5
                /// seconds, and synchronized with other sectors of the same type.
                /// </summary>
                LightBlinkWholeSecondSynchronized = 12,

                /// <summary>
                /// Used on some sector types, which cause doors to start open
                /// instead of closed, or start moving upwards instead of downwards.
                /// Implemented in linedef 106 and 175.
                /// </summary>
                DoorOpen = 14,

                /// <summary>
                /// The sector negatively affects the player when standing on the
                /// floor, using about 20 percent of health per second. Damage is
                /// stopped if the player is wearing protection.
                /// </summary>
                Damage20 = 16,

                /// <summary>
                /// This sector type will cause flickering lights as if you were under
                /// a cheap fluorescent light. The blinking is unsynchronized with other
                /// sectors, and doesn't blink too often (slower than spectre and faster
                /// than 05).
                /// </summary>
                LightFlicker = 17,
                /// <summary>
                /// A stored value of 15 casts to AmmoCreator; values not listed in this enum still
                /// cast without error and simply have no named member.
                /// </summary>
                AmmoCreator = 15,
            }

            /// <summary>
            /// A unique ID to describe this sector. Only used internally.
            /// </summary>
            public readonly int ID;

            /// <summary>
            /// Defines the height of the ground
            /// </summary>
            public readonly int FloorHeight;

            /// <summary>
            /// Defines the height of the ceiling/sky
            /// </summary>
            public readonly int CeilingHeight;

            /// <summary>
            /// Defines the base floor graphic. This lump has no index in the direcotry.
            /// </summary>
            public readonly Lump FloorTexture;

            /// <summary>
            /// Defines the base ceiling/sky graphic. This lump has no index in the direcotry.
            /// </summary>
            public readonly Lump CeilingTexture;

            /// <summary>
            /// A number between 0 (darkest) and 255 (brightest) describing the
            /// tint of this sector.
            /// </summary>
            public readonly int LightLevel;

            /// <summary>
            /// Defines the behaviour of a sector - ranging from stationary
            /// to pulsing to attack mode.
            /// </summary>
            public readonly SectorType Type;

            /// <summary>
            /// Defines the reference number to other linedefs. Usually 0 for
            /// static sectors. Moving sectors will look up other walls with this number
            /// to control how fast it should move, etc. 
            /// </summary>
            public readonly int Tag;

            #region Helper calculations
            /// <summary>
            /// Indicates whether this sector's ceilling appearance is just the sky
            /// </summary>
            public readonly bool SkyCeiling;

            /// <summary>
            /// Indicates whether this sector's floor appearance is just the sky
            /// </summary>
            public readonly bool SkyFloor;

            /// <summary>
            /// Name of the ceiling flat; "F_SKY1" when the ceiling is the sky.
            /// </summary>
            public readonly string CeilingTextureName;

            /// <summary>
            /// Name of the floor flat
            /// </summary>
            public readonly string FloorTextureName;
            #endregion

            /// <summary>
            /// Creates a new sector object from the given lump data.
            /// </summary>
            /// <param name="FloorHeight"></param>
            /// <param name="CeilingHeight"></param>
            /// <param name="FloorTexture"></param>
            /// <param name="CeilingTexture"></param>
            /// <param name="LightLevel"></param>
            /// <param name="Type"></param>
            /// <param name="Tag"></param>
            public Sector(int ID, int FloorHeight, int CeilingHeight, Lump FloorTexture, Lump CeilingTexture, int LightLevel,
                SectorType Type, int Tag, bool SkyCeiling, bool SkyFloor, string CeilingTextureName, string FloorTextureName)
            {
                // ID is the record's position in SECTORS (byte offset divided by 26), the value
                // sidedefs store in Side.Sector. FloorTexture and CeilingTexture are the lumps
                // DecodeSectors found through LumpIndex.
                this.ID = ID;
                this.FloorHeight = FloorHeight;
                this.CeilingHeight = CeilingHeight;
                this.FloorTexture = FloorTexture;
                this.CeilingTexture = CeilingTexture;
                this.LightLevel = LightLevel;
                this.Type = Type;
                this.Tag = Tag;
                this.SkyCeiling = SkyCeiling;
                this.SkyFloor = SkyFloor;
                this.CeilingTextureName = CeilingTextureName;
                this.FloorTextureName = FloorTextureName;
            }

            /// <summary>
            /// Setup the contained linedefs for this sector (using the sides data)
            /// </summary>
            /// <param name="AllLineDefs"></param>
            /// <param name="AllSideDefs"></param>
            public void IndexLineDefs(Line[] AllLineDefs, Side[] AllSideDefs, Segment[] AllSegments)
            {
                // Finds every sidedef that faces this sector, then every line using that sidedef,
                // and writes this sector's ID into the matching side field of the shared Line
                // object. Calling this for every sector is what fills LeftSector and RightSector
                // on all lines. The work is sides times lines, and ContainedLineDefs is rebuilt
                // from scratch on each call.
                ContainedLineDefs = new List<Line>();

                foreach (var Side in AllSideDefs)
                    if (Side.Sector == ID)
                        foreach (Line Line in AllLineDefs)
                            if (Line.RightSide == Side.ID || Line.LeftSide == Side.ID)
                            {
                                // Two separate tests rather than an else: if a line's right and
                                // left side number are the same sidedef, both of its sector fields
                                // get this sector.
                                if (Line.RightSide == Side.ID)
                                    Line.RightSector = ID;
                                if (Line.LeftSide == Side.ID)
                                    Line.LeftSector = ID;
                                // Contains compares Line references; the check stops a line from
                                // being listed twice when both of its sidedefs face this sector,
                                // as with a two-sided line inside one sector.
                                if (!ContainedLineDefs.Contains(Line)) ContainedLineDefs.Add(Line);
                            }

                // Index segments
                ContainedSegments = new List<Segment>();
                // The segment pass depends on the line pass above having written this sector's ID
                // into the lines just found. Segment.Line must be a valid index into AllLineDefs;
                // a segment from another map's lump would index the wrong line or throw.
                foreach (var Segment in AllSegments)
                    if (ContainedLineDefs.Contains(AllLineDefs[Segment.Line]))
                    {
                        // Example: a line with RightSector 3 and LeftSector 7. For sector 7, a
                        // segment with OppositeDirectionToLine true is kept because LeftSector
                        // equals 7, while a segment running the same way as the line is dropped
                        // because its RightSector is 3.
                        var Lin = AllLineDefs[Segment.Line];
                        // A segment that runs against its line lies on the line's left side.
                        if ((Segment.OppositeDirectionToLine ? Lin.LeftSector : Lin.RightSector) == ID)
                            ContainedSegments.Add(Segment);
                    }
            }

            /// <summary>
            /// Gets a list of all sectors connected to this sector (via all linedefs it's
            /// made from)
            /// </summary>
            public List<Sector> AdjacentSectors;

            /// <summary>
            /// Null until IndexLineDefs runs; afterwards it lists, in segment-array order, every
            /// segment whose facing side lies in this sector.
            /// </summary>
            public List<Segment> ContainedSegments;

            /// <summary>
            /// Gets a list of all linedefs with this sector on its right or left side
            /// </summary>
            public List<Line> ContainedLineDefs;
        }
        #endregion
        #endregion

        /// <summary>
        /// Contains animated textures, such as the nukage slime and flowing blood.
        /// </summary>
        public AnimatedTexture[] AnimatedTextures;

        /// <summary>
        /// Contains animated textures for flats
        /// </summary>
        public AnimatedFlat[] AnimatedFlats;

        /// <summary>
        /// Indicates the name of all texture objects loaded for easy indexing
        /// </summary>
        List<string> TextureNames = new List<string>();

        /// <summary>
        /// Contains an index of lump numbers and lump names
        /// </summary>
        public readonly Hashtable LumpIndex;

        /// <summary>
        /// Total number of lumps
        /// </summary>
        public readonly int LumpCount;

        /// <summary>
        /// Contains the list of all lumps inside the currently loaded WAD,
        /// in numerical order.
        /// </summary>
        public readonly List<Lump> Lumps;

        /// <summary>
        /// Contains a point to the WAD's directory in memory
        /// </summary>
        private readonly int DirectoryOffset;

        /// <summary>
        /// Contains a list of Palettes used in the game.
        /// </summary>
        public Palette[] Palettes;

        /// <summary>
        /// Contains list of textures, in a hash of: Name => BitmapAsset
        /// </summary>
        public Hashtable Textures;

        /// <summary>
        /// Running counter shared by all TEXTURE lumps, incremented once per definition in
        /// DecodeTextures, so each WallTexture of this Wad gets a distinct ID.
        /// </summary>
        int IndividualTextureId = 0;

        /// <summary>
        /// Contians a list of all patch indices from Textures to Lumps, compressing numeric file names into
        /// patch numbers, making indexing more logical and faster.
        /// </summary>
        private int[] PatchIndices;

        /// <summary>
        /// For a given line, parses the binary LINEDEFS lump into visual information
        /// </summary>
        /// <param name="Lump"></param>
        /// <returns></returns>
        public static Line[] DecodeLine(Lump LineDef)
        {
            /*
            Linedefs: 14 bytes

            Start
            Vertex Name 	Datatype	Byte kind 	Example 	Explanation
            0x00 	start vertex 	unsigned int16 	little endian 	0x007C 	The vertice number this line begins at
            0x02 	end vertex 	unsigned int16 	little endian 	0x007D 	The vertice number this line ends at
            0x04 	flags 	unsigned int16 	little endian 	0x0004 	Flags specifying further logic and details
            0x06 	line type 	unsigned int16 	little endian 	0x0000 	The type of this line's behaviour
            0x08 	sector tag 	unsigned int16 	little endian 	0x0000 	Tag number controlling a sector's behaviour against another

            0x0A R -side sidedef 	unsigned int16 	little endian 	0001 	Indicates the sidedef index of its right side
            0x0C L -side sidedef 	unsigned int16 	little endian 	FFFF (-1) 	If this is 2 sided line, indicates the sidedef index of its left side
            End
             */
            Line[] Lines = new Line[LineDef.Size / 14];

            for (int Offset = 0; Offset < LineDef.Size; Offset += 14)
                Lines[Offset / 14] = new Line
                    (Offset / 14, LineDef.Data[Offset + 0x0] + (LineDef.Data[Offset + 0x1] * 0x100),
                    LineDef.Data[Offset + 0x2] + (LineDef.Data[Offset + 0x3] * 0x100),
                    (Wad.Line.LineFlags)(LineDef.Data[Offset + 0x4] + (LineDef.Data[Offset + 0x5] * 0x100)),
                    LineDef.Data[Offset + 0x6] + (LineDef.Data[Offset + 0x7] * 0x100),
                    LineDef.Data[Offset + 0x8] + (LineDef.Data[Offset + 0x9] * 0x100),
                    FixSignedShort(LineDef.Data[Offset + 0xA] + (LineDef.Data[Offset + 0xB] * 0x100)),
                    FixSignedShort(LineDef.Data[Offset + 0xC] + (LineDef.Data[Offset + 0xD] * 0x100)));

            // The returned array is what Lump.DecodedData caches for a LINEDEFS lump, and its
            // indices are the numbers segments store in Segment.Line.
            return Lines;
        }

        /// <summary>
        /// Reads the segf lump and decodes into a workable format
        /// </summary>
        /// <param name="Lump"></param>
        /// <returns></returns>
        public static Segment[] DecodeSegments(Lump SegFile)
        {
            /*
                Start
                Seg: 12 bytes
                Vertex Name 	Datatype	Byte kind 	Example 			Explanation
                0x00 	start vertex 	unsigned int16 	little endian 	0x0000 	Index into the vertexes, specifying where the segment begins.
                0x02 	end vertex 		unsigned int16 	little endian 	0x0001 	Index into the vertexes, specifying where the segment ends.
                0x04 	angle 			int16 			little endian 	0x4380 	Specifies which side it faces (to provide correct lighting), the correct texture to use, etc.
                0x06 	linedef 		unsigned int16 	little endian 	0x0001 	The linedef which is the base for this segment.
                0x08 	direction 		unsigned int16 	little endian 	0x0000 	Indicates whether it’s on the right side of the line or the left side of the line.
                0x0A 	offset 			int16 			little endian 	0x0000 	Specifies the distance along the linedef to the start of this segment. Used for texture alignment.
                End
             */
            Segment[] Segments = new Segment[SegFile.Size / 12];

            // One Segment per 12-byte record, at slot Offset / 12. Only the angle goes through
            // FixSignedShort; the direction word becomes a bool that is true for any nonzero
            // value, so 1 gives true and 0 gives false.
            for (int Offset = 0; Offset < SegFile.Size; Offset += 12)
                Segments[Offset / 12] = new Segment
                    (SegFile.Data[Offset + 0x00] + (SegFile.Data[Offset + 0x01] * 0x100),
                    SegFile.Data[Offset + 0x02] + (SegFile.Data[Offset + 0x03] * 0x100),
                    FixSignedShort(SegFile.Data[Offset + 0x04] + (SegFile.Data[Offset + 0x05] * 0x100)),
                    SegFile.Data[Offset + 0x06] + (SegFile.Data[Offset + 0x07] * 0x100),
                    SegFile.Data[Offset + 0x08] + (SegFile.Data[Offset + 0x09] * 0x100) != 0,
                    SegFile.Data[Offset + 0x0A] + (SegFile.Data[Offset + 0x0B] * 0x100));

            // Returned in lump order, so a subsector's SegIndex and SegCount address this array
            // directly.
            return Segments;
        }

        /// <summary>
        /// Decodes a binary NODES lump into a workable format
        /// </summary>
        /// <param name="NodesFile"></param>
        /// <returns></returns>
        public static BspNode[] DecodeNodes(Lump NodesFile)
        {
            /*
            Nodes: 28 bytes
            Start
            Vertex Name 	Datatype	Byte kind 	Example 			Explanation
            0x00 	partition line x-coord 	int16 			little endian 	0x0040 	X coordinate of partition line's starting position
            0x02 	partition line y-coord 	int16 			little endian 	0x0060 	Y coordinate of partition line's starting position
            0x04 	change in x for partition line 	int16 	little endian 	FEF0 	Change in X for partition line's ending position
            0x06 	change in y for partition line 	int16 	little endian 	0220 	Change in Y for partition line's ending position
            0x08 	Y-value of upper, right corner of right bounding box 	int16 	little endian 	0060 	– any points (thing, vertex, whatever) that are inside this box will take the right-hand branch down the BSP tree
            0x0A 	Y-value of lower, left corner of right bounding box 	int16 	little endian 	0000 
            0x0C 	X-value of lower, left corner of right bounding box 	int16 	little endian 	00B0 
            0x0E 	X-value of upper, right corner of right bounding box 	int16 	little endian 	0080 
            0x10 	Y-value of upper, right corner of left bounding box 	int16 	little endian 	00F0 	any points inside this box will go down the left
            0x12 	Y-value of lower, left corner of left bounding box 	int16 	little endian 	FFC0 (-64)
            0x14 	X-value of lower, left corner of left bounding box 	int16 	little endian 	0040 
            0x16 	X-value of upper, right corner of left bounding box 	int16 	little endian 	0080 
            0x18 	Index of right child 	unsigned int16 	little endian 	0000 	if high bit (0x8000) is set, then remaining bits are interpreted as an ssect number
            0x1A 	Index of left child 	unsigned int16 	little endian 	0036 	if high bit (0x8000) is set, then remaining bits are interpreted as an ssect number
            End
             */
            BspNode[] Nodes = new BspNode[NodesFile.Size / 28];

            // One BspNode per 28-byte record, at slot Offset / 28.
            for (int Offset = 0; Offset < NodesFile.Size; Offset += 28) {
                // The partition start is a signed position: bytes 0xC0, 0xFF read as 65472 and
                // become -64.
                Point Start = new Point
                    (FixSignedShort(NodesFile.Data[Offset + 0x00] + (NodesFile.Data[Offset + 0x01] * 0x100)),
                    FixSignedShort(NodesFile.Data[Offset + 0x02] + (NodesFile.Data[Offset + 0x03] * 0x100)));
                // End is Start plus the signed deltas. Example from the table: start (64, 96) with
                // deltas 0xFEF0 and 0x0220, i.e. -272 and 544, gives End (-208, 640).
                Point End = new Point
                    (Start.X + FixSignedShort(NodesFile.Data[Offset + 0x04] + (NodesFile.Data[Offset + 0x05] * 0x100)),
                    Start.Y + FixSignedShort(NodesFile.Data[Offset + 0x06] + (NodesFile.Data[Offset + 0x07] * 0x100)));
                // The child words are left unsigned on purpose: BspNode tests their high bit,
                // which FixSignedShort would have turned into a negative number.
                int Right = NodesFile.Data[Offset + 0x18] + (NodesFile.Data[Offset + 0x19] * 0x100);
                int Left = NodesFile.Data[Offset + 0x1A] + (NodesFile.Data[Offset + 0x1B] * 0x100);
                // Each box is its top, bottom, left and right edge.
                int[] Box = new int[8];
                // Eight signed words from 0x08 onward: Box[0] to Box[3] are the right box's top,
                // bottom, left and right, and Box[4] to Box[7] are the same four for the left box.
                for (int i = 0; i < 8; i++)
                    Box[i] = FixSignedShort(NodesFile.Data[Offset + 0x08 + (i * 2)] + (NodesFile.Data[Offset + 0x09 + (i * 2)] * 0x100));

                // Rectangle.FromLTRB takes left, top, right, bottom. The lump's upper y goes in as
                // the rectangle's bottom and its lower y as the top, so Height comes out positive.
                // Example: top 96, bottom 0, left 64, right 128 give a rectangle at (64, 0) that
                // is 64 wide and 96 high.
                Nodes[Offset / 28] = new BspNode(Offset / 28, Start, End, Right, Left,
                    Rectangle.FromLTRB(Box[2], Box[1], Box[3], Box[0]), Rectangle.FromLTRB(Box[6], Box[5], Box[7], Box[4]));
            }

            return Nodes;
        }

        /// <summary>
        /// Decodes a specified graphic out of binary lump data
        /// </summary>
        /// <param name="Lump"></param>
        /// <returns></returns>
        public unsafe static Graphic DecodeGraphic(Lump GraphicFile)
        {
            /*
             Doom graphics are stored column by column. The header holds the width, height
             and the x and y offsets (16 bits each), followed by one offset per column that
             points at the column's posts. Each post is a top delta byte, a pixel count byte,
             an unused byte, the palette indices of the pixels and another unused byte.
             A top delta of 0xFF ends the column.
             */

            int Width = GraphicFile.Data[0] + (GraphicFile.Data[1] * 0x100);
            // Width and height are unsigned 16-bit values; they size both the bitmap and the
            // column loop, and the column offset table has one entry per column.
            int Height = GraphicFile.Data[2] + (GraphicFile.Data[3] * 0x100);
            // The two header offsets are signed, so a stored 0xFFF8 becomes -8 in Origin.
            var Origin = new Point(FixSignedShort(GraphicFile.Data[4] + (GraphicFile.Data[5] * 0x100)),
                 FixSignedShort(GraphicFile.Data[6] + (GraphicFile.Data[7] * 0x100)));

            // The bitmap starts fully transparent, so pixels between posts, which the decoder
            // never writes, stay transparent.
            Bitmap Image = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);

            // False on the first pass: column offsets are read as four bytes each and one padding
            // byte is skipped before and after each post's pixels. True on the retry pass: offsets
            // are two bytes each and no padding bytes are skipped.
            var Compression = false;
            // Starts true only to enter the loop. Each pass resets it to false; it becomes true
            // again when any read falls outside the lump or a pixel would land outside the bitmap,
            // and that is the signal to retry.
            var RepeatLoopEnd = true;

            // At most two passes. If the first pass succeeds, Compression is set but the loop ends
            // because RepeatLoopEnd is false. If it fails, the second pass runs with Compression
            // true, and a second failure leaves through the break below. Both passes draw on the
            // same bitmap, so pixels from a failed first pass stay wherever the second pass does
            // not overwrite them.
            while (RepeatLoopEnd)
            {
                // Start at a zero coordinate and work through the entire graphic - lock pixels in a fixed state
                var Data = Image.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

                RepeatLoopEnd = false;

                /*
                 * Pointers - for working with memory and optimising in C#
                 */
                int* PtrBitmap = (int*)Data.Scan0.ToPointer();
                // The base pointer never moves; PtrCurrentPixel is recomputed from it at the start
                // of each post and each column.
                int* PtrCurrentPixel = PtrBitmap;
                int* PtrBoundLow = PtrCurrentPixel;
                // Upper bound in ints: Stride * Height bytes divided by four. For a 32-bit image
                // Stride is Width * 4, so an 8 by 4 graphic gives 32 * 4 = 128 bytes, i.e. 32
                // pixels past the start.
                int* PtrBoundHigh = PtrCurrentPixel + ((Data.Stride * Data.Height) >> 2);

                // The bitmap column that posts are drawn into; it advances only when a column's
                // 0xFF terminator is read, so it stays in step with Column only while every column
                // ends properly.
                int CanvasColumn = 0;

                for (int Column = 0; Column < Width; Column++)
                {
                    int Offset;
                    // Column offsets are four bytes each, or two bytes each on the retry pass
                    if (Compression)
                    {
                        // Two-byte little-endian entries at 8 + 2 * Column: column 3 reads bytes
                        // 14 and 15.
                        Offset = GraphicFile.Data[8 + (Column * 2)] + (GraphicFile.Data[8 + (Column * 2) + 1] * 0x100);
                    }
                    else
                    {
                        // Four-byte little-endian entries at 8 + 4 * Column: column 3 reads bytes
                        // 20 to 23.
                        Offset = GraphicFile.Data[8 + (Column * 4)] + (GraphicFile.Data[8 + (Column * 4) + 1] * 0x100)
                            + (GraphicFile.Data[8 + (Column * 4) + 2] * 0x10000) + (GraphicFile.Data[8 + (Column * 4) + 3] * 0x1000000);
                    }

                    int TopDelta, RunCount;

                    // Reads one post after another from the current column until the 0xFF
                    // terminator breaks out or a failure sets RepeatLoopEnd, which also stops this
                    // loop.
                    do
                    {
                        // An offset outside the lump marks the pass as failed instead of reading
                        // past the data.
                        if (Offset < 0 || Offset >= GraphicFile.Data.Length) { RepeatLoopEnd = true; break; }

                        TopDelta = GraphicFile.Data[Offset++];

                        // End of the column: move to the next bitmap column and reset the pointer
                        // to the top of that column, then go on to the next column offset.
                        if (TopDelta == 0xFF) { CanvasColumn++; PtrCurrentPixel = PtrBitmap + CanvasColumn; break; }

                        // The post starts TopDelta rows down in the current column; the row step
                        // is Width ints, which equals Stride / 4 for this 32-bit format. Example:
                        // TopDelta 5, Width 64 and column 3 give an index of 5 * 64 + 3 = 323.
                        PtrCurrentPixel = (PtrBitmap + (TopDelta * Width)) + CanvasColumn;
                        if (Offset > GraphicFile.Data.Length || Offset < 0) break;
                        // RunCount is the number of pixels in the post; on the first pass the
                        // following padding byte is skipped before the pixel data.
                        RunCount = GraphicFile.Data[Offset++];
                        if (!Compression) Offset++;


                        // Each pixel byte is a palette index. The pixel is written only while the
                        // pointer lies inside the bitmap; a pixel that would fall outside marks
                        // the pass as failed.
                        for (int i = 0; i < RunCount;i++ )
                        {
                            // Only print to image output if we're not clipping an edge.
                            if (Offset > GraphicFile.Data.Length || Offset < 0) break;
                            // Decode RGB colour
                            if (PtrCurrentPixel >= PtrBoundLow && PtrCurrentPixel < PtrBoundHigh)
                            {
                                // Always the first palette, whatever lump is being decoded; the
                                // index byte is consumed here, so Offset ends just after the
                                // post's pixels.
                                int Value = GraphicFile.Parent.Palettes[0].Colours[GraphicFile.Data[Offset++]].ToArgb();
                                *PtrCurrentPixel = Value;
                                // Moves one row down in the same column for the next pixel of the
                                // post.
                                PtrCurrentPixel += Width;
                            }
                            else { RepeatLoopEnd = true; break; }
                        }
                        // Unused byte.
                        if (!Compression) Offset++;

                    } // End of column processing (0xFF)
                    while (!RepeatLoopEnd);
                }

                // Close image output
                Image.UnlockBits(Data);

                // Give up if the retry with two-byte column offsets also failed
                if (RepeatLoopEnd == true) { if (Compression == true) break; }

                // Set after every pass that did not break out, so a retry, if one follows, reads
                // two-byte offsets without padding.
                Compression = true;
            }

            // A Graphic is returned even when both passes failed; its image then holds whatever
            // pixels were drawn before the failures.
            return new Graphic(Image, Origin);
        }

        /// <summary>
        /// Discovers all animated textures in the game - this is the same
        /// for Doom1, 1.2, 1.666 and Doom2
        /// </summary>
        private void WorkOutWhichAreAnimatedTextures()
        {
            // Builds AnimatedTextures and AnimatedFlats by scanning names in load order and
            // grouping everything from an opening name up to its closing name. It must run after
            // DecodeTextures has filled Textures and TextureNames.
            List<AnimatedTexture> AT = new List<AnimatedTexture>();
            List<AnimatedFlat> AF = new List<AnimatedFlat>();

            // Pairs of names: each even index is the first frame of an animation and the odd index
            // after it is the last frame. The same table serves walls and flats; each name only
            // matches in the collection that contains it.
            string[] TexturesYouWant = new string[44] {
    "BLODGR1", "BLODGR4",
    "BLODRIP1", "BLODRIP4",
    "FIREBLU1", "FIREBLU2",
    "FIRELAV3", "FIRELAVA",
    "FIREMAG1", "FIREMAG3",
    "FIREWALA", "FIREWALL",
    "GSTFONT1", "GSTFONT3",
    "ROCKRED1", "ROCKRED3",
    "SLADRIP1", "SLADRIP3",
    "BFALL1", "BFALL4",
    "SFALL1", "SFALL4",
    "WFALL1", "WFALL4",
    "DBRAIN1", "DBRAIN4",
    "NUKAGE1", "NUKAGE3",
    "FWATER1", "FWATER4",
    "SWATER1", "SWATER4",
    "LAVA1", "LAVA4",
    "BLOOD1", "BLOOD3",
    "RROCK05", "RROCK08",
    "SLIME01", "SLIME04",
    "SLIME05", "SLIME08",
    "SLIME09", "SLIME12",
};

            // True between an opening name and its closing name, so textures met in between are
            // collected as middle frames.
            bool IsTextureWeWant = false;
            AnimatedTexture CurrentTexture = null;

            // TextureNames follows definition order across all TEXTURE lumps, so frames are
            // whatever is defined between the two names. Example: if the definitions run BLODGR1,
            // BLODGR2, BLODGR3, BLODGR4, the group gets all four with BaseTexture BLODGR1. A name
            // defined twice appears twice here and is read from Textures twice.
            foreach (var TextureName in this.TextureNames)
            {
                var tex = (WallTexture)this.Textures[TextureName];

                bool WasThisATextureWeWant = false;

                for (int i = 0; i < TexturesYouWant.Length; i++)
                {
                    if (TexturesYouWant[i] == tex.Name)
                    {
                        // The index parity tells an opening name (even) from a closing name (odd).
                        switch (i & 1)
                        {
                            case 0:
                                // Found texture to start animation, start saving tex's in AnimationList until switch
                                CurrentTexture = new AnimatedTexture(tex);
                                IsTextureWeWant = true; WasThisATextureWeWant = true;
                                // Inside the switch, continue moves on to the next table entry, so
                                // the rest of the table is still scanned; no later entry repeats
                                // the name, so nothing else changes.
                                continue;
                            case 1:
                                // found next in animation or...
                                CurrentTexture.AllTextures.Add(tex);
                                CurrentTexture.AllTextureNames.Add(tex.Name);
                                // A group is added only once its closing name is reached, so an
                                // opening name with no closing name never reaches
                                // AnimatedTextures.
                                AT.Add(CurrentTexture);
                                CurrentTexture = null;
                                IsTextureWeWant = false;

                                // Skip saving this to normal textures because it is a animated texture
                                WasThisATextureWeWant = true;
                                break;
                                // ... found last one in animation to end list (0)
                        }
                    }
                }

                // Either this is a non-animated texture or have changed animations, needed (or is next) in animation.
                if (WasThisATextureWeWant == false)
                {
                    // Textures that are not in the table are added as middle frames only while a
                    // group is open.
                    if (IsTextureWeWant == true)
                    {
                        if (CurrentTexture != null)
                        {
                            CurrentTexture.AllTextures.Add(tex);
                            CurrentTexture.AllTextureNames.Add(tex.Name);
                        }
                    }
                }
            }

            // Resets the open-group flag before the flat scan so an unfinished wall group cannot
            // make the first flats count as frames.
            IsTextureWeWant = false;

            AnimatedFlat CurrentFlat = null;

            // Flats are scanned in directory order, and only lumps typed Flat are considered, so
            // the grouping follows their order in the WAD.
            foreach (var Lump in this.Lumps)
            {
                if (Lump.Type == LumpType.Flat)
                {
                    bool FlatIsAnimated = false;

                    for (int i = 0; i < TexturesYouWant.Length; i++)
                    {
                        if (TexturesYouWant[i] == Lump.Name)
                        {
                            switch (i & 1)
                            {
                                case 0:
                                    // Found texture to start animation, start saving tex's in AnimationList until switch
                                    CurrentFlat = new AnimatedFlat(Lump);
                                    IsTextureWeWant = true; FlatIsAnimated = true;
                                    continue;
                                case 1:
                                    // found next in animation or...
                                    CurrentFlat.AllTextures.Add(Lump);
                                    CurrentFlat.AllTextureNames.Add(Lump.Name);
                                    AF.Add(CurrentFlat);
                                    CurrentFlat = null;
                                    IsTextureWeWant = false;

                                    // Skip saving this to normal textures because it is a animated texture
                                    FlatIsAnimated = true;
                                    break;
                                    // ... found last one in animation to end list (0)
                            }
                        }
                    }

                    // Either this is a non-animated texture or have changed animations, needed (or is next) in animation.
                    if (FlatIsAnimated == false)
                    {
                        if (IsTextureWeWant == true)
                        {
                            if (CurrentFlat != null)
                            {
                                // Flats between an opening and a closing name become middle frames
                                // of the open group, in directory order.
                                CurrentFlat.AllTextures.Add(Lump);
                                CurrentFlat.AllTextureNames.Add(Lump.Name);
                            }
                        }
                    }

                }
            }

            // The results replace any arrays from an earlier call, so running this again after
            // loading more textures rebuilds both lists.
            AnimatedTextures = AT.ToArray();
            AnimatedFlats = AF.ToArray();

            Console.WriteLine("Animated textures: {0} (walls) {1} (flats)", AnimatedTextures.Length, AnimatedFlats.Length);
        }

        /// <summary>
        /// For a given line, parses the binary THINGS lump into visual information
        /// </summary>
        /// <param name="Lump"></param>
        /// <returns></returns>
        public static Thing[] DecodeThings(Lump ThingsFile)
        {
            /*
            Things: 10 bytes
            Vertex Name 	Datatype	Byte kind 	Example 	Explanation
            0x00 	X-position 	int16 		little endian 	D3FF 	X coordinate of this thing's position
            0x02 	Y-position 	int16 		little endian 	F101 	Y coordinate of this thing's position
            0x04 	angle facing 	int16 		little endian 	0000 	angle (in degrees) that this thing is facing (0 is east, 90 is north, 180 is west, 270 is south)
            0x06 	thing type 		int16 		little endian 	0003 	type of thing this is (for example, 3 is the player 1 starting position)
            0x08 	thing options 	unsigned int16 	little endian 	0007 	describes what kind of skill level the thing appears on (for example, the thing can show up on easier skill levels, only on certain types of multiplayer)
            End
             */
            Thing[] Things = new Thing[ThingsFile.Size / 10];

            // One Thing per 10-byte record, at slot Offset / 10. Position and angle are signed;
            // type and options are unsigned words cast straight to their enums, so a type of
            // 0xFFFF becomes Nothing2 and an unlisted number keeps its value with no named member.
            for (int Offset = 0; Offset < ThingsFile.Size; Offset += 10)
                Things[Offset / 10] = new Thing(Offset / 10, new Point
                                        (FixSignedShort(ThingsFile.Data[Offset + 0x00] + (ThingsFile.Data[Offset + 0x01] * 0x100)),
                                        FixSignedShort(ThingsFile.Data[Offset + 0x02] + (ThingsFile.Data[Offset + 0x03] * 0x100))),
                                        FixSignedShort(ThingsFile.Data[Offset + 0x04] + (ThingsFile.Data[Offset + 0x05] * 0x100)),
                                        (Thing.ThingType)(ThingsFile.Data[Offset + 0x06] + (ThingsFile.Data[Offset + 0x07] * 0x100)),
                                        (Thing.ThingOptions)(ThingsFile.Data[Offset + 0x08] + (ThingsFile.Data[Offset + 0x09] * 0x100)));

            // Returned in lump order; each Thing's ID equals its index here.
            return Things;
        }

        /// <summary>
        /// Reads the binary SSECTORS lump and decodes into a workable format
        /// </summary>
        /// <param name="Lump"></param>
        /// <returns></returns>
        public static SubSector[] DecodeSubSectors(Lump SubSectorFile)
        {
            /*
            Subsectors: 4 bytes
            Vertex Name 	Datatype	Byte kind 	Example 	Explanation
            0x00 	segment count 	unsigned int16 	little endian 	0002 	number of segments this sector is composed of
            0x02 	first segment 	unsigned int16 	little endian 	0002 	first segment number in SEGS lump
            End
             */
            SubSector[] SubSectors = new SubSector[SubSectorFile.Size / 4];

            // One SubSector per 4-byte record, at slot Offset / 4: the first word is the segment
            // count and the second the first segment's index.
            for (int Offset = 0; Offset < SubSectorFile.Size; Offset += 4)
                SubSectors[Offset / 4] = new SubSector
                    (Offset / 4, SubSectorFile.Data[Offset + 0x00] + (SubSectorFile.Data[Offset + 0x01] * 0x100),
                    SubSectorFile.Data[Offset + 0x02] + (SubSectorFile.Data[Offset + 0x03] * 0x100));

            return SubSectors;
        }

        /// <summary>
        /// Reads a wad file, calculates and sets all parameters of this object.
        /// </summary>
        /// <param name="Filename"></param>
        public Wad(string Filename)
        {
            /*
            Start
            WAD file
            Header 	Type 	Length 	Start of 	Notes
            ID 	string 	4/"IWAD"         0x00 	4 bytes.
            Constant. 		No explicit NUL terminator explicit IWAD or PWAD.
            numlumps 	signed integer 	32 bits 	0x04 	the number of lumps in the WAD.
            infotableofs 	unsigned integer 	32 bits 	0x08 	the file offset to the directory in the WAD file.
            End
            All offsets are relative to the beginning of the file.
             */
            using (
            BinaryReader BR =
                new BinaryReader(new FileStream(Filename, FileMode.Open, FileAccess.Read)))
            {
                // BinaryReader reads the four header characters with its default UTF-8 decoding;
                // only the exact text "IWAD" is accepted, so any other header, PWAD included,
                // throws here.
                string Header = new string(BR.ReadChars(4));
                
                if (Header != "IWAD")
                    throw new Exception("Invalid WAD header.");

                // Lump count and directory position are read as signed 32-bit values straight
                // after the header.
                LumpCount = BR.ReadInt32();
                DirectoryOffset = BR.ReadInt32();

                // Both collections are sized up front from the lump count.
                Lumps = new List<Lump>(LumpCount);
                LumpIndex = new Hashtable(LumpCount);
                // Lumps before the first zero-size lump get an empty Folder, which
                // IndentifyLumpType skips.
                string LastLump = "";

                // Each directory entry is 16 bytes; the reader seeks back to the entry every time
                // because reading the previous lump's data moved the stream.
                for (int Lump = 0; Lump < LumpCount; Lump++)
                {
                    // Directory entry
                    BR.BaseStream.Seek(this.DirectoryOffset + (Lump * 16), SeekOrigin.Begin);


                    /*
                    Directory
                    Header 	Type 	Length 	Start of 	Notes
                    File pos 	unsigned integer 	32 bits 	0x00 	Points to the start of the lump's data in the file
                    Size 	signed integer 	32 bits 	0x04 	Size of the lump in bytes. Can be 0, valid.
                    ASCII name 	string 	8/0x00 	0x08 	ASCII holder, not necessarily filled with some 0x00.
                    In most cases, the ending is also the data type.
                    End
                     */
                    int DataPos = BR.ReadInt32();
                    int Size = BR.ReadInt32();
                    // The 8-character name is cut at its first NUL and upper-cased by FixString,
                    // so lookups by name are upper-case.
                    string Name = FixString(new string(BR.ReadChars(8)));

                    // Names that occur more than once, such as the data lumps of every level,
                    // overwrite each other here, so LumpIndex holds the last lump with each name
                    // while Lumps keeps them all.
                    LumpIndex[Name] = Lump;

                    // A zero-size lump becomes the folder for itself and for every following lump
                    // until the next zero-size lump.
                    if (Size == 0)
                    {
                        LastLump = Name;
                    }

                    // Data reference
                    BR.BaseStream.Seek(DataPos, SeekOrigin.Begin);
                    // Every lump's bytes are copied into memory now; nothing is read from the file
                    // later, which is why the file can be closed when the constructor ends.
                    Lump NewLump = new Lump(this, Name, LastLump, BR.ReadBytes(Size));
                    this.Lumps.Add(NewLump);

                    // The palette is decoded during the directory pass so that it exists before
                    // any graphic or flat is decoded; only the PLAYPAL name triggers it, and a
                    // second PLAYPAL would replace the first.
                    if (NewLump.Name == "PLAYPAL")
                        DecodePalette(NewLump);
                }

                // Every image decoder reads Palettes[0], so a WAD without PLAYPAL is refused here.
                if (this.Palettes == null)
                    throw new Exception("No palette information in the WAD file.");

                /*
                 * Decode second pass lumps
                 */

                // Find patch index file
                int? IndexPatch = (int?)LumpIndex["PNAMES"];

                // PatchIndices is required by WallTexture.Texture, so a WAD without PNAMES is
                // refused.
                if (IndexPatch == null)
                    throw new Exception("No patch index file in the WAD file.");

                // Must run before any WallTexture is composed; DecodeTextures itself only stores
                // PNAMES positions.
                DecodePatchIndices(Lumps[(int)IndexPatch]);

                // Created before the TEXTURE lumps are read, so the definitions from all of them
                // land in one table keyed by upper-case name.
                Textures = new Hashtable();

                // Every lump whose name starts with TEXTURE is read in directory order; a later
                // definition with the same name replaces the earlier one in Textures.
                foreach (Lump L in Lumps)
                {
                    if (L.Type == LumpType.Texture)
                        DecodeTextures(L);
                }

                // Runs last because it reads both TextureNames and Textures.
                WorkOutWhichAreAnimatedTextures();
            }

        }

        /// <summary>
        /// Takes the specified palette lump and creates a palette out of it
        /// </summary>
        /// <param name="PaletteFile"></param>
        /// <returns></returns>
        private void DecodePalette(Lump PaletteFile)
        {
            /*
            Palettes: 768 bytes
            Start
            Colour name 	Datatype 	Byte kind 	Example 	Explanation
            Red 	unsigned int8 		0x00 	Red value from 0 - 255
            Green 	unsigned int8 		0x00-0xFF 	Green value from 0 - 255
            Blue 	unsigned int8 		0xC8 	Blue value from 0 - 255
            End
             */
            int NumberOfPalettes = PaletteFile.Size / (256 * 3);
            // Count is the lump size divided by 768, rounded down; a trailing partial palette is
            // ignored.
            this.Palettes = new Palette[NumberOfPalettes];

            for (int PaletteNumber = 0; PaletteNumber < NumberOfPalettes; PaletteNumber++)
            {
                this.Palettes[PaletteNumber] = new Palette();
                // Each palette is 768 bytes, so palette n starts at byte n * 768.
                int Offset = PaletteNumber * (256 * 3);

                // Three bytes per colour (red, green, blue); multiplying by 1.0 and clamping to
                // 255 leaves each byte unchanged, so 0xC8 stays 200. Color.FromArgb with three
                // values gives full alpha.
                for (int Column = 0; Column < 768; Column += 3)
                    this.Palettes[PaletteNumber].Colours[Column / 3] = Color.FromArgb(Math.Min(255, (int)(PaletteFile.Data[Offset + Column] * 1.0)),
                        Math.Min(255, (int)(PaletteFile.Data[Offset + Column + 1] * 1.0)), Math.Min(255, (int)(PaletteFile.Data[Offset + Column + 2] * 1.0)));
            }
        }

        /// <summary>
        /// Take the binary SIDEDEFS lump and decodes into a workable format
        /// </summary>
        /// <param name="SideDef"></param>
        /// <returns></returns>
        public static Side[] DecodeSide(Lump SideDef)
        {
            /*
            Sidedef: 30 bytes
            Start
            Vertex Name 	Datatype	Byte kind 	Example 	Explanation
            X-offset 	int16	little endian 	0000 	Controlled horizontal placement of normally textured walls
            Y-offset 	int16 	little endian 	FFFC (-4) 	Controlled vertical placement of normally textured walls
            Upper texture 	8-byte string 	10/0x00 	0x04 	Texture name definition for upper (top-most) texture of this sidedef
            Lower texture 	8-byte string 	10/0x00 	0x0C 	Texture name definition for lower (bottom-most) texture of this sidedef
            Middle texture 	8-byte string 	10/0x00 	0x14 	Texture name definition for middle (center area) texture of this sidedef
            Sector Face 	unsigned int16 	little endian 	0000 	(Sector) indexed face # of this sidedef
            End
             */
            Side[] Sides = new Side[SideDef.Size / 30];

            // One Side per 30-byte record, at slot Offset / 30.
            for (int Offset = 0; Offset < SideDef.Size; Offset += 30)
            {
                // Both texture offsets are signed: 0xFFFC becomes -4.
                int XOffset = FixSignedShort(SideDef.Data[Offset + 0x00] + (SideDef.Data[Offset + 0x01] * 0x100));
                int YOffset = FixSignedShort(SideDef.Data[Offset + 0x02] + (SideDef.Data[Offset + 0x03] * 0x100));

                WallTexture[] Textures = new WallTexture[3];
                // The three 8-byte names start at 0x04, 0x0C and 0x14 and fill Textures[0]
                // (upper), Textures[1] (lower) and Textures[2] (middle), the same order the Side
                // constructor takes.
                for (int i = 0; i < 3; i++)
                {
                    string TextureName = "";

                    for (int j = 0; j < 8; j++)
                        TextureName += (char)SideDef.Data[j + (i * 8) + 4 + Offset];

                    TextureName = FixString(TextureName);
                    // A name of "-" means no texture and leaves the slot null with no message.
                    if (TextureName != "-")
                    {
                        // Hashtable returns null for a missing key; a name that is not "-" and not
                        // in Textures is reported on the console and also leaves the slot null.
                        var Tex = SideDef.Parent.Textures[TextureName];
                        if (Tex != null)
                            Textures[i] = (WallTexture)Tex;
                        else
                            Console.WriteLine("Texture " + TextureName + " not found.");
                    }
                }
                // The sector number at 0x1C is unsigned, matching the Sector IDs that
                // Sector.IndexLineDefs compares against.
                int Sector = SideDef.Data[Offset + 0x1C] + (SideDef.Data[Offset + 0x1D] * 0x100);

                // The Side ID is its record position, the number that linedefs refer to in
                // RightSide and LeftSide.
                Sides[Offset / 30] = new Side(Offset / 30, XOffset, YOffset, Textures[0], Textures[1], Textures[2], Sector);
            }

            return Sides;
        }

        /// <summary>
        /// Decodes texture definitions
        /// </summary>
        /// <param name="TextureLump"></param>
        public void DecodeTextures(Lump TextureLump)
        {
            /*
            Start
            Header 	Type 	Length 	Start of 	Notes
            numtextures 	signed int32 		00 	The number of texture definitions in this lump.
            offset 	signed int32 		04 	A look-up that points to the start of its corresponsing texture definition in this lump.
            ... 	Repeated for each texture in the lump. 
            Texture definition 	Some data structure 		offset 	There are many texture definitions that repeat in this file.
            End
             */
            int NumberOfTextures = TextureLump.Data[0] + (TextureLump.Data[1] << 8) + (TextureLump.Data[2] << 16) + (TextureLump.Data[3] << 24);

            // The count and the offset table are little-endian 32-bit values: entry n of the table
            // is at byte 4 + 4 * n.
            for (int CurWall = 0; CurWall < NumberOfTextures; CurWall++)
            {
                // Offset points at the start of this texture's definition inside the lump and is
                // advanced field by field below.
                int Offset = TextureLump.Data[CurWall * 4 + 4] + (TextureLump.Data[CurWall * 4 + 5] << 8) + (TextureLump.Data[CurWall * 4 + 6] << 16) + (TextureLump.Data[CurWall * 4 + 7] << 24);
                
                /*
                Texture definition
                Entry 	Type 	Length 	Start of 	Notes
                name 	string 	10/0x00 	00 	Proper name for this texture definition
                unknown 	32 		08 	Some unknown entry, probably flags.
                width 	16 		0C 	The width of the texture in pixels
                height 	16 		0E 	The height of the texture in pixels
                unknown 	32 		10  Usually set to a "weird" value, hence the mystery
                patches 	16 		14 	Count of how many patches are used to assemble this texture
                Patch descriptor 	Some data structure 	10/0x00 	offset 	Repeated for each patch
                ... 	Repeated for each patch in the lump. 	End
                 */
                string Name = "";

                // Name
                for (int i = 0; i < 8; i++)
                    Name += (char)TextureLump.Data[Offset++];
                // The name is cut at its first NUL and upper-cased, matching how sidedef names are
                // normalised before lookup.
                Name = FixString(Name);

                // Skips the four bytes after the name, which this decoder does not use.
                Offset += 4;
                int Width = TextureLump.Data[Offset] + (TextureLump.Data[Offset + 1] << 8);
                Offset += 2;
                int Height = TextureLump.Data[Offset] + (TextureLump.Data[Offset + 1] << 8);
                Offset += 2;
                // Skips the next four unused bytes before the patch count.
                Offset += 4;
                int PatchCount = TextureLump.Data[Offset] + (TextureLump.Data[Offset + 1] << 8);
                Offset += 2;

                PatchDescriptor[] Patches = new PatchDescriptor[PatchCount];

                // Each patch descriptor is 10 bytes; only the first six (x, y and PNAMES index)
                // are read, and the last four are skipped by the step below.
                for (int i2 = 0; i2 < PatchCount; i2++)
                {
                    /*
                    Patch descriptor
                    Entry 	Type 	Length Start Notes
                    x-origin 	16 	2 	00 	short, single X origin - positive to right
                    y-origin 	16 	2 	02 	short, single Y origin - positive downwards
                    patch 	16 	2 	04 	short, index in PNAMES
                    stepdir 	16 	2 	06 	short, "step direction" - always set to 1
                    colormap 	16 	2 	08 	short, "colormap" - always set to 1
                    End
                     */
                    Patches[i2] = new PatchDescriptor(new Point(FixSignedShort(TextureLump.Data[Offset] + (TextureLump.Data[Offset + 1] << 8)),
                                                                FixSignedShort(TextureLump.Data[Offset + 2] + (TextureLump.Data[Offset + 3] << 8))),
                        TextureLump.Data[Offset + 4] + (TextureLump.Data[Offset + 5] << 8));

                    Offset += 10;
                }

                // A texture with the same name as an earlier one replaces it here, but both names
                // stay in TextureNames.
                Textures[Name] = new WallTexture(this, IndividualTextureId++, Name, Width, Height, Patches);
                // TextureNames keeps definition order, which WorkOutWhichAreAnimatedTextures
                // depends on to find animation frames.
                TextureNames.Add(Name);
            }
        }

        /// <summary>
        /// Decodes a VERTEXES lump into a workable format
        /// </summary>
        /// <param name="Vertexes"></param>
        /// <returns></returns>
        public static Point[] DecodeVertices(Lump Vertexes)
        {
            /*
            Start
            Header 	Type 	Length 	Start of 	Notes
            X-pos 	int16 		00 	X-coordinate of the vertex
            Y-pos 	int16 		02 	Y-coordinate of the vertex
            End
             */
            Point[] Vertices = new Point[Vertexes.Size / 4];

            // One Point per 4-byte record, both coordinates signed, at slot Offset / 4, the number
            // that lines and segments use as vertex indices.
            for (int Offset = 0; Offset < Vertexes.Size; Offset += 4)
            {
                Vertices[Offset / 4] = new Point
                    (FixSignedShort(Vertexes.Data[Offset + 0x00] + (Vertexes.Data[Offset + 0x01] * 0x100)),
                    FixSignedShort(Vertexes.Data[Offset + 0x02] + (Vertexes.Data[Offset + 0x03] * 0x100)));
            }

            return Vertices;
        }

        /// <summary>
        /// Turns an unsigned 16-bit value (0 to 65535) into its signed meaning: 0x7FFF stays 32767,
        /// 0xFFFC (65532) becomes -4 and 0xFFFF becomes -1. Inputs outside 0 to 65535 are not
        /// handled.
        /// </summary>
        static int FixSignedShort(int SignedShort)
        {
            if (SignedShort < 32768)
                return SignedShort;
            return SignedShort - 65536;
        }

        /// <summary>
        /// Cuts the text at the first NUL and upper-cases the rest: "nukage1" followed by a NUL
        /// becomes "NUKAGE1". A name that fills all 8 characters has no NUL and is kept whole.
        /// </summary>
        static string FixString(string String)
        {
            var NullTerminator = String.IndexOf('\0');
            if (NullTerminator != -1)
                String = String.Remove(NullTerminator);
            return String.ToUpper();
        }

        /// <summary>
        /// Decodes a raw flat into a bitmap using the first palette.
        /// </summary>
        /// <remarks>
        /// Flats are 64x64, 4096 bytes files which define floors and ceilings of levels. They
        /// need to be loaded into memory before playback and then changed to reflect varous
        /// animated floors and ceilings.
        /// </remarks>
        /// <param name="FlatFile"></param>
        /// <returns></returns>
        public unsafe static Bitmap DecodeFlat(Lump FlatFile)
        {
            // A flat that is not exactly 4096 bytes is returned as a 64 by 64 bitmap without any
            // palette data written into it.
            Bitmap DecodedFlat = new Bitmap(64, 64, PixelFormat.Format32bppRgb);
            if (FlatFile.Size == 64 * 64)
            {
                var Data = DecodedFlat.LockBits(new Rectangle(0, 0, 64, 64), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                // At 64 pixels of 4 bytes each a row is exactly 256 bytes, so the rows sit end to
                // end and one pointer can walk all 4096 pixels in the same row-by-row order as the
                // flat's bytes.
                int* ptr = (int*)Data.Scan0.ToPointer();

                // Each byte is an index into the first palette, e.g. a byte of 5 takes the colour
                // of Palettes[0].Colours[5].
                for (int i = 0; i < (64 * 64); i++)
                    *ptr++ = FlatFile.Parent.Palettes[0].Colours[FlatFile.Data[i]].ToArgb();

                DecodedFlat.UnlockBits(Data);
            }
            return DecodedFlat;
        }

        /// <summary>
        /// Decodes the PNAMES lump into an index of patch lump numbers
        /// </summary>
        /// <param name="IndexLump"></param>
        /// <returns></returns>
        private void DecodePatchIndices(Lump PatchNames)
        {
            // The first four bytes give the number of names; names follow as 8-byte entries from
            // byte 4.
            int Patches = PatchNames.Data[0] + (PatchNames.Data[1] << 8) + (PatchNames.Data[2] << 16) + (PatchNames.Data[3] << 24);

            PatchIndices = new int[Patches];
            for (int Patch = 0; Patch < Patches; Patch++)
            {
                string PatchName = "";
                // Name p is bytes 4 + 8 * p to 11 + 8 * p, e.g. name 2 is bytes 20 to 27.
                for (int Letter = 0; Letter < 8; Letter++)
                    PatchName += (char)PatchNames.Data[Letter + (Patch * 8) + 4];
                PatchName = FixString(PatchName);
                // The lookup goes through LumpIndex, so a patch name used by several lumps
                // resolves to the last one in the directory.
                int? PatchID = (int?)PatchNames.Parent.LumpIndex[PatchName];
                if (PatchID == null)
                {
                    Console.WriteLine("Patch " + PatchName + " not found.");
                    // A missing patch is reported and mapped to lump 0, so a texture that uses it
                    // draws lump 0's decoded data instead.
                    PatchIndices[Patch] = 0;
                }
                else
                {
                    PatchIndices[Patch] = (int)PatchID;
                }
            }
        }

        /// <summary>
        /// Reads the sectors binary lump and decodes into a workable format
        /// </summary>
        /// <param name="SectorFile"></param>
        /// <returns></returns>
        public static Sector[] DecodeSectors(Lump SectorFile)
        {
            /*
            Start
            Sector: 26 bytes
            Vertex Name 	Datatype	Byte kind 	Example 	Explanation
            Floor height 	int16	little endian 	0000 	Set wall/ground altitude of this sector (by Z-axis)
            Ceiling height 	int16 	little endian 	D000 	Set wall/ceiling altitude of this sector (by Z-axis)
            Floor texture 	8-byte string 	10/0x00 	content 	Graphic for ground domination
            Ceiling texture 	8-byte string 	10/0x00 	content 	Graphic for wall/ceiling domination
            Light level 	int16 	little endian 	00FF 	Specifies light level (255 being brightest)
            Special sector 	int16 	little endian 	0000 	Specifies the special behaviour type of this sector
            Tag number 	int16 	little endian 	0000 	If this is a moving sector, then the linedef's "tag" which controls the movement.
            End
             */

            Sector[] Sectors = new Sector[SectorFile.Size / 26];

            // One Sector per 26-byte record, at slot Offset / 26, which is also the ID sidedefs
            // refer to.
            for (int Offset = 0; Offset < SectorFile.Size; Offset += 26)
            {
                string FloorTextureName = "";
                string CeilingTextureName = "";

                // The floor name is at 0x04 to 0x0B and the ceiling name at 0x0C to 0x13, read
                // together in one loop.
                for (int Char = 0; Char < 8; Char++)
                {
                    FloorTextureName += (char)SectorFile.Data[Offset + Char + 0x04];
                    CeilingTextureName += (char)SectorFile.Data[Offset + Char + 0x0C];
                }

                FloorTextureName = FixString(FloorTextureName);
                CeilingTextureName = FixString(CeilingTextureName);

                // Sky detection is an exact match on the normalised name, so any name other than
                // "F_SKY1" counts as an ordinary flat.
                bool SkyFloor = FloorTextureName == "F_SKY1";
                bool SkyCeiling = CeilingTextureName == "F_SKY1";

                // Flats are found through LumpIndex, so if several lumps share a name the last one
                // in the directory is used.
                object FloorLumpIndex = SectorFile.Parent.LumpIndex[FloorTextureName];
                object CeilingLumpIndex = SectorFile.Parent.LumpIndex[CeilingTextureName];

                // A missing flat aborts the whole decode with an exception, so no Sector array is
                // produced for the lump.
                if (FloorLumpIndex == null)
                    throw new Exception("Floor " + FloorTextureName + " not found.");
                if (CeilingLumpIndex == null)
                    throw new Exception("Ceiling " + CeilingTextureName + " not found.");

                // Stored as Lump objects rather than bitmaps; the pixels come from their
                // DecodedData when needed.
                Lump FloorTexture = SectorFile.Parent.Lumps[(int)FloorLumpIndex];
                Lump CeilingTexture = SectorFile.Parent.Lumps[(int)CeilingLumpIndex];

                // Light level and tag are read unsigned; the special value is cast to SectorType,
                // so an unlisted number keeps its value with no named member.
                Sectors[Offset / 26] = new Sector
                    (
                    ID: Offset / 26,
                    FloorHeight: FixSignedShort(SectorFile.Data[Offset + 0x00] + (SectorFile.Data[Offset + 0x01] * 0x100)),
                    CeilingHeight: FixSignedShort(SectorFile.Data[Offset + 0x02] + (SectorFile.Data[Offset + 0x03] * 0x100)),
                    FloorTexture: FloorTexture,
                    CeilingTexture: CeilingTexture,
                    LightLevel: SectorFile.Data[Offset + 0x14] + (SectorFile.Data[Offset + 0x15] * 0x100),
                    Type: (Sector.SectorType)(SectorFile.Data[Offset + 0x16] + (SectorFile.Data[Offset + 0x17] * 0x100)),
                    Tag: SectorFile.Data[Offset + 0x18] + (SectorFile.Data[Offset + 0x19] * 0x100),
                    SkyCeiling: SkyCeiling,
                    SkyFloor: SkyFloor,
                    CeilingTextureName: CeilingTextureName,
                    FloorTextureName: FloorTextureName
                    );
            }

            // Returned in lump order; each Sector's ID equals its index, and Sector.IndexLineDefs
            // must still be called on each one to fill the line and segment lists.
            return Sectors;
        }
    }
}
