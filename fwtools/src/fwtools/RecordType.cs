/*
 * Intel HEX record types; each number is the record's type field.
 */
namespace de.fenletec.fwtools
{
    public enum RecordType
    {
        DataRecord = 0,
        EndOfFile = 1,
        ExtendedLinearAddress = 4,
        StartLinearAddress = 5,
    }
}
