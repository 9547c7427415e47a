/*
 * Runs the fwtools command runner in-process and captures its console text by swapping
 * Console.Out, and Console.In where a command prompts. Each test instance owns a fresh temp
 * directory, which Dispose deletes. WriteConfig builds the usual inputs: a hex file with one
 * sector and an XML config that names it. The tests cover sample configs, the encrypted binary,
 * settings with serial counting, version printing, bin2c, exit codes, hex parsing errors, sector
 * mapping, CRC-32, numeric config fields and version comments.
 */
using de.fenletec.commandline;
using de.fenletec.fwtools;
using de.fenletec.h86version;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace tests
{
    public class FwToolsTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so no two tests share this directory.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("fwtools").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        private string PathOf(string name) => Path.Combine(dir, name);

        private static (int code, string output) Fwtools(params string[] args)
        {
            // Console.Out is process-wide; the finally block puts it back even when Main throws.
            var old = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                return (CommandRunner.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(old);
            }
        }

        /// <summary>Writes a hex file with the given bytes at the address and a config that names it.</summary>
        private string WriteConfig(uint address, byte[] data, Action<FwUpdateConfguration> setup)
        {
            var sector = new Sector(address, data);
            new H86Data(new[] { sector }).SaveToFile(PathOf("fw.hex"));
            // hexFiles holds a bare file name, and the hex file is written into the same directory
            // as c.xml.
            var config = new FwUpdateConfguration { projectId = 4711, hexFiles = new[] { "fw.hex" } };
            // The setup callback runs before saving, so its changes reach the XML that the command
            // reads.
            setup(config);
            config.SaveToFile(PathOf("c.xml"));
            return PathOf("c.xml");
        }

        [Fact]
        public void SampleConfigWritesAConfigThatLoadsBack()
        {
            Assert.Equal(0, Fwtools("SampleConfig", PathOf("s.xml")).code);
            Assert.Contains("<Secret>0x000004D2</Secret>", File.ReadAllText(PathOf("s.xml")));
            var config = FwUpdateConfguration.LoadFromFile(PathOf("s.xml"));
            Assert.Equal(12345, config.projectId);
            Assert.Equal(1234u, (uint)config.Secret);
            Assert.Equal(new[] { "file1.h86", "bootloader.hex" }, config.hexFiles);
        }

        [Fact]
        public void CreateBinaryWritesHeaderAndEncryptedSectorWithCrc()
        {
            var plain = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            var config = WriteConfig(0x08010000, plain, c => c.Secret = 0x1234);

            Assert.Equal(0, Fwtools("CreateBinary", "-config=" + config, "-OutputFile=" + PathOf("fw.bin")).code);

            var bin = File.ReadAllBytes(PathOf("fw.bin"));
            // A 10-byte header, a 4-byte sector address, one 2048-byte sector and a 4-byte CRC add
            // up to 2066. The 16 input bytes still occupy a whole sector.
            Assert.Equal(10 + 4 + 2048 + 4, bin.Length);
            // Bytes 4–5, 0x67 0x12, are the project id 4711 (0x1267) stored little-endian.
            Assert.Equal(new byte[] { 0x00, 0x01, 0x0A, 0x00, 0x67, 0x12, 0x00, 0x00, 0x00, 0x00 }, bin.Take(10));
            Assert.Equal(0x08010000u, BitConverter.ToUInt32(bin, 10));
            var data = bin.Skip(14).Take(2048).ToArray();
            // The sector data is XORed word by word with an LFSR seeded from the sector address
            // and Secret, so regenerating the first value decrypts the first word.
            var lfsr = new LFSR();
            lfsr.init_Random(0x08010000, 0x1234);
            Assert.Equal(BitConverter.ToUInt32(plain, 0) ^ lfsr.nextRandom(), BitConverter.ToUInt32(data, 0));
            // The CRC follows the sector and is computed over the encrypted bytes, not the plain
            // ones.
            Assert.Equal(new Crc32().ComputeHash(data), bin.Skip(14 + 2048));
        }

        [Fact]
        public void CreateSettingsWritesTheSerialAndPromptsForTheNextOne()
        {
            // The config stores serial 5, but the command line below overrides it.
            var config = WriteConfig(0x08010000, new byte[16], c => { c.HARDWARE_INFO_ADDRESS = 0x0801F800; c.HARDWARE_INFO_LENGTH = 0x20; c.serial = 5; });

            Assert.Equal(0, Fwtools("CreateSettings", "-config=" + config, "-SerialNo=17", "-OutputFile=" + PathOf("s.hex")).code);
            var settings = H86Data.FromFile(PathOf("s.hex")).GetSector(0x0801F800, 0x20);
            // The settings block holds the project id as a UInt16 at offset 0, the serial as a
            // UInt32 at offset 4, and 16 ASCII bytes at offset 12.
            Assert.Equal(4711, settings.Read(0, r => r.ReadUInt16()));
            Assert.Equal(17u, settings.Read(4, r => r.ReadUInt32()));
            Assert.Equal("123456789ABCDEF\0", Encoding.ASCII.GetString(settings.Data, 12, 16));
            // The serial that was used, 17, is written back into the config file.
            Assert.Equal(17u, FwUpdateConfguration.LoadFromFile(config).serial);

            var oldIn = Console.In;
            // An empty line accepts the offered default, which is the stored 17 plus one.
            Console.SetIn(new StringReader(Environment.NewLine));
            try
            {
                var (code, output) = Fwtools("CreateSettings", "-config=" + config, "-OutputFile=" + PathOf("s.hex"));
                Assert.Equal(0, code);
                Assert.Contains("Serial [18]", output);
            }
            finally
            {
                Console.SetIn(oldIn);
            }
            Assert.Equal(18u, FwUpdateConfguration.LoadFromFile(config).serial);
        }

        [Fact]
        public void PrintVersionPrintsTheVersionInfo()
        {
            // The 128 bytes are filled as 4 (CRC word) + 4 (version) + 60 (date) + 60 (time).
            var info = new Sector(0x08010000, 128u);
            info.Write(0, w =>
            {
                w.Write(0xCAFEBABEu);
                w.Write(102u);
                w.Write(Encoding.ASCII.GetBytes("Jan  2 2024".PadRight(60, '\0')));
                w.Write(Encoding.ASCII.GetBytes("12:34:56".PadRight(60, '\0')));
            });
            var config = WriteConfig(0x08010000, info.Data, c => { c.VERSION_INFO_ADDRESS = 0x08010000; c.VERSION_INFO_LENGTH = 128; });
            // Before PrintVersion reads the hex data, the config's own text shows the version as
            // "?".
            Assert.Contains("Fimware version  : ?", FwUpdateConfguration.LoadFromFile(config).ToString());

            // "-CONFIG=" in capitals still works, so option names are matched regardless of case,
            // and so are command names (see "BIN2C" below).
            var (code, output) = Fwtools("PrintVersion", "-CONFIG=" + config);

            Assert.Equal(0, code);
            Assert.Contains("Fimware version  : 102(CRC:0xCAFEBABE)", output);
            Assert.Contains("Build            : Jan  2 2024, 12:34:56", output);
        }

        [Fact]
        public void Bin2cWritesTheCArrayWithOrWithoutEndOfLineConversion()
        {
            File.WriteAllBytes(PathOf("in.txt"), new byte[] { 0x61, 0x0D, 0x0A, 0x62 });

            Assert.Equal(0, Fwtools("bin2c", PathOf("in.txt")).code);
            // Line [1] holds the bytes as "0xNN, " entries. Without -eol, CR LF stays intact, and
            // the output name is the input name with .inc.
            Assert.Equal("0x61, 0x0D, 0x0A, 0x62, ", File.ReadAllLines(PathOf("in.inc"))[1]);

            Assert.Equal(0, Fwtools("BIN2C", "-eol", PathOf("in.txt"), PathOf("out.inc")).code);
            // With -eol the 0x0D is dropped, so CR LF becomes a single 0x0A.
            Assert.Equal("0x61, 0x0A, 0x62, ", File.ReadAllLines(PathOf("out.inc"))[1]);
        }

        [Fact]
        public void RunnerPrintsUsageOrTheErrorWithItsExitCode()
        {
            // Usage mistakes give exit code 1: an unknown command, no arguments, too many or too
            // few, or an unknown option.
            var (code, output) = Fwtools("NoSuchCommand");
            Assert.Equal(1, code);
            Assert.Contains("usage: fwtools", output);
            Assert.NotNull(AssemblyVersionInfo.Version);
            Assert.Contains("-OutputFile (default: firmware.bin)", output);
            Assert.Equal(1, Fwtools().code);
            Assert.Equal(1, Fwtools("SampleConfig", "a.xml", "b.xml").code);
            Assert.Equal(1, Fwtools("bin2c").code);
            Assert.Equal(1, Fwtools("bin2c", "-nosuchoption", "in.txt").code);

            (code, output) = Fwtools("bin2c", PathOf("missing.txt"));
            Assert.Equal(2, code);
            Assert.Contains("missing.txt", output);
        }

        [Fact]
        public void HexRecordErrorsNameTheirLine()
        {
            var lrc = Assert.Throws<ApplicationException>(() => H86Data.FromText(":0400000001020304F2\n:0400100001020304F3"));
            Assert.Equal("line#2: LRC error!", lrc.Message);
            // The length byte says 5, but only 4 data bytes follow.
            var length = Assert.Throws<ApplicationException>(() => H86Data.FromText(":0500000001020304F2"));
            Assert.Equal("line#1: length mismatch!", length.Message);
        }

        [Fact]
        public void AnAddressOutsideEverySectorThrows()
        {
            // Two extended address records place the same four bytes at 0x08000000 and at
            // 0x09000000.
            var data = H86Data.FromText(":020000040800F2\n:0400000001020304F2\n:020000040900F1\n:0400000001020304F2");
            var sectors = Sector.Get_FlashSectors(0x08000000, 0x1000, 0x800);
            // The sectors start at 0x08000000, so the record at 0x09000000 has no sector, and
            // Apply names that address.
            var error = Assert.Throws<ApplicationException>(() => data.Apply(sectors));
            Assert.Equal("Could not map address 0x09000000!", error.Message);
            Assert.Equal(0x08000000u, sectors[0].MinAddr);
        }

        [Fact]
        public void Crc32GivesTheCheckValueAndItsIncrementalFormMatches()
        {
            var text = Encoding.ASCII.GetBytes("123456789");
            // 0xCBF43926 is the standard CRC-32 check value for "123456789". ComputeHash returns
            // it little-endian.
            Assert.Equal(BitConverter.GetBytes(0xCBF43926u), new Crc32().ComputeHash(text));

            // Setting Value to 0 and inverting gives the usual all-ones start, and the final
            // Invert applies the output XOR, matching ComputeHash.
            var crc = new Crc32 { Value = 0 };
            crc.Invert();
            foreach (var b in text.Take(8))
                crc.Update(b);
            // A ushort is fed low byte first.
            crc.Update((ushort)0x3039); // '9', then 0x30 ('0')
            crc.Invert();
            Assert.Equal(BitConverter.ToUInt32(new Crc32().ComputeHash(Encoding.ASCII.GetBytes("1234567890")), 0), crc.Value);
        }

        [Fact]
        public void HUInt32ReadsHexAndDecimal()
        {
            // A 0x prefix, an h suffix and plain decimal all parse to 31.
            File.WriteAllText(PathOf("h.xml"), "<FwUpdateConfguration><FlashBase>0x1F</FlashBase><FlashSize>1Fh</FlashSize><Secret>31</Secret></FwUpdateConfguration>");
            var config = FwUpdateConfguration.LoadFromFile(PathOf("h.xml"));
            Assert.Equal(31u, (uint)config.FlashBase);
            Assert.Equal(31u, (uint)config.FlashSize);
            Assert.Equal(31u, (uint)config.Secret);
        }

        [Fact]
        public void VersionInfosComeFromCommentLines()
        {
            // Comment lines count with or without a leading ';', even after the end record. "##
            // date vX.YY text" starts an entry, with v1.02 read as 102. Each following "- " line
            // is added to the entry above it.
            var data = H86Data.FromText(";## 2024-01-02 v1.02 first\n;- fixed a\n:00000001FF\n## 2024-02-03 v1.03 second release\n- added b\n- added c");
            var versions = H86Version.GetVersionInfos(data).ToArray();
            Assert.Equal(new ushort[] { 102, 103 }, versions.Select(v => v.Version));
            Assert.Equal(new DateTime(2024, 1, 2), versions[0].Date);
            Assert.Equal("second release", versions[1].Info);
            Assert.Equal(new[] { "- fixed a" }, versions[0].Changes);
            Assert.Equal(new[] { "- added b", "- added c" }, versions[1].Changes);
        }
    }
}
