using System;
using System.Collections.Generic;
using System.Linq;

namespace de.fenletec.RFIDTaster
{
    public class RfidEventArgs : EventArgs
    {
        public RfidEventArgs(ClientEvent type, IEnumerable<byte> id, RfidTaster origin, DateTime timeStamp)
        {
            Id = id.ToArray();
            Type = type;
            Timestamp = timeStamp;
            Origin = origin;
        }
        public ClientEvent Type { get; }


        public RfidTaster Origin { get; }


        public byte[] Id { get; }
        public ulong ToNumber()
        {
            ulong num = 0;
            for (int i = Math.Min(Id.Length, 8) - 1; i >= 0; i--)
            {
                // Big-endian: the first byte becomes the most significant. Example Id {0x01,0x02}
                // gives 0x0102 = 258. Bytes before the last eight would shift past 64 bits and are
                // left out.
                num |= ((ulong)Id[(Id.Length - 1) - i]) << (i*8);
            }
            return num;
        }

        /// <summary>
        /// Bytes as two-digit hex joined by colons, e.g. "01:0A".
        /// </summary>
        public string IdText { get { return string.Join(":", Id.Select(x => x.ToString("X2"))); } }
        public DateTime Timestamp { get; }

        public override string ToString()
        {
            return string.Format("{0} {1}: {2} ({3}) from {4}", Timestamp.ToString("HH:mm:ss"), Type, IdText, ToNumber(), Origin);
        }
    }
}
