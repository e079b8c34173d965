namespace ChannelPanels
{
    /// <summary>
    /// Signature key for RsaVerifier and RsaEncryptor. BdsCount selects the curve of
    /// MontgomeryContext; LockTimeWindowTime is the bit length of each signature half; BdsTreeHeight
    /// is the key itself: the secret scalar for the signer, the compressed public point for the
    /// verifier. The project stores no key of either kind.
    /// </summary>
    internal class RsaKeyParameters
    {
        public uint BdsCount;
        public uint LockTimeWindowTime;
        public BigNumber BdsTreeHeight;
    }
}
