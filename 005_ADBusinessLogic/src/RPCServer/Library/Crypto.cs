/*
 * Encrypts and decrypts strings with AES-CBC under a key derived by PBKDF2 (SHA-256) from a row
 * key joined to a shared secret. Encrypt2 picks the secret by a random id from ActiveKeys through
 * GetRandomKey and looks it up in the keys dictionary, while ConfEncrypt2 always uses the "conf"
 * id and confkey. Both produce "id:base64", where the base64 holds a 16-byte salt, a 16-byte IV
 * and the ciphertext. Decrypt2 splits that string, picks the same secret by id and reverses the
 * steps. SetKeys must fill keys before any non-"conf" id is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RPCServer.Library
{
    public static class Crypto
    {
        // secrets used to encrypt and decrypt, looked up by key id
        public static Dictionary<string, string> keys = null;
        /// <summary>
        /// Ids that Encrypt2 may pick; each one must exist in keys, or the dictionary lookup throws
        /// KeyNotFoundException.
        /// </summary>
        public static List<string> ActiveKeys = new List<string> { "0", "1", "2", "3" };
        /// <summary>
        /// Secret for the "conf" id, used by ConfEncrypt2 and by Decrypt2 when the id is "conf".
        /// </summary>
        public static string confkey = "CONF_KEY_PLACEHOLDER";
        private static byte[] Slice(byte[] source, int start, int length)
        {
            byte[] bytes = new byte[length];
            Array.Copy(source, start, bytes, 0, length);
            return bytes;
        }

        /// <summary>
        /// Replaces the dictionary reference outright, so entries are not merged, and later lookups
        /// see only the new map.
        /// </summary>
        public static void SetKeys(Dictionary<string, string> keyList)
        {
            keys = keyList;
        }

        /// <summary>
        /// Returns null for null or empty text. Because the password is rowKey plus the secret,
        /// Decrypt2 needs the same rowKey to recover the text.
        /// </summary>
        public static string Encrypt2(string rowKey, string plainText)
        {
            if (plainText == null || plainText.Length == 0)
            {
                return null;
            }

            using (Aes aes = Aes.Create())
            {

                //IV is 16 bytes, AES Block Size
                aes.GenerateIV();

                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                /// Randomly pick a key
                string key = GetRandomKey();
                var secret = keys[key];
                /// password is the combination of the rowkey and the secret
                var password = rowKey + secret;

                // iv1 is used only as the PBKDF2 salt. The second GenerateIV leaves iv2 in aes.IV,
                // so iv2 is the CBC IV that CreateEncryptor uses.
                byte[] iv1 = aes.IV;

                // Generate IV2 for salt - these are of length AES Block Size
                aes.GenerateIV();
                byte[] iv2 = aes.IV;

                // The salt, the count of 2145 and SHA-256 must match Decrypt2 exactly, or a
                // different 32-byte AES-256 key results.
                var keyDerivation = new Rfc2898DeriveBytes(password, iv1, 2145, HashAlgorithmName.SHA256);
                byte[] aesKey = keyDerivation.GetBytes(32);

                aes.Key = aesKey;

                byte[] cipher;

                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] msg = Encoding.UTF8.GetBytes(plainText);

                        cs.Write(msg, 0, msg.Length);

                    }

                    // The CryptoStream is disposed first, so the padded final block is already in
                    // ms when its bytes are read. For example, "hi" is 2 UTF-8 bytes and pads to
                    // one 16-byte block.
                    cipher = ms.ToArray();
                }

                // The layout is iv1 (16 bytes), then iv2 (16 bytes), then the cipher. The "hi"
                // example gives 48 bytes, which is 64 base64 characters.
                byte[] combinedIvCt = new byte[iv1.Length + iv2.Length + cipher.Length];

                Buffer.BlockCopy(iv1, 0, combinedIvCt, 0, iv1.Length);
                Buffer.BlockCopy(iv2, 0, combinedIvCt, iv1.Length, iv2.Length);
                Buffer.BlockCopy(cipher, 0, combinedIvCt, iv2.Length + iv1.Length, cipher.Length);

                return key + ":" + Convert.ToBase64String(combinedIvCt);
            }
        }

        /// <summary>
        /// Same steps as Encrypt2, but the id is always "conf" and the secret is confkey, so keys
        /// is never consulted.
        /// </summary>
        public static string ConfEncrypt2(string rowKey, string plainText)
        {
            if (plainText == null || plainText.Length == 0)
            {
                return null;
            }

            using (Aes aes = Aes.Create())
            {

                //IV is 16 bytes, AES Block Size
                aes.GenerateIV();

                aes.BlockSize = 128;
                aes.Mode = CipherMode.CBC;
                /// Conf key is always 'conf'
                string key = "conf";
                var secret = confkey;
                /// password is the combination of the rowkey and the secret
                var password = rowKey + secret;

                byte[] iv1 = aes.IV;

                // Generate IV2 for salt - these are of length AES Block Size
                aes.GenerateIV();
                byte[] iv2 = aes.IV;

                var keyDerivation = new Rfc2898DeriveBytes(password, iv1, 2145, HashAlgorithmName.SHA256);
                byte[] aesKey = keyDerivation.GetBytes(32);

                aes.Key = aesKey;

                byte[] cipher;

                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] msg = Encoding.UTF8.GetBytes(plainText);

                        cs.Write(msg, 0, msg.Length);

                    }

                    cipher = ms.ToArray();
                }

                byte[] combinedIvCt = new byte[iv1.Length + iv2.Length + cipher.Length];

                Buffer.BlockCopy(iv1, 0, combinedIvCt, 0, iv1.Length);
                Buffer.BlockCopy(iv2, 0, combinedIvCt, iv1.Length, iv2.Length);
                Buffer.BlockCopy(cipher, 0, combinedIvCt, iv2.Length + iv1.Length, cipher.Length);

                return key + ":" + Convert.ToBase64String(combinedIvCt);
            }
        }

        public static String Decrypt2(String rowKey, String cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return null;
            }

            try
            {
                // Base64 never contains ':', so a well-formed value splits into exactly the id and
                // the payload.
                var cipherParts = cipherText.Split(':');

                if (cipherParts.Length != 2)
                {
                    throw new Exception("500:Failed to decrypt.");
                }

                var encKey = cipherParts[0];
                cipherText = cipherParts[1];

                // An unknown id throws KeyNotFoundException and bad base64 throws FormatException.
                // Neither is caught below, so only CryptographicException is rewrapped.
                var key = encKey.Equals("conf") ? confkey : keys[encKey];

                var password = rowKey + key;

                byte[] combined = Convert.FromBase64String(cipherText);

                // Split out salt and IV from Cipher Text
                byte[] iv1Recovered = Slice(combined, 0, 16);
                byte[] iv2Recovered = Slice(combined, 16, 16);
                // A payload shorter than 32 bytes makes this length negative, so Slice throws
                // instead of returning.
                byte[] answerRecovered = Slice(combined, 32, combined.Length - 32);

                var keyDerivation = new Rfc2898DeriveBytes(password, iv1Recovered, 2145, HashAlgorithmName.SHA256);
                byte[] finalkey = keyDerivation.GetBytes(32);

                using (Aes aes = Aes.Create())
                {
                    aes.BlockSize = 128;
                    aes.Key = finalkey;

                    // assign correct salt to AES encryption State
                    aes.IV = iv2Recovered;

                    aes.Mode = CipherMode.CBC;

                    using (var ms = new MemoryStream())
                    {
                        using (var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(answerRecovered, 0, answerRecovered.Length);
                            // This writes the last block and strips its padding before ms is read.
                            // A wrong rowKey or secret normally fails here with
                            // CryptographicException.
                            cs.FlushFinalBlock();
                            byte[] msg = ms.ToArray();
                            return Encoding.UTF8.GetString(msg);
                        }
                    }
                }
            }
            catch (CryptographicException)
            {
                throw new Exception("500:Could not decrypt. Possible Key mismatch");
            }
        }

        public static string GetRandomKey()
        {
            string resultKey;

            using (RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider())
            {
                // Only the first two of these four bytes are used, which gives a value from 0 to
                // 65535.
                byte[] data = new byte[4];

                // Initialize the dword with good random bits.
                rngCsp.GetBytes(data);

                // Reduce the value to 2 bytes.
                ushort value = BitConverter.ToUInt16(data, 0);

                // Find a random id based on the number of active keys we have
                resultKey = ActiveKeys[value % ActiveKeys.Count];
            }
            return resultKey;
        }

    }
}
