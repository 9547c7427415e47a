/*
 * Enumerates sixteen duration choices from 0 for 20 ms to 15 for _Forever; the values are indices,
 * not milliseconds.
 */
namespace de.fenletec.RFIDTaster
{
    public enum Times
    {
        _20_msec,
        _30_msec,
        _40_msec,
        _50_msec,
        _60_msec,
        _80_msec,
        _100_msec,
        _150_msec,
        _200_msec,
        _250_msec,
        _300_msec,
        _400_msec,
        _600_msec,
        _800_msec,
        _1000_msec,
        _Forever
    }
}
