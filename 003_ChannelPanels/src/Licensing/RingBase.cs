using System;

namespace ChannelPanels
{
    /// <summary>
    /// Arithmetic in GF(2^(Degree*SequenceLength)), built as polynomials of degree below
    /// SequenceLength over the subfield GF(2^Degree) (log/exp tables of GaloisFieldTables), modulo the
    /// trinomial x^SequenceLength + x^k + 1 of the certificate. An element is a word array: word 0
    /// holds the number of coefficients in use (0 for zero), words 1.. the coefficients, constant term
    /// first. As the callers use them, MultiplyWords adds (XOR) two elements and AddWords multiplies
    /// them; products and squares come back unreduced until Reduce.
    /// </summary>
    internal class RingBase
    {
        public const int Capacity = 386;

        public uint BaseSize;
        public uint Degree;
        public uint ExponentSize;
        public uint SequenceLength;
        public int Counter;

        private readonly uint term;
        private readonly GaloisFieldTables tables;

        public RingBase(ExtendedWordBlock block)
        {
            Degree = block.Word0;
            SequenceLength = block.Word1;
            term = block.Word2;
            tables = new GaloisFieldTables(block.Word0, block.Word3);
            BaseSize = tables.FieldSize;
            ExponentSize = Degree * SequenceLength;
        }

        protected RingBase(RingBase source)
        {
            BaseSize = source.BaseSize;
            Degree = source.Degree;
            ExponentSize = source.ExponentSize;
            SequenceLength = source.SequenceLength;
            Counter = source.Counter;
            term = source.term;
            tables = (GaloisFieldTables)source.tables.Clone();
        }

        private uint MultiplyCoefficients(uint a, uint b)
        {
            if (a == 0 || b == 0)
                return 0;
            return tables.ExpTable[(tables.LogTable[a] + tables.LogTable[b]) % tables.Order];
        }

        private static uint[] Normalize(uint[] words, uint count)
        {
            while (count > 0 && words[count] == 0)
                count--;
            words[0] = count;
            return words;
        }

        /// <summary>
        /// Fills a full-length element from a sequence seeded by Counter, so the base point derived
        /// from one certificate is the same in every run.
        /// </summary>
        public void FillRandom(uint[] words)
        {
            uint state = (uint)Counter++ * 2654435761u + 1u;
            for (uint i = 1; i <= SequenceLength; i++)
            {
                state = state * 1664525u + 1013904223u;
                words[i] = (state >> 16) & (BaseSize - 1);
            }
            Normalize(words, SequenceLength);
        }

        public void LoadWords(BigNumber value, uint[] words)
        {
            BigNumber mask = BigNumber.FromUInt32(BaseSize - 1);
            for (uint i = 1; i <= SequenceLength; i++)
            {
                words[i] = BigNumber.ToUInt32(BigNumber.And(value, mask));
                value = BigNumber.ShiftRight(value, (int)Degree);
            }
            Normalize(words, SequenceLength);
        }

        public BigNumber ExtractValue(uint[] words)
        {
            BigNumber value = BigNumber.FromUInt32(0u);
            for (uint i = words[0]; i >= 1; i--)
                value = BigNumber.Or(BigNumber.ShiftLeft(value, (int)Degree), BigNumber.FromUInt32(words[i]));
            return value;
        }

        /// <summary>Sum of two elements.</summary>
        public uint[] MultiplyWords(uint[] a, uint[] b)
        {
            uint[] result = new uint[Capacity];
            uint count = Math.Max(a[0], b[0]);
            for (uint i = 1; i <= count; i++)
                result[i] = (i <= a[0] ? a[i] : 0u) ^ (i <= b[0] ? b[i] : 0u);
            return Normalize(result, count);
        }

        /// <summary>Product of two elements, unreduced.</summary>
        public uint[] AddWords(uint[] a, uint[] b)
        {
            uint[] result = new uint[Capacity];
            if (a[0] == 0 || b[0] == 0)
                return result;
            for (uint i = 1; i <= a[0]; i++)
                for (uint j = 1; j <= b[0]; j++)
                    result[i + j - 1] ^= MultiplyCoefficients(a[i], b[j]);
            return Normalize(result, a[0] + b[0] - 1);
        }

        /// <summary>Square of an element, unreduced: coefficient i moves to 2i.</summary>
        public uint[] Square(uint[] a)
        {
            uint[] result = new uint[Capacity];
            if (a[0] == 0)
                return result;
            for (uint i = 1; i <= a[0]; i++)
                result[2 * i - 1] = MultiplyCoefficients(a[i], a[i]);
            return Normalize(result, 2 * a[0] - 1);
        }

        /// <summary>Reduces in place by x^p = x^k + 1, from the top coefficient down.</summary>
        public void Reduce(uint[] words)
        {
            for (uint e = words[0]; e > SequenceLength; e--)
            {
                uint c = words[e];
                if (c == 0)
                    continue;
                words[e] = 0;
                words[e - SequenceLength] ^= c;
                words[e - SequenceLength + term] ^= c;
            }
            Normalize(words, Math.Min(words[0], SequenceLength));
        }

        private uint[] Product(uint[] a, uint[] b)
        {
            uint[] result = AddWords(a, b);
            Reduce(result);
            return result;
        }

        private uint[] Squared(uint[] a)
        {
            uint[] result = Square(a);
            Reduce(result);
            return result;
        }

        /// <summary>a^(2^m - 2), the inverse of a nonzero element.</summary>
        public uint[] Invert(uint[] a)
        {
            uint[] result = (uint[])a.Clone();
            for (uint i = 2; i < ExponentSize; i++)
                result = Product(Squared(result), a);
            return Squared(result);
        }

        /// <summary>a^(2^(m-1)), the square root, written into result.</summary>
        public void SquareRoot(uint[] a, uint[] result)
        {
            uint[] root = a;
            for (uint i = 1; i < ExponentSize; i++)
                root = Squared(root);
            CopyWords(root, result);
        }

        /// <summary>Absolute trace (0 or 1): the sum of a^(2^i) for i below m.</summary>
        public uint Trace(uint[] a)
        {
            uint[] power = a;
            uint[] sum = a;
            for (uint i = 1; i < ExponentSize; i++)
            {
                power = Squared(power);
                sum = MultiplyWords(sum, power);
            }
            return sum[0] == 0 ? 0u : sum[1];
        }

        /// <summary>Half-trace for odd m: z with z^2 + z = a when the trace of a is 0.</summary>
        public uint[] HalfTrace(uint[] a)
        {
            uint[] power = a;
            uint[] sum = a;
            for (uint i = 1; i <= (ExponentSize - 1) / 2; i++)
            {
                power = Squared(Squared(power));
                sum = MultiplyWords(sum, power);
            }
            return sum;
        }

        public static bool AreEqual(uint[] a, uint[] b)
        {
            for (uint i = 0; i <= a[0]; i++)
                if (a[i] != b[i])
                    return false;
            return true;
        }

        public static void CopyWords(uint[] source, uint[] destination)
        {
            Array.Copy(source, destination, Math.Min(source.Length, destination.Length));
        }
    }
}
