using System;
using System.Numerics;

namespace ChannelPanels
{
    /// <summary>
    /// Arbitrary-precision integer for the licence-key arithmetic, wrapping System.Numerics.BigInteger.
    /// Values the callers keep are non-negative; a difference may go below zero on the way (the trace
    /// recurrence in ModularPolynomialRing.ModPow), so Subtract keeps the sign. Word arrays are most
    /// significant word first. Several names stand for one operation because the callers use them all.
    /// </summary>
    internal class BigNumber : ICloneable
    {
        private BigInteger value;

        public BigNumber()
        {
        }

        private BigNumber(BigInteger value)
        {
            this.value = value;
        }

        public object Clone()
        {
            return new BigNumber(value);
        }

        public uint BitLength
        {
            get
            {
                BigInteger v = BigInteger.Abs(value);
                if (v.IsZero)
                    return 0;
                byte[] bytes = v.ToByteArray();
                int top = bytes.Length - 1;
                while (bytes[top] == 0)
                    top--;
                uint bits = (uint)top * 8;
                for (int b = bytes[top]; b != 0; b >>= 1)
                    bits++;
                return bits;
            }
        }

        /// <summary>Length in bits of the words GetData returns (a multiple of 32).</summary>
        public uint _Length
        {
            get { return (BitLength + 31) / 32 * 32; }
        }

        public void GetData(out uint[] data)
        {
            if (value.Sign < 0)
                throw new ArithmeticException("negative value has no unsigned words");
            data = new uint[_Length / 32];
            BigInteger v = value;
            for (int i = data.Length - 1; i >= 0; i--, v >>= 32)
                data[i] = (uint)(v & uint.MaxValue);
        }

        public void SetData(uint[] data, uint length)
        {
            BigInteger v = BigInteger.Zero;
            for (uint i = 0; i < length; i++)
                v = (v << 32) | data[i];
            value = v;
        }

        public int TestBit(uint bit)
        {
            return (int)((value >> (int)bit) & 1);
        }

        public int GetBit(uint bit)
        {
            return TestBit(bit);
        }

        public override string ToString()
        {
            return value.ToString();
        }

        // arithmetic

        public static BigNumber Add(BigNumber a, BigNumber b) { return new BigNumber(a.value + b.value); }

        public static BigNumber Subtract(BigNumber a, BigNumber b) { return new BigNumber(a.value - b.value); }

        public static BigNumber Multiply(BigNumber a, BigNumber b) { return new BigNumber(a.value * b.value); }

        public static BigNumber Divide(BigNumber a, BigNumber b) { return new BigNumber(BigInteger.Divide(a.value, b.value)); }

        /// <summary>Remainder in 0..m-1 for a positive m, also for a negative a.</summary>
        public static BigNumber Modulo(BigNumber a, BigNumber m)
        {
            BigInteger r = BigInteger.Remainder(a.value, m.value);
            return new BigNumber(r.Sign < 0 ? r + BigInteger.Abs(m.value) : r);
        }

        /// <summary>
        /// Reduction of value by modulus (the licence hash reduced into the signature range); the
        /// name is the callers'. Same as Modulo.
        /// </summary>
        public static BigNumber Power(BigNumber value, BigNumber modulus) { return Modulo(value, modulus); }

        public static BigNumber ModPow(BigNumber b, BigNumber exponent, BigNumber m)
        {
            return Modulo(new BigNumber(BigInteger.ModPow(b.value, exponent.value, m.value)), m);
        }

        public static BigNumber PowerOfTwo(uint n) { return new BigNumber(BigInteger.One << (int)n); }

        public static BigNumber ShiftLeft(BigNumber a, int n) { return new BigNumber(a.value << n); }

        public static BigNumber ShiftRight(BigNumber a, int n) { return new BigNumber(a.value >> n); }

        public static BigNumber And(BigNumber a, BigNumber b) { return new BigNumber(a.value & b.value); }

        public static BigNumber BitwiseAnd(BigNumber a, BigNumber b) { return And(a, b); }

        public static BigNumber Or(BigNumber a, BigNumber b) { return new BigNumber(a.value | b.value); }

        public static BigNumber Xor(BigNumber a, BigNumber b) { return new BigNumber(a.value ^ b.value); }

        public static BigNumber Gcd(BigNumber a, BigNumber b) { return new BigNumber(BigInteger.GreatestCommonDivisor(a.value, b.value)); }

        // comparison

        public static bool LessThan(BigNumber a, BigNumber b) { return a.value < b.value; }

        public static bool LessOrEqual(BigNumber a, BigNumber b) { return a.value <= b.value; }

        public static bool GreaterThan(BigNumber a, BigNumber b) { return a.value > b.value; }

        /// <summary>
        /// a at or above b: the trial division in PrimalityTester.FindPrimitivePolynomial ends on
        /// reaching the cofactor left, which stays equal to it when 2^d - 1 is prime.
        /// </summary>
        public static bool Exceeds(BigNumber a, BigNumber b) { return a.value >= b.value; }

        public static bool Equal(BigNumber a, BigNumber b) { return a.value == b.value; }

        public static bool AreEqual(BigNumber a, BigNumber b) { return Equal(a, b); }

        public static bool NotEqual(BigNumber a, BigNumber b) { return a.value != b.value; }

        public static bool AreNotEqual(BigNumber a, BigNumber b) { return NotEqual(a, b); }

        // conversion

        public static BigNumber FromUInt(uint v) { return new BigNumber(v); }

        public static BigNumber FromUInt32(uint v) { return new BigNumber(v); }

        public static BigNumber Convert(uint v) { return new BigNumber(v); }

        public static BigNumber Convert(int v) { return new BigNumber(v); }

        /// <summary>The low 32 bits.</summary>
        public static uint Convert(BigNumber a) { return (uint)(a.value & uint.MaxValue); }

        public static uint ToUInt32(BigNumber a) { return Convert(a); }
    }
}
