/*
 * Extracts release entries from the comment lines of hex data. A line like "## yyyy-MM-dd v1.23
 * text" starts an entry, and the non-blank lines up to the next such header become its Changes.
 * Versions are held in hundredths, so v1.23 is stored as 123.
 */
using de.fenletec.fwtools;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace de.fenletec.h86version
{
    public class H86Version
    {
        /// <summary>
        /// The version needs digits on both sides of the dot and whitespace after it. The date
        /// pattern is loose; ParseExact checks it afterwards.
        /// </summary>
        private static Regex headerReg = new Regex(@"^##\s+(?<date>\d{4}-\d{2}-\d{2})\s+v(?<version>\d+\.\d+)\s(?<info>.*)\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.Multiline);

        public H86Version(Match match)
        {
            // Adding 0.5 before the cast rounds, so a product such as 122.999… becomes 123 instead
            // of truncating to 122.
            Version = (ushort)(double.Parse(match.Groups["version"].Value, CultureInfo.InvariantCulture) * 100.0 + 0.5);
            Date = DateTime.ParseExact(match.Groups["date"].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            Info = match.Groups["info"].Value;
            Changes = Array.Empty<string>();
        }

        public static IEnumerable<H86Version> GetVersionInfos(H86Data data)
        {
            List<string> textBetweenVersions = new List<string>();

            H86Version previous = null;

            foreach (string line in data.CommentLines)
            {
                Match headerMatch = headerReg.Match(line);
                if (headerMatch.Success)
                {
                    H86Version version = null;

                    // A header whose date fails to parse is ignored. The line is neither an entry
                    // nor a change, and the current entry continues.
                    try
                    {
                        version = new H86Version(headerMatch);
                    }
                    catch {}

                    if (version != null)
                    {
                        // An entry is yielded only when the next valid header or the end is
                        // reached, because its Changes are gathered until then.
                        if (previous != null)
                        {
                            previous.Changes = textBetweenVersions.ToArray();
                            yield return previous;
                        }
                        textBetweenVersions.Clear();

                        previous = version;
                    }

                    continue;
                }

                // Lines before the first header and blank lines are skipped.
                if ((previous != null) && (line.Trim().Length > 0))
                {
                    textBetweenVersions.Add(line);
                }
            }
            if (previous != null)
            {
                previous.Changes = textBetweenVersions.ToArray();
                yield return previous;
            }
        }

        public string Info { get; private set; }

        public ushort Version { get; private set; }
        
        /// <summary>
        /// 123 gives "1.23".
        /// </summary>
        public string VersionString => (Version * 0.01).ToString("0.00", CultureInfo.InvariantCulture);
        
        public DateTime Date { get; private set; }

        public string[] Changes { get; private set; }

        public override string ToString()
        {
            // The date uses the current culture's short date format.
            return $"v{VersionString} ({Date:d})";
        }
    }
}
