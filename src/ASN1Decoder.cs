/*
 * Walks DER-encoded ASN.1 bytes for two purposes: finding one tag-length-value element, or
 * rendering a whole element as indented text. Both paths share ASN1DecodeLength, which moves a
 * caller's offset from a tag byte to the start of its content, and the five-bit tag mask held in
 * typeMask. FindTLV scans siblings inside a byte range and recurses into containers, carrying a
 * shared occurrence counter through its ref encounterNumber. ConvertASN1ToStringDump hands
 * position 0 to ASN1ProcessTagToString, which dispatches on class and tag number to per-type
 * decoders; container decoders call back into that dispatcher for each child, and every decoder
 * leaves the ref offset just past the element it consumed. Errors are caught inside each method,
 * logged through NLog and reported as ASN1ReturnCode values instead of being thrown.
 */
using System;
using System.Linq;
using System.Text;

namespace LanviRix
{
    /// <summary>
    /// All members are static and take the buffer and positions as arguments, so callers keep no
    /// decoder object between calls.
    /// </summary>
    public static class ASN1Decoder
    {
        /// <summary>
        /// Selects the tag number from a one-byte identifier. Bits 0-4 hold the number, bit 5
        /// (0x20) marks a constructed encoding, and bits 6-7 hold the class, which PeekASN1TagType
        /// reads with a shift of 6. Example: 0x30 &amp; 0x1F is 0x10, and 0x30 also has bit 0x20
        /// set.
        /// </summary>
        private static byte typeMask = 0x1F;

        /// <summary>
        /// Returns in outTLV a copy of the encounterNumber-th element whose tag number equals
        /// typeToSearchFor and, when valueToMatch is non-null, whose content bytes equal it. The
        /// scan covers the siblings that start at offset and stop before the exclusive end index
        /// length. outTLVPosition is the element's absolute index in rawData. With walkSubNodes
        /// set, SEQUENCE, SET and constructed context-specific elements are searched depth-first in
        /// document order. When too few matches exist it returns NOT_FOUND with outTLV null, and
        /// encounterNumber is left holding how many more matches were still needed.
        /// </summary>
        public static ASN1ReturnCode FindTLV(
            byte[] rawData,
            int offset,
            int length,
            ASN1TYPE typeToSearchFor,
            byte[] valueToMatch,
            bool walkSubNodes,
            ref int encounterNumber,
            out byte[] outTLV,
            out int outTLVPosition)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;
            // tlv also acts as a found-below marker: a non-null value after a recursive call means
            // the child already built the result, so the copy at the end is skipped.
            byte[] tlv = null;
            int tlvPosition = 0;

            try
            {
                // left is the index of the current tag byte and right the index of its first
                // content byte, so right - left is the header size used when the whole element is
                // copied.
                int left = 0; 
                int right = 0;
                // Counts matches seen at this nesting level since the last descent. It is
                // subtracted from encounterNumber before recursing and reset after a fruitless
                // child, so the value handed down always means the number of matches still needed.
                int encounterCount = 0;
                int loopcntr = offset;
                int lengthDecodeOffset = loopcntr;
                byte tagClass = 0;
                byte tagType = 0;
                int tagLength = 0;
                bool tlvFound = false;

                // Occurrences are 1-based; zero or a negative value asks for the first match.
                if (encounterNumber <= 0)
                    encounterNumber = 1;

                // length is an end index, not a count; the recursive call passes loopcntr +
                // tagLength, so a child scan stops at its container's last content byte.
                while (loopcntr < length)
                {
                    // ASN1DecodeLength ORs long-form length bytes onto the value it is given, so
                    // that value must start at 0 for every element.
                    tagLength = 0;
                    left = loopcntr;

                    // PeekASN1TagType fails only for a null buffer or an index past the array; the
                    // thrown code is turned into this method's return value in the catch block.
                    if (!PeekASN1TagType(rawData, loopcntr, out tagClass, out tagType))
                        throw new ASN1DERException("PeekASN1TagType failed", ASN1ReturnCode.INTERNAL_ERROR);

                    // Advances loopcntr past the identifier and length octets to the first content
                    // byte, and rejects a length that runs past the end bound. Example: 02 01 05
                    // at index 10 leaves loopcntr at 12 and tagLength at 1.
                    ret = ASN1DecodeLength(rawData, length, ref loopcntr, ref tagLength);
                    if (ret != ASN1ReturnCode.SUCCESS)
                        throw new ASN1DERException("ASN1DecodeLength failed", ret);

                    right = loopcntr;

                    // The comparison uses the five-bit tag number alone, so an element of any
                    // class with the same number matches.
                    if ((byte)typeToSearchFor == tagType)
                    {
                        byte[] value = null;
                        bool matchTagValue = true;

                        // valueToMatch is compared only with the content bytes, never with the tag
                        // or length octets; a null value matches any content.
                        if (valueToMatch != null)
                        {
                            // The copy is sized by tagLength, which ASN1DecodeLength has already
                            // checked against the end bound.
                            value = new byte[tagLength];
                            Array.Copy(rawData, loopcntr, value, 0, tagLength);

                            if(!valueToMatch.SequenceEqual(value))
                                matchTagValue = false;
                        }

                        if(matchTagValue)
                        {
                            encounterCount++;

                            // encounterNumber here is the count still needed at this level,
                            // already reduced by matches found earlier in the document.
                            if (encounterNumber == encounterCount)
                            {
                                tlvFound = true;
                                break;
                            }
                        }
                    }

                    // A container that is itself the requested match has already broken out above.
                    // A container that matched but was not the final match is still entered, so
                    // matches inside it are counted after it and before its next sibling.
                    if (walkSubNodes == true)
                    {
                        // Besides universal SEQUENCE and SET, any context-specific element whose
                        // identifier byte has the constructed bit 0x20 is treated as a container.
                        if ((tagType == (byte)ASN1TYPE.SEQUENCE) || (tagType == (byte)ASN1TYPE.SET) ||
                            (tagType == (byte)ASN1CONTEXT.SEQUENCE) || (tagType == (byte)ASN1CONTEXT.SET) ||
                            ((tagClass == (byte)ASN1Class.ContextSpecific) && ((rawData[left] & 0x20) == 0x20)))
                        {
                            // Worked example, asking for the 3rd INTEGER in INTEGER, SEQUENCE {
                            // INTEGER }, INTEGER. The first INTEGER makes encounterCount 1, and
                            // here encounterNumber becomes 3 - 1 = 2. The child counts one match,
                            // returns NOT_FOUND and reduces encounterNumber to 1. After
                            // encounterCount is reset, the last INTEGER is the first match at this
                            // level, equals 1, and is returned.
                            encounterNumber = encounterNumber - encounterCount;

                            // Offsets in the child stay absolute in rawData, so the position it
                            // reports needs no adjustment.
                            ret = FindTLV(
                                rawData,
                                loopcntr,
                                loopcntr + tagLength,
                                typeToSearchFor,
                                valueToMatch,
                                walkSubNodes,
                                ref encounterNumber,
                                out tlv,
                                out tlvPosition
                            );

                            // NOT_FOUND from a child is normal and the scan continues; any other
                            // failure aborts the whole search.
                            if ((ret != ASN1ReturnCode.SUCCESS) && (ret != ASN1ReturnCode.NOT_FOUND))
                                throw new ASN1DERException("FindTLV failed", ret);

                            // A hit in a child returns its own copy and position through tlv and
                            // tlvPosition, which this level passes up unchanged.
                            if ((ret == ASN1ReturnCode.SUCCESS) && (tlv != null))
                            {
                                tlvFound = true;
                                break;
                            }

                            // The child has already subtracted its own matches from
                            // encounterNumber, and this level's earlier matches were subtracted
                            // before the descent. Counting therefore restarts at zero so those
                            // matches are not subtracted twice.
                            encounterCount = 0;
                        }
                    }

                    // Skips the content, whether or not it was searched, to land on the next
                    // sibling's tag byte.
                    loopcntr += tagLength;
                }

                // For a match at this level, tagLength, left and right still describe it because
                // the loop broke before they were overwritten. Example: 04 03 AA BB CC at index 20
                // gives right - left = 2, a 5-byte copy and tlvPosition 20.
                if ((tlvFound == true) && (tlv == null))
                {
                    int tlvLength = tagLength + (right - left);
                    tlv = new byte[tlvLength];

                    Array.Copy(rawData, left, tlv, 0, tlvLength);
                    tlvPosition = left;
                }
                else if (tlvFound == false)
                {
                    // Passes the shortfall back to a calling FindTLV through the ref parameter, so
                    // its scan keeps counting from the next sibling.
                    encounterNumber = encounterNumber - encounterCount;
                    ret = ASN1ReturnCode.NOT_FOUND;
                }
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                // Any error drops a partial result, so outTLV is non-null only when the return is
                // SUCCESS.
                tlv = null;

                // The exact-type check means a subclass of ASN1DERException is logged as a plain
                // exception and its code is not read.
                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                // Exceptions that carry no code, or that carry SUCCESS, still report a failure.
                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }
            finally
            {
                // Assigning the out parameters in finally sets both of them on every exit path, as
                // the language requires.
                outTLV = tlv;
                outTLVPosition = tlvPosition;
            }

            return ret;
        }

        /// <summary>
        /// Renders the single element that starts at index 0 of rawData, together with its
        /// children, as tab-indented text in outString. Bytes after that element are not visited.
        /// rawDataSz bounds every length check and must not exceed rawData.Length. On any failure
        /// outString is set to empty and the error code is returned.
        /// </summary>
        public static ASN1ReturnCode ConvertASN1ToStringDump(byte[] rawData, int rawDataSz, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;
            int position = 0;
            string asn1String = "";

            try
            {
                // An empty buffer is rejected before any index is read.
                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                // position starts at the first tag byte; depth 0 means the outermost line has no
                // leading tabs.
                ret = ASN1ProcessTagToString(rawData, rawDataSz, ref position, 0, ref asn1String);
                outString = asn1String;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                outString = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        /// <summary>
        /// Splits the identifier byte at offset into its class (top two bits) and its five-bit tag
        /// number without moving any offset. For a null buffer or an offset beyond the array it
        /// logs, does not throw, and returns false with both outputs 0. Example: 0xA0 gives class 2
        /// and number 0.
        /// </summary>
        private static bool PeekASN1TagType(byte[] rawData, int offset, out byte outClass, out byte outType)
        {
            byte tagType = 0;
            byte tagClass = 0;
            bool ret = false;

            try
            {
                if (rawData == null)
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ,
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);

                tagClass = (byte)(rawData[offset] >> 6);
                tagType = (byte)(rawData[offset] & typeMask);

                ret = true;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }
            finally
            {
                outClass = tagClass;
                outType = tagType;
            }

            return ret;
        }

        /// <summary>
        /// Renders one element at offset, appends its text to outString and leaves offset just past
        /// its content. Context-specific elements are handled here as [n] blocks. Every other class
        /// is dispatched on the tag number to a type decoder, and unknown numbers are skipped
        /// without output so the rest of the tree still prints. Container decoders call back into
        /// this method, so recursion depth follows the nesting depth of the data.
        /// </summary>
        private static ASN1ReturnCode ASN1ProcessTagToString(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                int length = 0;
                string retString = "";
                string strDepth = "";
                byte tagType = 0;
                byte tagClass = 0;

                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                // rawDataSz is the logical end of valid data; it may be smaller than the array but
                // never larger.
                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);
                
                // The return value is not checked; the offset and null tests just above already
                // cover the cases in which it would fail.
                PeekASN1TagType(rawData, offset, out tagClass, out tagType);

                if (tagClass == (byte)ASN1Class.ContextSpecific)
                {
                    int taglength = 0;
                    int loopcntr = 0;
                    int right = 0;
                    // Bit 0x20 of the identifier separates a constructed [n] holding nested
                    // elements from a primitive one holding raw bytes. Example: 0xA0 is a
                    // constructed [0] and 0x80 a primitive [0].
                    bool constructed = ((rawData[offset] & 0x20) == 0x20);

                    // After this call offset points at the first content byte and taglength holds
                    // the content size.
                    ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref taglength);
                    if (ret != ASN1ReturnCode.SUCCESS)
                        throw new ASN1DERException("ASN1DecodeLength failed", ret);

                    // One tab per nesting level; depth grows by one for each container the
                    // dispatcher descends into.
                    for (int i = 0; i < depth; i++)
                    {
                        strDepth += "\t";
                    }

                    retString += strDepth + "[" + tagType.ToString() + "] {\n";

                    // loopcntr counts the content bytes consumed by children, and the loop ends
                    // once they cover taglength.
                    while (constructed && (loopcntr < taglength))
                    {
                        right = offset;

                        ASN1ReturnCode childRet = ASN1ProcessTagToString(rawData, rawDataSz, ref offset, depth + 1, ref retString);

                        // A child that returns success without moving offset would loop forever,
                        // so an unchanged offset is also treated as failure; that case surfaces as
                        // EXCEPTION because its code is SUCCESS.
                        if ((childRet != ASN1ReturnCode.SUCCESS) || (offset == right))
                            throw new ASN1DERException("ASN1ProcessTagToString failed", childRet);

                        loopcntr += offset - right;
                    }

                    if (!constructed)
                    {
                        // Primitive content is shown as uppercase hex on one line, one tab deeper
                        // than the label. Example: content 01 FF prints 01FF.
                        retString += strDepth + "\t" + String.Concat(rawData.Skip(offset).Take(taglength).Select(b => b.ToString("X2"))) + "\n";
                        offset += taglength;
                    }

                    retString += strDepth + "}\n";
                }
                else
                {
                    // The tag number alone picks the decoder, so every class other than
                    // ContextSpecific reaches this switch.
                    switch (tagType)
                    {
                        case (byte)ASN1TYPE.BOOLEAN:
                            ret = ASN1DecodeBooleanToString(rawData, rawDataSz, ref offset, depth, ref retString);
                            break;

                        case (byte)ASN1TYPE.SEQUENCE:
                        case (byte)ASN1CONTEXT.SEQUENCE:
                            ret = ASN1DecodeSequenceToString(rawData, rawDataSz, ref offset, depth, ref retString);
                            break;

                        case (byte)ASN1TYPE.INTEGER:
                            ret = ASN1DecodeIntegerToString(rawData, rawDataSz, ref offset, depth, ref retString);
                            break;

                        case (byte)ASN1TYPE.BIT_STRING:
                            ret = ASN1DecodeBitString(rawData, rawDataSz, ref offset, depth, ref retString);
                            break;

                        case (byte)ASN1TYPE.OCTET_STRING:
                            ret = ASN1DecodeOctetString(rawData, rawDataSz, ref offset, depth, ref retString);
                            break;

                        case (byte)ASN1TYPE.NULL:
                            ret = ASN1DecodeNULLToString(rawData, rawDataSz, ref offset, depth, ref retString);
                            break;

                        case (byte)ASN1TYPE.OBJECT_IDENTIFIER:
                            ret = ASN1DecodeOIDToString(rawData, rawDataSz, ref offset, depth, ref retString);
                            break;

                        case (byte)ASN1TYPE.SET:
                            ret = ASN1DecodeSetToString(rawData, rawDataSz, ref offset, depth, ref retString);
                            break;

                        case (byte)ASN1TYPE.UTF8String:
                            ret = ASN1DecodeUTF8String(rawData, rawDataSz, ref offset, depth, ref retString);
                            break;

                        case (byte)ASN1TYPE.BMPString:
                            ret = ASN1DecodeBMPString(rawData, rawDataSz, ref offset, depth, ref retString);
                            break;

                        case (byte)ASN1TYPE.PrintableString:
                            ret = ASN1DecodePrintableString(rawData, rawDataSz, ref offset, depth, ref retString);
                            break;

                        case (byte)ASN1TYPE.T61String:
                            ret = ASN1DecodeT61String(rawData, rawDataSz, ref offset, depth, ref retString);
                            break;

                        case (byte)ASN1TYPE.IA5String:
                            ret = ASN1DecodeIA5String(rawData, rawDataSz, ref offset, depth, ref retString);
                            break;

                        case (byte)ASN1TYPE.UTCTime:
                            ret = ASN1DecodeUTCTimeToString(rawData, rawDataSz, ref offset, depth, ref retString);
                            break;

                        default:
                            //don't break out processing on unknown tag
                            ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                            // The length is still decoded so that offset skips the whole element;
                            // its return code becomes this method's result.
                            offset = offset + length;
                            break;
                    }
                }

                // Text is collected locally and appended once, after the whole element and its
                // children have been rendered.
                outString += retString;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                // On failure the caller's ref string is cleared. For a nested call that string is
                // the parent's buffer, so the parent's text so far is discarded as well.
                outString = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if(ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        /// <summary>
        /// Prints BOOLEAN followed by TRUE for any nonzero first content byte or FALSE for zero,
        /// then moves offset past the content. Example: 01 01 FF prints TRUE.
        /// </summary>
        private static ASN1ReturnCode ASN1DecodeBooleanToString(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                string retString = null;
                // tagString stays null at depth 0, and C# concatenation treats null as empty, so
                // the label then starts at column 0.
                string tagString = null;
                int length = 0;
                byte tagType = 0;
                
                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);
                
                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);

                // The tag number is read before ASN1DecodeLength moves offset off the identifier
                // byte.
                tagType = (byte)(rawData[offset] & typeMask);

                ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                if(ret != ASN1ReturnCode.SUCCESS)
                    throw new ASN1DERException(ASN1Resources.ASN1DECODELENFAIL, ret);

                for (int i = 0; i < depth; i++)
                {
                    tagString += "\t";
                }

                retString += tagString;
                retString += GetTagTypeString(tagType) + " ";

                // Only the first content byte is read.
                if (rawData[offset] > 0)
                    retString += "TRUE\n";
                else
                    retString += "FALSE\n";

                outString += retString;

                // Skips the whole content, even when it is longer than one byte.
                offset += length;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                outString = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        /// <summary>
        /// Prints the container name and an opening brace, renders each child one level deeper
        /// through ASN1ProcessTagToString, then closes the brace at this level's indent. Children
        /// append to the local retString, so nothing reaches outString unless every child succeeds.
        /// </summary>
        private static ASN1ReturnCode ASN1DecodeSequenceToString(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                string retString = null;
                string tagString = null;
                int length = 0;
                int loopcntr = 0;
                int right = 0;
                byte tagType = 0;

                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);
                
                tagType = (byte)(rawData[offset] & typeMask);

                ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                if (ret != ASN1ReturnCode.SUCCESS)
                    throw new ASN1DERException(ASN1Resources.ASN1DECODELENFAIL, ret);

                for (int i = 0; i < depth; i++)
                {
                    tagString += "\t";
                }

                retString += tagString;
                retString += GetTagTypeString(tagType) + " {\n";

                // loopcntr sums the bytes each child consumed, measured as offset after the child
                // minus right before it. Example: content 02 01 05 02 01 07 takes two steps of 3
                // and ends at 6, which equals length.
                while (loopcntr < length)
                {
                    right = offset;

                    ASN1ReturnCode childRet = ASN1ProcessTagToString(rawData, rawDataSz, ref offset, depth + 1, ref retString);

                    // Failure or a zero-length step stops the whole container, and the child's
                    // code travels in the thrown exception.
                    if ((childRet != ASN1ReturnCode.SUCCESS) || (offset == right))
                        throw new ASN1DERException("ASN1ProcessTagToString failed", childRet);

                    loopcntr += offset - right;
                }

                retString += tagString + "}\n";

                outString += retString;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                outString = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        /// <summary>
        /// Prints INTEGER followed by its content. Content of 1 to 4 bytes is read as an unsigned
        /// big-endian number and shown in hex and decimal; longer content is shown as a wrapped hex
        /// dump. No sign is applied, so a single byte FF shows as 0xFF (255 decimal).
        /// </summary>
        private static ASN1ReturnCode ASN1DecodeIntegerToString(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                string retString = null;
                string tagString = null;
                int length = 0;
                uint number = 0;
                byte tagType = 0;
                byte[] littleEndian = null;
                StringBuilder displaybytes = null;

                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);
                
                // Captured before the length decode moves offset off the identifier.
                tagType = (byte)(rawData[offset] & typeMask);

                ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                if (ret != ASN1ReturnCode.SUCCESS)
                    throw new ASN1DERException(ASN1Resources.ASN1DECODELENFAIL, ret);

                for (int i = 0; i < depth; i++)
                {
                    tagString += "\t";
                }

                retString += tagString + GetTagTypeString(tagType);

                if (length == 1)
                {
                    number = rawData[offset];
                }
                else if (length == 2)
                {
                    // BitConverter reads in host byte order. Reading, re-serialising and swapping
                    // the first two bytes yields the big-endian value on a little-endian host.
                    // Example: 01 02 reads as 0x0201, GetBytes gives 01 02 00 00, the swap gives
                    // 02 01 and the result is 0x0102 = 258.
                    number = BitConverter.ToUInt16(rawData, offset);
                    littleEndian = BitConverter.GetBytes(number);
                    Array.Reverse(littleEndian, 0, 2);
                    number = BitConverter.ToUInt16(littleEndian, 0);
                }
                else if(length == 3)
                {
                    // The three bytes are placed at indexes 1-3 of a zeroed four-byte buffer so
                    // that, after the full reversal, the value sits in the low three bytes.
                    // Example: 01 02 03 becomes 00 01 02 03, is reversed to 03 02 01 00 and reads
                    // as 0x010203 = 66051 on a little-endian host.
                    byte[] buffer = new byte[4];
                    Array.Clear(buffer, 0, 4);

                    Array.Copy(rawData, offset, buffer, 1, length);
                    number = BitConverter.ToUInt32(buffer, 0);
                    littleEndian = BitConverter.GetBytes(number);
                    Array.Reverse(littleEndian);

                    // The hex form is built from the raw bytes, so it keeps all six digits,
                    // including a leading zero byte.
                    displaybytes = new StringBuilder();

                    for (int i = 0; i < length; i++)
                        displaybytes.AppendFormat("{0:X02}", rawData[offset + (i)]);

                    number = BitConverter.ToUInt32(littleEndian, 0);
                }
                else if(length == 4)
                {
                    // The same swap applied to all four bytes. Example: 00 00 01 00 gives 256.
                    number = BitConverter.ToUInt32(rawData, offset);
                    littleEndian = BitConverter.GetBytes(number);
                    Array.Reverse(littleEndian);
                    number = BitConverter.ToUInt32(littleEndian, 0);
                }
                else if(length > 4)
                {
                    // Longer values are never converted. Sixteen bytes go on each line, and
                    // continuation lines are indented past the label.
                    displaybytes = new StringBuilder();
                
                    for (int i = 0; i < length; i++)
                    {
                        if ((i != 0) && (i % 16) == 0)
                            displaybytes.Append("\n" + tagString + "\t  ");

                        displaybytes.AppendFormat("{0:X02}", rawData[offset + (i)]);
                    }
                }

                // Lengths 0, 1, 2 and 4 share one format; a zero length leaves number at 0 and
                // prints 0x00 (0 decimal).
                if (length <= 2 || length == 4)
                    retString += String.Format(" 0x{0:X02} ({0} decimal)\n", number);
                else if(length == 3)
                    retString += String.Format(" 0x{0:X} ({1} decimal)\n", displaybytes.ToString(), number);
                else
                    retString += String.Format(" 0x{0}\n", displaybytes.ToString());

                // Offset is advanced only after formatting, because every branch above reads from
                // offset.
                offset += length;

                outString += retString;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    ret = ((ASN1DERException)ex).ReturnCode;
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);

                outString = String.Empty;
            }

            return ret;
        }

        /// <summary>
        /// Prints BIT STRING followed by its content as hex, skipping the first content byte, which
        /// in DER holds the count of unused trailing bits. It then adds an indented blank line.
        /// Offset ends past the content because the loop advances it one byte at a time.
        /// </summary>
        private static ASN1ReturnCode ASN1DecodeBitString(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                int length = 0;
                int processed = 0;
                string retString = null;
                string tagString = null;
                byte tagType = 0;

                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);

                // The tag number is read before the length decode moves offset.
                tagType = (byte)(rawData[offset] & typeMask);

                ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                if (ret != ASN1ReturnCode.SUCCESS)
                    throw new ASN1DERException(ASN1Resources.ASN1DECODELENFAIL, ret);

                for (int i = 0; i < depth; i++)
                {
                    tagString += "\t";
                }

                retString += tagString + GetTagTypeString(tagType) + " ";

                // Steps over the unused-bits byte, so the loop below shows length - 1 bytes.
                // Example: 03 03 00 AB CD prints ABCD.
                offset += 1;

                StringBuilder displaybytes = new StringBuilder((length - 1) * 2);

                displaybytes.Append("\t");

                while(processed < (length - 1))
                {
                    // A line break and indent before every 16th byte after the first keep the dump
                    // to 32 hex digits per line.
                    if ((processed != 0) && ( (processed % 16) == 0 ))
                        displaybytes.Append("\n" + tagString + "\t\t");

                    displaybytes.AppendFormat("{0:X2}", rawData[offset]);
                
                    processed++;

                    offset += 1;
                }

                retString += displaybytes.ToString() + "\n";

                // The indent-only line separates the dump from the next sibling in the output.
                retString += tagString + "\n";

                outString += retString;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);

                outString = String.Empty;
            }

            return ret;
        }

        /// <summary>
        /// Prints OCTET STRING and every content byte as hex, 16 per line, with the same layout as
        /// the bit-string dump but without skipping a leading byte. The content is shown as raw
        /// bytes even when it holds nested DER.
        /// </summary>
        private static ASN1ReturnCode ASN1DecodeOctetString(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                int length = 0;
                int processed = 0;
                string retString = null;
                string tagString = null;
                byte tagType = 0;
                
                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);

                tagType = (byte)(rawData[offset] & typeMask);

                ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                if (ret != ASN1ReturnCode.SUCCESS)
                    throw new ASN1DERException(ASN1Resources.ASN1DECODELENFAIL, ret);

                for (int i = 0; i < depth; i++)
                {
                    tagString += "\t";
                }

                retString += tagString + GetTagTypeString(tagType) + " ";

                StringBuilder displaybytes = new StringBuilder(length * 2);

                displaybytes.Append("\t");

                // offset moves with processed, so it ends exactly length bytes past the first
                // content byte.
                while(processed < length)
                {
                    if( (processed != 0) && ( (processed % 16) == 0 ) )
                        displaybytes.Append("\n" + tagString + "\t\t");

                    displaybytes.AppendFormat("{0:X2}", rawData[offset]);
                
                    processed++;

                    offset += 1;
                }

                retString += displaybytes.ToString() + "\n";

                retString += tagString + "\n";

                outString += retString;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                outString = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        /// <summary>
        /// Prints only the type name and skips any content, so a NULL with content still moves
        /// offset to the next element.
        /// </summary>
        private static ASN1ReturnCode ASN1DecodeNULLToString(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                string tagString = null;
                int length = 0;
                byte tagType = 0;

                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);

                tagType = (byte)(rawData[offset] & typeMask);

                ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                if (ret != ASN1ReturnCode.SUCCESS)
                    throw new ASN1DERException(ASN1Resources.ASN1DECODELENFAIL, ret);

                for (int i = 0; i < depth; i++)
                {
                    tagString += "\t";
                }

                // A single line with no children goes straight to outString.
                outString += tagString + GetTagTypeString(tagType) + "\n";

                offset += length;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                outString = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        /// <summary>
        /// Prints OBJECT IDENTIFIER in dotted decimal, adding a name from
        /// ASN1Utilities.OIDsToNameTable when the dotted string is found there.
        /// </summary>
        private static ASN1ReturnCode ASN1DecodeOIDToString(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                int number = 0;
                int length = 0;
                string oid = null;
                string resolvedOid = null;
                string tagString = null;
                string retString = null;
                int processed = 0;
                int right = 0;
                byte tagType = 0;
                byte secondComponent = 0;
                byte firstComponent = 0;

                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);

                tagType = (byte)(rawData[offset] & typeMask);

                ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                if (ret != ASN1ReturnCode.SUCCESS)
                    throw new ASN1DERException(ASN1Resources.ASN1DECODELENFAIL, ret);

                for (int i = 0; i < depth; i++)
                {
                    tagString += "\t";
                }

                retString += tagString + GetTagTypeString(tagType);

                // The first content byte packs the first two arcs as 40 × first + second. Example:
                // 0x2A (42) gives 1.2.
                firstComponent = (byte)((rawData[offset] / 40));
                secondComponent = (byte)((rawData[offset] % 40));
                offset += 1;

                retString += " ";

                oid = firstComponent.ToString() + "." + secondComponent.ToString();

                right = offset;

                processed = 0;

                // One content byte is already consumed, so the loop covers the remaining length -
                // 1 bytes.
                while (processed < (length - 1))
                {
                    number = 0;
                    
                    right = offset;

                    // Each further arc is base-128, with the high bit set on every byte except the
                    // last. Example: 86 48 gives (0x06 << 7) | 0x48 = 840, and offset moves two
                    // bytes.
                    do
                    {
                        number = (number << 7) | ((rawData[offset]) & 0x7f);
                    } while (((rawData[offset++]) & 0x80) > 0x00);

                    // processed grows by the bytes this arc used, so the loop stops at the end of
                    // the content.
                    processed += offset - right;

                    oid += "." + number.ToString();
                }
                
                // A lookup failure is only a warning, and the bare dotted form is printed instead.
                try
                {
                    resolvedOid = ASN1Utilities.OIDsToNameTable[oid];
                }
                catch(Exception ex)
                {
                    NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                    logger?.Warn(ex.Message);

                    resolvedOid = null;
                }

                if (resolvedOid != null)
                    retString += oid + " (" + resolvedOid + ")";
                else
                    retString += oid;

                retString += "\n";

                outString += retString;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                outString = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        /// <summary>
        /// Same layout and child loop as the sequence decoder, labelled SET; left marks where each
        /// child started, so offset - left is the size of that child.
        /// </summary>
        private static ASN1ReturnCode ASN1DecodeSetToString(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                int length = 0;
                int left = 0;
                int loopcntr = 0;
                byte tagType = 0;
                string retString = null;
                string tagString = null;

                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);

                tagType = (byte)(rawData[offset] & typeMask);

                ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                if (ret != ASN1ReturnCode.SUCCESS)
                    throw new ASN1DERException(ASN1Resources.ASN1DECODELENFAIL, ret);

                for (int i = 0; i < depth; i++)
                {
                    tagString += "\t";
                }

                retString += tagString + GetTagTypeString(tagType) + " {\n";

                // Ends once the children's sizes add up to the content length.
                while (loopcntr < length)
                {
                    left = offset;

                    ASN1ReturnCode childRet = ASN1ProcessTagToString(rawData, rawDataSz, ref offset, depth + 1, ref retString);

                    if ((childRet != ASN1ReturnCode.SUCCESS) || (offset == left))
                        throw new ASN1DERException("ASN1ProcessTagToString failed", childRet);

                    loopcntr += offset - left;
                }

                retString += tagString + "}\n";

                outString += retString;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                outString = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        /// <summary>
        /// Decodes the content as UTF-8, prints it in single quotes and then moves offset past the
        /// content.
        /// </summary>
        private static ASN1ReturnCode ASN1DecodeUTF8String(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                string tagString = null;
                int length = 0;
                byte tagType = 0;

                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);

                tagType = (byte)(rawData[offset] & typeMask);

                ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                if (ret != ASN1ReturnCode.SUCCESS)
                    throw new ASN1DERException(ASN1Resources.ASN1DECODELENFAIL, ret);

                for (int i = 0; i < depth; i++)
                {
                    tagString += "\t";
                }

                // Tag name and quoted text go straight to the caller's string, as there are no
                // children.
                outString += tagString + GetTagTypeString(tagType);

                outString += " '" + Encoding.UTF8.GetString(rawData, offset, length) + "'\n";

                offset += length;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                outString = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        /// <summary>
        /// Decodes BMPString content as big-endian 16-bit code units. It reverses the bytes,
        /// decodes them with the default little-endian UnicodeEncoding, then reverses the
        /// characters back. Example: 00 41 00 42 reverses to 42 00 41 00, decodes to BA and prints
        /// AB.
        /// </summary>
        private static ASN1ReturnCode ASN1DecodeBMPString(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                int length = 0;
                byte tagType = 0;
                string retString = null;
                string tagString = null;
                byte[] buffer = null;
                UnicodeEncoding unicodeString = null;

                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);

                tagType = (byte)(rawData[offset] & typeMask);

                ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                if (ret != ASN1ReturnCode.SUCCESS)
                    throw new ASN1DERException(ASN1Resources.ASN1DECODELENFAIL, ret);

                unicodeString = new UnicodeEncoding();

                for (int i = 0; i < depth; i++)
                {
                    tagString += "\t";
                }

                // Working on a copy keeps the reversal from altering rawData.
                buffer = new byte[length];
                Array.Copy(rawData, offset, buffer, 0, length);
                Array.Reverse(buffer);

                retString += tagString + GetTagTypeString(tagType) + " ";

                retString += new string(unicodeString.GetString(buffer, 0, length).ToCharArray().Reverse().ToArray());
                retString += "\n";

                offset += length;

                outString += retString;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                outString = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        /// <summary>
        /// Decodes the content as ASCII in single quotes; .NET's ASCII encoding turns any byte
        /// above 0x7F into '?'.
        /// </summary>
        private static ASN1ReturnCode ASN1DecodePrintableString(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                string tagString = null;
                int length = 0;
                byte tagType = 0;

                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);

                tagType = (byte)(rawData[offset] & typeMask);

                ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                if(ret != ASN1ReturnCode.SUCCESS)
                    throw new ASN1DERException(ASN1Resources.ASN1DECODELENFAIL, ret);

                for (int i = 0; i < depth; i++)
                {
                    tagString += "\t";
                }

                outString += tagString + GetTagTypeString(tagType);

                outString += " '" + Encoding.ASCII.GetString(rawData, offset, length) + "'\n";

                offset += length;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                outString = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        /// <summary>
        /// Uses the same ASCII decode as PrintableString, so bytes above 0x7F print as '?'.
        /// </summary>
        private static ASN1ReturnCode ASN1DecodeT61String(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                string tagString = null;
                int length = 0;
                byte tagType = 0;
                
                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);

                tagType = (byte)(rawData[offset] & typeMask);

                ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                if (ret != ASN1ReturnCode.SUCCESS)
                    throw new ASN1DERException(ASN1Resources.ASN1DECODELENFAIL, ret);

                for (int i = 0; i < depth; i++)
                {
                    tagString += "\t";
                }

                outString += tagString + GetTagTypeString(tagType);

                outString += " '" + Encoding.ASCII.GetString(rawData, offset, length) + "'\n";

                offset += length;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                outString = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        /// <summary>
        /// Uses the same ASCII decode as PrintableString; offset then moves past the content.
        /// </summary>
        private static ASN1ReturnCode ASN1DecodeIA5String(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                string tagString = null;
                int length = 0;
                byte tagType = 0;
                
                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);

                tagType = (byte)(rawData[offset] & typeMask);

                ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                if (ret != ASN1ReturnCode.SUCCESS)
                    throw new ASN1DERException(ASN1Resources.ASN1DECODELENFAIL, ret);

                for (int i = 0; i < depth; i++)
                {
                    tagString += "\t";
                }

                outString += tagString + GetTagTypeString(tagType);

                outString += " '" + Encoding.ASCII.GetString(rawData, offset, length) + "'\n";

                offset += length;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                outString = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        /// <summary>
        /// Prints UTCTime as YY-MM-DD hh:mm:ss followed by the rest of the content. Content shorter
        /// than 13 characters writes a console note instead and adds nothing to outString.
        /// </summary>
        private static ASN1ReturnCode ASN1DecodeUTCTimeToString(
            byte[] rawData, int rawDataSz, ref int offset, int depth, ref string outString)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                string retString = null;
                string tagString = null;
                string dateString = null;
                int length = 0;
                byte tagType = 0;

                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);
                
                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);

                tagType = (byte)(rawData[offset] & typeMask);

                ret = ASN1DecodeLength(rawData, rawDataSz, ref offset, ref length);
                if (ret != ASN1ReturnCode.SUCCESS)
                    throw new ASN1DERException(ASN1Resources.ASN1DECODELENFAIL, ret);

                for (int i = 0; i < depth; i++)
                {
                    tagString += "\t";
                }

                retString += tagString + GetTagTypeString(tagType);

                dateString = Encoding.ASCII.GetString(rawData, offset, length);

                // Thirteen characters is the YYMMDDhhmmssZ form; shorter content skips the
                // formatting.
                if(dateString.Length >= 13)
                {
                    // Each insert shifts later characters right, which is why the positions step
                    // by three: YYMMDDhhmmssZ becomes YY-MM-DD hh:mm:ss Z.
                    dateString = dateString.Insert(2, "-");     //year
                    dateString = dateString.Insert(5, "-");     //month
                    dateString = dateString.Insert(8, " ");     //date
                    dateString = dateString.Insert(11, ":");    //hour
                    dateString = dateString.Insert(14, ":");    //minute
                    dateString = dateString.Insert(17, " ");    //second

                    retString += " '" + dateString + "'\n";

                    outString += retString;
                }
                else
                {
                    Console.WriteLine("Time field content is too small.");
                }
                // Offset advances in both branches, so a short time value still lets the parent
                // continue with the next sibling.
                offset += length;
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                outString = String.Empty;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if(ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        /// <summary>
        /// Expects offset at a one-byte identifier, steps over it and reads the length octets,
        /// leaving offset at the first content byte and the content size in length. Short form is a
        /// single byte below 0x80; long form 0x81-0x84 is followed by that many big-endian length
        /// bytes. Example: 30 82 01 2C at index 0 gives length 300 and offset 4. Returns
        /// INVALID_FORMAT for 0x80, and INVALID_LEN for more than four length bytes or for content
        /// ending past rawDataSz.
        /// </summary>
        private static ASN1ReturnCode ASN1DecodeLength(
            byte[] rawData, int rawDataSz, ref int offset, ref int length)
        {
            ASN1ReturnCode ret = ASN1ReturnCode.SUCCESS;

            try
            {
                // total counts the length octets including the first one; long form adds the low
                // seven bits to it.
                int total = 1;
                byte extraBytes = 0;
                
                if ((rawData == null) || (rawDataSz == 0))
                    throw new ASN1DERException(ASN1ReturnCode.INVALID_ARG);

                if (rawDataSz > rawData.Length)
                    throw new ASN1DERException(ASN1Resources.ASN1BUFFERSZGREATERTHANBUFFER,
                            ASN1ReturnCode.INVALID_ARG);

                if (offset > (rawData.Length - 1))
                    throw new ASN1DERException(ASN1Resources.ASN1OFFSETGREATERTHANBUFFERSZ, 
                            ASN1ReturnCode.INDEX_OUT_OF_RANGE);

                // Assumes a one-byte identifier: the pre-increment moves to the first length byte,
                // and the next step moves past it.
                extraBytes = rawData[++offset];
                offset += 1;

                if ((extraBytes & 0x80) == 0)
                {
                    length = extraBytes;
                }
                else
                {
                    total += (extraBytes & ~(0x80));

                    // 0x80 marks an indefinite length, which this decoder rejects.
                    if (total == 0x01)
                        throw new ASN1DERException(ASN1Resources.EOCMARKERNOTSET, ASN1ReturnCode.INVALID_FORMAT);

                    // More than four length bytes are rejected, since the value is built in an
                    // int.
                    if (total > 5)
                        throw new ASN1DERException(ASN1Resources.LENFIELDTOLARGE, ASN1ReturnCode.INVALID_LEN);

                    // length must be 0 on entry, because each byte is shifted onto its existing
                    // value.
                    for(var i = 0; i != (total-1); i++)
                    {
                        length = (length << 8) | rawData[offset];
                        offset += 1;
                    }
                }

                // A four-byte length with its top bit set shifts into a negative int and is
                // rejected here, as is content that would run past rawDataSz. In FindTLV,
                // rawDataSz is the enclosing end index, so a child cannot overrun its container.
                if ((length < 0) || (length > (rawDataSz - offset)))
                    throw new ASN1DERException(ASN1Resources.LENFIELDTOLARGE, ASN1ReturnCode.INVALID_LEN);
            }
            catch (Exception ex)
            {
                string logmsg = String.Empty;

                // On failure length is zeroed, but offset keeps whatever position it had already
                // reached.
                length = 0;

                if (ex.GetType() == typeof(ASN1DERException))
                {
                    logmsg = "ASN.1 Exception occurred - " + ex.Message;
                    ret = ((ASN1DERException)ex).ReturnCode;
                }
                else
                {
                    logmsg = "Exception occurred - " + ex.Message + ".";
                }

                if (ret == ASN1ReturnCode.SUCCESS)
                    ret = ASN1ReturnCode.EXCEPTION;

                NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
                logger?.Error(logmsg);
            }

            return ret;
        }

        
        /// <summary>
        /// Maps a five-bit tag number to the label used in the text dump; numbers without a case
        /// give Unknown, and ASN1CONTEXT.SEQUENCE2 is also labelled SEQUENCE.
        /// </summary>
        public static string GetTagTypeString(byte type)
        {
            string ret = "";

            switch (type)
            {
                case (byte)ASN1TYPE.EOC:
                    ret = "EOC";
                    break;

                case (byte)ASN1TYPE.BOOLEAN:
                    ret = "BOOLEAN";
                    break;

                case (byte)ASN1TYPE.INTEGER:
                    ret = "INTEGER";
                    break;

                case (byte)ASN1TYPE.BIT_STRING:
                    ret = "BIT STRING";
                    break;

                case (byte)ASN1TYPE.OCTET_STRING:
                    ret = "OCTET STRING";
                    break;

                case (byte)ASN1TYPE.NULL:
                    ret = "NULL";
                    break;

                case (byte)ASN1TYPE.OBJECT_IDENTIFIER:
                    ret = "OBJECT IDENTIFIER";
                    break;

                case (byte)ASN1TYPE.SEQUENCE:
                    ret = "SEQUENCE";
                    break;

                case (byte)ASN1TYPE.SET:
                    ret = "SET";
                    break;

                case (byte)ASN1TYPE.UTF8String:
                    ret = "UTF8String";
                    break;

                case (byte)ASN1TYPE.BMPString:
                    ret = "BMPString";
                    break;

                case (byte)ASN1TYPE.PrintableString:
                    ret = "PrintableString";
                    break;

                case (byte)ASN1TYPE.T61String:
                    ret = "T61String";
                    break;

                case (byte)ASN1TYPE.IA5String:
                    ret = "IA5String";
                    break;

                case (byte)ASN1TYPE.UTCTime:
                    ret = "UTCTime";
                    break;

                case (byte)ASN1CONTEXT.SEQUENCE2:
                    ret = "SEQUENCE";
                    break;

                default:

                    ret = "Unknown";
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Writes one identifier byte's hex value, its constructed bit and its type name to the
        /// console. A tag number without a case prints no type line, and the class bits are never
        /// shown.
        /// </summary>
        public static void DumpASN1Tag(byte tag)
        {
            byte type = 0;

            Console.WriteLine("Tag Value: 0x{0:X}", tag);

            // Bit 0x20 set is reported as Encoded (constructed), and clear as Primitive.
            if ((tag & 0x20) == 0x20)
            {
                Console.WriteLine("Encoding : Encoded");
            }
            else
            {
                Console.WriteLine("Encoding : Primitive");
            }

            // The same five-bit mask the decoders use.
            type = (byte)(tag & typeMask);

            switch (type)
            {
                case (byte)ASN1TYPE.BOOLEAN:
                    Console.WriteLine("Type     : BOOLEAN");
                    break;

                case (byte)ASN1TYPE.INTEGER:
                    Console.WriteLine("Type     : INTEGER");
                    break;

                case (byte)ASN1TYPE.BIT_STRING:
                    Console.WriteLine("Type     : BIT_STRING");
                    break;

                case (byte)ASN1TYPE.OCTET_STRING:
                    Console.WriteLine("Type     : OCTET_STRING");
                    break;

                case (byte)ASN1TYPE.NULL:
                    Console.WriteLine("Type     : NULL");
                    break;

                case (byte)ASN1TYPE.OBJECT_IDENTIFIER:
                    Console.WriteLine("Type     : OBJECT_IDENTIFIER");
                    break;

                case (byte)ASN1TYPE.SEQUENCE:
                    Console.WriteLine("Type     : SEQUENCE");
                    break;

                case (byte)ASN1TYPE.SET:
                    Console.WriteLine("Type     : SET");
                    break;

                case (byte)ASN1TYPE.UTF8String:
                    Console.WriteLine("Type     : UTF8String");
                    break;

                case (byte)ASN1TYPE.BMPString:
                    Console.WriteLine("Type     : BMPString");
                    break;

                case (byte)ASN1TYPE.PrintableString:
                    Console.WriteLine("Type     : PrintableString");
                    break;

                case (byte)ASN1TYPE.T61String:
                    Console.WriteLine("Type     : T61String");
                    break;

                case (byte)ASN1TYPE.IA5String:
                    Console.WriteLine("Type     : IA5String");
                    break;

                case (byte)ASN1TYPE.UTCTime:
                    Console.WriteLine("Type     : UTCTime");
                    break;

                case (byte)ASN1CONTEXT.SEQUENCE2:
                    Console.WriteLine("Type     : SEQUENCE");
                    break;
            }
        }
    }
}
