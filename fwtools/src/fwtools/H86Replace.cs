/*
 * Turns text arguments into bytes. ParseHex reads pairs of hex digits; ParseStr resolves backslash
 * escapes and encodes the result as ASCII.
 */
using System;
using System.Text;

namespace de.fenletec.fwtools
{
    class H86Replace
    {
        public static byte[] ParseHex(string hex)
        {
            if(string.IsNullOrEmpty(hex))
            {
                // Null or empty input gives an empty array.
                return new byte[0];
            }
            if(hex.Length%2 != 0)
            {
                throw new InvalidOperationException("Hex string must have an even length!");
            }
            var result = new byte[hex.Length/2];
            for(var i=0;i<result.Length;i++)
            {
                // "0A1F" gives 0x0A, 0x1F. A non-hex pair throws FormatException.
                result [i] = byte.Parse(hex.Substring(i*2,2),System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            return result;
        }
        /// <summary>
        /// Only \" \0 \t \r \n \b and \\ are recognized; any other backslash stays literal.
        /// Non-ASCII characters become '?' through the ASCII encoding.
        /// </summary>
        public static byte[] ParseStr(string str)
        {
            // Each escape is replaced on its own, so that an escaped backslash ends before the next letter.
            return System.Text.Encoding.ASCII.GetBytes(System.Text.RegularExpressions.Regex.Replace(str, @"\\[""0trnb\\]", m => m.Value
                .Replace(@"\""","\"")
                .Replace(@"\0","\x00")
                .Replace(@"\t","\t")
                .Replace(@"\r","\r")
                .Replace(@"\n","\n")
                .Replace(@"\b","\x08")
                .Replace(@"\\","\\")));
        }
    }
}
