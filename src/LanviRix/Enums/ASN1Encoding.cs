namespace LanviRix
{
    public enum ASN1Encoding
    {
        Primitive = 0x0,

        /// <summary>
        /// 0x20 is the constructed bit of the identifier octet, so it can be OR-ed into a tag
        /// directly.
        /// </summary>
        Encoded = 0x20,
    } //end enum ASN1Encoding
}
