/*
 * Declares a hash delegate that takes input and output uint buffers with their bit lengths, plus
 * integer constants.
 */
namespace App
{
    internal delegate uint HashDelegate(uint[] data, uint dataBits, uint[] hashedData, uint hashBits);

    class ConfigConstants
    {
        public
         const int CodeThree = 3;
        public
         const int CodeTwo = 0x02;

        /// <summary>
        /// Sums 3 + 2 + 4, giving 9.
        /// </summary>
        public
         const int CodeNine =
                 CodeThree + CodeTwo + 0x04;

        public
         const int SeedValue = 0x538C6BC0;
    }
}
