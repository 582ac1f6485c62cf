using System;

namespace HSUtils
{
    /// <summary>
    /// Attribute holding a descriptive text for an enum member
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; }
    } //end class StringValueAttribute
}
