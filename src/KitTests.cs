/*
 * Runs a self-test of the kit and returns a report, or throws at the first failed check. It checks
 * the profile catalogue and the scan targets built from it, and how a temporary source address is
 * chosen. It also feeds a synthetic PktMon payload through LiveCapture and Decoder, and checks how
 * the storage folder is resolved. FramePayload builds that payload, and Deliver wraps it in
 * unmanaged memory laid out as an ETW EVENT_RECORD. The cases run in a fixed order and share
 * state: one payload array is changed in place and restored, and one snapshot is later merged
 * twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;

namespace BmcKit
{
    public static class KitTests
    {
        // A 42-byte ARP frame wrapped in a PktMon event payload.
        internal static byte[] FramePayload()
        {
            // Its 42 bytes are copied unchanged after the 34-byte event header, filling payload
            // offsets 34 to 75.
            byte[] frame = new byte[] {255,255,255,255,255,255,2,0,0,0,0,2,8,6,0,1,
                8,0,6,4,0,1,2,0,0,0,0,2,172,23,8,66,0,0,0,0,0,0,172,23,8,1};
            // Apart from offsets 14, 16 and 32, the header stays zero. The length goes in as a
            // single low byte; 42 fits, and the truncation case later overwrites it with 255.
            byte[] payload = new byte[34 + frame.Length];
            payload[14] = 1; // Ethernet media type
            payload[16] = 17; // interface
            payload[32] = (byte)frame.Length; // frame length
            Buffer.BlockCopy(frame, 0, payload, 34, frame.Length);
            return payload;
        }
        // Builds an EVENT_RECORD whose user data points to the payload, which lives outside
        // the structure, and hands it to the consumer.
        internal static void Deliver(LiveCapture capture, byte[] payload)
        {
            // 112 bytes covers the 64-bit EVENT_RECORD: an 80-byte header, 4-byte buffer context,
            // two 16-bit counts, then the ExtendedData, UserData and UserContext pointers. The
            // 32-bit record is smaller, so the same block fits.
            IntPtr record = Marshal.AllocHGlobal(112);
            IntPtr data = Marshal.AllocHGlobal(payload.Length);
            try
            {
                // Zeroing first leaves ExtendedDataCount and every field not written below at
                // zero, so the consumer sees no extended data.
                Marshal.Copy(new byte[112], 0, record, 112);
                Marshal.Copy(payload, 0, data, payload.Length);
                // Writes the EVENT_HEADER ProviderId, which starts at offset 24 after the size,
                // type, flags, property, thread, process and timestamp fields.
                Marshal.StructureToPtr(new Guid("4d4f80d9-c8bd-4d73-bb5b-19c90402c5ac"), IntPtr.Add(record, 24), false);
                // EventDescriptor starts at offset 40, and its first 16-bit field is the event Id.
                Marshal.WriteInt16(record, 40, 160); // event id
                // The field is 16 bits, so a payload over 32767 bytes would wrap under unchecked;
                // the test payload is 76 bytes.
                Marshal.WriteInt16(record, 86, unchecked((short)payload.Length)); // UserDataLength
                // The ExtendedData pointer sits at 88, so UserData lands at 96 on 64-bit and 92 on
                // 32-bit.
                Marshal.WriteIntPtr(record, 88 + IntPtr.Size, data); // UserData, after ExtendedData
                // Both blocks are freed as soon as this call returns. The consumer must copy the
                // bytes it needs during the call, and the case at the live consumer relies on
                // that.
                capture.AcceptEvent(record);
            }
            finally
            {
                // The finally frees both blocks even when AcceptEvent throws.
                Marshal.FreeHGlobal(record);
                Marshal.FreeHGlobal(data);
            }
        }
        // Returns one PASS line per case; throws with the name of the first failure.
        public static string Run()
        {
            List<string> lines = new List<string>();
            // Records PASS lines in call order. The first false check throws, so the cases after
            // it never run and no partial report is returned.
            Action<bool, string> assert = delegate(bool ok, string name)
            {
                if (!ok) throw new Exception("FAIL: " + name);
                lines.Add("PASS: " + name);
            };

            // The catalogue must cover servers and storage.
            assert(
                DefaultProfiles.All.Count >= 12
                && DefaultProfiles.All.Any(p => p.Kind == "服务器")
                && DefaultProfiles.All.Any(p => p.Kind == "存储"),
                "catalog includes server and storage families");
            // new Uri throws UriFormatException on a malformed source entry, so that ends Run with
            // that exception rather than a FAIL message.
            assert(
                DefaultProfiles.All.All(p => !string.IsNullOrWhiteSpace(p.Evidence)
                    && p.Source.Split('|').All(u => new Uri(u).Scheme == Uri.UriSchemeHttps)),
                "all catalog entries include evidence labels and HTTPS sources");

            // One shared IP/mask is deduplicated once.
            List<ProbeTarget> targets = DefaultProfiles.Targets(DefaultProfiles.All);
            // Equal counts prove no IP/mask pair repeats. A count below the total of catalogue
            // addresses proves at least one shared pair was merged.
            assert(
                targets.Count == targets.Select(t => t.Ip + "/" + t.Mask).Distinct().Count()
                && targets.Count < DefaultProfiles.All.Sum(p => p.Addresses.Length),
                "catalog deduplicates shared IP and mask combinations");
            // A DHCP-only reference must not invent a static scan target.
            assert(
                targets.All(t => !t.Profiles.Any(p => p.Addresses.Length == 0)),
                "DHCP-only references do not invent scan targets");
            // One IP with two masks must stay two targets, so deduplication keys on IP and mask
            // together, not on IP alone.
            assert(
                targets.Where(t => t.Ip == "192.168.128.101").Select(t => t.Mask)
                    .OrderBy(x => x)
                    .SequenceEqual(new[] { "255.255.0.0", "255.255.255.0" }),
                "different storage generations retain distinct /16 and /24 candidates");
            // Also requires every profile with an empty mask to carry no addresses, so it cannot
            // yield a target.
            assert(
                targets.All(t => !t.Ip.StartsWith("127.") && t.Ip != "1.1.1.1" && t.Ip != "1.1.1.2")
                    && DefaultProfiles.All.Where(p => p.Mask.Length == 0)
                        .All(p => p.Addresses.Length == 0),
                "unverified masks and conflicting or internal addresses do not become scan targets");
            assert(
                DefaultProfiles.All.Single(p => p.Model.Contains("DS4700 / DS5020")).Addresses
                    .Contains("192.168.129.102")
                && DefaultProfiles.All.Single(p => p.Model.Contains("HUS 130 / 150")).Addresses
                    .SequenceEqual(new[] { "192.168.0.16", "192.168.0.17" }),
                "reviewed IBM second port and Hitachi user-port candidates preserved");

            // Only an exact credential group longer than one row is merged.
            List<string> sharedCredentials = DefaultProfiles.All.GroupBy(
                    p => string.Join("\t", new[] {
                        DefaultProfiles.Brand(p), p.AddressText, p.Mask, p.User,
                        p.Password }))
                .Where(g => g.Count() > 1)
                .Select(g => string.Join(" + ", g.Select(p => p.Model))).ToList();
            // The group key joins brand, address text, mask, user and password with tabs, so rows
            // merge only when all five match. Exactly three such groups are expected, each with a
            // known pair of models.
            assert(sharedCredentials.Count == 3
                && sharedCredentials.Any(s => s.Contains("Huawei V3")
                    && s.Contains("TaiShan 100"))
                && sharedCredentials.Any(s => s.Contains("FusionServer V5")
                    && s.Contains("TaiShan 200"))
                && sharedCredentials.Any(s => s.Contains("HUS 130")
                    && s.Contains("AMS 2100"))
                && new[] { "H3C UniServer G3 / G5 / G6 / G7 · HDM",
                    "Huawei FusionServer V5 / V6 · iBMC",
                    "Inspur 浪潮 M5 / M6 · BMC" }.All(m =>
                    DefaultProfiles.All.Count(p => p.Model == m) == 1
                    && DefaultProfiles.OfficialSources(
                        DefaultProfiles.All.Single(p => p.Model == m)).Count > 0)
                && !DefaultProfiles.All.Any(p =>
                    p.Model.Contains("E6000") || p.Model.Contains("T6000")
                    || p.Model.Contains("HDM2") || p.Model.Contains("浪潮 M6")),
                "catalog merges identical rows of one series and drops Huawei E6000 / T6000");
            // First throws InvalidOperationException if no target has this IP, which also ends
            // Run.
            ProbeTarget shared = targets.First(t => t.Ip == "10.0.0.2");
            assert(shared.Profiles.Count == 2,
                "shared storage default is not attributed to a single brand");
            List<string> peers = DefaultProfiles.All.SelectMany(p => p.Addresses).Concat(new[] { "10.0.0.1" }).ToList();
            // With no saved addresses, SourceAddress has to generate an address in the target's
            // subnet.
            string temporary = DefaultProfiles.SourceAddress(shared, new SavedAddress[0], peers);
            assert(!peers.Contains(temporary) && IPv4Tools.Same(temporary, shared.Ip, shared.Mask),
                "temporary source avoids all peers and local addresses");
            assert(DefaultProfiles.SourceAddress(shared,
                    new[] { new SavedAddress { Ip = "10.0.0.77", Mask = "255.255.255.0" } }, peers) == "10.0.0.77",
                "probe reuses an existing suitable selected-NIC address");

            // The native event consumer depends on a fixed structure layout.
            assert(LiveCapture.NativeLogSize == (IntPtr.Size == 8
                    ? 448 : 416),
                "ETW consumer native structure layout");
            // The sender from the delivered PktMon frame, and not the ARP target.
            byte[] payload = FramePayload();
            // 17 matches the interface byte at payload offset 16.
            byte[] frame = LiveCapture.ExtractFrame(payload, 17);
            Report snapshot = new Report(new HashSet<string>());
            Decoder.Frame(frame, snapshot);
            assert(snapshot.Entries.Values.Any(f => f.Ip == "172.23.8.66")
                   && !snapshot.Entries.Values.Any(f => f.Ip == "172.23.8.1"),
                "live PktMon event yields observed sender and not ARP target");
            // 18 differs from the interface byte, so no frame is returned.
            assert(LiveCapture.ExtractFrame(payload, 18) == null,
                "live capture rejects packets from other interfaces");
            // Changes the shared payload in place; the media type is restored to 1 before the next
            // case.
            payload[14] = 2;
            assert(LiveCapture.ExtractFrame(payload, 17) == null,
                "live capture rejects non-Ethernet payloads");
            payload[14] = 1;
            // 255 claims more bytes than the 42 after the header, so the length check must fail; a
            // 4-byte array is shorter than the header itself.
            payload[32] = 255;
            assert(LiveCapture.ExtractFrame(payload, 17) == null
                   && LiveCapture.ExtractFrame(new byte[4], 17) == null,
                "live capture rejects truncated event payloads");
            // Merging the same snapshot twice must leave one entry with count 1, so a merge
            // replaces observations instead of adding their counts.
            Report merged = new Report(snapshot.LocalMacs);
            merged.MergeSnapshot(snapshot);
            merged.MergeSnapshot(snapshot);
            assert(merged.Entries.Values.Single().Count == 1,
                "live snapshot refresh does not multiply observation counts");

            // The native consumer hands the frame over as real EVENT_RECORD user data.
            using (LiveCapture live = new LiveCapture(17, new HashSet<string>()))
            {
                // A fresh payload is used because the earlier one was left with a length byte of
                // 255.
                Deliver(live, FramePayload());
                // Failure stays null only if AcceptEvent handled the record without error, and the
                // snapshot must hold exactly one entry, the sender.
                assert(live.Failure == null
                       && live.Snapshot().Entries.Values.Single().Ip == "172.23.8.66",
                    "native event callback copies payload and supplies live snapshot");
                // An unchanged collection must not cost a UI refresh.
                assert(live.Snapshot() == null, "unchanged live consumer avoids redundant UI refresh");
            }

            // A fresh install resolves to the BMCKit folder, while a folder left by an older
            // name is kept as is.
            string storageRoot = Path.Combine(Path.GetTempPath(), "BMCKit-storage-" + Guid.NewGuid().ToString("N"));
            // A GUID in the folder name keeps each run apart; the finally deletes the whole tree.
            Directory.CreateDirectory(storageRoot);
            try
            {
                string freshKit = AppStorage.Resolve(storageRoot);
                // Folders are only ever added, so each later Resolve sees all earlier folders as
                // well as the new one.
                Directory.CreateDirectory(Path.Combine(storageRoot, "BMCFinder"));
                // Each step adds one more folder, so the order tests precedence: SolleMexAIIPKit
                // over SolleMexIP over BMCFinder, and an existing BMCKit over all.
                string legacyFinder = AppStorage.Resolve(storageRoot);
                Directory.CreateDirectory(Path.Combine(storageRoot, "SolleMexIP"));
                string legacyIp = AppStorage.Resolve(storageRoot);
                Directory.CreateDirectory(Path.Combine(storageRoot, "SolleMexAIIPKit"));
                string legacyAiipKit = AppStorage.Resolve(storageRoot);
                Directory.CreateDirectory(Path.Combine(storageRoot, "BMCKit"));
                string currentKit = AppStorage.Resolve(storageRoot);
                assert(
                    freshKit == Path.Combine(storageRoot, "BMCKit") &&
                    legacyFinder == Path.Combine(storageRoot, "BMCFinder") &&
                    legacyIp == Path.Combine(storageRoot, "SolleMexIP") &&
                    legacyAiipKit == Path.Combine(storageRoot, "SolleMexAIIPKit") &&
                    currentKit == Path.Combine(storageRoot, "BMCKit"),
                    "storage root uses BMCKit on fresh installs and preserves existing SolleMexAIIPKit, SolleMexIP or BMCFinder folders");
            }
            finally { Directory.Delete(storageRoot, true); }

            // Joins with CRLF and adds a final CRLF, so every PASS line ends with a line break.
            return string.Join("\r\n", lines) + "\r\n";
        }
    }
}
