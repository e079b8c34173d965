using System;

namespace ChannelPanels
{
    /// <summary>One field element of a RingBase (Engine): Xor adds, Mix multiplies, MixTransformed divides.</summary>
    internal class WordState : ICloneable
    {
        public RingBase Engine;
        public uint[] Words = new uint[RingBase.Capacity];

        public WordState()
        {
        }

        public WordState(RingBase engine)
        {
            Engine = engine;
        }

        public object Clone()
        {
            // The clone gets its own copy of Words but shares Engine.
            return new WordState(Engine) { Words = (uint[])Words.Clone() };
        }

        public static WordState Xor(WordState a, WordState b)
        {
            // This goes through Engine.MultiplyWords and, unlike Mix and MixTransformed, is not
            // reduced.
            return new WordState(a.Engine) { Words = a.Engine.MultiplyWords(a.Words, b.Words) };
        }

        public static WordState Mix(WordState a, WordState b)
        {
            // b's Engine is ignored, so both operands must belong to a's Engine.
            WordState result = new WordState(a.Engine) { Words = a.Engine.AddWords(a.Words, b.Words) };
            a.Engine.Reduce(result.Words);
            return result;
        }

        public static WordState MixTransformed(WordState a, WordState b)
        {
            WordState result = new WordState(a.Engine) { Words = a.Engine.AddWords(a.Words, a.Engine.Invert(b.Words)) };
            a.Engine.Reduce(result.Words);
            return result;
        }
    }
}
