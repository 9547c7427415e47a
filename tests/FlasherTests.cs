/*
 * Runs the built flasher as a separate process under `script`, so that it sees a pseudo-terminal.
 * It loads libraries from stubs/lib and reads a device list from VCAN_DEVICES. The test then
 * checks the exit code and console text for two runs: flashing every device, and naming an id that
 * is absent. Each call to Flasher starts a fresh process.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace tests
{
    /// <summary>
    /// Runs the built console flasher in a pseudo-terminal on the bus stand-in (stubs/lib/libc.so)
    /// with two devices, as a user would.
    /// </summary>
    public class FlasherTests
    {
        private static readonly string Output = AppContext.BaseDirectory.TrimEnd('/');
        /// <summary>
        /// From an output directory such as tests/bin/Debug/net10.0, four levels up reach the
        /// directory that holds both tests and RFIDTasterFlash.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(Output, "../../../.."));
        /// <summary>
        /// The parent folder name, e.g. "Debug", so the flasher is taken from the same build
        /// configuration as the tests.
        /// </summary>
        private static readonly string Configuration = Path.GetFileName(Path.GetDirectoryName(Output));

        private static (int code, string output) Flasher(string arguments)
        {
            var flasher = Path.Combine(Root, "RFIDTasterFlash/bin", Configuration, "net10.0/RFIDTaster.dll");
            // For script, -q suppresses its banners, -e passes the child's exit code through, -c
            // gives the command, and /dev/null discards the typescript.
            var start = new ProcessStartInfo("script", $"-qec \"dotnet {flasher} -s 1 {arguments}\" /dev/null")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs/lib");
            start.Environment["VCAN_DEVICES"] = "291,5x";
            using (var process = Process.Start(start))
            {
                // Reading begins before WaitForExit, so a full output pipe cannot stall the child
                // while the test waits on it.
                var output = process.StandardOutput.ReadToEndAsync();
                Assert.True(process.WaitForExit(90000), "the flasher did not finish");
                return (process.ExitCode, output.Result);
            }
        }

        [Fact]
        public void FlashesAllDevicesAndRefusesAnAbsentOne()
        {
            var hex = Path.Combine(Path.GetTempPath(), "flasher-test.hex");
            // An extended linear address record of 0x0801 followed by 16 bytes at offset 0 places
            // the data at 0x08010000, and the end record closes the file.
            File.WriteAllLines(hex, new[] { ":020000040801F1", ":10000000000102030405060708090A0B0C0D0E0F78", ":00000001FF" });

            var (code, output) = Flasher("-i all -h " + hex);
            Assert.Equal(0, code);
            Assert.Contains("Found #5x", output);
            Assert.Contains("finished", output);

            (code, output) = Flasher("-i 77 -h " + hex);
            Assert.Equal(1, code);
            Assert.Contains("given device not found, abort!", output);
        }
    }
}
