using System;

namespace ChannelPanels
{
    /// <summary>
    /// A point (Left = x, Right = y) on the curve of a ModularPolynomialRing (Core); both zero is the
    /// identity. XorPair adds two points, MergePair subtracts the second, CombinePair multiplies a
    /// point by a scalar.
    /// </summary>
    internal class StatePair : ICloneable
    {
        public RingBase Core;
        public WordState Left;
        public WordState Right;

        public StatePair(RingBase core)
        {
            Core = core;
            Left = new WordState(core);
            Right = new WordState(core);
        }

        public object Clone()
        {
            return new StatePair(Core) { Left = (WordState)Left.Clone(), Right = (WordState)Right.Clone() };
        }

        public static StatePair CombinePair(BigNumber scalar, StatePair point)
        {
            return ModularPolynomialRing.Power(point, scalar);
        }

        public static StatePair XorPair(StatePair first, StatePair second)
        {
            return ((ModularPolynomialRing)first.Core).Multiply(first, second);
        }

        public static StatePair MergePair(StatePair first, StatePair second)
        {
            return ((ModularPolynomialRing)first.Core).Add(first, second);
        }
    }
}
