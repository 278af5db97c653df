/*
 * Builds small MIDI files from hex text in temporary files, runs them through Program.Main end to
 * end, and compares the written stream as spaced uppercase hex. Helpers layer: FileOf turns hex
 * into a file, Midi wraps track events in header and track chunks, and Run converts and reads the
 * result back. Other tests swap console streams, inspect the drawn PNG images, or check exception
 * messages.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

// Every conversion writes midistart.png and midiend.png into the current folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace midianalyser
{
    public class MidiTests
    {
        static string FileOf(string hex)
        {
            hex = hex.Replace(" ", "");
            string path = Path.GetTempFileName();
            // Each pair of hex digits becomes one byte; an odd trailing digit is dropped by the
            // integer division.
            File.WriteAllBytes(path, Enumerable.Range(0, hex.Length / 2).Select(i => System.Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());
            return path;
        }

        // A file of 500 ticks a quarter note (1 ms a tick at the default tempo); each track is given
        // as its events, delta time first, and gets its end of track appended.
        static string Midi(params string[] tracks)
        {
            // Header chunk: length 6, format 1, the track count as 16 bits, and division 0x01F4 =
            // 500 ticks a quarter note.
            string hex = "4d546864 00000006 0001" + tracks.Length.ToString("x4") + "01f4";

            foreach (string t in tracks)
            {
                string body = t.Replace(" ", "") + "00ff2f00";
                // Chunk length is the body byte count, half the hex digits, as a big-endian 32-bit
                // value.
                hex += "4d54726b" + (body.Length / 2).ToString("x8") + body;
            }

            return FileOf(hex);
        }

        static string Run(string midi, params string[] volume)
        {
            string bin = Path.GetTempFileName();
            // An optional volume string is passed as the third argument.
            Program.Main(new[] { midi, bin }.Concat(volume).ToArray());
            return BitConverter.ToString(File.ReadAllBytes(bin)).Replace("-", " ");
        }

        [Fact]
        public void ConvertsTwoTracksIntoInterleavedChannels()
        {
            // Tempo 2 ms a tick; 3C from 0 to 200 ms and 40 from 100 to 300 ms overlap.
            string song = Midi("00 ff5103 0f4240", "00 c005 00 903c40 32 904050 32 803c00 32 804000");

            Assert.Equal("02 01 81 20 83 05 3C C8 00 82 64 00 81 28 83 05 40 C8 00 80 80", Run(song));
        }

        [Fact]
        public void TempoChangeOfFirstTrackTimesLaterTrack()
        {
            // 250 ticks at 1 ms, then 250 ticks at 2 ms.
            string song = Midi("00 ff5103 07a120 817a ff5103 0f4240", "00 903c40 8374 803c00");

            // EE 02 is 750 with the low byte first.
            Assert.Equal("01 01 81 40 3C EE 02 80", Run(song));
        }

        [Fact]
        public void RunningStatusNoteOnWithoutVelocityEndsPercussionNote()
        {
            // After 99 24 64, the bytes 24 00 reuse status 99 with velocity zero and end the note
            // 0x64 = 100 ms later.
            Assert.Equal("01 01 81 64 83 FF 24 64 00 80", Run(Midi("00 992464 64 2400")));
        }

        [Fact]
        public void VolumeScalesAndIsCapped()
        {
            string song = Midi("00 903c10 0a 803c00 00 903e7f 0a 803e00");

            // 0x10 × 2.5 = 40 = 0x28; 0x7F × 2.5 = 317.5 does not fit a byte and is expected as
            // FF.
            Assert.Equal("01 01 81 28 3C 0A 00 81 FF 3E 0A 00 80", Run(song, "2.5"));
        }

        [Fact]
        public void LongGapIsSplitIntoDelays()
        {
            // 848005 is 4·16384 + 5 = 65541 ticks, more than 16 bits hold, so the expected stream
            // carries two delay entries.
            string song = Midi("00 903c40 0a 803c00 848005 903c40 0a 803c00");

            Assert.Equal("01 01 81 40 3C 0A 00 82 00 00 82 05 00 3C 0A 00 80", Run(song));
        }

        [Fact]
        public void NoteEndingWhereItStartsLastsOneMillisecond()
        {
            string song = Midi("00 903c40 00 803c00 0a 903e40 0a 803e00");

            Assert.Equal("01 01 81 40 3C 01 00 82 09 00 3E 0A 00 80", Run(song));
        }

        [Theory]
        [InlineData("00 f005 7e7f0901f7")] // System Exclusive
        [InlineData("00 ff7f03 000041")] // sequencer-specific meta event, reported as unknown
        public void SkipsSystemExclusiveAndUnknownMetaEvents(string events)
        {
            TextReader input = Console.In;
            // An empty reader keeps any console read during conversion from waiting for input.
            Console.SetIn(new StringReader(""));
            try
            {
                Assert.Equal("01 01 81 40 3C 0A 00 80", Run(Midi(events + " 00 903c40 0a 803c00")));
            }
            finally
            {
                Console.SetIn(input);
            }
        }

        [Fact]
        public void ReportsUnknownControllerAndGoesOn()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Output is captured so the report about the unknown controller can be checked.
            Console.SetOut(output);
            try
            {
                Assert.Equal("01 01 81 40 3C 0A 00 80", Run(Midi("00 903c40 00 b0407f 0a 803c00")));
            }
            finally
            {
                Console.SetOut(console);
            }

            // Controller byte 0x40 is reported in decimal, 64, while its data stays hex.
            Assert.Contains("Unknow Controller: 64 | Data: 7F", output.ToString());
        }

        [Fact]
        public void DrawsChannelsAndFinishedStream()
        {
            // Old images are removed so the assertions see only what this run drew.
            File.Delete("midistart.png");
            File.Delete("midiend.png");

            // 3C from 0 to 200 ms in channel 0, 40 from 100 to 300 ms in channel 1.
            Run(Midi("00 903c40 64 904040 64 803c00 64 804000"));

            // Three deltas of 0x64 at 1 ms a tick make a 300 ms song, matching the width.
            using (Bitmap start = new Bitmap("midistart.png"))
                Assert.Equal(300, start.Width);

            // The player reads the note of channel 1 at tick 101; its pen is red.
            using (Bitmap end = new Bitmap("midiend.png"))
                Assert.Equal(Color.Red.ToArgb(), end.GetPixel(150, 0x40 * 4).ToArgb());
        }

        [Theory]
        [InlineData("52494646 00000006 00010001 01f4", "Start enhält nicht MThd! Keine Mididatei!")]
        [InlineData("4d546864 00000006 00010001 e728", "not supported")]
        [InlineData("4d546864 00000006 00010001 01f4 4d54726c 00000004 00ff2f00", "Track beginnt nicht mit MTrk!")]
        [InlineData("4d546864 00000006 00010001 01f4 4d54726b 00000004 00ff2f01", "0x00 expected")]
        public void RefusesWhatItCannotRead(string hex, string message)
        {
            string path = FileOf(hex);

            // Assert.Throws requires the exact Exception type, not a subclass.
            Assert.Equal(message, Assert.Throws<Exception>(() => new MIDI(path)).Message);
        }
    }
}
