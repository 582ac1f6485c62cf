/*
 * Lists the four ASN.1 tag classes, numbered zero through three.
 */
namespace LanviRix
{
    public enum ASN1Class
    {
        Universal = 0,

        Application = 1,

        ContextSpecific = 2,

        Private = 3,
    } //end enum ASN1Class
}
