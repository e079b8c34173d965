using System;

namespace ChannelPanels
{
    /// <summary>
    /// A bit string over a byte array, most significant bit of each byte first, with a read/write
    /// position.
    /// </summary>
    internal class BitBuffer
    {
        private int length;
        private int position;

        public byte[] Data { get; private set; }

        /// <summary>A new buffer of <paramref name="bits"/> bits, all set or all clear.</summary>
        public void Create(int bits, bool setBits)
        {
            Data = new byte[(bits + 7) / 8];
            if (setBits)
            {
                for (int i = 0; i < Data.Length; i++)
                    Data[i] = 0xFF;
            }
            length = bits;
            position = 0;
        }

        /// <summary>Uses <paramref name="data"/> itself as the buffer.</summary>
        public void Attach(byte[] data, int bits)
        {
            Data = data;
            length = bits;
            position = 0;
        }

        /// <summary>Clears every bit and goes back to the start.</summary>
        public void Reset()
        {
            Array.Clear(Data, 0, Data.Length);
            position = 0;
        }

        public void Rewind()
        {
            position = 0;
        }

        public void Skip(int bits)
        {
            Seek(position + bits);
        }

        /// <summary>Writes the first <paramref name="bits"/> bits of source at the position.</summary>
        public void Append(byte[] source, int bits)
        {
            Seek(position + bits);
            for (int i = 0; i < bits; i++)
            {
                int target = position - bits + i;
                int mask = 0x80 >> (target & 7);
                if ((source[i >> 3] & (0x80 >> (i & 7))) != 0)
                    Data[target >> 3] |= (byte)mask;
                else
                    Data[target >> 3] &= (byte)~mask;
            }
        }

        /// <summary>Reads <paramref name="bits"/> bits from the position into the start of target.</summary>
        public void Read(byte[] target, int bits)
        {
            Seek(position + bits);
            Array.Clear(target, 0, (bits + 7) / 8);
            for (int i = 0; i < bits; i++)
            {
                int source = position - bits + i;
                if ((Data[source >> 3] & (0x80 >> (source & 7))) != 0)
                    target[i >> 3] |= (byte)(0x80 >> (i & 7));
            }
        }

        private void Seek(int next)
        {
            if (next > length)
                throw new ArgumentOutOfRangeException("bits", "past the end of the bit buffer");
            position = next;
        }
    }
}
