/*
 * Parses a Standard MIDI File held fully in memory and feeds its notes, timed in milliseconds,
 * into a Sequenzer; the public Convert methods return what that Sequenzer produces. The
 * constructor walks the bytes with one cursor, data_pos, which every Read helper advances. It
 * reads the MThd header first, then each MTrk chunk event by event until the chunk's end-of-track
 * meta event. Tempo changes found in any track go into a tempo map shared by all tracks, so tracks
 * read later convert their tick deltas with the tempo events of earlier tracks.
 */
using System;
using System.Collections.Generic;

namespace midianalyser
{
    class MIDI
    {
        const string head = "MThd";
        const string track = "MTrk";

        /// <summary>
        /// Whole file contents; data_pos is the index of the next unread byte.
        /// </summary>
        byte[] data;
        int data_pos;
        Sequenzer sq;

        public MIDI(string filename)
        {
            sq = new Sequenzer();

            using (System.IO.FileStream fs = System.IO.File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                data = new byte[fs.Length];

                fs.Read(data, 0, data.Length);

                fs.Close();
            }
            data_pos = 0;

            // IsNext consumes the four bytes as it compares them, so on success the cursor sits on
            // the header length.
            if (!IsNext(head))
                throw new Exception("Start enhält nicht MThd! Keine Mididatei!");

            //Chunk Load

            uint len = ReadInt();
            uint format = ReadWord(); // wird im Moment ignoriert
            uint tracks = ReadWord();  // auch
            // Ticks per quarter note. A set top bit marks the SMPTE frame-based form, which is
            // rejected.
            ushort timedivision = ReadWord();
            if ((timedivision & 0x8000) != 0)
                throw new Exception("not supported");

            // Each entry is {position in ms where a tempo starts, ms per tick from then on}, added
            // in the order tempo events are read and kept across tracks.
            List<double[]> tempos = new List<double[]>();

            
            // The counter is tested before it is incremented, so the body runs at most tracks
            // times, and it also stops once the cursor reaches the end of the data. Inside the
            // body the name track means this int, which is why the chunk tag is written
            // MIDI.track.
            for (int track = 0; track++ < tracks && data_pos < data.Length; )
            {
                sq.ResetPos();

                //Chunk Load

                byte[] time_signature = new byte[4];

                if (!IsNext(MIDI.track))
                    throw new Exception("Track beginnt nicht mit MTrk!");

                uint bytes = ReadInt();
                double pos = 0;  //Position im Track
                byte sound = 0; // derzeit ausgewähltes Instrument in diesem track
                byte run_command = 0;
                // Index of the first entry in tempos that this track has not yet passed; it starts
                // at 0 for every track.
                int tempo_counter = 0;
                // Default tempo of 500000 microseconds per quarter; with 480 ticks per quarter
                // this gives 500000 / 1000 / 480 ≈ 1.042 ms per tick.
                double tempo = CalcTempo(500000, timedivision);
                bool track_end = false;

                while (!track_end)
                {

                    //Welcher Tick?

                    uint delta = 0;
                    byte b;
                    // The delta is a variable-length quantity of 7 bits per byte, most significant
                    // first, with the top bit set on every byte but the last; 0x81 0x40 gives 1 *
                    // 128 + 64 = 192 ticks.
                    do
                    {
                        b = ReadByte();
                        delta <<= 7;
                        delta |= (byte)(b & 0x7f);
                    } while ((b & 0x80) != 0);

                    double del = delta;

                    // Splits the delta at each tempo change it crosses. Example: 1 ms per tick,
                    // pos 100, delta 50, and an entry {120, 0.5}. The first 20 ticks reach the
                    // change at 120 ms, and the remaining 30 ticks run at 0.5 ms, so pos ends at
                    // 135. An entry this track has just added sits at the current pos, so it is
                    // passed with d = 0.
                    while (tempos.Count > tempo_counter && pos + del * tempo >= tempos[tempo_counter][0])
                    {
                        double d = tempos[tempo_counter][0] - pos; //Ziel der Tempoänderung

                        del -= d / tempo;
                        pos = tempos[tempo_counter][0];
                        tempo = tempos[tempo_counter++][1];
                    }

                    pos += del * tempo;

                    //Welche Art Befehl?
                    b = ReadByte();
                    // Running status: a byte without the top bit is already the first data byte,
                    // so the cursor steps back over it and the last status byte is used again.
                    if ((b & 0x80) == 0)
                    {
                        data_pos--;
                        b = run_command;
                    }
                    else
                        run_command = b;


                    if (b == 0xff)
                    {
                        //Meta Events

                        b = ReadByte(); //Meta Typ
                        

                        switch (b)
                        {

                            case 0x01: //Text
                            case 0x02: //Copyright
                            case 0x03: //name
                            case 0x04: //Instrumentenname
                            case 0x05: //Text to sing
                            case 0x06: //muss man sich fast denken --> Text
                            case 0x07: //Cue
                                {

                                    // The length is a variable-length quantity.
                                    uint len2 = ReadVarLen();

                                    for (int i = 0; i < len2; i++)
                                        ReadByte();

                                }break;

                            // Both skip a length byte and one data byte.
                            case 0x20: //Channel Prefix
                            case 0x21: //Port
                                {

                                    data_pos += 2;

                                } break;

                            case 0x58: // Time Signature
                                {
                                    // Skips the length byte. The four time signature values are
                                    // read into time_signature but not used afterwards.
                                    ReadByte();
                                    for (int i = 0; i < 4; ++i)
                                        time_signature[i] = ReadByte();
                                } break;

                            case 0x59: // Key Signature
                                {
                                    data_pos += 3;
                                } break;

                            // The length byte must be 0; this event is the only way a track's
                            // event loop ends.
                            case 0x2f: //Track Ende
                                {
                                    if (ReadByte() != 0x00)
                                        throw new Exception("0x00 expected");

                                    track_end = true;
                                } break;

                            // After the length byte comes a 24-bit tempo in microseconds per
                            // quarter note. It applies at once in this track and is recorded at
                            // the current position for the tracks read after it.
                            case 0x51:
                                {
                                    ReadByte(); 

                                    tempo = CalcTempo(ReadInt3(), timedivision);

                                    tempos.Add(new double[] { pos, tempo });
                                }break;

                            case 0x54: //SMPTE Offset
                                {

                                    data_pos += 6;

                                } break;


                            // Error with wait set blocks until a line is read from the console,
                            // and only then does parsing go on.
                            default:
                                {
                                    // Error only reports it; its length and data are then skipped.
                                    Error("Unknow Command: " + b.ToString("X"), true);

                                    uint len3 = ReadVarLen();
                                    data_pos += (int)len3;
                                } break;
                        } // Ende auswahl meta command
                    }
                    else //Noten
                    {
                        byte note, note_dyn;

                        // Only the high nibble selects the event; the low nibble is the channel
                        // passed to the sequencer.
                        switch (b & 0xF0)
                        {
                            
                            case 0xa0: //polyphon Key Aftertouch
                                {
                                    data_pos += 2;
                                }break;

                            // A Note On with velocity 0 ends a note, as the MIDI standard allows.
                            // The long cast drops fractions of a millisecond.
                            case 0x90: //Note on
                                {

                                    note = ReadByte();
                                    note_dyn = ReadByte();

                                    if (note_dyn == 0)
                                        sq.NoteOff(note, note_dyn, (byte)(b & 0x0F), sound, (long)pos);
                                    else
                                        sq.NoteOn(note, note_dyn, (byte)(b & 0x0F), sound, (long)pos);

                                    
                                }break;

                            case 0x80: //Note off
                                {

                                    note = ReadByte();

                                    sq.NoteOff(note, ReadByte(), (byte)(b & 0x0F), sound, (long)pos);

                                    
                                }break;

                            case 0xe0: // pitch wheel
                                {
                                    data_pos += 2;
                                } break;

                            case 0xd0: //Channel Pressure
                                {
                                    data_pos++;
                                }break;

                            // The program number becomes the sound for all later notes of this
                            // track, whatever their channel.
                            case 0xc0: //program change
                                {
                                    sound = ReadByte();
                                }break;


                            case 0xb0: //Controller
                                {
                                    byte control = ReadByte();

                                    switch (control)
                                    {
                                        case 0x07: //Volume
                                            {
                                                ReadByte();
                                            } break;

                                        case 0x0a: //Panning
                                            {
                                                ReadByte();
                                            } break;

                                        default:
                                            {
                                                // The value byte is read inside the message
                                                // expression, so the cursor depends on this call
                                                // being made.
                                                Error("Unknow Controller: " + control + " | Data: " + ReadByte().ToString("X"), false);
                                            } break;
                                    }
                                }break;

                            case 0xf0: //System Exclusive (F0, F7)
                                {
                                    // Skips the variable-length size and the data that follows.
                                    uint len4 = ReadVarLen();
                                    data_pos += (int)len4;
                                }break;

                            // Every high nibble from 0x80 to 0xF0 has a case, so this runs only
                            // when running status supplies a byte below 0x80. That happens with
                            // the initial run_command of 0 before any status byte in the track;
                            // one byte is then consumed.
                            default:
                                {


                                    Error("Unknow Command: " + b.ToString("X") + "| Data: " + ReadByte().ToString("X"), true);


                                }break;
                        }

                        

                    } //Ende Noten

                    
                }  //while

            }

        }//konstrutkor


        public byte[] Convert()
        {
            return sq.Convert(1.0);
        }

        public byte[] Convert(double volume)
        {
            return sq.Convert(volume);
        }

        /// <summary>
        /// Turns microseconds per quarter note into milliseconds per tick: 600000 / 1000 / 120 = 5
        /// ms per tick.
        /// </summary>
        private double CalcTempo(uint tempo, int timedivision) //in Millisekunden einer Viertelnote
        {
            return (double)tempo / 1000 / timedivision;
        }

        private void Error(string s, bool wait)
        {
            Console.WriteLine(s);

            if (wait)
                Console.ReadLine();
        }


        /// <summary>
        /// Reading past the end of data throws IndexOutOfRangeException, which ends the parse of a
        /// truncated file.
        /// </summary>
        private byte ReadByte()
        {
            return data[data_pos++];
        }
        /// <summary>
        /// Decodes the same way as the delta loop: 0x83 0x60 gives 3 * 128 + 96 = 480.
        /// </summary>
        private uint ReadVarLen() //variable Länge
        {
            uint d = 0;
            byte b;

            do
            {
                b = ReadByte();
                d = (d << 7) | (uint)(b & 0x7f);
            } while ((b & 0x80) != 0);

            return d;
        }
        private ushort ReadWord() //big Endian
        {
            ushort w = 0;

            for (int i = 0; i < 2; i++)
                w = (ushort)((w << 8) + ReadByte());

            return w;
        }
        private uint ReadInt()
        {
            uint d = 0;

            for (int i = 0; i < 4; i++)
                d = (d << 8) + ReadByte();

            return d;
        }
        /// <summary>
        /// Reads the 24-bit tempo, for example 0x07 0xA1 0x20 gives 500000.
        /// </summary>
        private uint ReadInt3()
        {
            uint d = 0;

            for (int i = 0; i < 3; i++)
                d = (d << 8) + ReadByte();

            return d;
        }
        /// <summary>
        /// Returns false at the first byte that does not match, leaving the cursor just past it.
        /// </summary>
        private bool IsNext(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != ReadByte())
                    return false;
            }

            return true;
        }

        
    }
}
