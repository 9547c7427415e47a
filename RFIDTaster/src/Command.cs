namespace de.fenletec.RFIDTaster
{
    /// <summary>
    /// Each value is an offset added to the 0x700 command base, so members must stay in order;
    /// inserting one shifts every later code.
    /// </summary>
    public enum Command
    {
        // 0x700
        cmdUnused,

        // 0x701
        cmdSetCANbaudrate,

        // 0x702
        cmdFirmwareUpdateEnter, // Reboot to enter Bootloader. After a while transmit a
                                // ClientEventFwUpdate on the EventBus

        // 0x703
        cmdBootloaderUpdateEnter,

        // 0x704
        cmdUpdateLeave,

        // 0x705
        cmdSaveSettingsToFlash,

        // 0x706
        cmdSetDesfireApplication,

        // 0x707
        cmdSetOptions,

        // 0x708
        cmdVerifyCrc,

        // 0x709
        cmdGetOptions,

        // 0X70A
        cmdSetDesfireAESKey,

        // 0X70B
        cmdReboot, // No reply - device reboots

        // 0X70C
        cmdSetLogLevel,

        // 0X70D
        cmdSetPhaseOffset,

        // 0X70E
        cmdRequestAnalogLed, // Just returns an event with the ADC contents

        // 0X70F
        cmdRequestAnalogAux, // Just returns an event with the ADC contents

        // 0X710
        cmdSetDefaultPattern, // D: Set the default pattern (written to EEPROM)


        // 0X711
        cmdSetCommunicationTimeout, // D: Set the timeout for the unit to reset to default
                                    //    pattern when no command is received

        // 0X712
        cmdSetBrightness, // D: Set the maximum brightness

        // 0X713
        cmdGetBrightness, // D: Get the maximum brightness

        // 0X714
        cmdSetWiegandBits,           // D: Set the number of wiegand bits

        // 0X715
        cmdGetWiegandBits,           // D: Get the number of wiegand bits

        // 0x716
        cmdSendSignal, // D: Send a wiegand-signal

        // 0x717
        cmdSetRfidTest,              // D: Enable/Disable RFID Test

        // 0x718
        cmdSetVolume,                // D: Set the buzzer volume

        // 0x719
        cmdGetVolume,                // D: Get the buzzer volume

        // 0x71A
        cmdSetRfidPattern,

        // 0x71B
        cmdSetSID,                   // D: Set the allowed scanner ID's packet wise

        // 0x71C
        cmdGetSID,                   // D: Get the allowed scanner ID's packet wise

        // 0x71D
        cmdSetPhoneMk,

        // 0x720-0x72F
        cmdSetColor = 0x20,
        /// <summary>
        /// cmdSetColor is pinned to 0x20, so the colour slots span 0x720 to 0x72F; cmdSetColor1 is
        /// 0x721.
        /// </summary>
        cmdSetColor1,
        cmdSetColor2,
        cmdSetColor3,
        cmdSetColor4,
        cmdSetColor5,
        cmdSetColor6,
        cmdSetColor7,
        cmdSetColor8,
        cmdSetColor9,
        cmdSetColor10,
        cmdSetColor11,
        cmdSetColor12,
        cmdSetColor13,
        cmdSetColor14,
        cmdSetColor15,

        // 0x730-0x73F
        cmdSetBeepFrequency,
        /// <summary>
        /// Counting continues from the colour block without a reset, so beep frequencies take 0x730
        /// to 0x73F.
        /// </summary>
        cmdSetBeepFrequency1,
        cmdSetBeepFrequency2,
        cmdSetBeepFrequency3,
        cmdSetBeepFrequency4,
        cmdSetBeepFrequency5,
        cmdSetBeepFrequency6,
        cmdSetBeepFrequency7,
        cmdSetBeepFrequency8,
        cmdSetBeepFrequency9,
        cmdSetBeepFrequency10,
        cmdSetBeepFrequency11,
        cmdSetBeepFrequency12,
        cmdSetBeepFrequency13,
        cmdSetBeepFrequency14,
        cmdSetBeepFrequency15,

        // 0x740-0x74E
        cmdSetDuration,
        /// <summary>
        /// Alias of cmdSetDuration, both 0x40; cmdSetDuration14 ends at 0x74E, giving fifteen
        /// duration slots.
        /// </summary>
        cmdSetDuration0 = cmdSetDuration,
        cmdSetDuration1,
        cmdSetDuration2,
        cmdSetDuration3,
        cmdSetDuration4,
        cmdSetDuration5,
        cmdSetDuration6,
        cmdSetDuration7,
        cmdSetDuration8,
        cmdSetDuration9,
        cmdSetDuration10,
        cmdSetDuration11,
        cmdSetDuration12,
        cmdSetDuration13,
        cmdSetDuration14
    }
}
