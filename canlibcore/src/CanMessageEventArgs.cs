/*
 * Holds one received CAN frame: its timestamp, its raw ID with flag bits, and its data bytes,
 * where null data marks a remote request. The Read helpers decode values at a byte offset with
 * BitConverter and return 0 instead of throwing when too few bytes remain.
 */
using System;

namespace de.fenletec.canlibcore
{
    public class CanMessageEventArgs : EventArgs
    {
        public DateTime Timestamp { get; private set; }
        public uint Id { get; private set; }
        
        /// <summary>
        /// Remote request status comes only from null data, not from the remote-request bit in Id.
        /// </summary>
        public bool RemoteRequest => Data == null;
        public bool Extended => (Id & ICanDevice.CANID_EXTENDED) == ICanDevice.CANID_EXTENDED;
        public byte[] Data { get; private set; }

        public CanMessageEventArgs(DateTime timeStamp, uint id, byte[] data)
        {
            Timestamp = timeStamp;
            Id = id;
            Data = data;
        }
        public int ReadInt32(int startIndex)
        {
            // With Length 6 and startIndex 3, the four bytes would need index 6, so 0 is returned;
            // a returned 0 cannot be told apart from a real zero value.
            if (Data is null || Data.Length < startIndex + 4)
            {
                return 0;
            }
            // BitConverter reads in host byte order, so these values are little-endian only on
            // little-endian machines.
            return BitConverter.ToInt32(Data, startIndex);
        }
        public uint ReadUInt32(int startIndex)
        {
            if (Data is null || Data.Length < startIndex + 4)
            {
                return 0;
            }
            return BitConverter.ToUInt32(Data, startIndex);
        }
        public short ReadInt16(int startIndex)
        {
            if (Data is null || Data.Length < startIndex + 2)
            {
                return 0;
            }
            return BitConverter.ToInt16(Data, startIndex);
        }
        public ushort ReadUInt16(int startIndex)
        {
            if (Data is null || Data.Length < startIndex + 2)
            {
                return 0;
            }
            return BitConverter.ToUInt16(Data, startIndex);
        }
        public byte ReadByte(int startIndex)
        {
            if (Data is null || Data.Length <= startIndex)
            {
                return 0;
            }
            return Data[startIndex];
        }
        public int Length => Data is null ? 0 : Data.Length;
        public string DataText => Data.FormatAsCanData();
        public override string ToString()
        {
            // For a remote request the text ends in "ID#", because FormatAsCanData turns null into
            // an empty string.
            return $"{Timestamp:HH:mm:ss.fff} {Data.FormatCanMessage(Id)}";
        }
    }
}
