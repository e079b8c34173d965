using System;

namespace ChannelPanels {
    internal class ModularPolynomialRing : RingBase, ICloneable {
		public StatePair CurrentElement;

		public BigNumber Modulus;

		private WordState coefficient = new WordState();

		protected ModularPolynomialRing(ModularPolynomialRing source)
			: base(source) {
			if (source.CurrentElement != null) {
				CurrentElement = (StatePair)source.CurrentElement.Clone();
			}

			Modulus = (BigNumber)source.Modulus.Clone();
			coefficient = (WordState)source.coefficient.Clone();
		}

		public ModularPolynomialRing(ExtendedWordBlock block)
			: base(block) {
			coefficient.Engine = this;
			coefficient.Words[0] = 1u;
			coefficient.Words[1] = block.Word4;
			// Word0 is rounded up before halving, so an odd Word0 of 5 gives 1 << 3 = 8 and an
			// even Word0 of 4 gives 1 << 2 = 4.
			uint num = (uint)(1 << (int)((block.Word0 + 1) / 2));
			uint num2 = BaseSize - 2 * num;
			uint num3 = num2 + 2 * block.Word5;
			BigNumber cofactor = BigNumber.FromUInt32(num3 * block.Word6);
			Modulus = block.Secondary;
			if (BigNumber.Equal(Modulus, BigNumber.FromUInt32(0u))) {
				BigNumber power = BigNumber.PowerOfTwo(Degree);
				// Runs only when no stored value exists; the result is written back to
				// block.Secondary, so later constructions from the same block skip this step.
				Modulus = BigNumber.Subtract(BigNumber.Add(BigNumber.PowerOfTwo(ExponentSize), BigNumber.FromUInt32(1u)), ModPow(BigNumber.Subtract(power, BigNumber.FromUInt32(num3 - 1u)), power, SequenceLength));
				Modulus = BigNumber.Divide(Modulus, cofactor);
				block.Secondary = Modulus;
			}

			// A zero Tertiary means no base point is stored yet: one is generated, and its
			// compressed value is saved for later constructions to restore.
			if (BigNumber.Equal(block.Tertiary, BigNumber.FromUInt32(0u))) {
				Counter = 0;
				do {
					CurrentElement = StatePair.CombinePair(cofactor, GenerateElement());
				}
				while (CurrentElement.Left.Words[0] + CurrentElement.Right.Words[0] == 0);
				block.Tertiary = ExtractValue(CurrentElement);
			} else {
				CurrentElement = ComputeHalf(block.Tertiary);
			}
		}

		public StatePair GenerateElement() {
			StatePair element = new StatePair(this);
			// Random Left values are retried until SolveRight finds a matching Right, which it
			// reports by returning nonzero.
			do {
				FillRandom(element.Left.Words);
			}
			while (SolveRight(element) == 0);
			return element;
		}

		public static BigNumber ExtractValue(StatePair pair) {
			BigNumber value = BigNumber.FromUInt32(0u);
			if (pair.Left.Words[0] != 0) {
				value = GetLeadingValue(pair);
				// The compressed form is the Left value shifted left one bit, with the low bit of
				// Right/Left in bit 0 to choose between the two solutions.
				value = BigNumber.Add(BigNumber.Multiply(value, BigNumber.FromUInt32(2u)), BigNumber.FromUInt32(LowBit(WordState.MixTransformed(pair.Right, pair.Left))));
			} else if (pair.Right.Words[0] != 0) {
				value = BigNumber.FromUInt32(1u);
			} else {
				value = BigNumber.FromUInt32(0u);
			}

			return value;
		}

		public StatePair ComputeHalf(BigNumber value) {
			BigNumber shifted = value;
			// Bit 0 carries the parity that SolveRight uses to pick the root; the remaining bits
			// hold the Left coordinate.
			uint parity = BigNumber.ToUInt32(BigNumber.BitwiseAnd(shifted, BigNumber.FromUInt32(1u)));
			StatePair pair = new StatePair(this);
			shifted = BigNumber.ShiftRight(shifted, 1);
			LoadWords(shifted, pair.Left.Words);
			if (pair.Left.Words[0] != 0 || parity != 0) {
				SolveRight(pair, parity);
			} else {
				// A value of 0 restores the identity, with both words having zero leading words.
				pair.Right = pair.Left;
			}

			return pair;
		}

		public static BigNumber GetLeadingValue(StatePair pair) {
			return pair.Core.ExtractValue(pair.Left.Words);
		}

		public StatePair Multiply(StatePair first, StatePair second) {
			StatePair result = new StatePair(first.Core);
			// A zero leading-word sum marks the identity, so the other operand is returned
			// unchanged.
			if (first.Left.Words[0] + first.Right.Words[0] == 0) {
				result = second;
			} else if (second.Left.Words[0] + second.Right.Words[0] == 0) {
				result = first;
			} else {
				uint[] slope = new uint[386];
				uint[] work = new uint[386];
				uint[] temp = new uint[386];
				uint[] product = new uint[386];
				work = MultiplyWords(first.Left.Words, second.Left.Words);
				// The product's leading word being zero means the Left values cancel, so the
				// operands are equal or mirrored; equal ones take the doubling branch and mirrored
				// ones give the identity.
				if (work[0] == 0) {
					if (RingBase.AreEqual(first.Right.Words, second.Right.Words)) {
						work = Invert(first.Left.Words);
						temp = this.AddWords(work, first.Right.Words);
						Reduce(temp);
						slope = MultiplyWords(temp, first.Left.Words);
						work = Square(slope);
						Reduce(work);
						result.Left.Words = MultiplyWords(work, slope);
						work = Square(first.Left.Words);
						temp = this.AddWords(slope, result.Left.Words);
						product = MultiplyWords(work, temp);
						Reduce(product);
						result.Right.Words = MultiplyWords(product, result.Left.Words);
					} else {
						result.Left.Words[0] = 0u;
						result.Right.Words[0] = 0u;
					}
				} else {
					temp = Invert(work);
					work = MultiplyWords(first.Right.Words, second.Right.Words);
					slope = this.AddWords(work, temp);
					Reduce(slope);
					work = Square(slope);
					Reduce(work);
					temp = MultiplyWords(work, slope);
					work = MultiplyWords(temp, first.Left.Words);
					result.Left.Words = MultiplyWords(work, second.Left.Words);
					work = MultiplyWords(first.Left.Words, result.Left.Words);
					temp = this.AddWords(slope, work);
					Reduce(temp);
					work = MultiplyWords(temp, result.Left.Words);
					result.Right.Words = MultiplyWords(work, first.Right.Words);
				}
			}

			return result;
		}

		public StatePair Add(StatePair first, StatePair second) {
			StatePair negated = new StatePair(this);
			RingBase.CopyWords(second.Left.Words, negated.Left.Words);
			// Right is replaced by the product of Left and Right before Multiply combines the two
			// points.
			negated.Right.Words = MultiplyWords(second.Left.Words, second.Right.Words);
			return Multiply(first, negated);
		}

		public static StatePair Power(StatePair point, BigNumber scalar) {
			StatePair result = new StatePair(point.Core);
			// The loop walks the bits of 3·scalar against those of scalar; where the two differ,
			// the doubled addend is combined in one of two ways.
			BigNumber tripled = BigNumber.Multiply(scalar, BigNumber.FromUInt32(3u));
			result.Left.Words[0] = 0u;
			result.Right.Words[0] = 0u;
			// A zero scalar gives a zero bit length, so the identity is returned without entering
			// the loop.
			if (tripled.BitLength == 0) {
				return result;
			}

			StatePair addend = (StatePair)point.Clone();
			uint lastBit = tripled.BitLength - 1;
			uint bit = 1u;
			int num2;
			int num3;
			while (true) {
				num2 = tripled.TestBit(bit);
				num3 = scalar.TestBit(bit);
				if (num2 == 1 && num3 == 0) {
					result = StatePair.XorPair(result, addend);
				}

				if (num2 == 0 && num3 == 1) {
					result = StatePair.MergePair(result, addend);
				}

				if (bit == lastBit) {
					break;
				}

				bit++;
				addend = StatePair.XorPair(addend, addend);
			}

			return result;
		}

		private int SolveRight(StatePair pair) {
			return SolveRight(pair, 0u);
		}

		private int SolveRight(StatePair pair, uint parity) {
			if (pair.Left.Words[0] == 0) {
				SquareRoot(coefficient.Words, pair.Right.Words);
			} else {
				WordState sum = WordState.Xor(WordState.Mix(SquareState(pair.Left), pair.Left), coefficient);
				pair.Right.Words[0] = 0u;
				if (sum.Words[0] != 0) {
					WordState root = new WordState(this);
					WordState quotient = WordState.MixTransformed(sum, SquareState(pair.Left));
					// A nonzero trace means no root exists for this Left, and 0 is returned so the
					// caller can retry.
					if (Trace(quotient.Words) != 0) {
						return 0;
					}

					root.Words = HalfTrace(quotient.Words);
					if (LowBit(root) != parity) {
						// Of the two roots, flipping the low bit selects the one whose low bit
						// equals parity.
						root.Words[1] ^= 1u;
					}

					pair.Right = WordState.Mix(pair.Left, root);
				}
			}

			return 1;
		}

		public static int CheckOrder(uint count, BigNumber value, BigNumber modulus) {
			BigNumber current = BigNumber.FromUInt32(1u);
			// Returns 0 if some power below count comes back to 1 modulo modulus, and 1 otherwise.
			for (uint num = 1u; num < count; num++) {
				current = BigNumber.Modulo(BigNumber.Multiply(current, value), modulus);
				if (BigNumber.Equal(current, BigNumber.FromUInt32(1u))) {
					return 0;
				}
			}

			return 1;
		}

		public static BigNumber ModPow(BigNumber first, BigNumber second, uint count) {
			// Runs the recurrence t(k) = first·t(k−1) − second·t(k−2), starting from t(0) = 2 and
			// t(1) = first, and returns t(count).
			BigNumber previous = BigNumber.FromUInt32(2u);
			BigNumber current = (BigNumber)first.Clone();
			for (; count > 1; count--) {
				BigNumber next = BigNumber.Subtract(BigNumber.Multiply(first, current), BigNumber.Multiply(second, previous));
				previous = current;
				current = next;
			}

			return current;
		}

		private static uint LowBit(WordState state) {
			if (state.Words[0] == 0) {
				return 0u;
			}

			return state.Words[1] & 1u;
		}

		private static WordState SquareState(WordState state) {
			WordState squared = new WordState(state.Engine);
			squared.Words = state.Engine.Square(state.Words);
			state.Engine.Reduce(squared.Words);
			return squared;
		}

		public object Clone() {
			return new ModularPolynomialRing(this);
		}
	}
}
