/*
 * Holds one timed item of the sequencer's output: a played note, a delay that fills a gap in a
 * voice, or a voice's end marker. Which one it is depends on the constructor used, and IsDelay and
 * IsEnd show the choice. Positions and lengths are in milliseconds, and CompareTo orders items by
 * position, then by channel.
 */
using System;

namespace midianalyser
{
    class Note : IComparable
    {
        public byte channel = 0;

        public bool IsEnd = false;
        public bool IsDelay = false;

        public long len;

        public byte note;
        public byte dyn;
        public byte sound;
        public long pos;
        public long end
        {
            get
            {
                return pos + len;
            }
        }

        public Note(long pos, uint len, byte channel)
        {
            this.pos = pos;
            this.len = len;
            this.channel = channel;
            IsDelay = true;
        }
        public Note(long pos, byte channel)
        {
            IsEnd = true;
            this.pos = pos;
            this.channel = channel;
        }
        public Note(byte note, long pos, byte dyn, byte sound)
        {
            this.note = note;
            this.pos = pos;
            this.dyn = dyn;
            this.sound = sound;
        }

        public override string ToString()
        {
            if (IsEnd)
                return "" + pos + " END";

            if (IsDelay)
                return "" + pos + " Delay: " + len;

            return "" + pos + " Note: " + note + " / " + len;
        }

        /// <summary>
        /// Ties on position fall back to channel, so sorting puts items at the same millisecond in
        /// ascending channel order.
        /// </summary>
        public int CompareTo(object note)
        {
            long delta = pos - ((Note)note).pos;

            if (delta > 0)
                return 1;

            if (delta < 0)
                return -1;

            return Math.Sign(channel - ((Note)note).channel);
        }

    }
}
