/*
 * Represents one RFID reader node on a CAN bus and keeps a local copy of its reported state.
 * Outgoing requests are built with a BinaryWriter: each setter packs its payload into SendCommand,
 * which puts the command byte in front. SendMessage then prefixes the node id, or 0 for broadcast,
 * and hands the frame to the ICanDevice under a CanId. Nothing here subscribes to the bus, so a
 * caller must pass each received frame to HandleCanMessage; it decodes the leading ClientEvent
 * byte, updates properties and raises PropertyChanged or the typed events. The SettingsValid flag
 * links both directions, and CheckCrcAsync pairs a CRC request with its reply event.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Text;
using System.Threading;
using de.fenletec.canlibcore;
using System.Threading.Tasks;

namespace de.fenletec.RFIDTaster
{
    public class RfidTaster : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared bus used for every outgoing frame; this class only writes to it.
        /// </summary>
        private readonly ICanDevice _bus;

        /// <summary>
        /// Id carries the extended-frame flag in its top bit and the numeric id in the low 31 bits,
        /// so 0x80000005 formats as "5x" and 5 formats as "5".
        /// </summary>
        public const uint EXTENDED = 0x80000000;
        public const uint MASK = 0x7FFFFFFF;

        /// <summary>
        /// Cleared by calls that change or reset stored settings and set again when an Options
        /// reply arrives; while it is false, every status frame in application mode without
        /// flashing asks the device for its options again.
        /// </summary>
        private bool SettingsValid = false;

        public UInt32 Id { get; }
        public Boolean Extended { get => (Id & EXTENDED) == EXTENDED; }

        public String IdString
        {
            get
            {
                if (!Extended)
                    return string.Format("{0}", Id & MASK);
                else
                    return string.Format("{0}x", Id & MASK);
            }
        }

        /// <summary>
        /// Same formatting as IdString, but for any id, such as a candidate new id before SetCanId.
        /// </summary>
        public static String FormatId(uint id)
        {
            if ((id & EXTENDED) != EXTENDED)
                return string.Format("{0}", id & MASK);
            else
                return string.Format("{0}x", id & MASK);
        }

        public UInt16 BlVersion { get; private set; }
        public UInt16 FwVersion { get; private set; }
        public UInt16 HwVersion { get; private set; }
        public UInt16 ProjectId { get; private set; }
        /// <summary>
        /// Built up two bytes at a time from SID frames, so between frames it can hold a mix of old
        /// and new bytes.
        /// </summary>
        public UInt64 SID { get; private set; }
        public Boolean FwUpdateFlashing { get; private set; }
        public OperatingMode Mode { get; private set; }
        public RfidEventArgs LastRfid { get; private set; }

        /// <summary>
        /// An extended id 5 prints as "#5x".
        /// </summary>
        public override String ToString()
        {
            return '#' + IdString;
        }

        public DateTime LastMessage { get; private set; }
        public Boolean RfidTest { get; private set; }

        public event EventHandler<RfidEventArgs> RfidReceived;
        public event EventHandler<String> StdOut;
        public event EventHandler<VerifyCrcEventArgs> VerifyCrc;
        public event EventHandler<TouchType> Touch;

        /// <summary>
        /// Only stores the bus and id; no frame is sent until a method is called.
        /// </summary>
        public RfidTaster(ICanDevice bus, uint id)
        {
            Id = id;
            _bus = bus;
        }

        public Options Settings { get; private set; }
        public byte Brightness { get; private set; }
        public byte WiegandBits { get; private set; }
        public byte Volume { get; private set; }

        /// <summary>
        /// Goes straight to the SetId channel without a command byte: the frame holds the current
        /// node id, then the new 32-bit id. The Id property is not changed here.
        /// </summary>
        public void SetCanId(uint canid)
        {
            SendMessage(CanId.SetId, (w) => { w.Write(canid); });
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public String VersionString
        {
            get
            {
                return $"Firmware   : v{FwVersion,-10} Bootloader : v{BlVersion}{(FwUpdateFlashing ? "*" : "")}\r\nHardware   : v{HwVersion,-10} Mode : {Mode} \r\nProjectId  : {ProjectId,-10}\r\n";
            }
        }

        /// <summary>
        /// Three payload bytes, each packing two 4-bit fields: (onTime, repeat), (on_color,
        /// offTime) and (off_color, pitch). Because repeat fills the low nibble of the first byte,
        /// it is limited to 0..15; for example, repeat 3 gives a first byte of (onTime &lt;&lt; 4)
        /// | 3.
        /// </summary>
        public void Signal(int repeat = 1, Times onTime = Times._300_msec, Times offTime = Times._100_msec, LedColor on_color = LedColor.Blue, Pitch pitch = Pitch.C6, LedColor off_color = LedColor.Black)
        {
            if (repeat < 0 || repeat > 15)
                throw new ArgumentOutOfRangeException("repeat");

            SendCommand(Command.cmdSendSignal, (w) => {
                w.Write((byte)((int)onTime << 4 | repeat));
                w.Write((byte)((int)on_color << 4 | (int)offTime));
                w.Write((byte)((int)off_color << 4 | (int)pitch));
            });
        }

        /// <summary>
        /// Same byte layout as Signal; clearing SettingsValid makes the next qualifying status
        /// frame re-read the options.
        /// </summary>
        public void SetRfidPattern(int repeat = 15, Times onTime = Times._300_msec, Times offTime = Times._100_msec, LedColor on_color = LedColor.Red, Pitch pitch = Pitch._off, LedColor off_color = LedColor.Black)
        {
            if (repeat < 0 || repeat > 15)
                throw new ArgumentOutOfRangeException("repeat");

            SettingsValid = false;
            SendCommand(Command.cmdSetRfidPattern, (w) => {
                w.Write((byte)((int)onTime << 4 | repeat));
                w.Write((byte)((int)on_color << 4 | (int)offTime));
                w.Write((byte)((int)off_color << 4 | (int)pitch));
            });
        }

        /// <summary>
        /// Same layout as SetRfidPattern, sent as the default pattern command.
        /// </summary>
        public void SetDefaultPattern(int repeat = 15, Times onTime = Times._300_msec, Times offTime = Times._100_msec, LedColor on_color = LedColor.Red, Pitch pitch = Pitch._off, LedColor off_color = LedColor.Black)
        {
            if (repeat < 0 || repeat > 15)
                throw new ArgumentOutOfRangeException("repeat");

            SettingsValid = false;
            SendCommand(Command.cmdSetDefaultPattern, (w) => {
                w.Write((byte)((int)onTime << 4 | repeat));
                w.Write((byte)((int)on_color << 4 | (int)offTime));
                w.Write((byte)((int)off_color << 4 | (int)pitch));
            });
        }

        /// <summary>
        /// Each true flag ORs one Options bit in; with every argument false the device receives 0.
        /// </summary>
        public void SetOptions(Boolean em4100 = false, Boolean hitag2 = false, Boolean mifare = false,
                    Boolean aes = false, Boolean phone = false, Boolean rfidBeep = false)
        {
            Options newOptions = 0;
            if (em4100)
                newOptions = newOptions | Options.EM4100;
            if (hitag2)
                newOptions = newOptions | Options.Hitag2;
            if (mifare)
                newOptions = newOptions | Options.Mifare;
            if (aes)
                newOptions = newOptions | Options.AES;
            if (phone)
                newOptions = newOptions | Options.PHONE;
            if (rfidBeep)
                newOptions = newOptions | Options.RfidSignal;

            SetOptions(newOptions);
        }

        /// <summary>
        /// Settings is updated and announced as soon as the frame is sent, without waiting for the
        /// device; a later Options reply overwrites it if the device reports something different.
        /// </summary>
        public void SetOptions(Options newOptions)
        {
            SendCommand(Command.cmdSetOptions, (w) => { w.Write((UInt16)newOptions); });
            Settings = newOptions;
            OnPropertyChanged(nameof(Settings));
        }

        /// <summary>
        /// Brightness, and likewise WiegandBits and Volume in the next setters, is not changed
        /// locally; those properties change only when the device reports the value back.
        /// </summary>
        public void SetBrightness(byte newBrightness)
        {
            SendCommand(Command.cmdSetBrightness, (w) => { w.Write((newBrightness)); });
        }

        public void SetWiegandBits(byte newWiegandBits)
        {
            SendCommand(Command.cmdSetWiegandBits, (w) => { w.Write((newWiegandBits)); });
        }

        public void SetVolume(byte newVolume)
        {
            SendCommand(Command.cmdSetVolume, (w) => { w.Write((newVolume)); });
        }

        public void SetPhase(sbyte newPhase)
        {
            SendCommand(Command.cmdSetPhaseOffset, (w) => { w.Write((newPhase)); });
        }

        /// <summary>
        /// RfidTest is set before sending and is reset to false by HandleCanMessage whenever the
        /// reported mode changes.
        /// </summary>
        public void SetRfidTest(bool newValue)
        {
            RfidTest = newValue;
            SendCommand(Command.cmdSetRfidTest, (w) => { w.Write((byte)(newValue ? 1 : 0)); });
        }

        /// <summary>
        /// The payload is a zero byte followed by the baud rate byte; SaveSettings and
        /// SetCommunicationTimeout use the same leading zero byte.
        /// </summary>
        public void SetCanBaudrate(byte newBaudrate)
        {
            SendCommand(Command.cmdSetCANbaudrate, (w) => { w.Write((byte)0); w.Write(newBaudrate); });
        }

        /// <summary>
        /// A nonzero reboot value clears SettingsValid, so options are fetched again once status
        /// frames resume.
        /// </summary>
        public void SaveSettings(byte reboot = 0)
        {
            if (reboot != 0)
                SettingsValid = false;
            SendCommand(Command.cmdSaveSettingsToFlash, (w) => { w.Write((byte)0); w.Write(reboot); });
        }

        public void SetCommunicationTimeout(ushort seconds)
        {
            SettingsValid = false;
            SendCommand(Command.cmdSetCommunicationTimeout, (w) => { w.Write((byte)0); w.Write(seconds); });
        }

        /// <summary>
        /// With a null writer the frame contains only the node id and the command byte.
        /// </summary>
        public void Reboot()
        {
            SendCommand(Command.cmdReboot, null);
            SettingsValid = false;
        }

        public void SetSignalColor(char no, uint value)
        {
            // The index is added to the enum as its numeric value, so (char)2 selects the command
            // two after cmdSetColor, while the digit '2' would add 50.
            SendCommand((Command)(Command.cmdSetColor + no),
                        (w) =>
                        {
                            // Sends the low 24 bits from high to low, so 0x12AB34 goes out as
                            // 0x12, 0xAB, 0x34; the top byte of value is dropped.
                            w.Write((byte)((value >> 16) & 0xFF));
                            w.Write((byte)((value >> 8) & 0xFF));
                            w.Write((byte)((value >> 0) & 0xFF));
                        });
        }

        public void SetBeepFrequency(char no, UInt16 value)
        {
            // The index is added to the command number in the same way as in SetSignalColor; the
            // 16-bit value is written little-endian by BinaryWriter.
            SendCommand((Command)(Command.cmdSetBeepFrequency + no),
                        (w) => { w.Write(value); });
        }

        public void SetSignalTime(char no, UInt16 value)
        {
            SendCommand((Command)(Command.cmdSetDuration0 + no),
                        (w) => { w.Write(value); });
        }

        /// <summary>
        /// Byte 0 selects the event; the remaining layout depends on it. LastMessage is updated for
        /// every frame, even when its event is ignored by the default case.
        /// </summary>
        public void HandleCanMessage(CanMessageEventArgs e)
        {
            LastMessage = e.Timestamp;
            ClientEvent ev = (ClientEvent)e.ReadByte(0);
            switch (ev)
            {
                case ClientEvent.FwUpdate:
                    FwUpdateSubEvent fwue = (FwUpdateSubEvent)e.ReadByte(1);
                    switch (fwue)
                    {
                        case FwUpdateSubEvent.Status:
                            {
                                // Status layout: bytes 2-3 hold the flashing flag (any nonzero
                                // value), bytes 4-5 the operating mode and bytes 6-7 an optional
                                // project id.
                                Boolean v = ((e.ReadUInt16(2) != 0));
                                if (FwUpdateFlashing != v)
                                {
                                    FwUpdateFlashing = v;
                                    OnPropertyChanged(nameof(FwUpdateFlashing));
                                }

                                var mode = (OperatingMode)e.ReadUInt16(4);
                                if (Mode != mode)
                                {
                                    Mode = mode;
                                    RfidTest = false;
                                    OnPropertyChanged(nameof(Mode));
                                    OnPropertyChanged(nameof(RfidTest));
                                }

                                // Options are requested only in application mode while not
                                // flashing, and this repeats on each status frame until an Options
                                // reply sets SettingsValid.
                                if (!SettingsValid && Mode == OperatingMode.Application && !FwUpdateFlashing)
                                    SendCommand(Command.cmdGetOptions);

                                UInt16 projectId = 0;
                                // Frames shorter than 8 bytes carry no project id, so ProjectId is
                                // reported as 0.
                                if (e.Length >= 8)
                                    projectId = e.ReadUInt16(6);
                                if (ProjectId != projectId)
                                {
                                    ProjectId = projectId;
                                    OnPropertyChanged(nameof(ProjectId));
                                }
                            }
                            break;
                        case FwUpdateSubEvent.Crc:
                            // Byte 2-3 hold the request number and bytes 4-7 the CRC;
                            // CheckCrcAsync listens here for the reply to its request.
                            VerifyCrc?.Invoke(this, new VerifyCrcEventArgs(e.ReadUInt16(2), e.ReadUInt32(4)));
                            break;
                    }
                    break;
                case ClientEvent.Version:
                    {
                        // Version frame: bootloader, firmware and hardware versions at bytes 2, 4
                        // and 6; each property is raised only if its value changed.
                        UInt16 blVersion = e.ReadUInt16(2);
                        UInt16 fwVersion = e.ReadUInt16(4);
                        UInt16 hwVersion = e.ReadUInt16(6);

                        if (BlVersion != blVersion)
                        {
                            BlVersion = blVersion;
                            OnPropertyChanged(nameof(BlVersion));
                        }

                        if (FwVersion != fwVersion)
                        {
                            FwVersion = fwVersion;
                            OnPropertyChanged(nameof(FwVersion));
                        }

                        if (HwVersion != hwVersion)
                        {
                            HwVersion = hwVersion;
                            OnPropertyChanged(nameof(HwVersion));
                        }
                    }
                    break;
                case ClientEvent.Mifare:
                case ClientEvent.AES:
                case ClientEvent.ISO15693:
                case ClientEvent.Phone:
                case ClientEvent.Dynamic:
                case ClientEvent.EM4100:
                case ClientEvent.Hitag2:
                    // All tag formats share one path: every byte after the event byte is passed on
                    // in reverse order, together with the event type, this reader and the frame
                    // time.
                    LastRfid = new RfidEventArgs(ev, e.Data.Skip(1).Reverse(), this, e.Timestamp);
                    RfidReceived?.Invoke(this, LastRfid);
                    break;
                case ClientEvent.Options:
                    {
                        Options opt = (Options)e.ReadUInt16(2);
                        // Marked valid even when the reported options equal the cached ones, which
                        // stops the status-driven re-query.
                        SettingsValid = true;
                        if (Settings != opt)
                        {
                            Settings = opt;
                            OnPropertyChanged(nameof(Settings));
                        }
                    }
                    break;
                case ClientEvent.Brightness:
                    {
                        Byte b = e.ReadByte(1);
                        if (Brightness != b)
                        {
                            Brightness = b;
                            OnPropertyChanged(nameof(Brightness));
                        }
                    }
                    break;
                case ClientEvent.WiegandBits:
                    {
                        Byte w = e.ReadByte(1);
                        if (WiegandBits != w)
                        {
                            WiegandBits = w;
                            OnPropertyChanged(nameof(WiegandBits));
                        }
                    }
                    break;
                case ClientEvent.Volume:
                    {
                        Byte v = e.ReadByte(1);
                        if (Volume != v)
                        {
                            Volume = v;
                            OnPropertyChanged(nameof(Volume));
                        }
                    }
                    break;
                case ClientEvent.StdOut:
                    // The rest of the frame after the event byte is decoded as ASCII text.
                    StdOut?.Invoke(this, StdoutDecoder.GetString(e.Data, 1, e.Data.Length-1));
                    break;
                case ClientEvent.Touch:
                    Touch?.Invoke(this, (TouchType)e.ReadByte(1));
                    break;
                case ClientEvent.SID:
                    {
                        // Byte 1 is a pair index, so offset is a byte position: index 3 gives
                        // offset 6, and bytes 2 and 3 replace bits 48-55 and 56-63 after those
                        // bits are cleared. PropertyChanged fires only for offset 6, the last
                        // pair, which is requested by QueryOptions.
                        int offset = e.ReadByte(1) * 2;
                        var a = (UInt64)(e.ReadByte(2));
                        var b = (UInt64)(e.ReadByte(3));
                        SID &= ~(0xFFUL << offset * 8);
                        SID &= ~(0xFFUL << ((offset + 1) * 8));
                        SID |= a << ((offset + 0) * 8);
                        SID |= b << ((offset + 1) * 8);
                        if (offset == 6)
                            OnPropertyChanged(nameof(SID));
                    }
                    break;
                default:
                    break;
            }
        }

        private void SendVerifyCrc(UInt16 request)
        {
            // The payload is a zero byte followed by the 16-bit request number, which the CRC
            // reply echoes back.
            SendCommand(Command.cmdVerifyCrc, (w) => { w.Write((byte)0); w.Write(request); });
        }

        public void SendAesKey(byte offs, byte a, byte b)
        {
            SendCommand(Command.cmdSetDesfireAESKey, (w) => { w.Write(offs); w.Write(a); w.Write(b); });
        }

        public void SendAesApp(UInt32 appNo)
        {
            // The application number is sent as its low three bytes, least significant first, so
            // 0x00123456 goes out as 0x56, 0x34, 0x12.
            SendCommand(Command.cmdSetDesfireApplication, (w) => { w.Write((byte)(appNo & 0xFF)); w.Write((byte)(appNo >> 8 & 0xFF)); w.Write((byte)(appNo >> 16 & 0xFF)); });
        }

        public void SendPhoneMk(byte offs, byte a, byte b)
        {
            SendCommand(Command.cmdSetPhoneMk, (w) => { w.Write(offs); w.Write(a); w.Write(b); });
        }

        public void SendSid(byte offs, byte a, byte b)
        {
            SendCommand(Command.cmdSetSID, (w) => { w.Write(offs); w.Write(a); w.Write(b); });
        }

        public void SetLogLevel(LogLevels value)
        {
            SendCommand(Command.cmdSetLogLevel, (w) => { w.Write((byte)value); });
        }

        /// <summary>
        /// Sends five read requests in a row; the answers arrive later through HandleCanMessage and
        /// update the matching properties.
        /// </summary>
        public void QueryOptions()
        {
            SendCommand(Command.cmdGetOptions, null);
            SendCommand(Command.cmdGetBrightness, null);
            SendCommand(Command.cmdGetWiegandBits, null);
            SendCommand(Command.cmdGetVolume, null);
            SendCommand(Command.cmdGetSID, null);
        }

        /// <summary>
        /// Command frame layout: node id (4 bytes), command byte, then the optional payload written
        /// by the callback.
        /// </summary>
        public void SendCommand(Command command, Action<System.IO.BinaryWriter> write = null, bool broadCast = false)
        {
            SendMessage(CanId.Command, (w) => { w.Write((byte)command); write?.Invoke(w); }, broadCast);
        }

        /// <summary>
        /// Firmware update frames use their own CAN ids and carry no command byte.
        /// </summary>
        public void SendEraseSector(uint address, bool broadCast = false)
        {
            SendMessage(CanId.FwuEraseSector, (w) => { w.Write(address); }, broadCast);
        }

        public void SendWriteFlash(UInt16 offset, byte value0, byte value1, bool broadCast = false)
        {
            SendMessage(CanId.FwuWriteFlash, (w) => { w.Write(offset); w.Write(value0); w.Write(value1); }, broadCast);
        }

        private void SendMessage(CanId canId, Action<System.IO.BinaryWriter> write, bool broadCast = false)
        {
            // Every frame starts with the target id as a 32-bit value; broadcast writes 0 in its
            // place. The write callback must not be null here.
            _bus.WriteMessage((uint)canId, (w) => { w.Write(broadCast ? 0U : Id); write.Invoke(w); });
        }

        /// <summary>
        /// The StdoutDecoder is used to decode ASCIZ strings beeing send by the device
        /// </summary>
        private static readonly Encoding StdoutDecoder = Encoding.ASCII;

        public async Task<UInt32> CheckCrcAsync(UInt16 requestNumber, CancellationToken cancellationToken)
        {
            /// First we need a task which can be returned to the caller.
            var done = new TaskCompletionSource<UInt32>();
            // Cancelling the token cancels the returned task; TrySetCanceled and TrySetResult let
            // whichever comes first win without throwing.
            using (var registration = cancellationToken.Register(() => done.TrySetCanceled()))
            {
                // Replies for other request numbers are ignored, so several CRC checks can run at
                // once if they use distinct numbers.
                EventHandler<VerifyCrcEventArgs> updateDoneOnRequestNumber = (sender, e) =>
                {
                    if (e.Request == requestNumber)
                        done.TrySetResult(e.Crc);
                };

                // The handler is attached before the request is sent so a fast reply cannot be
                // missed; without a reply, only cancellation ends the wait.
                VerifyCrc += updateDoneOnRequestNumber;
                SendVerifyCrc(requestNumber);
                try
                {
                    // this effectively waits till one of the tasks completes
                    return await done.Task.ConfigureAwait(false);
                }
                finally
                {
                    // Detaching in finally removes the handler whether the wait ends by result,
                    // cancellation or exception.
                    VerifyCrc -= updateDoneOnRequestNumber;
                }
            }
        }
    }
}
