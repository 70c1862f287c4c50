using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace BmcKit
{
	public static class DirectLinkTests
	{
		/// <summary>
		/// A false condition throws at once, so no later check in the same run executes. Passing
		/// checks are appended to the shared log in the order they run.
		/// </summary>
		static void Check(bool ok, string name, List<string> log)
		{
			if (!ok) throw new Exception("FAIL: " + name);
			log.Add("PASS: " + name);
		}

		/// <summary>
		/// Passes only if the action throws. The bare catch accepts any exception type, so this
		/// proves rejection but not which error was raised. An action that returns normally makes
		/// Check throw a FAIL.
		/// </summary>
		static void Reject(Action action, string name, List<string> log)
		{
			var rejected = false;
			try { action(); }
			catch { rejected = true; }
			Check(rejected, name, log);
		}

		/// <summary>
		/// Builds the adapter-name and saved-address pairs that DhcpPlan takes as its list of other
		/// adapters.
		/// </summary>
		static KeyValuePair<string, SavedAddress> Nic(string name, string ip, string mask)
		{
			return new KeyValuePair<string, SavedAddress>(name, new SavedAddress { Ip = ip, Mask = mask });
		}

		/// <summary>
		/// Pure runs first, and if it throws, Loopback never runs. Each part ends its log with
		/// CRLF, so joining them keeps one PASS entry per line.
		/// </summary>
		public static string Run()
		{
			return Pure() + Loopback();
		}

		// Hex MAC text to wire bytes: "68:a0:3e..." becomes 68 A0 3E...
		static byte[] Mac(string mac)
		{
			// Each colon-separated part is parsed as hex, so "68:A0" gives 0x68, 0xA0. There is no
			// length check, so callers must pass six parts. A part that is not hex makes
			// Convert.ToByte throw.
			var parts = mac.Split(':');
			return parts.Select(p => Convert.ToByte(p, 16)).ToArray();
		}

		// A minimal captured frame: destination, source MAC, EtherType and
		// the start of the network header.
		static byte[] Ethernet(string to, string from, int type, byte[] payload)
		{
			// The layout is 6 destination bytes, 6 source bytes, then the EtherType high byte
			// first (0x0800 becomes 08 00), then the payload. No preamble or frame check sequence
			// is added.
			return Mac(to).Concat(Mac(from))
				.Concat(new[] { (byte)(type >> 8), (byte)type })
				.Concat(payload).ToArray();
		}

		static byte[] Ipv4(string to, string from, string source, string target)
		{
			// Builds a 20-byte header with no options, source at bytes 12-15 and destination at
			// 16-19. Identification, flags and checksum stay zero. The total length of 20 means no
			// TCP header follows, even though the protocol byte says TCP.
			var p = new byte[20];
			p[0] = 0x45; p[3] = 20; p[8] = 64; p[9] = 6;     // v4/IHL, total length 20, TTL, TCP
			IPAddress.Parse(source).GetAddressBytes().CopyTo(p, 12);
			IPAddress.Parse(target).GetAddressBytes().CopyTo(p, 16);
			return Ethernet(to, from, 0x0800, p);
		}

		static byte[] Ipv6(string to, string from, string source, string target, byte hopLimit, byte icmpType)
		{
			// Builds the 40-byte fixed IPv6 header plus 8 bytes standing for the ICMPv6 header.
			// The payload length is at bytes 4-5, the source at 8-23 and the destination at 24-39.
			// The ICMPv6 type is at byte 40, the first byte after the header.
			var p = new byte[48];
			p[0] = 0x60; p[5] = 8; p[6] = 58;                 // v6 length 8, next header ICMPv6
			p[7] = hopLimit; p[40] = icmpType;
			IPAddress.Parse(source).GetAddressBytes().CopyTo(p, 8);
			IPAddress.Parse(target).GetAddressBytes().CopyTo(p, 24);
			return Ethernet(to, from, 0x86DD, p);
		}

		static byte[] Arp(string from, string sender, string target)
		{
			// Builds the 28-byte ARP body with the opcode in bytes 6-7. Sender MAC is at 8-13,
			// sender IP at 14-17, target MAC at 18-23 (left zero), and target IP at 24-27. The
			// frame always goes to the broadcast MAC.
			var p = new byte[28];
			p[1] = 1; p[2] = 0x08; p[4] = 6; p[5] = 4; p[7] = 1;  // Ethernet, IPv4, address lengths 6 and 4, request
			Mac(from).CopyTo(p, 8);
			IPAddress.Parse(sender).GetAddressBytes().CopyTo(p, 14);
			IPAddress.Parse(target).GetAddressBytes().CopyTo(p, 24);
			return Ethernet("FF:FF:FF:FF:FF:FF", from, 0x0806, p);
		}

		/// <summary>
		/// RouterMac is the forwarding gateway in Routed; Device is the peer whose private address
		/// first appears only in unicast.
		/// </summary>
		const string RouterMac = "68:A0:3E:5B:9B:0E", Device = "02:00:00:00:00:02";

		// Routed scenario: a gateway forwards internet-looking addresses and
		// the decoder must treat the sending MAC as a router, not as a device.
		static void Routed(List<string> log)
		{
			// Every Report here is told the laptop's MAC, and all frames are addressed to it.
			var laptop = new HashSet<string> { "02:00:00:00:00:01" };
			Check(Report.Global("23.106.129.29") && Report.Global("172.32.0.1") &&
				Report.Global("2001:db8::1") && !Report.Global("10.1.2.3") &&
				!Report.Global("172.31.0.1") && !Report.Global("192.168.0.120") &&
				!Report.Global("169.254.3.4") && !Report.Global("100.64.0.1") &&
				!Report.Global("fe80::1") && !Report.Global("fd12::1"),
				"global addresses are those outside the private, link-local and carrier NAT ranges", log);

			var r = new Report(laptop);
			Decoder.Frame(Arp(RouterMac, "192.168.3.1", "192.168.3.100"), r);
			Decoder.Frame(Ipv4("02:00:00:00:00:01", RouterMac, "23.106.129.29", "192.168.3.100"), r);
			var link = DirectLink.Assess(r);
			// Pick returning no Best means no entry is offered as the device. HasIpv4Clue must
			// also stay false because the only IPv4 seen belongs to the router.
			Check(!r.Entries.Values.Any(f => f.Ip == "23.106.129.29") && r.Routers.Contains(RouterMac) &&
				link.RouterSeen && !link.AllowsProbing && link.Text.Contains("路由器") &&
				r.Entries.Values.All(f => f.Role == "疑似路由器") && HomeResult.Pick(r, false).Best == null &&
				!DirectLink.HasIpv4Clue(r),
				"an internet address arriving with a router's MAC is not taken as a device address; the router blocks automatic changes", log);

			for (var i = 1; i <= 20; i++)
				Decoder.Frame(Ipv4("02:00:00:00:00:01", RouterMac, "203.0." + i + ".9", "192.168.3.100"), r);
			// IPv6 forwarded traffic must land on the same MAC row.
			Decoder.Frame(Ipv6("02:00:00:00:00:01", RouterMac, "2404:6800:4005::200e", "2408:8207::1", 57, 129), r);
			// The router's own address sent as IPv4 source. This is its second sighting after the
			// ARP, so that row's Count becomes 2.
			Decoder.Frame(Ipv4("02:00:00:00:00:01", RouterMac, "192.168.3.1", "192.168.3.100"), r);
			// Single throws unless exactly one MAC-only row exists, so this line already checks
			// the folding. Its Count of 22 is the first forwarded frame plus the 20 in the loop
			// plus the IPv6 frame.
			var bare = r.Entries.Values.Single(f => f.Ip == "仅 MAC");
			Check(r.Entries.Count == 2 &&
				bare.EvidenceText == "转发其他网段的 IP 报文；对端是路由器或网关" &&
				bare.Count == 22 && bare.Confidence == "仅发现链路设备" &&
				r.Entries.Values.Single(f => f.Ip == "192.168.3.1").Count == 2,
				"a router's forwarded traffic stays one row, IPv6 included, and its own ARP address still counts", log);

			// A live snapshot: merging cannot drop the router or split the
			// device into one row per address.
			var live = new Report(laptop);
			// The same snapshot is merged twice, and the check requires Count to stay 22. A second
			// merge must not add counts again or add rows.
			live.MergeSnapshot(r);
			live.MergeSnapshot(r);
			Check(live.Entries.Count == 2 && live.Routers.Contains(RouterMac) &&
				DirectLink.Assess(live).RouterSeen && live.Entries.Values.Single(f => f.Ip == "仅 MAC").Count == 22,
				"a live snapshot keeps the router and its folded row", log);

			// A private address seen once only in unicast is suspected, so
			// neither the front end nor the replug decision treat it as a
			// device, while the link stays free for other automation. An
			// independent ARP announcement from the same MAC confirms it.
			var loose = new Report(laptop);
			// A private source seen only in a unicast frame, with no ARP from that MAC yet.
			Decoder.Frame(Ipv4("02:00:00:00:00:01", Device, "192.168.0.120", "192.168.0.200"), loose);
			// Single also proves the frame produced exactly one entry.
			var uni = loose.Entries.Values.Single();
			Check(uni.Confidence == "单播源地址/待验证" && !DirectLink.IsConfirmed(uni) &&
				!DirectLink.HasIpv4Clue(loose) && DirectLink.Assess(loose).AllowsProbing &&
				loose.Routers.Count == 0,
				"a private address seen only in unicast waits for proof, without blocking the direct link", log);
			// The ARP carries the same MAC and address. The check reads the earlier uni object, so
			// confirmation must change that entry in place, which ReferenceEquals also requires.
			Decoder.Frame(Arp(Device, "192.168.0.120", "192.168.0.200"), loose);
			Check(loose.Entries.Count == 1 && uni.Confidence == "源地址已观测" &&
				ReferenceEquals(HomeResult.Pick(loose, true).Best, uni) && uni.Role != "疑似路由器",
				"ARP from the same MAC confirms the address", log);

			// A confirmed device keeps its confirmation across further
			// unicast, broadcast, IPv6 and neighbor discovery frames.
			Decoder.Frame(Ipv4("02:00:00:00:00:01", Device, "192.168.0.120", "192.168.0.200"), loose);
			// A broadcast from a third MAC in an unrelated subnet. The check expects it recorded
			// as observed despite the foreign subnet.
			Decoder.Frame(Ipv4("FF:FF:FF:FF:FF:FF", "02:00:00:00:00:03", "10.10.10.10", "10.10.10.255"), loose);
			Decoder.Frame(Ipv6("02:00:00:00:00:01", Device, "fe80::2", "fe80::1", 64, 128), loose);
			Decoder.Frame(Ipv6("02:00:00:00:00:01", Device, "2001:db8::120", "2001:db8::1", 255, 136), loose);
			Check(uni.Count == 3 && loose.Entries.Values.Where(f => f.Ip != "192.168.0.120").All(f => f.Confidence == "源地址已观测") &&
				loose.Entries.Count == 4 && loose.Routers.Count == 0,
				"a confirmed address, a broadcast, an IPv6 link-local source and neighbor discovery count as on the link", log);

			// Two unannounced private sources leave it suspected; the third
			// makes it a router, also across merged snapshots.
			var target = new Report(laptop);
			// The first two sources go into a separate report, and the third goes into target
			// before merging, so the three-source rule must hold across MergeSnapshot.
			var one = new Report(laptop);
			Decoder.Frame(Ipv4("02:00:00:00:00:01", "02:00:00:00:00:07", "10.20.0.5", "10.10.5.20"), one);
			Decoder.Frame(Ipv4("02:00:00:00:00:01", "02:00:00:00:00:07", "10.20.0.6", "10.10.5.20"), one);
			Check(one.Routers.Count == 0 && one.Entries.Values.All(f => f.Confidence == "单播源地址/待验证"),
				"two unannounced private sources are not yet a router", log);
			Decoder.Frame(Ipv4("02:00:00:00:00:01", "02:00:00:00:00:07", "10.30.0.7", "10.10.5.20"), target);
			target.MergeSnapshot(one);
			// Entries.Count of 1 means the MAC's rows fold into a single router row once it is
			// marked.
			Check(target.Routers.Contains("02:00:00:00:00:07") && target.Entries.Count == 1 &&
				target.Entries.Values.Single().Role == "疑似路由器" && !DirectLink.Assess(target).AllowsProbing,
				"a third unannounced source makes the MAC a router, also across merged snapshots", log);
		}

		/// <summary>
		/// Runs every check that needs no sockets and returns their PASS lines. The Routed
		/// scenario's lines appear in the middle of the log.
		/// </summary>
		public static string Pure()
		{
			var log = new List<string>();

			var laptop = new HashSet<string> { "02:00:00:00:00:01" };
			var empty = new Report(laptop);
			// Assess(null) must still allow probing, so callers may assess before any capture
			// exists.
			Check(!DirectLink.Assess(empty).SwitchSeen && DirectLink.Assess(empty).PeerMacs == 0 &&
				DirectLink.Assess(null).AllowsProbing, "empty capture neither blocks nor claims a peer", log);

			// The first Add uses the laptop's own MAC, so the next check's PeerMacs of 1 counts
			// only 02:00:00:00:00:02.
			empty.Add("02:00:00:00:00:01", "169.254.1.1", "未见标签", "ARP", "源地址已观测", "", null);
			empty.Add("02:00:00:00:00:02", "192.168.0.120", "未见标签", "ARP", "源地址已观测", "", null);
			var link = DirectLink.Assess(empty);
			Check(link.PeerMacs == 1 && link.AllowsProbing && link.AllowsDhcpServer,
				"one peer MAC is treated as a direct link and laptop frames are not counted", log);
			empty.Add("02:00:00:00:00:03", "仅 MAC", "未见标签", "eth", "仅发现链路设备", "", null);
			// Two peer MACs are still direct and three block. The limit therefore sits between two
			// and three non-laptop MACs.
			Check(DirectLink.Assess(empty).AllowsProbing, "two peer MACs (shared management port) still count as direct", log);
			empty.Add("02:00:00:00:00:04", "仅 MAC", "未见标签", "eth", "仅发现链路设备", "", null);
			Check(!DirectLink.Assess(empty).AllowsProbing && !DirectLink.Assess(empty).AllowsDhcpServer,
				"three peer MACs block automatic network changes", log);

			var switched = new Report(new HashSet<string>());
			// The last Add argument is the role. A switch role alone blocks probing, with no
			// address needed.
			switched.Add("02:00:00:00:00:02", "仅 MAC", "未见标签", "STP", "仅发现链路设备", "", "疑似交换机");
			Check(!DirectLink.Assess(switched).AllowsProbing && DirectLink.Assess(switched).Text.Contains("交换机"),
				"switch frames block automatic network changes", log);

			var serving = new Report(new HashSet<string>());
			serving.Add("02:00:00:00:00:02", "192.168.0.1", "未见标签", "DHCP 响应端", "源地址已观测", "", "DHCP服务器");
			// The same MAC appears both as DHCP server and as client. Serving still wins for
			// AllowsDhcpServer.
			serving.Add("02:00:00:00:00:02", "待分配", "未见标签", "DHCP", "未取得 IPv4", "", "DHCP客户端");
			Check(DirectLink.Assess(serving).AllowsProbing && !DirectLink.Assess(serving).AllowsDhcpServer,
				"a device serving DHCP is still direct but suppresses the laptop DHCP server", log);

			var asked = new Report(new HashSet<string> { "02:00:00:00:00:01" });
			// An empty string, not null, means there is no client to serve, even for a null
			// report.
			Check(DirectLink.DhcpClientToServe(asked) == "" && DirectLink.DhcpClientToServe(null) == "",
				"no DHCP client means nothing to serve", log);
			asked.Add("02:00:00:00:00:01", "待分配", "未见标签", "DHCP", "未取得 IPv4", "", "DHCP客户端");
			Check(DirectLink.DhcpClientToServe(asked) == "", "laptop's own DHCP requests are never served", log);
			// A peer counts once it actually asks - for a lease, a discover
			// or a specific address.
			asked.Add("02:00:00:00:00:02", "10.8.7.6", "未见标签", "DHCP Option 50", "请求地址/待验证", "", "DHCP客户端");
			// The expected result is the asking MAC itself, so callers receive the client's MAC
			// address.
			Check(DirectLink.DhcpClientToServe(asked) == "02:00:00:00:00:02",
				"a peer asking for an old lease is a DHCP client to serve", log);

			// Next-step logic, wall seconds.
			var plan = new DirectLinkPlan();
			var offer = new Report(new HashSet<string>());
			var silent = DirectLink.Assess(offer);
			// With the link down nothing starts, and no link-up time is recorded yet.
			Check(plan.Next(offer, silent, 0, false, false, false) == DirectAction.None,
				"nothing happens before the link is up", log);
			// The link is first seen up at 5, so 24 is only 19 seconds in. At 25.5 it is 20.5
			// seconds, which passes the 20-second wait.
			Check(plan.Next(offer, silent, 5, true, false, false) == DirectAction.None &&
				plan.Next(offer, silent, 24, true, false, false) == DirectAction.None,
				"default probing waits 20 seconds after link-up", log);
			Check(plan.Next(offer, silent, 25.5, true, false, false) == DirectAction.OfferDefaults,
				"silent direct link offers default-address probing instead of starting it", log);
			// The test sets DefaultsOffered as a caller would after showing the offer. After that,
			// Next stays quiet even at 300.
			plan.DefaultsOffered = true;
			Check(plan.Next(offer, silent, 30, true, false, false) == DirectAction.None &&
				plan.Next(offer, silent, 300, true, false, false) == DirectAction.None,
				"default probing is offered once per probe run, and a declined offer is not repeated", log);

			// Re-plugging the cable restarts the wait.
			var replug = new DirectLinkPlan();
			// Up at 0, down at 10, up again at 12. The offer becomes due at 32.5, which is 20.5
			// seconds after the new link-up, not after 0.
			replug.Next(offer, silent, 0, true, false, false);
			replug.Next(offer, silent, 10, false, false, false);
			Check(replug.Next(offer, silent, 12, true, false, false) == DirectAction.None &&
				replug.Next(offer, silent, 32.5, true, false, false) == DirectAction.OfferDefaults,
				"re-plugging the cable restarts the 20-second wait", log);

			// Replug prompt: with the cable already in, it comes after 10
			// seconds of listening without a device IPv4.
			var warm = new DirectLinkPlan { ReplugDue = true };
			// The link is seen up at 0.5. At 10.4 only 9.9 seconds have passed; at 10.5 it is
			// exactly 10, so the prompt fires and ReplugDue is cleared so it cannot repeat.
			Check(warm.Next(offer, silent, 0.5, true, false, false) == DirectAction.None &&
				warm.Next(offer, silent, 10.4, true, false, false) == DirectAction.None &&
				warm.ReplugDue && warm.Next(offer, silent, 10.5, true, false, false) == DirectAction.AskReplug &&
				!warm.ReplugDue && warm.Next(offer, silent, 11, true, false, false) == DirectAction.None,
				"with the cable already in, the replug prompt comes once, after 10 seconds of listening without a device IPv4", log);
			// Default probing must not start under a replug prompt still on screen.
			Check(warm.Next(offer, silent, 30.4, true, false, false) == DirectAction.None &&
				warm.Next(offer, silent, 30.5, true, false, false) == DirectAction.OfferDefaults,
				"after the replug prompt the default probe waits another 20 seconds, so the engineer can replug first", log);

			// An IPv6 link-local address or a private source seen only in
			// unicast does not count as found, so the prompt still comes; an
			// IPv4 the device announces within 10 seconds does not.
			var lossy = new Report(new HashSet<string>());
			// AddUnicastSource records the address as unconfirmed, which is the state a lone
			// unicast frame leaves.
			lossy.AddUnicastSource("02:00:00:00:00:02", "192.168.0.120", "未见标签", "IPv4 源地址");
			lossy.Add("02:00:00:00:00:02", "fe80::2", "未见标签", "IPv6 源地址（链路本地）", "源地址已观测", "", null);
			var lossyPlan = new DirectLinkPlan { ReplugDue = true };
			// The first call at 0 records link-up. At 10 seconds the deadline is reached because
			// neither address counts as a found IPv4.
			lossyPlan.Next(lossy, DirectLink.Assess(lossy), 0, true, false, false);
			Check(lossyPlan.Next(lossy, DirectLink.Assess(lossy), 10, true, false, false) == DirectAction.AskReplug,
				"an IPv6 link-local address or a private source seen only in unicast does not count as found, so the replug prompt still comes", log);

			var found = new Report(new HashSet<string>());
			found.Add("02:00:00:00:00:02", "192.168.1.50", "未见标签", "ARP", "源地址已观测", "", null);
			var arp = new DirectLinkPlan { ReplugDue = true };
			// The plan first sees an empty report at 0. Finding a confirmed IPv4 at 4 clears
			// ReplugDue before the deadline, so nothing fires at 10.
			arp.Next(offer, silent, 0, true, false, false);
			Check(arp.Next(found, DirectLink.Assess(found), 4, true, false, false) == DirectAction.None &&
				!arp.ReplugDue && arp.Next(found, DirectLink.Assess(found), 10, true, false, false) == DirectAction.None,
				"an IPv4 the device announces within 10 seconds means no replug prompt", log);

			var dhcpSoon = new DirectLinkPlan { ReplugDue = true };
			dhcpSoon.Next(offer, silent, 0, true, false, false);
			// The DHCP client in asked drops the pending prompt and returns OfferDhcp at 3
			// seconds, before the 10-second deadline.
			Check(dhcpSoon.Next(asked, DirectLink.Assess(asked), 3, true, false, false) == DirectAction.OfferDhcp &&
				!dhcpSoon.ReplugDue, "a DHCP request within 10 seconds is offered the built-in server and the replug prompt is dropped", log);

			// Unplug-and-replug inside the 10 seconds is the replug itself:
			// no prompt at its deadline, and the 20-second wait again counts
			// from the new link-up.
			var cycle = new DirectLinkPlan { ReplugDue = true };
			// Up at 0, then down at 5 inside the 10-second window, which clears ReplugDue. Back up
			// at 7, the offer waits until 27, that is 7 plus 20.
			cycle.Next(offer, silent, 0, true, false, false);
			cycle.Next(offer, silent, 5, false, false, false);
			Check(!cycle.ReplugDue && cycle.Next(offer, silent, 7, true, false, false) == DirectAction.None &&
				cycle.Next(offer, silent, 20, true, false, false) == DirectAction.None &&
				cycle.Next(offer, silent, 27, true, false, false) == DirectAction.OfferDefaults,
				"unplugging during the 10 seconds is the replug itself: no prompt, and the 20-second wait counts from the new link-up", log);

			// Behind a switch a renegotiation is normal - no prompt.
			var trunk = new DirectLinkPlan { ReplugDue = true };
			// Behind a switch the 10-second deadline passes without a prompt, and ReplugDue is
			// still cleared.
			trunk.Next(switched, DirectLink.Assess(switched), 0, true, false, false);
			Check(trunk.Next(switched, DirectLink.Assess(switched), 10, true, false, false) == DirectAction.None &&
				!trunk.ReplugDue, "no replug prompt behind a switch, where replugging cannot make the device announce itself", log);

			// Default mode: a probe run started for the default addresses
			// probes them as soon as the link is up, without asking again.
			var probeThem = new DirectLinkPlan { DefaultsApproved = true };
			// DefaultsApproved skips both the 20-second wait and the offer, but still needs the
			// link up: down at 0 gives None, up at 1 gives ProbeDefaults.
			Check(probeThem.Next(offer, silent, 0, false, false, false) == DirectAction.None &&
				probeThem.Next(offer, silent, 1, true, false, false) == DirectAction.ProbeDefaults,
				"a probe run started for the default addresses probes them as soon as the link is up, without asking again", log);
			// The caller marks the probe as started, and Next does not return ProbeDefaults again.
			// A switch blocks even an approved probe.
			probeThem.DefaultsStarted = true;
			Check(probeThem.Next(offer, silent, 2, true, false, false) == DirectAction.None &&
				new DirectLinkPlan { DefaultsApproved = true }.Next(switched, DirectLink.Assess(switched), 1, true, false, false) == DirectAction.None,
				"an agreed default probe runs once and never behind a switch", log);

			// An observed IPv4 address makes default probing unnecessary.
			var observed = new Report(new HashSet<string>());
			observed.Add("02:00:00:00:00:02", "192.168.1.50", "未见标签", "ARP", "源地址已观测", "", null);
			// A confirmed IPv4 suppresses the offer at any time, both before and long after the
			// 20-second point.
			Check(new DirectLinkPlan().Next(observed, DirectLink.Assess(observed), 0, true, false, false) == DirectAction.None &&
				new DirectLinkPlan().Next(observed, DirectLink.Assess(observed), 100, true, false, false) == DirectAction.None,
				"an observed IPv4 makes default probing unnecessary", log);

			// An unverified private address is not counted as observed.
			var announced = new Report(new HashSet<string>());
			// An address from an LLDP announcement is stored as unverified. At 21 seconds, past
			// the 20-second wait, the plan still offers defaults.
			announced.Add("02:00:00:00:00:02", "10.44.55.66", "未见标签", "LLDP", "公告地址/待验证", "", null);
			var uncertain = new DirectLinkPlan();
			uncertain.Next(announced, DirectLink.Assess(announced), 0, true, false, false);
			Check(uncertain.Next(announced, DirectLink.Assess(announced), 21, true, false, false) == DirectAction.OfferDefaults,
				"an unverified announcement is not treated as the device address", log);

			// DHCP default: offers the built-in server straight away.
			var offers = new DirectLinkPlan();
			// A DHCP request is answered at 1 second, before the 20-second wait would end.
			Check(offers.Next(asked, DirectLink.Assess(asked), 1, true, false, false) == DirectAction.OfferDhcp,
				"DHCP request offers the built-in server without waiting", log);
			// If default probing is running, cancelling it takes priority over the DHCP offer.
			Check(offers.Next(asked, DirectLink.Assess(asked), 2, true, false, true) == DirectAction.CancelProbe,
				"DHCP request during default probing stops the probe first", log);
			Check(offers.Next(asked, DirectLink.Assess(asked), 60, true, true, false) == DirectAction.None,
				"running DHCP server suppresses default probing", log);
			offers.DhcpOffered = true;
			// Once the offer is made, a DHCP client gets no default probing either, even at 120
			// seconds.
			Check(offers.Next(asked, DirectLink.Assess(asked), 61, true, false, false) == DirectAction.None &&
				offers.Next(asked, DirectLink.Assess(asked), 120, true, false, false) == DirectAction.None,
				"the DHCP offer is made once per probe run, and declining it does not lead to default probing of a DHCP client", log);
			Check(new DirectLinkPlan().Next(serving, DirectLink.Assess(serving), 1, true, false, false) == DirectAction.None &&
				new DirectLinkPlan().Next(serving, DirectLink.Assess(serving), 100, true, false, false) == DirectAction.None,
				"device-served DHCP gets neither a second server nor default probing", log);

			// Switch behind the laptop: frames seen, automation held back.
			var trunkPlan = new DirectLinkPlan();
			// The link-up time is recorded at 0, and even 100 seconds later a switch keeps every
			// action at None.
			trunkPlan.Next(switched, DirectLink.Assess(switched), 0, true, false, false);
			Check(trunkPlan.Next(switched, DirectLink.Assess(switched), 100, true, false, false) == DirectAction.None,
				"switch on the cable stops every automatic action", log);

			// The run clock: link-gated counting, cable-stay bound,
			// replug restart and the untouchable hard limit.
			var runClock = new RunClock(60);
			runClock.Tick(0, false);
			// Without a link nothing is counted, so Left stays at the full 60. The run gives up
			// 600 seconds, 10 minutes, after it started.
			Check(runClock.WaitingForLink && runClock.Left(30) == 60 && !runClock.Ended(30, false) &&
				!runClock.Ended(599, false) && runClock.Ended(600, false),
				"a run waits for the link without counting and gives up after 10 minutes without one", log);
			// The link is up at 25, so 40 counts 15 seconds and the run ends at 85, which is 25
			// plus 60.
			runClock.Tick(25, true);
			Check(!runClock.WaitingForLink && runClock.Counted(40) == 15 &&
				!runClock.Ended(84, false) && runClock.Ended(85, false),
				"the run's 60 seconds count from link-up, not from Start", log);
			// Unplugged at 50, plugged in again at 70.
			runClock.Tick(50, false); runClock.Tick(70, true);
			// The second link-up at 70 restarts the count, so the end moves to 130.
			Check(!runClock.Ended(129, false) && runClock.Ended(130, false),
				"replugging the cable starts the count again", log);
			// At 140 no time is left, but a held run does not end until the hold is released.
			Check(!runClock.Ended(140, true) && runClock.Left(140) == 0,
				"a run asking a question or probing the default addresses ends only after that", log);
			// A DHCP server started in the run restarts the record: the
			// full time again from the restart, then the hard limit.
			runClock.Restart(100);
			Check(!runClock.Ended(159, false) && runClock.Ended(160, false) &&
				runClock.Ended(runClock.HardLimit, true),
				"a DHCP server started in the run gets the full time again; a held run still ends at the hard limit", log);
			var onLink = new RunClock(60);
			onLink.Tick(0, true);
			// A link already up at the first Tick counts from 0, so the run ends at 60.
			Check(!onLink.Ended(59.5, false) && onLink.Ended(60, false), "with the cable already in, the count starts at Start", log);

			// Identify the device once it speaks: link-local IPv6 when it has
			// no IPv4, each address once, never the laptop itself or a
			// switch, and never an address ARP has only probed.
			var chat = new Report(new HashSet<string> { "02:00:00:00:00:01" });
			chat.Add("02:00:00:00:00:02", "fe80::1234", "未见标签", "IPv6", "源地址已观测", "", null);
			chat.Add("02:00:00:00:00:01", "192.168.0.10", "未见标签", "ARP", "源地址已观测", "", null);
			chat.Add("02:00:00:00:00:05", "10.1.1.1", "未见标签", "CDP", "公告地址/待验证", "", "疑似交换机");
			var identify = new DirectLinkPlan();
			var first = identify.ToIdentify(chat);
			Check(first.Count == 1 && first[0].Ip == "fe80::1234",
				"IPv6 link-local is identified when the device has no IPv4; laptop and switch are skipped", log);
			chat.Add("02:00:00:00:00:02", "192.168.0.120", "未见标签", "ARP", "源地址已观测", "", null);
			// Once the device has an IPv4, only that new address is returned. The third call
			// returns nothing, so the plan remembers what it already returned.
			var second = identify.ToIdentify(chat);
			Check(second.Count == 1 && second[0].Ip == "192.168.0.120" && identify.ToIdentify(chat).Count == 0,
				"each confirmed address is identified once", log);
			chat.Add("02:00:00:00:00:06", "192.168.0.99", "未见标签", "ARP probe", "探测目标/待验证", "", null);
			// An address seen only as an ARP probe target stays unconfirmed and is not returned.
			Check(identify.ToIdentify(chat).Count == 0, "unconfirmed ARP probe targets are not identified", log);

			// Routed appends to the same log, so its PASS lines sit between the identification and
			// DHCP plan checks.
			Routed(log);

			// DHCP plan: first existing subnet gets .1, other networks avoided.
			var blank = DirectLink.DhcpPlan(new KeyValuePair<string, SavedAddress>[0]);
			Check(blank[0] == "192.168.70.1" && blank[1] == "192.168.70.100" && blank[2] == "255.255.255.0",
				"automatic DHCP uses the first common subnet", log);
			var used = DirectLink.DhcpPlan(new[] { Nic("Wi-Fi", "192.168.70.23", "255.255.255.0") });
			Check(used[0] == "192.168.128.1" && used[1] == "192.168.128.100",
				"automatic DHCP skips a subnet used by another adapter", log);
			// Every /24 inside the 192.168.0.0/16 VPN is taken, not only .70.
			var inside = DirectLink.DhcpPlan(new[] { Nic("VPN", "192.168.5.5", "255.255.0.0") });
			Check(inside[0] == "10.0.0.1", "automatic DHCP skips every subnet inside another adapter's wider network", log);
			// With 10/8, 172.16/12 and 192.168/16 all in use there is no free subnet, and DhcpPlan
			// returns null. Callers must check for null before indexing.
			Check(DirectLink.DhcpPlan(new[]
			{
				Nic("A", "10.1.1.1", "255.0.0.0"),         // covers all of 10/8
				Nic("B", "172.16.1.1", "255.240.0.0"),     // both /12 halves
				Nic("C", "192.168.1.1", "255.255.0.0"),    // both /16 halves
			}) == null, "automatic DHCP refuses when every common subnet overlaps", log);

			// /24 sweep: what networks are allowed, and what is probed.
			Check(DirectLink.Subnet24("192.168.1.0/24") == "192.168.1.0" &&
				DirectLink.Subnet24(" 192.168.1 ") == "192.168.1.0" &&
				DirectLink.Subnet24("192.168.1.77") == "192.168.1.0",
				"/24 input accepts CIDR, three octets or any host", log);
			// A /16 prefix throws instead of being narrowed to /24.
			Reject(() => DirectLink.Subnet24("10.0.0.0/16"), "/24 sweep rejects larger networks", log);
			Check(DirectLink.Subnet24("192.168.1.0 255.255.255.0") == "192.168.1.0" &&
				DirectLink.Subnet24("192.168.1.9 / 255.255.255.0") == "192.168.1.0",
				"subnet sweep input also accepts the mask written out", log);
			Reject(() => DirectLink.Subnet24("192.168.1.0 255.255.0.0"),
				"subnet sweep rejects any mask other than 255.255.255.0", log);
			Reject(() => DirectLink.Subnet24("127.0.0.1"), "/24 sweep rejects loopback", log);
			Reject(() => DirectLink.Subnet24("not-an-ip"), "/24 sweep rejects malformed input", log);
			var targets = DirectLink.SubnetTargets("192.168.50.0", new[] { "192.168.50.254", "10.0.0.1" });
			Check(targets.Count == 253 && targets.First().Ip == "192.168.50.1" &&
				targets.Last().Ip == "192.168.50.253" && targets.All(t => t.Mask == "255.255.255.0" && t.Profiles.Count == 0),
				"/24 sweep covers hosts 1-254 except local addresses", log);
			// Source: the adapter's saved address inside the subnet, else the
			// highest hosts free of local addresses.
			var present = new[] { new SavedAddress { Ip = "192.168.50.20", Mask = "255.255.255.0" } };
			// A saved address inside the subnet is returned alone, and no top-of-range candidates
			// are added.
			var reuse = DirectLink.SweepSources("192.168.50.0", present, new string[0]);
			Check(reuse.SequenceEqual(new[] { "192.168.50.20" }),
				"/24 sweep reuses an address the adapter already has there", log);
			// With .254 local, the candidates are the next three down, highest first.
			var taken = DirectLink.SweepSources("192.168.50.0", new SavedAddress[0], new[] { "192.168.50.254" });
			Check(taken.SequenceEqual(new[] { "192.168.50.253", "192.168.50.252", "192.168.50.251" }),
				"/24 sweep source comes from the top of the range and avoids local addresses", log);

			// Identification results.
			// Dell iDRAC: Redfish root with Vendor, Product and version.
			var redfish = "{\"@odata.id\":\"/redfish/v1/\",\"Name\":\"Root Service\",\"RedfishVersion\":\"1.11.0\",\"Vendor\":\"Dell\",\"Product\":\"Integrated Dell Remote Access Controller\",\"Oem\":{\"Dell\":{}}}";
			// Vendor, product and version are formatted as shown, with the version in full-width
			// brackets.
			Check(Identify.ParseRedfish(redfish) == "Dell Integrated Dell Remote Access Controller（Redfish 1.11.0）",
				"Redfish service root vendor, product and version", log);
			// Without a Vendor field, the single Oem key name stands in for the maker, and a
			// missing Product adds nothing.
			Check(Identify.ParseRedfish("{\"RedfishVersion\": \"1.0.0\", \"Oem\": { \"Hpe\": { \"Manager\": [] } } }")
				== "Hpe（Redfish 1.0.0）", "older Redfish root names the maker through its Oem key", log);
			// Both JSON without RedfishVersion and HTML give an empty string, not an exception.
			Check(Identify.ParseRedfish("{\"Name\":\"other\"}") == "" && Identify.ParseRedfish("<html></html>") == "",
				"non-Redfish responses give no Redfish hint", log);

			// The tag match ignores case, HTML entities are decoded and surrounding whitespace and
			// line breaks are trimmed.
			Check(Identify.ParseTitle("<html><head><TITLE>\r\n  iDRAC9 &amp; Login  </TITLE></head>") == "iDRAC9 & Login" &&
				Identify.ParseTitle("<html></html>") == "",
				"page title decoded and trimmed", log);

			// Dell iDRAC and HPE iLO certificates.
			Check(Identify.CertificateText("CN=idrac-ABC1234, OU=Remote Access Group, O=Dell Inc., L=Round Rock, C=US")
				== "Dell Inc. / idrac-ABC1234", "certificate organization and common name", log);
			// The quoted organization contains a comma but is kept as one value.
			Check(Identify.CertificateText("CN=ILOCN1234, O=\"Hewlett Packard Enterprise, LP\"")
				== "Hewlett Packard Enterprise, LP / ILOCN1234", "quoted certificate organization kept whole", log);

			// RMCP presence ping: ASF header, then tag, reserved, length 0.
			Check(Identify.PresencePing(0x41).SequenceEqual(new byte[] { 6, 0, 255, 6, 0, 0, 17, 190, 128, 0x41, 0, 0 }),
				"RMCP presence ping follows ASF layout", log);
			var pong = new byte[] { 6, 0, 255, 6, 0, 0, 17, 190, 64, 0x41, 0, 16, 0, 0, 2, 162, 0, 0, 0, 0, 129, 0, 0, 0, 0, 0, 0, 0 };
			// The reply's byte 9 matches the tag 0x41, so the full 28-byte reply is decoded into
			// the enterprise text.
			Check(Identify.ParsePong(pong, pong.Length, 0x41) == "支持 IPMI（IANA 企业号 674 Dell）",
				"RMCP pong reports IPMI support and enterprise", log);
			// A different expected tag, or a length of 8 that cuts off byte 9, both give an empty
			// string.
			Check(Identify.ParsePong(pong, pong.Length, 0x42) == "" && Identify.ParsePong(pong, 8, 0x41) == "",
				"RMCP pong with another tag or truncated is ignored", log);
			// At length 12 the header and tag are present but no data follows, so only the bare
			// answer text is returned.
			Check(Identify.ParsePong(pong, 12, 0x41) == "有回应", "RMCP pong without data still proves an answer", log);

			// HTTP parser: status, headers and chunked body.
			var raw = "HTTP/1.1 302 Found\r\nServer: HPE-iLO-Server/1.0\r\nLocation: /login.html\r\nTransfer-Encoding: chunked\r\n\r\n4\r\nWiki\r\n5;x=1\r\npedia\r\n0\r\n\r\n";
			var http = new Identify.HttpResult();
			Identify.Parse(System.Text.Encoding.ASCII.GetBytes(raw), http);
			Check(http.Status == 302 && http.Server == "HPE-iLO-Server/1.0" && http.Location == "/login.html" && http.Body == "Wikipedia",
				"HTTP status, headers and chunked body parsed", log);
			// An SSH banner has no HTTP status line, so Parse throws and Reject passes.
			Reject(() => Identify.Parse(System.Text.Encoding.ASCII.GetBytes("SSH-2.0-OpenSSH\r\n"), new Identify.HttpResult()),
				"non-HTTP reply rejected", log);

			return string.Join("\r\n", log) + "\r\n";
		}

		// Read one request, answer it, and return the request as received.
		static string ServeOnce(TcpListener listener, string reply)
		{
			// Blocks until a client connects. The read stops at the first blank line, so only
			// headers are collected and a request body would be left unread. The 5000 ms
			// ReceiveTimeout makes a stalled read throw instead of hanging.
			using (var client = listener.AcceptTcpClient())
			{
				client.ReceiveTimeout = 5000;
				var stream = client.GetStream();
				var sb = new System.Text.StringBuilder();
				var buffer = new byte[1024];
				while (!sb.ToString().Contains("\r\n\r\n"))
				{
					var n = stream.Read(buffer, 0, buffer.Length);
					if (n == 0) break;
					sb.Append(System.Text.Encoding.ASCII.GetString(buffer, 0, n));
				}
				// The request is decoded as ASCII, but the reply is sent as UTF-8 bytes.
				var bytes = System.Text.Encoding.UTF8.GetBytes(reply);
				stream.Write(bytes, 0, bytes.Length);
				return sb.ToString();
			}
		}

		// Chunked-encode each part separately, split wherever asked.
		static string Chunked(params string[] parts)
		{
			// Each size is the hex UTF-8 byte count, so "Wiki" gets "4". The caller's split
			// points, such as "Pro" and "duct", force the reader to join chunks in the middle of a
			// JSON token.
			var sb = new System.Text.StringBuilder();
			foreach (var p in parts)
				sb.Append(System.Text.Encoding.UTF8.GetByteCount(p).ToString("x") + "\r\n" + p + "\r\n");
			return sb.Append("0\r\n\r\n").ToString();
		}

		public static string Loopback()
		{
			var log = new List<string>();

			// First throws if the machine has no loopback interface. The IPv4 interface index is
			// passed to Identify to pick the interface.
			var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
				.First(n => n.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback);
			var index = nic.GetIPProperties().GetIPv4Properties().Index;

			// Port 0 lets the operating system choose a free port, read back below through
			// LocalEndpoint.
			var web = new TcpListener(IPAddress.Loopback, 0);
			web.Start();
			// A port freed right away stands in for a closed one.
			var deadPort = new TcpListener(IPAddress.Loopback, 0);
			deadPort.Start();
			var silent = ((IPEndPoint)deadPort.LocalEndpoint).Port;
			deadPort.Stop();
			// Identify's ports are static and changed below, so their values are saved for the
			// finally block.
			var httpsPort = Identify.HttpsPort;
			var httpPort = Identify.HttpPort;
			var rmcpPort = Identify.RmcpPort;
			try
			{
				var port = ((IPEndPoint)web.LocalEndpoint).Port;

				// Chunked read over a real socket bound to the chosen interface.
				var reading = Task.Run(() => ServeOnce(web,
					"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nTransfer-Encoding: chunked\r\n\r\n" +
					Chunked("{\"RedfishVersion\":\"1.6.0\",", "\"Vendor\":\"Lenovo\",\"Pro", "duct\":\"ThinkSystem\"}")));
				// ServeOnce on the task answers this single request. reading.Result then waits for
				// it and yields the raw request text.
				var got = Identify.Get(IPAddress.Loopback, IPAddress.Loopback, index, port, false, "/redfish/v1/", CancellationToken.None);
				var asked = reading.Result;
				Check(got.Status == 200 && Identify.ParseRedfish(got.Body) == "Lenovo ThinkSystem（Redfish 1.6.0）",
					"Redfish read over loopback HTTP on the selected interface", log);
				// The Host header must carry the chosen port. The lowercase search rejects an
				// Authorization header in any casing.
				Check(asked.StartsWith("GET /redfish/v1/ HTTP/1.1\r\n") && asked.Contains("Host: 127.0.0.1:" + port) &&
					!asked.ToLowerInvariant().Contains("authorization"),
					"identification request carries no credentials", log);

				// Full Run: RMCP pong over loopback UDP, title from the HTTP page.
				using (var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
				{
					// HTTPS goes to the closed port so it fails, HTTP goes to the listener and
					// RMCP goes to the UDP responder.
					Identify.HttpsPort = silent;
					Identify.HttpPort = port;
					Identify.RmcpPort = ((IPEndPoint)responder.Client.LocalEndPoint).Port;
					var replying = Task.Run(() =>
					{
						var from = new IPEndPoint(IPAddress.Any, 0);
						var message = responder.Receive(ref from);
						// Echo the queried tag.
						var pong = new byte[] { 6, 0, 255, 6, 0, 0, 17, 190, 64, 0, 0, 16, 0, 0, 17, 190,
							0, 0, 0, 0, 129, 0, 0, 0, 0, 0, 0, 0 };
						// The queried tag is copied into byte 9 because ParsePong ignores a reply
						// whose tag differs.
						pong[9] = message[9];
						responder.Send(pong, pong.Length, from);
					});
					// Content-Length uses the string length, which equals the byte count here
					// because the page is ASCII.
					var page = Task.Run(() => ServeOnce(web,
						"HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: " +
						"<html><title>XClarity Controller</title></html>".Length +
						"\r\n\r\n<html><title>XClarity Controller</title></html>"));
					var found = Identify.Run(IPAddress.Loopback, IPAddress.Loopback, index, CancellationToken.None);
					// The 5000 ms waits bound the test if Run never contacted one of the servers.
					replying.Wait(5000);
					page.Wait(5000);
					// No entry may start with the certificate prefix, because the HTTPS port
					// refused connections.
					Check(found.Contains("RMCP：支持 IPMI") && found.Contains("网页标题：XClarity Controller") &&
						!found.Any(h => h.StartsWith("证书")),
						"identification falls back to HTTP title when HTTPS is closed and records the RMCP pong", log);
				}

				// No replies anywhere: every probe times out, nothing returned.
				Identify.RmcpPort = silent;
				Identify.HttpPort = silent;
				Check(Identify.Run(IPAddress.Loopback, IPAddress.Loopback, index, CancellationToken.None).Count == 0,
					"silent address yields no identification hints", log);
			}
			finally
			{
				// Restored even when a check throws, so later users of Identify see its normal
				// ports. The listener is stopped here too.
				Identify.HttpsPort = httpsPort;
				Identify.HttpPort = httpPort;
				Identify.RmcpPort = rmcpPort;
				web.Stop();
			}

			// The same CRLF-joined format as Pure, so Run can concatenate the two logs.
			return string.Join("\r\n", log) + "\r\n";
		}
	}
}
