/*
 * Reads the MIDI file named by the first argument, converts it with an optional volume factor, and
 * writes the resulting bytes to the second path.
 */
using System;
using System.Globalization;
using System.IO;

namespace midianalyser
{
    class Program
    {
        // midianalyser <song.mid> <out.bin> [volume]
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("midianalyser <song.mid> <out.bin> [volume]");
                return;
            }

            MIDI midi = new MIDI(args[0]);

            // Invariant culture makes a volume such as "2.5" parse with a dot on any locale.
            byte[] bytes = args.Length > 2 ? midi.Convert(double.Parse(args[2], CultureInfo.InvariantCulture)) : midi.Convert();

            File.WriteAllBytes(args[1], bytes);
        }
    }
}
