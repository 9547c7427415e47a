/*
 * Names CAN message identifiers as fixed offsets from 0x700, so SetId resolves to 0x701.
 */
using System.Collections.Concurrent;

namespace de.fenletec.RFIDTaster
{
    enum CanId
    {        
        Command = 0x700,
        SetId = Command + 1,
        FwuEraseSector = Command + 6,
        FwuWriteFlash = Command + 7,
    }
}
