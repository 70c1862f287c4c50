using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace BmcKit
{
    /// <summary>
    /// What the capture says about the cable: a switch or router on it, or how many other MACs.
    /// Only a direct link (no switch, no router, at most two peer MACs for a shared management
    /// port) allows automatic changes.
    /// </summary>
    public class LinkAssessment
    {
        public bool SwitchSeen;
        public bool RouterSeen;
        public bool DhcpServerSeen;
        public int PeerMacs;
        public bool AllowsProbing { get { return !SwitchSeen && !RouterSeen && PeerMacs <= 2; } }
        /// <summary>
        /// A DHCP server already on the link serves the device itself; a second one would compete.
        /// </summary>
        public bool AllowsDhcpServer { get { return AllowsProbing && !DhcpServerSeen; } }
        public string Text
        {
            get
            {
                if (SwitchSeen) return L.T("对端是交换机：只监听，不修改网卡", "A switch is on the cable: listening only, the adapter is not changed");
                if (RouterSeen) return L.T("对端是路由器或网关：只监听，不修改网卡", "The peer is a router or gateway: listening only, the adapter is not changed");
                if (PeerMacs > 2) return L.F("对端有 {0} 个设备，可能接了交换机：只监听", "{0} devices on the cable, probably a switch: listening only", PeerMacs);
                if (PeerMacs == 0) return L.T("尚未发现设备", "No device seen yet");
                if (DhcpServerSeen) return L.T("直连设备，对端自带 DHCP 服务", "Direct link; the device side runs its own DHCP service");
                return L.T("直连设备", "Direct link to the device");
            }
        }
    }

    /// <summary>
    /// The rules for a laptop cabled straight to a BMC port: what counts as a device address,
    /// which DHCP client to serve, and the subnets used for DHCP and for a /24 sweep.
    /// </summary>
    public static class DirectLink
    {
        const string Observed = "源地址已观测", DhcpAck = "DHCP ACK", AckSent = "ACK已发送/待验证", Client = "DHCP客户端";
        const string Mask24 = "255.255.255.0";

        public static LinkAssessment Assess(Report report)
        {
            var link = new LinkAssessment();
            if (report == null) return link;
            List<Finding> peers = report.Entries.Values.Where(f => !f.Local && !report.LocalMacs.Contains(f.Mac)).ToList();
            link.PeerMacs = peers.Select(f => f.Mac).Distinct().Count();
            link.SwitchSeen = peers.Any(f => f.Role == Report.SwitchRole);
            link.RouterSeen = peers.Any(f => f.Role == Report.RouterRole) || report.Routers.Any(m => !report.LocalMacs.Contains(m));
            link.DhcpServerSeen = peers.Any(f => f.Role == "DHCP服务器" || f.Role == "DHCP响应端/中继");
            return link;
        }

        /// <summary>
        /// An address the device really uses: seen as its source, acknowledged by a DHCP server,
        /// or acknowledged by the laptop's own server (pending until used). Rows of a switch or
        /// router are never the device.
        /// </summary>
        public static bool IsConfirmed(Finding f)
        {
            return f != null && !f.Local && f.Role != Report.SwitchRole && f.Role != Report.RouterRole
                && (f.Confidence == Observed || f.Confidence == DhcpAck || f.Confidence == AckSent);
        }

        public static bool IsIpv4(string ip)
        {
            IPAddress a;
            return IPAddress.TryParse(ip ?? "", out a) && a.AddressFamily == AddressFamily.InterNetwork;
        }

        public static bool IsLinkLocalIpv6(string ip)
        {
            IPAddress a;
            return IPAddress.TryParse(ip ?? "", out a) && a.AddressFamily == AddressFamily.InterNetworkV6 && a.IsIPv6LinkLocal;
        }

        /// <summary>A confirmed device IPv4 is known, so default probing and a replug are not needed.</summary>
        public static bool HasIpv4Clue(Report report)
        {
            return report != null && report.Entries.Values.Any(f => IsConfirmed(f) && IsIpv4(f.Ip));
        }

        /// <summary>
        /// An IPv6 row is not listed when the same MAC has a confirmed IPv4: the device is reached
        /// through that.
        /// </summary>
        public static bool Ipv6Hidden(Finding f, List<Finding> peers)
        {
            IPAddress a;
            return IPAddress.TryParse(f.Ip, out a) && a.AddressFamily == AddressFamily.InterNetworkV6
                && peers.Any(p => p.Mac == f.Mac && IsConfirmed(p) && IsIpv4(p.Ip));
        }

        /// <summary>
        /// The MAC of the first peer asking for an address (a discover, or a request for a given
        /// address), or "" when none asks. The laptop's own requests never count.
        /// </summary>
        public static string DhcpClientToServe(Report report)
        {
            if (report == null) return "";
            Finding f = report.Sorted().FirstOrDefault(x => !x.Local && !report.LocalMacs.Contains(x.Mac) && x.Role == Client
                && (x.Confidence == "未取得 IPv4" || x.Confidence == "请求地址/待验证"));
            return f == null ? "" : f.Mac;
        }

        /// <summary>
        /// The laptop address, the device address and the mask for the built-in DHCP server: the
        /// first of the common subnets that overlaps no other adapter's network, or null when all do.
        /// </summary>
        public static string[] DhcpPlan(IEnumerable<KeyValuePair<string, SavedAddress>> otherNetworks)
        {
            List<SavedAddress> others = otherNetworks.Select(x => x.Value).ToList();
            foreach (string subnet in AddressDialog.CommonSubnets)
            {
                KeyValuePair<uint, uint> parsed = IPv4Tools.ParseSubnet(subnet);
                string network = IPv4Tools.Text(parsed.Key), mask = IPv4Tools.Text(parsed.Value);
                if (others.Any(o => IPv4Tools.Overlap(network, mask, o.Ip, o.Mask))) continue;
                // The same addresses AddressDialog.ApplySubnet fills in: .1 for the laptop, .100 for the device.
                return new[] { IPv4Tools.Text(parsed.Key + 1), IPv4Tools.Text(parsed.Key + Math.Min(100u, ~parsed.Value - 1)), mask };
            }
            return null;
        }

        /// <summary>
        /// The network address of the /24 named by the text: CIDR, three octets, any host, or an
        /// address with the mask written out. Anything larger than a /24, loopback, multicast or
        /// unreadable text throws ArgumentException.
        /// </summary>
        public static string Subnet24(string text)
        {
            string[] parts = Regex.Split((text ?? "").Trim(), @"\s*/\s*|\s+");
            string address = parts[0];
            if (Regex.IsMatch(address, @"^\d{1,3}\.\d{1,3}\.\d{1,3}$")) address += ".0";
            IPAddress ip;
            if (parts.Length > 2 || !Regex.IsMatch(address, @"^\d{1,3}(\.\d{1,3}){3}$") || !IPAddress.TryParse(address, out ip))
                throw new ArgumentException(L.T("请输入网段，例如 192.168.1.0/24、192.168.1 或 192.168.1.0 255.255.255.0。", "Enter a subnet, for example 192.168.1.0/24, 192.168.1 or 192.168.1.0 255.255.255.0."));
            if (parts.Length == 2)
            {
                IPAddress mask;
                bool whole = parts[1] == "24" || (Regex.IsMatch(parts[1], @"^\d{1,3}(\.\d{1,3}){3}$") && IPAddress.TryParse(parts[1], out mask) && mask.ToString() == Mask24);
                if (!whole) throw new ArgumentException(L.T("只扫描一个 /24 网段（掩码 255.255.255.0），不扫描更大的网段。", "Only one /24 subnet (mask 255.255.255.0) is scanned, nothing larger."));
            }
            byte[] b = ip.GetAddressBytes();
            if (b[0] == 0 || b[0] == 127 || b[0] >= 224)
                throw new ArgumentException(L.F("{0} 不是可扫描的设备网段。", "{0} is not a device subnet that can be scanned.", address));
            return b[0] + "." + b[1] + "." + b[2] + ".0";
        }

        /// <summary>Hosts 1–254 of the /24, less the laptop's own addresses.</summary>
        public static List<ProbeTarget> SubnetTargets(string network, IEnumerable<string> exclude)
        {
            string prefix = Prefix(network);
            var skip = new HashSet<string>(exclude);
            return Enumerable.Range(1, 254).Select(h => prefix + h).Where(ip => !skip.Contains(ip))
                .Select(ip => new ProbeTarget { Ip = ip, Mask = Mask24, Profiles = new List<DefaultProfile>() }).ToList();
        }

        /// <summary>
        /// Source addresses to sweep the /24 from: an address the adapter already has there, else
        /// three from the top of the range that no local address takes.
        /// </summary>
        public static List<string> SweepSources(string subnet, IEnumerable<SavedAddress> present, IEnumerable<string> taken)
        {
            string prefix = Prefix(subnet);
            List<string> own = present.Where(a => IsIpv4(a.Ip) && a.Ip.StartsWith(prefix, StringComparison.Ordinal)).Select(a => a.Ip).ToList();
            if (own.Count > 0) return own;
            var used = new HashSet<string>(taken);
            return Enumerable.Range(1, 254).Reverse().Select(h => prefix + h).Where(ip => !used.Contains(ip)).Take(3).ToList();
        }

        // "192.168.50.0" gives "192.168.50.".
        static string Prefix(string network)
        {
            return network.Substring(0, network.LastIndexOf('.') + 1);
        }
    }

    /// <summary>
    /// The next automatic step of a probe run on a direct link, decided on each tick from the
    /// capture so far. Times are the run's elapsed seconds. The flags record what the window
    /// has already asked or done, so each offer is made once per run.
    /// </summary>
    public class DirectLinkPlan
    {
        /// <summary>Seconds of link before default probing is offered.</summary>
        const double DefaultsWait = 20;
        /// <summary>Seconds of listening with the cable already in before the replug prompt.</summary>
        const double ReplugWait = 10;

        public bool DefaultsApproved;
        public bool DefaultsOffered;
        public bool DefaultsStarted;
        public bool DhcpDeclined;
        public bool DhcpOffered;
        public bool DhcpStarted;
        public bool ReplugDue;

        double? linkSince;
        double defaultsAt;
        readonly HashSet<string> identified = new HashSet<string>();

        public DirectAction Next(Report report, LinkAssessment link, double now, bool linkUp, bool dhcpRunning, bool probing)
        {
            if (!linkUp)
            {
                // Unplugging is the replug itself, and the next link-up starts the wait again.
                linkSince = null;
                ReplugDue = false;
                return DirectAction.None;
            }
            if (linkSince == null) { linkSince = now; defaultsAt = now + DefaultsWait; }
            if (!link.AllowsProbing)
            {
                // Behind a switch or router replugging cannot make the device speak.
                ReplugDue = false;
                return DirectAction.None;
            }
            string client = DirectLink.DhcpClientToServe(report);
            if (HasIpv4(report) || client.Length > 0) ReplugDue = false;
            if (client.Length > 0)
            {
                // A DHCP client gets an address from a server, never from default probing.
                if (DhcpOffered || dhcpRunning || !link.AllowsDhcpServer) return DirectAction.None;
                return probing ? DirectAction.CancelProbe : DirectAction.OfferDhcp;
            }
            if (ReplugDue)
            {
                if (now < linkSince.Value + ReplugWait) return DirectAction.None;
                ReplugDue = false;
                // The engineer gets the full wait again to replug before defaults are offered.
                defaultsAt = now + DefaultsWait;
                return DirectAction.AskReplug;
            }
            if (HasIpv4(report) || dhcpRunning || probing || DefaultsStarted) return DirectAction.None;
            if (DefaultsApproved) return DirectAction.ProbeDefaults;
            if (DefaultsOffered || now < defaultsAt) return DirectAction.None;
            return DirectAction.OfferDefaults;
        }

        static bool HasIpv4(Report report) { return DirectLink.HasIpv4Clue(report); }

        /// <summary>
        /// Device addresses not yet handed out for identification: each confirmed IPv4 once, and
        /// a link-local IPv6 while its MAC has no IPv4. An address only acknowledged by the
        /// laptop's own server waits until the device uses it.
        /// </summary>
        public List<Finding> ToIdentify(Report report)
        {
            var list = new List<Finding>();
            if (report == null) return list;
            List<Finding> sure = report.Sorted().Where(f => DirectLink.IsConfirmed(f) && f.Confidence != "ACK已发送/待验证" && !report.LocalMacs.Contains(f.Mac)).ToList();
            foreach (Finding f in sure)
            {
                bool wanted = DirectLink.IsIpv4(f.Ip) || (DirectLink.IsLinkLocalIpv6(f.Ip) && !sure.Any(x => x.Mac == f.Mac && DirectLink.IsIpv4(x.Ip)));
                if (wanted && identified.Add(f.Mac + "|" + f.Ip)) list.Add(f);
            }
            return list;
        }
    }

    /// <summary>
    /// The time of one probe run. The run waits for the link without counting, then counts
    /// Duration seconds from the latest link-up (or restart); a held run (a question open, a
    /// default probe running) goes on past that. Without any link the run gives up after
    /// NoLinkLimit, and nothing outlasts HardLimit.
    /// </summary>
    public class RunClock
    {
        const double NoLinkLimit = 600;

        public int AfterLink;
        public int Duration;
        public double HardLimit;
        public bool WaitingForLink;
        double start;
        bool linkWasUp;

        public RunClock(int seconds) { Reset(seconds, true); }

        /// <summary>
        /// A fresh run from elapsed time 0. The duration is kept within the 10–600 s the window
        /// offers; with the link already up the count starts at once.
        /// </summary>
        public void Reset(int duration, bool waitForLink)
        {
            AfterLink = duration;
            Duration = Math.Max(10, Math.Min(600, duration));
            HardLimit = 1800;
            WaitingForLink = waitForLink;
            linkWasUp = !waitForLink;
            start = 0;
        }

        public void Tick(double now, bool linkUp)
        {
            // Each link-up, the first or a replug, starts the count again.
            if (linkUp && !linkWasUp) { start = now; WaitingForLink = false; }
            linkWasUp = linkUp;
        }

        /// <summary>A DHCP server started in the run gives it its full time again.</summary>
        public void Restart(double now)
        {
            start = now;
            WaitingForLink = false;
        }

        public double Counted(double now)
        {
            return WaitingForLink ? 0 : Math.Max(0, Math.Min(Duration, now - start));
        }

        public double Left(double now)
        {
            return Duration - Counted(now);
        }

        public bool Ended(double now, bool held)
        {
            if (now >= HardLimit) return true;
            if (WaitingForLink) return now >= NoLinkLimit;
            return !held && now >= start + Duration;
        }
    }
}
