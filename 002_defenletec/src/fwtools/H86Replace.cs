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
                return new byte[0];
            }
            if(hex.Length%2 != 0)
            {
                throw new InvalidOperationException("Hex string must have an even length!");
            }
            var result = new byte[hex.Length/2];
            for(var i=0;i<result.Length;i++)
            {
                result [i] = byte.Parse(hex.Substring(i*2,2),System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            return result;
        }
        public static byte[] ParseStr(string str)
        {
            return System.Text.Encoding.ASCII.GetBytes(str
                .Replace(@"\""","\"")
                .Replace(@"\0","\x00")
                .Replace(@"\t","\t")
                .Replace(@"\r","\r")
                .Replace(@"\n","\n")
                .Replace(@"\b","\x08")
                .Replace(@"\\","\\"));
        }
    }
}
