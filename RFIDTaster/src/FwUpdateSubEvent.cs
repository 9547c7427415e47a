/*
 * Distinguishes firmware update sub-events, where Status is 0 and Crc is 1.
 */
namespace de.fenletec.RFIDTaster
{
    public enum FwUpdateSubEvent
    {
        Status,
        Crc,
    }
}
