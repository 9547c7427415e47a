/*
 * Scans a CAN bus for RFID devices for a set time and then, if a valid id or "all" was given,
 * flashes a hex file to the matching devices. Main runs MainAsync synchronously and turns any
 * exception into exit code 2, while MainAsync returns 1 when no device or not the requested one is
 * found, 0 on success, and the parser exits with 3 on bad arguments. The static verbose flag is
 * set while parsing and read later by ProcessException. Baudrate is set and the NewDevice handler
 * attached before the bus is started.
 */
using CommandLine;
using de.fenletec.canlibcore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace de.fenletec.RFIDTaster
{
    class Program
    {
        /// <summary>
        /// Set from the parsed options and read by ProcessException to decide whether full
        /// exception details are printed.
        /// </summary>
        static bool verbose = false;
        /// <summary>
        /// Output callback handed to FlashAsync; the previous console color is saved and restored
        /// so only this text is colored.
        /// </summary>
        static void WriteColored(string text, ConsoleColor color)
        {
            ConsoleColor c = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.Write(text);
            Console.ForegroundColor = c;
        }

        public class Options
        {
            [Option('h', "hexfile", Required = false, HelpText = "Specify firmware.hex file. Defaults to 20-0101-bss-rfid-taster.hex")]
            public string hexfile { get; set; } = "20-0101-bss-rfid-taster.hex";

            [Option('c', "candevice", Required = false, HelpText = "Specify CAN-device (Linux only).")]
            public string canDevice { get; set; }

            [Option('b', "baudrate", Required = false, HelpText = "Set baudrate (Windows only). Defaults to 250000.")]
            public int baudrate { get; set; } = 250000;

            [Option('s', "scantime", Required = false, HelpText = "Specify time in seconds to scan for devices. Defaults to 5.0")]
            public double scantime { get; set; } = 5;

            [Option('i', "id", Required = false, HelpText = "Specify the id of the device to flash or \"all\".\n 123 represents a standard can id\n 123x represents an extended can id\n Do NOT use \"all\" on canbus with different device types")]
            public string id { get; set; } = "0";

            [Option('v', "verbose", Required = false, HelpText = "Enables more verbose output")]
            public bool verbose { get; set; }
        }

        static async Task<int> MainAsync(string[] args)
        {
            // Defaults duplicate the option defaults and are kept whenever a parsed value fails
            // its check below.
            string hexfile = "20-0101-bss-rfid-taster.hex";
            string canDevice = null;
            int baudrate = 250000;
            double scantime = 5.0;
            // Stays true unless the id option parses to "all" or to a valid nonzero id, so the
            // default "0" means scan only.
            bool scanOnly = true;
            UInt32 id = 0;

            CommandLine.Parser.Default.ParseArguments<Options>(args)
                .WithParsed(o =>
                {
                    if (o.verbose)
                    {
                        verbose = true;
                        Console.WriteLine("\nVerbose mode enabled!\n");
                    }
                    // A file name without a .hex or .h86 ending is silently ignored and the
                    // default file is used.
                    if (o.hexfile.EndsWith(".hex", StringComparison.InvariantCultureIgnoreCase) || o.hexfile.EndsWith(".h86", StringComparison.InvariantCultureIgnoreCase))
                    {
                        hexfile = o.hexfile;
                    }
                    // Baudrates outside the range above 1000 up to 1000000 are ignored, keeping
                    // 250000.
                    if ((o.baudrate > 1000) && (o.baudrate <= 1000000))
                    {
                        baudrate = o.baudrate;
                    }
                    if (o.scantime > 0)
                    {
                        scantime = o.scantime;
                    }
                    canDevice = o.canDevice;

                    // "all" leaves id at 0, which later means every scanned device is flashed.
                    if (o.id == "all")
                    {
                        scanOnly = false;
                    }
                    else if (o.id.Substring(o.id.Length - 1, 1) == "x")
                    {
                        UInt32 _id;
                        // For "123x" the trailing x is stripped, 123 is parsed and checked against
                        // the extended id mask, then tagged with the EXTENDED bit so it is
                        // distinguished from standard id 123.
                        if (UInt32.TryParse(o.id.Substring(0, o.id.Length - 1), out _id) && (_id > 0) && (_id <= ICanDevice.CANID_MASK_X))
                        {
                            id = _id | RfidTaster.EXTENDED;
                            scanOnly = false;
                        }
                    }
                    else
                    {
                        UInt32 _id;
                        // Plain numbers must lie between 1 and the standard id mask; anything else
                        // leaves scan-only mode on.
                        if (UInt32.TryParse(o.id, out _id) && (_id > 0) && (_id <= ICanDevice.CANID_MASK_STD))
                        {
                            id = _id;
                            scanOnly = false;
                        }
                    }
                })
                .WithNotParsed(e =>
                {
                    Environment.Exit(3);
                });

            if (scanOnly)
            {
                Console.WriteLine("\nNo valid id given - Scan only\n");
            }
            else
            {
                if (id == 0)
                {
                    Console.WriteLine("\nUpdate all selected!\n");
                }
                else
                {
                    Console.WriteLine("\nUpdate " + RfidTaster.FormatId(id) + " selected!\n");
                }
            }

            // The device and service are disposed on every return path, including the early
            // aborts.
            using (ICanDevice can = CanDevice.Create(canDevice))
            {
                can.SetOption(CanDeviceOption.Baudrate, baudrate);
                using (RfidService service = new RfidService(can))
                {

                    // Subscribed before Start so devices answering right away are still reported.
                    service.NewDevice += (RfidTaster d) => { Console.WriteLine($"Found {d}"); };
                    can.Start();
                    Console.WriteLine($"Scanning {scantime:F1}seconds bus={can.Device} baudrate={baudrate} for CAN RFID...");
                    DateTime end = DateTime.UtcNow.AddSeconds(scantime);
                    // Prints a dot about every 50 ms until the scan time ends; a key press ends
                    // the scan early and ReadKey consumes that key.
                    while (DateTime.UtcNow < end)
                    {
                        if (Console.KeyAvailable)
                        {
                            Console.ReadKey();
                            Console.WriteLine("...scan aborted by user.");
                            break;
                        }
                        Console.Write(".");
                        await Task.Delay(50);

                    }
                    Console.WriteLine();
                    if (service.Devices.Count == 0)
                    {
                        Console.WriteLine("No devices found, abort!");
                        return 1;
                    }

                    // Aborts before flashing if a specific id was requested but did not answer
                    // during the scan.
                    if ((id > 0) && service.Devices.Values.Where(d => d.Id == id).Count() == 0)
                    {
                        Console.WriteLine("given device not found, abort!");
                        return 1;
                    }

                    Console.WriteLine($"Scan completed with {service.Devices.Count} devices");

                    if (!scanOnly)
                    {
                        System.Collections.Generic.IEnumerable<RfidTaster> deviceset;
                        if (id > 0)
                        {
                            // Filters on the same combined id, so an extended id only matches
                            // devices carrying the EXTENDED bit.
                            deviceset = service.Devices.Values.Where(d => d.Id == id);
                        }
                        else
                        {
                            deviceset = service.Devices.Values;
                        }

                        // One token covers the whole flash run, so flashing all selected devices
                        // is cancelled after 120 seconds in total, not per device.
                        System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(120));
                        await service.FlashAsync(deviceset, hexfile, WriteColored, cts.Token);
                    }

                    return 0;
                }
            }
        }

        static void ProcessException(Exception error)
        {
            if (verbose)
            {
                Console.WriteLine($"Verbose Exception Details: {error}");
            }
            // Walks the InnerException chain because .Result wraps failures in an
            // AggregateException whose message alone would hide the real cause.
            while (error != null)
            {
                Console.WriteLine(error.GetType().Name + ": " + error.Message);
                error = error.InnerException;
            }
        }

        static int Main(string[] args)
        {
            try
            {
                // Blocking on .Result lets the synchronous entry point return MainAsync's exit
                // code directly.
                return MainAsync(args).Result;
            }
            catch (Exception e)
            {
                ProcessException(e);
            }
            // Reached only after an exception, giving exit code 2.
            return 2;
        }
    }
}
