/*
 * Runs the program's built-in check suites and tests its direct-link rules without Windows. The
 * socket suites may stop only at the Windows-only interface socket option, and the ETW and native
 * address suites only at their Windows libraries. The remaining tests feed Report, DirectLinkPlan,
 * RunClock, AdapterClassifier, Backend.Quote and the Identify parsers fixed inputs, and check the
 * exact decisions and texts that come back. Peer builds a report around one local MAC so that
 * other MACs count as the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace BmcKit.Tests
{
    public class DirectLinkRuleTests
    {
        static IEnumerable<string> Lines(string log)
        {
            // Suite logs are CRLF-separated, and blank lines are dropped so that a trailing
            // newline does not fail the PASS check.
            return log.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        // The program's own suites: each throws "FAIL: …" on its first failed check. Only the
        // socket parts may stop, and only at the interface option that Discovery.Bind sets,
        // which Windows alone offers.
        [Fact]
        public void SuitesPassExceptTheWindowsOnlyInterfaceOption()
        {
            foreach (Func<string> suite in new Func<string>[] { AdapterTests.Run, DirectLinkTests.Pure, DiscoveryTests.Pure })
                Assert.All(Lines(suite()), line => Assert.StartsWith("PASS: ", line));
            foreach (Func<string> suite in new Func<string>[] { DirectLinkTests.Loopback, DiscoveryTests.Bound })
            {
                try { Assert.All(Lines(suite()), line => Assert.StartsWith("PASS: ", line)); }
                catch (SocketException ex)
                {
                    // A SocketException is accepted only when its stack shows SetSocketOption
                    // inside Discovery.Bind. A socket failure anywhere else still fails the test.
                    Assert.Contains("SetSocketOption", ex.StackTrace);
                    Assert.Contains("Discovery.Bind", ex.StackTrace);
                }
            }
        }

        // KitTests stops only at the live ETW session (advapi32), whose event callback still works;
        // the network suite (--network-selftest) only at its native address block (iphlpapi).
        [Fact]
        public void KitAndNetworkSuitesStopOnlyAtTheirWindowsOnlyCalls()
        {
            Exception kit = Assert.ThrowsAny<Exception>(() => KitTests.Run());
            Assert.Equal("FAIL: native event callback copies payload and supplies live snapshot", kit.Message);
            using (var live = new LiveCapture(17, new HashSet<string>()))
            {
                Assert.Contains("advapi32", live.Failure);
                // The live session cannot start, yet a payload handed straight to the callback
                // must still reach the snapshot as a single entry.
                KitTests.Deliver(live, KitTests.FramePayload());
                Assert.Equal("172.23.8.66", live.Snapshot().Entries.Values.Single().Ip);
            }
            string directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bmckit-network-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The suite must reach NativeAddresses.ReadPrefix before stopping; a failure
                // earlier in NetworkTests.Run would lack that frame.
                var network = Assert.Throws<DllNotFoundException>(() => NetworkTests.Run(directory));
                Assert.Contains("iphlpapi", network.Message);
                Assert.Contains("NativeAddresses.ReadPrefix", network.StackTrace);
                Assert.Contains("NetworkTests.Run", network.StackTrace);
            }
            finally { System.IO.Directory.Delete(directory, true); }
        }

        [Fact]
        public void AdaptersListEveryCableAdapterOnceAndClassified()
        {
            Func<List<string>> cabled = () => NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Select(n => n.Id).ToList();
            // Interfaces may come and go while the test runs; those present before and after must
            // be listed, and nothing else.
            List<string> before = cabled();
            List<AdapterInfo> adapters = Backend.Adapters();
            List<string> after = cabled(), ids = adapters.Select(a => a.Id).ToList();
            Assert.Equal(ids.Count, ids.Distinct().Count());
            Assert.Subset(new HashSet<string>(ids), new HashSet<string>(before.Intersect(after)));
            Assert.Subset(new HashSet<string>(before.Union(after)), new HashSet<string>(ids));
            // The state is one of the program's two Chinese state strings, for connected and not
            // connected.
            Assert.All(adapters, a => Assert.True(a.ClassificationReason.Length > 0 && a.Mac != null && (a.State == "已连接" || a.State == "未连接")));
        }

        [Fact]
        public void VirtualDescriptionOutranksTheHardwareFlagAndSaysWhy()
        {
            AdapterInfo hyperV = AdapterClassifier.Classify(new AdapterEvidence { HardwareInterface = true }, "Hyper-V Virtual Ethernet Adapter");
            AdapterInfo intel = AdapterClassifier.Classify(new AdapterEvidence { LegacyPhysical = true, PnpId = "PCI\\VEN_8086&DEV_15B8" }, "Intel(R) Ethernet Connection I219-V");
            Assert.False(hyperV.Physical);
            // A virtual description wins even when the hardware flag is set, and the reason given
            // is the virtual-driver phrase.
            Assert.Equal("虚拟网卡 / TAP / TUN 驱动", hyperV.ClassificationReason);
            Assert.True(intel.Physical);
            // Every reason is a known phrase, so the adapter tooltip shows it in English too.
            Assert.DoesNotMatch("[\u4e00-\u9fff]", L.D(hyperV.ClassificationReason).En + L.D(intel.ClassificationReason).En);
        }

        [Fact]
        public void QuoteSplitsBackIntoTheSameArgument()
        {
            // The expected strings follow Windows argument splitting. A trailing backslash is
            // doubled so it cannot escape the closing quote: C:\dir x\ becomes "C:\dir x\\". A
            // backslash before a quote becomes two plus an escaped quote: say \"hi" becomes "say
            // \\\"hi\"".
            Assert.Equal("\"{A-B}\"", Backend.Quote("{A-B}"));
            Assert.Equal("\"C:\\dir x\\\\\"", Backend.Quote("C:\\dir x\\"));
            Assert.Equal("\"say \\\\\\\"hi\\\"\"", Backend.Quote("say \\\"hi\""));
        }

        static Report Peer(params Action<Report>[] adds)
        {
            // 02:00:00:00:00:01 is the only local MAC, so every other MAC added is treated as the
            // peer.
            var r = new Report(new HashSet<string> { "02:00:00:00:00:01" });
            foreach (Action<Report> add in adds) add(r);
            return r;
        }

        [Fact]
        public void ApprovedDefaultsGiveWayToADhcpClientAndToAFoundAddress()
        {
            Report asking = Peer(r => r.Add("02:00:00:00:00:02", "待分配", "未见标签", "DHCP", "未取得 IPv4", "", "DHCP客户端"));
            var plan = new DirectLinkPlan { DefaultsApproved = true };
            // A DHCP client with no IPv4 gets an offer on the first call. Once DhcpOffered is set,
            // the plan does not offer again.
            Assert.Equal(DirectAction.OfferDhcp, plan.Next(asking, DirectLink.Assess(asking), 1, true, false, false));
            plan.DhcpOffered = true;
            Assert.Equal(DirectAction.None, plan.Next(asking, DirectLink.Assess(asking), 2, true, false, false));

            Report found = Peer(r => r.Add("02:00:00:00:00:02", "192.168.1.50", "未见标签", "ARP", "源地址已观测", "", null));
            // With an observed ARP source address, there is nothing for the approved defaults to
            // do.
            Assert.Equal(DirectAction.None, new DirectLinkPlan { DefaultsApproved = true }.Next(found, DirectLink.Assess(found), 1, true, false, false));

            // A lease another server acknowledged is not a client for the laptop's server.
            Report leased = Peer(r => r.Add("02:00:00:00:00:02", "192.168.1.60", "未见标签", "DHCP ACK", "DHCP ACK", "", "DHCP客户端"));
            Assert.Equal("", DirectLink.DhcpClientToServe(leased));
        }

        [Fact]
        public void ListedAndIdentifiedAddressesFollowTheConfirmedIpv4()
        {
            Finding ack = null, v6 = null, global = null;
            Report r = Peer(x => v6 = x.Add("02:00:00:00:00:02", "fe80::2", "未见标签", "IPv6", "源地址已观测", "", null),
                x => global = x.Add("02:00:00:00:00:02", "2001:db8::2", "未见标签", "IPv6", "源地址已观测", "", null),
                x => ack = x.Add("02:00:00:00:00:02", "192.168.70.100", "本机 DHCP", "本机 DHCP ACK 已发送", "ACK已发送/待验证", "255.255.255.0", "DHCP客户端"));
            List<Finding> peers = r.Entries.Values.ToList();
            // The laptop's own ACK makes the address the device's, so its IPv6 rows are not listed.
            Assert.True(DirectLink.Ipv6Hidden(v6, peers) && DirectLink.Ipv6Hidden(global, peers) && !DirectLink.Ipv6Hidden(ack, peers));

            // Identification waits until the device uses the acknowledged address.
            var plan = new DirectLinkPlan();
            // Before the device is seen using the acknowledged address, only the link-local
            // address is offered for identification. Once ARP shows it in use, only the IPv4
            // address is offered.
            Assert.Equal(new[] { "fe80::2" }, plan.ToIdentify(r).Select(f => f.Ip));
            r.Add("02:00:00:00:00:02", "192.168.70.100", "本机 DHCP", "ARP", "源地址已观测");
            Assert.Equal(new[] { "192.168.70.100" }, plan.ToIdentify(r).Select(f => f.Ip));

            // An address seen only in unicast does not hide the device's IPv6.
            Report loose = Peer(x => v6 = x.Add("02:00:00:00:00:02", "fe80::2", "未见标签", "IPv6", "源地址已观测", "", null),
                x => x.AddUnicastSource("02:00:00:00:00:02", "192.168.0.120", "未见标签", "IPv4"));
            Assert.False(DirectLink.Ipv6Hidden(v6, loose.Entries.Values.ToList()));
        }

        [Fact]
        public void RunClockKeepsTheWindowRangeCapsTheCountAndBindsToTheLastPlug()
        {
            // A requested 5 comes back as 10, and a reset to 900 gives 600, so durations are held
            // between 10 and 600. Counted and Left then stay within that cap: Counted(700) is 600
            // and Left(700) is 0.
            Assert.Equal(10, new RunClock(5).Duration);
            var clock = new RunClock(60);
            clock.Reset(900, false);
            // With the cable already in the count starts at once; it never passes the duration,
            // which the progress bar takes as its maximum.
            Assert.True(!clock.WaitingForLink && clock.Duration == 600 && clock.Counted(700) == 600 && clock.Left(700) == 0);

            var unplugged = new RunClock(60);
            // The plug at 25 starts the count and the unplug at 50 does not reset it. The run
            // therefore ends at 25 + 60 = 85, not at 84.
            unplugged.Tick(25, true);
            unplugged.Tick(50, false);
            // An unplug without a replug keeps the time counted from the last plug.
            Assert.True(!unplugged.WaitingForLink && !unplugged.Ended(84, false) && unplugged.Ended(85, false));
        }

        [Fact]
        public void PongWithoutIpmiAndUnknownMakersAreReportedPlainly()
        {
            byte[] pong = { 6, 0, 255, 6, 0, 0, 17, 190, 64, 7, 0, 16, 0, 0, 48, 57, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0, 0 };
            string text = Identify.ParsePong(pong, pong.Length, 7);
            Assert.Equal("有回应，未声明 IPMI（IANA 企业号 12345）", text);
            // A presence ping's own type (80h) is not a pong.
            byte[] echo = Identify.PresencePing(7);
            // The presence ping's own bytes parse as empty, so an echoed request is never mistaken
            // for a reply.
            Assert.Equal("", Identify.ParsePong(echo, echo.Length, 7));
            // The RMCP prefix joined to the parsed text must translate as a whole, including the
            // enterprise number.
            Assert.Equal("RMCP: responds, IPMI not declared (IANA enterprise 12345)", L.D("RMCP：" + text).En);
        }

        [Fact]
        public void RedfishTitleAndCertificateEdgeCases()
        {
            Assert.Equal("服务根可读取（Redfish 1.8.0）", Identify.ParseRedfish("{\"RedfishVersion\":\"1.8.0\",\"Oem\":{}}"));
            // A RedfishVersion that is a number rather than a string gives an empty result.
            Assert.Equal("", Identify.ParseRedfish("{\"RedfishVersion\":1}"));
            Assert.Equal("idrac-X", Identify.CertificateText("CN=idrac-X, C=US"));
            // A quoted O value with doubled quotes is unquoted and placed before the CN, joined by
            // " / ".
            Assert.Equal("Say \"Hi\", Inc. / h", Identify.CertificateText("CN=h, O=\"Say \"\"Hi\"\", Inc.\""));
            // The titlebar element is skipped, and a title tag with attributes is still read.
            Assert.Equal("T", Identify.ParseTitle("<titlebar>x</titlebar><title lang=\"en\">T</title>"));
        }

        [Fact]
        public void HttpParserHonoursLengthAndRefusesCutReplies()
        {
            var result = new Identify.HttpResult();
            // Content-Length 2 limits the body to "ok" and ignores the bytes after it. The
            // lower-case server header is still read, and Location stays null when it is absent.
            Identify.Parse(Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nserver: x\r\nContent-Length: 2\r\n\r\nokEXTRA"), result);
            Assert.True(result.Status == 200 && result.Body == "ok" && result.Server == "x" && result.Location == null);
            // Headers with no blank line ending them, and a chunked body whose size line is not
            // hex, both throw instead of giving a partial result.
            Assert.ThrowsAny<Exception>(() => Identify.Parse(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2"), new Identify.HttpResult()));
            Assert.ThrowsAny<Exception>(() => Identify.Parse(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\nzz\r\n"), new Identify.HttpResult()));
        }
    }
}
