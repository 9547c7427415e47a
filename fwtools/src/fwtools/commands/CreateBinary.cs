/*
 * Command that loads the XML configuration and then the hex files named as parameters. It then
 * writes the binary firmware image to the output file through a BinaryWriter.
 */
using System;
using System.IO;

namespace de.fenletec.fwtools.commands
{
    [de.fenletec.commandline.Command("CreateBinary", Description = "Creates an encrypted binary firmware", MinParameterCount = 0, MaxParameterCount = 100)]
    public class CreateBinary : de.fenletec.commandline.ICommand
    {
        public string[] Parameters { get; set; }

        [de.fenletec.commandline.Option(Name = "config", DefaultValue = "config.xml", LongDescription = "Name of the configuration file.")]
        public string ConfigFile { get; set; } = @"config.xml";

        [de.fenletec.commandline.Option(Name = "OutputFile", DefaultValue = "firmware.bin", LongDescription = "Name of output file.")]
        public string OutputFile { get; set; } = "firmware.bin";

        public int Run()
        {

            var config = FwUpdateConfguration.LoadFromFile(ConfigFile);

            // An empty parameter list is passed on as null rather than as an empty array.
            config.LoadHexFiles(Parameters.Length == 0 ? null : Parameters);

            // Resolved to an absolute path so the message shows the exact location relative to the
            // current directory.
            var outFile = Path.GetFullPath(OutputFile);
            // File.Create overwrites an existing file. The using block flushes and closes the file
            // before the success message is printed.
            using(var writer = new BinaryWriter(File.Create(outFile)))
            {
                config.WriteBinaryFirmwareFile(writer);
            }
            Console.WriteLine("Wrote binary data to \"" + outFile + "\".");
            return 0;
        }
    }
}
