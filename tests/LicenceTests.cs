using System;
using System.Numerics;
using System.Text;
using ChannelPanels;
using Xunit;

namespace Tests
{
    public class LicenceTests
    {
        private static BigNumber Big(BigInteger value)
        {
            // BigInteger.ToByteArray is little-endian two's complement, so reversing it puts the
            // most significant byte first, as the big-endian word conversion expects. A
            // non-negative value whose top bit is set carries an extra leading zero byte.
            byte[] bytes = value.ToByteArray();
            Array.Reverse(bytes);
            uint[] words;
            WordConverter.ConvertByteArrayToUintArrayBigEndian(bytes, 0, bytes.Length, out words);
            BigNumber n = new BigNumber();
            n.SetData(words, (uint)words.Length);
            return n;
        }

        private static BigInteger Back(BigNumber value)
        {
            uint[] words;
            value.GetData(out words);
            BigInteger result = BigInteger.Zero;
            // words[0] is taken as the most significant word, the same order Big builds them in.
            foreach (uint w in words)
                result = (result << 32) | w;
            return result;
        }

        private static BigInteger RandomValue(Random random, int maxBytes)
        {
            // Next(1, maxBytes) returns 1 to maxBytes - 1, so the array holds 2 to maxBytes bytes.
            // With maxBytes 40 that is 2 to 40.
            byte[] bytes = new byte[random.Next(1, maxBytes) + 1];
            random.NextBytes(bytes);
            // The last byte is BigInteger's sign byte, so clearing it keeps every value
            // non-negative. Zero can still come out.
            bytes[bytes.Length - 1] = 0;
            return new BigInteger(bytes);
        }

        /// <summary>Division with remainder, modular power and the hash reduction, against BigInteger.</summary>
        [Fact]
        public void BigNumberArithmeticMatchesBigInteger()
        {
            Random random = new Random(5);
            for (int i = 0; i < 200; i++)
            {
                // The + 1 keeps the divisor at least 1. The exponent e may be 0.
                BigInteger a = RandomValue(random, 40), b = RandomValue(random, 20) + 1, e = RandomValue(random, 8);
                Assert.Equal(a / b, Back(BigNumber.Divide(Big(a), Big(b))));
                Assert.Equal(a % b, Back(BigNumber.Modulo(Big(a), Big(b))));
                Assert.Equal(a % b, Back(BigNumber.Power(Big(a), Big(b))));
                Assert.Equal(BigInteger.ModPow(a, e, b), Back(BigNumber.ModPow(Big(a), Big(e), Big(b))));
                // b is at least 1, so a * b - a never goes below zero.
                Assert.Equal(a * b - a, Back(BigNumber.Subtract(BigNumber.Multiply(Big(a), Big(b)), Big(a))));
            }
        }

        /// <summary>Shifts, masks, bit tests and comparisons, against BigInteger.</summary>
        [Fact]
        public void BigNumberBitsAndComparisonsMatchBigInteger()
        {
            Random random = new Random(6);
            for (int i = 0; i < 200; i++)
            {
                BigInteger a = RandomValue(random, 30), b = RandomValue(random, 30);
                int shift = random.Next(0, 100);
                // Values hold at most 29 significant bytes (232 bits), so bits up to 259 reach
                // past the top and TestBit must give 0 there.
                uint bit = (uint)random.Next(0, 260);
                Assert.Equal(a >> shift, Back(BigNumber.ShiftRight(Big(a), shift)));
                Assert.Equal(a << shift, Back(BigNumber.ShiftLeft(Big(a), shift)));
                // 2^shift - 1 masks the low shift bits. A shift of 0 gives a mask of zero.
                Assert.Equal(a & ((BigInteger.One << shift) - 1), Back(BigNumber.And(Big(a), BigNumber.Subtract(BigNumber.PowerOfTwo((uint)shift), BigNumber.FromUInt(1)))));
                Assert.Equal((int)((a >> (int)bit) & 1), Big(a).TestBit(bit));
                // Bit length by repeated halving, so zero has length 0.
                int bits = 0;
                for (BigInteger t = a; t > 0; t >>= 1)
                    bits++;
                Assert.Equal(bits, (int)Big(a).BitLength);
                Assert.Equal(a < b, BigNumber.LessThan(Big(a), Big(b)));
                Assert.Equal(a > b, BigNumber.GreaterThan(Big(a), Big(b)));
                Assert.Equal(a == b, BigNumber.Equal(Big(a), Big(b)));
                Assert.Equal(a <= b, BigNumber.LessOrEqual(Big(a), Big(b)));
            }
        }

        /// <summary>
        /// A Carmichael number passes every Fermat base it does not share a factor with; only the
        /// Miller-Rabin rounds catch it, and they need n - 1 split into 2^s times an odd part.
        /// </summary>
        [Fact]
        public void ProbablePrimeTestRejectsCarmichaelNumber()
        {
            // The factors have the form 6k+1, 12k+1 and 18k+1 with k = 200116.
            BigNumber carmichael = BigNumber.Multiply(BigNumber.Multiply(BigNumber.Convert(1200697u), BigNumber.Convert(2401393u)), BigNumber.Convert(3602089u));
            Assert.False(PrimeSieve.IsProbablePrime(carmichael));
            Assert.True(PrimeSieve.IsProbablePrime(BigNumber.Convert(2401393u)));
        }

        [Theory]
        [InlineData("")]
        [InlineData("ABCDE-FGHIJ-KLMNO")]
        [InlineData("ABCDE-FGHIJ-KLMNO-PQRST-UVWX1")]
        public void LicenseReaderRefusesKeyOfWrongForm(string key)
        {
            // The five-group key differs from the one that decodes in
            // WellFormedKeyDoesNotVerifyWithoutPublicKey only in its last character. ThrowsAny
            // accepts any exception type.
            Assert.ThrowsAny<Exception>(() => new LicenseReader(new LicenseDefinition(), key));
        }

        /// <summary>No public key is shipped, so a well-formed key decodes but never verifies.</summary>
        [Fact]
        public void WellFormedKeyDoesNotVerifyWithoutPublicKey()
        {
            LicenseReader reader = new LicenseReader(new LicenseDefinition(), "ABCDE-FGHIJ-KLMNO-PQRST-UVWX2");
            bool verified;
            // An exception from Verify counts as a refusal, so the test holds whichever way
            // verification fails.
            try { verified = reader.Verify(); }
            catch (Exception) { verified = false; }
            Assert.False(verified);
        }

        /// <summary>
        /// A key pair made here in memory: a signature verifies for its own message and is refused
        /// for another message or when one bit of it is changed.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(29)]
        public void VerifierRefusesSignatureThatDoesNotMatchItsMessage(int inputLength)
        {
            ModularPolynomialRing ring = new ModularPolynomialRing(new ExtendedWordBlock { Word0 = 5, Word1 = 11, Word2 = 2, Word3 = 5, Word4 = 2, Word5 = 8, Word6 = 1 });
            // Adding 1 keeps the secret off zero when RandomBelow returns 0. Nothing here is
            // seeded, so each run signs with a different secret.
            BigNumber secret = BigNumber.Add(BigNumber.FromUInt(1), PrimeSieve.RandomBelow(BigNumber.Subtract(ring.Modulus, BigNumber.FromUInt(1))));
            // The verifier is given only this value derived from the secret, never the secret
            // itself.
            BigNumber published = ModularPolynomialRing.ExtractValue(StatePair.CombinePair(secret, ring.CurrentElement));

            RsaEncryptor signer = new RsaEncryptor();
            signer.SetKey(new RsaKeyParameters { BdsCount = 0, LockTimeWindowTime = 51, BdsTreeHeight = secret });
            signer.SetInputLength(inputLength);
            byte[] message = Encoding.ASCII.GetBytes("licence data");
            byte[] signature;
            int signatureBits;
            signer.Encrypt(message, 0, message.Length, out signature, out signatureBits);

            RsaVerifier verifier = new RsaVerifier();
            // Apart from BdsTreeHeight, the verifier needs the same parameters and input length as
            // the signer.
            verifier.SetKey(new RsaKeyParameters { BdsCount = 0, LockTimeWindowTime = 51, BdsTreeHeight = published });
            verifier.SetInputLength((uint)inputLength);
            Assert.True(verifier.Verify(message, 0, message.Length, signature, 0, signature.Length, signatureBits));

            // This differs from the signed message only in its last character.
            byte[] other = Encoding.ASCII.GetBytes("licence datb");
            Assert.False(verifier.Verify(other, 0, other.Length, signature, 0, signature.Length, signatureBits));
            // This flips one bit of the last signature byte. signatureBits is left unchanged, so
            // only the content differs.
            signature[signature.Length - 1] ^= 4;
            Assert.False(verifier.Verify(message, 0, message.Length, signature, 0, signature.Length, signatureBits));
        }
    }
}
