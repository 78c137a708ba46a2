using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DOOM.Tests
{
    public class MusicTests
    {
        // A key press with its volume and its release, a delay of 100 ms, a volume controller on
        // MUS channel 15 and an instrument change on MUS channel 9, then a delay of hours and the
        // end of the score. The timer plays what follows the first delay.
        static readonly byte[] Score = TestWad.Mus(0x10, 0x80 | 60, 100, 0x80, 60, 14, 0x4F, 3, 90, 0xC9, 0, 5, 0xFF, 0xFF, 0x7F, 0x60);
        static readonly byte[] Midi = { 0x90, 60, 100, 0x80, 60, 0, 0xB9, 7, 90, 0xCF, 5 };

        /// <summary>
        /// Runs the level with the songs given and the MIDI device writing to MidiPath, and keeps
        /// its window open until that holds the bytes expected.
        /// </summary>
        static string PlayLevel(string MidiPath, int Expected, params KeyValuePair<string, byte[]>[] Songs)
        {
            TestWad WadFile = new TestWad();
            WadFile.Lumps.InsertRange(0, Songs);
            Environment.SetEnvironmentVariable("WINMM_MIDI_OUT", MidiPath);
            try
            {
                return Run.Main(Game => Run.PumpUntil(() => Expected == 0 || new FileInfo(MidiPath).Length >= Expected), WadFile.Write(), "E1M1");
            }
            finally
            {
                Environment.SetEnvironmentVariable("WINMM_MIDI_OUT", null);
            }
        }

        static KeyValuePair<string, byte[]> Song(string Name, byte[] Data)
        {
            return new KeyValuePair<string, byte[]>(Name, Data);
        }

        [Fact]
        public void PlaysTheLevelsSongAsMidi()
        {
            string MidiPath = Path.GetTempFileName();
            PlayLevel(MidiPath, Midi.Length, Song("D_INTRO", TestWad.Mus(0x90, 40, 0xFF, 0xFF, 0x7F)), Song("D_E1M1", Score));
            Assert.Equal(Midi, File.ReadAllBytes(MidiPath));
        }

        [Fact]
        public void PlaysTheSongCountedByLevelIndexWithoutANamedOne()
        {
            string MidiPath = Path.GetTempFileName();
            PlayLevel(MidiPath, Midi.Length, Song("D_INTRO", Score), Song("D_E1M2", TestWad.Mus(0x90, 40, 0xFF, 0xFF, 0x7F)));
            Assert.Equal(Midi, File.ReadAllBytes(MidiPath));
        }

        [Fact]
        public void StopsTheSongWhenTheViewerCloses()
        {
            string MidiPath = Path.GetTempFileName();
            // A key press and its release, each followed by a delay of 50 ms, looping.
            PlayLevel(MidiPath, 12, Song("D_E1M1", TestWad.Mus(0x90, 0x80 | 60, 100, 7, 0x80, 60, 7)));
            long Played = new FileInfo(MidiPath).Length;
            System.Threading.Thread.Sleep(500);
            Assert.Equal(Played, new FileInfo(MidiPath).Length);
        }

        [Fact]
        public void RunsOnWithoutMusicWhenTheDeviceOrTheSongFails()
        {
            string Output = PlayLevel("/nonexistent/midi", 0, Song("D_E1M1", Score));
            Assert.Contains("Opening MIDI device failed with error MIDIERR_NODEVICE", Output);
            Assert.Contains("Cleaning up.", Output);

            string MidiPath = Path.GetTempFileName();
            Output = PlayLevel(MidiPath, 0, Song("D_E1M1", new byte[] { 0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0, 0, 0, 1, 0, 0x60, 0, 0 }));
            Assert.Contains("File does not have MUS header", Output);
            Assert.Contains("Cleaning up.", Output);
            Assert.Empty(File.ReadAllBytes(MidiPath));

            Output = PlayLevel(MidiPath, 0, Song("D_E1M1", new byte[] { 0x4D, 0x55, 0x53, 0x1A }));
            Assert.Contains("Invalid MUS file", Output);
            Assert.Contains("Cleaning up.", Output);
        }
    }
}
