/*
 * Exercises the encoder: dotted OIDs and UTC times to bytes, single TLV creation, and growth of
 * SEQUENCE, SET and context-tag containers. Each case is checked against literal DER bytes and the
 * size out parameter. Most cases use values just below or above the 127-byte short-form limit, and
 * positive INTEGERs whose high bit is set. The last test captures the console output of the
 * built-in sample sequence.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace LanviRix.Tests
{
    [Collection("Console")]
    public class EncoderTests
    {
        /// <summary>
        /// Builds count bytes of 0x11 with a chosen first byte. A first byte of 0x89 has its high
        /// bit set, so INTEGER encoding must add a 0x00 pad.
        /// </summary>
        private static byte[] Bytes(int count, byte first)
        {
            byte[] value = Enumerable.Repeat((byte)0x11, count).ToArray();
            value[0] = first;
            return value;
        }

        [Fact]
        public void OIDStringToByteArray_EncodesDottedOID()
        {
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.OIDStringToByteArray("1.2.840.113549.1.1.1", out byte[] oid));
            Assert.Equal(new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }, oid);

            // A blank OID string is an argument error, and the out array is set to null.
            Assert.Equal(ASN1ReturnCode.INVALID_ARG, ASN1Encoder.OIDStringToByteArray("  ", out oid));
            Assert.Null(oid);
        }

        [Fact]
        public void UTCTimeToByteArray_GivesUTCTimeText()
        {
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.UTCTimeToByteArray(new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc), out byte[] time));
            // The DateTime is formatted as YYMMDDhhmmssZ in ASCII, giving 13 bytes with no tag or
            // length.
            Assert.Equal(Encoding.ASCII.GetBytes("250102030405Z"), time);
        }

        [Fact]
        public void CreateDERTLVEntry_ShortLongAndNull()
        {
            byte[] tlv = null;
            int tlvSz = 0;

            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.OCTET_STRING, 2, new byte[] { 0xDE, 0xAD }, ref tlv, ref tlvSz));
            Assert.Equal(new byte[] { 0x04, 0x02, 0xDE, 0xAD }, tlv);
            Assert.Equal(4, tlvSz);

            // 128 value bytes plus the 0x00 pad make 129, which no longer fits the short form. The
            // length becomes 0x81 0x81, and the total is 1 + 2 + 129 = 132.
            byte[] integer = Bytes(128, 0x89);
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.INTEGER, 128, integer, ref tlv, ref tlvSz));
            Assert.Equal(new byte[] { 0x02, 0x81, 0x81, 0x00 }.Concat(integer).ToArray(), tlv);
            Assert.Equal(132, tlvSz);

            // A zero length with a null value is allowed for NULL and gives the two-byte 05 00.
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.NULL, 0, null, ref tlv, ref tlvSz));
            Assert.Equal(new byte[] { 0x05, 0x00 }, tlv);
        }

        [Fact]
        public void CreateTLVEntries_PadPositiveIntegersWithTheHighBitSet()
        {
            byte[] tlv = null;
            int tlvSz = 0;

            // The single byte 0x80 gains a 0x00 pad, so the stated length of 1 becomes 2.
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.INTEGER, 1, new byte[] { 0x80 }, ref tlv, ref tlvSz));
            Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x80 }, tlv);
            Assert.Equal(4, tlvSz);

            byte[] integer = Bytes(127, 0x89);
            // 127 bytes plus the pad make 128, one past the short-form limit, so the length is
            // written as 0x81 0x80.
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.INTEGER, 127, integer, ref tlv, ref tlvSz));
            Assert.Equal(new byte[] { 0x02, 0x81, 0x80, 0x00 }.Concat(integer).ToArray(), tlv);

            integer = Bytes(255, 0x89);
            // 255 bytes plus the pad make 256, which needs two length bytes (0x82 0x01 0x00). The
            // total is 1 + 3 + 256 = 260.
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.INTEGER, 255, integer, ref tlv, ref tlvSz));
            Assert.Equal(new byte[] { 0x02, 0x82, 0x01, 0x00, 0x00 }.Concat(integer).ToArray(), tlv);
            Assert.Equal(260, tlvSz);

            // A raw tag byte of 0x02 gets the same INTEGER padding as ASN1TYPE.INTEGER.
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.CreateTLVEntry(0x02, 1, new byte[] { 0x80 }, ref tlv, ref tlvSz));
            Assert.Equal(new byte[] { 0x02, 0x02, 0x00, 0x80 }, tlv);

            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.CreateTLVEntry(0x02, 255, integer, ref tlv, ref tlvSz));
            Assert.Equal(new byte[] { 0x02, 0x82, 0x01, 0x00, 0x00 }.Concat(integer).ToArray(), tlv);
            Assert.Equal(260, tlvSz);
        }

        [Fact]
        public void CreateDERTLVEntry_RejectsMissingValueOrLength()
        {
            // The outputs start non-empty so the test can show that a rejected call clears them to
            // null and 0.
            byte[] tlv = new byte[1];
            int tlvSz = 1;

            Assert.Equal(ASN1ReturnCode.INVALID_ARG, ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.INTEGER, 1, null, ref tlv, ref tlvSz));
            Assert.Null(tlv);
            Assert.Equal(0, tlvSz);
            // A zero length is rejected for INTEGER even when a value is supplied.
            Assert.Equal(ASN1ReturnCode.INVALID_ARG, ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.INTEGER, 0, new byte[] { 0x01 }, ref tlv, ref tlvSz));
        }

        [Fact]
        public void CreateTLVEntry_RawTagShortAndLong()
        {
            byte[] tlv = null;
            int tlvSz = 0;

            // With tag 0x80 and a value whose high bit is clear, the bytes are written unchanged
            // in short form.
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.CreateTLVEntry(0x80, 2, new byte[] { 0x01, 0x02 }, ref tlv, ref tlvSz));
            Assert.Equal(new byte[] { 0x80, 0x02, 0x01, 0x02 }, tlv);

            byte[] value = Bytes(300, 0x89);
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.CreateTLVEntry(0x04, 300, value, ref tlv, ref tlvSz));
            // 300 is 0x012C, so the length takes two bytes after 0x82. No pad is added because
            // 0x04 is not INTEGER, and the total is 304.
            Assert.Equal(new byte[] { 0x04, 0x82, 0x01, 0x2C }.Concat(value).ToArray(), tlv);
            Assert.Equal(304, tlvSz);
        }

        [Fact]
        public void AddDERTLVToObject_CreatesAppendsAndGrowsToLongForm()
        {
            byte[] sequence = null, set = null, tag = null;
            int sequenceSz = 0, setSz = 0, tagSz = 0;
            byte[] integer = { 0x02, 0x01, 0x05 };
            byte[] octets = new byte[] { 0x04, 0x7F }.Concat(Bytes(127, 0x00)).ToArray();

            // With a null object, the first add creates the SEQUENCE header itself, and the second
            // add extends it to 6 content bytes.
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.AddDERTLVToSequence(integer, 3, ref sequence, ref sequenceSz));
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.AddDERTLVToSequence(integer, 3, ref sequence, ref sequenceSz));
            Assert.Equal(new byte[] { 0x30, 0x06, 0x02, 0x01, 0x05, 0x02, 0x01, 0x05 }, sequence);
            Assert.Equal(8, sequenceSz);

            // Adding the 129-byte OCTET STRING raises the content to 135 (0x87). The header grows
            // from 30 06 to 30 81 87, and the existing children shift by one byte to 138 in all.
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.AddDERTLVToSequence(octets, octets.Length, ref sequence, ref sequenceSz));
            Assert.Equal(new byte[] { 0x30, 0x81, 0x87, 0x02, 0x01, 0x05, 0x02, 0x01, 0x05 }.Concat(octets).ToArray(), sequence);
            Assert.Equal(138, sequenceSz);

            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.AddDERTLVToSet(integer, 3, ref set, ref setSz));
            Assert.Equal(new byte[] { 0x31, 0x03, 0x02, 0x01, 0x05 }, set);

            // The context tag byte is supplied by the caller. Its 129 content bytes give 0x81
            // 0x81, and the total is 3 + 129 = 132.
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.AddDERTLVToContextSpecificTag(0xA0, octets, octets.Length, ref tag, ref tagSz));
            Assert.Equal(new byte[] { 0xA0, 0x81, 0x81 }.Concat(octets).ToArray(), tag);
            Assert.Equal(132, tagSz);
        }

        [Fact]
        public void AddDERTLVToObject_RejectsWrongObjectAndNullTLV()
        {
            byte[] sequence = { 0x30, 0x03, 0x02, 0x01, 0x05 };
            int sequenceSz = 5;

            // The object's first byte is 0x30, not the SET tag, so the add fails, and the object
            // and its size are cleared.
            Assert.Equal(ASN1ReturnCode.BADOBJECT, ASN1Encoder.AddDERTLVToSet(new byte[] { 0x05, 0x00 }, 2, ref sequence, ref sequenceSz));
            Assert.Null(sequence);
            Assert.Equal(0, sequenceSz);

            // The null TLV is rejected before the now-null object is looked at.
            Assert.Equal(ASN1ReturnCode.INVALID_ARG, ASN1Encoder.AddDERTLVToObject(0x30, null, 2, ref sequence, ref sequenceSz));
        }

        [Fact]
        public void AppendTLV_AppendsSourceSegment()
        {
            byte[] destination = { 0x30, 0x03 };
            int destinationSize = 2;

            // Three bytes from offset 1 of the source are copied after the destination's existing
            // bytes. The 30 03 header is left as it was.
            Assert.Equal(ASN1ReturnCode.SUCCESS, ASN1Encoder.AppendTLV(new byte[] { 0xFF, 0x02, 0x01, 0x05, 0xFF }, 1, 3, ref destination, ref destinationSize));
            Assert.Equal(new byte[] { 0x30, 0x03, 0x02, 0x01, 0x05 }, destination);
            Assert.Equal(5, destinationSize);

            // A destination size of 0 is rejected even though the destination array has bytes.
            destinationSize = 0;
            Assert.Equal(ASN1ReturnCode.INVALID_ARG, ASN1Encoder.AppendTLV(new byte[] { 0x05, 0x00 }, 0, 2, ref destination, ref destinationSize));
        }

        [Fact]
        public void HSASN1SequenceTest_PrintsTheSequence()
        {
            TextWriter stdout = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // The sample returns 0 on success and prints its sequence as a hex dump.
                Assert.Equal(0, ASN1Encoder.HSASN1SequenceTest());
            }
            finally
            {
                Console.SetOut(stdout);
            }

            // The outer length 0x89 is 137, so the dump holds 3 + 137 = 140 bytes. The line at
            // offset 0x80 then has 12 bytes, which the second check matches up to the trailing
            // space.
            Assert.Contains("30 81 89 02 81 81 00 89 E7 0C 2D B8 54 F3 1E 4C", output.ToString());
            Assert.Contains("00000080  27 F2 58 E9 7A 5A FD 02 03 01 00 01 ", output.ToString());
        }
    }
}
