/*
 * Builds, for a degree up to 16, a primitive polynomial over GF(2) and a table of field-derived
 * counts, then uses them to search for certificates that pair that degree with a small odd prime
 * p. The constructor finds the polynomial with the static helpers, which treat the bits of a
 * BigNumber as GF(2) coefficients (multiply, remainder, gcd, power, irreducibility). It then fills
 * firstOccurrence from GaloisFieldTables and multiplies the sieve primes into primeProduct.
 * TryCertify reads that state: it finds an irreducible trinomial of degree p, forms a large number
 * for each recorded count, strips small factors and writes a qualifying result into a WordBlock.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace ChannelPanels
{
    /// <summary>
    /// GF(2)上の多項式演算を用いた素数性の証明
    /// </summary>
    class PrimalityTester : ICloneable
    {

        private UInt32 degree;
        /// <summary>
        /// Holds the primitive polynomial without its x^degree term, e.g. 3 for x^4+x+1 when degree
        /// is 4.
        /// </summary>
        private UInt32 primitivePolynomial;
        /// <summary>
        /// lowerBound and upperBound are 2^degree ∓ 2·2^((degree+1)/2); for degree 4 that gives 8
        /// and 24.
        /// </summary>
        private UInt32 lowerBound;
        private UInt32 upperBound;
        /// <summary>
        /// firstOccurrence[c − lowerBound] is the smallest m ≥ 1 whose pair-sum count is c, or 0
        /// when no m has that count. It stays null when setup stops early, which makes TryCertify
        /// return false.
        /// </summary>
        private UInt32[] firstOccurrence;
        /// <summary>
        /// Product of all primes from PrimeSieve(1000), used by TryCertify to strip small factors
        /// through repeated gcds.
        /// </summary>
        private BigNumber primeProduct;

        #region "コンストラクタ"

        /// <summary>
        /// プライベート コンストラクタ
        /// </summary>
        private PrimalityTester()
        {
        }//PrimalityTester

        /// <summary>
        /// Cloneインターフェイス用 コンストラクタ
        /// </summary>
        protected PrimalityTester(PrimalityTester source)
        {
            degree = source.degree;
            primitivePolynomial = source.primitivePolynomial;
            lowerBound = source.lowerBound;
            upperBound = source.upperBound;
            // Array.Clone copies the UInt32 elements, so the copy's table does not share storage
            // with the source.
            firstOccurrence = source.firstOccurrence == null ? null : (UInt32[])source.firstOccurrence.Clone();
            primeProduct = source.primeProduct == null ? null : (BigNumber)source.primeProduct.Clone();
        }//PrimalityTester

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public PrimalityTester(UInt32 degree)
        {
            UInt32 fieldSize;
            UInt32 halfPower;

            this.degree = degree;
            fieldSize = (UInt32)1 << (Int32)degree;
            halfPower = (UInt32)1 << (Int32)((degree + 1) / 2);
            // Degrees above 16 leave firstOccurrence null, so this instance can never certify
            // anything.
            if (degree > 16) return;
            firstOccurrence = null;

            #region "原始多項式とテーブルの初期設定"

            primitivePolynomial = FindPrimitivePolynomial(degree);

            // A zero result means no primitive polynomial of this degree was found; setup stops
            // with firstOccurrence null.
            if (primitivePolynomial == 0) return;
            GaloisFieldTables fieldTables =
                new GaloisFieldTables(degree, primitivePolynomial);
            lowerBound = fieldSize - 2 * halfPower;
            upperBound = fieldSize + 2 * halfPower;
            UInt32[] pairSumCounts = fieldTables.PairSumCounts;
            firstOccurrence = new UInt32[(Int32)(upperBound - lowerBound + 1)];
            UInt32 i;
            for (i = lowerBound; i <= upperBound; ++i)
            {
                firstOccurrence[i - lowerBound] = 0;
            }

            UInt32 m;
            for (m = 1; m < fieldSize; ++m)
            {
                // Each count is used directly as an index offset, so every value in PairSumCounts
                // must lie within lowerBound..upperBound.
                i = pairSumCounts[m];
                // Scanning m upward and keeping only the first hit stores the smallest m for each
                // count.
                if (firstOccurrence[i - lowerBound] == 0)
                {
                    firstOccurrence[i - lowerBound] = m;
                }
            }

            #endregion

            #region "小さな素数の積の初期化"

            PrimeSieve sieve = new PrimeSieve(1000);

            primeProduct = BigNumber.Convert(1);
            for (UInt32 j = 0; j < sieve.PrimeCount; ++j)
            {
                primeProduct = BigNumber.Multiply(
                                    primeProduct,
                                    BigNumber.Convert(sieve.Primes[j]));
            }

            #endregion

        }//PrimalityTester

        /// <summary>
        /// デストラクタ
        /// </summary>
        ~PrimalityTester()
        {
        }//~PrimalityTester

        #endregion

        #region "基本的な演算処理を行う関数"

        /// <summary>
        /// 素数判定(試し割り)
        /// </summary>
        private static bool IsSmallPrime(UInt32 value)
        {

            UInt32 divisor;
            // Trial division up to the square root; values 0 and 1 also return true because the
            // loop body never runs.
            for (divisor = 2; divisor * divisor <= value;
                ++divisor)
            {
                if (value % divisor == 0) return false;
            }
            return true;
        }//IsSmallPrime

        /// <summary>
        /// value / modulus の剰余を返す (GF(2)多項式)
        /// </summary>
        private static BigNumber PolyMod(
            BigNumber value,
            BigNumber modulus)
        {
            // val is the degree of the modulus. While the remainder's degree is at least val, the
            // modulus is shifted so its leading bit lines up and is XORed away. Example: 0b1011
            // mod 0b111 XORs 0b1110 to get 0b101, then 0b111 to get 0b10, i.e. x.
            UInt32 val = modulus.BitLength - 1;
            BigNumber c_ret = value;

            UInt32 n;
            while (true)
            {
                n = c_ret.BitLength;
                if (n > val)
                {
                    c_ret = BigNumber.Xor(c_ret,
                        BigNumber.ShiftLeft(modulus, (Int32)n - (Int32)val - 1));
                    continue;
                }
                break;
            }
            return c_ret;
        }//PolyMod

        /// <summary>
        /// left * right (GF(2)多項式の積)
        /// </summary>
        private static BigNumber PolyMultiply(
            BigNumber left,
            BigNumber right)
        {
            BigNumber c_res = BigNumber.Convert(0);

            // Carry-less product: every set bit val of right XORs left shifted by val into the
            // result, e.g. 0b11·0b11 = 0b11 ^ 0b110 = 0b101.
            UInt32 n = right.BitLength;
            for (UInt32 val = 0; val < n; ++val)
            {

                if (right.GetBit(val) != 0)
                {
                    c_res = BigNumber.Xor(
                        c_res,
                        BigNumber.ShiftLeft(left, (Int32)val));
                }
            }
            return c_res;

        }//PolyMultiply

        /// <summary>
        /// left と right の最大公約多項式 (GF(2))
        /// </summary>
        private static BigNumber PolyGcd(
            BigNumber left,
            BigNumber right)
        {
            BigNumber c_res = left;

            // Euclid's algorithm with PolyMod; the last nonzero remainder is the gcd, and a zero
            // right returns left unchanged.
            for (BigNumber length = right; BigNumber.AreNotEqual(length, BigNumber.Convert(0)); )
            {
                BigNumber remainder = PolyMod(c_res, length);
                c_res = length;
                length = remainder;
            }
            return c_res;
        }//PolyGcd

        /// <summary>
        /// 既約多項式の場合はtrue
        /// </summary>
        private static bool IsIrreducible(BigNumber polynomial)
        {

            // c_num runs through x^(2^i) mod polynomial. XOR with 2 subtracts x, and a gcd other
            // than 1 with x^(2^i) − x means a factor of degree dividing i, so the polynomial is
            // reducible. A polynomial of degree 1 skips the loop and counts as irreducible.
            UInt32 n = polynomial.BitLength - 1;
            BigNumber c_num = BigNumber.Convert(2);

            for (UInt32 i = 1; i < n; ++i)
            {
                c_num = PolyMod(PolyMultiply(c_num, c_num), polynomial);
                BigNumber c_res;
                c_res = PolyGcd(
                            BigNumber.Xor(c_num, BigNumber.Convert(2)),
                            polynomial);
                if (BigNumber.AreNotEqual(c_res, BigNumber.Convert(1)))
                {
                    return false;
                }

            }
            return true;

        }//IsIrreducible

        /// <summary>
        /// value ^ exponent % modulus (GF(2)多項式)
        /// </summary>
        private static BigNumber PolyPowMod(
            BigNumber value,
            BigNumber exponent,
            BigNumber modulus)
        {
            BigNumber c_pow = BigNumber.Convert(1);
            UInt32 n = exponent.BitLength;

            // Right-to-left square-and-multiply: value is squared each step, and it is multiplied
            // into c_pow where the exponent bit is set.
            for (UInt32 val = 0; val < n; ++val)
            {
                if (exponent.GetBit(val) != 0)
                {
                    c_pow = PolyMod(PolyMultiply(c_pow, value), modulus);
                }
                value = PolyMod(PolyMultiply(value, value), modulus);
            }
            return c_pow;
        }//PolyPowMod

        /// <summary>
        /// 原始多項式を見つける
        /// </summary>
        private UInt32 FindPrimitivePolynomial(UInt32 targetDegree)
        {
            BigNumber power = BigNumber.PowerOfTwo(targetDegree);

            // Odd values from 2^d+1 up to 2^(d+1) are exactly the degree-d polynomials with
            // constant term 1, tried in increasing order.
            for (BigNumber length = BigNumber.Add(power, BigNumber.Convert(1));
                BigNumber.LessThan(
                    length,
                    BigNumber.Multiply(BigNumber.Convert(2), power));
                length = BigNumber.Add(length, BigNumber.Convert(2)))
            {

                if (IsIrreducible(length))
                {

                    // An irreducible candidate is primitive when x^((2^d−1)/q) ≠ 1 for every prime
                    // q dividing 2^d−1. Trial divisors 2, 3, 5, 7, … find each q, and c_totient
                    // has each q fully divided out once it is tested.
                    BigNumber c_totient = BigNumber.Subtract(power, BigNumber.Convert(1));
                    BigNumber c_1 = BigNumber.Convert(2);
                    while (true)
                    {
                        // The divisor equal to 2^d−1 itself is not tested, because dividing the
                        // order by itself would only ask whether x equals 1.
                        if (BigNumber.AreNotEqual(c_1, BigNumber.Subtract(power, BigNumber.Convert(1))) &&
                            BigNumber.AreEqual(BigNumber.Modulo(c_totient, c_1), BigNumber.Convert(0)))
                        {
                            if (BigNumber.AreEqual(PolyPowMod(BigNumber.Convert(2),
                                            BigNumber.Divide(BigNumber.Subtract(power, BigNumber.Convert(1)), c_1), length),
                                        BigNumber.Convert(1)))
                            {
                                break;
                            }

                            do
                            {
                                c_totient = BigNumber.Divide(c_totient, c_1);
                            } while (BigNumber.AreEqual(BigNumber.Modulo(c_totient, c_1), BigNumber.Convert(0)));

                        }
                        if (BigNumber.Exceeds(c_1, c_totient))
                        {
                            // Worked case d=4: 19 (x^4+x+1) is irreducible, x^5 and x^3 are not 1
                            // for q=3 and q=5, c_totient drops to 1, and 19−16 = 3 is returned.
                            return BigNumber.Convert(BigNumber.Subtract(length, power));
                        }

                        if (BigNumber.AreEqual(c_1, BigNumber.Convert(2)))
                        {
                            c_1 = BigNumber.Convert(3);
                        }
                        else
                        {
                            c_1 = BigNumber.Add(c_1, BigNumber.Convert(2));
                        }

                        // Once c_1² exceeds what is left of the order, the remainder must be
                        // prime, so it becomes the last divisor to test.
                        if (BigNumber.GreaterThan(BigNumber.Multiply(c_1, c_1), c_totient))
                        {
                            c_1 = c_totient;
                        }

                    }

                }
            }
            return 0;
        }//FindPrimitivePolynomial

        #endregion

        /// <summary>
        /// 素数性の証明を試みる
        /// </summary>
        public bool TryCertify(UInt32 prime, WordBlock certificate)
        {
            UInt32 trinomialTerm = 1;

            //primeが3以上の素数でない場合、または次数がprimeで割り切れる場合は抜ける
            if (firstOccurrence == null || prime < 3 || !IsSmallPrime(prime) ||
                degree % prime == 0)
            {
                return false;
            }

            //x^prime + x^trinomialTerm + 1 が既約となる項を探す
            do
            {
                // Tries x^prime + x^k + 1 for k = 1..prime/2; larger k mirror smaller ones,
                // because x^p+x^(p−k)+1 is the reciprocal of x^p+x^k+1 and shares its
                // irreducibility. For prime 5, k=1 factors and k=2 is found.
                if (IsIrreducible(
                            BigNumber.Add(
                                BigNumber.Add(
                                    BigNumber.Convert(1),
                                    BigNumber.PowerOfTwo(trinomialTerm)),
                                BigNumber.PowerOfTwo(prime))
                ))
                {
                    break;
                }
            } while (++trinomialTerm <= prime / 2);
            if (trinomialTerm > prime / 2)
            {
                return false;
            }

            //探索の上限値
            BigNumber c_pw_mod = BigNumber.Convert(1000);
            //証明が見つかった場合true
            bool found = false;
            // Only counts with a recorded smallest m are used, and the candidate is built from
            // 2^(degree·prime).
            for (UInt32 iv = lowerBound; iv <= upperBound; ++iv)
            {
                UInt32 exponentBits = degree * prime;
                UInt32 firstIndex = firstOccurrence[iv - lowerBound];
                if (firstIndex != 0)
                {
                    BigNumber fieldPower = BigNumber.PowerOfTwo(degree);
                    // The candidate is 2^(degree·prime) + 1 minus a ModularPolynomialRing.ModPow
                    // value computed from 2^degree − (iv − 1), 2^degree and prime, then
                    // integer-divided by iv.
                    BigNumber candidate =
                        BigNumber.Subtract(
                            BigNumber.Add(
                                BigNumber.PowerOfTwo(exponentBits), BigNumber.Convert(1)),
                                    ModularPolynomialRing.ModPow(
                                        BigNumber.Subtract(fieldPower, BigNumber.Convert(iv - 1)),
                                        fieldPower, prime));
                    candidate = BigNumber.Divide(candidate, BigNumber.Convert(iv));

                    BigNumber c_exponent = BigNumber.Convert(1);
                    // commonFactor shrinks to each gcd, so later passes only remove primes already
                    // found. Example: candidate 9·5·P gives gcd 15, then gcd(3P, 15) = 3, then
                    // gcd(P, 3) = 1, leaving P with c_exponent 45.
                    BigNumber commonFactor = primeProduct;
                    do
                    {
                        commonFactor = BigNumber.Gcd(candidate, commonFactor);
                        if (BigNumber.AreEqual(commonFactor, BigNumber.Convert(1)))
                        {
                            // Reached only when no prime from the sieve divides the candidate; it
                            // must still pass the probable-prime test and CheckOrder.
                            if (!PrimeSieve.IsProbablePrime(candidate) || ModularPolynomialRing.CheckOrder(0xa,
                                        BigNumber.PowerOfTwo(exponentBits), candidate) == 0)
                            {
                                break;
                            }

                            certificate.Word0 = degree;
                            certificate.Word1 = prime;
                            certificate.Word2 = trinomialTerm;
                            certificate.Word3 = primitivePolynomial;
                            certificate.Word4 = firstIndex;
                            // Word6 holds the product of stripped small factors, which never
                            // exceeds 0xffff here because larger products break out first.
                            certificate.Word5 = (iv - lowerBound) / 2;

                            certificate.Word6 = BigNumber.Convert(c_exponent);


                            found = true;
                            // The found candidate becomes the new bound, so later stripping loops
                            // stop once their candidate is no larger than this one.
                            c_pw_mod = candidate;

                            // A result with cofactor 1 returns at once. Otherwise the search
                            // continues over other counts, and a later result can overwrite the
                            // certificate.
                            if (certificate.Word6 != 1)
                            {
                                break;
                            }
                            return true;
                        }

                        c_exponent = BigNumber.Multiply(c_exponent, commonFactor);
                        if (BigNumber.GreaterThan(c_exponent, BigNumber.Convert(0xffff)))
                        {
                            break;
                        }

                        // Dividing out the common factor repeats while the remaining candidate
                        // stays above the bound (initially 1000).
                        candidate = BigNumber.Divide(candidate, commonFactor);
                    } while (!BigNumber.LessOrEqual(candidate, c_pw_mod));
                }

            }

            // True when at least one certificate was written, even if its cofactor is not 1.
            return found;
        }//TryCertify
        public Object Clone()
        {
            return new PrimalityTester(this);
        }//Clone
    }
}
