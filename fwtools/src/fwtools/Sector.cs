using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace de.fenletec.fwtools
{
    public class Sector
    {
        private uint startAddress;  //First address in section
        private uint endAddress;    //Last address in sectio
        private byte[] data;        //Sector data

        private uint maxAddress;    //Max address contained in data
        private uint minAddress;    //Min address contained in data

        public uint Index { get; set; }     //Index of sector

        public string Name { get; set; }    //Name of sector

        public Sector(uint start, uint size)
        {
            startAddress = start;
            // The end address is inclusive, e.g. start 0x1000 and size 0x1000 give end 0x1FFF.
            endAddress = start + size - 1;
            maxAddress = 0;
            // Min and max start inverted so the first SetValue sets both.
            minAddress = uint.MaxValue;
            data = new byte[endAddress + 1 - startAddress];
        }

        public Sector(uint start, uint size, byte defValue)
            : this(start, size)
        {
            Fill(defValue);
        }

        public Sector(uint start, IEnumerable<byte> data)
        {
            startAddress = start;
            this.data = data.ToArray();
            endAddress = (uint)(start + this.data.Length - 1);
            maxAddress = 0;
            // This constructor leaves address tracking empty, so Used stays false until SetValue
            // is called.
            minAddress = uint.MaxValue;
        }

        /*
         * Gets all H86 records in the sector
         */
        public IEnumerable<H86Record> GetH86Records()
        {
            uint c_ela = 0;
            bool first = true;
            for(int start = 0; start < data.Length;)
            {
                var addr = (uint)(startAddress + start);
                // An extended linear address record is emitted before the first data record and
                // again whenever the upper 16 address bits change.
                var ela = addr & 0xFFFF0000;
                if(!(c_ela == ela) || first)
                {
                    yield return new H86Record(ela);
                    first = false;
                    c_ela = ela;
                }
                // A record holds at most 16 bytes and never crosses a 16-byte boundary. For
                // example, a start at offset 0x0C yields 4 bytes and then aligned 16-byte chunks.
                // Because of this alignment a 64 KiB boundary can only fall at a record start,
                // where the check above catches it.
                var d = data.Skip(start).Take(16 - (int)(addr % 16)).ToArray();
                yield return new H86Record((ushort)(addr & 0xFFFF), d);
                start += d.Length;
            }
        }

        /*
         * Checks if the address is contained in the section
         */
        public bool Contains(uint uAddr)
        {
            return (uAddr >= startAddress && uAddr <= endAddress);
        }

        /*
         * Fills the section with defValue
         */
        public void Fill(byte defValue)
        {
            for(int i = 0; i < data.Length; i++)
            {
                data[i] = defValue;
            }
        }

        public static Sector[] Get_FlashSectors(uint startAddress, uint totalSize, uint blockSize, byte defaultValue = 0xFF)
        {
            // The block count rounds up: total 0x2500 with block size 0x1000 gives 3 sectors, the
            // last extending past totalSize. A block size of zero throws.
            var blocks = (totalSize + (blockSize - 1)) / blockSize;
            return Enumerable.Range(0, (int)blocks).Select(
                block => new Sector(startAddress + (uint)block * blockSize, blockSize, defaultValue)
                ).ToArray();
        }

        /*
         * Sets the byte at address, returns true if the address is outside the sector
         */
        public bool SetValue(uint adr, byte value)
        {
            if(adr < startAddress || adr > endAddress)
            {
                return true;
            }
            // Only this method updates the min/max tracking. Fill, Write and the byte-sequence
            // constructor do not.
            data[adr - startAddress] = value;

            //Track address range
            if(adr > maxAddress)
            {
                maxAddress = adr;
            }

            if(adr < minAddress)
            {
                minAddress = adr;
            }

            return false;
        }

        /*
         * Writes to the data buffer using a BinaryWriter
         */
        public void Write(int offset, Action<BinaryWriter> writeAction)
        {
            // The stream wraps the existing array, so writes land in data. It cannot grow, so
            // writing past the end throws.
            using(var ms = new MemoryStream(this.data, writable: true))
            using(var writer = new BinaryWriter(ms))
            {
                writer.BaseStream.Seek(offset, SeekOrigin.Begin);
                writeAction(writer);
            }
        }

        /*
         * Reads the buffer using a BinaryReader
         */
        public T Read<T>(int offset, Func<BinaryReader, T> readFunc)
        {
            using(var ms = new MemoryStream(this.data, writable: false))
            using(var reader = new BinaryReader(ms))
            {
                reader.BaseStream.Seek(offset, SeekOrigin.Begin);
                return readFunc(reader);
            }
        }

        public bool Used => maxAddress != 0;

        /*
         * Contained data
         */
        public byte[] Data => data;

        /*
         * Maximum contained address
         */
        public uint MaxAddr => maxAddress;

        /*
         * First address in sector
         */
        public uint StartAddr => startAddress;

        /*
         * Minimum contained address
         */
        public uint MinAddr => minAddress;

        /*
         * Size in bytes
         */
        public uint Size => endAddress - startAddress + 1;

        /*
         * Nice formatting of addresses
         */
        public override string ToString()
        {
            if(this.Size == 0x1000)
            {
                // 4 KiB sectors show only the upper five hex digits, e.g. start 0x0801F000 prints
                // as "0801FxxxH".
                return string.Format("{0:X5}xxxH", startAddress >> 12);
            }
            else
            {
                return string.Format("{0:X8}H..{1:X8}H", startAddress, endAddress);
            }
        }
    }
}
