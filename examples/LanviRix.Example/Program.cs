/*
 * Encodes an INTEGER, an OBJECT IDENTIFIER and a PrintableString, in that order, into one sequence
 * buffer. It then prints a text dump of that buffer, searches it for the OBJECT IDENTIFIER entry
 * and prints that entry's offset and bytes.
 */
using System;
using System.Text;

namespace LanviRix.Example
{
    /// <summary>
    /// Builds SEQUENCE { INTEGER, OBJECT IDENTIFIER, PrintableString }, dumps it and finds the OID in it
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            byte[] tlv = null, sequence = null, oid = null, foundTLV = null;
            int tlvSz = 0, sequenceSz = 0, encounterNumber = 1, foundPosition = 0;
            byte[] name = Encoding.ASCII.GetBytes("LanviRix");
            string dump = null;

            // The same tlv and tlvSz are passed by ref for all three entries, so each entry must
            // be appended to the sequence before the next one is created.
            ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.INTEGER, 1, new byte[] { 0x05 }, ref tlv, ref tlvSz);
            ASN1Encoder.AddDERTLVToSequence(tlv, tlvSz, ref sequence, ref sequenceSz);

            ASN1Encoder.OIDStringToByteArray("1.2.840.113549.1.1.11", out oid);
            ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.OBJECT_IDENTIFIER, oid.Length, oid, ref tlv, ref tlvSz);
            ASN1Encoder.AddDERTLVToSequence(tlv, tlvSz, ref sequence, ref sequenceSz);

            ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.PrintableString, name.Length, name, ref tlv, ref tlvSz);
            ASN1Encoder.AddDERTLVToSequence(tlv, tlvSz, ref sequence, ref sequenceSz);

            ASN1ReturnCode rv = ASN1Decoder.ConvertASN1ToStringDump(sequence, sequenceSz, ref dump);
            Console.WriteLine("Dump (" + rv + "):");
            Console.Write(dump);

            rv = ASN1Decoder.FindTLV(sequence, 0, sequenceSz, ASN1TYPE.OBJECT_IDENTIFIER, null, true,
                ref encounterNumber, out foundTLV, out foundPosition);
            // BitConverter.ToString gives hyphen-separated hex pairs such as "06-09", and Replace
            // turns them into space-separated pairs such as "06 09".
            Console.WriteLine("OBJECT IDENTIFIER TLV at offset " + foundPosition + " (" + rv + "): " + BitConverter.ToString(foundTLV).Replace("-", " "));

            // The exit code depends only on FindTLV's result; the dump's return code is printed
            // but not checked.
            return rv == ASN1ReturnCode.SUCCESS ? 0 : 1;
        }
    }
}
