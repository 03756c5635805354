/*
 * Checks that Compression output starts with a fixed header and decompresses back to the same
 * text, and that Decompress rejects plain flame XML with a FormatException or a type derived from
 * it, since ThrowsAny accepts subclasses.
 */
using System;
using Metaphysis.Core.Data;
using Xunit;

namespace Metaphysis.Tests
{
    public class CompressionTests
    {
        const string FlameXml = "<flame name=\"a\"><layer name=\"l\"><xform weight=\"0.5\" coefs=\"1 0 0 0 1 0\" /></layer></flame>";

        [Fact]
        public void CompressedFlameComesBackWhole()
        {
            string text = new string('x', 400) + FlameXml;
            string packed = Compression.Compress(text);
            Assert.StartsWith("MetaphysisFlame {\r\n", packed);
            Assert.Equal(text, Compression.Decompress(packed));
        }

        [Fact]
        public void PlainFlameXmlIsRefused()
        {
            Assert.ThrowsAny<FormatException>(() => Compression.Decompress(FlameXml));
        }
    }
}
