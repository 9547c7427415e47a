/*
 * Decodes a version record from a binary stream and formats it for display. The record holds a
 * CRC, a version number, and two 60-byte ASCII build date and time fields. An instance built with
 * the parameterless constructor stays invalid, so ToString prints question marks.
 */
using System;
using System.IO;
using System.Text;

namespace de.fenletec.fwtools
{
    public class VersionInfo
    {
        public bool Valid { get; private set; }

        public uint Crc32;
        public uint Version;
        public string BuildDateString;
        public string BuildTimeString;

        public VersionInfo()
        {
        }

        public VersionInfo(BinaryReader reader)
        {
            // This consumes 128 bytes in order: two little-endian uints (4 + 4) and then two fixed
            // 60-byte text fields (60 + 60). Trailing NUL padding and surrounding spaces are
            // stripped from each field.
            Crc32 = reader.ReadUInt32();
            Version = reader.ReadUInt32();
            BuildDateString = new string(Encoding.ASCII.GetChars(reader.ReadBytes(60))).TrimEnd('\0').Trim();
            BuildTimeString = new string(Encoding.ASCII.GetChars(reader.ReadBytes(60))).TrimEnd('\0').Trim();
            Valid = true;
        }

        public override string ToString()
        {
            if(Valid)
            {
                // The CRC part is left out when the CRC is zero.
                return string.Format("Fimware version  : {0}{1}\n", Version, (Crc32 != 0) ? string.Format("(CRC:0x{0:X8})", Crc32) : "") +
                    "Build            : " + BuildDateString + ", " + BuildTimeString;
            }
            else
            {
                return "Fimware version  : ?\nBuild            : ?";
            }
        }
    }
}
