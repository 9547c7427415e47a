/*
 * Encodes the touch state, with Release as 0 and Down as 1.
 */
namespace de.fenletec.RFIDTaster
{
    public enum TouchType
    {
        Release,
        Down,
    }
}
