/*
 * Encrypts and decrypts strings with AES in CBC mode. The 256-bit key is derived by PBKDF2-SHA256
 * from the row key joined with a secret, and the secret is chosen by key id. Encrypt2 picks a
 * random id from ActiveKeys and returns "id:" followed by base64 of salt, IV and ciphertext.
 * Decrypt2 splits that string, looks up the same secret and reverses the steps. Both methods must
 * agree on the 16-byte salt and IV offsets and on the iteration count. The dictionary passed in
 * must hold every id in ActiveKeys, or Encrypt2 fails with KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;


namespace GarriLor.Library
{
    internal class Crypto
    {
        Dictionary<string, string> keys;
        /// <summary>
        /// Encrypt2 draws from these ids only. Decrypt2 accepts any id the dictionary holds.
        /// </summary>
        private List<string> ActiveKeys = new List<string>() { "0", "1", "2", "3" };
        private byte[] Slice(byte[] source, int start, int length)
        {
            byte[] bytes = new byte[length];
            Array.Copy(source, start, bytes, 0, length);
            return bytes;
        }

        internal Crypto(Dictionary<string,string> keyList)
        {
            this.keys = keyList;
        }
        internal string Encrypt2(string rowKey, string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return null;
            }

            using (Aes aesAlg = Aes.Create())
            {
                // The first generated IV is used as the salt for key derivation, not as the IV.
                aesAlg.GenerateIV();
                aesAlg.BlockSize = 128;
                aesAlg.Mode = CipherMode.CBC;
                string selectedKeyId = GetRandomKey();
                string secret = keys[selectedKeyId];
                var password = rowKey + secret;


                byte[] salt = aesAlg.IV;
                // The second call produces a separate random 16-byte IV, so the salt and the IV
                // are independent.
                aesAlg.GenerateIV();
                byte[] IV = aesAlg.IV;

                // Both the 2145 iterations and SHA-256 must match Decrypt2 exactly, or every
                // decryption fails.
                var rfc2898DeriveBytes = new Rfc2898DeriveBytes(password, salt, 2145, HashAlgorithmName.SHA256);
                // Taking 32 bytes gives AES-256.
                byte[] Key = rfc2898DeriveBytes.GetBytes(32);
                aesAlg.Key = Key;

                byte[] CipherTextByte;
                using (MemoryStream encryptionMemoryStream = new MemoryStream())
                {
                    using (CryptoStream encryptionCryptoStream = new CryptoStream(encryptionMemoryStream, aesAlg.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] byteText = Encoding.UTF8.GetBytes(plainText);
                        encryptionCryptoStream.Write(byteText, 0, byteText.Length);
                        // FlushFinalBlock writes the last padded block. The array is read before
                        // the stream is disposed.
                        encryptionCryptoStream.FlushFinalBlock();
                        CipherTextByte = encryptionMemoryStream.ToArray();
                    }
                }

                // Layout is salt(16) | IV(16) | ciphertext. A 5-byte plaintext pads to 16 bytes,
                // so the payload is 48 bytes, which base64 turns into 64 characters.
                var payload = new byte[salt.Length + IV.Length + CipherTextByte.Length];

                Buffer.BlockCopy(salt, 0, payload, 0, salt.Length);
                Buffer.BlockCopy(IV, 0, payload, salt.Length, IV.Length);
                Buffer.BlockCopy(CipherTextByte, 0, payload, IV.Length + salt.Length, CipherTextByte.Length);

                return $"{selectedKeyId}:{Convert.ToBase64String(payload)}";
            }
        }
        internal string Decrypt2(string rowKey, string cipherText)
        {
            if (string.IsNullOrEmpty(cipherText))
            {
                return null;
            }
            try
            {
                string[] parts = cipherText.Split(':');
                // Base64 never contains ':', so a well-formed value splits into exactly two parts.
                if (parts.Length != 2)
                {
                    throw new Exception("500:Failed to decrypt.");
                }
                string keyId = parts[0];
                string cipherTextGenerated = parts[1];
                // An id missing from the dictionary throws KeyNotFoundException, which the catch
                // below does not turn into a 500 message.
                string secret = keys[keyId];

                var password = rowKey + secret;

                byte[] FullCipher = Convert.FromBase64String(cipherTextGenerated);

                byte[] salt = Slice(FullCipher, 0, 16);
                byte[] IV = Slice(FullCipher, 16, 16);
                // A payload shorter than 32 bytes fails while slicing, before any decryption.
                byte[] CipherTextByte = Slice(FullCipher, 32, FullCipher.Length - 32);


                var rfc2898DeriveBytes = new Rfc2898DeriveBytes(password, salt, 2145, HashAlgorithmName.SHA256);
                byte[] Key = rfc2898DeriveBytes.GetBytes(32);

                using (Aes aesKey = Aes.Create())
                {
                    aesKey.BlockSize = 128;
                    aesKey.Key = Key;
                    aesKey.IV = IV;
                    aesKey.Mode = CipherMode.CBC;
                    using (MemoryStream decryptMemoryStream = new MemoryStream())
                    {
                        using (CryptoStream decryptCryptoStream = new CryptoStream(decryptMemoryStream, aesKey.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            decryptCryptoStream.Write(CipherTextByte, 0, CipherTextByte.Length);
                            decryptCryptoStream.FlushFinalBlock();

                            // Read after FlushFinalBlock so the final block, with its padding
                            // removed, is included.
                            return Encoding.UTF8.GetString(decryptMemoryStream.ToArray());
                        }
                    }
                }
            }
            catch (CryptographicException)
            {
                // A wrong secret or row key usually shows up as a padding error. The "500:" prefix
                // is the status that HelperFunctions.Error reads.
                throw new Exception("500:Could not decrypt. Possible Key mismatch");
            }
        }


        private string GetRandomKey()
        {
            string value;
            using (RNGCryptoServiceProvider rngCsp = new RNGCryptoServiceProvider())
            {
                byte[] randomNum = new byte[4];
                rngCsp.GetBytes(randomNum);
                // Only the first 2 of the 4 random bytes are used. Since 65536 divides evenly by
                // 4, each id is equally likely. For example, a value of 7 gives 7 % 4 = 3 and
                // picks "3".
                var num = BitConverter.ToUInt16(randomNum, 0);
                value = this.ActiveKeys[num % this.ActiveKeys.Count];
            }
            return value;
        }
    }
}
