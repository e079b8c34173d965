namespace ChannelPanels
{
    /// <summary>
    /// Curve certificate written by PrimalityTester.TryCertify: Word0 subfield degree, Word1 extension
    /// degree (a prime), Word2 trinomial term, Word3 primitive polynomial of the subfield, Word4 curve
    /// coefficient b, Word5 half the offset of the subfield curve order in its window, Word6 cofactor.
    /// </summary>
    internal class WordBlock
    {
        public uint Word0;
        public uint Word1;
        public uint Word2;
        public uint Word3;
        public uint Word4;
        public uint Word5;
        public uint Word6;
    }

    /// <summary>
    /// A certificate plus what ModularPolynomialRing derives from it and writes back: the group order
    /// (Secondary) and the compressed base point (Tertiary); zero means not derived yet.
    /// </summary>
    internal class ExtendedWordBlock : WordBlock
    {
        public BigNumber Secondary = BigNumber.FromUInt32(0u);
        public BigNumber Tertiary = BigNumber.FromUInt32(0u);
    }
}
