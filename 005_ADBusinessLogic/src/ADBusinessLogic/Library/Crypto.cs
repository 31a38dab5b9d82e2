/*
 * Encrypts and decrypts strings with AES-256 in CBC mode, deriving each key by PBKDF2-SHA256 from
 * a per-row string joined to a master key. Encrypt2 takes the master key from a shared dictionary
 * under an id from GetRandomKey, while ConfEncrypt2 uses confkey under the id "conf". Both return
 * "id:base64", where the payload is a 16-byte PBKDF2 salt, a 16-byte IV, then the ciphertext.
 * Decrypt2 reads the id back to find the same master key, so each id must keep its key for old
 * data to stay readable. SetKeys must run before any non-conf call, since keys starts null.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;

namespace ADBusinessLogic.Library
{
    public static class Crypto
    {
        /// <summary>
        /// Copies length bytes from start into a new array; Array.Copy throws when the range runs
        /// past source, which is how Decrypt2 fails on payloads under 32 bytes.
        /// </summary>
        private static byte[] Slice(byte[] source, int start, int length)
        {
            byte[] data = new byte[length];
            Array.Copy(source, start, data, 0, length);
            return data;
        }

        /// <summary>
        /// Maps a key id to its master key; it is shared by all callers of this static class and
        /// replaced wholesale by SetKeys.
        /// </summary>
        public static Dictionary<string, string> keys;
        /// <summary>
        /// Ids GetRandomKey may choose for new ciphertexts; each must be present in keys or
        /// Encrypt2 throws on the lookup.
        /// </summary>
        public static List<string> ActiveKeys = new List<string> { "0", "1", "2", "3" };
        /// <summary>
        /// Master key for the id "conf"; ConfEncrypt2 and Decrypt2 read it without touching the
        /// keys dictionary.
        /// </summary>
        public static string confkey = "<CONFIG_ENCRYPTION_KEY>";


        public static void SetKeys(Dictionary<string, string> keyList)
        {
            // Stores the caller's reference rather than a copy, so later edits to that dictionary
            // are seen here.
            keys = keyList;
        }

        public static string Encrypt2(string rowKey, string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return null;

            using (AesCng cng = new AesCng())
            {
                cng.GenerateIV();
                cng.BlockSize = 128;
                cng.Mode = CipherMode.CBC;
                string keyIndex = GetRandomKey();
                string masterKey = keys[keyIndex];
                // A null rowKey concatenates as empty; decryption must pass the identical rowKey
                // or PBKDF2 yields a different key.
                string masterKeyWithRowKey = rowKey + masterKey;
                var massX = cng.IV;
                // This second random value is the IV the encryptor uses below; massX serves only
                // as the PBKDF2 salt.
                cng.GenerateIV();
                var salt = cng.IV;
                // The 2145 iterations and 32-byte output (AES-256) must match Decrypt2 exactly.
                byte[] passwordHash = new Rfc2898DeriveBytes(masterKeyWithRowKey, massX, 2145,
                    HashAlgorithmName.SHA256).GetBytes(32);
                cng.Key = passwordHash;
                byte[] cipherText;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, cng.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(plainText);
                        cs.Write(data, 0, data.Length);
                        // With the default PKCS7 padding, 5 UTF-8 bytes become one 16-byte block,
                        // so the packed payload is 16+16+16 = 48 bytes, or 64 Base64 characters.
                        cs.FlushFinalBlock();
                        cipherText = ms.ToArray();
                    }
                }

                // Combine massX, Salt, ciphertext
                var cipherWithsaltAndmassX = new byte[massX.Length + salt.Length + cipherText.Length];
                Buffer.BlockCopy(massX, 0, cipherWithsaltAndmassX, 0, massX.Length);
                Buffer.BlockCopy(salt, 0, cipherWithsaltAndmassX, massX.Length, salt.Length);
                Buffer.BlockCopy(cipherText, 0, cipherWithsaltAndmassX, salt.Length + massX.Length, cipherText.Length);

                // Base64 never contains ':', so Decrypt2's split yields exactly two parts.
                return keyIndex + ":" + Convert.ToBase64String(cipherWithsaltAndmassX);
            }
        }

        /// <summary>
        /// Matches Encrypt2 but keys by confkey under the id "conf", so it works without SetKeys.
        /// </summary>
        public static string ConfEncrypt2(string rowKey, string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                return null;

            using (AesCng cng = new AesCng())
            {
                cng.GenerateIV();
                cng.BlockSize = 128;
                cng.Mode = CipherMode.CBC;
                string usedKey = "conf";
                string masterKey = confkey;
                string masterKeyWithRowKey = rowKey + masterKey;
                var massX = cng.IV;
                cng.GenerateIV();
                var salt = cng.IV;
                byte[] passwordHash = new Rfc2898DeriveBytes(masterKeyWithRowKey, massX, 2145,
                    HashAlgorithmName.SHA256).GetBytes(32);
                cng.Key = passwordHash;
                byte[] cipherText;

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, cng.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(plainText);
                        cs.Write(data, 0, data.Length);
                        cs.FlushFinalBlock();
                        cipherText = ms.ToArray();
                    }
                }

                // Combine massX, Salt, ciphertext
                var cipherWithsaltAndmassX = new byte[massX.Length + salt.Length + cipherText.Length];
                Buffer.BlockCopy(massX, 0, cipherWithsaltAndmassX, 0, massX.Length);
                Buffer.BlockCopy(salt, 0, cipherWithsaltAndmassX, massX.Length, salt.Length);
                Buffer.BlockCopy(cipherText, 0, cipherWithsaltAndmassX, salt.Length + massX.Length, cipherText.Length);

                return usedKey + ":" + Convert.ToBase64String(cipherWithsaltAndmassX);
            }
        }

        public static string Decrypt2(string rowKey, string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
                return null;

            try
            {
                var cipherTextArray = cipherText.Split(':');
                // This is not a CryptographicException, so it leaves the catch unchanged.
                if (cipherTextArray.Length != 2)
                    throw new Exception("500:Failed to decrypt.");
                string masterKey;
                string keyIndex = cipherTextArray[0];
                string actualCiphertext = cipherTextArray[1];
                if (keyIndex.Equals("conf"))
                {
                    masterKey = confkey;
                }
                else
                {
                    // An unknown id throws KeyNotFoundException, which is not wrapped.
                    masterKey = keys[keyIndex];
                }
                string masterKeyWithRowKey = rowKey + masterKey;
                //Get bytes of massX
                byte[] cipherBytes = Convert.FromBase64String(actualCiphertext);
                byte[] massX = Slice(cipherBytes, 0, 16);
                byte[] salt = Slice(cipherBytes, 16, 16);
                // Offsets mirror the encrypt layout: bytes 0–15 are the PBKDF2 salt, 16–31 the IV,
                // and the rest the ciphertext.
                byte[] encrypted = Slice(cipherBytes, 32, cipherBytes.Length - 32);
                byte[] passwordHash = new Rfc2898DeriveBytes(masterKeyWithRowKey, massX, 2145,
                    HashAlgorithmName.SHA256).GetBytes(32);

                using (AesCng cng = new AesCng())
                {
                    cng.BlockSize = 128;
                    cng.Key = passwordHash;
                    cng.IV = salt;
                    cng.Mode = CipherMode.CBC;

                    using (MemoryStream ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, cng.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(encrypted, 0, encrypted.Length);
                            cs.FlushFinalBlock();

                            byte[] plainText = ms.ToArray();
                            return Encoding.UTF8.GetString(plainText);
                        }
                    }
                }
            }
            catch (CryptographicException ex)
            {
                // A wrong rowKey or master key typically fails padding removal in FlushFinalBlock;
                // bad Base64 or short input throws other exception types that pass through.
                throw new Exception("401:Could not decrypt. Possible Key mismatch");
            }
        }

        public static string GetRandomKey()
        {
            string encryptionKey;
            using (RNGCryptoServiceProvider provider = new RNGCryptoServiceProvider())
            {
                byte[] randomBytes = new byte[4]; // 4 bytes = 32 bits
                provider.GetBytes(randomBytes);
                // Only the first two of the four bytes are read, giving 0–65535; a value of 6
                // gives 6 % 4 = 2 and picks "2".
                ushort ukey = BitConverter.ToUInt16(randomBytes, 0);
                encryptionKey = ActiveKeys[ukey % ActiveKeys.Count];
            }
            return encryptionKey;
        }
    }
}
