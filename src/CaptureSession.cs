using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BmcKit
{
    // One capture's file set (pcapng, pcap or CSV files of the same capture).
    public class CaptureRecord
    {
        public string Name;
        public List<string> Files = new List<string>();
        public DateTime Time;
        /// <summary>
        /// Picks the file with the lowest rank: CSV, then pcapng, then pcap or cap, then anything
        /// else. OrderBy is stable, so ties keep the order of Files. An empty Files list throws
        /// InvalidOperationException.
        /// </summary>
        public string Readable { get { return Files.OrderBy(f => ExtensionRank(Path.GetExtension(f))).First(); } }
        private static int ExtensionRank(string extension)
        {
            // Path.GetExtension keeps the leading dot, and the match ignores case.
            switch (extension.ToLowerInvariant())
            {
                case ".csv": return 0;
                case ".pcapng": return 1;
                case ".pcap":
                case ".cap": return 2;
                default: return 3;
            }
        }
        /// <summary>
        /// The list text shows month and day without a year.
        /// </summary>
        public override string ToString() { return Time.ToString("MM-dd HH:mm:ss") + "  " + Name; }
    }

    // Table data read from a capture record.
    public class RecordData
    {
        public string[] Columns;
        public List<string[]> Rows = new List<string[]>();
        public string Details;
    }
}
