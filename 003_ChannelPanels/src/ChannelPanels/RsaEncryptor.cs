#if !SilverLight
namespace ChannelPanels
{
    internal class RsaEncryptor
    {
        private RsaKeyParameters key;
        private uint inputLength;
        private System.Security.Cryptography.SHA1CryptoServiceProvider sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();

        public RsaEncryptor()
        {
        }

        ~RsaEncryptor()
        {
        }

        public void SetKey(RsaKeyParameters key)
        {
            this.key = key;
        }

        public void SetInputLength(int inputLength)
        {
            this.inputLength = (uint) inputLength;
        }

        private BigNumber ComputeCertificate(BigNumber privKey,BigNumber pubKey)
        {
            uint[] TempData;
            privKey.GetData( out TempData );

            byte[] pubKeyBytes;
            WordConverter.ConvertUintArrayToByteArrayBigEndian( TempData,privKey._Length,out pubKeyBytes );
            byte[] hash = sha1.ComputeHash( pubKeyBytes );
            uint[] hashUints;
            WordConverter.ConvertByteArrayToUintArrayBigEndian( hash,0,hash.Length,out hashUints );
            BigNumber hashInt = new BigNumber();
            hashInt.SetData( hashUints,( uint )hashUints.Length );
            return BigNumber.Power( hashInt,pubKey );
        }

        public void Encrypt(byte[] clientNonce,int index,int nonceLen,out byte[] longTermPubKey,out int lockTokenRequestLen
        )
        {
            MontgomeryContext bds = new MontgomeryContext( ( int )this.key.BdsCount );
            BigNumber privKey = new BigNumber();
            NumberPair certificate = new NumberPair();
            clientNonce = sha1.ComputeHash( clientNonce,index,nonceLen );
            lockTokenRequestLen = ( this.inputLength > 0 && this.inputLength < this.key.LockTimeWindowTime ) ?
                ( int )(this.inputLength + this.key.LockTimeWindowTime) : ( int )(this.key.LockTimeWindowTime * 2);
            uint[] TempData;
            WordConverter.ConvertByteArrayToUintArrayBigEndian( clientNonce,0,clientNonce.Length,out TempData );
            privKey.SetData( TempData,( uint )TempData.Length );
            certificate = ( this.inputLength > 0 && this.inputLength < this.key.LockTimeWindowTime ) ?
                bds.GenerateNonSecurePublicKey( privKey,this.key.BdsTreeHeight,new MontgomeryContext.ReductionFunction( ComputeCertificate ),this.inputLength ) : bds.GenerateSecurePublicKey( privKey,this.key.BdsTreeHeight,new MontgomeryContext.ReductionFunction( ComputeCertificate ) );
            BigNumber tempGInt = BigNumber.ShiftLeft( certificate.First,( int )this.key.LockTimeWindowTime );
            tempGInt = BigNumber.Or( tempGInt,certificate.Second );
            tempGInt.GetData( out TempData );
            WordConverter.ConvertUintArrayToByteArrayBigEndian( TempData,( uint )lockTokenRequestLen,out longTermPubKey );
        }
    }
}
#endif
