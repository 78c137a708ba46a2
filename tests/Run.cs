using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DOOM.Levels;
using DOOM.WAD;
using Microsoft.DirectX.Direct3D;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DOOM.Tests
{
    /// <summary>
    /// What the tests share: the program's console output, its private state, and its message pump.
    /// </summary>
    static class Run
    {
        public static string CapturingOutput(Action Action)
        {
            TextWriter Original = Console.Out;
            StringWriter Output = new StringWriter();
            Console.SetOut(Output);
            try
            {
                Action();
            }
            finally
            {
                Console.SetOut(Original);
            }
            return Output.ToString();
        }

        /// <summary>
        /// Runs the program with the arguments given. Once its window shows, WhileShown is called
        /// with it and the window is closed. Gives what the program printed.
        /// </summary>
        public static string Main(Action<DOOM> WhileShown, params string[] Arguments)
        {
            using (Timer Closer = new Timer())
            {
                Closer.Interval = 100;
                Closer.Tick += (Sender, E) =>
                {
                    DOOM Game = Application.OpenForms.OfType<DOOM>().LastOrDefault(f => f.Visible);
                    if (Game == null)
                        return;
                    Closer.Stop();
                    WhileShown(Game);
                    Game.Close();
                };
                Closer.Start();
                return CapturingOutput(() => typeof(DOOM).Assembly.EntryPoint.Invoke(null, new object[] { Arguments }));
            }
        }

        /// <summary>
        /// The viewer for the level, built as Program builds it before its music and frame loop.
        /// </summary>
        public static DOOM Viewer(TestWad WadFile, string LevelName = "E1M1")
        {
            DOOM Game = new DOOM();
            Assert.True(Game.InitialiseDevice());
            CapturingOutput(() =>
            {
                Game.WadFile = new Wad(WadFile.Write());
                Game.CurrentLevel = new Level(Game.WadFile, LevelName);
            });
            Game.InitialiseWallBuffers();
            Game.InitialiseFloorBuffers();
            Game.InitialiseThingTextures();
            Game.InitialiseSkyBuffer();
            Game.StartUpdateEnvironment();
            Game.Show();
            return Game;
        }

        /// <summary>
        /// Presses (Down) or releases the key on the viewer's window.
        /// </summary>
        public static void Key(DOOM Game, Keys Key, bool Down)
        {
            typeof(Control).GetMethod(Down ? "OnKeyDown" : "OnKeyUp", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Game, new object[] { new KeyEventArgs(Key) });
        }

        /// <summary>
        /// The viewer's one wall group in its list of solid or transparent walls.
        /// </summary>
        public static object SingleWalls(DOOM Game, string Walls)
        {
            return ((IList)Field(Game, Walls)).Cast<object>().Single();
        }

        /// <summary>
        /// The vertices in a wall or floor group's buffer, read back through a lock.
        /// </summary>
        public static CustomVertex.PositionColoredTextured[] Vertices(object Animation)
        {
            VertexBuffer Buffer = (VertexBuffer)Field(Animation, "Geometry");
            int Count = 3 * (int)Field(Animation, "GeometryCount");
            CustomVertex.PositionColoredTextured[] Read = (CustomVertex.PositionColoredTextured[])Buffer.Lock(0, 0, 0).Read(typeof(CustomVertex.PositionColoredTextured), Count);
            Buffer.Unlock();
            return Read;
        }

        public static object Field(object Owner, string Name)
        {
            return Owner.GetType().GetField(Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Owner);
        }

        /// <summary>
        /// Pumps the window messages, timers included, until Done holds or the seconds pass.
        /// </summary>
        public static bool PumpUntil(Func<bool> Done, double Seconds = 20)
        {
            DateTime End = DateTime.Now.AddSeconds(Seconds);
            while (!Done())
            {
                if (DateTime.Now > End)
                    return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(5);
            }
            return true;
        }
    }
}
