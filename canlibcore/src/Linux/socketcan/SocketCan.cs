/*
 * Reads and writes CAN frames on a named Linux interface through a raw CAN socket, using libc
 * calls. A background thread owns the socket: it opens it, binds it, sets a 50 ms read timeout,
 * then turns each 16-byte can_frame it reads into a MessageReceived event. On any failure it
 * raises Error, closes the socket and tries again five seconds later, until Stop clears running.
 * SendMessage writes through the socket field that the thread sets. Events either go straight to
 * the handlers or are posted to the SynchronizationContext set through SetOption.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace de.fenletec.canlibcore.Linux.socketcan
{
    /// <summary>
    /// CAN driver for Linux' SocketCAN raw sockets. The bit rate belongs to the network interface
    /// (ip link set can0 type can bitrate 250000), so the Baudrate option is only kept.
    /// </summary>
    class SocketCan : ICanDevice, IDisposable
    {
        /// <summary>
        /// These constants hold the values Linux gives these names for the libc calls below;
        /// FrameSize is the size of struct can_frame.
        /// </summary>
        private const int PF_CAN = 29;
        private const int SOCK_RAW = 3;
        private const int CAN_RAW = 1;
        private const int SOL_SOCKET = 1;
        private const int SO_RCVTIMEO = 20;
        private const int EINTR = 4;
        private const int EAGAIN = 11;
        private const int FrameSize = 16;

        /// <summary>
        /// Mirrors struct sockaddr_can. Sequential layout puts can_ifindex at offset 4, after two
        /// bytes of padding, and the two ulongs fill the 16-byte address union, so Marshal.SizeOf
        /// gives 24, the length that is passed to bind.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SockAddrCan
        {
            public ushort can_family;
            public int can_ifindex;
            public ulong can_addr0;
            public ulong can_addr1;
        }

        /// <summary>
        /// Two 64-bit fields match struct timeval on 64-bit Linux, so setsockopt receives a 16-byte
        /// value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TimeVal
        {
            public long tv_sec;
            public long tv_usec;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read errno after a call; on Linux that
        /// method returns errno.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern int socket(int domain, int type, int protocol);
        [DllImport("libc", SetLastError = true)]
        private static extern uint if_nametoindex(string ifname);
        [DllImport("libc", SetLastError = true)]
        private static extern int bind(int sockfd, ref SockAddrCan addr, int addrlen);
        [DllImport("libc", SetLastError = true)]
        private static extern int setsockopt(int sockfd, int level, int optname, ref TimeVal optval, int optlen);
        /// <summary>
        /// read and write return ssize_t, which is why they are declared as IntPtr; the callers
        /// cast the result to int.
        /// </summary>
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        /// <summary>
        /// Declared volatile so the receive thread sees Stop's write without a lock; it is the one
        /// signal that ends both the read loop and the retry wait.
        /// </summary>
        private volatile bool running = false;
        /// <summary>
        /// When this is null, events are raised on the thread that causes them: the receive thread
        /// for received frames, and the caller of SendMessage for echoes.
        /// </summary>
        private SynchronizationContext _sync = null;
        private Thread receiveThread;
        /// <summary>
        /// Holds -1 whenever the receive thread has no open socket; only that thread assigns and
        /// closes it, and SendMessage only reads it.
        /// </summary>
        private int _socket = -1;
        private string _device;
        private int _baudrate = 250000;
        private bool _echo = true;
        private bool _busOffAutoReset = true;
        private bool _usePcTimeStamp = true;
        private bool _forced = false;

        /// <summary>
        /// A null, empty or whitespace-only name becomes can0; the name is first looked up when the
        /// receive thread opens a socket.
        /// </summary>
        public SocketCan(string device = null)
        {
            _device = string.IsNullOrWhiteSpace(device) ? "can0" : device;
        }

        public event EventHandler<CanMessageEventArgs> MessageReceived;
        public event EventHandler<CanErrorEventArgs> Error;

        /// <summary>
        /// With a context, Post queues the invoke and returns at once, so handlers run later on the
        /// context's thread; e travels as the post state and is cast back.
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
        /// Uses the same routing as OnMessageReceived, so failures on the receive thread reach
        /// handlers on the context's thread when a context is set.
        /// </summary>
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
        /// Must run right after the failing libc call, before another interop call can overwrite
        /// the saved errno; it builds the exception and leaves throwing to the caller.
        /// </summary>
        private static CanException LastError(string action)
        {
            return new CanException(CanError.DriverError, $"[{action}]: errno {Marshal.GetLastWin32Error()}");
        }

        /// <summary>
        /// Bit 31 of id (CANID_EXTENDED) selects a 29-bit id instead of an 11-bit one, and null
        /// data sends a remote request with length 0.
        /// </summary>
        public void SendMessage(uint id, params byte[] data)
        {
            bool extended = (id & ICanDevice.CANID_EXTENDED) == ICanDevice.CANID_EXTENDED;
            // Only bit 31 is cleared, so any other high bit stays in id and, for a data frame,
            // fails the range check below.
            id &= 0x7fffffff;
            // Length and range are checked only for data frames; a remote request is sent with
            // whatever id bits remain.
            if (data != null)
            {
                if (data.Length > 8)
                {
                    throw new System.InvalidOperationException("SocketCan.SendMessage: Data length > 8 bytes is too long!");
                }
                // Example: 0x7FF passes as a standard id, while 0x800 without the extended flag
                // throws; extended ids must stay below 0x20000000.
                if (id >= (extended ? 0x20000000 : 0x800))
                {
                    throw new System.InvalidOperationException("SocketCan.SendMessage: Id is out of range!");
                }
            }
            // Linux can_frame: u32 can_id with the extended and remote flags, u8 dlc, 3 pad bytes, 8 data bytes.
            var frame = new byte[FrameSize];
            // The flags are rebuilt from the parsed values: extended from bit 31 of the input,
            // remote from null data.
            uint canId = id | (extended ? ICanDevice.CANID_EXTENDED : 0) | (data == null ? ICanDevice.CANID_REMOTEREQUEST : 0);
            // BitConverter writes in host byte order, which is the order the kernel on the same
            // machine expects for can_id.
            BitConverter.GetBytes(canId).CopyTo(frame, 0);
            // The dlc is the data length, or 0 for a remote request; bytes 5 to 7 stay zero as
            // padding, and so do unused data bytes after offset 8.
            frame[4] = (byte)(data?.Length ?? 0);
            data?.CopyTo(frame, 8);
            // The echo is raised before the write and also when the write fails, so it is decoded
            // from the same bytes the kernel receives; echoes carry DateTime.UtcNow, while
            // received frames carry DateTime.Now.
            if (_echo)
            {
                TranslateFrame(frame, DateTime.UtcNow);
            }
            // A short or failed write is reported through Error and not thrown; while no socket is
            // open, _socket is -1 and every write fails.
            if ((int)write(_socket, frame, (IntPtr)FrameSize) != FrameSize)
            {
                OnError(new CanErrorEventArgs(CanError.DriverError, null, LastError("write")));
            }
        }

        /// <summary>
        /// Decodes an id the way SendMessage encodes it. Extended frames keep the extended flag
        /// plus the CANID_MASK_X bits, standard frames keep only the CANID_MASK_STD bits, and a
        /// remote frame shows up as null data, not as a flag in Id. A dlc above 8 is capped at 8.
        /// </summary>
        private void TranslateFrame(byte[] frame, DateTime timeStamp)
        {
            uint canId = BitConverter.ToUInt32(frame, 0);
            uint id = (canId & ICanDevice.CANID_EXTENDED) == ICanDevice.CANID_EXTENDED ? canId & (ICanDevice.CANID_EXTENDED | ICanDevice.CANID_MASK_X) : canId & ICanDevice.CANID_MASK_STD;
            byte[] data = (canId & ICanDevice.CANID_REMOTEREQUEST) == ICanDevice.CANID_REMOTEREQUEST ? null : frame.Skip(8).Take(Math.Min((int)frame[4], 8)).ToArray();
            OnMessageReceived(new CanMessageEventArgs(timeStamp, id, data));
        }

        /// <summary>
        /// Each pass of the outer loop is one connection attempt. Any exception thrown during setup
        /// or reading is raised as Error, the socket is closed, and after a pause the next pass
        /// opens a new socket, as long as running stays true.
        /// </summary>
        private void receiverThread(object state)
        {
            while (running)
            {
                try
                {
                    // _socket is assigned before the checks below, so the finally block also
                    // closes it when bind or setsockopt fails.
                    if ((_socket = socket(PF_CAN, SOCK_RAW, CAN_RAW)) < 0)
                        throw LastError("socket");
                    // if_nametoindex returns 0 for an unknown name, which is why 0 is checked here
                    // rather than a negative value; a name such as nosuchcan9 ends here.
                    var addr = new SockAddrCan() { can_family = PF_CAN, can_ifindex = (int)if_nametoindex(_device) };
                    if (addr.can_ifindex == 0)
                        throw new CanException(CanError.DriverError, $"[if_nametoindex]: no CAN interface {_device}");
                    // Binding to the interface index limits the socket to frames on that one
                    // interface.
                    if (bind(_socket, ref addr, Marshal.SizeOf<SockAddrCan>()) < 0)
                        throw LastError("bind");
                    // A 50 ms receive timeout lets the loop see Stop.
                    var timeout = new TimeVal() { tv_sec = 0, tv_usec = 50000 };
                    if (setsockopt(_socket, SOL_SOCKET, SO_RCVTIMEO, ref timeout, Marshal.SizeOf<TimeVal>()) < 0)
                        throw LastError("setsockopt");
                    // One buffer is reused for every read; TranslateFrame copies the data out with
                    // ToArray before the next read overwrites it.
                    var frame = new byte[FrameSize];
                    while (running)
                    {
                        // A read that times out returns -1 with EAGAIN and just leads to another
                        // check of running; a read of any length other than 16 is ignored.
                        int n = (int)read(_socket, frame, (IntPtr)FrameSize);
                        if (n == FrameSize)
                        {
                            // Received frames are stamped with local PC time; no kernel timestamp
                            // is read.
                            TranslateFrame(frame, DateTime.Now);
                        }
                        else if (n < 0)
                        {
                            int errno = Marshal.GetLastWin32Error();
                            // EINTR (an interrupted call) and EAGAIN (the timeout) keep the loop
                            // reading; any other errno leaves it and takes the reconnect path.
                            if (errno != EAGAIN && errno != EINTR)
                                throw new CanException(CanError.DriverError, $"[read]: errno {errno}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Setup and read failures arrive as CanError.Exception, wrapping a
                    // CanException whose own code is DriverError; the outer loop then carries on.
                    OnError(new CanErrorEventArgs(CanError.Exception, null, ex));
                }
                finally
                {
                    // This close also runs when Stop ends the inner loop without an exception.
                    if (_socket >= 0)
                        close(_socket);
                    _socket = -1;
                }

                // Wait five seconds before the next try; Stop ends the wait.
                DateTime retry = DateTime.Now.AddSeconds(5);
                // Polling every 10 ms keeps Stop's Join short even during the five-second pause.
                while (running && DateTime.Now < retry)
                {
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// Calling Start while already running does nothing. The thread is a background thread, so
        /// it does not keep the process alive.
        /// </summary>
        public void Start()
        {
            if (running)
                return;
            running = true;
            receiveThread = new Thread(receiverThread);
            receiveThread.IsBackground = true;
            receiveThread.Name = $"SocketCanReceiver_{_device}";
            receiveThread.Priority = ThreadPriority.AboveNormal;
            receiveThread.Start();
        }

        public void Stop()
        {
            if (!running)
                return;
            // The thread sees running turn false within one 50 ms read and closes the socket; it is
            // joined, so that a following Start never runs beside it.
            running = false;
            // Join is skipped when Stop runs on the receive thread itself, for example from an
            // Error handler called without a context, because a thread joining itself would wait
            // forever.
            if (receiveThread != Thread.CurrentThread)
                receiveThread.Join();
            receiveThread = null;
        }

        /// <summary>
        /// Stop closes nothing itself; the socket is closed in the thread's finally block once the
        /// loop ends.
        /// </summary>
        public void Dispose()
        {
            Stop();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Values go through Convert, so strings such as "true" or "125000" work too. None,
        /// MaxTxRetries and TxRetryDelay are accepted and ignored, and a SynchronizationContext
        /// value of another type sets null. A new Device name takes effect at the next socket open,
        /// which happens on Start or on a reconnect.
        /// </summary>
        public void SetOption(CanDeviceOption option, object value)
        {
            switch (option)
            {
                case CanDeviceOption.Device:
                    _device = Convert.ToString(value);
                    break;
                case CanDeviceOption.SynchronizationContext:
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
                    _forced = Convert.ToBoolean(value);
                    break;
                case CanDeviceOption.Baudrate:
                    _baudrate = Convert.ToInt32(value);
                    break;
                case CanDeviceOption.None:
                case CanDeviceOption.MaxTxRetries:
                case CanDeviceOption.TxRetryDelay:
                    break;
                default:
                    // Every declared option has a case, so this is reached only by values outside
                    // the enum.
                    throw new ArgumentOutOfRangeException(nameof(option), $"Device option {option} is not supported!");
            }
        }

        /// <summary>
        /// MaxTxRetries and TxRetryDelay always read back as a boxed int 0; every other option
        /// returns its stored field, boxed.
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
                    return _device;
                case CanDeviceOption.Echo:
                    return _echo;
                case CanDeviceOption.BusOffAutoReset:
                    return _busOffAutoReset;
                case CanDeviceOption.UsePcTimeStamp:
                    return _usePcTimeStamp;
                case CanDeviceOption.Forced:
                    return _forced;
                case CanDeviceOption.Baudrate:
                    return _baudrate;
                default:
                    throw new ArgumentOutOfRangeException(nameof(option), $"Device option {option} is not supported!");
            }
        }
    }
}
