/*
 * Exception that carries an ASN.1 return code and optional text. The Message property joins the
 * two into one string. It turns a negative code positive first, then prints it as eight hex digits
 * with either a ToStringValue description or a generic note.
 */
using HSUtils;
using System;

namespace LanviRix
{
    public class ASN1DERException : Exception
    {
        protected string _errorMessage;
        protected ASN1ReturnCode _value;
        public ASN1DERException(string message)
        {
            _errorMessage = message;
            // With only text given, the code defaults to EXCEPTION so callers reading ReturnCode
            // still get a failure value.
            _value = ASN1ReturnCode.EXCEPTION;
        }
        public ASN1DERException(ASN1ReturnCode value)
        {
            _errorMessage = string.Empty;
            _value = value;
        }
        public ASN1DERException(string message, ASN1ReturnCode value)
        {
            _errorMessage = message;
            _value = value;
        }
        public override string Message
        {
            get
            {
                string message = string.Empty;
                ASN1ReturnCode value = _value;

                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    message = _errorMessage + ". ";
                }

                if (value < 0)
                {
                    // Flips the sign so the range check and hex output see the positive form. For
                    // example, -3 becomes 3 and prints as 0x00000003.
                    value = (ASN1ReturnCode)(uint)Math.Abs((int)value);
                }

                // Codes above INDEX_OUT_OF_RANGE are not looked up and get the generic sentence
                // instead.
                if (value <= ASN1ReturnCode.INDEX_OUT_OF_RANGE)
                {
                    message += "ASN.1 Error Code: (0x" + ((int)value).ToString("X8") + ") " + value.ToStringValue() + ".";
                }
                else
                {
                    message += "ASN.1 Error Code: (0x" + ((int)value).ToString("X8") + ") Unsupported error code , no description available.";
                }

                return message;
            }
        }
        public ASN1ReturnCode ReturnCode
        {
            // Returns the stored code as given, without the sign change that Message applies.
            get
            {
                return _value;
            }
        }
    }
}
