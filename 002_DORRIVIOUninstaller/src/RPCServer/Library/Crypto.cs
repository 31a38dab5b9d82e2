/*
 * Encrypts and decrypts strings with AES-CBC under a 32-byte key derived by PBKDF2-SHA256 with
 * 2145 iterations. The password for that derivation is a row key followed by a named secret.
 * Output is "keyId:" plus Base64 of a 16-byte salt, a 16-byte IV and the ciphertext. Decrypt2
 * splits on the colon, uses confkey for id "conf" or keys[id] otherwise, and reverses this layout.
 * Encrypt2 picks a random id from ActiveKeys, so SetKeys must first supply every active id.
 * ConfEncrypt2 always uses confkey. The key fields are static and shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace RPCServer.Library
{
    public static class Crypto
    {
        /// <summary>
        /// Null until SetKeys. A null dictionary or an unknown id throws from the indexer, not as
        /// the decrypt error messages.
        /// </summary>
        public static Dictionary<String, String> keys;
        /// <summary>
        /// Encrypt2 picks from these ids, and each must exist in keys.
        /// </summary>
        public static List<string> ActiveKeys = new List<string> { "0", "1", "2", "3" };
        public static string confkey = "CONF_KEY_PLACEHOLDER";

        /// <summary>
        /// Throws ArgumentException when start plus length runs past the source array.
        /// </summary>
        static byte[] Slice(byte[] source, int start, int length)
        {
            var result = new byte[length];
            Array.Copy(source, start, result, 0, length);
            return result;
        }

        /// <summary>
        /// Stores the dictionary reference, replacing any earlier one.
        /// </summary>
        public static void SetKeys( Dictionary<String, String> keyList)
        {
            keys = keyList;
        }
        

        /// <summary>
        /// Null or empty input returns null instead of ciphertext.
        /// </summary>
        public static String Encrypt2(String rowKey, String plainText)
        {
            if (String.IsNullOrEmpty(plainText))
            {
                return null;
            }

            using (AesCng aes = new AesCng())
            {
                aes.GenerateIV();
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;

                //Get random Key to encrypt with
                string keyId = GetRandomKey();
                string key = keys[keyId];

                string ekey = rowKey + key;
                // The first generated IV becomes the PBKDF2 salt, and a second GenerateIV gives a
                // separate random IV. Both are 16 bytes for the 128-bit block.
                byte[] saltByteArr = aes.IV;
                aes.GenerateIV();
                byte[] ivByteArr = aes.IV;

                var encKey = new Rfc2898DeriveBytes(ekey, saltByteArr, 2145, HashAlgorithmName.SHA256). GetBytes(32);

                aes.Key = encKey;

                byte[] byteArr;

                using (var memStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {

                        var bytes = Encoding.UTF8.GetBytes(plainText);
                        cryptoStream.Write(bytes, 0, bytes.Length);
                        cryptoStream.FlushFinalBlock();
                        // Read after FlushFinalBlock so the padded last block is included. Five
                        // bytes of text pad to 16, giving a 48-byte payload and 64 Base64
                        // characters.
                        byteArr = memStream.ToArray();
                        
                    }
                }

                var data = new byte[saltByteArr.Length + ivByteArr.Length + byteArr.Length];

                //concat the salt to the begainning
                Buffer.BlockCopy(saltByteArr, 0, data, 0, saltByteArr.Length);

                //concat the iv
                Buffer.BlockCopy(ivByteArr, 0, data, saltByteArr.Length, ivByteArr.Length);

                //concat the encrypted text
                Buffer.BlockCopy(byteArr, 0, data, ivByteArr.Length + saltByteArr.Length, byteArr.Length);

                return keyId + ':' + Convert.ToBase64String(data);

            }
        }

        //Encrypt using the Config key
        public static String ConfEncrypt2(String rowKey, String plainText)
        {
            if (String.IsNullOrEmpty(plainText))
            {
                return null;
            }

            using (AesCng aes = new AesCng())
            {
                aes.GenerateIV();
                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;

                //Use the config key to encrypt with
                string keyId = "conf";
                string key = confkey;

           
                string ekey = rowKey + key;
                byte[] saltByteArr = aes.IV;
                aes.GenerateIV();
                byte[] ivByteArr = aes.IV;

                var encKey = new Rfc2898DeriveBytes(ekey, saltByteArr, 2145, HashAlgorithmName.SHA256). GetBytes(32);

                aes.Key = encKey;

                byte[] byteArr;

                using (var memStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {

                        var bytes = Encoding.UTF8.GetBytes(plainText);
                        cryptoStream.Write(bytes, 0, bytes.Length);
                        cryptoStream.FlushFinalBlock();
                        byteArr = memStream.ToArray();
                        
                    }
                }

                var data = new byte[saltByteArr.Length + ivByteArr.Length + byteArr.Length];

                //concat the salt to the begainning
                Buffer.BlockCopy(saltByteArr, 0, data, 0, saltByteArr.Length);

                //concat the iv
                Buffer.BlockCopy(ivByteArr, 0, data, saltByteArr.Length, ivByteArr.Length);

                //concat the encrypted text
                Buffer.BlockCopy(byteArr, 0, data, ivByteArr.Length + saltByteArr.Length, byteArr.Length);

                return keyId + ':' + Convert.ToBase64String(data);

            }
        }

        /// <summary>
        /// Returns null for null or empty input. Any input without exactly one colon is rejected.
        /// </summary>
        public static String Decrypt2(String rowKey, String cipherText)
        {
            if (String.IsNullOrEmpty(cipherText))
            {
                return null;
            }

            try
            {
                //Get Metadata and cipherText
                string[] encMeta = cipherText.Split(':');

                //Validate decrypt data
                if (encMeta.Length != 2)
                {
                    // This exception is not a CryptographicException, so it reaches the caller
                    // unchanged.
                    throw new Exception("500:Failed to decrypt.");
                }

                //Select decrypt key based on KeyID
                string keyId = encMeta[0];
                string cipherTextEncoded = encMeta[1];
                string key = keyId.Equals("conf") ? confkey : keys[keyId];

                String kKey = rowKey + key;
                // Invalid Base64 throws FormatException. A payload under 32 bytes makes Slice
                // throw.
                byte[] encText = Convert.FromBase64String(cipherTextEncoded);
                var salt = Slice(encText, 0, 16);
                var iv = Slice(encText, 16, 16);
                var ivEncText = Slice(encText, 32, encText.Length - 32);
                // Only the same row key, secret and salt reproduce the encryption key. A wrong one
                // usually fails padding, which is reported as a possible key mismatch.
                var dKey = new Rfc2898DeriveBytes(kKey, salt, 2145, HashAlgorithmName.SHA256).GetBytes(32);

                using (AesCng aes = new AesCng())
                {
                    aes.BlockSize = 128;
                    aes.Key = dKey;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    using (var memStream = new MemoryStream())
                    {
                        using (var cryptoStream = new CryptoStream(memStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(ivEncText, 0, ivEncText.Length);
                            cryptoStream.FlushFinalBlock();
                            var data = memStream.ToArray();

                            return Encoding.UTF8.GetString(data);
                        }
                    }
                }
            }
            catch (CryptographicException)
            {
                throw new Exception("500:Could not decrypt. Possible Key mismatch");
            }
        }


        /// <summary>
        /// Turns the first two of four random bytes into a value from 0 to 65535. Because 65536
        /// divides by 4, modulo 4 picks "0" to "3" evenly. For example, 7 % 4 = 3 gives "3".
        /// </summary>
        public static String GetRandomKey()
        {
            string keyId;
            using (var cryptRandomDataGenerator = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                cryptRandomDataGenerator.GetBytes(buffer);
                ushort rand = BitConverter.ToUInt16(buffer, 0);
                keyId = ActiveKeys[rand % ActiveKeys.Count];
            }

            return keyId;
        }

       

    }
}
