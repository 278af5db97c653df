/*
 * Collects notes as their start and end times arrive, then Convert packs them into a compact byte
 * stream of one-note-at-a-time voices and saves two images. NoteOn keeps a note open in begin
 * until a matching NoteOff gives it a length and moves it to notes. Convert puts each note into
 * the first voice free at its start, then fills each voice's gaps with delays. It then merges all
 * voices into one time-ordered list and writes that list as bytes. The byte overload of
 * CreateBitmap replays that stream and draws midiend.png, for comparison with midistart.png drawn
 * from the voices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace midianalyser
{
    class Sequenzer
    {
        const int viertel = 32;

        /// <summary>
        /// Command bytes all have the top bit set, while MIDI note numbers are data bytes below
        /// 0x80; this is how a reader tells a note from a command.
        /// </summary>
        public const int END = 0x80;
        public const int VOLUME = END + 1;
        public const int DELAY = END + 2;
        public const int SOUND = END + 3;


        List<Note> notes;
        List<Note> begin;
        long pos;
        
        public Sequenzer()
        {
            notes = new List<Note>();
            begin = new List<Note>();
        }

        //-------------- Noten hinzufügen ---------

        public void NoteOn(byte note, byte dyn,byte channel, byte sound, long time)
        {
            pos = time;

            // Notes on channel index 9 get sound 0xff, in NoteOff too, so they pair only with each
            // other.
            if(channel == 9)
                sound = 0xff;

            begin.Add(new Note(note, pos, dyn, sound));
        }
        public void NoteOff(byte note, byte dyn, byte channel, byte sound, long time)
        {
            if (channel == 9)
                sound = 0xff;

            pos = time;

            // Searches newest first, so open notes of the same pitch and sound close last-in,
            // first-out. Channel is not compared, and a NoteOff with no open match changes
            // nothing.
            for(int i = begin.Count - 1; i >= 0; i--)
            {
                if (begin[i].note == note && begin[i].sound == sound)
                {
                    // A note that ends where it starts lasts 1 ms, as a length of 0 would be read as 0x10000.
                    begin[i].len = Math.Max(time - begin[i].pos, 1);

                    notes.Add(begin[i]);
                    begin.RemoveAt(i);
                    return;
                }
            }
        }

        public void ResetPos()
        {
            pos = 0;
        }

        /// <summary>
        /// Output layout: voice count, a byte 1, then per item END, or DELAY lo hi, or an optional
        /// VOLUME value and optional SOUND value followed by the note number and its length lo hi.
        /// </summary>
        public byte[] Convert(double volume)
        {
            if (notes.Count == 0)
                return new byte[0];

            //Sortieren
            notes.Sort();


            // Notes from NoteOn all still have channel 0, so the sort above orders by start time
            // only. The last list here is always kept empty, so every note finds a voice.
            List<List<Note>> bycanal = new List<List<Note>>(); //Hier kommen die Noten nach Kanälen einsortiert rein

            bycanal.Add(new List<Note>());
            bycanal.Add(new List<Note>());

            bycanal[0].Add(notes[0]);

            //Sortieren der Noten in die channel
            for (int i = 1; i < notes.Count; i++)
            {
                // A note joins the first voice whose last note ends at or before its start.
                // Example: A at 0 lasting 100, B at 50 lasting 100, C at 100 lasting 50. A takes
                // voice 0, B overlaps it and takes voice 1, and C fits voice 0 again, giving two
                // voices.
                for (int k = 0; k < bycanal.Count; k++)
                    if (NoteInsertable(bycanal[k], notes[i]))
                    {
                        notes[i].channel = (byte)k;
                        bycanal[k].Add(notes[i]);

                        if (k == bycanal.Count - 1)
                            bycanal.Add(new List<Note>());

                        break;
                    }
            }

            // Drops the spare voice, which at this point is always the last one and always empty.
            if (bycanal[bycanal.Count - 1].Count == 0)
                bycanal.RemoveAt(bycanal.Count - 1);

            CreateBitmap(bycanal);


            //Pausen einfügen
            List<Note> noten = new List<Note>();

            for(int i = 0; i < bycanal.Count; i++)
            {
                long last = 0;

                for(int k = 0; k < bycanal[i].Count; k++)
                {
                    long bef = bycanal[i][k].pos - last;

                    // A delay is stored in 16 bits, so longer gaps are split. 0x10000 is written
                    // as 00 00, which the reader counts as 65536 steps; a 70000 ms gap becomes
                    // 65536 plus 4464.
                    while(bef >= 0x10000)
                    {
                        noten.Add(new Note(last, 0x10000, bycanal[i][k].channel));
                        last += 0x10000;
                        bef -= 0x10000;
                    }

                    if(bef > 0)
                        noten.Add(new Note(last, (ushort)bef, bycanal[i][k].channel));

                    last = bycanal[i][k].end;

                }
                // Since a voice's notes never overlap and its delays are positive, positions
                // within one voice all differ, so sorting keeps each voice's order.
                bycanal[i].Add(new Note(LastNote(bycanal[i]).end, (byte)i)); //End Marker

                noten.AddRange(bycanal[i]);
            }


            // The stream carries no channel number, so a reader must meet the events in exactly
            // this time-then-channel order.
            noten.Sort();

            //Erstellen der Instrumente aus den Noten
            List<byte> bytes = new List<byte>();

            byte channels = (byte)bycanal.Count;

            bytes.Add(channels);
            bytes.Add(1);

            // Holds the last volume and sound written per voice. Both start at 0, so a first note
            // with sound 0, or whose scaled volume is 0, writes no command.
            byte[] channel_dyn = new byte[256];
            byte[] channel_sound = new byte[256];

            System.Array.Clear(channel_dyn, 0, channel_dyn.Length);
            System.Array.Clear(channel_sound, 0, channel_sound.Length);


            foreach (Note n in noten)
            {
                if (n.IsEnd)
                    bytes.Add(END);
                else if (n.IsDelay) //Delay
                {
                    bytes.Add(DELAY);
                    bytes.Add((byte)(n.len & 0xff));
                    bytes.Add((byte)(n.len >> 8));

                }
                else
                {
                    // The volume is compared in the form dyn*2/channels, but a different
                    // value is emitted. A VOLUME command is only written when the channel's stored
                    // value changes.
                    if (channel_dyn[n.channel] != n.dyn * 2 / channels)
                    {
                        // With dyn 100, 3 voices and volume 1.0, the stored value is 100 * 2 / 3 =
                        // 66, while the written value is 100 / 3 truncated to 33; the written
                        // value is capped at 255.
                        bytes.Add(VOLUME);
                        bytes.Add((byte)Math.Min(n.dyn * volume / channels, 0xff));
                        channel_dyn[n.channel] = (byte)(n.dyn * 2 / channels);
                    }
                    if (channel_sound[n.channel] != n.sound)
                    {
                        bytes.Add(SOUND);
                        bytes.Add(n.sound);
                        channel_sound[n.channel] = n.sound;
                    }

                    bytes.Add(n.note);
                    bytes.Add((byte)(n.len & 0xff));
                    bytes.Add((byte)(n.len >> 8));
                }
            }

            byte[] result = bytes.ToArray();

            CreateBitmap(result);

            return result;
        }

        //-------------------------------------------------------------------------

        private void CreateBitmap(byte[] data)
        {
            int pos = 0;

            int t_counter = data[pos++];
            pos++;

            bool[] play_tracks = new bool[t_counter];
            // Steps left per voice before its next read; starting at 1 makes every voice read on
            // the first step.
            ushort[] delays = new ushort[t_counter];
            
            for (int i = 0; i < t_counter; i++)
            {
                play_tracks[i] = true;
                delays[i] = 1;
            }

            int playing_tracks = t_counter;
            List<Rectangle> rects = new List<Rectangle>();
            List<int> channelof = new List<int>();

            int width = 0;

            byte help;
            int value;

            // Each pass is one millisecond step. Only voices whose countdown reaches 0 read from
            // the shared cursor, and they do so in channel order, which matches the stream's sort
            // order.
            while (playing_tracks > 0)
            {
                width++;

                for (int i = 0; i < t_counter; i++)
                {
                    // A stored 0 wraps to 65535 here instead of reaching 0, so the voice waits
                    // 65536 steps in all.
                    if (!play_tracks[i] || --delays[i] != 0)
                        continue;

                    while (true)
                    {
                        help = data[pos++];

                        // Notes and delays set the voice's next wait and end its turn. VOLUME and
                        // SOUND skip their value and keep reading, and END stops the voice.
                        if ((help & END) == 0 || help == DELAY)
                        {

                            value = data[pos++];
                            value |= data[pos++] << 8;
                            delays[i] = (ushort)value;

                            if ((help & END) == 0) // Note
                            {

                                // Rectangles start at the current step, so they sit one pixel
                                // right of their place in midistart.png.
                                rects.Add(new Rectangle(width, help * 4, value, 4));
                                channelof.Add(i);
                            }

                            break;
                        }

                        if (help == VOLUME || help == SOUND)
                        {
                            pos++;
                            continue;
                        }

                        if (help == END)
                        {
                            playing_tracks--;
                            play_tracks[i] = false;
                        }

                        break;
                    } //while 1

                }//for
            } //while 2

            SaveBitmap(width, rects, channelof, "midiend.png");

        }

        /// <summary>
        /// Draws each voice's notes at their millisecond positions, four pixels per note number,
        /// with the image as wide as the latest note end.
        /// </summary>
        private void CreateBitmap(List<List<Note>> notes)
        {
            List<Rectangle> rects = new List<Rectangle>();
            List<int> channelof = new List<int>();

            int width = 0;

            for (int i = 0; i < notes.Count; i++)
            {
                foreach (Note n in notes[i])
                {
                    width = Math.Max(width, (int)n.end);

                    rects.Add(new Rectangle((int)n.pos, n.note * 4, (int)n.len, 4));
                    channelof.Add(n.channel);

                }
               
            }

            SaveBitmap(width, rects, channelof, "midistart.png");
        }

        /// <summary>
        /// Picks the pen by channel modulo the 11 pens; the 512-pixel height fits note numbers 0 to
        /// 127 at four pixels each.
        /// </summary>
        private void SaveBitmap(int width, List<Rectangle> rects, List<int> channelof, string filename)
        {
            // Under Mono, libgdiplus draws no picture wider than 32767 pixels (a song longer
            // than about 32.7 seconds); the picture is then left out and the conversion goes on.
            try
            {
                Bitmap b = new Bitmap(width, 512);

                Graphics g = Graphics.FromImage(b);

                Pen[] pens = new Pen[] { Pens.Black, Pens.Red, Pens.Green, Pens.Yellow, Pens.Blue, Pens.Orange, Pens.DarkBlue, Pens.DarkGreen, Pens.Gold, Pens.Purple, Pens.Pink };

                for (int i = 0; i < rects.Count; i++)
                {
                    g.DrawRectangle(pens[channelof[i] % pens.Length], rects[i]);
                }

                g.Dispose();

                b.Save(filename);
            }
            catch (Exception e)
            {
                Console.WriteLine(filename + ": " + e.Message);
            }
        }

        /// <summary>
        /// A voice takes a note when it is empty or when its last note ends no later than the note
        /// starts, so touching notes share a voice.
        /// </summary>
        private bool NoteInsertable(List<Note> channel, Note note)
        {
            if (channel.Count == 0)
                return true;

            return LastNote(channel).end <= note.pos;
        }

        private Note LastNote(List<Note> list)
        {
            return list[list.Count - 1];
        }
        
    }
}
