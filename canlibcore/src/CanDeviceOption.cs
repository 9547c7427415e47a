/*
 * Keys for ICanDevice SetOption and GetOption; each driver decides which ones it stores or
 * ignores.
 */
namespace de.fenletec.canlibcore
{
    public enum CanDeviceOption
    {
        None,
        Device,
        SynchronizationContext,
        Echo,
        BusOffAutoReset,
        UsePcTimeStamp,
        Forced,
        Baudrate,
        MaxTxRetries,
        TxRetryDelay,
    }
}
