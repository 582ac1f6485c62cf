namespace LanviRix
{
    /// <summary>
    /// ASN.1 universal tag numbers (the low five bits of the identifier byte)
    /// </summary>
    public enum ASN1TYPE
    {
        EOC = 0x00,

        BOOLEAN = 0x01,

        INTEGER = 0x02,

        BIT_STRING = 0x03,

        OCTET_STRING = 0x04,

        NULL = 0x05,

        OBJECT_IDENTIFIER = 0x06,

        UTF8String = 0x0C,

        SEQUENCE = 0x10,

        SET = 0x11,

        PrintableString = 0x13,

        T61String = 0x14,

        IA5String = 0x16,

        UTCTime = 0x17,

        BMPString = 0x1E,
    } //end enum ASN1TYPE
}
