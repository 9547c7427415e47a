/*
 * Defines option bits that combine with OR, so EM4100 | Mifare yields 0x05 and None is 0.
 */
using System;

namespace de.fenletec.RFIDTaster
{
    [Flags]
    public enum Options
    {
        None = 0x00,
        EM4100 = 0x01,
        Hitag2 = 0x02,
        Mifare = 0x04,
        AES = 0x08,
        PHONE = 0x10,
        FREE______1 = 0x20,
        RfidSignal = 0x40,
        Hitag2Pwd = 0x80,
        Hitag2Crypto = 0x100
    }
}
