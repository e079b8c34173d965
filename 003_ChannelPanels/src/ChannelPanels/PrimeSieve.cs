/*
 * Finds primes among BigNumber values by combining a small-prime table with probabilistic tests.
 * The constructor sieves the primes below a limit into Primes. The search methods then use that
 * table to strike multiples of small primes from a window of candidates before running the costly
 * tests. IsProbablePrime chains a Fermat check over bases 2, 3, 5 and 7 with 100 random-witness
 * rounds, whose witnesses come from RandomBelow.
 */
using System;

namespace ChannelPanels {

    internal class PrimeSieve {
        public PrimeSieve()
            : this(2000) {
        }

        /// <summary>
        /// Counts primes while striking multiples, then copies the surviving indices from 2 to
        /// limit−1 into Primes; for limit 10 that gives 2, 3, 5, 7 and PrimeCount 4.
        /// </summary>
        public PrimeSieve(uint limit) {
            uint num = 2U;
            sbyte[] array = new sbyte[limit + 1U];
            for (uint index = 0U; index <= limit; ++index) {
                array[(int)index] = (sbyte)1;
            }
            this.PrimeCount = 0U;
            while (true) {
                // Striking stops below limit, so array[limit] stays 1 and ends this skip; reaching
                // it breaks the outer loop.
                while (array[(int)num] == (sbyte)0) {
                    ++num;
                }
                if (num != limit) {
                    this.PrimeCount++;
                    for (uint index = num * 2U; index < limit; index += num) {
                        array[(int)index] = (sbyte)0;
                    }
                    ++num;
                } else {
                    break;
                }
            }
            this.Primes = new uint[(int)this.PrimeCount];
            // Reset so the fill loop can reuse PrimeCount as its write position.
            this.PrimeCount = 0U;
            for (uint index = 2U; index < limit; ++index) {
                if (array[(int)index] != (sbyte)0) {
                    this.Primes[(int)this.PrimeCount] = index;
                    this.PrimeCount++;
                }
            }
        }

        /// <summary>
        /// Shared by every instance; RandomBelow locks on it because Random is not thread-safe.
        /// </summary>
        private static Random random = new Random();
        public uint PrimeCount;
        public uint[] Primes;

        ~PrimeSieve() {
        }

        /// <summary>
        /// Sieves 1000 consecutive values from candidate, then walks them, running IsProbablePrime
        /// only where no small prime divides; each step adds 1 to candidate, so the next window
        /// starts just past a failed one.
        /// </summary>
        public BigNumber NextProbablePrime(
          BigNumber candidate) {
            uint num1 = 1000;
            sbyte[] numArray = new sbyte[(int)num1];
            while (true) {
                for (uint index1 = 0U; index1 < num1; ++index1) {
                    numArray[(int)index1] = (sbyte)1;
                }
                for (uint index1 = 0U; index1 < this.PrimeCount; ++index1) {
                    uint prime = this.Primes[(int)index1];
                    // Offset of the first multiple of prime at or after candidate: for candidate
                    // 100 and prime 7, 100 mod 7 is 2, so offsets 5, 12, 19 (105, 112, 119) are
                    // struck.
                    uint index2 = BigNumber.Convert(BigNumber.Modulo(candidate, BigNumber.Convert(prime)));
                    if (index2 != 0U) {
                        index2 = prime - index2;
                    }
                    while (index2 < num1) {
                        numArray[(int)index2] = (sbyte)0;
                        index2 += prime;
                    }
                }
                for (uint index1 = 0U; index1 < num1; ++index1) {
                    if (numArray[(int)index1] != (sbyte)0 && PrimeSieve.IsProbablePrime(candidate)) {
                        return candidate;
                    }
                    candidate = BigNumber.Add(candidate, BigNumber.Convert(1U));
                }
            }
        }

        /// <summary>
        /// Divides each small prime out of number as often as it goes, collecting the removed
        /// factors in factorProduct. Returns true when number is itself one of those primes, and
        /// false once the cofactor falls below bound. Otherwise it tests the remaining cofactor
        /// with IsProbablePrime.
        /// </summary>
        public bool PassesSieveTest(
          BigNumber number,
          BigNumber factorProduct,
          BigNumber bound) {
            factorProduct = BigNumber.Convert(1U);
            for (uint index = 0U; index < this.PrimeCount; ++index) {
                uint prime = this.Primes[(int)index];
                while (BigNumber.Equal(BigNumber.Modulo(number, BigNumber.Convert(prime)), BigNumber.Convert(0U))) {
                    if (BigNumber.Equal(number, BigNumber.Convert(prime)))
                        return true;
                    number = BigNumber.Divide(number, BigNumber.Convert(prime));
                    factorProduct = BigNumber.Multiply(factorProduct, BigNumber.Convert(prime));
                    if (BigNumber.LessThan(number, bound))
                        return false;
                }
            }
            return IsProbablePrime(number);
        }

        private BigNumber NextSophieGermainPrime(
          BigNumber candidate) {
            return this.NextSophieGermainPrime(candidate, BigNumber.Convert(0U));
        }

        /// <summary>
        /// Looks for a candidate where both candidate and 2·candidate+1 pass, sieving 40000
        /// candidates and their doubled values, then applying the base-2 check before
        /// IsProbablePrime.
        /// </summary>
        private BigNumber NextSophieGermainPrime(
          BigNumber candidate,
          BigNumber unused) {
            uint num1 = 40000;
            sbyte[] numArray1 = new sbyte[(int)num1];
            sbyte[] numArray2 = new sbyte[2U * num1];
            while (true) {
                for (uint index1 = 0U; index1 < num1; ++index1) {
                    numArray1[(int)index1] = (sbyte)1;
                }
                for (uint index1 = 0U; index1 < 2U * num1; ++index1) {
                    numArray2[(int)index1] = (sbyte)1;
                }
                for (uint index1 = 0U; index1 < this.PrimeCount; ++index1) {
                    uint prime = this.Primes[(int)index1];
                    uint index2 = BigNumber.Convert(BigNumber.Modulo(candidate, BigNumber.Convert(prime)));
                    if (index2 != 0U) {
                        index2 = prime - index2;
                    }
                    while (index2 < num1) {
                        numArray1[(int)index2] = (sbyte)0;
                        index2 += prime;
                    }
                    // Since 2(candidate+i)+1 equals (2·candidate+1)+2i, this array is indexed by
                    // twice the candidate offset, hence numArray2[index1 * 2] below.
                    uint index3 = BigNumber.Convert(BigNumber.Modulo(BigNumber.Add(BigNumber.Multiply(candidate, BigNumber.Convert(2U)), BigNumber.Convert(1U)), BigNumber.Convert(prime)));
                    if (index3 != 0U) {
                        index3 = prime - index3;
                    }
                    while (index3 < 2U * num1) {
                        numArray2[(int)index3] = (sbyte)0;
                        index3 += prime;
                    }
                }
                for (uint index1 = 0U; index1 < num1; ++index1) {
                    if (numArray1[(int)index1] != (sbyte)0 && numArray2[(int)index1 * 2] != (sbyte)0 && (PrimeSieve.PassesFermatBase2(candidate) && PrimeSieve.PassesFermatBase2(BigNumber.Add(BigNumber.Multiply(candidate, BigNumber.Convert(2U)), BigNumber.Convert(1U)))) && (PrimeSieve.IsProbablePrime(candidate) && PrimeSieve.IsProbablePrime(BigNumber.Add(BigNumber.Multiply(candidate, BigNumber.Convert(2U)), BigNumber.Convert(1U)))))
                        return candidate;
                    candidate = BigNumber.Add(candidate, BigNumber.Convert(1U));
                }
            }
        }

        public static bool PassesFermatBase2(
          BigNumber number) {
            // 2^(number−1) mod number must be 1; for 7, 2^6 = 64 and 64 mod 7 is 1.
            return BigNumber.Equal(BigNumber.ModPow(BigNumber.Convert(2U), BigNumber.Subtract(number, BigNumber.Convert(1U)), number), BigNumber.Convert(1U));
        }

        public static bool PassesFermatBases(
          BigNumber number) {
            foreach (uint b in new uint[4] { 2U, 3U, 5U, 7U }) {
                if (BigNumber.NotEqual(BigNumber.ModPow(BigNumber.Convert(b), BigNumber.Subtract(number, BigNumber.Convert(1U)), number), BigNumber.Convert(1U)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Appends base-32767 digits until value reaches upperBound, then reduces modulo
        /// upperBound, giving 0 to upperBound−1.
        /// </summary>
        public static BigNumber RandomBelow(
          BigNumber upperBound) {
            BigNumber value = BigNumber.Convert(0U);
            while (BigNumber.LessThan(value, upperBound)) {
                uint next;
                lock (PrimeSieve.random) {
                    next = (uint)PrimeSieve.random.Next(32767);
                }
                value = BigNumber.Add(BigNumber.Multiply(value, BigNumber.Convert(32767U)), BigNumber.Convert(next));
            }
            return BigNumber.Modulo(value, upperBound);
        }

        public static bool PassesWitnessTests(
          BigNumber number) {
            uint num = 100;
            BigNumber oddPart = BigNumber.Subtract(number, BigNumber.Convert(1U));
            uint shift;
            // Splits number−1 into 2^shift times oddPart; for 13, 12 = 2^2·3 gives shift 2 and
            // oddPart 3.
            for (shift = 0U; BigNumber.Equal(BigNumber.Modulo(oddPart, BigNumber.Convert(2U)), BigNumber.Convert(0U)); oddPart = BigNumber.Divide(oddPart, BigNumber.Convert(2U)))
                ++shift;
            for (uint index = 1; index <= num; ++index) {
                // Witness lies in 1 to number, since RandomBelow returns 0 to number−1.
                BigNumber witness = BigNumber.Add(BigNumber.Convert(1U), PrimeSieve.RandomBelow(number));
                BigNumber result = BigNumber.ModPow(witness, oddPart,
                  number);
                if (BigNumber.NotEqual(result, BigNumber.Convert(1U)) && BigNumber.NotEqual(result, BigNumber.Subtract(number, BigNumber.Convert(1U)))) {
                    // Squares at most shift−1 times; hitting number−1 lets this witness pass,
                    // while hitting 1 first or running out marks number composite.
                    for (uint step = 1; ; ++step) {
                        if (step == shift)
                            return false;
                        result = BigNumber.Modulo(BigNumber.Multiply(result, result), number);
                        if (BigNumber.Equal(result, BigNumber.Subtract(number, BigNumber.Convert(1U))))
                            break;
                        if (BigNumber.Equal(result, BigNumber.Convert(1U)))
                            return false;
                    }
                }
            }
            return true;
        }

        public static bool IsProbablePrime(
          BigNumber number) {
            // The Fermat bases act as a cheap filter, so the 100 witness rounds run only on
            // numbers that pass them.
            return PrimeSieve.PassesFermatBases(number) && PrimeSieve.PassesWitnessTests(number);
        }
    }
}
