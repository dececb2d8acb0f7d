/*
 * Converts text to and from the form the server uses: Compress turns UTF-8 bytes into GZip and
 * then Base64, and Decompress reverses those steps, turning any failure into an empty string.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Ivy
{
    /// <summary>
    /// Base64 of GZip of UTF-8 text: the form in which the server sends the database.
    /// </summary>
    public static class Archive
    {
        public static string Compress(string data)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(stream, CompressionMode.Compress))
                {
                    // Null input is compressed as empty text instead of throwing.
                    byte[] bytes = Encoding.UTF8.GetBytes(data ?? "");
                    gzip.Write(bytes, 0, bytes.Length);
                }
                // The bytes are read only after the GZip stream is disposed, because disposing
                // writes its final block and footer.
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Bad input gives "".
        /// </summary>
        public static string Decompress(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return "";
            }
            try
            {
                using (MemoryStream input = new MemoryStream(Convert.FromBase64String(data)))
                using (GZipStream gzip = new GZipStream(input, CompressionMode.Decompress))
                using (StreamReader reader = new StreamReader(gzip, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception)
            {
                // Malformed Base64 and data that is not valid GZip both end here.
                return "";
            }
        }
    }
}
