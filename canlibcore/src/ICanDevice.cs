/*
 * Defines a CAN device with Start and Stop, options reached through GetOption, SetOption or the
 * indexer, frame sending, and events for received messages and errors. The default members Device,
 * the indexer, RemoteRequest and WriteMessage all route through GetOption, SetOption or
 * SendMessage.
 */
using System;
using System.IO;

namespace de.fenletec.canlibcore
{
    public interface ICanDevice : IDisposable
    {
        /// <summary>
        /// The flags use the top three bits of the 32-bit ID; CANID_MASK_X equals 0x1FFFFFFF, the
        /// 29-bit extended range, and CANID_MASK_STD covers the 11-bit standard range.
        /// </summary>
        const uint CANID_EXTENDED       = 0x80000000;
        const uint CANID_REMOTEREQUEST  = 0x40000000;
        const uint CANID_ERROR_FRAME    = 0x20000000;
        const uint CANID_MASK_X         = CANID_ERROR_FRAME - 1;
        const uint CANID_MASK_STD       = 0x7FF;

        string Device => (string)this.GetOption(CanDeviceOption.Device);

        void Start();
        void Stop();
        object this[CanDeviceOption option]
        {
            get { return GetOption(option); }
            set { SetOption(option, value); }
        }
        void SetOption(CanDeviceOption canOption, object value);
        object GetOption(CanDeviceOption option);
        void SendMessage(uint id, params byte[] data);
        /// <summary>
        /// A remote request is sent as a message with null data, the same way received frames mark
        /// remote requests.
        /// </summary>
        void RemoteRequest(uint id) { SendMessage(id, null); }
        void WriteMessage(uint id, Action<BinaryWriter> writer)
        {
            if (writer is null)
            {
                throw new ArgumentNullException(nameof(writer));
            }
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // The callback fills the memory stream first, and its bytes go out as a single
                // message after the callback returns.
                writer(bw);
                SendMessage(id, ms.ToArray());
            }
        }
        event EventHandler<CanMessageEventArgs> MessageReceived;
        event EventHandler<CanErrorEventArgs> Error;
    }
}
