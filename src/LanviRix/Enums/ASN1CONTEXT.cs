namespace LanviRix
{
    /// <summary>
    /// Whole identifier bytes of constructed ASN.1 objects
    /// </summary>
    public enum ASN1CONTEXT
    {
        SEQUENCE = 0x30,

        SET = 0x31,

        SEQUENCE2 = 0xA0,
    } //end enum ASN1CONTEXT
}
