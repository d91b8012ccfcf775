// Stand-in for the PCLCrypto package (not served by any registry here): only the HMAC-SHA256
// members that DradaVia.OvaGraphApi calls, handed on to System.Security.Cryptography.
using System.Security.Cryptography;

namespace PCLCrypto {
    public enum MacAlgorithm { HmacSha256 }

    public static class WinRTCrypto {
        public static MacAlgorithmProvider MacAlgorithmProvider { get; } = new MacAlgorithmProvider();
    }

    public class MacAlgorithmProvider {
        /// <summary>
        /// The algorithm argument is ignored and every hash is HMAC-SHA256, unlike PCLCrypto, which
        /// opens the algorithm that is named.
        /// </summary>
        public MacAlgorithmProvider OpenAlgorithm(MacAlgorithm algorithm) {
            return this;
        }

        public CryptographicHash CreateHash(byte[] keyMaterial) {
            return new CryptographicHash(keyMaterial);
        }
    }

    public class CryptographicHash {
        private readonly HMACSHA256 m_hmac;

        internal CryptographicHash(byte[] keyMaterial) {
            m_hmac = new HMACSHA256(keyMaterial);
        }

        public void Append(byte[] data) {
            m_hmac.TransformBlock(data, 0, data.Length, null, 0);
        }

        public byte[] GetValueAndReset() {
            m_hmac.TransformFinalBlock(new byte[0], 0, 0);
            byte[] value = m_hmac.Hash;
            m_hmac.Initialize();
            return value;
        }
    }
}
