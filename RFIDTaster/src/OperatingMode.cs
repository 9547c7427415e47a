/*
 * Distinguishes bootloader mode, explicitly 0, from application mode, which follows as 1.
 */
using System.Runtime.CompilerServices;

namespace de.fenletec.RFIDTaster
{
    public enum OperatingMode
    {
        Bootloader = 0,
        Application,
    }
}
