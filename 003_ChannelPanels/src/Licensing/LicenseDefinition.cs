using System;
using System.Collections.Generic;
using System.Text;

namespace ChannelPanels
{
    /// <summary>
    /// Layout of a licence key for LicenseReader: 25 base-32 characters in five groups of five, data
    /// bits then signature bits. No public key is shipped (PublicKey stays null), so Verify accepts
    /// no key.
    /// </summary>
    internal class LicenseDefinition
    {
        public int HeaderBits = 0;
        public int DataBits = 45;
        public int SignatureBits = 80;
        public int HashBits = 51;
        public int GroupLength = 5;
        public int GroupCount = 5;
        public string Prefix = "";
        public string Suffix = "";
        public string GroupSeparator = "-";
        public ResponseStatus Encoding = ResponseStatus.Success;
        public RsaKeyParameters PublicKey;
        public LicenseFieldSet HeaderFields = new LicenseFieldSet();
        public LicenseFieldSet DataFields = new LicenseFieldSet();
    }

    /// <summary>
    /// Named bit fields over a BitBuffer that is attached for each access. An int, a date (days since
    /// 2000-01-01) or text (UTF-8) is held in the field's low bits.
    /// </summary>
    internal class LicenseFieldSet
    {
        private static readonly DateTime Epoch = new DateTime(2000, 1, 1);
        private readonly Dictionary<string, int[]> fields = new Dictionary<string, int[]>();
        private BitBuffer buffer;

        /// <summary>Declares a field of <paramref name="bits"/> bits at bit <paramref name="offset"/>.</summary>
        public void Define(string name, int offset, int bits)
        {
            fields[name] = new[] { offset, bits };
        }

        public void Attach(BitBuffer bits) { buffer = bits; }

        public void Detach() { buffer = null; }

        public void Set(string name, byte[] value)
        {
            int[] field = Field(name);
            byte[] bytes = new byte[(field[1] + 7) / 8];
            Array.Copy(value, bytes, Math.Min(value.Length, bytes.Length));
            buffer.Rewind();
            buffer.Skip(field[0]);
            buffer.Append(bytes, field[1]);
        }

        public void Set(string name, int value)
        {
            int bits = Field(name)[1];
            uint aligned = bits >= 32 ? (uint)value : (uint)value << (32 - bits);
            Set(name, new[] { (byte)(aligned >> 24), (byte)(aligned >> 16), (byte)(aligned >> 8), (byte)aligned });
        }

        public void Set(string name, string value) { Set(name, Encoding.UTF8.GetBytes(value)); }

        public void Set(string name, DateTime value) { Set(name, (int)(value.Date - Epoch).TotalDays); }

        public byte[] GetBytes(string name)
        {
            int[] field = Field(name);
            byte[] bytes = new byte[(field[1] + 7) / 8];
            buffer.Rewind();
            buffer.Skip(field[0]);
            buffer.Read(bytes, field[1]);
            return bytes;
        }

        public int GetInt(string name)
        {
            int bits = Math.Min(Field(name)[1], 32);
            byte[] b = GetBytes(name);
            uint value = 0;
            for (int i = 0; i < 4; i++)
                value = value << 8 | (i < b.Length ? b[i] : 0u);
            return (int)(value >> (32 - bits));
        }

        public DateTime GetDate(string name) { return Epoch.AddDays(GetInt(name)); }

        private int[] Field(string name)
        {
            int[] field;
            if (!fields.TryGetValue(name, out field))
                throw new ArgumentException("no licence field " + name);
            return field;
        }
    }
}
