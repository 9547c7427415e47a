/*
 * Command that loads the configuration and any hex files named as parameters. It then prints the
 * address of the version record and its decoded text.
 */
using System;

namespace de.fenletec.fwtools.commands
{
    [de.fenletec.commandline.Command("PrintVersion", Description = "Prints the firmware version", MinParameterCount = 0, MaxParameterCount = 100)]
    public class PrintVersion : de.fenletec.commandline.ICommand
    {
        public string[] Parameters { get; set; }

        [de.fenletec.commandline.Option(Name = "config", DefaultValue = "config.xml", LongDescription = "Name of the configuration file.")]
        public string ConfigFile { get; set; } = @"config.xml";

        public int Run()
        {
            var config = FwUpdateConfguration.LoadFromFile(ConfigFile);

            config.LoadHexFiles(Parameters.Length == 0 ? null : Parameters);
            // The address prints as eight hex digits, so 4096 shows as 0x00001000.
            Console.WriteLine(string.Format("VersionInfo at 0x{0:X8}:\n{1}", config.VERSION_INFO_ADDRESS, config.VersionInfo));
            return 0;
        }
    }
}
