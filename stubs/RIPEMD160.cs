// Stand-in: System.Security.Cryptography.RIPEMD160 of the .NET Framework, which net10.0 lacks.
// It hands the hashing on to BouncyCastle's RIPEMD-160 digest. Compiled into ApplicationServices.
using Org.BouncyCastle.Crypto.Digests;

namespace System.Security.Cryptography
{
    /// <summary>
    /// RIPEMD-160 hash, computed by BouncyCastle's digest.
    /// </summary>
    public abstract class RIPEMD160 : HashAlgorithm
    {
        protected RIPEMD160()
        {
            HashSizeValue = 160;
        }

        public static new RIPEMD160 Create()
        {
            return new BouncyRipemd160();
        }

        private sealed class BouncyRipemd160 : RIPEMD160
        {
            private readonly RipeMD160Digest _digest = new RipeMD160Digest();

            public override void Initialize()
            {
                _digest.Reset();
            }

            protected override void HashCore(byte[] array, int ibStart, int cbSize)
            {
                _digest.BlockUpdate(array, ibStart, cbSize);
            }

            protected override byte[] HashFinal()
            {
                var result = new byte[_digest.GetDigestSize()];
                _digest.DoFinal(result, 0);
                return result;
            }
        }
    }
}
