/*
 * Encrypts and decrypts strings with AES-256 in CBC mode, deriving each key with PBKDF2-SHA256
 * from a row value joined to a shared secret. Encrypt2 draws a random id from ActiveKeys and reads
 * its secret from keys, so SetKeys must run first. ConfEncrypt2 always uses the id "conf" with
 * confkey. Decrypt2 reverses both and needs the same rowKey that was used to encrypt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RPCServer.Library
{
    public static class Crypto
    {
        /// <summary>
        /// Ids that Encrypt2 may pick; each must also be a key in keys, or Encrypt2 throws
        /// KeyNotFoundException.
        /// </summary>
        public static List<string> ActiveKeys = new List<string>() { "0", "1", "2", "3" };
        private static byte[] Slice(byte[] source, int start, int length)
        {
            byte[] dest = new byte[length];
            Array.Copy(source, start, dest, 0, length);
            return dest;
        }

        /// <summary>
        /// Secret per key id, set by SetKeys; it is null until then, so indexing it fails.
        /// </summary>
        public static Dictionary<string, string> keys;

        public static string confkey = "CONF_KEY_PLACEHOLDER";

        /// <summary>
        /// Stores the caller's dictionary reference as is, so later edits the caller makes to it
        /// are seen here.
        /// </summary>
        public static void SetKeys(Dictionary<string, string> keyList)
        {
            keys = keyList;
        }

        public static string Encrypt2(string rowKey, string plainText)
        {
            // Null or empty input returns null, and Decrypt2 also maps null or empty to null.
            if (string.IsNullOrEmpty(plainText))
                return null;

            using (var aesAlg = new AesCng())
            {
                aesAlg.GenerateIV();
                aesAlg.BlockSize = 128;
                aesAlg.Mode = CipherMode.CBC;
                //Blocksize and IV size are 128... and IV has to be the same as blocksize.
                var activeKey = GetRandomKey();

                var key = keys[activeKey];
                var pass = rowKey + key;
                // The first 16 random bytes become the PBKDF2 salt and are written first in the
                // output; a second GenerateIV gives the AES IV that is actually used, written
                // second.
                var iv = aesAlg.IV;
                aesAlg.GenerateIV();
                var salt = aesAlg.IV;
                // 2145 SHA-256 rounds yield 32 bytes, an AES-256 key; because the password is
                // rowKey followed by the secret, another rowKey gives another key.
                var aesKey = new Rfc2898DeriveBytes(pass, iv, 2145, HashAlgorithmName.SHA256).GetBytes(32);

                aesAlg.Key = aesKey;

                byte[] output;
                using (var ms = new MemoryStream())
                using (var cs = new CryptoStream(ms, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var data = Encoding.UTF8.GetBytes(plainText);
                    cs.Write(data, 0, data.Length);
                    cs.FlushFinalBlock();
                    output = ms.ToArray();
                }

                // Bytes 0–15 are the PBKDF2 salt, 16–31 the IV, then the ciphertext; e.g. "hello"
                // pads to one 16-byte block, giving 48 bytes and 64 Base64 characters.
                var result = new byte[iv.Length + salt.Length + output.Length];
                Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
                Buffer.BlockCopy(salt, 0, result, iv.Length, salt.Length);
                Buffer.BlockCopy(output, 0, result, salt.Length + iv.Length, output.Length);
                // Base64 never contains ':', so the id prefix splits off cleanly as long as the id
                // has none.
                return activeKey + ":" + Convert.ToBase64String(result);
            }
        }

        public static string ConfEncrypt2(string rowKey, string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return null;

            using (var aesAlg = new AesCng())
            {
                aesAlg.GenerateIV();
                aesAlg.BlockSize = 128;
                aesAlg.Mode = CipherMode.CBC;
                //Blocksize and IV size are 128... and IV has to be the same as blocksize.
                var activeKey = "conf";

                var key = confkey;
                var pass = rowKey + key;
                var iv = aesAlg.IV;
                aesAlg.GenerateIV();
                var salt = aesAlg.IV;
                var aesKey = new Rfc2898DeriveBytes(pass, iv, 2145, HashAlgorithmName.SHA256).GetBytes(32);

                aesAlg.Key = aesKey;

                byte[] output;
                using (var ms = new MemoryStream())
                using (var cs = new CryptoStream(ms, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var data = Encoding.UTF8.GetBytes(plainText);
                    cs.Write(data, 0, data.Length);
                    cs.FlushFinalBlock();
                    output = ms.ToArray();
                }

                var result = new byte[iv.Length + salt.Length + output.Length];
                Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
                Buffer.BlockCopy(salt, 0, result, iv.Length, salt.Length);
                Buffer.BlockCopy(output, 0, result, salt.Length + iv.Length, output.Length);
                return activeKey + ":" + Convert.ToBase64String(result);
            }
        }

        public static string Decrypt2(string rowKey, string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return null;

            try
            {
                var parts = cipherText.Split(':');
                // This exception is not caught by the handler below, so any input without exactly
                // one ':' reaches the caller with this message.
                if (parts.Length != 2)
                    throw new Exception("500:Failed to decrypt.");

                var activeKey = parts[0];
                var data = parts[1];
                // Because "conf" is checked first, a keys entry named "conf" is never used; an
                // unknown id throws KeyNotFoundException, which is not caught here.
                var key = activeKey.Equals("conf") ? confkey : keys[activeKey];
                var pass = rowKey + key;
                var fullCipher = Convert.FromBase64String(data);

                var iv = Slice(fullCipher, 0, 16);
                var salt = Slice(fullCipher, 16, 16);

                var cipher = Slice(fullCipher, 32, fullCipher.Length - 32);

                var aesKey = new Rfc2898DeriveBytes(pass, iv, 2145, HashAlgorithmName.SHA256).GetBytes(32);

                using (var aesAlg = new AesCng())
                {
                    aesAlg.BlockSize = 128;
                    aesAlg.Key = aesKey;
                    // These are bytes 16–31, which Encrypt2 wrote as the encryptor's IV.
                    aesAlg.IV = salt;

                    aesAlg.Mode = CipherMode.CBC; //optional

                    using (var ms = new MemoryStream())
                    using (var cs = new CryptoStream(ms, aesAlg.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(cipher, 0, cipher.Length);
                        cs.FlushFinalBlock();

                        byte[] bytes = ms.ToArray();
                        return Encoding.UTF8.GetString(bytes);
                    }
                }
            }
            catch (CryptographicException)
            {
                // A wrong rowKey or secret typically fails the padding check and surfaces here
                // with this fixed text.
                throw new Exception("500:Could not decrypt. Possible Key mismatch");
            }
        }

        public static string GetRandomKey()
        {
            string activeKey;
            using (var provider = new RNGCryptoServiceProvider())
            {
                var randomNumber = new byte[4]; //can be bigger if needed
                provider.GetBytes(randomNumber);

                // Only the first two of the four bytes are read, giving 0–65535; e.g. 4102 % 4 = 2
                // picks id "2".
                var randomValue = BitConverter.ToUInt16(randomNumber, 0);
                activeKey = ActiveKeys[randomValue % ActiveKeys.Count];

            }
            return activeKey;
        }
    }
}
