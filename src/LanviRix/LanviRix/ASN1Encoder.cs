using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NLog;
using HSUtils;

namespace LanviRix
{
    /// <summary>
    ///  Wrappper class containing methods to encode data to abd from ASN1 constructs
    /// </summary>
    public class ASN1Encoder
    {
        /// <summary>
        /// Object class logger.
        /// </summary>
        protected static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// API to convert string OID in dotted format to byte array format
        /// </summary>
        /// <param name="oid">OID string in in dotted format</param>
        /// <param name="outOID">OID byte array</param>
        /// <returns>ASN1ReturnCode</returns>
        public static ASN1ReturnCode OIDStringToByteArray(string oid, out byte[] outOID)
        {
            // Initialize
            ASN1ReturnCode rv = ASN1ReturnCode.SUCCESS;
            byte[] returnOID = null;

            try
            {
                //Sanity
                if (string.IsNullOrWhiteSpace(oid))
                {
                    throw new ASN1DERException("OID string is invalid", ASN1ReturnCode.INVALID_ARG);
                }

                //Trim and split
                string[] components = oid.Trim(new char[] { ' ', '.' }).Split('.');

                //Declare
                List<byte> pOIDSegments = new List<byte>();

                //In OIDs, the first two components share a single byte
                if (components.Length > 0)
                {
                    // The first two components share one byte, 40 * first + second.
                    pOIDSegments.Add((byte)(Convert.ToInt32(components[0]) * 40));
                }

                //If the oid is of the form x.y.z..., the first byte of the OID will be 40x+y.
                if (components.Length > 1)
                {
                    // Example "1.2.840.113549": 1 * 40 + 2 = 42 (0x2A). Convert.ToByte throws for
                    // a second component above 255.
                    pOIDSegments[0] += Convert.ToByte(components[1]);
                }

                //Every other segment of the OID must be encoded in base 128 where
                //the high bit is set to 0 to indicate the last character of the OID.
                for (int i = 2; i < components.Length; i++)
                {
                    // Convert.ToUInt32 throws for negative, non-numeric or above-uint.MaxValue
                    // text. The catch turns that into EXCEPTION with a null outOID.
                    UInt32 value = Convert.ToUInt32(components[i]);
                    // Groups come out least significant seven bits first, and the stack reverses
                    // them. 840 pushes 0x48 then 0x86 and is emitted as 0x86 0x48. 113549 becomes
                    // 0x86 0xF7 0x0D.
                    Stack<byte> bytes = new Stack<byte>();
                    // A zero component still needs one 0x00 byte, because the loop below emits
                    // nothing for zero.
                    if (value == 0)
                    {
                        bytes.Push(0x00);
                    }
                    while (value != 0)
                    {
                        // Only the first group pushed, the least significant one, keeps its high
                        // bit clear. After the stack reversal it ends up last and marks the end of
                        // the component.
                        var temp = (byte)((value & 0x7F) | ((bytes.Count == 0) ?
                            (byte)0x00 :
                                    //Note, every single byte in the OID except for the last character in the OID
                                    //must have its high-order bit set to 1.
                                    (byte)0x80));
                        value >>= 7;
                        bytes.Push(temp);
                    }
                    // Enumerating a Stack yields the top first, which is reverse push order.
                    pOIDSegments.AddRange(bytes);
                }

                // This holds only the OID content octets. No tag or length byte is added.
                returnOID = pOIDSegments.ToArray();
            }
            catch (Exception ex)
            {
                string logMsg = null;

                // Set the return code
                if (ex.GetType() == typeof(ASN1DERException))
                {
                    rv = (ex as ASN1DERException).ReturnCode;

                    // Log exception
                    logMsg = "ASN.1 Exception occurred - " + ex.Message;
                }
                else
                {
                    if (rv == ASN1ReturnCode.SUCCESS)
                    {
                        rv = ASN1ReturnCode.EXCEPTION;
                    }

                    // Log exception
                    logMsg = "Exception occurred - " + ex.Message + ".";
                }

                _logger.Error(logMsg);
            } // Catch - General Exception
            finally
            {
                // This runs on both paths. returnOID is assigned only after every component has
                // been encoded, so outOID is null whenever anything threw.
                outOID = returnOID;
            }

            // return 
            return rv;
        } // API

        /// <summary>
        /// API to convert UTCTime timestamp to byte array
        /// </summary>
        /// <param name="time">DateTime to be converted</param>
        /// <param name="outUTCTime">UTC Time byte array</param>
        /// <returns>ASN1ReturnCode</returns>
        public static ASN1ReturnCode UTCTimeToByteArray(DateTime time, out byte[] outUTCTime)
        {
            // Initialize
            byte[] returnUTCTime = null;
            ASN1ReturnCode rv = ASN1ReturnCode.SUCCESS;

            try
            {
                // ToUniversalTime treats a DateTimeKind.Unspecified value as local time. The
                // pattern gives 13 ASCII bytes: two-digit year, month, day, hour, minute, second
                // and a literal Z. Fractional seconds are dropped. Only content octets are
                // returned, with no tag or length.
                returnUTCTime = Encoding.ASCII.GetBytes(time.ToUniversalTime().ToString("yyMMddHHmmssZ"));
            }
            catch (Exception ex)
            {
                string logMsg = null;

                returnUTCTime = null;

                // Set the return code
                if (rv == ASN1ReturnCode.SUCCESS)
                {
                    rv = ASN1ReturnCode.EXCEPTION;
                }

                // Log exception
                logMsg = "Exception occurred - " + ex.Message + ".";

                _logger.Error(logMsg);
            } // Catch - General Exception
            finally
            {
                outUTCTime = returnUTCTime;
            }

            // return 
            return rv;
        }

        /// <summary>
        /// API to create a DER TLV Structure.
        /// The API only vaidates the inputs to the extent that can be determined.
        /// If the TLV entry is not valid in respect to ASN.1 Definition no validation will be performed for the 
        /// internal validity of the TLV entry.
        /// If the length exceeds a byte the API will create  value with TLV encoded correctly exceeding a byte
        /// For NULL all that would be created would be a Tag with Length set to 0.
        /// </summary>
        /// <param name="type">TLV Type</param>
        /// <param name="len">Length of value component of TLV</param>
        /// <param name="value">Value Component of TLV</param>
        /// <param name="outData">Output byte array containing the DER encoded TLV Entry</param>
        /// <param name="outDataSz">Size of the output byte array</param>
        /// <returns></returns>
        public static ASN1ReturnCode CreateDERTLVEntry(ASN1TYPE type, int len, byte[] value, ref byte[] outData, ref int outDataSz)
        {
            // Initialize
            ASN1ReturnCode rv = ASN1ReturnCode.SUCCESS;
            // On SUCCESS outData is a new array of exactly outDataSz bytes: tag, length, value. On
            // any failure it is null and outDataSz is 0. The tag is always written as one byte.
            byte[] retData = null;
            int tempSz = 0, retDataSz = 0;

            try
            {
                //Sanity check
                if (type != ASN1TYPE.NULL)
                {
                    // For non-NULL types a null value or a zero len is rejected with INVALID_ARG.
                    // NULL skips both checks, so its value may be null.
                    if (value == null)
                    {
                        throw new ASN1DERException("The value argument is invalid", ASN1ReturnCode.INVALID_ARG);
                    }

                    if (len == 0)
                    {
                        throw new ASN1DERException("The length argument is invalid", ASN1ReturnCode.INVALID_ARG);
                    }
                }

                // A short INTEGER whose first byte has the high bit set takes a leading zero byte
                if ((ASN1TYPE.INTEGER == type) && (len <= 127) && ((value[0] & 0x80) == 0x80))
                {
                    // A leading byte with the high bit set would read as negative in two's
                    // complement, so a 0x00 is prepended. Take(len) builds a new array, so the
                    // caller's array is left as is. Example: 0x80 0x01 becomes 0x00 0x80 0x01 with
                    // len 3.
                    value = new byte[] { 0x00 }.Concat(value.Take(len)).ToArray();
                    ++len;
                }

                // Length Encding rules
                // If the Length Value Component exceeds 127 exceeds then the lengthh is encoded as follows,
                // First byte set to a bitwise OR op on the length of the length with 128 (0x80)
                if (len > 127)
                {
                    // Lengths 0-127 fit in one byte. From 128 on, the length is a 0x80|L byte
                    // followed by L big-endian length bytes.
                    bool bPaddingRequired = false;

                    byte paddingByte = 0x00;
                    byte firstByteOfLength = 0x00;

                    // Check to see if we need to add exrta byte
                    if (ASN1TYPE.INTEGER == type)
                    {
                        // In the long form the value array is not rebuilt. len grows by one, the
                        // zero byte is written on its own, and only len - 1 bytes are then copied
                        // from value.
                        if ((value[0] & 0x80) == 0x80)
                        {
                            bPaddingRequired = true;
                            ++len;
                        }
                    }

                    // L counts the bytes len needs: 200 needs 1, 300 needs 2 (0x01 0x2C), 70000
                    // needs 3.
                    int L = 1;
                    int temp = len;

                    // Get the length of the length
                    while ((temp >>= 8) != 0)
                    {
                        L++;
                    }

                    // Get the value for first byte of length. 0x80 ORed with length of the length.
                    firstByteOfLength = (byte)(0x80 | L);                    

                    // Allocate memory for DER TLV Entry
                    tempSz += L + len + 2;
                    // Size is tag byte + 0x80|L byte + L length bytes + len content bytes. A
                    // 200-byte INTEGER starting with 0x80 gives len 201 and 1 + 1 + 1 + 201 = 204
                    // bytes: tag, 0x81, 0xC9, 0x00, then the 200 bytes.
                    retData = new byte[tempSz];

                    if (null != retData)
                    {
                        // Add Type to TLV
                        retData[retDataSz] = (byte)type;
                        ++retDataSz;

                        // Add Length to TLV
                        retData[retDataSz] = firstByteOfLength;
                        ++retDataSz;

                        // Add length value bytes
                        var shift = (L - 1) * 8;
                        // len is written most significant byte first, with shift going from
                        // (L-1)*8 down to 0. For 300 and L = 2 this writes 0x01 then 0x2C.
                        while (shift >= 0)
                        {
                            retData[retDataSz] = ((byte)(len >> shift));
                            shift -= 8;
                            ++retDataSz;
                        }

                        // Add the value of the length region to TLV Entry
                        // If the value is 0x00 then address it
                        if (true == bPaddingRequired)
                        {
                            // Add padding byte
                            retData[retDataSz] = paddingByte;
                            ++retDataSz;

                            // Manage length for copy len-1 bytes
                            Array.Copy(value, 0, retData, retDataSz, (len - 1));
                            retDataSz += (len - 1);
                        }
                        else
                        {
                            // value has to hold at least len bytes. A shorter array makes
                            // Array.Copy throw, which the catch reports as BADMEMORY.
                            Array.Copy(value, 0, retData, retDataSz, len);
                            retDataSz += len;
                        }

                        rv = ASN1ReturnCode.SUCCESS;
                    }
                    else
                    {
                        retData = null;
                        retDataSz = 0;
                        rv = ASN1ReturnCode.BADMEMORY;
                    }
                } // If - Length of value is greater than 127 Bytes
                else
                {
                    // Allocate
                    if (type != ASN1TYPE.NULL)
                    {
                        // NULL always gets two bytes, tag and length byte. The length byte is
                        // still taken from len, so a NULL entry comes out with a zero length only
                        // when len is 0.
                        tempSz = len + 2;
                    }
                    else
                    {
                        tempSz = 2;
                    }

                    retData = new byte[tempSz];

                    if (null != retData)
                    {
                        // Add Type to TLV
                        Array.Copy(new byte[] { (byte)type }, 0, retData, 0, 1);
                        ++retDataSz;

                        // Add Length to TLV
                        Array.Copy(new byte[] { (byte)len }, 0, retData, 1, 1);
                        ++retDataSz;

                        // Add Value to TLV
                        if (type != ASN1TYPE.NULL)
                        {
                            Array.Copy(value, 0, retData, 2, len);
                            retDataSz += len;
                        }
                    }
                    else
                    {
                        rv = ASN1ReturnCode.BADMEMORY;
                    }
                }
            }
            catch (Exception ex)
            {
                string logMsg = null;

                // Set the return code
                if (ex.GetType() == typeof(ASN1DERException))
                {
                    rv = (ex as ASN1DERException).ReturnCode;

                    // Log exception
                    logMsg = "ASN.1 Exception occurred - " + ex.Message;
                }
                else
                {
                    // Any exception that is not an ASN1DERException maps to BADMEMORY, whatever
                    // its cause.
                    rv = ASN1ReturnCode.BADMEMORY;

                    // Log exception
                    logMsg = "Exception occurred - " + ex.Message + ".";
                }

                _logger.Error(logMsg);
            }

            // The ref outputs are written only here, after the try, so a failure never leaves a
            // partly built array in the caller's variables.
            if (rv == ASN1ReturnCode.SUCCESS)
            {
                outData = retData;
                outDataSz = retDataSz;
            }
            else
            {
                outData = null;
                outDataSz = 0;
            }

            return rv;
        }

        /// <summary>
        /// API to create a DER TLV Structure.
        /// The API only vaidates the inputs to the extent that can be determined.
        /// If the TLV entry is not valid in respect to ASN.1 Definition no validation will be performed for the 
        /// internal validity of the TLV entry.
        /// If the length exceeds a byte the API will create  value with TLV encoded correctly exceeding a byte
        /// For NULL all that would be created would be a Tag with Length set to 0.
        /// </summary>
        /// <param name="type">TLV Type</param>
        /// <param name="len">Length of value component of TLV</param>
        /// <param name="value">Value Component of TLV</param>
        /// <param name="outData">Output byte array containing the DER encoded TLV Entry</param>
        /// <param name="outDataSz">Size of the output byte array</param>
        /// <returns></returns>
        public static ASN1ReturnCode CreateTLVEntry(byte type, int len, byte[] value, ref byte[] outData, ref int outDataSz)
        {
            // Initialize
            ASN1ReturnCode rv = ASN1ReturnCode.SUCCESS;
            // This uses the same layout as CreateDERTLVEntry but takes a raw tag byte and raises
            // no argument errors. A null value or a zero len yields just the tag and the length
            // byte.
            byte[] retData = null;
            int tempSz = 0, retDataSz = 0;

            try
            {
                // A short INTEGER whose first byte has the high bit set takes a leading zero byte
                if (((byte)ASN1TYPE.INTEGER == type) && (len > 0) && (len <= 127) && (value != null) && ((value[0] & 0x80) == 0x80))
                {
                    value = new byte[] { 0x00 }.Concat(value.Take(len)).ToArray();
                    ++len;
                }

                // Length Encding rules
                // If the Length Value Component exceeds 127 exceeds then the lengthh is encoded as follows,
                // First byte set to a bitwise OR op on the length of the length with 128 (0x80)
                if (len > 127 && value != null)
                {
                    bool bPaddingRequired = false;

                    byte paddingByte = 0x00;
                    byte firstByteOfLength = 0x00;

                    // Check to see if we need to add exrta byte
                    if ((byte)ASN1TYPE.INTEGER == type)
                    {
                        if ((value[0] & 0x80) == 0x80)
                        {
                            bPaddingRequired = true;
                            ++len;
                        }
                    }

                    int L = 1;
                    int temp = len;

                    // Get the length of the length
                    while ((temp >>= 8) != 0)
                    {
                        L++;
                    }

                    // Get the value for first byte of length. 0x80 ORed with length of the length.
                    firstByteOfLength = (byte)(0x80 | L);

                    // Allocate memory for DER TLV Entry
                    tempSz += L + len + 2;
                    retData = new byte[tempSz];

                    if (null != retData)
                    {
                        // Add Type to TLV
                        retData[retDataSz] = type;
                        ++retDataSz;

                        // Add Length to TLV
                        retData[retDataSz] = firstByteOfLength;
                        ++retDataSz;

                        // Add length value bytes
                        var shift = (L - 1) * 8;
                        while (shift >= 0)
                        {
                            retData[retDataSz] = ((byte)(len >> shift));
                            shift -= 8;
                            ++retDataSz;
                        }

                        // Add the value of the length region to TLV Entry
                        // If the value is 0x00 then address it
                        if (true == bPaddingRequired)
                        {
                            // Add padding byte
                            retData[retDataSz] = paddingByte;
                            ++retDataSz;

                            // Manage length for copy len-1 bytes
                            Array.Copy(value, 0, retData, retDataSz, (len - 1));
                            retDataSz += (len - 1);
                        }
                        else
                        {
                            Array.Copy(value, 0, retData, retDataSz, len);
                            retDataSz += len;
                        }

                        rv = ASN1ReturnCode.SUCCESS;
                    }
                    else
                    {
                        retData = null;
                        retDataSz = 0;
                        rv = ASN1ReturnCode.BADMEMORY;
                    }
                } // If - Length of value is greater than 127 Bytes
                else
                {
                    // Allocate
                    if (value != null && len != 0)
                    {
                        // Value bytes are copied only when both a value and a non-zero len are
                        // given.
                        tempSz = len + 2;
                    }
                    else
                    {
                        tempSz = 2;
                    }

                    retData = new byte[tempSz];

                    if (null != retData)
                    {
                        // Add Type to TLV
                        Array.Copy(new byte[] { type }, 0, retData, 0, 1);
                        ++retDataSz;

                        // Add Length to TLV
                        Array.Copy(new byte[] { (byte)len }, 0, retData, 1, 1);
                        ++retDataSz;

                        // Add Value to TLV                        
                        if (value != null && len != 0)
                        {
                            Array.Copy(value, 0, retData, 2, len);
                            retDataSz += len;
                        }
                    }
                    else
                    {
                        rv = ASN1ReturnCode.BADMEMORY;
                    }
                }
            }
            catch (Exception ex)
            {
                string logMsg = null;

                // Set the return code
                if (ex.GetType() == typeof(ASN1DERException))
                {
                    rv = (ex as ASN1DERException).ReturnCode;

                    // Log exception
                    logMsg = "ASN.1 Exception occurred - " + ex.Message;
                }
                else
                {
                    rv = ASN1ReturnCode.BADMEMORY;

                    // Log exception
                    logMsg = "Exception occurred - " + ex.Message + ".";
                }

                _logger.Error(logMsg);
            }

            if (rv == ASN1ReturnCode.SUCCESS)
            {
                outData = retData;
                outDataSz = retDataSz;
            }
            else
            {
                outData = null;
                outDataSz = 0;
            }

            return rv;
        }

        /// <summary>
        /// Adds the specified DER TLV entry to an ASN1 Context Specific TAG
        /// </summary>
        /// <param name="contextTag">The Context Specific tag number</param>
        /// <param name="tlv">The byte array containing the DER Encoded TLV to be wrapped</param>
        /// <param name="tlvSz">The size of the DER Encoded TLV entry</param>
        /// <param name="tag">The byte array object containing the Context Specific Tag</param>
        /// <param name="tagSz">The size of the Context Specific Tag</param>
        /// <returns>ASN1ReturnCode</returns>
        public static ASN1ReturnCode AddDERTLVToContextSpecificTag(byte contextTag, byte[] tlv, int tlvSz, ref byte[] tag, ref int tagSz)
        {
            // contextTag is written verbatim as the wrapper's single tag byte. No class or
            // constructed bits are added to it.
            return AddDERTLVToObject(contextTag, tlv, tlvSz, ref tag, ref tagSz);
        }

        /// <summary>
        /// Adds the specified DER TLV entry to an ASN1 Sequence
        /// </summary>
        /// <param name="tlv">The byte array containing the DER Encoded TLV to be wrapped</param>
        /// <param name="tlvSz">The size of the DER Encoded TLV entry</param>
        /// <param name="sequence">The byte array object containing the ASN1 Sequence</param>
        /// <param name="sequenceSz">The size of the Context Specific Sequence</param>
        /// <returns>ASN1ReturnCode</returns>
        public static ASN1ReturnCode AddDERTLVToSequence(byte[] tlv, int tlvSz, ref byte[] sequence, ref int sequenceSz)
        {
            return AddDERTLVToObject((byte)ASN1CONTEXT.SEQUENCE, tlv, tlvSz, ref sequence, ref sequenceSz);
        }

        /// <summary>
        /// Adds the specified DER TLV entry to an ASN1 Set
        /// The constraint that only applies to Set is that the tlv entries need to be in increasing order
        /// for all tlv entries in the set.
        /// Example - (please take note of the fact that a set is a collection of primitives)
        /// Assuming that we've a set with already added asn1 tlv entries - 
        /// TLV0 (0x81 0x03)
        /// TLV1 (0x81 0x08)
        /// TLV2 (0x82 0x03)
        /// .
        /// .
        /// .
        /// TLVn(0xxN 0xyN)
        /// If there are missing asn1 primitives/tlv entries for a set type in given sequence, then the empty spot
        /// will be skipped over when adding a new tlv entry. This behavior will be seen in the example shown below.
        /// Assuming that we've a set with already added asn1 tlv entries - 
        /// TLV0 (0x81 0x03)
        /// TLV2 (0x82 0x03)
        /// .
        /// .
        /// .
        /// TLV2(0x82 0x08)
        /// TLVn(0xxN 0xyN)
        /// </summary>
        /// <param name="tlv">The byte array containing the DER Encoded TLV to be wrapped</param>
        /// <param name="tlvSz">The size of the DER Encoded TLV entry</param>
        /// <param name="set">The byte array object containing the ASN1 Set</param>
        /// <param name="setSz">The size of the Context Specific Set</param>
        /// <returns>ASN1ReturnCode</returns>
        public static ASN1ReturnCode AddDERTLVToSet(byte[] tlv, int tlvSz, ref byte[] set, ref int setSz)
        {
            // Existing entries keep their order and the new TLV is always placed last. Nothing on
            // this path sorts or reorders set members.
            return AddDERTLVToObject((byte)ASN1CONTEXT.SET, tlv, tlvSz, ref set, ref setSz);
        }

        /// <summary>
        /// Adds the specified DER TLV entry to an ASN1 Object
        /// </summary>
        /// <param name="tlv">The byte array containing the DER Encoded TLV to be wrapped</param>
        /// <param name="tlvSz">The size of the DER Encoded TLV entry</param>
        /// <param name="obj">The byte array object containing the ASN1 Object</param>
        /// <param name="objSz">The size of the Context Specific Object</param>
        /// <returns>ASN1ReturnCode</returns>
        public static ASN1ReturnCode AddDERTLVToObject(byte type, byte[] tlv, int tlvSz, ref byte[] obj, ref int objSz)
        {
            // There are two modes. A null obj creates a new object of the given type with tlv as
            // its only content. A non-null obj is parsed and rebuilt into a new array with tlv
            // after its existing children. The array passed in is never written to.
            ASN1ReturnCode rv = ASN1ReturnCode.SUCCESS;
            byte firstByteOfLength = 0;
            int totalTlvSz = 0, totalAddedTlvSz = 0, objOffsetPtr = 0;
            byte[] retObj = null;
            // Top level ASN1 Object values
            int objValueLen = 0;
            var entriesInObj = new List<DERTLVEntryPosition>();
            var parentDERTLVEntry = default(DERTLVEntryPosition);
            // length is built by shifting for long-form lengths, so it has to start at 0 for every
            // child. clear() here and the reset after each pass keep that.
            parentDERTLVEntry.clear();

            try
            {
                //Sanity check
                if (tlv == null)
                {
                    throw new ASN1DERException("The TLV argument is invalid", ASN1ReturnCode.INVALID_ARG);
                }

                // Only zero is rejected. tlvSz must not exceed tlv.Length, or Array.Copy throws
                // and the call ends as BADMEMORY.
                if (tlvSz == 0)
                {
                    throw new ASN1DERException("The TLV Size argument is invalid", ASN1ReturnCode.INVALID_ARG);
                }

                // If the Object argument is null, then know that obj creation is being requested.
                if (obj == null)
                {
                    // Allocate
                    if (tlvSz > 127)
                    {
                        int L = 1;
                        int temp = 0;

                        temp = tlvSz;

                        // Get the length of the length
                        while ((temp >>= 8) != 0)
                        {
                            L++;
                        }

                        // Get the value for first byte of length. 0x80 ORed with length of the length.
                        firstByteOfLength = (byte)(0x80 | L);

                        // Example: a 132-byte tlv gives L = 1, header 0x81 0x84, and 1 + 132 + 2 =
                        // 135 bytes.
                        totalTlvSz += L + tlvSz + 2;
                        retObj = new byte[totalTlvSz];

                        if (null != retObj)
                        {
                            // Add Type to TLV
                            retObj[objOffsetPtr] = type;
                            objOffsetPtr++;

                            // Add Length to TLV
                            retObj[objOffsetPtr] = firstByteOfLength;
                            objOffsetPtr++;

                            // Add length value bytes
                            var shift = (L - 1) * 8;
                            while (shift >= 0)
                            {
                                retObj[objOffsetPtr] = ((byte)(tlvSz >> shift));
                                shift -= 8;
                                objOffsetPtr++;
                            }

                            // Add Value to TLV
                            Array.Copy(tlv, 0, retObj, objOffsetPtr, tlvSz);
                            objOffsetPtr += tlvSz;

                            objSz = objOffsetPtr;
                            obj = retObj;
                            rv = ASN1ReturnCode.SUCCESS;
                        }
                        else
                        {
                            retObj = null;
                            obj = null;
                            objSz = 0;
                            rv = ASN1ReturnCode.BADMEMORY;
                        }
                    } // If - Length of value is greater than 127 Bytes
                    else
                    {
                        // In the short form a 5-byte tlv gives tag, 0x05 and the 5 bytes, 7 bytes
                        // in all.
                        totalTlvSz += tlvSz + 2;
                        retObj = new byte[totalTlvSz];

                        if (null != retObj)
                        {
                            // Add Type to TLV
                            retObj[objOffsetPtr] = type;
                            objOffsetPtr++;

                            // Add Length to TLV
                            retObj[objOffsetPtr] = (byte)tlvSz;
                            objOffsetPtr++;

                            // Add Value to TLV
                            Array.Copy(tlv, 0, retObj, objOffsetPtr, tlvSz);
                            objOffsetPtr += tlvSz;

                            rv = ASN1ReturnCode.SUCCESS;
                        }
                        else
                        {
                            retObj = null;
                            obj = null;
                            objSz = 0;
                            rv = ASN1ReturnCode.BADMEMORY;
                        }
                    }
                }
                // Object argument non-null indicates we need to append TLV to an already created Object
                else
                {
                    // Sanity
                    if (objSz == 0)
                    {
                        // objSz is only checked for zero. The extent of the existing content comes
                        // from the length encoded in obj itself.
                        throw new ASN1DERException("Object size argument is invalid", ASN1ReturnCode.BADOBJSIZE);
                    }

                    // For objects like SET, SEQ, CONTEXT SPECIFIC get the value component and the Length of the object.
                    // Value will be needed in order to iterate through the TLV entries.
                    // Length will be needed because the total size of the object will depend on the size of the TLV to be added
                    objValueLen = 0;
                    int temp = 0;
                    byte[] OBJ = obj;

                    // Make sure we're parsing through a Object
                    if (OBJ[objOffsetPtr] != type)
                    {
                        // The existing object's first byte has to equal type, so an object built
                        // with one wrapper tag cannot be extended through another.
                        throw new ASN1DERException("Failed to encounter expected ASN1 object (sequence/set) Type", ASN1ReturnCode.BADOBJECT);
                    }

                    objOffsetPtr++;

                    // Get the L part of LV for the Object
                    if ((OBJ[objOffsetPtr] & 0x80) == 0x80)
                    {
                        // temp is the number of length bytes that follow in the long form. It
                        // stays 0 for a short-form length.
                        temp = (OBJ[objOffsetPtr] & 0x7F);
                    }

                    // If the object length exceeds 127 bytes
                    if (temp > 0)
                    {
                        objOffsetPtr++;

                        // One byte has already been read
                        // Skip incrementing by 0x80 to get only the number of bytes this Sequence has
                        // Equivalent of 0000 0001 -> (01 7F & 00 01 = 01 bytes in count)
                        int numOfBytesInCount = (1 + (temp & 0x7F));

                        // Get the Length by shifting bytes first
                        for (int i = 0; i != numOfBytesInCount - 1; i++)
                        {
                            // temp length bytes are read big-endian, so 0x82 0x01 0x2C gives 300.
                            // Afterwards objOffsetPtr sits on the first child's tag.
                            objValueLen = (objValueLen << 8) | OBJ[objOffsetPtr];
                            objOffsetPtr++;
                        }
                    }
                    else
                    {
                        // In the short form this byte is the content length itself.
                        objValueLen = OBJ[objOffsetPtr];
                        objOffsetPtr++;
                    }

                    // Offset where the value component of the object ends
                    int objValueEnd = objOffsetPtr + objValueLen;

                    // At this point we've confirmed that the first element in the object is what we've expected
                    // we've gotten the length of the sequence in the object
                    // we've advanced our pointer  reading of the initial three byte.
                    // Enter loop to traverse the SEQ elements in the object based on the length of the SEQ.
                    while (objOffsetPtr < objValueEnd)
                    {
                        // Reset L
                        temp = 0;

                        // Set up this entry's details
                        parentDERTLVEntry.pos = OBJ;
                        // pos keeps a reference to the old obj array, and the children are copied
                        // from it once OBJ points at the new buffer.
                        parentDERTLVEntry.startOffset = objOffsetPtr;
                        parentDERTLVEntry.type = OBJ[objOffsetPtr];
                        objOffsetPtr++;

                        // Add the length to the total length.
                        // If the length is more than 127 bytes
                        if ((OBJ[objOffsetPtr] & 0x80) == 0x80)
                        {
                            temp = (OBJ[objOffsetPtr] & 0x7F);

                            // Get past the first length byte
                            objOffsetPtr++;

                            // One byte has already been read
                            // Skip incrementing by 0x80 to get only the number of bytes this Sequence has
                            // Equivalent of 0000 0001 -> (01 7F & 00 01 = 01 bytes in count)
                            int numOfBytesInCount = (1 + (temp & 0x7F));

                            // Get the Length by shifting bytes first
                            for (int i = 0; i != numOfBytesInCount - 1; i++)
                            {
                                parentDERTLVEntry.length = (parentDERTLVEntry.length << 8) | OBJ[objOffsetPtr];
                                objOffsetPtr++;
                            }
                        }
                        else
                        {
                            parentDERTLVEntry.length = OBJ[objOffsetPtr];
                            objOffsetPtr++;
                        }

                        // Skip past the actual value)
                        objOffsetPtr += parentDERTLVEntry.length;

                        // Update the length to be added to the total size.
                        parentDERTLVEntry.length += (temp + 2);

                        // DERTLVEntryPosition is used as a value type here, since default(...)
                        // followed by clear() works on it, so Add stores a copy and the resets
                        // below leave the stored entry intact. length now covers the whole child:
                        // content + tag + first length byte + temp extra length bytes. A child
                        // with header 0x81 0xC9 and 201 content bytes counts 201 + 1 + 2 = 204,
                        // and a short child with 3 content bytes counts 3 + 0 + 2 = 5.
                        entriesInObj.Add(parentDERTLVEntry);

                        // Clear the top level entry
                        parentDERTLVEntry.length = 0;
                        parentDERTLVEntry.pos = null;
                        parentDERTLVEntry.startOffset = 0;
                        parentDERTLVEntry.type = 0;
                    }

                    // Get size of entries
                    totalAddedTlvSz = 0;
                    for (int i = 0; i < entriesInObj.Count; i++)
                    {
                        // This sums the full encoded size of every existing child. Adding tlvSz
                        // next gives the rebuilt object's content length.
                        totalAddedTlvSz += entriesInObj[i].length;
                    }

                    // Account for entry to be added in argument
                    totalAddedTlvSz += tlvSz;

                    // At this point we know how many length bytes we've to add to the TLV
                    // allocate the new TLV and copy the existing and old Values
                    OBJ = null;
                    // OBJ is reused for the new buffer. The old array is still reachable through
                    // each entry's pos, and the children are copied from there below.
                    objOffsetPtr = 0;
                    totalTlvSz = 0;

                    // Allocate
                    if (totalAddedTlvSz > 127)
                    {
                        // The header is recomputed from the new content length, so an object whose
                        // content crosses 127 bytes switches from short to long form here.
                        // Children of 132 + 5 bytes give 137, header 0x81 0x89, and 1 + 137 + 2 =
                        // 140 bytes in all.
                        int L = 1;

                        temp = totalAddedTlvSz;

                        // Get the length of the length
                        while ((temp >>= 8) != 0)
                        {
                            L++;
                        }

                        // Get the value for first byte of length. 0x80 ORed with length of the length.
                        firstByteOfLength = (byte)(0x80 | L);

                        totalTlvSz += L + totalAddedTlvSz + 2;
                        OBJ = new byte[totalTlvSz];

                        if (null != OBJ)
                        {
                            // Add Type to TLV
                            OBJ[objOffsetPtr] = type;
                            objOffsetPtr++;

                            // Add Length to TLV
                            OBJ[objOffsetPtr] = firstByteOfLength;
                            objOffsetPtr++;

                            // Add length value bytes
                            var shift = (L - 1) * 8;
                            while (shift >= 0)
                            {
                                OBJ[objOffsetPtr] = ((byte)(totalAddedTlvSz >> shift));
                                shift -= 8;
                                objOffsetPtr++;
                            }

                            // Add current elements to new allocation
                            for (int i = 0; i < entriesInObj.Count; i++)
                            {
                                // Children are copied whole, headers included, in the order they
                                // were found.
                                Array.Copy(entriesInObj[i].pos, entriesInObj[i].startOffset, OBJ, objOffsetPtr, entriesInObj[i].length);
                                objOffsetPtr += entriesInObj[i].length;
                            }

                            // Add Value to TLV
                            Array.Copy(tlv, 0, OBJ, objOffsetPtr, tlvSz);
                            objOffsetPtr += tlvSz;
                        }
                        else
                        {
                            OBJ = null;
                            obj = null;
                            objSz = 0;
                            rv = ASN1ReturnCode.BADMEMORY;
                        }
                    } // If - Length of value is greater than 127 Bytes
                    else
                    {
                        // Example: 5 bytes of existing content plus a 3-byte tlv give length byte
                        // 0x08 and a 10-byte result.
                        OBJ = new byte[totalAddedTlvSz + 2];

                        if (null != OBJ)
                        {
                            // Add Type to TLV
                            OBJ[objOffsetPtr] = type;
                            objOffsetPtr++;

                            // Add Length to TLV
                            OBJ[objOffsetPtr] = (byte)totalAddedTlvSz;
                            objOffsetPtr++;

                            // Add current entries
                            for (int i = 0; i < entriesInObj.Count; i++)
                            {
                                Array.Copy(entriesInObj[i].pos, entriesInObj[i].startOffset, OBJ, objOffsetPtr, entriesInObj[i].length);
                                objOffsetPtr += entriesInObj[i].length;
                            }

                            // Add Value to TLV
                            Array.Copy(tlv, 0, OBJ, objOffsetPtr, tlvSz);
                            objOffsetPtr += tlvSz;

                        }
                        else
                        {
                            OBJ = null;
                            obj = null;
                            objSz = 0;
                            rv = ASN1ReturnCode.BADMEMORY;
                        }
                    }

                    retObj = OBJ;
                }
            }
            catch (Exception ex)
            {
                string logMsg = null;
                // Any exception sets the caller's obj to null and objSz to 0, so a failed append
                // also drops the caller's reference to the object it passed in.
                retObj = null;
                obj = null;
                objSz = 0;

                // Set the return code
                if (ex.GetType() == typeof(ASN1DERException))
                {
                    rv = (ex as ASN1DERException).ReturnCode;

                    // Log exception
                    logMsg = "ASN.1 Exception occurred - " + ex.Message;
                }
                else
                {
                    rv = ASN1ReturnCode.BADMEMORY;
                   
                    // Log exception
                    logMsg = "Exception occurred - " + ex.Message + ".";
                }

                _logger.Error(logMsg);
            }

            if (rv == ASN1ReturnCode.SUCCESS)
            {
                // On every successful path objOffsetPtr equals the new array's length, so it
                // becomes objSz.
                objSz = objOffsetPtr;
                obj = retObj;
            }
            else
            {
                obj = null;
                objSz = 0;
            }

            return rv;
        } // API

        /// <summary>
        /// API to Encode an input segment of TLV and append the TLV to a destination byte array
        /// </summary>
        /// <param name="source">Input Byte array TLV data source</param>
        /// <param name="sourceOffset">Offset to TLV entry)</param>
        /// <param name="sourceLength">The length of TLV</param>
        /// <param name="destination">The byte array to which the TLV entry is appended.</param>
        /// <param name="destinationSize">The size of the destination byte array.</param>
        /// <returns>ASN1ReturnCode</returns>
        public static ASN1ReturnCode AppendTLV(byte[] source, int sourceOffset, int sourceLength, ref byte[] destination, ref int destinationSize)
        {
            // Initialize
            ASN1ReturnCode rv = ASN1ReturnCode.SUCCESS;
            // sourceLength bytes from source at sourceOffset go onto the end of a new array. They
            // are copied verbatim, with no tag or length added, and destination is replaced rather
            // than grown in place.
            byte[] returnValue = null;

            try
            {
                // A zero destinationSize is rejected even when destination is null.
                if (destinationSize == 0)
                {
                    throw new ASN1DERException("Destination length is invalid", ASN1ReturnCode.INVALID_ARG);
                }

                int newLen = 0;

                // If we've already got memory allocated Reallocate
                if (destination != null)
                {
                    // Example: destinationSize 10 and sourceLength 4 give a 14-byte array, with
                    // bytes 0-9 from the old destination and 10-13 from source. destination has to
                    // hold at least destinationSize bytes, or Array.Copy throws and the call
                    // returns BADMEMORY.
                    newLen = destinationSize + sourceLength;
                    
                    returnValue = new byte[newLen];
                    
                    Array.Copy(destination, returnValue, destinationSize);
                    
                    destinationSize = newLen;
                    
                    destination = returnValue;
                }
                else
                {
                    destinationSize = destinationSize + sourceLength;
                    destination = new byte[destinationSize];
                }

                // Copy to destination starting from the end of the previous allocation to the length of Value
                Array.Copy(source, sourceOffset, destination, (destinationSize - sourceLength), sourceLength);
            }
            catch (Exception ex)
            {
                string logMsg = null;
                // On failure the caller's destination reference is set to null.
                destination = null;

                // Set the return code
                if (ex.GetType() == typeof(ASN1DERException))
                {
                    rv = (ex as ASN1DERException).ReturnCode;

                    // Log exception
                    logMsg = "ASN.1 Exception occurred - " + ex.Message;
                }
                else
                {
                    rv = ASN1ReturnCode.BADMEMORY;

                    // Log exception
                    logMsg = "Exception occurred - " + ex.Message + ".";
                }

                _logger.Error(logMsg);
            } // Catch - General Exception

            return rv;
        } // API

        /// <summary>
        /// Builds a sequence of two INTEGER entries and prints each stage. Returns 1 if an entry
        /// cannot be created and 0 otherwise.
        /// </summary>
        public static int HSASN1SequenceTest()
        {
            byte[] value = null;
            int valuesz = 0;
            ASN1ReturnCode rv = ASN1ReturnCode.SUCCESS;
            // These are 128 bytes with the first byte's high bit set, so the INTEGER gets a 0x00
            // pad and len 129: tag, 0x81, 0x81, 0x00 and the data, 132 bytes.
            byte[] testData1 = { 0x89, 0xE7, 0x0C, 0x2D, 0xB8, 0x54, 0xF3, 0x1E, 0x4C, 0x67, 0x8B, 0xBF, 0x56, 0x71, 0xA6, 0x8B,
                                0x81, 0xCE, 0x93, 0x01, 0xCA, 0x2D, 0x65, 0x2A, 0xCB, 0xDA, 0x9A, 0xBE, 0xF3, 0xE2, 0x64, 0x4D,
                                0x3C, 0x0F, 0x11, 0xE7, 0x14, 0x00, 0xF2, 0xFD, 0x61, 0x4C, 0xF4, 0x19, 0x90, 0xCF, 0x07, 0x87,
                                0xF9, 0x70, 0x4C, 0x58, 0xD1, 0xD6, 0xCA, 0xD2, 0x77, 0xD3, 0x5C, 0xB1, 0xC7, 0xDF, 0xCD, 0x26,
                                0x05, 0x4B, 0xEA, 0x86, 0x1E, 0x3C, 0x51, 0xF5, 0xF7, 0xFF, 0xBB, 0x9D, 0xD4, 0x5A, 0xC9, 0x0E,
                                0xE2, 0x18, 0xD0, 0xF9, 0x08, 0xAB, 0x1A, 0x14, 0xEE, 0x98, 0xAD, 0x9A, 0x8A, 0xAD, 0xBF, 0xE8,
                                0x6B, 0xAA, 0x67, 0xBB, 0x4B, 0xED, 0x9E, 0x36, 0xA6, 0x70, 0xD9, 0xC3, 0xCF, 0x22, 0xF0, 0x4C,
                                0x42, 0xDB, 0x85, 0x11, 0x62, 0x79, 0x16, 0xCB, 0xC6, 0x27, 0xF2, 0x58, 0xE9, 0x7A, 0x5A, 0xFD };
            // The first byte is below 0x80, so there is no pad: tag, 0x03 and the three bytes, 5
            // bytes.
            byte[] testData2 = { 0x01, 0x00, 0x01 };
            byte[] HSUSignTLV = null;
            int HSUSignTLVsz = 0;

            rv = ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.INTEGER, testData1.Length, testData1, ref value, ref valuesz);
            if (rv != ASN1ReturnCode.SUCCESS)
            {
                System.Console.WriteLine("Failed to create TLV Entry. ASN1 Error: " + rv.ToStringValue());
                return 1;
            }

            System.Console.WriteLine(Utilities.DumpHexWithAscii(value, valuesz, null));
            System.Console.Write("\n");

            // HSUSignTLV is null here, so this creates the sequence: header 0x81 0x84 and 1 + 132
            // + 2 = 135 bytes.
            ASN1Encoder.AddDERTLVToSequence(value, valuesz, ref HSUSignTLV, ref HSUSignTLVsz);

            // value is overwritten through the ref output. The sequence already holds its own copy
            // of the first entry.
            rv = ASN1Encoder.CreateDERTLVEntry(ASN1TYPE.INTEGER, testData2.Length, testData2, ref value, ref valuesz);
            if (rv != ASN1ReturnCode.SUCCESS)
            {
                System.Console.WriteLine("Failed to create TLV Entry. ASN1 Error: " + rv.ToStringValue());
                return 1;
            }

            System.Console.WriteLine(Utilities.DumpHexWithAscii(value, valuesz, null));
            System.Console.Write("\n");

            // This appends to the existing sequence: content 132 + 5 = 137, header 0x81 0x89, 140
            // bytes.
            ASN1Encoder.AddDERTLVToSequence(value, valuesz, ref HSUSignTLV, ref HSUSignTLVsz);

            System.Console.WriteLine(Utilities.DumpHexWithAscii(HSUSignTLV, HSUSignTLVsz, null));

            System.Console.Write("\n");

            return 0;
        } // API
    } // Class
} // Namespace
