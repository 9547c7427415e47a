/*
 * Command that loads the configuration and hex files, then sets the serial number and optionally
 * the password. It builds the settings sector and saves the configuration's data as a hex file.
 * Last, it writes the updated configuration back to its own file, so the chosen serial is kept for
 * the next run.
 */
using System;
using System.IO;

namespace de.fenletec.fwtools.commands
{
    [de.fenletec.commandline.Command("CreateSettings", Description = "Creates a settings file", MinParameterCount = 0, MaxParameterCount = 100)]
    public class CreateSettings : de.fenletec.commandline.ICommand
    {
        public string[] Parameters { get; set; }

        [de.fenletec.commandline.Option(Name = "config", DefaultValue = "config.xml", LongDescription = "Name of the configuration file.")]
        public string ConfigFile { get; set; } = @"config.xml";

        [de.fenletec.commandline.Option(Name = "OutputFile", DefaultValue = "settings.hex", LongDescription = "Name of output file.")]
        public string OutputFile { get; set; } = "settings.hex";

        [de.fenletec.commandline.Option(Name = "SerialNo", DefaultValue = "prompt", LongDescription = "Serial number saved into the output file.")]
        public string SerialNo { get; set; } = "";

        [de.fenletec.commandline.Option(Name = "Password", DefaultValue = "from config", LongDescription = "15 stelliges ASCII Passwort saved into the output file.")]
        public string Password { get; set; }

        public int Run()
        {
            var config = FwUpdateConfguration.LoadFromFile(ConfigFile);

            config.LoadHexFiles(Parameters.Length == 0 ? null : Parameters);

            var hwInfo = new HardwareInfo(config);
            // An empty SerialNo, which is the default, means prompt. The suggested value is the
            // configured serial plus one, so a config holding 1000 suggests 1001. hwInfo is used
            // only to read that serial.
            if(SerialNo == "")
            {
                config.serial = uint.Parse(ConsoleExtensions.PromptForNonEmptyString("Serial", string.Format("{0}", hwInfo.Serial + 1)));
            }
            else
            {
                // uint.Parse throws on non-numeric or negative text, which aborts the command
                // before any file is written.
                config.serial = uint.Parse(SerialNo);
            }

            // A null, blank or whitespace-only password keeps the one from the configuration.
            if(!String.IsNullOrWhiteSpace(Password))
            {
                config.password = Password;
            }

            config.PrepareSettingsSector(true);

            var outFile = Path.GetFullPath(OutputFile);
            // An existing output file is deleted, with a warning, before the new data is saved.
            if(File.Exists(outFile))
            {
                ConsoleExtensions.ColorWriteLine(ConsoleColor.Yellow, "Erased existing output file!");
                File.Delete(outFile);
            }
            config.Data.SaveToFile(outFile);
            Console.WriteLine("Saved settings to \"" + outFile + "\"");
            // Saving last writes the new serial and any password override into the configuration
            // file.
            config.SaveToFile(ConfigFile);

            return 0;
        }
    }
}
