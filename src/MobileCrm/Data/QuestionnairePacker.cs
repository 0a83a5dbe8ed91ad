using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace MobileCrm.Data
{
    /// <summary>
    /// Provides compress and decompress methods for survey questionnaire data.
    /// </summary>
    public static class QuestionnairePacker
    {
        /// <summary>
        /// Checks if string is compressed.
        /// </summary>
        /// <param name="value">Input string.</param>
        /// <returns>True if input string is compressed, otherwise false.</returns>
        public static bool IsCompressedString(string value)
        {
            //compressed XML string is not wellformed
            return value.StartsWith("GZIP", StringComparison.Ordinal);
        }

        /// <summary>
        /// Compresses input string via GZip.
        /// </summary>
        /// <param name="value">Input string.</param>
        /// <returns>Input string compressed via GZip.</returns>
        public static string CompressString(string value)
        {
            // Null and empty input both throw, so an empty string never turns into just the "GZIP"
            // prefix.
            if (string.IsNullOrEmpty(value))
                throw new ArgumentNullException("value");
            using (var memStream = new MemoryStream())
            {
                // leaveOpen is true so memStream can still be read once the gzip stream is
                // disposed, which writes its final block.
                using (var zipStream = new GZipStream(memStream, CompressionLevel.Optimal, true))
                {
                    var bytes = Encoding.UTF8.GetBytes(value);
                    zipStream.Write(bytes, 0, bytes.Length);
                    zipStream.Flush();
                }
                // The prefix marks the value as compressed; IsCompressedString relies on it
                // because compressed data is no longer well-formed XML.
                value = "GZIP" + Convert.ToBase64String(memStream.GetBuffer(), 0, (int)memStream.Length);
            }
            return value;
        }

        /// <summary>
        /// Decompresses compressed input string via GZip.
        /// </summary>
        /// <param name="compressedString">Compressed string.</param>
        /// <returns>Decompressed string.</returns>
        public static string DecompressString(string compressedString)
        {
            // Input without the prefix throws instead of being returned as plain text.
            if (compressedString?.StartsWith("GZIP") != true)
                throw new ArgumentException("Invalid compressed string.");
            using (var memStream = new MemoryStream(Convert.FromBase64String(compressedString.Substring("GZIP".Length))))
            {
                using (var zipStream = new GZipStream(memStream, CompressionMode.Decompress, true))
                {
                    using (var reader = new StreamReader(zipStream, Encoding.UTF8))
                    {
                        compressedString = reader.ReadToEnd();
                    }
                } 
            }
            return compressedString;
        }
    }
}
