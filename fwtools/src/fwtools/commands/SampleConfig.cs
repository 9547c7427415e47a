/*
 * Command that writes a sample configuration to the path given as its only parameter. With no
 * parameter it uses sample.config.xml in the current directory.
 */
using System;
using System.IO;
using System.Linq;

namespace de.fenletec.fwtools.commands
{
    [de.fenletec.commandline.Command("SampleConfig", Description = "Create a sample config file", MinParameterCount = 0, MaxParameterCount = 1)]
    public class SampleConfig : de.fenletec.commandline.ICommand
    {
        public string[] Parameters { get; set; }

        public int Run()
        {
            // DefaultIfEmpty supplies the fallback name when the parameter list is empty.
            var fileName = Path.GetFullPath(Parameters.DefaultIfEmpty(@"sample.config.xml").First());
            FwUpdateConfguration.Sample.SaveToFile(fileName);
            Console.WriteLine("Saved config to \"" + fileName + "\"");
            return 0;
        }
    }
}
