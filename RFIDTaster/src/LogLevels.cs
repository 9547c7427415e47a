/*
 * Orders log verbosity from Off at 0 to VeryVerbose at 6.
 */
namespace de.fenletec.RFIDTaster
{
    public enum LogLevels
    {
        Off,
        Error,
        Warning,
        Info,
        Debug,
        Verbose,
        VeryVerbose,
    }
}
