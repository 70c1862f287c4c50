/*
 * Runs a self-test of the BMC network kit and returns the names of passed checks joined by CRLF,
 * throwing at the first failure. Run works through the IPv4 helpers, adapter sorting, the address
 * dialog, and a DHCP engine fed packets built by Request and decoded by Options. It then runs
 * NetworkManager scenarios whose system calls are replaced by closures from Manager and
 * UseNativeMock, followed by a loopback UDP send, CSV parsing and the capture record store. Pass
 * messages collect in a static list that Run clears first, so overlapping runs would share it.
 * Scenarios write backups under subfolders of the given directory, and some later steps read files
 * that earlier steps left there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace BmcKit {
    /// <summary>
    /// Has only static members; the results list is shared by every Run call in the process.
    /// </summary>
    public static class NetworkTests {
        /// <summary>
        /// Collects "PASS: name" entries in the order checks succeed; a failed check never reaches
        /// this list because Check throws before adding it.
        /// </summary>
        static readonly List<string> lines = new List<string>();
        /// <summary>
        /// Records a success, or throws an Exception whose message is "FAIL: " plus the name, which
        /// ends Run there so no later check executes.
        /// </summary>
        static void Check(bool result, string name) {
            if (!result) throw new Exception("FAIL: " + name);
            lines.Add("PASS: " + name);
        }
        /// <summary>
        /// Passes only when the action throws; any exception type counts, and an action that
        /// completes normally turns into a failure through Check.
        /// </summary>
        static void Reject(Action action, string name) {
            bool ok = false;
            try { action(); } catch { ok = true; }
            Check(ok, name);
        }
        public static byte[] Request(int type, string mac = "02:00:00:00:00:02",
            string requested = null, string server = null,
            string current = "0.0.0.0") {
            // Starts from 240 zero bytes so header fields can be set by index and options appended
            // afterwards with AddRange.
            List<byte> b = new List<byte>(new byte[240]);
            // op 1 (request), hardware type 1 (Ethernet), hardware length 6; bytes 4 to 7 are a
            // fixed transaction ID that the offer check later compares against the reply.
            b[0] = 1; b[1] = 1; b[2] = 6; b[4] = 0x11; b[5] = 0x22;
            // 0x80 in byte 10 sets the broadcast flag, the high bit of the flags field.
            b[6] = 0x33; b[7] = 0x44; b[10] = 0x80;
            string[] parts = mac.Split(':');
            byte[] macBytes = parts.Select(x => Convert.ToByte(x, 16)).ToArray();
            // The client hardware address occupies bytes 28 to 33; only the first six parsed parts
            // are used.
            for (int i = 0; i < 6; i++) b[28 + i] = macBytes[i];
            byte[] cip = IPAddress.Parse(current).GetAddressBytes();
            // Bytes 12 to 15 hold ciaddr, the client's current address; a nonzero value is how the
            // renewal and release requests in Run are expressed.
            for (int i = 0; i < 4; i++) b[12 + i] = cip[i];
            // The DHCP magic cookie fills bytes 236 to 239, and options begin right after it.
            b[236] = 99; b[237] = 130; b[238] = 83; b[239] = 99;
            // Option 53 with length 1 carries the message type: Run uses 1 DISCOVER, 3 REQUEST, 4
            // DECLINE and 7 RELEASE.
            b.AddRange(new byte[] { 53, 1, (byte)type });
            if (requested != null) {
                // Option 50, requested IP address, four bytes.
                b.AddRange(new byte[] { 50, 4 });
                b.AddRange(IPAddress.Parse(requested).GetAddressBytes());
            }
            if (server != null) {
                // Option 54, server identifier; a value other than the engine's ServerIp means the
                // client chose another server.
                b.AddRange(new byte[] { 54, 4 });
                b.AddRange(IPAddress.Parse(server).GetAddressBytes());
            }
            // Option 255 terminates the option list.
            b.Add(255);
            return b.ToArray();
        }
        /// <summary>
        /// Decodes a reply's options into a code-to-bytes map, starting right after the cookie at
        /// offset 240. A pad byte (0) has no length and is skipped, and 255 stops the scan. A
        /// repeated code keeps only its last value. For example, bytes 53,1,2,255 give {53: [2]}.
        /// </summary>
        static Dictionary<int, byte[]> Options(byte[] b) {
            Dictionary<int, byte[]> o = new Dictionary<int, byte[]>();
            int p = 240;
            while (p < b.Length) {
                int c = b[p++]; if (c == 255) break; if (c == 0) continue;
                int l = b[p++];
                // Take clips a value that would run past the array, while p still advances by the
                // full length, which ends the loop.
                o[c] = b.Skip(p).Take(l).ToArray(); p += l;
            }
            return o;
        }
        static DhcpEngine Engine() {
            DhcpEngine e = new DhcpEngine {
                ServerIp = "192.168.247.1", ClientIp = "192.168.247.100",
                Mask = "255.255.255.0", AllowedMac = ""
            };
            e.Validate();
            return e;
        }
        static NetworkManager Manager(string directory, AdapterInfo adapter,
            bool dhcp, List<string> calls) {
            NetworkBackup state = new NetworkBackup {
                AdapterId = adapter.Id, AdapterMac = adapter.Mac,
                AdapterName = adapter.Name, Index = adapter.Ipv4Index, Dhcp = dhcp
            };
            state.Addresses.Add(new SavedAddress { Ip = "10.9.8.7", Mask = "255.255.255.0" });
            if (!dhcp) {
                state.Addresses.Add(new SavedAddress { Ip = "10.9.7.7", Mask = "255.255.255.0" });
                state.Gateways.Add(new SavedGateway { Ip = "10.9.8.1", Metric = 5 });
            }
            // SnapshotOverride hands back the same state object every time, so code that edits a
            // snapshot edits what the manager reads next; UseNativeMock later swaps this for
            // cloned snapshots.
            NetworkManager m = new NetworkManager {
                BackupDirectory = directory,
                SnapshotOverride = a => state,
                WaitOverride = (nic, ip) => { },
                CommandOverride = (tool, args) => {
                    calls.Add(tool + " " + args);
                    // Simulate a successful applying command updating state.
                    if (args.Contains("source=static")) {
                        state.Dhcp = false;
                        state.Addresses = new List<SavedAddress> {
                            new SavedAddress {
                                Ip = System.Text.RegularExpressions.Regex.Match(args, "address=(\\d+\\.\\d+\\.\\d+\\.\\d+)").Groups[1].Value,
                                Mask = System.Text.RegularExpressions.Regex.Match(args, "mask=(\\d+\\.\\d+\\.\\d+\\.\\d+)").Groups[1].Value
                            }
                        };
                        state.Gateways.Clear();
                    }
                    return new CommandResult { Code = 0, Output = "ok" };
                }
            };
            return m;
        }
        /// <summary>
        /// Deep copy that creates new SavedAddress and SavedGateway objects, so changes the manager
        /// makes to a snapshot do not reach the shared state.
        /// </summary>
        static NetworkBackup Clone(NetworkBackup s) {
            return new NetworkBackup {
                AdapterId = s.AdapterId, AdapterMac = s.AdapterMac,
                AdapterName = s.AdapterName, Index = s.Index, Dhcp = s.Dhcp,
                Addresses = s.Addresses.Select(x => new SavedAddress {
                    Ip = x.Ip, Mask = x.Mask, Dynamic = x.Dynamic
                }).ToList(),
                Gateways = s.Gateways.Select(x => new SavedGateway {
                    Ip = x.Ip, Metric = x.Metric
                }).ToList()
            };
        }
        /// <summary>
        /// Routes address additions and deletions through AddressOverride into the shared state and
        /// logs each one as "native &lt;index&gt; add|delete &lt;ip&gt;". It fetches the live
        /// object through the old SnapshotOverride, whose lambda ignores its argument, before
        /// replacing it. The returned object is therefore the same one CommandOverride still edits.
        /// From then on, snapshots are clones, so only this hook and commands change the state.
        /// </summary>
        static NetworkBackup UseNativeMock(NetworkManager m, List<string> calls) {
            NetworkBackup state = m.SnapshotOverride(null);
            m.SnapshotOverride = a => Clone(state);
            m.AddressOverride = (a, ip, mask, add) => {
                calls.Add("native " + a.Ipv4Index
                    + (add ? " add " : " delete ") + ip);
                if (add) state.Addresses.Add(new SavedAddress {
                    Ip = ip, Mask = mask
                });
                else state.Addresses.RemoveAll(x => x.Ip == ip);
            };
            return state;
        }
        /// <summary>
        /// Runs all checks in sequence, first creating the directory if it is missing; each
        /// scenario puts its backups in its own subfolder. It returns the passed names joined by
        /// CRLF, with a trailing CRLF.
        /// </summary>
        public static string Run(string directory) {
            lines.Clear();
            Directory.CreateDirectory(directory);
            string localIp = "10.9.8.100", localMask = "255.255.255.0";
            Check(IPv4Tools.Suggest(localIp, localMask,
                new[] { "10.9.8.101" }) == "10.9.8.99",
                "suggested IP avoids peer and known local addresses");
            Check(IPv4Tools.Same("10.9.8.100", "10.9.8.101", "255.255.255.0"),
                "known mask determines same subnet");
            Check(!IPv4Tools.Same("10.9.8.100", "10.9.9.101", "255.255.255.0"),
                "different subnet rejected");
            Reject(() => IPv4Tools.Mask("255.0.255.0"), "non-contiguous mask rejected");
            Reject(() => IPv4Tools.Mask(""), "missing mask is not silently assumed");
            // A single decimal number is another way of writing an IPv4 address; only dotted
            // notation is expected to parse.
            Reject(() => IPv4Tools.Number("3232235777"), "non-standard IPv4 notation rejected");
            Reject(() => IPv4Tools.ValidatePair("10.9.8.100", "10.9.8.100",
                "255.255.255.0"), "duplicate local and BMC addresses rejected");
            Reject(() => IPv4Tools.ValidatePair("10.9.8.255", "10.9.8.100",
                "255.255.255.0"), "broadcast host address rejected");
            Check(IPv4Tools.Overlap("192.168.247.1", "255.255.255.0",
                "192.168.1.3", "255.255.0.0"), "overlapping adapter networks detected");
            // The input order is deliberately scrambled; the expected output puts the connected
            // physical adapter first, then the disconnected physical one, then the virtual one.
            List<AdapterInfo> adapters = Backend.SortAdapters(new[] {
                new AdapterInfo { Name="virtual-up", Physical=false, State="已连接" },
                new AdapterInfo { Name="physical-down", Physical=true, State="未连接" },
                new AdapterInfo { Name="physical-up", Physical=true, State="已连接" }
            });
            Check(adapters.Select(x => x.Name).SequenceEqual(
                new[] { "physical-up", "physical-down", "virtual-up" }),
                "connected physical then disconnected physical then virtual adapter sorting");
            // The dialog is created with the true flag, under which the DHCP subnet presets are
            // checked, and with no finding; it is never shown, and only its properties are read.
            using (AddressDialog dialog = new AddressDialog(new AdapterInfo {
                Name = "Test", Mac = "02:00:00:00:00:01"
            }, true, null, null)) {
                foreach (string subnet in new[] {
                    "192.168.70.0/24", "192.168.128.0/24", "192.168.0.0/24"
                }) {
                    dialog.ApplySubnet(subnet);
                    Check(dialog.LocalIp == subnet.Substring(0,
                            subnet.LastIndexOf('.')) + ".1"
                        && dialog.PeerIp.EndsWith(".100") && dialog.Mask == "255.255.255.0",
                        "DHCP subnet preset " + subnet);
                }
                // A /30 has only .1 and .2 as hosts (.0 is the network and .3 the broadcast), so
                // .100 cannot be used and the peer must become .2.
                dialog.ApplySubnet("10.8.7.0/30");
                Check(dialog.LocalIp == "10.8.7.1" && dialog.PeerIp == "10.8.7.2"
                    && dialog.Mask == "255.255.255.252",
                    "custom small DHCP subnet chooses usable distinct host addresses");
                Reject(() => dialog.ApplySubnet("192.168.70.0/33"),
                    "invalid CIDR prefix rejected");
                // The same kind of subnet, written with a space-separated dotted mask instead of a
                // prefix length.
                dialog.ApplySubnet("192.168.128.0 / 255.255.255.0");
                Check(dialog.LocalIp == "192.168.128.1" && dialog.PeerIp == "192.168.128.100"
                    && dialog.Mask == "255.255.255.0",
                    "DHCP subnet accepts a dotted mask");
                Reject(() => dialog.ApplySubnet("192.168.70.0 / 255.0.255.0"),
                    "DHCP subnet rejects a non-contiguous mask");
                Check(AddressDialog.CommonSubnets.Select(AddressDialog.SubnetShown)
                        .All(x => !x.Contains("/2") && x.EndsWith(" / 255.255.255.0"))
                    && AddressDialog.SubnetShown("192.168.70.0/24") == "192.168.70.0 / 255.255.255.0",
                    "DHCP subnet presets show the mask, not a prefix");
            }
            Check(IPv4Tools.SuggestLocal("192.168.70.125", "255.255.255.0", new string[0])
                    == "192.168.70.200",
                "same-subnet laptop address defaults to .200 next to the BMC");
            // Here .200 is the BMC itself and .201 is already local, so the next candidate, .202,
            // is expected.
            Check(IPv4Tools.SuggestLocal("10.9.8.200", "255.255.255.0",
                    new[] { "10.9.8.201" }) == "10.9.8.202",
                "same-subnet default skips the BMC's own and local addresses");
            Check(IPv4Tools.SuggestLocal("192.168.128.101", "255.255.0.0", new string[0])
                    == "192.168.128.200",
                "same-subnet default keeps the BMC's third octet under a wider mask");
            Check(IPv4Tools.SuggestLocal("128.221.1.250", "255.255.255.248", new string[0])
                    == "128.221.1.249",
                "same-subnet default falls back to a nearby address under a narrow mask");
            // Collects the addresses this machine already holds; the dialog checks below accept
            // either the expected default or proof that the default is already taken here.
            List<string> localAddresses = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                .Select(x => x.Address.ToString()).ToList();
            // UI integration: selecting a detected address fills adapter,
            // same-subnet editing, and the invalid mask guidance.
            Finding detected = new Finding { Ip = "192.168.70.125", Mask = "",
                Vlan = "未见标签" };
            AdapterInfo liveAdapter = new AdapterInfo {
                Name = "Test", Mac = "02:00:00:00:00:01" };
            using (AddressDialog defaults = new AddressDialog(liveAdapter,
                       false, detected, null)) {
                Check(defaults.Mask == "255.255.255.0" && defaults.Trial
                      && (defaults.LocalIp == "192.168.70.200"
                          || localAddresses.Contains("192.168.70.200")),
                    "same-subnet dialog fills in .200 and 255.255.255.0 when the mask is unknown");
                List<string> notices = new List<string>();
                // NoticeOverride collects messages in a list instead of displaying them, so the
                // click below needs no user interaction.
                defaults.NoticeOverride = notices.Add;
                // OnClick is a protected member of Button, so it is invoked through reflection to
                // simulate pressing Apply without showing the form.
                typeof(Button).GetMethod("OnClick", BindingFlags.Instance
                    | BindingFlags.NonPublic).Invoke(defaults.ApplyButton,
                    new object[] { EventArgs.Empty });
                // Expected outcome: Apply stays enabled, exactly one notice asks for the
                // confirmation tick, and DialogResult stays None, so the dialog does not close.
                Check(defaults.ApplyButton.Enabled && notices.Count == 1
                      && notices[0].Contains("我确认该网卡仅直连 BMC")
                      && defaults.DialogResult == DialogResult.None,
                    "same-subnet dialog asks for the confirmation tick instead of applying");
                // The colours are compared through ToArgb because Color equality also considers
                // how a colour was named, not only its channel values.
                Check(defaults.DirectBox.ForeColor.ToArgb()
                      == Theme.Danger.ToArgb(),
                    "same-subnet dialog shows the confirmation in red");
            }
            using (AddressDialog defaults = new AddressDialog(liveAdapter,
                       false, new Finding { Ip = "192.168.128.101",
                       Mask = "255.255.0.0", Vlan = "未见标签" }, null)) {
                Check(defaults.Mask == "255.255.0.0" && !defaults.Trial
                      && (defaults.LocalIp == "192.168.128.200"
                          || localAddresses.Contains("192.168.128.200")),
                    "same-subnet dialog keeps a known mask");
            }
            using (AddressDialog defaults = new AddressDialog(liveAdapter,
                       false, new Finding { Ip = "", Role = "手动试探",
                       Vlan = "未见标签" }, null)) {
                Check(defaults.LocalIp == "192.168.70.200"
                      && defaults.Mask == "255.255.255.0",
                    "same-subnet dialog without a BMC address fills in 192.168.70.200 / 255.255.255.0");
            }
            var engine = Engine();
            // Request(1) is a DISCOVER with zero ciaddr and no requested-address or server
            // options.
            byte[] discover = Request(1, "02:00:00:00:00:02", null, null);
            DhcpReply offer = engine.Process(discover);
            var options = Options(offer.Payload);
            // The reply must be a BOOTREPLY (op 2) at least 300 bytes long, the traditional BOOTP
            // minimum message size.
            Check(offer.Type == (int)DhcpMessageType.OFFER && offer.Payload.Length >= 300
                && offer.Payload[0] == 2, "DHCP DISCOVER produces BOOTREPLY OFFER");
            // Bytes 4 to 7 hold the transaction ID, which the reply must copy from the request.
            Check(offer.Payload.Skip(4).Take(4).SequenceEqual(discover.Skip(4).Take(4)),
                "DHCP transaction ID preserved");
            // Bytes 16 to 19 are yiaddr, the offered address; option 54 must name this server.
            Check(new IPAddress(offer.Payload.Skip(16).Take(4).ToArray()).ToString()
                == engine.ClientIp
                && new IPAddress(options[54]).ToString() == engine.ServerIp,
                "DHCP offered address and server identifier correct");
            // Option 1 is the subnet mask, 51 the lease time, 58 the renewal time and 59 the
            // rebinding time.
            Check(new IPAddress(options[1]).ToString() == engine.Mask
                && options.ContainsKey(51) && options.ContainsKey(58)
                && options.ContainsKey(59), "DHCP mask lease renewal and rebinding options supplied");
            // Options 3 (router) and 6 (DNS servers) must be absent from the offer.
            Check(!options.ContainsKey(3) && !options.ContainsKey(6),
                "isolated DHCP does not advertise Internet gateway or DNS");
            // The client has no address before binding, so the offer is expected on the limited
            // broadcast address.
            Check(offer.Destination == "255.255.255.255",
                "initial DHCP replies can reach unconfigured client by broadcast");

            // Replaces the trailing end marker with option 61, the client identifier of length 7
            // (hardware type 1 followed by the same six MAC bytes), and a new end marker.
            byte[] clientDiscover = discover.Take(discover.Length - 1)
                .Concat(new byte[] { 61, 7, 1, 2, 0, 0, 0, 0, 2, 255 }).ToArray();
            // Uses its own engine, so the client-identifier path starts without the lease state of
            // engine.
            var idEngine = Engine();
            DhcpReply idOffer = idEngine.Process(clientDiscover);
            Check(Options(idOffer.Payload)[61].SequenceEqual(
                new byte[] { 1, 2, 0, 0, 0, 0, 2 }),
                "DHCP client identifier echoed in offer per RFC 6842");

            byte[] oldRequest = Request(3, "02:00:00:00:00:02", "10.1.1.100");
            oldRequest = oldRequest.Take(oldRequest.Length - 1).Concat(
                new byte[] { 61, 7, 1, 2, 0, 0, 0, 0, 2, 255 }).ToArray();
            DhcpReply oldNak = idEngine.Process(oldRequest);
            Check(Options(oldNak.Payload).ContainsKey(61),
                "DHCP client identifier echoed in NAK");

            // Selecting-state request: the requested address equals ClientIp and the server
            // identifier equals ServerIp.
            DhcpReply ack = engine.Process(Request(3, "02:00:00:00:00:02",
                engine.ClientIp, engine.ServerIp));
            // Process only builds the ACK; AckSent changes only once Sent is called, as the next
            // step does.
            Check(ack.Type == (int)DhcpMessageType.ACK && !engine.AckSent,
                "ACK generated but not marked sent before socket success");
            engine.Sent(ack);
            Check(engine.AckSent, "successful ACK tracked");
            // Once an ACK is marked sent, a different MAC (ending :03) gets no reply at all.
            Check(engine.Process(Request(1, "02:00:00:00:00:03")) == null,
                "DHCP serves only first allowed client");
            Check(engine.Process(Request(3, "02:00:00:00:00:02", engine.ClientIp,
                "192.168.247.2")) == null,
                "request selecting another DHCP server ignored");
            // Renewal form: no option 50 or 54, with ciaddr set to the leased address; the ACK is
            // expected by unicast to that address.
            DhcpReply renewal = engine.Process(Request(3, "02:00:00:00:00:02",
                null, null, engine.ClientIp));
            Check(renewal.Type == (int)DhcpMessageType.ACK
                && renewal.Destination == engine.ClientIp,
                "bound client renewal acknowledged by unicast");
            // A fresh engine with no lease receives a request for an address it never offered.
            var outsideEngine = Engine();
            DhcpReply outside = outsideEngine.Process(Request(3,
                "02:00:00:00:00:02", "10.1.1.100"));
            // The NAK is expected on the broadcast address with yiaddr (bytes 16 to 19) left at
            // zero.
            Check(outside.Type == (int)DhcpMessageType.NAK
                && outside.Destination == "255.255.255.255"
                && outside.Payload.Skip(16).Take(4).All(x => x == 0),
                "old lease receives broadcast NAK without assigned address");
            // DECLINE (type 4) from the bound client reports its address as in use; the reply is
            // not inspected.
            engine.Process(Request(4, "02:00:00:00:00:02", engine.ClientIp,
                engine.ServerIp));
            // After the decline the engine reports Declined, clears AckSent and answers nothing
            // more, not even a new DISCOVER from the same MAC.
            Check(engine.Declined && !engine.AckSent && engine.Process(
                Request(1, "02:00:00:00:00:02")) == null,
                "DHCP DECLINE stops reuse of conflicting address");
            var release = Engine();
            release.Process(Request(1, "02:00:00:00:00:02"));
            string leased = release.ClientIp;
            // RELEASE (type 7) carries the leased address in ciaddr plus the server identifier;
            // afterwards LockedMac must be empty.
            release.Process(Request(7, "02:00:00:00:00:02", null, release.ServerIp, leased));
            Check(release.LockedMac.Length == 0, "DHCP RELEASE clears client lock");

            var restricted = Engine();
            // An AllowedMac naming a different client makes the same discover go unanswered.
            restricted.AllowedMac = "02:00:00:00:00:09";
            Check(restricted.Process(discover) == null, "explicit MAC restriction enforced");
            var local = Engine();
            // A MAC listed in LocalMacs belongs to this machine, so its own DHCP requests are
            // ignored.
            local.LocalMacs.Add("02:00:00:00:00:02");
            Check(local.Process(discover) == null, "laptop DHCP requests ignored");
            var conflicted = Engine();
            // Conflicts returning true makes the offered address look occupied. Process still
            // returns a reply object, but its payload is null and Declined is set.
            conflicted.Conflicts = m => true;
            DhcpReply conflict = conflicted.Process(discover);
            Check(conflict.Payload == null && conflicted.Declined,
                "ARP conflict prevents DHCP offer");

            // Cloning leaves discover unchanged; byte 24 is the first byte of giaddr, and a
            // nonzero relay agent address marks the request as relayed.
            byte[] relayed = (byte[])discover.Clone();
            relayed[24] = 1;
            Check(Engine().Process(relayed) == null, "relay requests rejected");
            // 242 bytes keep the header, the cookie, and option 53's code and length, but drop its
            // value; new byte[8] is far shorter than the header.
            byte[] truncatedOptions = discover.Take(242).ToArray();
            Check(Engine().Process(truncatedOptions) == null
                && Engine().Process(new byte[8]) == null,
                "malformed or truncated DHCP ignored");
            // Three cases, matching the check name: differing interfaces 11 and 12 are refused,
            // matching interfaces with port 67 are refused, and interface 12 with port 68, the
            // DHCP client port, is accepted.
            Check(!DhcpService.AcceptPacket(11, 12, 68, SocketFlags.None)
                && !DhcpService.AcceptPacket(12, 12, 67, SocketFlags.None)
                && DhcpService.AcceptPacket(12, 12, 68, SocketFlags.None),
                "receive interface and client port constrained");
            Reject(() => {
                var publicRange = Engine();
                publicRange.ServerIp = "203.0.113.1";
                publicRange.ClientIp = "203.0.113.100";
                publicRange.Validate();
            }, "DHCP subnet must be private");
            Reject(() => {
                var external = Engine();
                external.Mask = "128.0.0.0";
                external.Validate();
            }, "DHCP cannot advertise a subnet extending outside private range");

            // Ipv4Index 321 is the interface number that netsh commands are expected to carry as
            // name=321; the Id is a GUID that also names the backup file.
            AdapterInfo adapter = new AdapterInfo { Id = "{00000000-0000-0000-0000-000000000321}", Mac = "02:00:00:00:00:01", Name = "Test [Ethernet]", Ipv4Index = 321 };
            // Temporary alias: validated new address added while DHCP and
            // existing static analysis addresses remain unchanged; restore
            // removes only the recorded address.
            List<string> aliasCalls = new List<string>();
            // Each scenario gets its own backup subfolder, so leftover backups from one scenario
            // cannot affect another.
            using (var m = Manager(Path.Combine(directory, "alias-dhcp"), adapter,
                       true, aliasCalls)) {
                NetworkBackup state = UseNativeMock(m, aliasCalls);
                // Marks the starting address as dynamic, the way a DHCP lease would appear.
                state.Addresses[0].Dynamic = true;
                // The alias is expected to go through the native address hook only, with no netsh
                // command replacing the DHCP configuration.
                m.AddSameSubnet(adapter, "192.168.70.101", "255.255.255.0");
                Check(state.Dhcp && state.Addresses.Any(x => x.Ip == "10.9.8.7")
                    && state.Addresses.Any(x => x.Ip == "192.168.70.101")
                    && !aliasCalls.Any(x => x.StartsWith("netsh")),
                    "temporary alias preserves DHCP mode and original IP without netsh replace");
                Check(m.ReadBackup(adapter.Id).AliasMode
                    && m.ReadBackup(adapter.Id).Added.Count == 1,
                    "temporary alias ownership backed up");
                // Adding the same IP again must not create another row; two rows remain, the
                // original and the alias.
                m.AddSameSubnet(adapter, "192.168.70.101", "255.255.255.0");
                Check(state.Addresses.Count == 2,
                    "same existing local IP is not added twice");
                // Restore with true is the form the external-change scenario shows refusing on a
                // mismatch; nothing changed here, so it removes the recorded alias and deletes the
                // backup.
                m.Restore(adapter, true);
                Check(state.Dhcp && state.Addresses.Count == 1
                    && state.Addresses[0].Ip == "10.9.8.7" && !m.HasBackup(adapter),
                    "alias restore removes only owned address and preserves DHCP lease");
            }

            // Clear one subnet: the reviewed addresses of that subnet are
            // deleted, the other subnet and the gateway are untouched, and the
            // original addresses can be put back afterwards.
            List<string> clearCalls = new List<string>();
            using (var m = Manager(Path.Combine(directory, "clear-subnet"), adapter,
                       false, clearCalls)) {
                NetworkBackup state = UseNativeMock(m, clearCalls);
                state.Addresses.Add(new SavedAddress {
                    Ip = "10.9.8.9", Mask = "255.255.255.0" });
                Reject(() => m.ClearSubnet(adapter, "10.9.8.100",
                    "255.255.255.0", new[] { "10.9.8.7" }),
                    "clear subnet rejects unreviewed newly present addresses");
                Check(clearCalls.Count == 0 && !m.HasBackup(adapter),
                    "unreviewed clear makes no address changes");
                int removed = m.ClearSubnet(adapter, "10.9.8.100",
                    "255.255.255.0", new[] { "10.9.8.7", "10.9.8.9" });
                Check(removed == 2 && state.Addresses.Count == 1
                    && state.Addresses[0].Ip == "10.9.7.7"
                    && state.Gateways.Count == 1,
                    "clear targets only selected subnet addresses and preserves other subnet and gateway");
                Check(m.ReadBackup(adapter.Id).Removed.Select(x => x.Ip).SequenceEqual(new[] { "10.9.8.7", "10.9.8.9" }),
                    "clear records the original addresses it removed");
                m.Restore(adapter, true);
                Check(state.Addresses.Count == 3
                    && state.Addresses.Any(x => x.Ip == "10.9.8.9"),
                    "cleared original static addresses can be restored");
            }

            // A partial failure rolls back the addresses deleted so far, and the
            // backup it made goes with it. This exercises the partial-update
            // recovery behavior; it does not operate on a real adapter.
            List<string> rollbackCalls = new List<string>();
            using (var m = Manager(Path.Combine(directory, "clear-partial-rollback"),
                       adapter, false, rollbackCalls)) {
                NetworkBackup state = UseNativeMock(m, rollbackCalls);
                state.Addresses.Add(new SavedAddress {
                    Ip = "10.9.8.9", Mask = "255.255.255.0" });
                // Keeps the hook installed by UseNativeMock, so the wrapper can pass on every call
                // it does not fail.
                var change = m.AddressOverride;
                m.AddressOverride = (nic, ip, mask, add) => {
                    if (!add && ip == "10.9.8.9")
                        throw new Exception("simulated second delete failure");
                    change(nic, ip, mask, add);
                };
                Reject(() => m.ClearSubnet(adapter, "10.9.8.100", "255.255.255.0",
                    new[] { "10.9.8.7", "10.9.8.9" }), "partially failed subnet clear triggers rollback");
                Check(state.Addresses.Count == 3
                    && state.Addresses.Any(x => x.Ip == "10.9.8.7")
                    && state.Gateways.Count == 1 && !m.HasBackup(adapter),
                    "partial clear rollback restores deleted static IP, preserves other network and keeps no backup");
            }

            // A DHCP server after a temporary alias adopts the original backup;
            // going back restores the pre-alias state.
            List<string> transitionCalls = new List<string>();
            using (var m = Manager(Path.Combine(directory, "alias-then-server"),
                       adapter, true, transitionCalls)) {
                // The returned state object is not needed here; only the command log and the
                // backup are checked.
                UseNativeMock(m, transitionCalls);
                m.AddSameSubnet(adapter, "192.168.70.101", "255.255.255.0");
                // Applies a static server address after the alias; the backup must still describe
                // the DHCP setup from before the alias, not the alias state.
                m.Apply(adapter, "192.168.128.1", "255.255.255.0");
                NetworkBackup backup = m.ReadBackup(adapter.Id);
                Check(!backup.AliasMode && backup.Dhcp
                    && backup.Addresses.Count == 1
                    && backup.Addresses[0].Ip == "10.9.8.7",
                    "DHCP server after alias retains original pre-alias network backup");
                m.Restore(adapter, true);
                // The log must contain a netsh command returning to DHCP in the active store.
                Check(!m.HasBackup(adapter) && transitionCalls.Any(x =>
                    x.Contains("source=dhcp store=active")),
                    "mixed alias and DHCP server configuration restores original DHCP mode");
            }

            // Probe cleanup removes the temporary address it added but never
            // touches anything this program did not add, and releases the
            // backup once the last one is gone.
            List<string> probeCalls = new List<string>();
            using (var m = Manager(Path.Combine(directory, "probe-cleanup"),
                       adapter, true, probeCalls)) {
                NetworkBackup state = UseNativeMock(m, probeCalls);
                state.Addresses[0].Dynamic = true;
                m.AddSameSubnet(adapter, "192.168.70.101", "255.255.255.0");
                // Two owned temporary addresses, each in a different /24.
                m.AddSameSubnet(adapter, "192.168.128.9", "255.255.255.0");
                Check(m.RemoveAdded(adapter, "192.168.70.101")
                    && !state.Addresses.Any(x => x.Ip == "192.168.70.101")
                    && state.Addresses.Any(x => x.Ip == "192.168.128.9")
                    && m.HasBackup(adapter),
                    "unanswered temporary probe address removed while other owned addresses stay");
                Check(!m.RemoveAdded(adapter, "10.9.8.7")
                    && state.Addresses.Any(x => x.Ip == "10.9.8.7"),
                    "original address is never removed as a probe leftover");
                // Changes the owned address's mask outside the manager; RemoveAdded must then
                // decline, because the row no longer matches what was added.
                state.Addresses.Single(x => x.Ip == "192.168.128.9").Mask
                    = "255.255.0.0";
                Check(!m.RemoveAdded(adapter, "192.168.128.9")
                    && state.Addresses.Any(x => x.Ip == "192.168.128.9"),
                    "temporary address changed by someone else is left alone");
                // Puts the mask back, so the row matches the record again.
                state.Addresses.Single(x => x.Ip == "192.168.128.9").Mask
                    = "255.255.255.0";
                // Removing the last owned address also discards the alias backup, leaving DHCP
                // mode with its single original address.
                Check(m.RemoveAdded(adapter, "192.168.128.9") && !m.HasBackup(adapter)
                    && state.Dhcp && state.Addresses.Count == 1,
                    "removing the last temporary address releases the alias backup");
            }
            // Probe cleanup while the adapter serves DHCP keeps the server
            // backup consistent.
            List<string> probeServerCalls = new List<string>();
            using (var m = Manager(Path.Combine(directory, "probe-cleanup-server"),
                       adapter, true, probeServerCalls)) {
                UseNativeMock(m, probeServerCalls);
                // The server address is applied first, so the backup holds an Expected list
                // describing what the manager set.
                m.Apply(adapter, "192.168.247.1", "255.255.255.0");
                m.AddSameSubnet(adapter, "192.168.128.9", "255.255.255.0");
                // After removal the probe address must also be gone from Expected; the restore
                // below then finds no difference from the live state.
                Check(m.RemoveAdded(adapter, "192.168.128.9")
                    && !m.ReadBackup(adapter.Id).Expected.Any(
                        x => x.Ip == "192.168.128.9")
                    && m.HasBackup(adapter),
                    "probe cleanup during DHCP server keeps the server backup consistent");
                m.Restore(adapter, true);
                Check(!m.HasBackup(adapter) && probeServerCalls.Any(
                    x => x.Contains("source=dhcp store=active")),
                    "DHCP server restore still passes its external-change check after probe cleanup");
            }
            {
                KeyValuePair<string, SavedAddress>[] networks =
                    new[] { new KeyValuePair<string, SavedAddress>(
                        "Wi-Fi", new SavedAddress {
                            Ip = "192.168.1.20", Mask = "255.255.255.0" }) };
                Check(NetworkManager.Overlapping(networks, "192.168.1.1",
                    "255.255.255.0") == "Wi-Fi"
                    && NetworkManager.Overlapping(networks = new[] {
                        new KeyValuePair<string, SavedAddress>("Wi-Fi",
                            new SavedAddress { Ip = "192.168.1.20",
                                Mask = "255.255.255.0" }) },
                    "192.168.0.120", "255.255.255.0") == null,
                    "probe overlap check names the other adapter only when subnets overlap");
            }
            List<string> aliasRollbackCalls = new List<string>();
            using (var m = Manager(Path.Combine(directory, "alias-rollback"), adapter,
                       true, aliasRollbackCalls)) {
                NetworkBackup state = UseNativeMock(m, aliasRollbackCalls);
                // Readiness fails after the alias is added, as a failed duplicate address
                // detection would.
                m.WaitOverride = (nic, ip) => {
                    throw new Exception("simulated DAD failure"); };
                Reject(() => m.AddSameSubnet(adapter, "192.168.70.101", "255.255.255.0"),
                    "failed new alias readiness is rolled back");
                // Rollback must leave the single original address, DHCP mode and no backup.
                Check(state.Addresses.Count == 1 && state.Dhcp && !m.HasBackup(adapter),
                    "failed alias leaves original DHCP and IP intact");
            }
            List<string> calls = new List<string>();
            // This scenario keeps the plain command path, so address changes show up as netsh
            // commands in calls.
            using (var m = Manager(Path.Combine(directory, "dhcp"), adapter, true, calls)) {
                m.Apply(adapter, "192.168.247.1", "255.255.255.0");
                Check(m.HasBackup(adapter) && m.ReadBackup(adapter.Id).Dhcp,
                    "original DHCP configuration backed up before change");
                // Every netsh command must name interface 321 and target the active store, which
                // netsh does not keep across restarts.
                Check(calls.Where(x => x.StartsWith("netsh")).All(x => x.Contains("name=321")
                    && x.Contains("store=active")),
                    "network changes restricted to selected interface and active store");
                // A second Apply must not overwrite the backup with the address set by the first
                // Apply.
                m.Apply(adapter, "192.168.246.1", "255.255.255.0");
                Check(m.ReadBackup(adapter.Id).Addresses[0].Ip == "10.9.8.7",
                    "repeated changes preserve first original backup");
                m.AddFirewall(adapter);
                // The last command's final space-separated token is Base64 of UTF-16LE text, the
                // form PowerShell's -EncodedCommand takes; decoding it exposes the rule script.
                string firewall = Encoding.Unicode.GetString(Convert.FromBase64String(
                    calls.Last().Split(' ').Last()));
                // The backticks escape the brackets in the alias, which PowerShell would otherwise
                // read as wildcard characters, so the rule matches this one adapter name.
                Check(firewall.Contains("-InterfaceAlias 'Test `[Ethernet`]'")
                    && firewall.Contains("-Program '")
                    && firewall.Contains("-LocalPort 67"),
                    "temporary firewall rule limited to program and exact adapter alias");
                m.Restore(adapter, true);
                Check(!m.HasBackup(adapter) && calls.Any(x => x.Contains("source=dhcp store=active")),
                    "original DHCP restored and completed backup removed");
            }

            calls.Clear();
            string firewallRecoveryDirectory = Path.Combine(directory, "firewall-recovery");
            using (var firewallManager = Manager(firewallRecoveryDirectory, adapter,
                       true, calls)) {
                // This manager holds an active backup and a recorded firewall rule in the shared
                // recovery directory.
                firewallManager.Apply(adapter, "192.168.247.1", "255.255.255.0");
                firewallManager.AddFirewall(adapter);
                using (var other = Manager(firewallRecoveryDirectory, adapter,
                           true, new List<string>())) {
                    // A second manager on the same directory, created while the first is alive,
                    // must refuse recovery.
                    Reject(() => other.RecoverFirewallRules(),
                        "firewall recovery cannot touch active network owner");
                }
            }
            calls.Clear();
            // After the owner is disposed, a new manager on the same directory finds the recorded
            // rule as an orphan.
            using (var recoveryManager = Manager(firewallRecoveryDirectory, adapter,
                       true, calls)) {
                List<string> orphaned = recoveryManager.RecoverFirewallRules();
                string recoveryCommand = Encoding.Unicode.GetString(
                    Convert.FromBase64String(calls.Single().Split(' ').Last()));
                Check(orphaned.Count == 1
                      && recoveryCommand.Contains("Remove-NetFirewallRule")
                      && !recoveryCommand.Contains("New-NetFirewallRule"),
                    "startup removes only recorded orphan firewall rule");
                // Recovery clears only the rule record; the network backup stays for a later
                // restore.
                Check(recoveryManager.HasBackup(adapter)
                      && string.IsNullOrEmpty(
                          recoveryManager.ReadBackup(adapter.Id).FirewallRule),
                    "firewall recovery retains original network backup and clears rule ownership");
                calls.Clear();
                // A second recovery finds nothing recorded and issues no command.
                Check(recoveryManager.RecoverFirewallRules().Count == 0
                      && calls.Count == 0, "firewall recovery is idempotent");
            }
            // Backup files are named after the adapter GUID in the 32-digit "N" format, without
            // hyphens or braces, plus .xml.
            string firewallBackupPath = Path.Combine(firewallRecoveryDirectory,
                Guid.Parse(adapter.Id).ToString("N") + ".xml");
            string firewallXml = File.ReadAllText(firewallBackupPath);
            // "<FirewallRule />" is how the empty rule record appears in the XML; replacing it
            // with "*" plants a wildcard rule name in the record.
            File.WriteAllText(firewallBackupPath,
                firewallXml.Replace("<FirewallRule />",
                    "<FirewallRule>*</FirewallRule>"));
            using (var guardManager = Manager(firewallRecoveryDirectory, adapter,
                       true, calls)) {
                calls.Clear();
                // One returned entry must contain the marker text the check looks for, and no
                // command may run.
                Check(guardManager.RecoverFirewallRules().Any(x => x.Contains("未完成"))
                      && calls.Count == 0,
                    "malformed firewall ownership cannot delete unrelated rules");
            }
            // Rules named by an earlier release must still be cleaned up.
            File.WriteAllText(firewallBackupPath, firewallXml.Replace(
                "<FirewallRule />",
                "<FirewallRule>SolleMexAIIPKit-0123456789abcdef0123456789abcdef</FirewallRule>"));
            // The record now holds a complete rule name of the earlier naming scheme; recovery
            // must issue exactly one removal and clear the record.
            using (var legacy = Manager(firewallRecoveryDirectory, adapter,
                       true, calls)) {
                calls.Clear();
                Check(legacy.RecoverFirewallRules().Count == 1 && calls.Count == 1
                      && string.IsNullOrEmpty(legacy.ReadBackup(adapter.Id).FirewallRule),
                    "legacy SolleMexAIIPKit firewall rule is still cleaned up after rename");
            }

            List<string> staticCalls = new List<string>();
            using (var m = Manager(Path.Combine(directory, "static"), adapter, false,
                       staticCalls)) {
                m.SnapshotOverride(adapter).Gateways.Add(new SavedGateway {
                    Ip = "10.9.7.1", Metric = 0 });
                m.Apply(adapter, "192.168.247.1", "255.255.255.0");
                // Restoring replays the backup: the first address with its gateway and metric, the
                // second address as an add address command, and the extra gateway as a route
                // keeping its zero metric.
                m.Restore(adapter, false);
                Check(staticCalls.Any(x => x.Contains(
                          "address=10.9.8.7 mask=255.255.255.0 gateway=10.9.8.1 gwmetric=5"))
                      && staticCalls.Any(x => x.Contains("add address name=321 address=10.9.7.7")),
                    "static addresses and gateway restored from backup");
                Check(staticCalls.Any(x => x.Contains("nexthop=10.9.7.1 metric=0 store=active")),
                    "additional gateway restores original zero metric");
            }

            List<string> externalCalls = new List<string>();
            using (var m = Manager(Path.Combine(directory, "external-change"), adapter,
                       true, externalCalls)) {
                m.Apply(adapter, "192.168.247.1", "255.255.255.0");
                // Widens the live mask after Apply, as if another tool had changed the address.
                m.SnapshotOverride(adapter).Addresses[0].Mask = "255.255.0.0";
                // Records the call count, so the check can show that Restore issued no command.
                int before = externalCalls.Count;
                Reject(() => m.Restore(adapter, true),
                    "normal exit detects externally changed mask");
                Check(m.HasBackup(adapter) && externalCalls.Count == before,
                    "external changes remain untouched with original backup retained");
                // Restore with false is called afterwards; its outcome is not checked.
                m.Restore(adapter, false);
            }

            List<string> readinessCalls = new List<string>();
            using (var m = Manager(Path.Combine(directory, "rollback"), adapter,
                       true, readinessCalls)) {
                // Simulates a duplicate-address failure while waiting for the new address.
                m.WaitOverride = (nic, ip) => {
                    throw new Exception("simulated duplicate IP"); };
                Reject(() => m.Apply(adapter, "192.168.247.1", "255.255.255.0"),
                    "failed address readiness triggers rollback");
                // Rollback is expected to issue a source=dhcp command and delete the backup.
                Check(!m.HasBackup(adapter)
                      && readinessCalls.Any(x => x.Contains("source=dhcp")),
                    "rollback restores original DHCP state");
            }

            // Both managers share one backup directory; the second Apply must be refused while the
            // first still holds a change.
            using (var one = Manager(Path.Combine(directory, "lock"), adapter, true,
                       new List<string>()))
            using (var two = Manager(Path.Combine(directory, "lock"), adapter, true,
                       new List<string>())) {
                one.Apply(adapter, "192.168.247.1", "255.255.255.0");
                Reject(() => two.Apply(adapter, "192.168.246.1", "255.255.255.0"),
                    "simultaneous app network changes blocked");
                // Restore with false undoes the first manager's change before both are disposed.
                one.Restore(adapter, false);
            }

            using (Socket receiver = new Socket(AddressFamily.InterNetwork,
                       SocketType.Dgram, ProtocolType.Udp))
            using (Socket sender = new Socket(AddressFamily.InterNetwork,
                       SocketType.Dgram, ProtocolType.Udp)) {
                // Port 0 picks a free port; the 3000 ms timeout makes ReceiveMessageFrom throw
                // instead of hanging if the datagram never arrives.
                receiver.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                receiver.ReceiveTimeout = 3000;
                // PacketInformation lets ReceiveMessageFrom report the interface and destination
                // address of the arriving packet.
                receiver.SetSocketOption(SocketOptionLevel.IP,
                    SocketOptionName.PacketInformation, true);
                sender.Bind(new IPEndPoint(IPAddress.Any, 0));
                // First throws if the machine has no loopback interface.
                int loopbackIndex = NetworkInterface.GetAllNetworkInterfaces()
                    .First(x => x.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    .GetIPProperties().GetIPv4Properties().Index;
                Check(NativeAddresses.ReadPrefix(loopbackIndex, "127.0.0.1") == 8,
                    "native unicast row layout validated by read-only loopback prefix lookup");
                Check(NativeAddresses.InterfaceLuid(NetworkInterface.GetAllNetworkInterfaces()
                        .First(x => x.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        .Id) != 0,
                    "selected interface GUID resolves to stable native identity by read-only lookup");
                byte[] payload = Encoding.ASCII.GetBytes("BMCKit scoped UDP test");
                // Sends with loopback as source and the loopback interface index, to the
                // receiver's bound endpoint.
                ScopedDatagram.Send(sender, payload, IPAddress.Loopback, loopbackIndex,
                    (IPEndPoint)receiver.LocalEndPoint);
                byte[] buffer = new byte[512];
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                SocketFlags flags = SocketFlags.None;
                IPPacketInformation info;
                int received = receiver.ReceiveMessageFrom(buffer, 0, buffer.Length,
                    ref flags, ref remote, out info);
                // The received bytes must equal payload, and the sender must appear as 127.0.0.1.
                Check(buffer.Take(received).SequenceEqual(payload)
                      && ((IPEndPoint)remote).Address.Equals(IPAddress.Loopback),
                    "native WSASendMsg source and interface validated on loopback only");
                // The packet information must name the loopback interface and the loopback
                // destination.
                Check(info.Interface == loopbackIndex
                      && info.Address.Equals(IPAddress.Loopback),
                    "native receive packet metadata supplies actual interface");
            }

            // Input is a header row and one row whose second field is quoted and holds a comma, a
            // doubled quote and a CRLF.
            List<string[]> rows = RecordStore.ReadCsv(
                "IP,备注\r\n192.168.70.100,\"含逗号,引号\"\"与\r\n换行\"\r\n");
            // The expected field has the doubled quote collapsed to one and keeps the embedded
            // CRLF; the header is one of the two rows.
            Check(rows.Count == 2 && rows[1][1] == "含逗号,引号\"与\r\n换行",
                "record CSV parser preserves quoted comma quote and newline");
            // An opening quote with no closing quote must throw.
            Reject(() => RecordStore.ReadCsv("IP,\"unfinished"),
                "record CSV rejects incomplete quotes");
            string recordDirectory = Path.Combine(directory, "records");
            Directory.CreateDirectory(recordDirectory);
            // The CSV and two raw files share the base name sample; only-etl has no CSV partner.
            File.WriteAllText(Path.Combine(recordDirectory, "sample.csv"),
                "IP,MAC\r\n192.168.70.100,02:00:00:00:00:02\r\n", Encoding.UTF8);
            // Eight zero bytes hold no readable packets, so only the CSV can yield rows.
            File.WriteAllBytes(Path.Combine(recordDirectory, "sample.etl"), new byte[8]);
            File.WriteAllBytes(Path.Combine(recordDirectory, "sample.pcapng"), new byte[8]);
            File.WriteAllBytes(Path.Combine(recordDirectory, "only-etl.etl"), new byte[8]);
            // Files are grouped by base name, giving two records: sample with three files and
            // only-etl with one.
            List<CaptureRecord> records = RecordStore.List(recordDirectory);
            Check(records.Count == 2
                  && records.Single(x => x.Name == "sample").Files.Count == 3,
                "record viewer groups raw packet files and saved CSV of same capture");
            // Rows come from the CSV with the header left out, so one data row with the IP in its
            // first column is expected.
            RecordData data = RecordStore.Read(records.Single(x => x.Name == "sample"),
                new HashSet<string>());
            Check(data.Rows.Count == 1 && data.Rows[0][0] == "192.168.70.100",
                "record viewer directly displays CSV when PCAP is unavailable");
            // Readable names the file chosen for display, which must be the saved CSV.
            Check(records.Single(x => x.Name == "sample").Readable.EndsWith(".csv"),
                "record viewer prefers saved analysis result over reparsing raw packets");
            // For a record with only an ETL file, Details must contain the conversion guidance
            // text.
            Check(RecordStore.Read(records.Single(x => x.Name == "only-etl"),
                    new HashSet<string>()).Details.Contains("转换并查看"),
                "ETL-only record offers in-app conversion guidance");
            // The window is built over the same directory but never shown; LoadPreview fills it
            // directly.
            using (RecordWindow window = new RecordWindow(recordDirectory,
                       new HashSet<string>(), null)) {
                window.LoadPreview();
                Check(window.RecordCount == 2,
                    "in-app record window opens with indexed local history");
            }
            // Only passed checks reach this point; the joined text ends with a trailing CRLF.
            return string.Join("\r\n", lines) + "\r\n";
        }
    }
}
