using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DOOM.Tests
{
    public class MusicTests
    {
        // A key press with its volume, its release, a volume controller on MUS channel 15 and an
        // instrument change on MUS channel 9, then a delay of hours and the end of the score.
        static readonly byte[] Score = TestWad.Mus(0x10, 0x80 | 60, 100, 0x00, 60, 0x4F, 3, 90, 0xC9, 0, 5, 0xFF, 0xFF, 0x7F, 0x60);
        static readonly byte[] Midi = { 0x90, 60, 100, 0x80, 60, 0, 0xB9, 7, 90, 0xCF, 5 };

        static string PlayLevel(out byte[] MidiOut, params KeyValuePair<string, byte[]>[] Songs)
        {
            return PlayLevel(Path.GetTempFileName(), out MidiOut, Songs);
        }

        static string PlayLevel(string MidiPath, out byte[] MidiOut, params KeyValuePair<string, byte[]>[] Songs)
        {
            TestWad WadFile = new TestWad();
            WadFile.Lumps.InsertRange(0, Songs);
            Environment.SetEnvironmentVariable("WINMM_MIDI_OUT", MidiPath);
            try
            {
                string Output = Run.Main(Game => { }, WadFile.Write(), "E1M1");
                MidiOut = File.Exists(MidiPath) ? File.ReadAllBytes(MidiPath) : null;
                return Output;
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
            byte[] Played;
            PlayLevel(out Played, Song("D_INTRO", TestWad.Mus(0x90, 40, 0xFF, 0xFF, 0x7F)), Song("D_E1M1", Score));
            Assert.Equal(Midi, Played);
        }

        [Fact]
        public void PlaysTheSongCountedByLevelIndexWithoutANamedOne()
        {
            byte[] Played;
            PlayLevel(out Played, Song("D_INTRO", Score), Song("D_E1M2", TestWad.Mus(0x90, 40, 0xFF, 0xFF, 0x7F)));
            Assert.Equal(Midi, Played);
        }

        [Fact]
        public void RunsOnWithoutMusicWhenTheDeviceOrTheSongFails()
        {
            byte[] Played;
            string Output = PlayLevel("/nonexistent/midi", out Played, Song("D_E1M1", Score));
            Assert.Contains("Opening MIDI device failed with error MIDIERR_NODEVICE", Output);
            Assert.Contains("Cleaning up.", Output);

            Output = PlayLevel(out Played, Song("D_E1M1", new byte[] { 0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0, 0, 0, 1, 0, 0x60, 0, 0 }));
            Assert.Contains("File does not have MUS header", Output);
            Assert.Contains("Cleaning up.", Output);
            Assert.Empty(Played);

            Output = PlayLevel(out Played, Song("D_E1M1", new byte[] { 0x4D, 0x55, 0x53, 0x1A }));
            Assert.Contains("Invalid MUS file", Output);
            Assert.Contains("Cleaning up.", Output);
        }
    }
}
