/*
 * Maps a MAC address to a vendor name using an embedded tab-separated table keyed by the first six
 * hex digits and loaded once, on the first lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace BmcKit
{
    public static class MacVendors
    {
        private static readonly Lazy<Dictionary<string,string>> vendors = new Lazy<Dictionary<string,string>>(Load);
        private static Dictionary<string,string> Load()
        {
            var result = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BMCKit.Oui")) {
                if (stream == null) return result;
                using (var reader = new StreamReader(stream, Encoding.UTF8)) {
                    string line;
                    while ((line = reader.ReadLine()) != null) {
                        int tab = line.IndexOf('\t');
                        // Lines without a tab, or starting with one, are skipped, and a repeated
                        // prefix keeps the last name; keys match case-insensitively.
                        if (tab > 0) result[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                }
            }
            return result;
        }
        public static string Lookup(string mac) {
            string s = Decoder.NormalizeMac(mac).Replace(":", "");
            if (s.Length != 12) return "未知";
            // Bit 0x02 of the first byte marks a locally administered address, so for
            // 02-11-22-33-44-55, 0x02 & 2 = 2 and the table is not consulted.
            if ((Convert.ToByte(s.Substring(0, 2), 16) & 2) != 0) return "本地分配的 MAC，无注册厂商";
            string v; if (vendors.Value.TryGetValue(s.Substring(0, 6), out v)) return v;
            return "厂商未收录";
        }
    }
}
