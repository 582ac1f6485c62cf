using System;
using System.Reflection;
using System.Text;

namespace HSUtils
{
    /// <summary>
    /// General helper methods
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Returns the StringValue text of an enum member, or null when the member has none
        /// </summary>
        /// <param name="value">The enum value</param>
        /// <returns>The member's StringValue text</returns>
        public static string ToStringValue(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());

            if (field == null)
            {
                return null;
            }

            StringValueAttribute attribute = field.GetCustomAttribute<StringValueAttribute>(false);

            return attribute?.Value;
        }

        /// <summary>
        /// Dumps bytes sixteen to a line: the offset, the bytes in hex and the bytes as ASCII
        /// </summary>
        /// <param name="data">The bytes to dump</param>
        /// <param name="size">The number of bytes to dump</param>
        /// <param name="linePrefix">Text put before each line, or null</param>
        /// <returns>The dump</returns>
        public static string DumpHexWithAscii(byte[] data, int size, string linePrefix)
        {
            StringBuilder dump = new StringBuilder();

            for (int lineOffset = 0; lineOffset < size; lineOffset += 16)
            {
                StringBuilder ascii = new StringBuilder();

                if (lineOffset != 0)
                {
                    dump.Append("\n");
                }

                dump.Append(linePrefix);
                dump.AppendFormat("{0:X8}  ", lineOffset);

                for (int i = lineOffset; i < lineOffset + 16; i++)
                {
                    if (i < size)
                    {
                        dump.AppendFormat("{0:X2} ", data[i]);
                        ascii.Append((data[i] >= 0x20 && data[i] < 0x7F) ? (char)data[i] : '.');
                    }
                    else
                    {
                        dump.Append("   ");
                    }
                }

                dump.Append(" ").Append(ascii);
            }

            return dump.ToString();
        }
    } //end class Utilities
}
