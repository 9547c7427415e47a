/*
 * Numbers tone pitches upward from 1 for A5, with 0 reserved for _off.
 */
namespace de.fenletec.RFIDTaster
{
    public enum Pitch
    {
        _off = 0,

        A5,
        B5,
        C6,
        D6,
        E6,
        F6,
        G6,
        A6,
        B6,
        C7,
        D7,
        E7,
        F7,
        G7,
        A7,
    }
}
