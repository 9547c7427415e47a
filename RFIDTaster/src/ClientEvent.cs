/*
 * Assigns each client event a one-byte code, grouped by range: status and settings events below
 * 0x10, card types from 0x20, tag types from 0x30, output at 0x40 and analog readings at 0x50.
 */
using System;

namespace de.fenletec.RFIDTaster
{
    public enum ClientEvent
    {
        None = 0x00, // must not be used when sending
        FwUpdate = 0x01,
        Version = 0x02,
        Touch = 0x03,
        CommunicationLost = 0x04,
        Options = 0x05,
        Brightness = 0x06,
        WiegandBits = 0x07,
        Volume = 0x08,
        SID = 0x09,

        Mifare = 0x20,
        AES = 0x21,
        ISO15693 = 0x22,
        Phone = 0x23,

        Dynamic = 0x2F,

        EM4100 = 0x30,

        Hitag2 = 0x31,
        Hitag2Password = 0x32,
        Hitag2Crypto = 0x33,

        StdOut = 0x40,

        AnalogLed = 0x50,
        AnalogAux = 0x51,

        /// <summary>
        /// Acknowledge uses 0xFF, the largest one-byte value.
        /// </summary>
        Acknowledge = 0xFF
    }
}
