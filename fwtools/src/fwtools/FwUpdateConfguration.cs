/*
 * Holds the settings for building a firmware update, read from and written to XML through
 * XmlSerializer, together with the hex data they are applied to. The usual order is LoadFromFile
 * (or the constructor), then LoadHexFiles to fill Data from the listed files relative to BasePath,
 * then optionally PrepareSettingsSector to append a hardware-info block, and finally
 * WriteBinaryFirmwareFile. WriteBinaryFirmwareFile emits a small header followed by each used
 * flash sector, optionally XOR-masked by an LFSR seeded from Secret, and a CRC per sector.
 * BasePath follows SourceFileName, so relative hex file names resolve against the folder of the
 * config file.
 */
using de.fenletec.h86version;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.IO;
using System.ComponentModel;
using System.Text;

namespace de.fenletec.fwtools
{
    public class FwUpdateConfguration
    {
        /// <summary>
        /// Written as the third ushort of the binary file header.
        /// </summary>
        public ushort projectId;
        /// <summary>
        /// XmlSerializer leaves the element out while the value equals DefaultValue. On load, the
        /// initializer supplies true when the element is absent.
        /// </summary>
        [DefaultValue(true)]
        public bool ShowProgressDetails { get; set; } = true;
        public string hardwareDescription;
        public ushort hardwareVersion;

        /// <summary>
        /// Location and size of the settings sector. A length of 0 makes PrepareSettingsSector do
        /// nothing.
        /// </summary>
        public HUInt32 HARDWARE_INFO_ADDRESS;
        public HUInt32 HARDWARE_INFO_LENGTH;

        public uint serial;
        public string password;
        public string[] hexFiles;
        public bool WriteSettingsSector;
        public bool ShowWriteSettingsSectorOption;

        public bool UseMassErase;

        /// <summary>
        /// Range of the structure that VersionInfo reads. If either value is 0, VersionInfo returns
        /// an empty result.
        /// </summary>
        public HUInt32 VERSION_INFO_ADDRESS;
        public HUInt32 VERSION_INFO_LENGTH;

        /// <summary>
        /// Key for masking the sector data in WriteBinaryFirmwareFile. A value of 0 leaves the data
        /// unmasked.
        /// </summary>
        public HUInt32 Secret;

        /// <summary>
        /// Layout handed to Sector.Get_FlashSectors. The constructor defaults are base 0x08000000,
        /// size 131072 and sector size 2048 (131072 / 2048 = 64).
        /// </summary>
        public HUInt32 FlashBase;
        public HUInt32 FlashSize;
        public HUInt32 FlashSectorSize;
        /// <summary>
        /// The assembly time in the settings sector is counted in seconds from January 1 of this
        /// year.
        /// </summary>
        public int BaseYear = 1970;

        /// <summary>
        /// 0 means "take it from VersionInfo" in LoadHexFiles. Only the low 16 bits reach the
        /// binary header.
        /// </summary>
        public uint FirmwareVersion;

        [DefaultValue(null)]
        public string ConnectionString;

        /// <summary>
        /// This field is private, so XmlSerializer does not write it. LoadFromFile restores the
        /// path after reading.
        /// </summary>
        private string sourceFileName;

        /// <summary>
        /// Not serialized, and null until LoadHexFiles runs. PrepareSettingsSector and
        /// WriteBinaryFirmwareFile both use it, so call LoadHexFiles first.
        /// </summary>
        [XmlIgnore]
        public H86Data Data;

        public FwUpdateConfguration()
        {
            hardwareDescription = "Generic Firmwareupdate";
            FlashBase = 0x08000000U;
            FlashSize = 128U * 1024;
            FlashSectorSize = 2048;
            hexFiles = new string[0];

            HARDWARE_INFO_ADDRESS = 0;
            HARDWARE_INFO_LENGTH = 0;

            VERSION_INFO_ADDRESS = 0;
            VERSION_INFO_LENGTH = 0;

            serial = 1;
            password = "123456789ABCDEF";
            BaseYear = 1970;
            UseMassErase = false;

            WriteSettingsSector = false;
            ShowWriteSettingsSectorOption = false; //Default is off

            // The default folder comes from the application's base directory, so a new
            // configuration saves as config.xml there.
            BasePath = System.IO.Path.GetDirectoryName(AppContext.BaseDirectory);

            sourceFileName = System.IO.Path.Combine(BasePath, "config.xml");
        }

        /// <summary>
        /// Adds all .hex files in the target folder as well as all subfolders.
        /// </summary>
        public void SearchFolderForHexFiles(string baseDirectory)
        {
            // Only bare file names are stored, .hex before .h86. They resolve back through
            // AbsoluteHexFiles because BasePath becomes the searched folder.
            BasePath = System.IO.Path.GetFullPath(baseDirectory);
            hexFiles = System.IO.Directory.GetFiles(BasePath, "*.hex")
                .Concat(System.IO.Directory.GetFiles(BasePath, "*.h86"))
                .Select(f => System.IO.Path.GetFileName(f)).ToArray();
        }

        [XmlIgnore]
        public string SourceFileName
        {
            get
            {
                return sourceFileName;
            }

            set
            {            
                sourceFileName = value;
                // Every assignment moves BasePath to the new file's folder. A blank value falls
                // back to the application base directory.
                BasePath = Path.GetDirectoryName(string.IsNullOrWhiteSpace(SourceFileName) ? AppContext.BaseDirectory : SourceFileName);
            }

        }

        public void PrepareSettingsSector(bool forceAppend=false)
        {
            // The non-short-circuit | gives the same result as || here. A zero
            // HARDWARE_INFO_LENGTH skips the sector even when forceAppend is set.
            if ((this.WriteSettingsSector | forceAppend) && (HARDWARE_INFO_LENGTH > 0))
            {
                // Some board specific variables (e.g. Serialnumber) should be written to the flash.
                var s = new HardwareInfo(this);

                Console.WriteLine($"adding settings sector (0x{HARDWARE_INFO_ADDRESS:X8}:...\n{s}");
                var hardwareInfo = new Sector(HARDWARE_INFO_ADDRESS, HARDWARE_INFO_LENGTH);
                // Fields are written from offset 0 in this order: project id, hardware version,
                // serial, assembly time, password.
                hardwareInfo.Write(0, (w) =>
                {
                    w.Write(s.ProjectId);
                    w.Write(s.HardwareVersion);
                    w.Write(s.Serial);
                    // Seconds since January 1 of BaseYear, truncated to uint. An assembly date
                    // exactly one day after that start gives 86400.
                    w.Write((uint)s.AssemblyDate.Subtract(new DateTime(this.BaseYear, 1, 1)).TotalSeconds);
                    // The appended NUL makes a zero-terminated string. Together with the 16-byte
                    // check below, the password must be exactly 15 ASCII characters.
                    string pw = s.Password + "\x0000"; //add to make a C-String
                    byte[] pwb = Encoding.ASCII.GetBytes(pw);
                    // Decoding the bytes back detects characters that did not survive ASCII
                    // encoding.
                    if(Encoding.ASCII.GetString(pwb) != pw){
                        throw new InvalidOperationException("Das Passwort enthält ungültige Zeichen (NUR ASCII erlaubt)!");
                    }
                    if (pwb.Length != 16)
                    {
                        throw new InvalidOperationException("Passwort muss exakt 15 Zeichen haben!");
                    }
                    w.Write(pwb);
                });
                // The sector's records go after the file records. Data must already exist, and
                // LoadHexFiles replaces it.
                this.Data.AddRange(hardwareInfo.GetH86Records());
            }
        }

        [XmlIgnore]
        public string BasePath{ get; set;}

        [XmlIgnore]
        public string[] AbsoluteHexFiles
        {
            get
            {
                // Path.Combine keeps a rooted second argument, so an absolute entry stays
                // absolute.
                return hexFiles.Select(f => (System.IO.Path.GetFullPath(System.IO.Path.Combine(BasePath, f)))).ToArray();
            }
        }


        public void LoadHexFiles(IEnumerable<string> userSuppliedList = null)
        {
            // Data is rebuilt from scratch on each call, which drops a settings sector added
            // earlier.
            this.Data = new H86Data();
            var l = (userSuppliedList == null) ? AbsoluteHexFiles : userSuppliedList.Select(f => (System.IO.Path.GetFullPath(System.IO.Path.Combine(BasePath, f))));
            foreach (var f in l)
            {
                Console.WriteLine("Processing \"" + f + "\"...");
                var hdata = H86Data.FromFile(f);
                // AddRange drops end-of-file records, so several files join into one record list.
                this.Data.AddRange(hdata);
            }

            // An explicit FirmwareVersion from the config takes precedence. Only 0 pulls the value
            // from the loaded data.
            if (this.FirmwareVersion == 0)
            {
                FirmwareVersion = this.VersionInfo.Version;
            }
        }

        public void WriteBinaryFirmwareFile(BinaryWriter outFileWriter)
        {
            // Apply throws for any byte that no flash sector accepts. Only sectors reporting Used
            // are written.
            var sectors = Data.Apply(Sector.Get_FlashSectors(FlashBase, FlashSize, FlashSectorSize)).Where(b => b.Used).ToArray();

            Console.WriteLine($"{sectors.Length} blocks with {FlashSectorSize} byte of data located!");
            Console.WriteLine($"FirmwareVersion: {FirmwareVersion}");
            if (Secret == 0)
            {
                ConsoleExtensions.ColorWriteLine(ConsoleColor.Yellow, "No secret token was configured!");
            }
            else
            {
                Console.WriteLine($"Secret is 0x{Secret:X8}");
            }
            // The header is five ushorts in BinaryWriter's little-endian order: format, header
            // length 10 (5 × 2 bytes), projectId, hardwareVersion and the low 16 bits of
            // FirmwareVersion.
            ushort formatVersion = 0x0100;
            ushort headerLength = 10;
            outFileWriter.Write(formatVersion);
            outFileWriter.Write(headerLength);
            outFileWriter.Write(projectId);
            outFileWriter.Write(hardwareVersion);
            outFileWriter.Write((ushort)FirmwareVersion);
            // Each sector entry consists of its uint start address, its data bytes and a CRC32 of
            // those bytes as written.
            foreach (var bl in sectors)
            {
                if (ShowProgressDetails)
                {
                    Console.WriteLine($"Processing sector starting at 0x{bl.StartAddr:X8}...");
                }

                outFileWriter.Write(bl.StartAddr);

                if (Secret != 0)
                {
                    // A new generator for each sector, seeded by the start address and Secret. The
                    // mask for one sector therefore does not depend on the sectors before it.
                    LFSR rnd = new LFSR();
                    rnd.init_Random(bl.StartAddr, Secret);
                    // Each 32-bit value masks four bytes, lowest byte first. Size needs to be a
                    // multiple of 4; 2048 uses 512 values.
                    for (int i = 0; i < bl.Size; i += 4)
                    {
                        var m = rnd.nextRandom();
                        bl.Data[i + 0] = (Byte)(((m & 0x000000FF) >> 0) ^ bl.Data[i + 0]);
                        bl.Data[i + 1] = (Byte)(((m & 0x0000FF00) >> 8) ^ bl.Data[i + 1]);
                        bl.Data[i + 2] = (Byte)(((m & 0x00FF0000) >> 16) ^ bl.Data[i + 2]);
                        bl.Data[i + 3] = (Byte)(((m & 0xFF000000) >> 24) ^ bl.Data[i + 3]);
                    }
                }

                outFileWriter.Write(bl.Data);
                // The masking changed bl.Data in place, so the CRC covers the masked bytes exactly
                // as they appear in the file.
                var crc = new Crc32().ComputeHash(bl.Data);
                outFileWriter.Write(crc);
            }
        }

        public static FwUpdateConfguration LoadFromFile(string fileName)
        {
            var filepath = Path.GetFullPath(fileName);

            // XmlSerializer creates the object through the parameterless constructor, so elements
            // missing from the XML keep the constructor's defaults.
            var config = filepath.Deserialize<FwUpdateConfguration>();

            // Setting the absolute path also sets BasePath to the config file's folder.
            config.SourceFileName = filepath;
            return config;
        }

        public void Save()
        {
            if (!string.IsNullOrWhiteSpace(SourceFileName))
            {
                // Normalizing goes through the setter and refreshes BasePath.
                SourceFileName = Path.GetFullPath(SourceFileName);
            }
            this.SerializeToFile(this.SourceFileName);
        }

        public void SaveToFile(string filename)
        {
            this.SourceFileName = Path.GetFullPath(filename);
            this.Save();
        }

        /// <summary>
        /// Each read builds a new instance.
        /// </summary>
        public static FwUpdateConfguration Sample
        {
            get
            {
                var fwc = new FwUpdateConfguration();
                fwc.projectId = 12345;
                fwc.hardwareDescription = "Sample configuration";
                fwc.hexFiles = new string[] { "file1.h86", "bootloader.hex" };
                fwc.serial = 17334;
                fwc.Secret = 1234;
                return fwc;
            }
        }

        public VersionInfo VersionInfo
        {
            get
            {
                // With no configured range or no loaded Data, a default VersionInfo is returned
                // without reading anything.
                if ((this.VERSION_INFO_LENGTH == 0) || (this.VERSION_INFO_ADDRESS == 0) || (this.Data == null))
                {
                    return new VersionInfo();
                }
                else
                {
                    // GetSector copies the bytes of Data in that range into one sector, ignoring
                    // all others. The structure is read from its offset 0.
                    return this.Data.GetSector(this.VERSION_INFO_ADDRESS, this.VERSION_INFO_LENGTH).Read<VersionInfo>(0, r => new VersionInfo(r));
                }
            }
        }

        public override string ToString()
        {
            return $@"
Config file      : ""{SourceFileName}""
Project          : {this.projectId}
Description      : {this.hardwareDescription}
Hardware Version : {this.hardwareVersion}
Hardware Info    : {this.HARDWARE_INFO_LENGTH}bytes @ 0x{this.HARDWARE_INFO_ADDRESS:X8}
Serial           : {this.serial}
Files            : {string.Join(",", this.hexFiles)}
Flash            : {this.FlashSize/1024}kBytes @ 0x{this.FlashBase:X8}
Sector Size      : {this.FlashSectorSize}Bytes
Version Info     : {this.VERSION_INFO_LENGTH}bytes @ 0x{this.VERSION_INFO_ADDRESS:X8}
{VersionInfo}
";
        }
    }
}
