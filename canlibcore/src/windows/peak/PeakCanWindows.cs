/*
 * Wraps one PCAN-Basic channel as an ICanDevice. Start launches a background thread that
 * initializes the channel, waits on a driver receive event and turns each frame it reads into a
 * MessageReceived event. After a failure the thread retries every five seconds until Stop clears
 * the running flag. SendMessage picks a standard or extended frame from a flag bit in the id,
 * checks it, can echo it as a received message, and then writes it. Driver status codes become
 * CanError values, and events are raised either directly or through a SynchronizationContext set
 * with SetOption.
 */
using Peak.Can.Basic;
using System;
using System.Collections.Generic;
using System.Threading;
using TPCANHandle = System.UInt16;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using System.Globalization;


namespace de.fenletec.canlibcore.windows.peak
{
    class PeakCanWindows : ICanDevice, IDisposable
    {
        /// <summary>
        /// Loop condition for the receiver thread; Start sets it and Stop clears it, and the thread
        /// checks it at least every 50 ms.
        /// </summary>
        private bool running = false;
        /// <summary>
        /// When null, events run synchronously on the raising thread: the receiver thread for
        /// received frames, or the sender's thread for echoes and write errors.
        /// </summary>
        private SynchronizationContext _sync = null;
        /// <summary>
        /// When set, received frames are stamped with the PC clock at read time instead of the
        /// driver's hardware time stamp.
        /// </summary>
        private bool _usePcTimeStamp;
        private Thread receiveThread;
        /// <summary>
        /// Tick offset that maps the driver's microsecond clock onto DateTime; zero means it is not
        /// yet fixed, and it keeps its value across Stop and Start.
        /// </summary>
        private long itsTickOffset;
        private TPCANHandle _adapter = PCANBasic.PCAN_USBBUS1;  // Adapter to use
        private TPCANBaudrate _baudrate = TPCANBaudrate.PCAN_BAUD_83K;
        private bool _echo = true;
        private bool _busOffAutoReset = true;
        /// <summary>
        /// Passed to the receiver thread when Start runs; when true, the channel is uninitialized
        /// before each Initialize attempt.
        /// </summary>
        private bool _forced = false;

        public PeakCanWindows(string device = null)
        {
            // Null or blank selects the first USB channel; any other text goes through ParseDevice
            // and can throw there.
            _adapter = string.IsNullOrWhiteSpace(device) ? PCANBasic.PCAN_USBBUS1 : ParseDevice(device);
        }

        /// <summary>
        /// Accepts the usb aliases in any letter case; "usb" and "usb1" give the same handle, and
        /// anything else must be a hexadecimal handle, e.g. "0a01" gives 0x0A01, or the parse
        /// throws.
        /// </summary>
        private static TPCANHandle ParseDevice(string device)
        {
            switch (device.ToLower())
            {
                case "usb":  // pcan-usb generic
                    return PCANBasic.PCAN_USBBUS1;
                case "usb1": // pcan-usb1
                    return PCANBasic.PCAN_USBBUS1;
                case "usb2": // pcan-usb2
                    return PCANBasic.PCAN_USBBUS2;
                case "usb3": // pcan-usb3
                    return PCANBasic.PCAN_USBBUS3;
                case "usb4": // pcan-usb4
                    return PCANBasic.PCAN_USBBUS4;
                default:    // throw exception if not valid
                    return TPCANHandle.Parse(device, NumberStyles.HexNumber);
            }
        }

        /// <summary>
        /// Inverse of ParseDevice, so GetOption(Device) can be fed back to SetOption; handles
        /// without an alias become four lower-case hex digits, e.g. 0x0A01 gives "0a01".
        /// </summary>
        private static string DeviceToString(TPCANHandle device)
        {
            switch (device)
            {
                case PCANBasic.PCAN_USBBUS1:  // pcan-usb generic
                    return "usb";
                case PCANBasic.PCAN_USBBUS2:
                    return "usb2"; 
                case PCANBasic.PCAN_USBBUS3:
                    return "usb3";
                case PCANBasic.PCAN_USBBUS4: // pcan-usb4
                    return "usb4";
                default:
                    return device.ToString("x4");
            }
        }
        /// <summary>
        /// Accepts both the rounded and the exact rate for the odd baud rates, e.g. 83000 and 83333
        /// both give the 83K setting; any other value throws NotSupportedException.
        /// </summary>
        private static TPCANBaudrate ToPeakBaudrate(int value)
        {
            switch(value)
            {
                case 1000000:
                    return Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_1M;
                case 800000:
                    return Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_800K;
                case 500000:
                    return Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_500K;
                case 250000:
                    return Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_250K;
                case 125000:
                    return Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_125K;
                case 100000:
                    return Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_100K;
                case 95000:
                case 95238:
                    return Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_95K;
                case 83000:
                case 83333:
                    return Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_83K;
                case 50000:
                    return Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_50K;
                case 47000:
                case 47619:
                    return Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_47K;
                case 33000:
                case 33333:
                    return Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_33K;
                case 20000:
                    return Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_20K;
                case 10000:
                    return Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_10K;
                case 5000:
                    return Peak.Can.Basic.TPCANBaudrate.PCAN_BAUD_5K;
                default:
                    throw new NotSupportedException($"Can Baudrate {value}bps is not supported by this adapter!");
            }
        }

        /// <summary>
        /// Returns the exact rate, so after SetOption(Baudrate, 83000) GetOption(Baudrate) reports
        /// 83333.
        /// </summary>
        private static int ToBps(TPCANBaudrate value)
        {
            switch (value)
            {
                case TPCANBaudrate.PCAN_BAUD_1M:
                    return 1000000;
                case TPCANBaudrate.PCAN_BAUD_800K:
                    return 800000;
                case TPCANBaudrate.PCAN_BAUD_500K:
                    return 500000;
                case TPCANBaudrate.PCAN_BAUD_250K:
                    return 250000;
                case TPCANBaudrate.PCAN_BAUD_125K:
                    return 125000;
                case TPCANBaudrate.PCAN_BAUD_100K:
                    return 100000;
                case TPCANBaudrate.PCAN_BAUD_95K:
                    return 95238;
                case TPCANBaudrate.PCAN_BAUD_83K:
                    return 83333;
                case TPCANBaudrate.PCAN_BAUD_50K:
                    return 50000;
                case TPCANBaudrate.PCAN_BAUD_47K:
                    return 47619;
                case TPCANBaudrate.PCAN_BAUD_33K:
                    return 33333;
                case TPCANBaudrate.PCAN_BAUD_20K:
                    return 20000;
                case TPCANBaudrate.PCAN_BAUD_10K:
                    return 10000;
                case TPCANBaudrate.PCAN_BAUD_5K:
                    return 5000;
                default:
                    throw new NotSupportedException($"Can Baudrate {value} is not supported by this adapter!");
            }
        }

        public event EventHandler<CanMessageEventArgs> MessageReceived;
        public event EventHandler<CanErrorEventArgs> Error;

        /// <summary>
        /// With a context, Post queues the handler and returns at once; the handler list is read
        /// when the post runs, not when it is queued.
        /// </summary>
        protected void OnMessageReceived(CanMessageEventArgs e)
        {
            if (_sync == null)
            {
                MessageReceived?.Invoke(this, e);
                return;
            }
            _sync.Post((state) => MessageReceived?.Invoke(this, (CanMessageEventArgs)state), e);
        }

        /// <summary>
        /// Reports a failed status through the Error event instead of throwing, and hands the
        /// status back so callers can still look at it.
        /// </summary>
        protected TPCANStatus HandleStatus(TPCANStatus stsResult)
        {
            if (stsResult != TPCANStatus.PCAN_ERROR_OK)
            {
                (CanError err, string txt) = Translate(stsResult);
                OnError(new CanErrorEventArgs(err, txt, null));
            }
            return stsResult;
        }

        protected void OnError(CanErrorEventArgs e)
        {
            if (_sync == null)
            {
                Error?.Invoke(this, e);
                return;
            }
            _sync.Post((state) => Error?.Invoke(this, (CanErrorEventArgs)state), e);
        }

        /// <summary>
        /// The echo is raised before the write and whether or not the write succeeds, stamped with
        /// UTC time at the moment of sending.
        /// </summary>
        private void SendMessage(TPCANMsg msg)
        {
            if(_echo)
            {
                translatePcanMessage(msg, DateTime.UtcNow);
            }
            // A write failure reaches the caller only as an Error event; nothing is thrown here.
            HandleStatus(PCANBasic.Write(_adapter, ref msg));
        }

        /// <summary>
        /// OK, bus-heavy and bus-off map to their own CanError values without text; every other
        /// status becomes DriverError with the driver's error text.
        /// </summary>
        private static (CanError, string?) Translate(TPCANStatus status)
        {
            switch (status)
            {
                case TPCANStatus.PCAN_ERROR_OK: return (CanError.Ok, null);
                case TPCANStatus.PCAN_ERROR_BUSHEAVY: return (CanError.BusHeavy, null);
                case TPCANStatus.PCAN_ERROR_BUSOFF: return (CanError.BusOff, null);
                default: return (CanError.DriverError, FormatError(status));
            }
        }

        private void SendStdMessage(uint id, params byte[] data)
        {
            // Null data selects a remote frame, sent with length 0 and a zeroed 8-byte buffer.
            if (data == null)
            {
                // Remote Frame
                SendMessage(new TPCANMsg()
                {
                    MSGTYPE = Peak.Can.Basic.TPCANMessageType.PCAN_MESSAGE_RTR,
                    ID = id,
                    DATA = new byte[8],
                    LEN = 0
                });
                return;
            }
            // A classic CAN frame carries at most 8 data bytes.
            if (data.Length > 8)
            {
                throw new System.InvalidOperationException("PCan.SendMessage: Data length > 8 bytes is too long!");
            }
            // Standard ids have 11 bits, so 0x7FF is the highest; 0x800 throws.
            if (id >= 0x800)
            {
                throw new System.InvalidOperationException("PCan.SendMessage: Standard Id is out of range!");
            }
            // DATA is always allocated as 8 bytes and only the first LEN bytes are filled; the
            // rest stay zero.
            TPCANMsg msg = new TPCANMsg()
            {
                MSGTYPE = Peak.Can.Basic.TPCANMessageType.PCAN_MESSAGE_STANDARD,
                ID = id,
                DATA = new byte[8],
                LEN = (byte)data.Length,
            };
            System.Array.Copy(data, msg.DATA, data.Length);
            SendMessage(msg);
        }

        private void SendExtMessage(uint id, params byte[] data)
        {
            // Null data gives an extended remote frame; both type flags are combined so the
            // receive path can separate them again.
            if (data == null)
            {
                // Remote Frame
                SendMessage(new TPCANMsg()
                {
                    MSGTYPE = Peak.Can.Basic.TPCANMessageType.PCAN_MESSAGE_RTR | Peak.Can.Basic.TPCANMessageType.PCAN_MESSAGE_EXTENDED,
                    ID = id,
                    DATA = new byte[8],
                    LEN = 0
                });
                return;
            }
            if (data.Length > 8)
            {
                throw new System.InvalidOperationException("PCan.SendExtMessage: Data length > 8 bytes is too long!");
            }
            // Extended ids have 29 bits, so 0x1FFFFFFF is the highest accepted value.
            if (id >= 0x20000000)
            {
                throw new System.InvalidOperationException("PCan.SendExtMessage: Id is out of range!");
            }
            TPCANMsg msg = new TPCANMsg()
            {
                MSGTYPE = Peak.Can.Basic.TPCANMessageType.PCAN_MESSAGE_EXTENDED,
                ID = id,
                DATA = new byte[8],
                LEN = (byte)data.Length
            };
            System.Array.Copy(data, msg.DATA, data.Length);
            SendMessage(msg);
        }

        /// <summary>
        /// The extended flag bit in the id selects the frame format; the 0x7fffffff mask clears bit
        /// 31 before the range checks.
        /// </summary>
        public void SendMessage(uint id, params byte[] data)
        {
            if ((id & ICanDevice.CANID_EXTENDED) == ICanDevice.CANID_EXTENDED)
                SendExtMessage(id & 0x7fffffff, data);
            else
                SendStdMessage(id & 0x7fffffff, data);
        }

        private void translatePcanMessage(TPCANMsg msg, DateTime timeStamp)
        {
            // Received extended ids get the CANID_EXTENDED flag added back, so subscribers see the
            // same id encoding that SendMessage accepts.
            uint id = ((msg.MSGTYPE & TPCANMessageType.PCAN_MESSAGE_EXTENDED) == TPCANMessageType.PCAN_MESSAGE_EXTENDED) ? (msg.ID | ICanDevice.CANID_EXTENDED) : msg.ID;

            // Masking out the extended bit lets standard and extended data frames share the first
            // case and both remote-frame kinds share the second; any other message type is dropped
            // without an event.
            switch (msg.MSGTYPE & ~TPCANMessageType.PCAN_MESSAGE_EXTENDED)
            {
                case TPCANMessageType.PCAN_MESSAGE_STANDARD: // Standard Data Frame
                    // GetLengthFromDLC is called with isSTD true, so a LEN above 8 still yields
                    // only 8 bytes.
                    OnMessageReceived(new CanMessageEventArgs(timeStamp, id, msg.DATA.Take(GetLengthFromDLC(msg.LEN, true)).ToArray()));
                    break;
                case TPCANMessageType.PCAN_MESSAGE_RTR:  // Remote Frame
                    OnMessageReceived(new CanMessageEventArgs(timeStamp, id, null));
                    break;
            }
        }

        /// <summary>
        /// Throws a CanException whose text names the step, e.g. "[Initialize]: " followed by the
        /// driver text; the receiver thread catches it and retries.
        /// </summary>
        private void ThrowIfNotOkay(TPCANStatus error, string action)
        {
            if (error != TPCANStatus.PCAN_ERROR_OK)
            {
                (CanError err, string txt) = Translate(error);
                throw new CanException(err, $"[{action}]: {txt}", null);
            }
        }

        /// <summary>
        /// Outer loop: one initialize-and-receive attempt per pass, then a pause of up to five
        /// seconds that ends early when running turns false.
        /// </summary>
        private void receiverThread(object state)
        {
            bool forced = false;

            while (running)
            {
                try
                {
                    // The state is the _forced value passed by Start.
                    if ((state is bool) && ((forced = (bool)state)))
                    {
                        // Bring the PCAN-Basic channel
                        // to its initial state
                        //
                        PCANBasic.Uninitialize(_adapter);
                    }

                    // Uses the adapter and baud rate current at this moment, so options changed
                    // while stopped apply on the next Start.
                    ThrowIfNotOkay(PCANBasic.Initialize(_adapter, _baudrate), "Initialize");
                    // throwError is true, so a failure here also aborts the attempt and leads to a
                    // retry.
                    SetUIntParameter(TPCANParameter.PCAN_BUSOFF_AUTORESET, _busOffAutoReset ? (uint)PCANBasic.PCAN_PARAMETER_ON : (uint)PCANBasic.PCAN_PARAMETER_OFF, true);
                    using (var evt = new AutoResetEvent(false))
                    {
                        // The driver expects the native wait handle as a 32-bit value; the event
                        // is signalled when frames are queued.
                        uint evtptr = Convert.ToUInt32(evt.SafeWaitHandle.DangerousGetHandle().ToInt32());
                        TPCANStatus stsResult = PCANBasic.SetValue(_adapter, TPCANParameter.PCAN_RECEIVE_EVENT, ref evtptr,
                            (uint)Marshal.SizeOf<uint>());
                        // Failing to register the event is only reported; the loop still runs and
                        // wakes up through its 50 ms timeout.
                        if (stsResult != TPCANStatus.PCAN_ERROR_OK)
                        {
                            (CanError err, string txt) = Translate(stsResult);
                            OnError(new CanErrorEventArgs(err, txt, null));
                        }
                        while (running)
                        {
                            // Cycle waiting for 50 mS for an event
                            //
                            if (evt.WaitOne(50))
                            {
                                TPCANMsg msg;
                                TPCANTimestamp itsTimeStamp;

                                // An auto-reset event may signal once for several queued frames,
                                // so the queue is drained until it reports empty or a read fails.
                                while ((stsResult = PCANBasic.Read(_adapter, out msg, out itsTimeStamp)) == TPCANStatus.PCAN_ERROR_OK)
                                {
                                    // We got a message, read all of the available messages
                                    // before exiting
                                    //
                                    translatePcanMessage(msg, ItsTimeStampToDateTime(itsTimeStamp));
                                }
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from setup or from a subscriber's handler both end up here and
                    // cause a retry.
                    OnError(new CanErrorEventArgs(CanError.Exception, null, ex));
                    // Released so that the retry's Initialize finds the channel free.
                    PCANBasic.Uninitialize(_adapter);
                }

                // Wait five seconds
                DateTime timeout = DateTime.Now.AddSeconds(5);
                // Waiting in 10 ms steps lets Stop end the pause quickly instead of after the full
                // five seconds.
                while (running && DateTime.Now < timeout)
                {
                    Thread.Sleep(10);
                }
            }
            // Cleanup
            PCANBasic.Uninitialize(_adapter);
        }

        /// <summary>
        /// Calling it again while running does nothing; the thread is a background thread, so it
        /// does not keep the process alive.
        /// </summary>
        public void Start()
        {
            if (running)
                return;
            running = true;
            receiveThread = new Thread(receiverThread);
            receiveThread.IsBackground = true;
            // The name holds the adapter handle in hex, e.g. for debugging.
            receiveThread.Name = $"PCanReceviver{_adapter:X2}";
            receiveThread.Priority = ThreadPriority.AboveNormal;
            // The _forced value is handed over at this point; changing it later affects only the
            // next Start.
            receiveThread.Start(_forced);
        }

        /// <summary>
        /// Calling it while stopped does nothing.
        /// </summary>
        public void Stop()
        {
            if (!running)
                return;
            running = false;
            // The thread sees running turn false within one 50 ms wait and uninitializes the
            // channel again on exit; it is joined, so that a following Start never runs beside it.
            if (receiveThread != Thread.CurrentThread)
                receiveThread.Join();
            receiveThread = null;
            PCANBasic.Uninitialize(_adapter);
        }

        /// <summary>
        /// With throwError false a failed read is ignored and the returned value is whatever the
        /// driver left in the out parameter.
        /// </summary>
        public uint GetUIntParameter(TPCANParameter which, bool throwError)
        {
            uint value = 0;
            TPCANStatus sts;
            sts = PCANBasic.GetValue(_adapter, which, out value,
                (uint)Marshal.SizeOf<uint>());
            if (throwError)
                ThrowIfNotOkay(sts, $"GetParameter({which})");
            return value;
        }

        /// <summary>
        /// With throwError false a failed write leaves no trace.
        /// </summary>
        public void SetUIntParameter(TPCANParameter which, uint value, bool throwError)
        {
            TPCANStatus sts;
            sts = PCANBasic.SetValue(_adapter, which, ref value,
                (uint)Marshal.SizeOf<uint>());
            if (throwError)
                ThrowIfNotOkay(sts, $"SetParameter({which},{value})");
        }

        /// <summary>
        /// Probes the handle without initializing it; 4 is the byte size of the uint value, and the
        /// channel counts as present only when the available bit is set.
        /// </summary>
        public static bool IsAdapterPresent(TPCANHandle handle)
        {
            uint value;

            return (PCANBasic.GetValue(handle, TPCANParameter.PCAN_CHANNEL_CONDITION, out value, 4) == TPCANStatus.PCAN_ERROR_OK) &&
                   ((value & (uint)PCANBasic.PCAN_CHANNEL_AVAILABLE) == (uint)PCANBasic.PCAN_CHANNEL_AVAILABLE);
        }

        /// <summary>
        /// Lazy: each enumeration probes the driver again, and results keep the order of
        /// AllAdapters.
        /// </summary>
        public static IEnumerable<TPCANHandle> GetPresentAdapters(TPCANHandle min = PCANBasic.PCAN_USBBUS1, TPCANHandle max = 0x510)
            => AllAdapters.Where(h => h >= min && h <= max).Where(IsAdapterPresent);

        /// <summary>
        /// The 256-character buffer receives the driver text, requested with language parameter 0;
        /// if that lookup fails, a generic message with the hex code is returned.
        /// </summary>
        public static string FormatError(TPCANStatus error)
        {
            StringBuilder sb = new StringBuilder(256);

            if (PCANBasic.GetErrorText(error, 0, sb) != TPCANStatus.PCAN_ERROR_OK)
                return $"An error occurred. Error-code's text ({error:X}) couldn't be retrieved";
            else
                return sb.ToString();
        }

        /// <summary>
        /// Handles below 0x100 hold the device in the high nibble and the channel in the low
        /// nibble, e.g. 0x51 gives device 5, channel 1; larger handles split by byte, e.g. 0x0A01
        /// gives device 0x0A, channel 1.
        /// </summary>
        public static string FormatChannelName(TPCANHandle handle)
        {
            TPCANDevice devDevice;
            byte byChannel;

            // Gets the owner device and channel for a 
            // PCAN-Basic handle
            //
            if (handle < 0x100)
            {
                devDevice = (TPCANDevice)(handle >> 4);
                byChannel = (byte)(handle & 0xF);
            }
            else
            {
                devDevice = (TPCANDevice)(handle >> 8);
                byChannel = (byte)(handle & 0xFF);
            }

            // Constructs the PCAN-Basic Channel name and return it
            //
            return string.Format("{0} {1} ({2:X2}h)", devDevice, byChannel, handle);
        }

        /// <summary>
        /// CAN FD DLC-to-length table, e.g. 13 gives 32; a DLC up to 8 is the length itself, isSTD
        /// caps anything above 8 at 8, and values above 15 come back unchanged.
        /// </summary>
        public static int GetLengthFromDLC(int dlc, bool isSTD)
        {
            if (dlc <= 8)
                return dlc;
            if (isSTD)
                return 8;
            switch (dlc)
            {
                case 9:
                    return 12;
                case 10:
                    return 16;
                case 11:
                    return 20;
                case 12:
                    return 24;
                case 13:
                    return 32;
                case 14:
                    return 48;
                case 15:
                    return 64;
                default:
                    return dlc;
            }

        }

        /// <summary>
        /// Turns the driver's split time stamp into a DateTime on the local clock.
        /// </summary>
        private DateTime ItsTimeStampToDateTime(TPCANTimestamp itsTimeStamp)
        {
            if(_usePcTimeStamp)
            {
                return DateTime.Now;
            }
            // E.g. millis 1500 and micros 250 give 1500250 µs.
            long us = itsTimeStamp.micros + 1000L * itsTimeStamp.millis;
            // Each overflow adds 2^32 ms, i.e. 4294967296000 us, because the millisecond
            // counter wraps at 32 bits.
            if (itsTimeStamp.millis_overflow != 0)
            {
                us += 4294967296000L * itsTimeStamp.millis_overflow;
            }
            // A DateTime tick is 100 ns, so 1500250 µs becomes 15002500 ticks.
            long ticks = us * 10;
            // The first frame fixes the offset so that it maps to the current local time; later
            // frames keep the driver's relative spacing instead of the PC's read times.
            if (itsTickOffset == 0)
            {
                itsTickOffset = DateTime.Now.Ticks - ticks;
            }
            return new DateTime(itsTickOffset + ticks);
        }


        public void Dispose()
        {
            // Stop already checks the running flag, so disposing a stopped device is harmless.
            Stop();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Device and baud rate values are parsed here and can throw; the tx retry options are
        /// accepted and ignored.
        /// </summary>
        public void SetOption(CanDeviceOption option, object value)
        {
            switch (option)
            {
                case CanDeviceOption.Device:
                    _adapter = ParseDevice(Convert.ToString(value));
                    break;
                case CanDeviceOption.SynchronizationContext:
                    // A value that is not a SynchronizationContext, including null, switches back
                    // to direct invocation.
                    _sync = value as SynchronizationContext;
                    break;
                case CanDeviceOption.Echo:
                    _echo = Convert.ToBoolean(value);
                    break;
                case CanDeviceOption.BusOffAutoReset:
                    _busOffAutoReset = Convert.ToBoolean(value);
                    break;
                case CanDeviceOption.UsePcTimeStamp:
                    _usePcTimeStamp = Convert.ToBoolean(value);
                    break;
                case CanDeviceOption.Forced:
                    _forced= Convert.ToBoolean(value);
                    break;
                case CanDeviceOption.Baudrate:
                    _baudrate = ToPeakBaudrate(Convert.ToInt32(value));
                    break;
                case CanDeviceOption.None:
                case CanDeviceOption.MaxTxRetries:
                case CanDeviceOption.TxRetryDelay:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(option), $"Device option {option} is not supported!");
            }
        }

        /// <summary>
        /// Values come back in the same form SetOption accepts, e.g. the device alias string and
        /// the baud rate in bit/s; the tx retry options always read 0.
        /// </summary>
        public object GetOption(CanDeviceOption option)
        {
            switch (option)
            {
                case CanDeviceOption.None:
                    return null;
                case CanDeviceOption.MaxTxRetries:
                case CanDeviceOption.TxRetryDelay:
                    return 0;
                case CanDeviceOption.SynchronizationContext:
                    return _sync;
                case CanDeviceOption.Device:
                    return DeviceToString(_adapter);
                case CanDeviceOption.Echo:
                    return _echo;
                case CanDeviceOption.BusOffAutoReset:
                    return _busOffAutoReset;
                case CanDeviceOption.UsePcTimeStamp:
                    return _usePcTimeStamp;
                case CanDeviceOption.Forced:
                    return _forced;
                case CanDeviceOption.Baudrate:
                    return ToBps(_baudrate);
                default:
                 throw new ArgumentOutOfRangeException(nameof(option), $"Device option {option} is not supported!");
            }
        }

        /// <summary>
        /// Casts a raw status code to the driver's status type and formats it like the static
        /// overload.
        /// </summary>
        public string FormatError(uint canError)
            => FormatError((TPCANStatus)canError); 

        /// <summary>
        /// Candidate handles that GetPresentAdapters filters by range and then probes one by one.
        /// </summary>
        public static TPCANHandle[] AllAdapters = new TPCANHandle[]
        {
            // ISA Adapters
            PCANBasic.PCAN_ISABUS1,
            PCANBasic.PCAN_ISABUS2,
            PCANBasic.PCAN_ISABUS3,
            PCANBasic.PCAN_ISABUS4,
            PCANBasic.PCAN_ISABUS5,
            PCANBasic.PCAN_ISABUS6,
            PCANBasic.PCAN_ISABUS7,
            PCANBasic.PCAN_ISABUS8,
            // Dongle Adapters
            PCANBasic.PCAN_DNGBUS1,
            // PCI Adapters
            PCANBasic.PCAN_PCIBUS1,
            PCANBasic.PCAN_PCIBUS2,
            PCANBasic.PCAN_PCIBUS3,
            PCANBasic.PCAN_PCIBUS4,
            PCANBasic.PCAN_PCIBUS5,
            PCANBasic.PCAN_PCIBUS6,
            PCANBasic.PCAN_PCIBUS7,
            PCANBasic.PCAN_PCIBUS8,
            PCANBasic.PCAN_PCIBUS9,
            PCANBasic.PCAN_PCIBUS10,
            PCANBasic.PCAN_PCIBUS11,
            PCANBasic.PCAN_PCIBUS12,
            PCANBasic.PCAN_PCIBUS13,
            PCANBasic.PCAN_PCIBUS14,
            PCANBasic.PCAN_PCIBUS15,
            PCANBasic.PCAN_PCIBUS16,
            // USB Adapters
            PCANBasic.PCAN_USBBUS1,
            PCANBasic.PCAN_USBBUS2,
            PCANBasic.PCAN_USBBUS3,
            PCANBasic.PCAN_USBBUS4,
            PCANBasic.PCAN_USBBUS5,
            PCANBasic.PCAN_USBBUS6,
            PCANBasic.PCAN_USBBUS7,
            PCANBasic.PCAN_USBBUS8,
            PCANBasic.PCAN_USBBUS9,
            PCANBasic.PCAN_USBBUS10,
            PCANBasic.PCAN_USBBUS11,
            PCANBasic.PCAN_USBBUS12,
            PCANBasic.PCAN_USBBUS13,
            PCANBasic.PCAN_USBBUS14,
            PCANBasic.PCAN_USBBUS15,
            PCANBasic.PCAN_USBBUS16,
            // PC-Card Adapters
            PCANBasic.PCAN_PCCBUS1,
            PCANBasic.PCAN_PCCBUS2,
            // LAN Adapters
            PCANBasic.PCAN_LANBUS1,
            PCANBasic.PCAN_LANBUS2,
            PCANBasic.PCAN_LANBUS3,
            PCANBasic.PCAN_LANBUS4,
            PCANBasic.PCAN_LANBUS5,
            PCANBasic.PCAN_LANBUS6,
            PCANBasic.PCAN_LANBUS7,
            PCANBasic.PCAN_LANBUS8,
            PCANBasic.PCAN_LANBUS9,
            PCANBasic.PCAN_LANBUS10,
            PCANBasic.PCAN_LANBUS11,
            PCANBasic.PCAN_LANBUS12,
            PCANBasic.PCAN_LANBUS13,
            PCANBasic.PCAN_LANBUS14,
            PCANBasic.PCAN_LANBUS15,
            PCANBasic.PCAN_LANBUS16,
        };
    }
}
