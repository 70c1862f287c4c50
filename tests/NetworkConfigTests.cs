using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using Xunit;

namespace BmcKit.Tests
{
    // A simulated adapter behind NetworkManager's override points: netsh commands and address
    // changes edit State the way Windows would, so a restore can be checked by its result.
    sealed class NetworkConfigNic
    {
        public NetworkBackup State = new NetworkBackup();
        public readonly List<string> Calls = new List<string>();
        public Func<string, bool> Fails = x => false;

        public NetworkManager Manager(string directory)
        {
            return new NetworkManager
            {
                BackupDirectory = directory,
                SnapshotOverride = a => Copy(State),
                WaitOverride = (a, ip) => { if (!State.Addresses.Any(x => x.Ip == ip)) throw new Exception("not usable"); },
                AddressOverride = (a, ip, mask, add) =>
                {
                    Calls.Add((add ? "add " : "delete ") + ip);
                    if (add) State.Addresses.Add(new SavedAddress { Ip = ip, Mask = mask });
                    else State.Addresses.RemoveAll(x => x.Ip == ip);
                },
                CommandOverride = (tool, args) =>
                {
                    Calls.Add(tool + " " + args);
                    if (Fails(args)) return new CommandResult { Code = 1, Output = "refused" };
                    if (tool == "netsh") Netsh(args);
                    return new CommandResult { Code = 0, Output = "" };
                }
            };
        }

        void Netsh(string args)
        {
            var v = args.Split(' ').Where(x => x.Contains("=")).ToDictionary(x => x.Split('=')[0], x => x.Split('=')[1]);
            if (args.StartsWith("interface ipv4 set address"))
            {
                State.Addresses.Clear(); State.Gateways.Clear();
                State.Dhcp = v["source"] == "dhcp";
                if (State.Dhcp) State.Addresses.Add(new SavedAddress { Ip = "10.1.1.50", Mask = "255.255.255.0", Dynamic = true });
                else State.Addresses.Add(new SavedAddress { Ip = v["address"], Mask = v["mask"] });
                if (v.ContainsKey("gwmetric")) State.Gateways.Add(new SavedGateway { Ip = v["gateway"], Metric = int.Parse(v["gwmetric"]) });
            }
            else if (args.StartsWith("interface ipv4 add address")) State.Addresses.Add(new SavedAddress { Ip = v["address"], Mask = v["mask"] });
            else if (args.StartsWith("interface ipv4 add route")) State.Gateways.Add(new SavedGateway { Ip = v["nexthop"], Metric = int.Parse(v["metric"]) });
            else throw new InvalidOperationException(args);
        }

        public static NetworkBackup Copy(NetworkBackup s)
        {
            return new NetworkBackup
            {
                Dhcp = s.Dhcp,
                Addresses = s.Addresses.Select(x => new SavedAddress { Ip = x.Ip, Mask = x.Mask, Dynamic = x.Dynamic }).ToList(),
                Gateways = s.Gateways.Select(x => new SavedGateway { Ip = x.Ip, Metric = x.Metric }).ToList()
            };
        }

        public string Shown()
        {
            return (State.Dhcp ? "dhcp " : "static ") + string.Join(",", State.Addresses.Select(x => x.Ip + "/" + x.Mask))
                + " gw " + string.Join(",", State.Gateways.Select(x => x.Ip + ":" + x.Metric));
        }
    }

    public class NetworkConfigTests : IDisposable
    {
        readonly string directory = Path.Combine(Path.GetTempPath(), "bmckit-netcfg-" + Guid.NewGuid().ToString("N"));
        readonly AdapterInfo adapter = new AdapterInfo { Id = "{00000000-0000-0000-0000-0000000000b7}", Name = "Lab [1]", Mac = "02:00:00:00:00:b7", Ipv4Index = 17 };
        readonly NetworkConfigNic nic = new NetworkConfigNic();

        public NetworkConfigTests()
        {
            nic.State.Addresses.Add(new SavedAddress { Ip = "10.1.1.5", Mask = "255.255.255.0" });
            nic.State.Addresses.Add(new SavedAddress { Ip = "10.2.2.5", Mask = "255.255.0.0" });
            nic.State.Gateways.Add(new SavedGateway { Ip = "10.1.1.1", Metric = 5 });
            nic.State.Gateways.Add(new SavedGateway { Ip = "10.2.0.1", Metric = 0 });
        }

        public void Dispose() { if (Directory.Exists(directory)) Directory.Delete(directory, true); }

        [Fact]
        public void ApplyThenRestoreGivesBackTheStaticConfiguration()
        {
            string original = nic.Shown();
            using (var m = nic.Manager(directory))
            {
                m.Apply(adapter, "192.168.70.1", "255.255.255.0");
                Assert.Equal("static 192.168.70.1/255.255.255.0 gw ", nic.Shown());
                Assert.True(File.Exists(Path.Combine(directory, "000000000000000000000000000000b7.xml")));
                Assert.Equal(new[] { adapter.Id }, m.Owned);
                m.Restore(adapter, true);
                Assert.Equal(original, nic.Shown());
                Assert.False(m.HasBackup(adapter));
                Assert.Empty(m.Owned);
            }
        }

        [Fact]
        public void RefusedCommandRollsTheAdapterBackAndDropsTheBackup()
        {
            nic.Fails = args => args.Contains("address=192.168.70.1");
            using (var m = nic.Manager(directory))
            {
                var error = Assert.Throws<InvalidOperationException>(() => m.Apply(adapter, "192.168.70.1", "255.255.255.0"));
                Assert.Contains("refused", error.Message);
                Assert.Contains(nic.Calls, x => x.Contains("address=10.1.1.5 mask=255.255.255.0 gateway=10.1.1.1 gwmetric=5"));
                Assert.False(m.HasBackup(adapter));
            }
        }

        [Fact]
        public void AliasRemovalKeepsTheBackupWhileAClearedAddressIsStillMissing()
        {
            using (var m = nic.Manager(directory))
            {
                m.AddSameSubnet(adapter, "192.168.70.200", "255.255.255.0");
                Assert.Equal(1, m.ClearSubnet(adapter, "10.1.1.9", "255.255.255.0", new[] { "10.1.1.5" }));
                Assert.True(m.RemoveAdded(adapter, "192.168.70.200"));
                Assert.True(m.HasBackup(adapter));
                Assert.DoesNotContain(nic.Calls, x => x.StartsWith("netsh"));
                m.Restore(adapter, true);
                Assert.Equal(new[] { "10.2.2.5", "10.1.1.5" }, nic.State.Addresses.Select(x => x.Ip));
                Assert.False(m.HasBackup(adapter));
            }
        }

        [Fact]
        public void ClearUsesTheRangeMaskAndRefusesUnreviewedAddresses()
        {
            using (var m = nic.Manager(directory))
            {
                Assert.Equal(0, m.ClearSubnet(adapter, "172.16.0.1", "255.255.255.0", new string[0]));
                Assert.Throws<InvalidOperationException>(() => m.ClearSubnet(adapter, "10.1.9.9", "255.0.0.0", new[] { "10.1.1.5" }));
                Assert.Empty(nic.Calls);
                Assert.False(m.HasBackup(adapter));
                Assert.Throws<ArgumentException>(() => m.ClearSubnet(adapter, "10.1.9.9", "255.0.255.0", new[] { "10.1.1.5" }));
                Assert.Equal(2, m.ClearSubnet(adapter, "10.1.9.9", "255.0.0.0", new[] { "10.1.1.5", "10.2.2.5" }));
                Assert.Empty(nic.State.Addresses);
                Assert.Equal(2, nic.State.Gateways.Count);
            }
        }

        [Fact]
        public void ExitRefusesToRestoreAnAliasRemovedElsewhere()
        {
            using (var m = nic.Manager(directory))
            {
                m.AddSameSubnet(adapter, "192.168.70.200", "255.255.255.0");
                nic.State.Addresses.RemoveAll(x => x.Ip == "192.168.70.200");
                int before = nic.Calls.Count;
                Assert.Throws<InvalidOperationException>(() => m.Restore(adapter, true));
                Assert.Equal(before, nic.Calls.Count);
                Assert.True(m.HasBackup(adapter));
                m.Restore(adapter, false);
                Assert.False(m.HasBackup(adapter));
                Assert.Throws<InvalidOperationException>(() => m.Restore(adapter, false));
            }
        }

        static string Script(string call)
        {
            return Encoding.Unicode.GetString(Convert.FromBase64String(call.Split(' ').Last()));
        }

        [Fact]
        public void FirewallRuleIsRemovedWithTheRestoreOrRecoveredOnceItsOwnerIsGone()
        {
            using (var m = nic.Manager(directory))
            {
                m.Apply(adapter, "192.168.70.1", "255.255.255.0");
                m.AddFirewall(adapter);
                string rule = m.ReadBackup(adapter.Id).FirewallRule;
                Assert.Matches("^BMCKit-[0-9a-f]{32}$", rule);
                // The owner's own live rule is not an orphan.
                nic.Calls.Clear();
                Assert.Empty(m.RecoverFirewallRules());
                Assert.Empty(nic.Calls);
                m.Restore(adapter, false);
                Assert.Contains("Remove-NetFirewallRule", Script(nic.Calls[0]));
                Assert.Contains("'" + rule + "'", Script(nic.Calls[0]));
                Assert.StartsWith("netsh", nic.Calls[1]);
                m.Apply(adapter, "192.168.70.1", "255.255.255.0");
                m.AddFirewall(adapter);
            }
            File.WriteAllText(Path.Combine(directory, "ffffffffffffffffffffffffffffffff.xml"), "not a backup");
            nic.Calls.Clear();
            using (var m = nic.Manager(directory))
            {
                List<string> notes = m.RecoverFirewallRules();
                Assert.Equal(2, notes.Count);
                Assert.Contains(notes, x => x.Contains("未完成") || x.Contains("did not finish"));
                Assert.Single(nic.Calls);
                Assert.True(m.HasBackup(adapter));
                m.RemoveFirewall(adapter.Id);
                Assert.Single(nic.Calls);
                m.Restore(adapter, true);
                Assert.Equal("static 10.1.1.5/255.255.255.0,10.2.2.5/255.255.0.0 gw 10.1.1.1:5,10.2.0.1:0", nic.Shown());
            }
        }

        [Fact]
        public void TheLockPassesToTheNextManagerOnDispose()
        {
            var one = nic.Manager(directory);
            one.Apply(adapter, "192.168.70.1", "255.255.255.0");
            using (var two = nic.Manager(directory))
            {
                Assert.Throws<InvalidOperationException>(() => two.Restore(adapter, false));
                one.Dispose();
                two.Restore(adapter, false);
                Assert.False(two.HasBackup(adapter));
            }
        }

        [Fact]
        public void ServiceConfigurationStartsWithoutLeaseState()
        {
            var engine = new DhcpEngine { ServerIp = "192.168.70.1", ClientIp = "192.168.70.100", Mask = "255.255.255.0", LeaseSeconds = 600 };
            engine.Validate();
            engine.Conflicts = mac => false;
            Assert.Equal((int)DhcpMessageType.OFFER, engine.Process(NetworkTests.Request(1, "02:00:00:00:00:02")).Type);
            DhcpEngine fresh = engine.ToConfiguration();
            Assert.Null(engine.Process(NetworkTests.Request(1, "02:00:00:00:00:03")));
            DhcpReply offer = fresh.Process(NetworkTests.Request(1, "02:00:00:00:00:03"));
            Assert.Equal((int)DhcpMessageType.OFFER, offer.Type);
            Assert.Equal(600, fresh.LeaseSeconds);
            Assert.Same(engine.Conflicts, fresh.Conflicts);
            Assert.Equal((int)DhcpMessageType.ACK, fresh.Process(NetworkTests.Request(3, "02:00:00:00:00:03", "192.168.70.100", "192.168.70.1")).Type);
        }

        [Fact]
        public void LiveReadsSeeTheLoopbackAdapter()
        {
            NetworkInterface lo = NetworkInterface.GetAllNetworkInterfaces().First(x => x.NetworkInterfaceType == NetworkInterfaceType.Loopback);
            var loopback = new AdapterInfo { Id = lo.Id, Name = lo.Name, Ipv4Index = lo.GetIPProperties().GetIPv4Properties().Index };
            using (var m = new NetworkManager { BackupDirectory = directory })
                Assert.Contains(m.Snapshot(loopback).Addresses, x => x.Ip == "127.0.0.1" && x.Mask == "255.0.0.0");
            NetworkManager.CheckDuplicateLocalAddress(loopback, "127.0.0.1");
            Assert.Throws<ArgumentException>(() => NetworkManager.CheckDuplicateLocalAddress(new AdapterInfo { Ipv4Index = -5 }, "127.0.0.1"));
            Assert.DoesNotContain(NetworkManager.OtherNetworks(loopback), x => x.Value.Ip.StartsWith("127."));
            Assert.False(Directory.Exists(directory));
        }

        [Fact]
        public void AddressRulesRefuseWhatCannotHoldTwoHosts()
        {
            Assert.Throws<ArgumentException>(() => IPv4Tools.ParseSubnet("192.168.70.0/31"));
            Assert.Throws<ArgumentException>(() => IPv4Tools.ParseSubnet("192.168.70.0/0"));
            Assert.Throws<ArgumentException>(() => IPv4Tools.Number("010.1.1.1"));
            Assert.Throws<ArgumentException>(() => IPv4Tools.ValidatePair("10.0.0.0", "10.0.0.1", "255.255.255.254"));
            Assert.Throws<ArgumentException>(() => IPv4Tools.ValidatePair("127.0.0.2", "127.0.0.3", "255.255.255.0"));
            Assert.Equal("192.168.70.201", IPv4Tools.SuggestLocal("192.168.70.5", "255.255.255.0", new[] { "fe80::1", "192.168.70.200" }));
            Assert.Equal("10.1.1.3", IPv4Tools.Suggest("10.1.1.1", "255.255.255.0", new[] { "10.1.1.2" }));
        }
    }
}
