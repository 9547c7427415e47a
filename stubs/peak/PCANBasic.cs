// Stand-in for PEAK's PCAN-Basic API (namespace Peak.Can.Basic), which no package registry serves.
// It holds only the members PeakCanWindows calls and behaves as an adapter with nothing attached:
// every call succeeds, Read always finds the receive queue empty and Write sends nowhere.
// On Windows, PEAK's own PCANBasic.cs (shipped with the PCAN-Basic driver) takes its place.
using System.Text;
using TPCANHandle = System.UInt16;

namespace Peak.Can.Basic
{
    public enum TPCANStatus : uint
    {
        PCAN_ERROR_OK = 0x00000,
        PCAN_ERROR_BUSHEAVY = 0x00008,
        PCAN_ERROR_BUSOFF = 0x00010,
        PCAN_ERROR_QRCVEMPTY = 0x00020,
    }

    public enum TPCANDevice : byte
    {
        PCAN_NONE = 0,
        PCAN_PEAKCAN = 1,
        PCAN_ISA = 2,
        PCAN_DNG = 3,
        PCAN_PCI = 4,
        PCAN_USB = 5,
        PCAN_PCC = 6,
        PCAN_VIRTUAL = 7,
        PCAN_LAN = 8,
    }

    public enum TPCANParameter : byte
    {
        PCAN_RECEIVE_EVENT = 0x03,
        PCAN_BUSOFF_AUTORESET = 0x07,
        PCAN_CHANNEL_CONDITION = 0x0D,
    }

    [System.Flags]
    public enum TPCANMessageType : byte
    {
        PCAN_MESSAGE_STANDARD = 0x00,
        PCAN_MESSAGE_RTR = 0x01,
        PCAN_MESSAGE_EXTENDED = 0x02,
    }

    public enum TPCANBaudrate : ushort
    {
        PCAN_BAUD_1M = 0x0014,
        PCAN_BAUD_800K = 0x0016,
        PCAN_BAUD_500K = 0x001C,
        PCAN_BAUD_250K = 0x011C,
        PCAN_BAUD_125K = 0x031C,
        PCAN_BAUD_100K = 0x432F,
        PCAN_BAUD_95K = 0xC34E,
        PCAN_BAUD_83K = 0x852B,
        PCAN_BAUD_50K = 0x472F,
        PCAN_BAUD_47K = 0x1414,
        PCAN_BAUD_33K = 0x8B2F,
        PCAN_BAUD_20K = 0x532F,
        PCAN_BAUD_10K = 0x672F,
        PCAN_BAUD_5K = 0x7F7F,
    }

    public struct TPCANMsg
    {
        public uint ID;
        public TPCANMessageType MSGTYPE;
        public byte LEN;
        public byte[] DATA;
    }

    public struct TPCANTimestamp
    {
        public uint millis;
        public ushort millis_overflow;
        public ushort micros;
    }

    public static class PCANBasic
    {
        public const TPCANHandle PCAN_ISABUS1 = 0x21;
        public const TPCANHandle PCAN_ISABUS2 = 0x22;
        public const TPCANHandle PCAN_ISABUS3 = 0x23;
        public const TPCANHandle PCAN_ISABUS4 = 0x24;
        public const TPCANHandle PCAN_ISABUS5 = 0x25;
        public const TPCANHandle PCAN_ISABUS6 = 0x26;
        public const TPCANHandle PCAN_ISABUS7 = 0x27;
        public const TPCANHandle PCAN_ISABUS8 = 0x28;
        public const TPCANHandle PCAN_DNGBUS1 = 0x31;
        public const TPCANHandle PCAN_PCIBUS1 = 0x41;
        public const TPCANHandle PCAN_PCIBUS2 = 0x42;
        public const TPCANHandle PCAN_PCIBUS3 = 0x43;
        public const TPCANHandle PCAN_PCIBUS4 = 0x44;
        public const TPCANHandle PCAN_PCIBUS5 = 0x45;
        public const TPCANHandle PCAN_PCIBUS6 = 0x46;
        public const TPCANHandle PCAN_PCIBUS7 = 0x47;
        public const TPCANHandle PCAN_PCIBUS8 = 0x48;
        public const TPCANHandle PCAN_PCIBUS9 = 0x409;
        public const TPCANHandle PCAN_PCIBUS10 = 0x40A;
        public const TPCANHandle PCAN_PCIBUS11 = 0x40B;
        public const TPCANHandle PCAN_PCIBUS12 = 0x40C;
        public const TPCANHandle PCAN_PCIBUS13 = 0x40D;
        public const TPCANHandle PCAN_PCIBUS14 = 0x40E;
        public const TPCANHandle PCAN_PCIBUS15 = 0x40F;
        public const TPCANHandle PCAN_PCIBUS16 = 0x410;
        public const TPCANHandle PCAN_USBBUS1 = 0x51;
        public const TPCANHandle PCAN_USBBUS2 = 0x52;
        public const TPCANHandle PCAN_USBBUS3 = 0x53;
        public const TPCANHandle PCAN_USBBUS4 = 0x54;
        public const TPCANHandle PCAN_USBBUS5 = 0x55;
        public const TPCANHandle PCAN_USBBUS6 = 0x56;
        public const TPCANHandle PCAN_USBBUS7 = 0x57;
        public const TPCANHandle PCAN_USBBUS8 = 0x58;
        public const TPCANHandle PCAN_USBBUS9 = 0x509;
        public const TPCANHandle PCAN_USBBUS10 = 0x50A;
        public const TPCANHandle PCAN_USBBUS11 = 0x50B;
        public const TPCANHandle PCAN_USBBUS12 = 0x50C;
        public const TPCANHandle PCAN_USBBUS13 = 0x50D;
        public const TPCANHandle PCAN_USBBUS14 = 0x50E;
        public const TPCANHandle PCAN_USBBUS15 = 0x50F;
        public const TPCANHandle PCAN_USBBUS16 = 0x510;
        public const TPCANHandle PCAN_PCCBUS1 = 0x61;
        public const TPCANHandle PCAN_PCCBUS2 = 0x62;
        public const TPCANHandle PCAN_LANBUS1 = 0x801;
        public const TPCANHandle PCAN_LANBUS2 = 0x802;
        public const TPCANHandle PCAN_LANBUS3 = 0x803;
        public const TPCANHandle PCAN_LANBUS4 = 0x804;
        public const TPCANHandle PCAN_LANBUS5 = 0x805;
        public const TPCANHandle PCAN_LANBUS6 = 0x806;
        public const TPCANHandle PCAN_LANBUS7 = 0x807;
        public const TPCANHandle PCAN_LANBUS8 = 0x808;
        public const TPCANHandle PCAN_LANBUS9 = 0x809;
        public const TPCANHandle PCAN_LANBUS10 = 0x80A;
        public const TPCANHandle PCAN_LANBUS11 = 0x80B;
        public const TPCANHandle PCAN_LANBUS12 = 0x80C;
        public const TPCANHandle PCAN_LANBUS13 = 0x80D;
        public const TPCANHandle PCAN_LANBUS14 = 0x80E;
        public const TPCANHandle PCAN_LANBUS15 = 0x80F;
        public const TPCANHandle PCAN_LANBUS16 = 0x810;

        public const int PCAN_PARAMETER_OFF = 0x00;
        public const int PCAN_PARAMETER_ON = 0x01;
        public const int PCAN_CHANNEL_AVAILABLE = 0x01;

        public static TPCANStatus Initialize(TPCANHandle channel, TPCANBaudrate btr0btr1) => TPCANStatus.PCAN_ERROR_OK;

        public static TPCANStatus Uninitialize(TPCANHandle channel) => TPCANStatus.PCAN_ERROR_OK;

        public static TPCANStatus Read(TPCANHandle channel, out TPCANMsg message, out TPCANTimestamp timestamp)
        {
            message = new TPCANMsg() { DATA = new byte[8] };
            timestamp = new TPCANTimestamp();
            return TPCANStatus.PCAN_ERROR_QRCVEMPTY;
        }

        public static TPCANStatus Write(TPCANHandle channel, ref TPCANMsg message) => TPCANStatus.PCAN_ERROR_OK;

        /// <summary>
        /// This stub gives 0 for every parameter, whereas PCAN-Basic returns the parameter's
        /// current value, so PCAN_CHANNEL_CONDITION never equals PCAN_CHANNEL_AVAILABLE here.
        /// </summary>
        public static TPCANStatus GetValue(TPCANHandle channel, TPCANParameter parameter, out uint buffer, uint bufferLength)
        {
            buffer = 0;
            return TPCANStatus.PCAN_ERROR_OK;
        }

        /// <summary>
        /// The parameter and value are ignored here; PCAN-Basic applies them to the channel.
        /// </summary>
        public static TPCANStatus SetValue(TPCANHandle channel, TPCANParameter parameter, ref uint buffer, uint bufferLength) => TPCANStatus.PCAN_ERROR_OK;

        /// <summary>
        /// This stub appends the enum member name, or the number for an undefined status, and
        /// ignores the language; PCAN-Basic writes the driver's descriptive error text instead.
        /// </summary>
        public static TPCANStatus GetErrorText(TPCANStatus error, ushort language, StringBuilder buffer)
        {
            buffer.Append(error.ToString());
            return TPCANStatus.PCAN_ERROR_OK;
        }
    }
}
