/*
 * Table-driven CRC-32 that works both as a HashAlgorithm and step by step: callers can feed bytes
 * or 16-bit words into Value through Update and call Invert themselves at the start and the end.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace de.fenletec.fwtools
{
    /// <summary>
    /// Standard CRC-32 (reflected, polynomial 0xEDB88320). Update runs one table step without
    /// inversion; the hash inverts before and after and is written little-endian.
    /// </summary>
    public class Crc32 : HashAlgorithm
    {
        /// <summary>
        /// Each entry is the register after eight shift-and-xor steps applied to one byte value, so
        /// Update handles a whole byte with one lookup.
        /// </summary>
        private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++)
            {
                c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return c;
        }).ToArray();

        public uint Value { get; set; }

        public Crc32()
        {
            HashSizeValue = 32;
            Initialize();
        }

        public void Invert()
        {
            Value = ~Value;
        }

        public void Update(byte value)
        {
            // The byte is xored into the low 8 bits, the result is looked up, and the rest of the
            // register is shifted down by one byte.
            Value = Table[(Value ^ value) & 0xFF] ^ (Value >> 8);
        }

        /// <summary>
        /// The low byte goes first, as in little-endian data.
        /// </summary>
        public void Update(ushort value)
        {
            Update((byte)(value & 0xFF));
            Update((byte)(value >> 8));
        }

        /// <summary>
        /// Starts at 0xFFFFFFFF. HashAlgorithm calls Initialize again after each finished hash, so
        /// one instance can hash repeatedly.
        /// </summary>
        public override void Initialize()
        {
            Value = 0;
            Invert();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            for (int i = ibStart; i < ibStart + cbSize; i++)
            {
                Update(array[i]);
            }
        }

        protected override byte[] HashFinal()
        {
            Invert();
            return BitConverter.GetBytes(Value);
        }
    }
}
