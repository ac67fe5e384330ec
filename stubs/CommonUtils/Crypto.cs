// Stand-in for the maker's Proline.CommonUtils library (not served by any registry):
// AES text encryption and RSA signature checks. It holds no private key and makes no license.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Proline.CommonUtils.Misc.Crypto
{
    public static class AvaAesCrypto
    {
        private const string BuiltInSecret = "BaseDal stand-in secret";

        /// <summary>
        /// AES with a key of keySize bytes and a fixed IV (the callers pass randomIv false), so equal
        /// values encrypt alike and stay matchable in a filter. The result is Base64 text.
        /// </summary>
        public static string EncryptString(string text, int keySize, bool randomIv, string secret = null)
        {
            if (text == null) return null;
            using var aes = CreateAes(keySize, secret);
            return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV));
        }

        public static string DecryptString(string cipherText, int keySize, bool randomIv, string secret = null)
        {
            if (cipherText == null) return null;
            using var aes = CreateAes(keySize, secret);
            return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(cipherText), aes.IV));
        }

        private static Aes CreateAes(int keySize, string secret)
        {
            var aes = Aes.Create();
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(secret ?? BuiltInSecret));
            aes.Key = hash[..keySize];
            aes.IV = MD5.HashData(hash);
            return aes;
        }
    }

    public static class CryptoUtils
    {
        /// <summary>
        /// RSA PKCS#1 v1.5 over SHA-256 of the UTF-8 message; false for a missing or malformed
        /// signature.
        /// </summary>
        public static bool RsaVerifySign(string publicKeyXml, string message, string signatureBase64)
        {
            try
            {
                using var rsa = RSA.Create();
                rsa.FromXmlString(publicKeyXml);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(message), Convert.FromBase64String(signatureBase64),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
