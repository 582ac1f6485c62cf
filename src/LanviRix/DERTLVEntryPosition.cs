/*
 * Records one DER TLV entry's type, start offset, length and byte array.
 */
namespace LanviRix
{
    public struct DERTLVEntryPosition
    {
        public int type;
        public int startOffset;
        public int length;
        public byte[] pos;
        /// <summary>
        /// Resets all fields to zero and drops the array reference.
        /// </summary>
        public void clear()
        {
            type = 0;
            startOffset = 0;
            length = 0;
            pos = null;
        }
    } //end struct DERTLVEntryPosition
}
