/*
 * Exercises the decoder through its public entry points, mostly by parsing two fixed DER buffers.
 * The text dump is checked as a whole, including nesting depth as tabs. FindTLV is checked by the
 * byte offset and copied TLV it returns. Error codes are checked for truncated, over-long and
 * indefinite lengths. Tag naming, console tag dumps and exception messages are checked against
 * literal expected text.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace LanviRix.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, which matters because some tests here
    /// swap the process-wide Console.Out.
    /// </summary>
    [Collection("Console")]
    public class DecoderTests
    {
        // [0] { SEQUENCE { BOOLEAN, INTEGER x5, BIT STRING, OCTET STRING, NULL, OID, SET { strings, UTCTime } } }
        private static readonly byte[] Nested =
        {
            0xA0, 0x5B, 0x30, 0x59, 0x01, 0x01, 0xFF, 0x02, 0x01, 0x05, 0x02, 0x02, 0x01, 0x00, 0x02, 0x03,
            0x01, 0x00, 0x01, 0x02, 0x04, 0x01, 0x02, 0x03, 0x04, 0x02, 0x05, 0x01, 0x02, 0x03, 0x04, 0x05,
            0x03, 0x03, 0x00, 0xAB, 0xCD, 0x04, 0x02, 0xDE, 0xAD, 0x05, 0x00, 0x06, 0x09, 0x2A, 0x86, 0x48,
            0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01, 0x31, 0x25, 0x0C, 0x02, 0x68, 0x69, 0x1E, 0x04, 0x00, 0x48,
            0x00, 0x69, 0x13, 0x02, 0x41, 0x42, 0x14, 0x02, 0x43, 0x44, 0x16, 0x02, 0x45, 0x46, 0x17, 0x0D,
            0x32, 0x35, 0x30, 0x31, 0x30, 0x32, 0x30, 0x33, 0x30, 0x34, 0x30, 0x35, 0x5A,
        };

        // SEQUENCE { [0] IMPLICIT primitive holding 02 01 07, INTEGER 5 }
        private static readonly byte[] PrimitiveContextTag = { 0x30, 0x08, 0x80, 0x03, 0x02, 0x01, 0x07, 0x02, 0x01, 0x05 };

        /// <summary>
        /// FindTLV takes the match count by ref, so the helper passes its own copy of n, which lets
        /// callers pass literals. The search always covers the whole buffer from offset 0.
        /// </summary>
        private static ASN1ReturnCode Find(byte[] data, ASN1TYPE type, byte[] value, bool walk, int n, out byte[] tlv, out int position)
        {
            return ASN1Decoder.FindTLV(data, 0, data.Length, type, value, walk, ref n, out tlv, out position);
        }

        [Fact]
        public void ConvertASN1ToStringDump_PrintsEveryTypeAsIndentedTree()
        {
            // Starts null so the test also shows that the decoder fills a fresh dump instead of
            // appending to one.
            string dump = null;

            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Decoder.ConvertASN1ToStringDump(Nested, Nested.Length, ref dump));
            // Integers of up to four bytes get a decimal value too, while the five-byte one is
            // shown in hex only. BIT STRING drops its leading unused-bits byte, so 00 AB CD prints
            // as ABCD.
            Assert.Equal(
                "[0] {\n" +
                "\tSEQUENCE {\n" +
                "\t\tBOOLEAN TRUE\n" +
                "\t\tINTEGER 0x05 (5 decimal)\n" +
                "\t\tINTEGER 0x100 (256 decimal)\n" +
                "\t\tINTEGER 0x010001 (65537 decimal)\n" +
                "\t\tINTEGER 0x1020304 (16909060 decimal)\n" +
                "\t\tINTEGER 0x0102030405\n" +
                "\t\tBIT STRING \tABCD\n\t\t\n" +
                "\t\tOCTET STRING \tDEAD\n\t\t\n" +
                "\t\tNULL\n" +
                "\t\tOBJECT IDENTIFIER 1.2.840.113549.1.1.1 (rsaEncryption)\n" +
                "\t\tSET {\n" +
                "\t\t\tUTF8String 'hi'\n" +
                "\t\t\tBMPString Hi\n" +
                "\t\t\tPrintableString 'AB'\n" +
                "\t\t\tT61String 'CD'\n" +
                "\t\t\tIA5String 'EF'\n" +
                "\t\t\tUTCTime '25-01-02 03:04:05 Z'\n" +
                "\t\t}\n" +
                "\t}\n" +
                "}\n", dump);
        }

        [Fact]
        public void ConvertASN1ToStringDump_ReturnsTheDecodersErrorCode()
        {
            string dump = null;

            // An empty buffer is rejected as an argument error before any length is read.
            Assert.Equal(ASN1ReturnCode.INVALID_ARG, ASN1Decoder.ConvertASN1ToStringDump(new byte[0], 0, ref dump));
            // Here the SEQUENCE claims 5 content bytes but only 1 follows. After the failure the
            // dump is left as an empty string, not null and not a partial tree.
            Assert.Equal(ASN1ReturnCode.INVALID_LEN, ASN1Decoder.ConvertASN1ToStringDump(new byte[] { 0x30, 0x05, 0x02 }, 3, ref dump));
            Assert.Equal(string.Empty, dump);
            // A primitive string whose length passes the buffer end fails the same way as a
            // constructed one.
            Assert.Equal(ASN1ReturnCode.INVALID_LEN, ASN1Decoder.ConvertASN1ToStringDump(new byte[] { 0x16, 0x05, 0x41 }, 3, ref dump));

            // A child whose length runs past its parent fails the SEQUENCE, SET and [0] around it
            foreach (byte parent in new byte[] { 0x30, 0x31, 0xA0 })
            {
                Assert.Equal(ASN1ReturnCode.INVALID_LEN, ASN1Decoder.ConvertASN1ToStringDump(new byte[] { parent, 0x04, 0x02, 0x05, 0x01, 0x02 }, 6, ref dump));
                Assert.Equal(string.Empty, dump);
            }
        }

        [Fact]
        public void ConvertASN1ToStringDump_SkipsUnknownTagsAndShowsPrimitiveContextTags()
        {
            // The outer length 0x81 0xCE is 206: 3 header bytes of the GeneralizedTime, 200
            // content bytes, and 3 bytes for the INTEGER.
            string dump = null;
            // SEQUENCE { GeneralizedTime of 200 bytes, whose length takes the long form, INTEGER 5 }
            byte[] unknown = new byte[] { 0x30, 0x81, 0xCE, 0x18, 0x81, 0xC8 }.Concat(Enumerable.Repeat((byte)0x41, 200)).Concat(new byte[] { 0x02, 0x01, 0x05 }).ToArray();

            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Decoder.ConvertASN1ToStringDump(unknown, unknown.Length, ref dump));
            // Tag 0x18 has no name in the dumper, so the whole element is skipped silently and
            // parsing resumes at the INTEGER.
            Assert.Equal("SEQUENCE {\n\tINTEGER 0x05 (5 decimal)\n}\n", dump);

            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Decoder.ConvertASN1ToStringDump(PrimitiveContextTag, PrimitiveContextTag.Length, ref dump));
            // The primitive [0] (0x80) prints its content as raw hex inside braces and is not
            // parsed as the INTEGER 02 01 07 it happens to hold.
            Assert.Equal("SEQUENCE {\n\t[0] {\n\t\t020107\n\t}\n\tINTEGER 0x05 (5 decimal)\n}\n", dump);
        }

        [Fact]
        public void DecodeLength_ErrorPathsReturnTheirCodes()
        {
            // Only the out values are discarded; the dump variable just satisfies the ref
            // parameter.
            string dump = null;

            // Length runs past the end of the buffer
            Assert.Equal(ASN1ReturnCode.INVALID_LEN, Find(new byte[] { 0x30, 0x05, 0x02, 0x01, 0x05 }, ASN1TYPE.INTEGER, null, true, 1, out _, out _));
            // Length field of more than four bytes
            Assert.Equal(ASN1ReturnCode.INVALID_LEN, ASN1Decoder.ConvertASN1ToStringDump(new byte[] { 0x04, 0x85, 0, 0, 0, 0, 1, 0 }, 8, ref dump));
            // Indefinite length
            Assert.Equal(ASN1ReturnCode.INVALID_FORMAT, ASN1Decoder.ConvertASN1ToStringDump(new byte[] { 0x30, 0x80, 0x00, 0x00 }, 4, ref dump));
        }

        /// <summary>
        /// Counting goes in document order: INTEGERs start at offsets 7, 10 and 14, so the third
        /// match is at 14 with a 3-byte value.
        /// </summary>
        [Fact]
        public void FindTLV_FindsNthOfTypeInSubNodes()
        {
            Assert.Equal(ASN1ReturnCode.SUCCESS, Find(Nested, ASN1TYPE.INTEGER, null, true, 3, out byte[] tlv, out int position));
            Assert.Equal(new byte[] { 0x02, 0x03, 0x01, 0x00, 0x01 }, tlv);
            Assert.Equal(14, position);

            // The PrintableString sits inside the SET at depth three. Its offset is 66, just after
            // the UTF8String (56 to 59) and the BMPString (60 to 65).
            Assert.Equal(ASN1ReturnCode.SUCCESS, Find(Nested, ASN1TYPE.PrintableString, null, true, 1, out tlv, out position));
            Assert.Equal(new byte[] { 0x13, 0x02, 0x41, 0x42 }, tlv);
            Assert.Equal(66, position);
        }

        [Fact]
        public void FindTLV_DoesNotWalkIntoPrimitiveContextTags()
        {
            // The first INTEGER found is at offset 7, not the 02 01 07 at offset 4, because the
            // primitive [0] at offset 2 is treated as opaque.
            Assert.Equal(ASN1ReturnCode.SUCCESS, Find(PrimitiveContextTag, ASN1TYPE.INTEGER, null, true, 1, out byte[] tlv, out int position));
            Assert.Equal(new byte[] { 0x02, 0x01, 0x05 }, tlv);
            Assert.Equal(7, position);
        }

        [Fact]
        public void FindTLV_MatchesByValue()
        {
            // When a value is given, only INTEGERs whose content equals it count. That is the
            // fourth INTEGER, at 19, even with n at 1.
            Assert.Equal(ASN1ReturnCode.SUCCESS, Find(Nested, ASN1TYPE.INTEGER, new byte[] { 0x01, 0x02, 0x03, 0x04 }, true, 1, out byte[] tlv, out int position));
            Assert.Equal(new byte[] { 0x02, 0x04, 0x01, 0x02, 0x03, 0x04 }, tlv);
            Assert.Equal(19, position);
        }

        [Fact]
        public void FindTLV_NotFound()
        {
            // Nested holds five INTEGERs, so a sixth is not found and the out TLV is null.
            Assert.Equal(ASN1ReturnCode.NOT_FOUND, Find(Nested, ASN1TYPE.INTEGER, null, true, 6, out byte[] tlv, out _));
            Assert.Null(tlv);
            // Without walking, the search does not reach the INTEGERs nested under [0] and
            // SEQUENCE.
            Assert.Equal(ASN1ReturnCode.NOT_FOUND, Find(Nested, ASN1TYPE.INTEGER, null, false, 1, out tlv, out _));
            Assert.Null(tlv);
        }

        [Fact]
        public void GetTagTypeString_NamesTags()
        {
            Assert.Equal("PrintableString", ASN1Decoder.GetTagTypeString(0x13));
            // The whole byte 0xA0 is named SEQUENCE, matching the SEQUENCE2 entry of ASN1CONTEXT.
            Assert.Equal("SEQUENCE", ASN1Decoder.GetTagTypeString(0xA0));
            Assert.Equal("Unknown", ASN1Decoder.GetTagTypeString(0x1F));
        }

        [Fact]
        public void DumpASN1Tag_PrintsValueEncodingAndType()
        {
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            // Fixing NewLine keeps the expected text the same on platforms whose default line end
            // is CRLF.
            output.NewLine = "\n";
            Console.SetOut(output);
            try
            {
                ASN1Decoder.DumpASN1Tag(0x30);
                ASN1Decoder.DumpASN1Tag(0x02);
            }
            finally
            {
                // Restoring in finally keeps a failed assert from leaving later tests writing into
                // this StringWriter.
                Console.SetOut(stdout);
            }

            // The tag value is printed without zero padding (0x2). 0x30 shows as Encoded because
            // it has the constructed bit 0x20, while 0x02 does not.
            Assert.Equal(
                "Tag Value: 0x30\nEncoding : Encoded\nType     : SEQUENCE\n" +
                "Tag Value: 0x2\nEncoding : Primitive\nType     : INTEGER\n", output.ToString());
        }

        [Fact]
        public void ASN1DERException_MessageCarriesTheCodesDescription()
        {
            // The message puts the given text first, then the code as eight hex digits, then the
            // code's description.
            Assert.Equal("Bad data. ASN.1 Error Code: (0x00000002) Length is invalid.",
                new ASN1DERException("Bad data", ASN1ReturnCode.INVALID_LEN).Message);
            // A code without a description yields this fallback wording, and with no text of its
            // own the message starts at "ASN.1".
            Assert.Equal("ASN.1 Error Code: (0x0000000E) Unsupported error code , no description available.",
                new ASN1DERException(ASN1ReturnCode.ERR_MAXVALUES).Message);
        }
    }
}
