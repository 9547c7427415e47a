/*
 * Holds a project id, hardware version, serial and password copied from a loaded configuration,
 * plus an assembly date, and renders them as a labelled multi-line text block.
 */
using System;

namespace de.fenletec.fwtools
{
    public class HardwareInfo
    {
        public ushort ProjectId;
        public ushort HardwareVersion;
        public uint Serial;
        public DateTime AssemblyDate;
        public string Password;

        public HardwareInfo()
        { }

        public HardwareInfo(FwUpdateConfguration config)
        {
            ProjectId = config.projectId;
            HardwareVersion = config.hardwareVersion;
            Serial = config.serial;
            // The date is the moment of construction, not a value taken from the configuration.
            AssemblyDate = DateTime.Now;
            Password = config.password;
        }

        public override string ToString()
        {
            // The project id is zero-padded to five digits, so 42 shows as 00042.
            return string.Format("Project        : {0:00000}\n", ProjectId) +
                string.Format("HardwareVersion: {0}\n", HardwareVersion) +
                string.Format("Serial         : {0}\n", Serial) +
                string.Format("AssemblyDate   : {0}\n", AssemblyDate) +
                string.Format("Password       : {0}", Password);
        }
    }
}
