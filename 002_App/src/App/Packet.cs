/*
 * Decodes and encodes a packet header held as little-endian 16-bit words in a byte buffer. Parse
 * fills the fields from a received buffer, and Type picks the layout: below 3 the tag sits at byte
 * 2, type 2 adds a word at byte 12, and type 3 puts the tag at byte 1 and an extra word at byte 2.
 * The bits in Flags decide which getters may be read, and most of those throw when their bit is
 * clear. WritePacket and WriteHeader write the same layout back.
 */
using System;
using System.Linq;
using System.Net.Sockets;

namespace App
{
    class Packet
    {


        public byte Type;
        public byte Tag;

        /// <summary>
        /// Parse fills this from byte 12 for type 2 and from byte 2 for type 3. It is zero for
        /// other types.
        /// </summary>
        private ushort additionalInfo;
        public ushort Flags;
        public ushort Divisor;
        private ushort sequencePart1;
        private ushort sequencePart2;
        public ushort SampleCount;

        /// <summary>
        /// Bytes before the sample data. Parse sets it to 14 for type 2 and to 12 for all other
        /// types.
        /// </summary>
        public int HeaderLength = 12;

        public Packet()
        {
        }

        public bool HasSampleInfo
        {
            get
            {
                return ((Flags & 0x8000) > 0);
            }
        }
        public bool HasCrc
        {
            get
            {
                return ((Flags & 0x4000) > 0);
            }
        }
        public bool HasQueuedInfo
        {
            get
            {
                return ((Flags & 0x2000) > 0);
            }
        }
        public bool HasDiscardedInfo
        {
            get
            {
                return ((Flags & 0x1000) > 0);
            }
        }

        /// <summary>
        /// Only type 0 keeps the sample width in the low byte of Flags. For example, Flags 0x8010
        /// gives 16.
        /// </summary>
        public ushort BitsPerSample
        {
            get
            {
                if (Type == 0)
                {
                    return (ushort)(Flags & 255);
                }
                else
                {
                    throw new Exception("Packet does not have info about bits per sample");
                }
            }
        }
        /// <summary>
        /// Type 1 with a low Flags byte of 4 and a SampleCount of 10 gives 40. Types other than 1,
        /// 2 and 3 give 0.
        /// </summary>
        public int QueuedPackets
        {
            get
            {
                if (HasQueuedInfo)
                {
                    switch (Type)
                    {
                        case 1:
                            return ((Flags & 255) * SampleCount);
                        case 2:
                            return (additionalInfo * SampleCount);
                        case 3:
                            return (additionalInfo);

                    }
                    return 0;
                }
                else
                    throw new Exception("Packet does not have info about queued packets");

            }
        }
        public ushort DiscardedPackets
        {
            get
            {
                if (HasDiscardedInfo)
                {
                    return (ushort)(Flags & 255);
                }
                else
                    throw new Exception("Packet does not have info about discarded packets");

            }
        }

        /// <summary>
        /// For types below 3 the value is mixed-radix with base Divisor. Part 1 = 3, Divisor = 100
        /// and part 2 = 7 give 307.
        /// </summary>
        public long SequenceNumber
        {
            get
            {
                if (Type < 3)
                    // two 16-bit values
                    return (((long)sequencePart1) * Divisor + sequencePart2);
                else
                    // 1 32-bit value
                    return (sequencePart1 + ((long)sequencePart2 << 16));
            }
            // For types below 3, set Divisor first and make it nonzero. Otherwise the division
            // throws DivideByZeroException.
            set
            {
                if (Type < 3)
                {
                    // two 16-bit values
                    sequencePart1 = (ushort)(value / Divisor);
                    sequencePart2 = (ushort)(value % Divisor);
                }
                else
                {
                    // Type 3 stores the value as a 32-bit number: 131073 (0x20001) splits into a
                    // low part of 1 and a high part of 2.
                    sequencePart1 = (ushort)(value & 0xFFFF);
                    sequencePart2 = (ushort)(value >> 16);
                }
            }
        }

        /// <summary>
        /// For types below 3 this is the largest value the two ushort parts can give, that is 65535
        /// * Divisor + 65535.
        /// </summary>
        public long MaxSequenceNumber
        {
            get
            {
                if (Type < 3)
                    // two 16-bit values
                    return ((long)UInt16.MaxValue * Divisor + UInt16.MaxValue);
                else
                    // 1 32-bit value
                    return UInt32.MaxValue;
            }
        }

        public int CrcPeriod
        {
            get
            {
                if (HasCrc)
                    return (Tag);
                throw new Exception("Attempted to read CRC Period from a non-CRC packet");
            }
        }

        /// <summary>
        /// The buffer must hold at least 12 bytes, or 14 for type 2, or the indexing throws.
        /// </summary>
        public void Parse(byte[] read)
        {
            Type = read[0];
            if (Type < 3)
                Tag = (read[2]);
            else
                Tag = (read[1]);

            Flags = parseUInt16(read, 4);
            Divisor = parseUInt16(read, 6);
            sequencePart1 = parseUInt16(read, 8);
            sequencePart2 = parseUInt16(read, 10);

            if (Type == 2)
            {
                additionalInfo = parseUInt16(read, 12);
                HeaderLength = 14;
            }
            else if (Type == 3)
            {
                additionalInfo = parseUInt16(read, 2);
                HeaderLength = 12;
            }
            else
            {
                additionalInfo = 0;
                HeaderLength = 12;
            }

            int readSize = read.Length;

            // Tags below 8 that appear in the device table take their sample count from it. Other
            // nonzero tags derive it from the payload size: a 112-byte buffer with a 12-byte
            // header and tag 4 gives 100 / 2 / 4 = 12.
            if (Tag < 8 && JagaDevice.SampleRateDivisors.ContainsKey(Tag))
                SampleCount = JagaDevice.SampleRateDivisors[Tag];
            else if (Tag != 0)
            {
                SampleCount = (ushort)((readSize - HeaderLength) / 2 / Tag);
            }
            else
                SampleCount = 0;

        }

        /// <summary>
        /// Each severity level maps to a single bit. For example, a level value of 3 gives the mask
        /// 8.
        /// </summary>
        static public ushort GetFlagMask(SeverityLevel level)
        {
            return (ushort)(1 << ((int)level));
        }

        // composes the packet header in wire format prior to sending
        static public void WriteHeader(
            byte[] read,
            byte type,
            byte tag,
            ushort flags,
            ushort divisor,
            ushort sequencePart1,
            ushort sequencePart2,
            ushort additionalInfo)
        {

            if (type == 3)
            {
                read[0] = type;
                read[1] = tag;
                senduShort(read, 2, additionalInfo);
            }
            else
            {
                // For types below 3, type and tag are written as 16-bit words, so bytes 1 and 3
                // become zero.
                senduShort(read, 0, type);
                senduShort(read, 2, tag);
                // Type 2 also writes byte 12 and 13, so the buffer needs at least 14 bytes.
                if (type == 2)
                    senduShort(read, 12, additionalInfo);
            }
            senduShort(read, 4, flags);
            senduShort(read, 6, divisor);
            senduShort(read, 8, sequencePart1);
            senduShort(read, 10, sequencePart2);
        }

        public static void WritePacket(byte[] read, Packet packet)
        {
            WriteHeader(read, packet.Type, packet.Tag, packet.Flags, packet.Divisor, packet.sequencePart1, packet.sequencePart2, packet.additionalInfo);
        }


        private ushort parseUInt16(byte[] read, int cursor)
        {
            // The low byte comes first: the bytes 0x34 and 0x12 give 0x1234.
            return ((ushort)(read[cursor] + (read[cursor + 1] << 8)));
        }
        private static void senduShort(byte[] read, int cursor, ushort toSend)
        {
            read[cursor++] = (byte)(toSend & 255);
            read[cursor] = (byte)(toSend >> 8);
        }

        /// <summary>
        /// The clone is a memberwise copy. Every field is a value type, so changing the clone
        /// leaves this packet unchanged.
        /// </summary>
        public Packet Clone()
        {
            return ((Packet)this.MemberwiseClone());
        }
    }
}
