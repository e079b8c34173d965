namespace ChannelPanels
{
    /// <summary>
    /// Schnorr signatures on the curve of a ModularPolynomialRing. The constructor picks the curve
    /// certificate; the certificates are public curve parameters, no key. A signature is the pair
    /// (e, s): e = reduce(R, message) for R = k·G, s = k − e·d mod n; it verifies when reduce of
    /// s·G + e·Q gives e back. The secure forms reduce e modulo the group order n; the non-secure ones
    /// keep only the low inputLength bits of e.
    /// </summary>
    internal class MontgomeryContext
    {
        public delegate BigNumber ReductionFunction(BigNumber value, BigNumber modulus);

        // Found with PrimalityTester.TryCertify; Secondary and Tertiary are filled in on first use.
        private static readonly ExtendedWordBlock[] Certificates =
        {
            new ExtendedWordBlock { Word0 = 5, Word1 = 11, Word2 = 2, Word3 = 5, Word4 = 2, Word5 = 8, Word6 = 1 },
        };

        private readonly ModularPolynomialRing ring;

        public MontgomeryContext(int curve)
        {
            ExtendedWordBlock block = Certificates[curve];
            lock (block)
            {
                ring = new ModularPolynomialRing(block);
            }
        }

        public NumberPair GenerateSecurePublicKey(BigNumber message, BigNumber privateKey, ReductionFunction reduce)
        {
            return Sign(message, privateKey, reduce, ring.Modulus);
        }

        public NumberPair GenerateNonSecurePublicKey(BigNumber message, BigNumber privateKey, ReductionFunction reduce, uint inputLength)
        {
            return Sign(message, privateKey, reduce, BigNumber.PowerOfTwo(inputLength));
        }

        public bool VerifySecure(BigNumber message, NumberPair signature, BigNumber publicKey, ReductionFunction reduce)
        {
            return Check(message, signature, publicKey, reduce, ring.Modulus);
        }

        public bool VerifyNonSecure(BigNumber message, NumberPair signature, BigNumber publicKey, ReductionFunction reduce, uint inputLength)
        {
            return Check(message, signature, publicKey, reduce, BigNumber.PowerOfTwo(inputLength));
        }

        private NumberPair Sign(BigNumber message, BigNumber privateKey, ReductionFunction reduce, BigNumber range)
        {
            BigNumber n = ring.Modulus;
            BigNumber k = BigNumber.Add(BigNumber.FromUInt32(1u), PrimeSieve.RandomBelow(BigNumber.Subtract(n, BigNumber.FromUInt32(1u))));
            BigNumber e = reduce(Bind(StatePair.CombinePair(k, ring.CurrentElement), message), range);
            BigNumber ed = BigNumber.Multiply(BigNumber.Modulo(e, n), privateKey);
            return new NumberPair(e, BigNumber.Modulo(BigNumber.Subtract(k, ed), n));
        }

        private bool Check(BigNumber message, NumberPair signature, BigNumber publicKey, ReductionFunction reduce, BigNumber range)
        {
            StatePair point = StatePair.XorPair(
                StatePair.CombinePair(signature.Second, ring.CurrentElement),
                StatePair.CombinePair(signature.First, ring.ComputeHalf(publicKey)));
            return BigNumber.Equal(reduce(Bind(point, message), range), signature.First);
        }

        // The compressed point above the 160-bit message hash.
        private static BigNumber Bind(StatePair point, BigNumber message)
        {
            return BigNumber.Or(BigNumber.ShiftLeft(ModularPolynomialRing.ExtractValue(point), 160), message);
        }
    }
}
