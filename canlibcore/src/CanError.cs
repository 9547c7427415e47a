/*
 * Error kinds that CanException and CanErrorEventArgs carry to the driver's Error event.
 */
namespace de.fenletec.canlibcore
{
    public enum CanError
    {
        Ok,
        BusHeavy,
        BusOff,
        DriverError,
        Exception,
    }
}
