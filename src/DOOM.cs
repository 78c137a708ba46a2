/*
 * Draws a loaded level in a fixed-size window through Managed Direct3D and lets the arrow keys and
 * A/Z move the camera. The level is drawn as a sky cylinder with two cone caps, floors and walls
 * held in one vertex buffer per texture group, and billboard sprites for things. InitialiseDevice
 * has to succeed before any buffer or texture is built, and the wall and floor buffers have to be
 * built before StartUpdateEnvironment, which reads the sector-to-vertex map they fill. Render runs
 * once per frame: it applies the key-driven speeds and then draws sky, floors, walls and things in
 * that order. Windows Forms timers step animated textures and rewrite per-sector vertex colours to
 * make lights flicker, blink or oscillate, UpdateEnvironment scrolls marked walls by elapsed time,
 * and closing the form stops the timers and disposes buffers and textures.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DOOM.WAD;
using DOOM.Levels;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;



namespace DOOM
{
    /// <summary>
    /// Main window that renders a level.
    /// </summary>
    public class DOOM : System.Windows.Forms.Form
    {
        // How many slices to we use for rendering the sky
        const int NumSkySlices = 16;

        /// <summary>
        /// Shared random source for the intervals of every random-flicker timer.
        /// </summary>
        System.Random RandomFlickering = new Random();

        // Animation timers for flickering and moving textures
        System.Windows.Forms.Timer AnimateTextures;
        /// <summary>
        /// Time of the previous UpdateEnvironment call; the scroll applied on each call grows with
        /// the time since then.
        /// </summary>
        System.DateTime SinceLastScrolled = DateTime.Now;
        /// <summary>
        /// One timer per randomly flickering sector, each carrying its own SectorLightingEffect in
        /// Tag, so every such sector flickers on its own schedule.
        /// </summary>
        List<System.Windows.Forms.Timer> BlinkRandomlyTimers;
        /// <summary>
        /// A single timer drives all oscillating sectors. It is created only when at least one
        /// sector qualifies.
        /// </summary>
        System.Windows.Forms.Timer OscillateTimer;
        List<SectorLightingEffect> Oscillate;
        System.Windows.Forms.Timer BlinkHalfTimer;
        List<SectorLightingEffect> BlinkHalf;
        /// <summary>
        /// BlinkHalfTimer and BlinkFullTimer each toggle every sector in their list on the same
        /// tick, so sectors in one list blink in step.
        /// </summary>
        System.Windows.Forms.Timer BlinkFullTimer;
        List<SectorLightingEffect> BlinkFull;
        /// <summary>
        /// Wall groups are split by whether any of their texture frames has a pixel that is not
        /// fully opaque; the transparent groups are drawn after the solid ones.
        /// </summary>
        List<TextureAnimation> SolidWalls;
        List<TextureAnimation> TransparentWalls;
        /// <summary>
        /// Maps each sector to the slices of wall and floor vertex buffers that hold its vertices.
        /// InitialiseWallBuffers and InitialiseFloorBuffers fill it, and the lighting effects look
        /// it up to recolour a sector.
        /// </summary>
        Dictionary<Wad.Sector, List<SectorComponent>> SectorToVerticesLinkup = new Dictionary<Wad.Sector,List<SectorComponent>>();

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// A way of storing all the pieces of information that I need to
        /// set a sector lighting effect.
        /// </summary>
        class SectorLightingEffect
        {
            /// <summary>
            /// All the buffer slices whose vertex colours this effect rewrites.
            /// </summary>
            public List<SectorComponent> SectorComponents;
            public int MaxLightLevel;
            public int MinLightLevel;
            /// <summary>
            /// For blinking and flickering, true means the sector is currently at MaxLightLevel;
            /// for oscillation it means the level is currently rising.
            /// </summary>
            public bool IsOn;
            /// <summary>
            /// Used only by oscillation; the constructor overwrites the 255 default with
            /// MaxLightLevel, so an oscillation starts from the sector's own level.
            /// </summary>
            public int CurrentLightLevel = 255;

            /// <summary>
            /// MaxLightLevel is the sector's own light level and MinLightLevel the level derived
            /// from its neighbours in StartUpdateEnvironment.
            /// </summary>
            public SectorLightingEffect(List<SectorComponent> SectorComponents, int MaxLightLevel,
              int MinLightLevel)
            {
                this.SectorComponents = SectorComponents;
                this.MaxLightLevel = MaxLightLevel;
                this.MinLightLevel = MinLightLevel;
                this.CurrentLightLevel = MaxLightLevel;
            }
        }

        /// <summary>
        /// A way of storing all texture coordinates,
        /// the buffer they are stored in, how many can
        /// be used and where the file offset from 0 is
        /// </summary>
        class SectorComponent
        {
            /// <summary>
            /// The vertex buffer that holds this slice; it may be shared with other sectors'
            /// slices.
            /// </summary>
            public VertexBuffer Buffer;
            /// <summary>
            /// Byte offset into Buffer, computed as first vertex index times the vertex stride.
            /// </summary>
            public int Offset;
            /// <summary>
            /// Size of the slice in bytes, not in vertices.
            /// </summary>
            public int Length;
            /// <summary>
            /// CPU-side copy of the slice; the lighting effects change its colours and write the
            /// whole array back over the Offset/Length range.
            /// </summary>
            public CustomVertex.PositionColoredTextured[] Vertices;

            public SectorComponent(VertexBuffer Buffer, int Offset, int Length, CustomVertex.PositionColoredTextured[] Vertices)
            {
                this.Buffer = Buffer;
                this.Offset = Offset;
                this.Length = Length;
                this.Vertices = Vertices;
            }
        }

        /// <summary>
        /// A much simpler way of storing all the necessary information to handle animating
        /// </summary>
        class TextureAnimation
        {
            /// <summary>
            /// Frames of the texture; a texture that does not animate has exactly one entry.
            /// </summary>
            public List<Texture> TextureList = new List<Texture>();
            /// <summary>
            /// Number of triangles in Geometry, which is the vertex count divided by three.
            /// </summary>
            public int GeometryCount;
            public VertexBuffer Geometry;
            /// <summary>
            /// Index into TextureList of the frame drawn now; AnimateTextures_Tick advances it and
            /// wraps it.
            /// </summary>
            public int TextureIndex;
            /// <summary>
            /// Vertex index of the first of the six vertices of each scrolling wall quad in
            /// Geometry.
            /// </summary>
            public int[] ScrollingWallOffsets;
        }

        public class DrawableSubsector
        {
            public int WallTexture;
            public VertexBuffer Walls;
        }

        /// <summary>
        /// SkyBuffer holds the side strip of the sky; SkyBufferCap[0] is the top fan and
        /// SkyBufferCap[1] the bottom fan.
        /// </summary>
        public Texture SkyTexture;
        public VertexBuffer SkyBuffer;
        public VertexBuffer[] SkyBufferCap;

        public Device RenderDevice;

        public Wad WadFile;
        public Level CurrentLevel;

        /// <summary>
        /// One entry per element of CurrentLevel.Floors, in the same order.
        /// </summary>
        TextureAnimation[] Floors;

        public Sprite SpriteRenderer;

        /// <summary>
        /// A sprite image loaded as a Direct3D texture, with the graphic's origin and pixel size
        /// kept next to it.
        /// </summary>
        public class SpriteTexture
        {
            public SpriteTexture(Texture Image, Point Origin, int Width, int Height)
            {
                this.Image = Image;
                this.Origin = Origin;
                this.Width = Width;
                this.Height = Height;
            }

            public readonly Texture Image;
            public readonly Point Origin;
            public readonly int Width, Height;
        }
        /// <summary>
        /// Holds one entry per distinct sprite image; WorkingThing.TextureIndex points into it.
        /// </summary>
        public List<SpriteTexture> SpriteTextures;

        /// <summary>
        /// Per-thing drawing state; a TextureIndex of -1 means no sprite was found and the thing is
        /// not drawn.
        /// </summary>
        public class WorkingThing
        {
            public Vector3 Location = new Vector3();
            public int TextureIndex = -1;
            public bool Visible = false;
            public int TextureWidth, TextureHeight;
        }
        /// <summary>
        /// Built in the same order as CurrentLevel.Things.
        /// </summary>
        public List<WorkingThing> WorkingThings;

        /// <summary>
        /// PlayerView is an angle in radians; the facing direction is (sin, cos, 0), so 0 looks
        /// along +Y and positive angles turn toward +X.
        /// </summary>
        public Vector3 PlayerPosition;
        public float PlayerView;
        /// <summary>
        /// Set by the key handlers while a key is held and zeroed on release; Render multiplies
        /// each one by the frame time.
        /// </summary>
        float MoveSpeed, LookSpeed, HeightSpeed;

        public DOOM()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Sets a fixed 634x448 client area without a maximize box and wires the key and closing
        /// handlers.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(DOOM));
            this.SuspendLayout();

            ClientSize = new System.Drawing.Size(634, 448);
            Text = "DOOM";

            Name = "DOOM";

            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            KeyDown += new KeyEventHandler(DOOM_KeyDown);
            KeyUp += new KeyEventHandler(DOOM_KeyUp);
            FormClosing += new System.Windows.Forms.FormClosingEventHandler(DOOM_FormClosing);

            Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Frames counted since the last reset; Render zeroes it each time at least a second has
        /// passed.
        /// </summary>
        int FramesDrawn;

        /// <summary>
        /// LastFrame gives Render the per-frame time step and LastFps marks the start of the
        /// one-second counting window.
        /// </summary>
        DateTime LastFrame = DateTime.Now;
        DateTime LastFps = DateTime.Now;

        /// <summary>
        /// Stops all timers
        /// </summary>
        private void CleanUpUpdateEnvironment()
        {
            // Each timer is checked for null because the timers exist only after
            // StartUpdateEnvironment has run, and the oscillate and blink timers only when a
            // matching sector was found.
            if (AnimateTextures != null)
                AnimateTextures.Stop();

            if (BlinkRandomlyTimers != null)
                foreach (Timer t in BlinkRandomlyTimers)
                    t.Stop();

            if (OscillateTimer != null)
                OscillateTimer.Stop();

            if (BlinkHalfTimer != null)
                BlinkHalfTimer.Stop();

            if (BlinkFullTimer != null)
                BlinkFullTimer.Stop();
        }

        /// <summary>
        /// Starts timers for flickering and scrolling textures
        /// </summary>
        public void StartUpdateEnvironment()
        {
            // Start a timer to update animating textures
            AnimateTextures = new System.Windows.Forms.Timer();
            // Every animated wall and floor texture advances one frame every 300 ms on this single
            // timer.
            AnimateTextures.Interval = 300;
            AnimateTextures.Tick += new EventHandler(AnimateTextures_Tick);
            AnimateTextures.Enabled = true;

            // Instead of working out the effect for each sector inside the timer, I've cut it down to
            // working it out when I initialise the level and saving the result.

            // Work out the minimum light level for flickering sectors
            BlinkRandomlyTimers = new List<Timer>();
            // Example: a flickering sector at 200 with neighbours at 160 and 120 dims to 120. With
            // no neighbours, or when the darkest neighbour is brighter than the sector itself, it
            // dims to 0 instead.
            foreach (Wad.Sector s in CurrentLevel.Sectors)
                if (s.Type == Wad.Sector.SectorType.LightRandomOff)
                {
                    int MinLightLevel = 255;
                    foreach (Wad.Sector ss in s.AdjacentSectors)
                        MinLightLevel = Math.Min(MinLightLevel, ss.LightLevel);

                    if (s.AdjacentSectors.Count == 0 || MinLightLevel > s.LightLevel)
                        MinLightLevel = 0;

                    Timer t = new Timer();
                    // 100 ms is only the first delay; each tick then picks a new random interval.
                    t.Interval = 100;
                    t.Tick += new EventHandler(BlinkRandomlyTimer_Tick);
                    t.Enabled = true;
                    // The dictionary indexer throws KeyNotFoundException when the sector has no
                    // wall or floor vertices, so the buffers must be built before this runs.
                    t.Tag = new SectorLightingEffect(SectorToVerticesLinkup[s], s.LightLevel, MinLightLevel);
                    BlinkRandomlyTimers.Add(t);
                    
                    // Go back up, this is all the effect we need
                }

            // Work out the minimum light level for oscillating sectors
            Oscillate = new List<SectorLightingEffect>();
            // Unlike the other effects, an oscillating sector with no neighbours, with only
            // brighter neighbours, or without any vertices is skipped rather than given a floor of
            // 0.
            foreach (Wad.Sector s in CurrentLevel.Sectors)
                if (s.Type == Wad.Sector.SectorType.LightOscillates)
                {
                    int MinLightLevel = 255;
                    foreach (Wad.Sector ss in s.AdjacentSectors)
                        MinLightLevel = Math.Min(MinLightLevel, ss.LightLevel);

                    if (s.AdjacentSectors.Count == 0 || MinLightLevel > s.LightLevel)
                        continue;
                    
                    List<SectorComponent> SC;
                    if (!SectorToVerticesLinkup.TryGetValue(s, out SC))
                        continue;

                    // IsOn starts false and the level starts at the maximum, so the first tick
                    // dims the sector.
                    Oscillate.Add(new SectorLightingEffect(SC, s.LightLevel, MinLightLevel));

                    // Continue, this is all the variables we need for this effect
                }

            if (Oscillate.Count > 0)
            {
                OscillateTimer = new Timer();
                // A 40 ms tick moves the level 8 steps at a time; see OscillateTimer_Tick.
                OscillateTimer.Interval = 40;
                OscillateTimer.Tick += new EventHandler(OscillateTimer_Tick);
                OscillateTimer.Enabled = true;
            }

            // Work out the minimum light level for sectors that blink every half second
            BlinkHalf = new List<SectorLightingEffect>();
            // The plain and synchronized half-second types are handled the same way: every such
            // sector goes on one shared timer, so all of them toggle together.
            foreach (Wad.Sector s in CurrentLevel.Sectors)
                if (s.Type == Wad.Sector.SectorType.LightBlinkHalfSecond || s.Type == Wad.Sector.SectorType.LightBlinkHalfSecondSynchronized)
                {
                    int MinLightLevel = 255;
                    foreach (Wad.Sector ss in s.AdjacentSectors)
                        MinLightLevel = Math.Min(MinLightLevel, ss.LightLevel);

                    if (s.AdjacentSectors.Count == 0 || MinLightLevel > s.LightLevel)
                        MinLightLevel = 0;

                    // This indexer also throws if the sector has no vertices.
                    BlinkHalf.Add(new SectorLightingEffect(SectorToVerticesLinkup[s], s.LightLevel, MinLightLevel));
                }

            if (BlinkHalf.Count > 0)
            {
                BlinkHalfTimer = new Timer();
                // This is only the first interval; Blink replaces it on every tick with an on or
                // off duration.
                BlinkHalfTimer.Interval = 500;
                BlinkHalfTimer.Tick += new EventHandler(BlinkHalfTimer_Tick);
                BlinkHalfTimer.Enabled = true;
            }

            // Work out the minimum light level for sectors that blink every full second
            BlinkFull = new List<SectorLightingEffect>();
            // Whole-second blinkers are built like the half-second ones but use a 1000 ms cycle.
            foreach (Wad.Sector s in CurrentLevel.Sectors)
                if (s.Type == Wad.Sector.SectorType.LightBlinkWholeSecond || s.Type == Wad.Sector.SectorType.LightBlinkWholeSecondSynchronized)
                {
                    int MinLightLevel = 255;
                    foreach (Wad.Sector ss in s.AdjacentSectors)
                        MinLightLevel = Math.Min(MinLightLevel, ss.LightLevel);

                    if (s.AdjacentSectors.Count == 0 || MinLightLevel > s.LightLevel)
                        MinLightLevel = 0;

                    BlinkFull.Add(new SectorLightingEffect(SectorToVerticesLinkup[s], s.LightLevel, MinLightLevel));
                }

            if (BlinkFull.Count > 0)
            {
                BlinkFullTimer = new Timer();
                // This is only the first interval; Blink sets the on and off lengths afterwards.
                BlinkFullTimer.Interval = 1000;
                BlinkFullTimer.Tick += new EventHandler(BlinkFullTimer_Tick);
                BlinkFullTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Toggles every sector in the list and writes the new grey level into each of its buffer
        /// slices. The timer is passed by ref so the interval can be set on the field itself. The
        /// IsOn of the last sector sets the next interval; all sectors in one list start off and
        /// toggle together, so they agree.
        /// </summary>
        void Blink(ref System.Windows.Forms.Timer sender, int Duration, List<SectorLightingEffect> Sector)
        {
            bool IsOn = false;

            // Alter the lighting
            foreach (SectorLightingEffect Sect in Sector)
            {
                Sect.IsOn = !Sect.IsOn;
                IsOn = Sect.IsOn;
                // Packs the level into the blue, green and red bytes as a grey colour with a zero
                // alpha byte; for example 128 gives 0x808080.
                int lvl = (Sect.IsOn) ? Sect.MaxLightLevel | (Sect.MaxLightLevel << 8) | (Sect.MaxLightLevel << 16) :
                                        Sect.MinLightLevel | (Sect.MinLightLevel << 8) | (Sect.MinLightLevel << 16);

                foreach (SectorComponent sc in Sect.SectorComponents)
                {
                    for (int u = 0; u < sc.Vertices.Length; u++)
                        sc.Vertices[u].Color = lvl;

                    // Locks only this sector's byte range and writes the full copy back, so other
                    // sectors sharing the buffer are left as they are.
                    GraphicsStream GS = sc.Buffer.Lock(sc.Offset, sc.Length, 0);
                    GS.Write(sc.Vertices);
                    sc.Buffer.Unlock();
                }
            }

            // Alter the time before the next flash
            sender.Interval = (IsOn) ? Duration / 5 : Duration - Duration / 5;
        }

        private void BlinkFullTimer_Tick(object sender, EventArgs e)
        {
            // Passes the field by ref so Blink can change the interval on this timer.
            Blink(ref BlinkFullTimer, 1000, BlinkFull);
        }

        private void BlinkHalfTimer_Tick(object sender, EventArgs e)
        {
            Blink(ref BlinkHalfTimer, 500, BlinkHalf);
        }

        /// <summary>
        /// Moves each oscillating sector 8 levels per tick and reverses at the bounds. Example with
        /// max 200 and min 120: the level falls 192, 184, ... to 120 on the tenth tick, overshoots
        /// to 112 on the eleventh and is clamped back to 120 with IsOn set to true, then climbs
        /// again.
        /// </summary>
        private void OscillateTimer_Tick(object sender, EventArgs e)
        {
            foreach (SectorLightingEffect Sect in Oscillate)
            {
                Sect.CurrentLightLevel += (Sect.IsOn) ? 8 : -8;
                if (Sect.CurrentLightLevel > Sect.MaxLightLevel)
                {
                    Sect.CurrentLightLevel = Sect.MaxLightLevel;
                    Sect.IsOn = false;
                }
                else if (Sect.CurrentLightLevel < Sect.MinLightLevel)
                {
                    Sect.CurrentLightLevel = Sect.MinLightLevel;
                    Sect.IsOn = true;
                }

                // Packs the level as grey into the blue, green and red bytes, as in Blink.
                int lvl = Sect.CurrentLightLevel | (Sect.CurrentLightLevel << 8) | (Sect.CurrentLightLevel << 16);
                foreach (SectorComponent sc in Sect.SectorComponents)
                {
                    for (int u = 0; u < sc.Vertices.Length; u++)
                        sc.Vertices[u].Color = lvl;

                    GraphicsStream GS = sc.Buffer.Lock(sc.Offset, sc.Length, 0);
                    GS.Write(sc.Vertices);
                    sc.Buffer.Unlock();
                }
            }
        }

        /// <summary>
        /// Each flickering sector has its own timer, so the sector is recovered from the timer's
        /// Tag.
        /// </summary>
        private void BlinkRandomlyTimer_Tick(object sender, EventArgs e)
        {
            // Get this timer and its corresponding sector
            Timer t = (Timer)sender;
            SectorLightingEffect Sect = (SectorLightingEffect)t.Tag;

            Sect.IsOn = !Sect.IsOn;

            // The addition gives the same packed grey value as the bitwise OR in Blink because
            // each level fits in one byte.
            int lvl = (Sect.IsOn) ? Sect.MaxLightLevel + (Sect.MaxLightLevel << 8) + (Sect.MaxLightLevel << 16) :
                                    Sect.MinLightLevel + (Sect.MinLightLevel << 8) + (Sect.MinLightLevel << 16);

            foreach (SectorComponent sc in Sect.SectorComponents)
            {
                for (int u = 0; u < sc.Vertices.Length; u++)
                    sc.Vertices[u].Color = lvl;

                GraphicsStream GS = sc.Buffer.Lock(sc.Offset, sc.Length, 0);
                GS.Write(sc.Vertices);
                sc.Buffer.Unlock();
            }

            // Random.Next excludes its upper bound, so a lit sector stays lit for 50 to 1999 ms
            // and a dark one stays dark for 10 to 99 ms.
            t.Interval = RandomFlickering.Next((Sect.IsOn) ? 50 : 10, (Sect.IsOn) ? 2000 : 100);
        }

        /// <summary>
        /// Advances every wall and floor animation by one frame, wrapping with modulo; a
        /// single-frame texture stays at index 0.
        /// </summary>
        private void AnimateTextures_Tick(object sender, EventArgs e)
        {
            foreach (TextureAnimation ta in SolidWalls)
                ta.TextureIndex = (ta.TextureIndex + 1) % ta.TextureList.Count;

            foreach (TextureAnimation ta in TransparentWalls)
                ta.TextureIndex = (ta.TextureIndex + 1) % ta.TextureList.Count;

            foreach (TextureAnimation ta in Floors)
                ta.TextureIndex = (ta.TextureIndex + 1) % ta.TextureList.Count;
        }

        /// <summary>
        /// Scrolls the texture u coordinate of every scrolling wall in the solid groups, in
        /// proportion to the time since the previous call.
        /// </summary>
        public void UpdateEnvironment()
        {
            // Scrolling depends on the elapsed time
            DateTime Now = DateTime.Now;
            TimeSpan Since = Now - SinceLastScrolled;
            SinceLastScrolled = Now;

            // Scroll the textures
            float DU = ((float)Since.TotalMilliseconds) / 1280;
            foreach (TextureAnimation ta in SolidWalls)
                foreach (int o in ta.ScrollingWallOffsets)
                {
                    // Offsets are vertex indices, so they are multiplied by the stride to get the
                    // byte range of the wall's six vertices.
                    GraphicsStream GS = ta.Geometry.Lock(o * CustomVertex.PositionColoredTextured.StrideSize,
                      6 * CustomVertex.PositionColoredTextured.StrideSize, 0);

                    CustomVertex.PositionColoredTextured[] cp =
                      (CustomVertex.PositionColoredTextured[]) GS.Read(typeof(CustomVertex.PositionColoredTextured), 6);

                    for (int i = 0; i < 6; i++)
                        cp[i].Tu -= DU;

                    // The Read moved the stream position past the six vertices, so it is rewound
                    // before writing the changed copy back over the same range.
                    GS.Seek(0, System.IO.SeekOrigin.Begin);
                    GS.Write(cp);

                    ta.Geometry.Unlock();
                }
        }

        /// <summary>
        /// Uses the bitmap behind the wall texture.
        /// </summary>
        private bool AddTextureToAnimation(ref TextureAnimation ToAddTo, Wad.WallTexture Texture)
        {
            return AddTextureToAnimation(ref ToAddTo, Texture.Texture);
        }

        /// <summary>
        /// Adds the bitmap as a new frame of ToAddTo and returns true if any pixel has an alpha
        /// below 255.
        /// </summary>
        private unsafe bool AddTextureToAnimation(ref TextureAnimation ToAddTo, System.Drawing.Bitmap Texture)
        {
            // Check whether the texture has any transparent pixels
            System.IO.MemoryStream MS = new System.IO.MemoryStream();

            bool IsTransparent = false;
            unsafe 
            {
                int W = Texture.Width;
                int H = Texture.Height;

                // Locking as 32bpp ARGB gives one int per pixel with alpha in the top byte,
                // whatever the bitmap's own format.
                System.Drawing.Imaging.BitmapData BMD = Texture.LockBits(new System.Drawing.Rectangle(0, 0, W, H),
                  System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                int* ptr = (int*)BMD.Scan0.ToPointer();

                // Stops at the first pixel whose alpha byte is not 0xFF; if every pixel is opaque
                // the whole image is scanned.
                for (int i = 0; i < W * H; i++)
                    if ((*ptr++ & 0xff000000) != 0xff000000)
                    {
                        IsTransparent = true;
                        break;
                    }
           
                Texture.UnlockBits(BMD);
            }

            // The bitmap is PNG-encoded into memory and rewound to the start so TextureLoader
            // reads the stream from its beginning.
            Texture.Save(MS, System.Drawing.Imaging.ImageFormat.Png);
            MS.Seek(0, System.IO.SeekOrigin.Begin);

            ToAddTo.TextureList.Add(TextureLoader.FromStream(RenderDevice, MS));

            return IsTransparent;
        }

        /// <summary>
        /// Builds one vertex buffer and one TextureAnimation per wall group, registers each
        /// sector's slice in SectorToVerticesLinkup, and sorts each group into the solid or
        /// transparent list.
        /// </summary>
        public void InitialiseWallBuffers()
        {
            SolidWalls = new List<TextureAnimation>();
            TransparentWalls = new List<TextureAnimation>();

            // Create a vertex buffer for each 'Wall'
            for (int w = 0; w < CurrentLevel.Walls.Length; w++)
            {
                // If we are passed this is, we can copy it to the solid or transparent groups
                bool IsTransparent = false;

                TextureAnimation ta = new TextureAnimation();

                // Search the mapping index in the Wad for the name of this texture
                Wad.AnimatedTexture at = null;
                // Uses the first animated-texture sequence that names this group's texture, if
                // there is one.
                foreach (Wad.AnimatedTexture New in CurrentLevel.WadFile.AnimatedTextures)
                    if (New.AllTextureNames.Contains(CurrentLevel.Walls[w].Texture.Name))
                    {
                        at = New;
                        break;
                    }

                // Take this texture - no animation
                Point WH = new Point(CurrentLevel.Walls[w].Texture.Width, CurrentLevel.Walls[w].Texture.Height);

                // With no animation the group's single texture decides transparency.
                if (at == null)
                    IsTransparent = AddTextureToAnimation(ref ta, CurrentLevel.Walls[w].Texture);
                else
                {
                    // With animation every frame is loaded, and the group counts as transparent if
                    // any frame has a pixel that is not opaque.
                    foreach (Wad.WallTexture w2 in at.AllTextures)
                       IsTransparent |= AddTextureToAnimation(ref ta, w2);

                    // Starts the animation at this group's own texture within the sequence; if the
                    // name is not found, TextureIndex stays 0.
                    for (int i = 0; i < at.AllTextureNames.Count; i++)
                        if (at.AllTextureNames[i] == CurrentLevel.Walls[w].Texture.Name)
                        {
                            ta.TextureIndex = i;
                            break;
                        }
                }

                // Store ScrollingWalls & Create a buffer
                List<int> ScrollingWalls = new List<int>();
                // Six vertices, two triangles, for every wall in the group.
                ta.Geometry = new VertexBuffer(typeof(CustomVertex.PositionColoredTextured),
                  6 * CurrentLevel.Walls[w].Walls.Length, RenderDevice, 0,
                  CustomVertex.PositionColoredTextured.Format, Pool.Default);

                // Fill the buffer with vertex data
                CustomVertex.PositionColoredTextured[] CV =
                  new CustomVertex.PositionColoredTextured[6 * CurrentLevel.Walls[w].Walls.Length];

                // Walls with the same sector must be stored in the same buffer, 
                // so they can be dynamically lit
                Dictionary<Wad.Sector, List<Level.Wall>> WallSectorList =
                  new Dictionary<Wad.Sector, List<Level.Wall>>();

                // Separate the indices of walls in this group into groups of the same sector
                List<Level.Wall> Walls;
                // Grouping by sector makes each sector's vertices contiguous in CV, so one
                // SectorComponent can cover them with a single offset and length.
                foreach (Level.Wall wall in CurrentLevel.Walls[w].Walls)
                {
                    // Store in dictionary grouped by sector
                    if (!WallSectorList.TryGetValue(wall.Sector, out Walls))
                    {
                        WallSectorList[wall.Sector] = new List<Level.Wall>();
                        Walls = WallSectorList[wall.Sector];
                    }

                    Walls.Add(wall);
                }

                // Running vertex index into CV across all the sectors of this group.
                int gc = 0;
                foreach (KeyValuePair<Wad.Sector, List<Level.Wall>> p in WallSectorList)
                {
                    List<SectorComponent> VertexList;
                    if (!SectorToVerticesLinkup.TryGetValue(p.Key, out VertexList))
                    {
                        VertexList = new List<SectorComponent>();
                        SectorToVerticesLinkup[p.Key] = VertexList;
                    }

                    // First vertex of the current sector's run.
                    int Run = gc;
                    // Start a new set of walls about a different sector
                    foreach (Level.Wall wall in p.Value)
                    {
                        // Horizontal texture span equals the wall length. Example: a wall from
                        // (0,0) to (128,0) with a 64-wide texture and an X offset of 32 gives TUL
                        // 0.5 and TUR 2.5, so the texture repeats twice starting halfway in.
                        float TexWidth = (float)Math.Sqrt((wall.Start.X - wall.End.X) * (wall.Start.X - wall.End.X) +
                          (wall.Start.Y - wall.End.Y) * (wall.Start.Y - wall.End.Y));
                        // Vertical span in map units; it is negative when the ceiling is below the
                        // floor.
                        float TexHeight = wall.Ceiling - wall.Floor;

                        float TUL = (float)wall.TextureOffset.X / WH.X;
                        float TUR = TUL + TexWidth / WH.X;
                        float TVL = (float)wall.TextureOffset.Y / WH.Y;
                        float TVR = TVL + TexHeight / WH.Y;

                        // Such walls are only logged and are still built.
                        if (wall.Ceiling < wall.Floor)
                            Console.WriteLine("Wall " + wall.ToString() + " appears to be upside down.");

                        float ZT = wall.Ceiling;
                        float ZB = wall.Floor;

                        // A two-sided wall of type 0 is cut to one texture height and gets V from
                        // 0 to 1. Example with ceiling 128, floor 0 and a 64-high texture: it
                        // hangs from the ceiling with the bottom at 64, or, when lower unpegged,
                        // it stands on the floor with the top at 64.
                        if (((wall.Flags & Wad.Line.LineFlags.TwoSided) != 0) &&
                          (wall.Type == 0))
                        {
                            if ((wall.Flags & Wad.Line.LineFlags.LowerUnpegged) == 0)
                                ZB = ZT - WH.Y;
                            else
                                ZT = ZB + WH.Y;

                            TVL = 0;
                            TVR = 1;
                        }

                        // Two triangles, (start-top, end-top, start-bottom) and (start-bottom,
                        // end-top, end-bottom); TVL sits at the top edge and TVR at the bottom.
                        CV[gc].X = wall.Start.X; CV[gc].Y = wall.Start.Y; CV[gc].Z = ZT; CV[gc].Tu = TUL; CV[gc++].Tv = TVL;
                        CV[gc].X = wall.End.X; CV[gc].Y = wall.End.Y; CV[gc].Z = ZT; CV[gc].Tu = TUR; CV[gc++].Tv = TVL;
                        CV[gc].X = wall.Start.X; CV[gc].Y = wall.Start.Y; CV[gc].Z = ZB; CV[gc].Tu = TUL; CV[gc++].Tv = TVR;
                        CV[gc].X = wall.Start.X; CV[gc].Y = wall.Start.Y; CV[gc].Z = ZB; CV[gc].Tu = TUL; CV[gc++].Tv = TVR;
                        CV[gc].X = wall.End.X; CV[gc].Y = wall.End.Y; CV[gc].Z = ZT; CV[gc].Tu = TUR; CV[gc++].Tv = TVL;
                        CV[gc].X = wall.End.X; CV[gc].Y = wall.End.Y; CV[gc].Z = ZB; CV[gc].Tu = TUR; CV[gc++].Tv = TVR;

                        // At this stage light everything alike
                        for (int i = 0; i < 6; i++)
                            CV[gc - 6 + i].Color = (wall.LightLevel) + (wall.LightLevel << 8) + (wall.LightLevel << 16);

                        // Records the index of the quad's first vertex so UpdateEnvironment can
                        // find its six vertices.
                        if (wall.Scrolling)
                            ScrollingWalls.Add(gc - 6);
                    }

                    // Go back to the last buffer location
                    // Create a local list of custom vertices
                    int VertexCount = gc - Run;
                    // Byte length of the run, as SectorComponent expects.
                    int Length = VertexCount * CustomVertex.PositionColoredTextured.StrideSize;

                    // Copies the run out of CV so the lighting effects own a separate array for
                    // this sector.
                    CustomVertex.PositionColoredTextured[] Vertices =
                      new CustomVertex.PositionColoredTextured[gc - Run];

                    // Fill the local list of vertices from the last location
                    for (int i = 0; i < VertexCount; i++)
                        Vertices[i] = CV[i + Run];

                    // Register local list of vertices with sector->vertex hashtable
                    VertexList.Add(new SectorComponent(ta.Geometry, Run * CustomVertex.PositionColoredTextured.StrideSize, Length, Vertices));
                }

                // Send them to the buffer
                GraphicsStream GS = ta.Geometry.Lock(0, 0, 0);
                GS.Write(CV);
                ta.Geometry.Unlock();

                // Example: a group of 4 walls fills 24 vertices, which gives 8 triangles.
                ta.GeometryCount = gc / 3;
                ta.ScrollingWallOffsets = ScrollingWalls.ToArray();

                // The transparent list is drawn after the solid list in DrawWalls.
                if (IsTransparent)
                    TransparentWalls.Add(ta);
                else
                    SolidWalls.Add(ta);
            }
        }

        /// <summary>
        /// Draws every wall group as a triangle list using its current frame, solid groups first
        /// and then transparent ones.
        /// </summary>
        public void DrawWalls()
        {
            // Draw a floor
            RenderDevice.TextureState[0].ColorOperation = TextureOperation.Modulate;
            RenderDevice.TextureState[0].ColorArgument1 = TextureArgument.TextureColor;
            RenderDevice.TextureState[0].ColorArgument2 = TextureArgument.Diffuse;
            RenderDevice.VertexFormat = CustomVertex.PositionColoredTextured.Format;

            // Draw normal walls
            foreach (TextureAnimation ta in SolidWalls)
            {
                // Binds the frame picked by the animation timer.
                RenderDevice.SetTexture(0, ta.TextureList[ta.TextureIndex]);
                RenderDevice.SetStreamSource(0, ta.Geometry, 0);
                RenderDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, ta.GeometryCount);
            }

            // Draw transparent walls
            RenderDevice.RenderState.ZBufferWriteEnable = false;
            for (int i = 0; i < 2; i++)
            {
                foreach (TextureAnimation ta in TransparentWalls)
                {
                    RenderDevice.SetTexture(0, ta.TextureList[ta.TextureIndex]);
                    RenderDevice.SetStreamSource(0, ta.Geometry, 0);
                    RenderDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, ta.GeometryCount);
                }

                RenderDevice.RenderState.ZBufferWriteEnable = true;
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here; the Direct3D buffers and textures are
            // released in DOOM_FormClosing.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a 100-unit-radius sky cylinder of NumSkySlices segments around the origin, plus a
        /// cone cap above and below it, all textured with the level's sky.
        /// </summary>
        public void InitialiseSkyBuffer()
        {
            // The strip uses 2 * (NumSkySlices + 1) = 34 of the 36 vertices.
            SkyBuffer = new VertexBuffer(typeof(CustomVertex.PositionTextured),
              36, RenderDevice, 0, CustomVertex.PositionTextured.Format, Pool.Default);

            SkyBufferCap = new VertexBuffer[2];
            // Each cap is a fan with a centre plus NumSkySlices + 1 ring points, which is 18
            // vertices.
            for (int i = 0; i < 2; i++)
                SkyBufferCap[i] = new VertexBuffer(typeof(CustomVertex.PositionTextured),
                  NumSkySlices + 2, RenderDevice, 0, CustomVertex.PositionTextured.Format, Pool.Default);

            CustomVertex.PositionTextured[] cus = new CustomVertex.PositionTextured[36];
            CustomVertex.PositionTextured[] cusT = new CustomVertex.PositionTextured[NumSkySlices + 2];
            CustomVertex.PositionTextured[] cusB = new CustomVertex.PositionTextured[NumSkySlices + 2];

            string t = "SKY1";
            // Names like E2M5 use the episode digit and give SKY2. MAPnn names give SKY1 below 12,
            // SKY2 from 12 to 20 and SKY3 from 21, so MAP15 gives SKY2. Any other name keeps SKY1.
            if (CurrentLevel.Name.Length == 4 && CurrentLevel.Name[0] == 'E' && CurrentLevel.Name[2] == 'M')
                t = "SKY" + CurrentLevel.Name[1];
            else if (CurrentLevel.Name.Length == 5 && CurrentLevel.Name.StartsWith("MAP"))
            {
                // Convert.ToInt16 throws FormatException if the three characters after "MAP" are
                // not a number.
                short sh = Convert.ToInt16(CurrentLevel.Name.Substring(3));
                
                if (sh >= 12)
                    t = "SKY2";

                if (sh >= 21)
                    t = "SKY3";
            }

            // A null lookup means the WAD has no texture of that name, and the method throws.
            object g = CurrentLevel.WadFile.Textures[t];
            if (g == null)
                throw new Exception("No sky texture in WAD!");

            Wad.WallTexture w = (Wad.WallTexture)g;

            System.IO.MemoryStream MS = new System.IO.MemoryStream();
            w.Texture.Save(MS, System.Drawing.Imaging.ImageFormat.Png);
            MS.Seek(0, System.IO.SeekOrigin.Begin);      
            SkyTexture = TextureLoader.FromStream(RenderDevice, MS);

            // Texture u per slice. Example: a 256-wide sky gives 0.25 per slice, so the 16 slices
            // cover u 0 to 4 and the image repeats four times around.
            float scale = (float)64 / w.Width;

            // All but the last sets
            for (int i = 0; i <= NumSkySlices; i++)
            {
                double a = 2 * Math.PI * i / NumSkySlices;

                // Around the sides
                for (int z = 0; z < 2; z++)
                {
                    // Both vertices of a column share the same position around the circle at
                    // radius 100.
                    cus[i * 2 + z].X = (float)(100 * Math.Sin(a));
                    cus[i * 2 + z].Y = (float)(100 * Math.Cos(a));
                    cus[i * 2 + z].Tu = scale * i;
                }

                // In the strip, odd vertices form the top edge (z 50, v 0) and even vertices the
                // bottom edge (z -30, v 1).
                cus[i * 2 + 1].Z = 50;
                cus[i * 2 + 1].Tv = 0;

                cus[i * 2].Z = -30;
                cus[i * 2].Tv = 1;

                // Skydome
                cusT[cusT.Length - 1 - i].X = cus[i * 2].X;
                cusT[cusT.Length - 1 - i].Y = cus[i * 2].Y;

                // The top ring sits just below the side's top edge, and every top-cap vertex
                // samples texture coordinate (0, 0).
                cusT[i + 1].Z = 49;
                cusT[i + 1].Tu = 0;
                cusT[i + 1].Tv = 0;

                // Floor
                cusB[i + 1].X = cus[i * 2].X;
                cusB[i + 1].Y = cus[i * 2].Y;
                // The bottom ring sits just above the side's bottom edge and samples near v 1 at u
                // 0.
                cusB[i + 1].Z = -29;
                cusB[i + 1].Tu = 0;
                cusB[i + 1].Tv = 0.99999f; // This isn't necessary for D3D, but nice to have
            }

            // The last extra sets
            cusT[0].X = 0;
            cusT[0].Y = 0;
            cusT[0].Z = 200;
            cusT[0].Tu = 0;
            cusT[0].Tv = 0;

            cusB[0].X = 0;
            cusB[0].Y = 0;
            cusB[0].Z = -180;
            cusB[0].Tu = 0;
            cusB[0].Tv = 0.99999f;

            // Offset 0 and size 0 lock each whole buffer for a full write.
            GraphicsStream gs = SkyBuffer.Lock(0, 0, 0);
            gs.Write(cus);
            SkyBuffer.Unlock();

            for (int i = 0; i < 2; i++)
            {
                gs = SkyBufferCap[i].Lock(0, 0, 0);
                gs.Write((i == 0) ? cusT : cusB);
                SkyBufferCap[i].Unlock();
            }
        }

        /// <summary>
        /// Depth writes are off while the sky is drawn, so the sky never hides level geometry drawn
        /// after it; they are switched back on at the end.
        /// </summary>
        public void DrawSky()
        {
            // Draw SkyBuffer + SkyBufferCap

            RenderDevice.RenderState.ZBufferWriteEnable = false;
            RenderDevice.VertexFormat = CustomVertex.PositionTextured.Format;

            RenderDevice.SetTexture(0, SkyTexture);
            for (int i = 0; i < 2; i++)
            {
                RenderDevice.SetStreamSource(0, SkyBufferCap[i], 0);
                // The fan has NumSkySlices triangles around its centre.
                RenderDevice.DrawPrimitives(PrimitiveType.TriangleFan, 0, NumSkySlices); // Our hole it filled in the skybuffer           
            }

            RenderDevice.SetStreamSource(0, SkyBuffer, 0);
            // The strip has 2 * NumSkySlices triangles over 34 vertices.
            RenderDevice.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2 * NumSkySlices);

            RenderDevice.RenderState.ZBufferWriteEnable = true;
        }

        /// <summary>
        /// Creates a windowed hardware device on adapter 0 with a 24-bit depth buffer and 4x
        /// multisampling, plus the sprite renderer. On a DirectXException it logs the error and
        /// returns false; other exceptions are not caught here.
        /// </summary>
        public bool InitialiseDevice()
        {
            try
            {
                // Create our device creation bits
                PresentParameters presentParameters = new PresentParameters();
                presentParameters.Windowed = true;
                presentParameters.SwapEffect = SwapEffect.Discard;
                presentParameters.EnableAutoDepthStencil = true;
                presentParameters.AutoDepthStencilFormat = DepthFormat.D24X8;
                presentParameters.MultiSample = MultiSampleType.FourSamples;

                // Create our device!
                RenderDevice = new Device(0, DeviceType.Hardware, this,
                    CreateFlags.MixedVertexProcessing, presentParameters);
                SpriteRenderer = new Sprite(RenderDevice);

                // Call the method that resets any device state
                RenderDevice.DeviceReset += new EventHandler(RenderDevice_DeviceReset);
                // The handler is called once by hand so the new device gets its states at once,
                // and it is also hooked so the states are applied again after every device reset.
                RenderDevice_DeviceReset(null, null);

                return true;
            }
            catch (DirectXException e)
            {
                Console.WriteLine(e);
                return false;
            }
        }

        private void RenderDevice_DeviceReset(object sender, EventArgs e)
        {
            // Nothing is set until a device exists.
            if (RenderDevice == null)
                return;

            // Turn off culling, so we can see inside the mesh too, highlighting mistakes
            RenderDevice.RenderState.CullMode = Cull.None;

            // Turn off lighting and set up fog so that we cannot see a giant draw distance
            RenderDevice.RenderState.Lighting = false;

            // Turn off the ZBuffer while setting up
            RenderDevice.RenderState.ZBufferEnable = false;

            // Set up black exponential table fog
            RenderDevice.RenderState.FogColor = Color.Black;
            // Exp2 fog keeps a fraction exp(-(distance * density)^2) of the colour. At a distance
            // of 4000, 4000 * 0.00025 = 1, so about 37% of the colour remains.
            RenderDevice.RenderState.FogTableMode = FogMode.Exp2;
            RenderDevice.RenderState.FogDensity = 0.00025f;
            RenderDevice.RenderState.FogEnable = true;

            // Turn on linear filtering on minification and mipmaps of textures
            RenderDevice.SamplerState[0].MinFilter = TextureFilter.Linear;
            // Mipmap levels are blended linearly as well.
            RenderDevice.SamplerState[0].MipFilter = TextureFilter.Linear;

            // Turn on alpha blending and z writing together - allows DOOM to have some
            // transparent textures
            RenderDevice.RenderState.SourceBlend = Blend.SourceAlpha;
            RenderDevice.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            RenderDevice.RenderState.AlphaBlendEnable = true;
            RenderDevice.RenderState.ZBufferEnable = true;

            // Clipping has to be on to allow us to see right off to the horizon, without rendering everything
            RenderDevice.RenderState.Clipping = true;
        }

        /// <summary>
        /// Creates one WorkingThing per level thing and loads each distinct sprite once, caching
        /// the sprite name to its index in SpriteTextures.
        /// </summary>
        public void InitialiseThingTextures()
        {
            // Initialise all the thing textures
            Hashtable SpriteTextureFileSectionHash = new Hashtable();
            SpriteTextures = new List<SpriteTexture>();
            WorkingThings = new List<WorkingThing>();
            foreach (Wad.Thing n in CurrentLevel.Things)
            {
                WorkingThing w = new WorkingThing();
                w.Visible = false;
                // Things without a sprite name, or whose sprite no graphic lump's name starts
                // with, stay invisible with TextureIndex -1, and DrawThings skips them.
                if (!string.IsNullOrEmpty(n.SpriteName))
                {
                    // A null result means this sprite name has not been resolved yet.
                    object i = SpriteTextureFileSectionHash[n.SpriteName];
                    if (i == null)
                    {
                        // Takes the first graphic lump whose name begins with the sprite name. A
                        // failed search is not cached, so later things with the same name search
                        // again.
                        foreach (Wad.Lump l in CurrentLevel.WadFile.Lumps)
                            if (l.Type == Wad.LumpType.Graphic && l.Name.StartsWith(n.SpriteName))
                            {
                                // The index is recorded before the Add, so it equals the position
                                // the new texture takes in the list.
                                SpriteTextureFileSectionHash[n.SpriteName] = SpriteTextures.Count;
                                w.TextureIndex = SpriteTextures.Count;

                                System.IO.MemoryStream MS = new System.IO.MemoryStream();
                                Wad.Graphic Gr = (Wad.Graphic)l.DecodedData;
                                Gr.Image.Save(MS, System.Drawing.Imaging.ImageFormat.Png);
                                MS.Seek(0, System.IO.SeekOrigin.Begin);

                                SpriteTextures.Add(new SpriteTexture(TextureLoader.FromStream(RenderDevice, MS), Gr.Origin, Gr.Image.Width, Gr.Image.Height));
                                break;
                            }
                    }
                    else
                        w.TextureIndex = (int)i;
                    // Visible only when a texture index was found.
                    w.Visible = w.TextureIndex != -1;
                }
                                
                // Every thing is placed at height 0.
                w.Location = new Vector3(n.Position.X, n.Position.Y, 0);
                WorkingThings.Add(w);
            }
        }

        /// <summary>
        /// Draws every visible thing as a billboard sprite at its location, using the device's
        /// current world and view transforms.
        /// </summary>
        public void DrawThings()
        {
            // Gives the sprite renderer the same right-handed world and view as the level, so
            // billboards face the camera.
            SpriteRenderer.SetWorldViewRH(RenderDevice.Transform.World, RenderDevice.Transform.View);
            // The sprites are sorted back to front and alpha blended, placed in object space, and
            // leave the device's render states as they are.
            SpriteRenderer.Begin(SpriteFlags.SortDepthBackToFront | SpriteFlags.AlphaBlend | SpriteFlags.Billboard | SpriteFlags.ObjectSpace | SpriteFlags.DoNotModifyRenderState);
            foreach (WorkingThing w in WorkingThings)
                if (w.Visible)
                    SpriteRenderer.Draw(SpriteTextures[w.TextureIndex].Image, new Vector3(0, 0, -1), w.Location, 0xffffff);
            SpriteRenderer.End();
        }

        /// <summary>
        /// Runs one frame: updates the timers, applies the key-driven motion, then draws sky,
        /// floors, walls and things and presents. Nothing happens if the device was never created.
        /// </summary>
        public void Render()
        {
            if (RenderDevice == null)
                return;

            DateTime Now = DateTime.Now;
            TimeSpan Since = Now - LastFrame;
            TimeSpan SinceFps = Now - LastFps;
            LastFrame = Now;

            // From last second
            if (SinceFps.TotalSeconds >= 1)
            {
                FramesDrawn = 0;
                LastFps = Now;
            }

            // Convert key input to movement
            PlayerView = PlayerView + (float)Since.TotalSeconds * LookSpeed;
            PlayerPosition = PlayerPosition + (float)Since.TotalMilliseconds * MoveSpeed *
              new Vector3((float)Math.Sin(PlayerView), (float)Math.Cos(PlayerView), 0);
            PlayerPosition = PlayerPosition + (float)Since.TotalMilliseconds * HeightSpeed * new Vector3(0, 0, 1);

            // Clear the depth buffer
            RenderDevice.Clear(ClearFlags.ZBuffer, Color.Black, 1.0f, 0);

            // Projection is to do with field of view and aspect ratio - only needs to be done when world is resized, ideally
            RenderDevice.Transform.Projection = Matrix.PerspectiveFovRH((float)Math.PI / 3.5f, 1.75f, 0.1f, 20000);

            // Begin the scene
            RenderDevice.BeginScene();

            // The sky view stands at the origin, so the sky turns with PlayerView but never moves
            // with PlayerPosition.
            RenderDevice.Transform.View = Matrix.LookAtRH(new Vector3(0, 0, 0), new Vector3(
              (float)Math.Sin(PlayerView), (float)Math.Cos(PlayerView), 0), new Vector3(0, 0, 1));

            // Draw the ceiling
            DrawSky();

            // Setup the view transform
            RenderDevice.Transform.View = Matrix.LookAtRH(PlayerPosition, PlayerPosition + new Vector3(
              (float)Math.Sin(PlayerView), (float)Math.Cos(PlayerView), 0), new Vector3(0, 0, 1));
            
            // Draw the floors
            DrawFloors();

            // Draw the walls
            DrawWalls();

            // Draw the things
            DrawThings();

            // End the scene
            RenderDevice.EndScene();

            // Update the screen
            RenderDevice.Present();

            // Counts toward the per-second total reset above.
            FramesDrawn++;
        }

        /// <summary>
        /// Adds a flat lump's decoded bitmap as a new frame, loaded through a PNG stream like the
        /// wall textures; flats get no transparency check.
        /// </summary>
        private void AddFlatToAnimation(ref TextureAnimation ToAddTo, Wad.Lump Texture)
        {
            System.IO.MemoryStream MS = new System.IO.MemoryStream();
            System.Drawing.Bitmap BMP = (Bitmap)Texture.DecodedData;
            BMP.Save(MS, System.Drawing.Imaging.ImageFormat.Png);
            MS.Seek(0, System.IO.SeekOrigin.Begin);

            ToAddTo.TextureList.Add(TextureLoader.FromStream(RenderDevice, MS));
        }

        /// <summary>
        /// Builds one vertex buffer per floor entry from its trapezia, grouped by sector like the
        /// walls, and registers each sector's slice in SectorToVerticesLinkup.
        /// </summary>
        public void InitialiseFloorBuffers()
        {
            Floors = new TextureAnimation[CurrentLevel.Floors.Length];

            // Create a vertex buffer for each 'Floor'
            for (int fl = 0; fl < CurrentLevel.Floors.Length; fl++)
            {
                Floors[fl] = new TextureAnimation();

                // Search the mapping index in the Wad for the name of this texture
                Wad.AnimatedFlat af = null;
                // Uses the first animated-flat sequence that names this floor's texture.
                // TextureIndex is left at 0, so an animated floor starts at the sequence's first
                // frame.
                foreach (Wad.AnimatedFlat New in CurrentLevel.WadFile.AnimatedFlats)
                    if (New.AllTextureNames.Contains(CurrentLevel.Floors[fl].Texture.Name))
                    {
                        af = New;
                        break;
                    }

                // Take this texture - no animation
                if (af == null)
                    AddFlatToAnimation(ref Floors[fl], CurrentLevel.Floors[fl].Texture);
                else
                    foreach (Wad.Lump l in af.AllTextures)
                        AddFlatToAnimation(ref Floors[fl], l);

                // Group the trapezia by sector
                Dictionary<Wad.Sector, List<Level.FloorTrapezium>> TrapeziaGroups = new Dictionary<Wad.Sector, List<Level.FloorTrapezium>>();
                // Grouping by sector makes each sector's trapezia contiguous in CV, so one
                // SectorComponent covers them.
                foreach (Level.FloorTrapezium ft in CurrentLevel.Floors[fl].FloorTrapezia)
                {
                    List<Level.FloorTrapezium> grp;
                    if (!TrapeziaGroups.TryGetValue(ft.Sector, out grp))
                    {
                        TrapeziaGroups[ft.Sector] = new List<Level.FloorTrapezium>();
                        grp = TrapeziaGroups[ft.Sector];
                    }
                    grp.Add(ft);
                }

                // Create buffer
                Floors[fl].Geometry = new VertexBuffer(typeof(CustomVertex.PositionColoredTextured),
                  6 * CurrentLevel.Floors[fl].FloorTrapezia.Count, RenderDevice, 0,
                  CustomVertex.PositionColoredTextured.Format, Pool.Default);

                // Fill the buffer with vertex data
                CustomVertex.PositionColoredTextured[] CV =
                  new CustomVertex.PositionColoredTextured[6 * CurrentLevel.Floors[fl].FloorTrapezia.Count];
                int gc = 0;
                foreach (KeyValuePair<Wad.Sector, List<Level.FloorTrapezium>> p in TrapeziaGroups)
                {
                    List<SectorComponent> VertexList;
                    if (!SectorToVerticesLinkup.TryGetValue(p.Key, out VertexList))
                    {
                        VertexList = new List<SectorComponent>();
                        SectorToVerticesLinkup[p.Key] = VertexList;
                    }

                    int Run = gc;
                    foreach (Level.FloorTrapezium ft in p.Value)
                    {
                        // The offsets start at zero, so the sign flips below leave them zero and
                        // the trapezium's corners are used as they are.
                        float OffsetYL = -0;
                        float OffsetXL = -0;
                        float OffsetYR = 0;
                        float OffsetXR = 0;

                        if (ft.TopLeft.Y < ft.BtmLeft.Y)
                        {
                            OffsetYL *= -1;
                            OffsetXL *= -1;
                        }

                        if (ft.TopLeft.X > ft.TopRight.X)
                        {
                            OffsetYR *= -1;
                            OffsetXR *= -1;
                        }

                        // Set this data on both triangles
                        for (int i = 0; i < 6; i++)
                        {
                            CV[gc + i].Z = ft.Height;
                            CV[gc + i].Color = (ft.LightLevel) + (ft.LightLevel << 8) + (ft.LightLevel << 16);
                        }

                        // All triangles are counter clockwise (Which should be positive GOOD)
                        CV[gc].X = ft.TopLeft.X + OffsetXL; CV[gc].Y = ft.TopLeft.Y + OffsetYL; ++gc;
                        CV[gc].X = ft.TopRight.X + OffsetXR; CV[gc].Y = ft.TopRight.Y + OffsetYL; ++gc;
                        CV[gc].X = ft.BtmRight.X + OffsetXR; CV[gc].Y = ft.BtmRight.Y + OffsetYR; ++gc;
                        CV[gc].X = ft.TopLeft.X + OffsetXL; CV[gc].Y = ft.TopLeft.Y + OffsetYL; ++gc;
                        CV[gc].X = ft.BtmRight.X + OffsetXR; CV[gc].Y = ft.BtmRight.Y + OffsetYR; ++gc;
                        CV[gc].X = ft.BtmLeft.X + OffsetXL; CV[gc].Y = ft.BtmLeft.Y + OffsetYR; ++gc;

                        for (int i = 0; i < 6; i++)
                        {
                            CV[gc - 6 + i].Z = ft.Height;
                            CV[gc - 6 + i].Color = (ft.LightLevel) + (ft.LightLevel << 8) + (ft.LightLevel << 16);
                            // Texture coordinates come from world position with one flat repeat
                            // per 64 units and V flipped. Example: a vertex at (96, 32) gets Tu
                            // 1.5 and Tv 0.5.
                            CV[gc - 6 + i].Tu = CV[gc - 6 + i].X / 64;
                            CV[gc - 6 + i].Tv = 1 - CV[gc - 6 + i].Y / 64;
                        }
                    }

                    // Go back to the last buffer location
                    // Create a local list of custom vertices
                    int VertexCount = gc - Run;
                    // Byte length of this sector's run, matching what SectorComponent expects.
                    int Length = VertexCount * CustomVertex.PositionColoredTextured.StrideSize;

                    CustomVertex.PositionColoredTextured[] Vertices =
                      new CustomVertex.PositionColoredTextured[gc - Run];

                    // Fill the local list of vertices from the last location
                    for (int i = 0; i < VertexCount; i++)
                        Vertices[i] = CV[i + Run];

                    // Register local list of vertices with sector->vertex hashtable
                    VertexList.Add(new SectorComponent(Floors[fl].Geometry, Run * CustomVertex.PositionColoredTextured.StrideSize, Length, Vertices));
                }

                // Send them to the buffer
                GraphicsStream GS = Floors[fl].Geometry.Lock(0, 0, 0);
                // The whole CV array goes into the buffer locked from offset 0.
                GS.Write(CV);
                Floors[fl].Geometry.Unlock();

                // Triangle count, which is the vertex count divided by three.
                Floors[fl].GeometryCount = gc / 3;
            }
        }

        /// <summary>
        /// Draws each floor with its current animation frame. It sets no texture stage states of
        /// its own, so it uses whatever was last set on the device.
        /// </summary>
        public void DrawFloors()
        {
            // Draw the floor
            RenderDevice.VertexFormat = CustomVertex.PositionColoredTextured.Format;
            for (int fl = 0; fl < Floors.Length; fl++)
            {
                RenderDevice.SetTexture(0, Floors[fl].TextureList[Floors[fl].TextureIndex]);
                RenderDevice.SetStreamSource(0, Floors[fl].Geometry, 0);
                RenderDevice.DrawPrimitives(PrimitiveType.TriangleList, 0, Floors[fl].GeometryCount);
            }
        }

        #region Events
        /// <summary>
        /// Each key sets one speed to a fixed value; Render applies it each frame until the key is
        /// released. Escape closes the form.
        /// </summary>
        private void DOOM_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Up: MoveSpeed = 0.7f; break;
                case Keys.Down: MoveSpeed = -0.7f; break;
                case Keys.Left: LookSpeed = -2; break;
                case Keys.Right: LookSpeed = 2; break;
                case Keys.A: HeightSpeed = 0.6f; break;
                case Keys.Z: HeightSpeed = -0.6f; break;
                case Keys.Escape: Close(); break;
            }
        }

        /// <summary>
        /// Releasing either key of a pair zeroes that axis. Example: hold Up, press and release
        /// Down, and the player stops even though Up is still held.
        /// </summary>
        private void DOOM_KeyUp(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Up: case Keys.Down: MoveSpeed = 0; break;
                case Keys.Left: case Keys.Right: LookSpeed = 0; break;
                case Keys.A: case Keys.Z: HeightSpeed = 0; break;
            }
        }
        #endregion

        /// <summary>
        /// Stops the timers before disposing, so no timer tick writes to a buffer that has already
        /// been disposed. Then it disposes each wall and floor buffer and every texture frame.
        /// </summary>
        private void DOOM_FormClosing(object sender, FormClosingEventArgs e)
        {
            Console.WriteLine("Cleaning up.");

            CleanUpUpdateEnvironment();

            // Solid walls, transparent walls and floors each own their geometry buffer and their
            // texture frames.
            foreach (TextureAnimation ta in SolidWalls)
            {
                ta.Geometry.Dispose();
                foreach (Texture t in ta.TextureList)
                    t.Dispose();
            }

            foreach (TextureAnimation ta in TransparentWalls)
            {
                ta.Geometry.Dispose();
                foreach (Texture t in ta.TextureList)
                    t.Dispose();
            }

            foreach (TextureAnimation ta in Floors)
            {
                ta.Geometry.Dispose();
                foreach (Texture t in ta.TextureList)
                    t.Dispose();
            }
        }
    }
}
