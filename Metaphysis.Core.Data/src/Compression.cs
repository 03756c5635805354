/*
 * Packs a string into a framed text block and back. Compress gzips the UTF-8 bytes, puts their
 * count in front as 4 bytes, Base64-encodes the result, breaks it into lines and wraps it in
 * "MetaphysisFlame { ... }" with CRLF endings. Decompress undoes each step in reverse order, so
 * any change to the format must be made on both sides.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Metaphysis.Core.Data
{
    internal static class Compression
    {
        public static string Compress(string text)
        {
            byte[] rawData = Encoding.UTF8.GetBytes(text);

            // The GZipStream leaves this stream open (leaveOpen true), so it can still be read
            // after the gzip stream is disposed, which flushes the last block.
            MemoryStream ms = new MemoryStream();

            using (GZipStream compressedzipStream = new GZipStream(ms, CompressionMode.Compress, true))
            {
                compressedzipStream.Write(rawData, 0, rawData.Length);
            }

            ms.Position = 0;

            byte[] compressed = new byte[ms.Length];
            ms.Read(compressed, 0, compressed.Length);

            byte[] gzBuffer = new byte[compressed.Length + 4];
            System.Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
            // The prefix counts UTF-8 bytes, not characters: "é" counts as 2. BitConverter writes
            // in the machine's byte order, and Decompress reads it back the same way.
            System.Buffer.BlockCopy(BitConverter.GetBytes(rawData.Length), 0, gzBuffer, 0, 4);
            string data = Convert.ToBase64String(gzBuffer);

            string result = "";
            int lineCounter = 0;
            for (int i = 0; i < data.Length; i++)
            {
                result += data[i];
                // A newline follows every 129th character: the counter reaches 128 after the 129th
                // character, is set to -1, and the increment below brings it back to 0.
                if (lineCounter == 128)
                {
                    result += "\n";
                    lineCounter = -1;
                }
                lineCounter++;
            }

            result = "MetaphysisFlame {\n" + result + "\n}";

            return result.Replace("\n", "\r\n");
        }

        public static string Decompress(string compressedText)
        {
            compressedText = compressedText.Replace("\r\n", "\n").Replace("MetaphysisFlame {", "").TrimEnd('}');
            compressedText = compressedText.Replace("\n", "");

            byte[] gzBuffer = Convert.FromBase64String(compressedText);
            using (MemoryStream ms = new MemoryStream())
            {
                int msgLength = BitConverter.ToInt32(gzBuffer, 0);
                // A negative prefix is rejected, and fewer than 4 decoded bytes make BitConverter
                // throw before this check.
                if (msgLength < 0)
                    throw new InvalidDataException("Invalid flame data length.");
                ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

                ms.Position = 0;
                using (MemoryStream output = new MemoryStream())
                {
                    using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
                    {
                        byte[] chunk = new byte[4096];
                        int read;
                        // Each read is capped so output never goes past msgLength. The loop also
                        // stops when the gzip stream runs dry, so a short stream yields a shorter
                        // string.
                        while (output.Length < msgLength && (read = zip.Read(chunk, 0, (int)Math.Min(chunk.Length, msgLength - output.Length))) > 0)
                            output.Write(chunk, 0, read);
                    }

                    // GetBuffer can be longer than the data written, so only Length bytes are
                    // decoded.
                    return Encoding.UTF8.GetString(output.GetBuffer(), 0, (int)output.Length);
                }
            }
        }
    }
}
