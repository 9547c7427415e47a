/*
 * Represents one line of the hex record format: a record type, a 16-bit address and data bytes.
 * The line constructor checks length, checksum and per-type rules, and ToString writes the record
 * back as text. Parse errors go through throwError, which prefixes the line number (-1 for records
 * built in code). Extended linear address records supply the upper 16 bits that H86Data adds to
 * each following data record's Address.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace de.fenletec.fwtools
{
    public class H86Record
    {
        public RecordType RecordType { get; set; }

        public UInt16 Address { get; set; }

        public byte[] Data { get; set; }

        public int LineNumber { get; private set; }

        /// <summary>
        /// The message goes through String.Format, so braces in it must be format placeholders.
        /// </summary>
        private void throwError(string message, params object[] args)
        {
            throw new ApplicationException($"line#{LineNumber}: {String.Format(message, args)}");
        }

        public UInt32 StartLinearAddress
        {
            get
            {
                if (RecordType != RecordType.StartLinearAddress)
                {
                    throwError("Not a StartLinearAddress");
                }
                // Big-endian: data bytes 08 00 01 2D give 0x0800012D.
                return ((UInt32)Data[0] << 24) |
                       ((UInt32)Data[1] << 16) |
                       ((UInt32)Data[2] << 8) |
                       ((UInt32)Data[3] << 0);
            }
        }

        public UInt32 ExtendedLinearAddress
        {
            get
            {
                if (RecordType != RecordType.ExtendedLinearAddress)
                {
                    throwError("Not a ExtendedLinearAddress");
                }
                // The two data bytes form the upper half: 08 00 gives 0x08000000.
                return 
                    ((UInt32)Data[0] << 24) |
                    ((UInt32)Data[1] << 16);
            }

            set
            {
                // Only the upper 16 bits can be stored, so a nonzero lower half is rejected rather
                // than truncated.
                if ((value & 0xFFFF) != 0)
                {
                    throw new InvalidOperationException("Lower word of extended linear address record must be 0x0000");
                }

                RecordType = RecordType.ExtendedLinearAddress;
                Address = 0;
                
                Data = new[] {
                    (byte)(value >> 24),
                    (byte)(value >> 16)
                };
            }
        }

        public static H86Record ExtendedLinearAddressRecord(uint address)
        {
            // Unlike the setter, this drops the lower 16 bits: 0x08001234 gives data 08 00.
            return new H86Record(RecordType.ExtendedLinearAddress,0,
                new byte[2]
                {
                    (byte)((address >> 24) & 0xFF),
                    (byte)((address >> 16) & 0xFF),
                });
        }

        public static H86Record EndOfFile
        {
            get
            {
                return new H86Record(RecordType.EndOfFile, 0, new byte[0] );
            }
        }

        public H86Record(UInt16 address, IEnumerable<byte> data)
            :this(RecordType.DataRecord, address, data)
        {
        }

        public H86Record(UInt32 extendedLinearAddress)
            :this(RecordType.ExtendedLinearAddress,0,new byte[0])
        {
            // Goes through the setter, so the lower-word check applies.
            this.ExtendedLinearAddress = extendedLinearAddress;
        }

        public H86Record(RecordType t, UInt16 address,IEnumerable<byte> data)
        {
            RecordType = t;
            Address = address;
            Data = data.ToArray();
            // -1 marks a record that was not read from a line.
            LineNumber = -1;
        }

        public H86Record(string line, int line_no)
        {
            if (string.IsNullOrEmpty(line))
            {
                throw new ArgumentOutOfRangeException();
            }

            var fullLine = line.Trim();
            if (fullLine.Length == 0)
            {
                throw new ArgumentOutOfRangeException();
            }

            LineNumber = line_no;
            if (!fullLine.StartsWith(":"))
            {
                throwError("':' expected!");
            }
            // TrimStart removes every leading ':', not just one.
            fullLine = fullLine.TrimStart(':');
            // Ten hex digits is the minimum: count (2), address (4), type (2) and checksum (2).
            if (fullLine.Length < 10)
            {
                throwError("line too short!");
            }
            // byte.Parse throws FormatException on non-hex text before any throwError check runs.
            var bytelength = byte.Parse(fullLine.Substring(0,2), NumberStyles.AllowHexSpecifier);
            RecordType = (RecordType)byte.Parse(fullLine.Substring(6, 2), NumberStyles.AllowHexSpecifier);

            // A count of 0x02 needs 2 × 2 + 10 = 14 characters after the colon.
            if (fullLine.Length != (bytelength * 2) + 10)
            {
                throwError("length mismatch!");
            }

            Address = UInt16.Parse(fullLine.Substring(2, 4), NumberStyles.AllowHexSpecifier);
            Data = new byte[bytelength];
            for (int i = 0; i < bytelength; i++)
            {
                Data[i] = byte.Parse(fullLine.Substring(8 + (i * 2), 2), NumberStyles.AllowHexSpecifier);
            }
            // The checksum follows the data digits, at offset 8 + 2 × count.
            var lrc = ushort.Parse(fullLine.Substring(bytelength * 2 + 8, 2), NumberStyles.AllowHexSpecifier);

            byte calculated = (byte)bytelength;
            calculated += (byte)RecordType;
            calculated += (byte)(Address >> 8);
            calculated += (byte)(Address & 0xFF);

            // Two's complement of the byte sum. Bytes 02 00 00 04 08 00 sum to 0x0E, giving
            // checksum 0xF2.
            calculated = (byte)(((-Data.Aggregate(calculated, (s, v) => (byte)(s + v)))) & 0xFF);
            if (calculated != lrc)
            {
                throwError("LRC error!");
            }

            // DataRecord accepts any address and length. The other types listed get fixed-shape
            // checks, and any type not listed is rejected.
            switch (RecordType)
            {
                case RecordType.EndOfFile:
                    if (Address != 0x00)
                    {
                        throwError("Address must be 0000 for EndOfFile records!");
                    }
                    if (Data.Length != 0)
                    {
                        throwError("Data length must be 00 for EndOfFile records!");
                    }
                    break;

                case RecordType.StartLinearAddress:
                    if (Data.Length != 4)
                    {
                        throwError("Data length must be 04 for StartLinearAddressRecord records!");
                    }
                    break;

                case RecordType.ExtendedLinearAddress:
                    if (Address != 0x0000)
                    {
                        throwError("Address must be 0000 for ExtendedLinearAddress records!");
                    }
                    if (Data.Length != 2)
                    {
                        throwError("Data length must be 02 for ExtendedLinearAddress records!");
                    }
                    break;

                case RecordType.DataRecord:
                    break;

                default:
                    throwError("Unsupported record type 0x{0:X2}", (byte)RecordType);
                    break;
            }
        }

        public override string ToString()
        {
            var ms = new System.IO.MemoryStream();
            var bw = new BinaryWriter(ms);
            bw.Write((byte)Data.Length);
            // The address is written high byte first, as in the parsed text.
            bw.Write((byte)(Address >> 8));
            bw.Write((byte)(Address & 0xFF));
            bw.Write((byte)RecordType);
            bw.Write(Data);
            // The same checksum as in parsing, over the bytes written so far.
            int calcLrc = ((byte)(-ms.ToArray().Aggregate(0, (prev,current) => (byte)(prev + current))) & 0xFF);
            bw.Write((byte)calcLrc);
            // Every byte, including the checksum, becomes two uppercase hex digits after ':'.
            return ":" + string.Join("",ms.ToArray().Select(v => v.ToString("X2")).ToArray());
        }
    }
}
