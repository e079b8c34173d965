#if !SilverLight
namespace ChannelPanels
{
    internal class RsaVerifier
    {
        private uint inputLength;
        private RsaKeyParameters key;
        private System.Security.Cryptography.SHA1CryptoServiceProvider sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();

        public RsaVerifier()
        {
        }

        ~RsaVerifier()
        {
        }

        private BigNumber ComputeCertificate( BigNumber privKey,BigNumber pubKey )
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

        public void SetKey( RsaKeyParameters key )
        {
            this.key = key;
        }

        public void SetInputLength(uint inputLength)
        {
            this.inputLength = inputLength;
        }

        public bool Verify(byte[] hash,int index,int hashLen,byte[] clientNonce,int nonceIndex,int nonceLen,int requestIndex)
        {

            MontgomeryContext bds = new MontgomeryContext( ( int )this.key.BdsCount );
            BigNumber message = new BigNumber();
            NumberPair pubKeyAll = new NumberPair();
            hash = sha1.ComputeHash( hash,index,hashLen );
            uint[] TempData;
            WordConverter.ConvertByteArrayToUintArrayBigEndian( hash,0,hash.Length,out TempData );
            uint[] TempData2;
            WordConverter.ConvertByteArrayToUintArrayBigEndian( clientNonce,nonceIndex,nonceLen,out TempData2 );
            message.SetData( TempData,( uint )TempData.Length );
            pubKeyAll.First.SetData( TempData2,( uint )TempData2.Length );
            pubKeyAll.First = BigNumber.ShiftRight( pubKeyAll.First,( int )this.key.LockTimeWindowTime );
            pubKeyAll.First = BigNumber.And( pubKeyAll.First,BigNumber.Subtract( BigNumber.PowerOfTwo( ( uint )( requestIndex - this.key.LockTimeWindowTime ) ),BigNumber.FromUInt( 1u ) ) );
            pubKeyAll.Second.SetData( TempData2,( uint )TempData2.Length );
            pubKeyAll.Second = BigNumber.And( pubKeyAll.Second,BigNumber.Subtract( BigNumber.PowerOfTwo( this.key.LockTimeWindowTime ),BigNumber.FromUInt( 1u ) ) );
            if ( this.inputLength == 0 || this.inputLength >= this.key.LockTimeWindowTime )
            {
                return bds.VerifySecure( message,pubKeyAll,this.key.BdsTreeHeight,new MontgomeryContext.ReductionFunction( ComputeCertificate ) );
            }
            return bds.VerifyNonSecure( message,pubKeyAll,this.key.BdsTreeHeight,new MontgomeryContext.ReductionFunction( ComputeCertificate ),this.inputLength );
        }
    }
}
#endif
