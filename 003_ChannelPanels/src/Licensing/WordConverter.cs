namespace ChannelPanels
{
    /// <summary>
    /// Big-endian conversion between bytes and 32-bit words: the last byte and the last word are the
    /// least significant, so both arrays hold the same number.
    /// </summary>
    internal static class WordConverter
    {
        public static void ConvertByteArrayToUintArrayBigEndian(byte[] bytes, int offset, int count, out uint[] words)
        {
            words = new uint[(count + 3) / 4];
            for (int i = 0; i < count; i++)
            {
                int fromEnd = count - 1 - i;
                words[words.Length - 1 - fromEnd / 4] |= (uint)bytes[offset + i] << (8 * (fromEnd % 4));
            }
        }

        /// <summary>Writes the low <paramref name="bits"/> bits of the number, rounded up to whole bytes.</summary>
        public static void ConvertUintArrayToByteArrayBigEndian(uint[] words, uint bits, out byte[] bytes)
        {
            bytes = new byte[(bits + 7) / 8];
            for (int j = 0; j < bytes.Length; j++)
            {
                int fromEnd = bytes.Length - 1 - j;
                int w = words.Length - 1 - fromEnd / 4;
                bytes[j] = w >= 0 ? (byte)(words[w] >> (8 * (fromEnd % 4))) : (byte)0;
            }
        }
    }
}
