/*
 * Builds Ethernet frames (ARP, DHCP, LLDP and VLAN-tagged) and PCAP and PCAPNG files byte by byte.
 * Frames go to Decoder.Frame through a fresh Report, and files go to Report.FromCapture through
 * temporary files; the test then checks the resulting entries. Run executes the cases in order and
 * returns only when every case passes; the first failing case throws instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BmcKit
{
    /// <summary>
    /// Built-in checks of the capture path: the frame decoder, PCAP and PCAPNG reading, the report
    /// rules and the CSV the records keep. Frames and files are built here byte by byte.
    /// </summary>
    public static class SelfTest
    {
        /// <summary>
        /// Source MAC of every built frame and the client hardware address in DHCP messages; the
        /// assertions compare against its colon-separated upper-case text.
        /// </summary>
        static readonly byte[] Device = { 0x14, 0x18, 0x77, 0x5a, 0x6b, 0x7c };

        static byte[] Join(params byte[][] parts) { return parts.SelectMany(x => x).ToArray(); }
        /// <summary>
        /// Writes 16 bits big-endian: 0x0806 gives 08 06, and a UDP length of 300 gives 01 2C.
        /// </summary>
        static byte[] Be16(int v) { return new[] { (byte)(v >> 8), (byte)v }; }
        /// <summary>
        /// Builds an Ethernet header of destination, source MAC and EtherType, then appends the
        /// body unchanged; no padding or frame check sequence is added.
        /// </summary>
        static byte[] Ether(byte[] destination, int type, byte[] body) { return Join(destination, Device, Be16(type), body); }
        static readonly byte[] Broadcast = { 255, 255, 255, 255, 255, 255 };

        // An ARP request from the device: sender address spa, target tpa.
        static byte[] Arp(byte[] spa, byte[] tpa) { return Ether(Broadcast, 0x0806, Join(new byte[] { 0, 1, 8, 0, 6, 4, 0, 1 }, Device, spa, new byte[6], tpa)); }

        // A BOOTP message over UDP 68 -> 67 (or 67 -> 68 for replies) with the given options.
        static byte[] Dhcp(int op, byte[] source, byte[] your, byte[] options)
        {
            // 236 bytes of fixed BOOTP fields plus the four-byte DHCP magic cookie at offset 236.
            // htype 1 and hlen 6 sit at offsets 1 and 2, yiaddr at 16 and chaddr at 28.
            var bootp = new byte[240];
            bootp[0] = (byte)op; bootp[1] = 1; bootp[2] = 6;
            Buffer.BlockCopy(your, 0, bootp, 16, 4); Buffer.BlockCopy(Device, 0, bootp, 28, 6);
            bootp[236] = 99; bootp[237] = 130; bootp[238] = 83; bootp[239] = 99;
            // The end option 255 is appended here, so callers pass their options without it.
            var payload = Join(bootp, options, new byte[] { 255 });
            // Ports follow op: a request (1) goes from 68 to 67, a reply from 67 to 68. The UDP
            // checksum is left zero.
            var udp = Join(Be16(op == 1 ? 68 : 67), Be16(op == 1 ? 67 : 68), Be16(8 + payload.Length), new byte[2], payload);
            var ip = Join(new byte[] { 0x45, 0 }, Be16(20 + udp.Length), new byte[] { 0, 0, 0, 0, 64, 17, 0, 0 }, source, Broadcast.Take(4).ToArray());
            return Ether(Broadcast, 0x0800, Join(ip, udp));
        }

        /// <summary>
        /// LLDP TLV header: a 7-bit type above a 9-bit length. Tlv(5, seven bytes) gives 0x0A 0x07,
        /// and Tlv(0) gives the end TLV 00 00.
        /// </summary>
        static byte[] Tlv(int type, params byte[] value) { return Join(Be16(type << 9 | value.Length), value); }

        static Report Decode(params byte[][] frames)
        {
            // A fresh Report per call keeps cases from sharing findings; frames are decoded in the
            // order given.
            var r = new Report(new HashSet<string>());
            foreach (var f in frames) Decoder.Frame(f, r);
            return r;
        }

        static byte[] Le32(uint v) { return BitConverter.GetBytes(v); }
        /// <summary>
        /// Be32 is Le32's bytes reversed.
        /// </summary>
        static byte[] Be32(uint v) { return BitConverter.GetBytes(v).Reverse().ToArray(); }

        // One PCAPNG block: type, total length, body padded to 4 bytes, total length again.
        static byte[] Block(bool le, uint type, byte[] body)
        {
            // Padding example: a 10-byte body gets 2 zero bytes, giving 12 padded bytes and a
            // total length of 24, written both before and after the body.
            var padded = Join(body, new byte[(4 - body.Length % 4) % 4]);
            Func<uint, byte[]> u32 = v => le ? Le32(v) : Be32(v);
            return Join(u32(type), u32((uint)padded.Length + 12), padded, u32((uint)padded.Length + 12));
        }
        /// <summary>
        /// Section header block: the byte-order magic is written in the chosen order, the version
        /// 1.0 is two 16-bit fields, and the section length is all ones, meaning unspecified.
        /// </summary>
        static byte[] Section(bool le) { return Block(le, 0x0A0D0D0A, Join(le ? Le32(0x1A2B3C4D) : Be32(0x1A2B3C4D), le ? new byte[] { 1, 0, 0, 0 } : new byte[] { 0, 1, 0, 0 }, new byte[] { 255, 255, 255, 255, 255, 255, 255, 255 })); }
        /// <summary>
        /// Interface description block: a 16-bit link type, then two reserved bytes and a zero
        /// snapshot length.
        /// </summary>
        static byte[] Interface(bool le, int link) { return Block(le, 1, Join(le ? BitConverter.GetBytes((ushort)link) : Be16(link), new byte[6])); }
        static byte[] Packet(bool le, uint id, byte[] frame, int claimed = -1)
        {
            Func<uint, byte[]> u32 = v => le ? Le32(v) : Be32(v);
            // Enhanced packet block: interface id, zero timestamp, captured length, wire length,
            // then the frame. claimed replaces only the captured length, so a block can claim more
            // bytes than it carries.
            return Block(le, 6, Join(u32(id), new byte[8], u32(claimed < 0 ? (uint)frame.Length : (uint)claimed), u32((uint)frame.Length), frame));
        }

        static Report ReadBytes(byte[] file, out string error)
        {
            // A unique name per call keeps repeated runs from colliding; the .pcapng extension is
            // used whatever the format.
            string path = Path.Combine(Path.GetTempPath(), "BMCKit-selftest-" + Guid.NewGuid().ToString("N") + ".pcapng");
            File.WriteAllBytes(path, file);
            // Only InvalidDataException turns into an error text; any other exception propagates,
            // and the file is deleted either way. The CSV case below passes true instead of false
            // to get a CSV beside the capture.
            try { error = null; return Report.FromCapture(path, new HashSet<string>(), false); }
            catch (InvalidDataException ex) { error = ex.Message; return null; }
            finally { File.Delete(path); }
        }

        // Returns one PASS line per case; throws with the name of the first failure.
        public static string Run()
        {
            var lines = new List<string>();
            Action<bool, string> assert = (ok, name) =>
            {
                if (!ok) throw new Exception("FAIL: " + name);
                lines.Add("PASS: " + name);
            };
            byte[] own = { 192, 168, 0, 120 }, zero = new byte[4];

            // The first ARP has the same sender and target (a gratuitous ARP); the second has a
            // zero sender probing .121.
            var r = Decode(Arp(own, own), Arp(zero, new byte[] { 192, 168, 0, 121 }));
            assert(r.Entries.Values.Any(f => f.Ip == "192.168.0.120" && f.Confidence == "源地址已观测" && f.EvidenceText.Contains("免费 ARP"))
                && r.Entries.Values.Any(f => f.Ip == "192.168.0.121" && f.Confidence == "探测目标/待验证"),
                "ARP sender is observed; a conflict probe only names its target");

            // Two 802.1Q tags with VLAN ids 100 and then 200 follow the MAC addresses. Skip(12)
            // drops the ARP frame's own addresses but keeps its EtherType.
            var tagged = Join(Broadcast, Device, new byte[] { 0x81, 0, 0, 100, 0x81, 0, 0, 200 }, Arp(own, own).Skip(12).ToArray());
            assert(Decode(tagged).Entries.Values.Single().Vlan == "100/200", "stacked VLAN tags are kept in order");

            // Options are 53 (message type) set to 1 for DISCOVER, and 12 (host name) with seven
            // bytes.
            var discover = Dhcp(1, zero, zero, Join(new byte[] { 53, 1, 1, 12, 7 }, Encoding.ASCII.GetBytes("bmc-sim")));
            // Option 53 set to 5 marks an ACK, and option 1 carries the subnet mask.
            var ack = Dhcp(2, new byte[] { 192, 168, 70, 1 }, new byte[] { 192, 168, 70, 100 }, new byte[] { 53, 1, 5, 1, 4, 255, 255, 255, 0 });
            r = Decode(discover, ack);
            assert(r.Entries.Values.Any(f => f.Ip == "待分配" && f.Role == "DHCP客户端" && f.IdentityText.Contains("bmc-sim"))
                && r.Entries.Values.Any(f => f.Ip == "192.168.70.100" && f.Confidence == "DHCP ACK" && f.Mask == "255.255.255.0"),
                "DHCP DISCOVER waits for an address; an ACK gives the client its address and mask");

            // Management address TLV 8 holds length 5, subtype 1 (IPv4) and the address, then
            // interface numbering subtype 2 with interface 1, then an empty OID.
            var lldp = Ether(new byte[] { 1, 0x80, 0xc2, 0, 0, 0x0e }, 0x88cc, Join(Tlv(5, Encoding.ASCII.GetBytes("bmc-sim")), Tlv(8, 5, 1, 192, 168, 0, 120, 2, 0, 0, 0, 1, 0), Tlv(0)));
            // Capabilities TLV 7 sets both the system and enabled capabilities to 0x0004, the
            // bridge bit.
            var bridge = Ether(new byte[] { 1, 0x80, 0xc2, 0, 0, 0x0e }, 0x88cc, Join(Tlv(7, 0, 4, 0, 4), Tlv(0)));
            assert(Decode(lldp).Entries.Values.Single().Confidence == "公告地址/待验证" && Decode(lldp).IdentityFor("14:18:77:5A:6B:7C").Contains("bmc-sim")
                && Decode(bridge).Entries.Values.Single().Role == Report.SwitchRole,
                "LLDP management address is announced, not observed; a bridge capability marks a switch");

            var report = new Report(new HashSet<string>());
            foreach (var ip in new[] { "10.1.1.1", "10.1.1.2", "10.1.1.3" }) report.AddUnicastSource("14:18:77:5A:6B:7C", ip, "未见标签", "IPv4 源地址");
            assert(report.Entries.Values.Single().Role == Report.RouterRole && report.Entries.Values.Single().Count == 3,
                "three unannounced unicast sources fold into one router row");
            report = new Report(new HashSet<string>());
            // The stronger clue comes first, so the second Add can only offer a weaker one; kept
            // is the entry after both calls.
            report.Add("14:18:77:5A:6B:7C", "192.168.0.120", "未见标签", "a", "DHCP ACK", "255.255.255.0");
            var kept = report.Add("14:18:77:5A:6B:7C", "192.168.0.120", "未见标签", "b", "请求地址/待验证");
            assert(kept.Confidence == "DHCP ACK" && kept.Mask == "255.255.255.0", "a weaker clue keeps the confidence and mask already found");

            string error;
            // The first section is little-endian: one Ethernet interface, an enhanced packet, and
            // a simple packet block (type 3, wire length 42, then the 42-byte ARP frame). The
            // second section is big-endian and restarts interface numbers. Its interface 0 has a
            // non-Ethernet link type, so its 20-byte packet is skipped, and its interface 1
            // carries an ARP. That gives four packets, one skipped, and three ARPs on one entry.
            var ng = ReadBytes(Join(Section(true), Interface(true, 1), Packet(true, 0, Arp(own, own)), Block(true, 3, Join(Le32(42), Arp(own, own))),
                Section(false), Interface(false, 113), Interface(false, 1), Packet(false, 0, new byte[20]), Packet(false, 1, Arp(own, own))), out error);
            assert(ng != null && ng.Packets == 4 && ng.Skipped == 1 && ng.Entries.Values.Single().Count == 3,
                "PCAPNG sections in both byte orders, simple packets and non-Ethernet interfaces are read");
            // The three refused files are a packet on interface 1 when only interface 0 exists, a
            // captured length of 400 over a 42-byte frame, and a file cut at 60 bytes. Each call
            // overwrites error, so only the truncation's text is compared.
            assert(ReadBytes(Join(Section(true), Interface(true, 1), Packet(true, 1, Arp(own, own))), out error) == null && error.Length > 0
                && ReadBytes(Join(Section(true), Interface(true, 1), Packet(true, 0, Arp(own, own), 400)), out error) == null
                && ReadBytes(Join(Section(true), Interface(true, 1), Packet(true, 0, Arp(own, own))).Take(60).ToArray(), out error) == null
                && error == L.T("抓包文件被截断。", "The capture file is truncated."),
                "PCAPNG with an undeclared interface, an oversized packet or a cut-off block is refused");

            var frame = Arp(own, own);
            // Classic PCAP header in big-endian: magic, version 2.4, eight zero bytes for zone and
            // accuracy, snapshot length 65535 and link type 1. One record header follows, with a
            // zero timestamp and equal captured and wire lengths.
            var pcap = Join(Be32(0xa1b2c3d4), new byte[] { 0, 2, 0, 4 }, new byte[8], Be32(65535), Be32(1), new byte[8], Be32((uint)frame.Length), Be32((uint)frame.Length), frame);
            var read = ReadBytes(pcap, out error);
            assert(read != null && read.Entries.Values.Single().Ip == "192.168.0.120", "big-endian PCAP is read");
            assert(ReadBytes(Encoding.ASCII.GetBytes("This is a text file, not a capture at all."), out error) == null
                && error == L.T("不支持的抓包文件格式。", "Unsupported capture file format."), "a file that is no capture is refused by name");

            string folder = Path.Combine(Path.GetTempPath(), "BMCKit-selftest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string capture = Path.Combine(folder, "record.pcapng");
                // Passing true to FromCapture is what leaves record.csv beside record.pcapng.
                File.WriteAllBytes(capture, Join(Section(true), Interface(true, 1), Packet(true, 0, discover), Packet(true, 0, lldp)));
                var saved = Report.FromCapture(capture, new HashSet<string>(), true);
                saved.Entries.Values.First().Identity.Add("note, with \"quotes\"");
                Report.WriteCsv(Path.Combine(folder, "quoted.csv"), saved.Sorted());
                // The comma and quotes added to the identity must come back through WriteCsv and
                // ReadCsv as one field in column 11 of every row after the first.
                var rows = RecordStore.ReadCsv(File.ReadAllText(Path.Combine(folder, "record.csv"), Encoding.UTF8));
                var quoted = RecordStore.ReadCsv(File.ReadAllText(Path.Combine(folder, "quoted.csv"), Encoding.UTF8));
                assert(rows.Count == 3 && rows.All(x => x.Length == rows[0].Length) && rows.Any(x => x[0] == "192.168.0.120" && x[1] == "14:18:77:5A:6B:7C")
                    && quoted.Skip(1).All(x => x[11].Contains("note, with \"quotes\"")),
                    "a read capture leaves its CSV beside it, and quoted fields read back whole");
            }
            finally { Directory.Delete(folder, true); }

            // A CRLF follows every line, the last one included.
            return string.Join("\r\n", lines) + "\r\n";
        }
    }
}
