/*
 * Carries a CRC result together with its request number as read-only event arguments.
 */
using System;

namespace de.fenletec.RFIDTaster
{
    public class VerifyCrcEventArgs : EventArgs
    {
        public UInt16 Request { get; }
        public UInt32 Crc { get; }

        public VerifyCrcEventArgs(UInt16 request, UInt32 crc)
        {
            Request = request;
            Crc = crc;
        }

        public override string ToString()
        {
            // Request 3 with Crc 0xABCD prints as [3]=0000ABCDh.
            return $"[{Request}]={Crc:X8}h";
        }
    }
}
