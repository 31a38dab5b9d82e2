/*
 * Encrypts and decrypts strings with AES-256 in CBC mode, deriving each message's key with PBKDF2
 * from a caller-supplied row key joined to a secret key part. Encrypt2 picks a random name from
 * ActiveKeys and looks its key part up in keys, while ConfEncrypt2 uses confkey under the name
 * "conf". Both emit the name, a colon, then Base64 of salt, IV and ciphertext. Decrypt2 reads the
 * name back to choose the same key part. SetKeys must run before any non-conf call, and both sides
 * must be given the same rowKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace ADBusinessLogic.Library
{
    public static class Crypto
    {
        /// <summary>
        /// Maps a key name to its secret part; it is null until SetKeys runs, so Encrypt2 and
        /// non-conf Decrypt2 fail before then.
        /// </summary>
        public static Dictionary<string, string> keys;
        /// <summary>
        /// Names GetRandomKey chooses among for new encryptions; each must be a key in keys, and an
        /// empty list makes GetRandomKey divide by zero.
        /// </summary>
        public static List<string> ActiveKeys = new List<string>() { "0", "1", "2", "3" };
        /// <summary>
        /// Secret part used under the "conf" key name by ConfEncrypt2 and Decrypt2.
        /// </summary>
        public static string confkey = "CONF_KEY_PLACEHOLDER";

        public static void SetKeys(Dictionary<string, string> keyList)
        {
            // Stores the caller's dictionary reference, so later changes to that dictionary are
            // seen here.
            keys = keyList;
        }

        /// <summary>
        /// Picks one of the active key versions at random to encrypt with.
        /// </summary>
        public static string GetRandomKey()
        {
            string key;
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) // non-deterministic RNG using os entropy
            {
                byte[] b = new byte[4];
                rng.GetBytes(b);
                // Only the first two of the four random bytes form the 0 to 65535 seed; with four
                // names, a seed of 65535 gives 65535 % 4 = 3 and picks "3".
                ushort seed = BitConverter.ToUInt16(b, 0);
                key = ActiveKeys[seed % ActiveKeys.Count];
            }
            return key;
        }


        public static string Encrypt2(string rowKey, string plainText)
        {

            // Null and empty input both return null, so an empty string does not round-trip as an
            // empty string.
            if (string.IsNullOrEmpty(plainText))
            {
                return null;
            }

            using (Aes aesAlg = Aes.Create())
            {

                // This first IV is kept as the 16-byte PBKDF2 salt; the second GenerateIV call
                // below produces the IV actually used for CBC.
                aesAlg.GenerateIV();
                aesAlg.BlockSize = 128;
                aesAlg.Mode = CipherMode.CBC;

                string keyName = GetRandomKey();
                string keyPart = keys[keyName];
                // Decrypt2 rebuilds this same concatenation, so it must be given the same rowKey
                // or the derived key differs.
                string password = rowKey + keyPart;

                byte[] salt = aesAlg.IV;

                aesAlg.GenerateIV();
                byte[] iv = aesAlg.IV;

                // Salt, 2145 iterations and SHA-256 must match Decrypt2 exactly; the 32 output
                // bytes make this AES-256.
                Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(password, salt, 2145, HashAlgorithmName.SHA256);
                byte[] key = rfc.GetBytes(32);
                aesAlg.Key = key;

                byte[] cipherBytes;

                using (MemoryStream encryptStream = new MemoryStream())
                using (CryptoStream csEncrypt = new CryptoStream(encryptStream, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] textBytes = Encoding.UTF8.GetBytes(plainText);
                    csEncrypt.Write(textBytes, 0, textBytes.Length);
                    // Writes the padded final block; without it the last block would be missing
                    // from encryptStream.
                    csEncrypt.FlushFinalBlock();
                    cipherBytes = encryptStream.ToArray();
                }

                // Layout is salt (16 bytes), IV (16), then ciphertext, the offsets Decrypt2 slices
                // at. For a 5-byte text the default PKCS7 padding gives one 16-byte block, 48
                // bytes in all, or 64 Base64 characters.
                byte[] combinedBytes = new byte[salt.Length + iv.Length + cipherBytes.Length];
                Buffer.BlockCopy(salt, 0, combinedBytes, 0, salt.Length); // add salt to beginning of bytes (used to derive the key)
                Buffer.BlockCopy(iv, 0, combinedBytes, salt.Length, iv.Length); // add IV to bytes after salt
                Buffer.BlockCopy(cipherBytes, 0, combinedBytes, (salt.Length + iv.Length), cipherBytes.Length); // add cypher bytes to the end of bytes


                // The name before the colon lets Decrypt2 find the key part, so key names must not
                // contain a colon.
                return keyName + ":" + Convert.ToBase64String(combinedBytes); //adds the key used
            }
        }

        // uses the config key instead of a random active key
        public static string ConfEncrypt2(string rowKey, string plainText)
        {

            if (string.IsNullOrEmpty(plainText))
            {
                return null;
            }

            using (Aes aesAlg = Aes.Create())
            {

                aesAlg.GenerateIV();
                aesAlg.BlockSize = 128;
                aesAlg.Mode = CipherMode.CBC;


                // Fixed tag that Decrypt2 checks for before it consults keys.
                string keyName = "conf";
                string keyPart = confkey;
                string password = rowKey + keyPart;

                byte[] salt = aesAlg.IV;

                aesAlg.GenerateIV();
                byte[] iv = aesAlg.IV;

                Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(password, salt, 2145, HashAlgorithmName.SHA256);
                byte[] key = rfc.GetBytes(32);
                aesAlg.Key = key;

                byte[] cipherBytes;

                using (MemoryStream encryptStream = new MemoryStream())
                using (CryptoStream csEncrypt = new CryptoStream(encryptStream, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] textBytes = Encoding.UTF8.GetBytes(plainText);
                    csEncrypt.Write(textBytes, 0, textBytes.Length);
                    csEncrypt.FlushFinalBlock();
                    cipherBytes = encryptStream.ToArray();
                }

                byte[] combinedBytes = new byte[salt.Length + iv.Length + cipherBytes.Length];
                Buffer.BlockCopy(salt, 0, combinedBytes, 0, salt.Length); // add salt to beginning of bytes (used to derive the key)
                Buffer.BlockCopy(iv, 0, combinedBytes, salt.Length, iv.Length); // add IV to bytes after salt
                Buffer.BlockCopy(cipherBytes, 0, combinedBytes, (salt.Length + iv.Length), cipherBytes.Length); // add cypher bytes to the end of bytes


                return keyName + ":" + Convert.ToBase64String(combinedBytes); //adds the key used
            }
        }

        public static string Decrypt2(string rowKey, string cipherText)
        {

            if (string.IsNullOrEmpty(cipherText))
            {
                return null;
            }

            try
            {

                string[] split = cipherText.Split(':');
                // Exactly one colon is allowed; Base64 text never contains one.
                if (split.Length != 2)
                {
                    // Not a CryptographicException, so it leaves this method unchanged rather than
                    // through the handler below.
                    throw new Exception("500:Failed to decrypt.");
                }
                string keyName;
                string keyPart;
                string payload = split[1];

                // "conf" is checked first, so an entry named "conf" in keys is never used for
                // decryption.
                if (split[0].Equals("conf"))
                {
                    keyName = "conf";
                    keyPart = confkey;
                }
                else
                {
                    keyName = split[0];
                    // An unknown name throws KeyNotFoundException, which the handler below does
                    // not catch.
                    keyPart = keys[keyName];
                }

                string password = rowKey + keyPart;

                // Malformed Base64 throws FormatException, which also passes through unchanged.
                byte[] combinedBytes = Convert.FromBase64String(payload);

                byte[] salt = Slice(combinedBytes, 0, 16);
                byte[] iv = Slice(combinedBytes, 16, 16);
                // A payload under 32 bytes gives a negative length here and Slice throws outside
                // the CryptographicException handler.
                byte[] cipherBytes = Slice(combinedBytes, 32, combinedBytes.Length - 32);

                Rfc2898DeriveBytes rfc = new Rfc2898DeriveBytes(password, salt, 2145, HashAlgorithmName.SHA256 );
                byte[] key = rfc.GetBytes(32);

                using (Aes aes = Aes.Create())
                {
                    aes.BlockSize = 128;
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;

                    using (MemoryStream decryptStream = new MemoryStream())
                    using (CryptoStream csDecrypt = new CryptoStream(decryptStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        csDecrypt.Write(cipherBytes, 0, cipherBytes.Length);
                        // A wrong key or rowKey usually shows up here as a padding
                        // CryptographicException.
                        csDecrypt.FlushFinalBlock();
                        byte[] plainBytes = decryptStream.ToArray();

                        return Encoding.UTF8.GetString(plainBytes);
                    }
                }

            }
            catch (CryptographicException e)
            {

                // Only cryptographic failures become this message, which follows the same
                // code-colon-text form as the one above.
                throw new Exception("401:Could not decrypt. Possible Key mismatch");

            }
        }

        private static byte[] Slice(byte[] source, int start, int length)
        {
            byte[] dest = new byte[length];
            // Throws if start plus length runs past the end of source.
            Array.Copy(source, start, dest, 0, length);
            return dest;
        }

    }
}
