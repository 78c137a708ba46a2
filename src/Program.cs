/*
 * Starts the viewer from the command line, given a WAD path and a level name. It creates the game
 * window, prepares its device and render buffers, and loads the level. It then picks a music lump
 * for the level and places the player at the level's first-player start. After that it runs
 * update, render and message pumping until the window closes. Music and MIDI failures are printed
 * and skipped, so the level still runs silently.
 */
using System;
using System.Windows.Forms;
using DOOM.Music;
using DOOM.Levels;

namespace DOOM
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Any argument count other than two prints the usage line and exits before a window or
            // device is created.
            if (args.Length != 2)
            {
                System.Console.WriteLine("Usage: DOOM <wad> <level>");
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            using (DOOM game = new DOOM())
            {
                // Returning here leaves the using block, so the game object is still disposed.
                if (!game.InitialiseDevice())
                    return;

                // Initialise the MIDI device
                MidiDevice midiDevice = null;
                try
                {
                    // If MIDI setup throws, midiDevice stays null and the later null check skips
                    // music entirely.
                    midiDevice = new MidiDevice();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.Message);
                }

                // Loads the WAD file
                game.WadFile = new global::DOOM.WAD.Wad(args[0]);
                game.CurrentLevel = new Level(game.WadFile, args[1]);

                game.InitialiseWallBuffers();
                game.InitialiseFloorBuffers();
                game.InitialiseThingTextures();
                game.InitialiseSkyBuffer();
                game.StartUpdateEnvironment();

                // Play music track for level i'th level
                int levelIdx = game.CurrentLevel.LevelIndex;
                global::DOOM.WAD.Wad.Lump song = null;
                foreach (global::DOOM.WAD.Wad.Lump l in game.CurrentLevel.WadFile.Lumps)
                {
                    if (l.Type == global::DOOM.WAD.Wad.LumpType.Song &&
                        l.Name == "D_" + game.CurrentLevel.Name)
                    {
                        song = l;
                        break;
                    }
                }
                // Fallback counts Song lumps in WAD order, decrementing the level index at each
                // one. An index of 3 selects the third Song lump. An index of zero or less never
                // reaches 0, so no song is chosen.
                if (song == null)
                {
                    foreach (global::DOOM.WAD.Wad.Lump l in game.CurrentLevel.WadFile.Lumps)
                    {
                        if (l.Type == global::DOOM.WAD.Wad.LumpType.Song)
                        {
                            levelIdx--;
                            if (levelIdx == 0)
                            {
                                song = l;
                                break;
                            }
                        }
                    }
                }
                // The player is stopped when the frame loop ends, since its timer calls back into it.
                // A song that MusPlayer refuses only prints its message, as a failing device does.
                MusPlayer musPlayer = null;
                if (song != null && midiDevice != null)
                {
                    try
                    {
                        musPlayer = new MusPlayer(midiDevice, song.Data);
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex.Message);
                    }
                }

                // The loop does not break, so if several Player1Start things exist the last one
                // wins; with none, position and view keep their prior values.
                foreach (global::DOOM.WAD.Wad.Thing t in game.CurrentLevel.Things)
                {
                    if (t.Type == global::DOOM.WAD.Wad.Thing.ThingType.Player1Start)
                    {
                        game.PlayerPosition = new Microsoft.DirectX.Vector3(t.Position.X, t.Position.Y, 0);
                        // Converts the thing's angle from degrees to radians and shifts it a
                        // quarter turn back: 90 degrees gives 0 and 0 degrees gives -π/2.
                        game.PlayerView = t.Angle * (float)Math.PI / 180.0f - (float)Math.PI / 2.0f;
                    }
                }

                game.Show();
                // Main game loop
                while (game.Created)
                {
                    game.UpdateEnvironment();
                    game.Render();
                    // Processing window messages here lets a close request clear Created, which
                    // ends the loop.
                    Application.DoEvents();
                }
                if (musPlayer != null)
                {
                    musPlayer.Stop();
                }
            }
        }
    }
}
