/*
 * Encrypts and decrypts text with AES in CBC mode and hashes and Base64-encodes strings, and no
 * method lets an exception out for bad input. Encrypt writes a random IV and then the cipher text
 * into one Base64 string, and Decrypt splits that string apart the same way. Both methods derive
 * the same 32-byte key through GetKey, so a text must be decrypted with the key it was encrypted
 * with. Every failure comes back as "" or as an empty array, never as null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ivy
{
    /// <summary>
    /// Encryption and encoding helpers shared by the app and the server: AES-256-CBC with the key
    /// SHA-256(key), a random IV in front of the cipher text, all in Base64.
    /// </summary>
    public static class Security
    {
        // The key used when none is given (null, "" or the one-argument forms).
        private const string defaultKey = "Ivy POS default key";

        /// <summary>
        /// Throws on invalid bytes instead of replacing them, so a decryption that yields garbage
        /// ends in the catch and returns "".
        /// </summary>
        private static readonly UTF8Encoding strictUtf8 = new UTF8Encoding(false, true);

        public static string Encrypt(string text, string key = null)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    // A null or "" key falls back to the built-in default, so it decrypts the same
                    // as any call without a key.
                    aes.Key = GetKey(key);
                    aes.GenerateIV();
                    using (MemoryStream stream = new MemoryStream())
                    {
                        // The IV goes in front of the cipher text so that Decrypt can read it back
                        // as the first block.
                        stream.Write(aes.IV, 0, aes.IV.Length);
                        // Disposing the CryptoStream writes the final padded block, so ToArray has
                        // to come after this block closes. An empty text still gives 16 IV bytes
                        // and 16 padding bytes, 32 in all, which is 44 Base64 characters.
                        using (CryptoStream crypto = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
                            crypto.Write(data, 0, data.Length);
                        }
                        return Convert.ToBase64String(stream.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// A text that is not ours or a wrong key gives "".
        /// </summary>
        public static string Decrypt(string text, string key = null)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            try
            {
                byte[] data = Convert.FromBase64String(text);
                using (Aes aes = Aes.Create())
                {
                    int ivLength = aes.BlockSize / 8;
                    // The input needs an IV and at least one block, in whole 16-byte blocks.
                    // Anything shorter or uneven is rejected here before any decrypting.
                    if (data.Length < ivLength * 2 || data.Length % ivLength != 0)
                    {
                        return "";
                    }
                    byte[] iv = new byte[ivLength];
                    Array.Copy(data, iv, ivLength);
                    aes.Key = GetKey(key);
                    aes.IV = iv;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        // Checking the padding usually fails with a wrong key and throws, which
                        // ends in the catch and returns "".
                        byte[] plain = decryptor.TransformFinalBlock(data, ivLength, data.Length - ivLength);
                        return strictUtf8.GetString(plain);
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 32 lowercase hex digits.
        /// </summary>
        public static string GetMD5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    // Each byte becomes two zero-padded lowercase hex digits, so the 16 hash bytes
                    // give 32 characters.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static string Base64Encode(byte[] data)
        {
            if (data == null)
            {
                return "";
            }
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Bad input gives an empty array, never null (DownloadFile writes the result as it is).
        /// </summary>
        public static byte[] Base64Decode(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return new byte[0];
            }
            try
            {
                return Convert.FromBase64String(data);
            }
            catch (FormatException)
            {
                return new byte[0];
            }
        }

        public static string Base64EncodeString(string text)
        {
            return Base64Encode(Encoding.UTF8.GetBytes(text ?? ""));
        }

        /// <summary>
        /// Bad input gives "".
        /// </summary>
        public static string Base64DecodeString(string data)
        {
            return Encoding.UTF8.GetString(Base64Decode(data));
        }

        private static byte[] GetKey(string key)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 always yields 32 bytes, whatever the key's length, and that is the size
                // AES-256 takes.
                return sha.ComputeHash(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(key) ? defaultKey : key));
            }
        }
    }
}
