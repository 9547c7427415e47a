/*
 * Wraps a 32-bit unsigned value so that XML serialization writes it as eight hex digits with a 0x
 * prefix. When read back, the value may be decimal, 0x-prefixed hex or h-suffixed hex. Implicit
 * conversions to and from int and uint let it be used wherever a plain number is expected.
 */
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace de.fenletec.fwtools
{
    /// <summary>
    /// int wrapper for XML serialization in hex or decimal in any notation
    /// Serialized: 0xhhhhhhhh
    /// </summary>
    public struct HUInt32 : IXmlSerializable, IEquatable<HUInt32>, IFormattable
    {
        private uint _value;

        public HUInt32(uint v)
        {
            _value = v;
        }

        public bool Equals(HUInt32 other)
        {
            return (other._value == _value);
        }

        public override int GetHashCode()
        {
            return (int)_value;
        }

        #region IXmlSerializable Members

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            // Example: "0x1F" and "1Fh" both parse as hex to 31, and "31" parses as decimal.
            // Surrounding whitespace is trimmed first, and "0x1Fh" has both markers removed. A
            // negative decimal such as "-1" makes uint.Parse throw OverflowException.
            var value = reader.ReadElementContentAsString().Trim();
            var ns = NumberStyles.Integer;

            if(value.StartsWith("0x"))
            {
                value = value.Substring(2);
                ns = NumberStyles.HexNumber;
            }

            if(value.EndsWith("h"))
            {
                value = value.Substring(0, value.Length - 1);
                ns = NumberStyles.HexNumber;
            }

            _value = uint.Parse(value, ns);
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            // Always eight upper-case digits, so 255 is written as 0x000000FF, which ReadXml
            // accepts back.
            writer.WriteValue(String.Format("0x{0:X8}", _value));
        }
        #endregion

        /// <summary>
        /// In the default unchecked context this reinterprets the bits, so -1 becomes 0xFFFFFFFF
        /// and the int conversion maps it back to -1.
        /// </summary>
        public static implicit operator HUInt32(int value)
        {
            return new HUInt32((uint)value);
        }

        public static implicit operator HUInt32(uint value)
        {
            return new HUInt32(value);
        }

        public static implicit operator int(HUInt32 v)
        {
            return (int)v._value;
        }

        public static implicit operator uint(HUInt32 v)
        {
            return v._value;
        }

        /// <summary>
        /// Plain ToString gives decimal, unlike the hex XML form.
        /// </summary>
        public override string ToString()
        {
            return _value.ToString();
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return _value.ToString(format, formatProvider);
        }
    }
}
