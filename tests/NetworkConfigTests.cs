/*
 * These tests check NetworkManager against the live loopback adapter, and IPv4Tools against
 * address rules that need no adapter. The backup directory is a per-instance unique temp path that
 * Dispose removes only if something created it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Xunit;

namespace BmcKit.Tests
{
    public class NetworkConfigTests : IDisposable
    {
        readonly string directory = Path.Combine(Path.GetTempPath(), "bmckit-netcfg-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(directory)) Directory.Delete(directory, true); }

        [Fact]
        public void LiveReadsSeeTheLoopbackAdapter()
        {
            // First throws InvalidOperationException if the machine has no loopback interface.
            NetworkInterface lo = NetworkInterface.GetAllNetworkInterfaces().First(x => x.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            var loopback = new AdapterInfo { Id = lo.Id, Name = lo.Name, Ipv4Index = lo.GetIPProperties().GetIPv4Properties().Index };
            // The last assert shows that a snapshot alone creates no backup directory.
            using (var m = new NetworkManager { BackupDirectory = directory })
                Assert.Contains(m.Snapshot(loopback).Addresses, x => x.Ip == "127.0.0.1" && x.Mask == "255.0.0.0");
            // The loopback address on its own adapter is not reported as a duplicate, while an
            // adapter with a negative index is refused.
            NetworkManager.CheckDuplicateLocalAddress(loopback, "127.0.0.1");
            Assert.Throws<ArgumentException>(() => NetworkManager.CheckDuplicateLocalAddress(new AdapterInfo { Ipv4Index = -5 }, "127.0.0.1"));
            // Loopback addresses never appear among the other networks.
            Assert.DoesNotContain(NetworkManager.OtherNetworks(loopback), x => x.Value.Ip.StartsWith("127."));
            Assert.False(Directory.Exists(directory));
        }

        [Fact]
        public void AddressRulesRefuseWhatCannotHoldTwoHosts()
        {
            // A /31 leaves no two host addresses, and /0 is refused as well.
            Assert.Throws<ArgumentException>(() => IPv4Tools.ParseSubnet("192.168.70.0/31"));
            Assert.Throws<ArgumentException>(() => IPv4Tools.ParseSubnet("192.168.70.0/0"));
            // An octet with a leading zero is refused.
            Assert.Throws<ArgumentException>(() => IPv4Tools.Number("010.1.1.1"));
            Assert.Throws<ArgumentException>(() => IPv4Tools.ValidatePair("10.0.0.0", "10.0.0.1", "255.255.255.254"));
            // Loopback addresses are refused even in a /24 with room for hosts.
            Assert.Throws<ArgumentException>(() => IPv4Tools.ValidatePair("127.0.0.2", "127.0.0.3", "255.255.255.0"));
            // With .200 taken, the suggestion is .201. The IPv6 entry in the taken list does not
            // make it fail.
            Assert.Equal("192.168.70.201", IPv4Tools.SuggestLocal("192.168.70.5", "255.255.255.0", new[] { "fe80::1", "192.168.70.200" }));
            // With .1 as the given address and .2 taken, the next free address is .3.
            Assert.Equal("10.1.1.3", IPv4Tools.Suggest("10.1.1.1", "255.255.255.0", new[] { "10.1.1.2" }));
        }
    }
}
