using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static BmcKit.Tests.TestSupport;

namespace BmcKit.Tests
{
    // tests/data/demo.pcapng is the capture `--ui-selftest` loads (MainForm.LoadPreview); these
    // are the facts about it that UiSelfTest's list checks rest on (see tests/data/make_demo.py).
    public class DemoCaptureTests
    {
        [Fact]
        public void DemoCaptureHoldsTheLaptopAndOneDeviceWithIpv4AndLinkLocalIpv6()
        {
            // The same local MAC LoadPreview passes.
            var report = CaptureFile.Read(Data("demo.pcapng"), new HashSet<string> { "02:00:00:00:00:01" });
            var peers = report.Entries.Values.Where(f => !f.Local).ToList();
            var v4 = peers.Single(f => f.Ip == "172.23.8.66");
            var v6 = peers.Single(f => f.Ip == "fe80::1234");
            Assert.Equal(0, report.Invalid);
            Assert.Contains(report.Entries.Values, f => f.Local && f.Mac == "02:00:00:00:00:01");
            Assert.True(peers.All(f => f.Mac == "02:00:00:00:00:02" && f.Vlan == "未见标签" && f.Identity.Count == 0 && f.Role == "地址线索"));
            Assert.Equal(2, peers.Count);
            Assert.Equal("源地址已观测", v4.Confidence);
            Assert.Equal("IPv6 源地址（链路本地；访问需网卡作用域）", v6.EvidenceText);
            // The IPv6 row stays out of the list because the same device has a confirmed IPv4.
            Assert.True(DirectLink.Ipv6Hidden(v6, peers) && !DirectLink.Ipv6Hidden(v4, peers));
        }
    }
}
