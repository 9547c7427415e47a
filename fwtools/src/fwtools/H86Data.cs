/*
 * Holds the records of a hex file as a list, parses them from text lines, and writes their bytes
 * into Sector memory ranges. Every constructor ends in the line constructor: records are formatted
 * to text and parsed back, so records built in code are checked the same way as file input. Lines
 * starting with ':' before the end-of-file record become records, and lines of the form
 * <tag>value</tag> become options with case-insensitive keys. All other lines are kept as
 * CommentLines. Apply walks the records in order, tracks the extended linear address, and hands
 * each data byte to the first sector that takes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace de.fenletec.fwtools
{
    public class H86Data : IEnumerable<H86Record>
    {
        /// <summary>
        /// The parser and AddRange leave end-of-file records out; SaveToFile appends one.
        /// </summary>
        List<H86Record> records;
        
        /// <summary>
        /// Filled from &lt;tag&gt; lines. Apply also stores the start linear address here.
        /// </summary>
        Dictionary<string,string> options;

        public static H86Data FromFile(string path)
        {
            // DisplayName is set to the path so that ToString names the file.
            return new H86Data(File.ReadAllLines(path)) { DisplayName = path };
        }

        public Sector GetSector(uint start, uint size)
        {
            // The empty unmapped action means bytes outside the range are skipped without error.
            return Apply(new Sector[] { new Sector(start, size) }, u => { }).First();
        }

        public static H86Data FromText(string text)
        {
            // Splitting on both CR and LF, with empty entries removed, handles LF, CRLF and CR
            // endings. Error line numbers then count only non-empty lines.
            return new H86Data(text.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
        }

        public string DisplayName { get; set; }

        public int NumberOfRecords => records.Count;

        public override string ToString()
        {
            if (!string.IsNullOrEmpty(DisplayName))
            {
                return DisplayName;
            }
            return base.ToString();
        }

        /// <summary>
        /// Allows to inspect, modify or remove recor.
        /// </summary>
        /// <param name="map"></param>
        public void Filter(Func<H86Record, uint, H86Record> map)
        {
            // offset is the latest extended linear address, so map can compute the absolute
            // address as offset + Address. Returning null drops the record.
            var items = new List<H86Record>(records.Count);
            uint offset = 0;
            foreach (var r in records)
            {
                if (r.RecordType == RecordType.ExtendedLinearAddress)
                {
                    offset = r.ExtendedLinearAddress;
                }
                var mapped = map(r, offset);
                if (mapped != null)
                {
                    items.Add(mapped);
                }
            }

            // The list is replaced only after all records are mapped, so an exception in map
            // leaves the data unchanged.
            records = items;
        }

        /// <summary>
        /// Formatting and reparsing gives the new instance its own record objects. An end-of-file
        /// record among them ends the data, and any records after it become comment lines.
        /// </summary>
        public H86Data(IEnumerable<H86Record> records)
            : this(records.Select(r => r.ToString()).ToArray())
        {
        }

        public H86Data() : this(Enumerable.Empty<H86Record>())
        {
        }

        public void AddRange(IEnumerable<H86Record> records)
        {
            // End-of-file records are dropped because Apply stops at one, and appended data must
            // stay reachable.
            this.records.AddRange(records.Where(r => r.RecordType != RecordType.EndOfFile));
        }

        public H86Data(IEnumerable<Sector> sectors)
            : this(sectors.SelectMany(s => s.GetH86Records()))
        {
        }

        /// <summary>
        /// Lines are read lazily. A null stream gives no lines and therefore an empty object. The
        /// StreamReader disposes the stream once reading finishes.
        /// </summary>
        public static IEnumerable<string> ReadStreamLines(Stream stream)
        {
            if (stream != null)
            {
                using (var sr = new StreamReader(stream))
                {
                    while (!sr.EndOfStream)
                    {
                        yield return sr.ReadLine();
                    }
                }
            }
        }
        public H86Data(Stream stream) : this(ReadStreamLines(stream))
        {
            
        }

        public H86Data(IEnumerable<string> lines)
        {
            int lc = 0;
            options = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            // Matches a tag, text without '<', and the same closing tag anywhere in the line:
            // "<Name>abc</Name>" gives tag Name and value abc. The tag needs at least two
            // characters.
            Regex optReg = new Regex(@"^.*<(?<tag>[A-Za-z]+\w+)>(?<value>[^<]*)</\k<tag>>.*$",RegexOptions.CultureInvariant|RegexOptions.ExplicitCapture);
            records = new List<H86Record>();
            bool eofFound = false;
            List<string> commentList = new List<string>();
            foreach (var fullLine in lines)
            {
                // lc counts every line, including non-record lines, so for file input it matches
                // the source line number.
                lc++;
                if (fullLine != null)
                {
                    var line = fullLine.Trim();
                    // Records are recognized on the trimmed line. After the end-of-file record,
                    // ':' lines fall through to the comment branch.
                    if (!eofFound && line.StartsWith(":"))
                    {
                        var rec = new H86Record(line, lc);
                        if (rec.RecordType == RecordType.EndOfFile)
                        {
                            // EOF Record found, end data section
                            eofFound = true;
                        }
                        else
                        {
                            records.Add(rec);
                        }
                    }
                    else if (fullLine.StartsWith("<"))
                    {
                        // Search for "<tag>"
                        var m = optReg.Match(fullLine);
                        if (m.Success)
                        {
                            var tag = m.Groups["tag"].Value;
                            var value = m.Groups["value"].Value;
                            // A repeated tag overwrites the earlier value. '<' lines that do not
                            // match are dropped.
                            options[tag] = value;
                        }
                    }
                    else if (fullLine.StartsWith(";"))
                    {
                        // The leading ';' is cut off. Other text, blank lines included, is kept
                        // unchanged.
                        commentList.Add(fullLine.Substring(1));                        
                    }
                    else
                    {
                        commentList.Add(fullLine);        
                    }
                }
            }
            CommentLines = commentList.ToArray();
        }

        public string[] CommentLines{ get; set; }

        public T GetOption<T>(string key, T defaultValue)
        {
            try
            {
                string textValue;
                if (!options.TryGetValue(key, out textValue))
                {
                    return defaultValue;
                }
                // Conversion uses the invariant culture. "16" gives 16 for int, but "0x10" fails
                // and returns defaultValue, as does any other conversion error.
                return (T)Convert.ChangeType(textValue, typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        public void SaveToFile(string path)
        {
            // Exactly one end-of-file record is appended. Options and comment lines are not
            // written.
            File.WriteAllLines(path, records.Concat(new H86Record[] { H86Record.EndOfFile }).Select(r => r.ToString()).ToArray());
        }

        /// <summary>
        /// Writes the H86 data into the supplied memory ranges. Will throw an ApplicationException if memory ranges are not available
        /// </summary>
        /// <param name="memoryRanges"></param>
        /// <returns>Enumeration of all memory ranges</returns>
        public IEnumerable<Sector> Apply(IEnumerable<Sector> memoryRanges)
        {
            return Apply(memoryRanges, (unmappedAddress) =>
            {
                // The first byte that no range accepts aborts the mapping, reporting its address.
                throw new ApplicationException($"Could not map address 0x{unmappedAddress:X8}!");
            });
        }

        /// <summary>
        /// Writes the H86 data into the supplied memory ranges
        /// </summary>
        /// <param name="memoryRanges"></param>
        /// <param name="unmappedAction">The target address will be passed on if it cannot be mapped</param>
        /// <returns></returns>
        public IEnumerable<Sector> Apply(IEnumerable<Sector> memoryRanges, Action<uint> unmappedAction)
        {
            uint extendedAddress = 0;
            if(memoryRanges==null){
                throw new ArgumentNullException("memory ranges");
            }
            // Records are handled in list order, so each data record uses the last extended linear
            // address before it.
            foreach (var r in this.records)
            {
                switch (r.RecordType)
                {
                    case RecordType.DataRecord:

                        for (int i = 0; i < r.Data.Length; i++)
                        {
                            // Extended 0x08000000 plus Address 0x0010 plus i = 3 gives 0x08000013.
                            // A sum above 0xFFFFFFFF wraps in the uint cast.
                            var realAddress = (uint)(extendedAddress + r.Address + i);
                            var e = memoryRanges.GetEnumerator();
                            var unmapped = true;
                            // SetValue returns true while the byte is still unmapped, so the first
                            // sector that returns false keeps it. memoryRanges is enumerated again
                            // for every byte, so it must yield the same Sector objects each time.
                            while (unmapped && e.MoveNext())
                            {
                                unmapped = e.Current.SetValue(realAddress, r.Data[i]);
                            }
                            if (unmapped)
                            {
                                unmappedAction(realAddress);
                            }
                        }
                        break;

                    case RecordType.EndOfFile:
                        // Reached only when Filter put an end-of-file record into the list.
                        return memoryRanges;

                    case RecordType.ExtendedLinearAddress:
                        extendedAddress = r.ExtendedLinearAddress;
                        break;

                    case RecordType.StartLinearAddress:
                        // Stored as a decimal string under the key "StartLinearAddress", so
                        // GetOption can read it after Apply.
                        this.options[r.RecordType.ToString()] = r.StartLinearAddress.ToString();
                        break;

                    default:
                        throw new ApplicationException($"Unsupported record type {r.RecordType}");
                }
            }
            return memoryRanges;
        }

        public IEnumerator<H86Record> GetEnumerator()
        {
            return records.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return records.GetEnumerator();
        }
    }
}
