using HSUtils;

namespace LanviRix
{
    /// <summary>
    /// Miscrosoft like return codes for ASN1 processing
    /// </summary>
    public enum ASN1ReturnCode : uint
    {
        /// <summary>
        /// Operation was successful
        /// </summary>
        [StringValue("Operation was successful")]
        SUCCESS = 0x00000000,

        /// <summary>
        /// One or more arguments is invalid
        /// </summary>
        [StringValue("One or more arguments is invalid")]
        INVALID_ARG = 0x00000001,

        /// <summary>
        /// Length is invalid
        /// </summary>
        [StringValue("Length is invalid")]
        INVALID_LEN = 0x00000002,

        /// <summary>
        /// Invalid ASN.1 Type
        /// </summary>
        [StringValue("Invalid ASN.1 Type")]
        INVALID_TYPE = 0x00000003,

        /// <summary>
        /// Object size does not match the object size in the length field
        /// </summary>
        [StringValue("Invalid ASN.1 object (sequence/set) size")]
        BADOBJSIZE = 0x00000004,

        /// <summary>
        /// The object is 'bad' (CMS)
        /// </summary>
        [StringValue("Invalid ASN.1  object (sequence/set) content or type")]
        BADOBJECT = 0x00000005,

        /// <summary>
        /// Invalid memory allocation or memory access
        /// </summary>
        [StringValue("Invalid memory allocation or memory access")]
        BADMEMORY = 0x00000006,

        /// <summary>
        /// Failed to convert value
        /// </summary>
        [StringValue("Failed to convert data")]
        BADCONVERT = 0x00000007,

        /// <summary>
        /// Return code from an internal processing exception or error
        /// </summary>
        [StringValue("Internal processing errror")]
        INTERNAL_ERROR = 0x00000008,

        /// <summary>
        /// Codes run from 0 to 0x0F with no gaps, so a new code goes at 0x10. Because SUCCESS is 0,
        /// a default or unset ASN1ReturnCode reads as success. Casting a uint to this enum does not
        /// check the range, so the result can hold a value with no named member.
        /// </summary>
        [StringValue("A general exception occurred during execution")]
        EXCEPTION = 0x00000009,

        /// <summary>
        /// Invalid format
        /// </summary>
        [StringValue("Invalid format encountered")]
        INVALID_FORMAT = 0x0000000A,

        /// <summary>
        /// Search key/index value not found
        /// </summary>
        [StringValue("ASN.1 Type not found")]
        NOT_FOUND = 0x0000000B,

        /// <summary>
        /// Size of TLV entry is illogical ie: too large or too small
        /// </summary>
        [StringValue("Invalid TLV size encountered")]
        INVALID_TLVSZ = 0x0000000C,

        /// <summary>
        /// The index given is larger than the containment of the requested content
        /// </summary>
        [StringValue("Index is out of range. The supplied index to the content is outside of the size of said contents containment")]
        INDEX_OUT_OF_RANGE = 0x0000000D,

        /// <summary>
        /// Maximum values/containment of value
        /// </summary>
        [StringValue("Failed to convert supplied data to required type")]
        ERR_MAXVALUES = 0x0000000E,

        /// <summary>
        /// Unknwon error/result code
        /// </summary>
        [StringValue("The supplied value is not a common return code")]
        UNSUPPORTED_RETURN_CODE = 0x0000000F,
    } //end enum ASN1ReturnCode
}
