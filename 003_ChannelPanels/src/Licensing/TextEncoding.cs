using System;

namespace ChannelPanels
{
    /// <summary>
    /// Five bits per character (ResponseStatus.Success keys), RFC 4648 base-32 alphabet, most
    /// significant bit first; lower case is read as upper case.
    /// </summary>
    internal static class TextEncoding
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static byte[] Decode(string text, int start, int count)
        {
            byte[] result = new byte[(count * 5 + 7) / 8];
            for (int i = 0; i < count; i++)
            {
                int value = Alphabet.IndexOf(char.ToUpperInvariant(text[start + i]));
                if (value < 0)
                    throw new FormatException("invalid license key (character '" + text[start + i] + "')");
                for (int b = 0; b < 5; b++)
                {
                    if ((value & (0x10 >> b)) != 0)
                    {
                        int bit = i * 5 + b;
                        result[bit >> 3] |= (byte)(0x80 >> (bit & 7));
                    }
                }
            }
            return result;
        }
    }
}
