using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace BmcKit.Tests
{
    public class DefaultProfileCatalogueTests
    {
        // A catalogue row as the table holds it: kind, model, addresses, mask, user, password,
        // evidence, sources, note and the five English texts.
        static DefaultProfile Row(string model, string addresses, string mask, string sources)
        {
            return new DefaultProfile(new[] { "存储", model, addresses, mask, "admin", "admin", "官方资料", sources, "",
                model, addresses, "admin", "admin", "" });
        }

        [Fact]
        public void CatalogueTargetsJoinEntriesThatShareAnAddressAndMask()
        {
            List<ProbeTarget> targets = DefaultProfiles.Targets(DefaultProfiles.All);
            ProbeTarget narrow = targets.Single(t => t.Ip == "192.168.128.101" && t.Mask == "255.255.255.0");
            Assert.Equal(new[] { "Dell", "Huawei", "IBM" }, narrow.Profiles.Select(DefaultProfiles.Brand).OrderBy(b => b));
            Assert.Equal("Huawei OceanStor V7 / Dorado V6 · 控制框",
                targets.Single(t => t.Ip == "192.168.128.101" && t.Mask == "255.255.0.0").Profiles.Single().Model);
            // DHCP-only entries and the reference rows give no target, whatever their text says.
            Assert.DoesNotContain(targets, t => t.Profiles.Any(p => DefaultProfiles.Rank(p) == 3));
        }

        [Fact]
        public void TargetsSkipInternalPublicAndUnmaskedAddressesAndRepeatedRows()
        {
            DefaultProfile a = Row("X A", "192.168.5.1 / 127.127.127.10 / 1.1.1.1 / 172.32.0.1", "255.255.255.0", "https://x.example/");
            DefaultProfile unmasked = Row("X B", "192.168.5.2", "", "https://x.example/");
            DefaultProfile wide = Row("X C", "192.168.5.1", "255.255.0.0", "https://x.example/");
            // The grid may hand the same row twice; it must not be attributed twice.
            List<ProbeTarget> targets = DefaultProfiles.Targets(new[] { a, unmasked, a, wide });
            Assert.Equal(new[] { "192.168.5.1/255.255.255.0", "192.168.5.1/255.255.0.0" }, targets.Select(t => t.Ip + "/" + t.Mask));
            Assert.Same(a, targets[0].Profiles.Single());
            Assert.Empty(unmasked.Addresses);
        }

        [Fact]
        public void SourceAddressReusesAnAddressInTheSubnetOrPicksOneClearOfPeers()
        {
            ProbeTarget target = new ProbeTarget { Ip = "10.0.0.2", Mask = "255.255.255.0" };
            string[] peers = { "10.0.0.2", "10.0.0.3", "10.0.0.200", "10.0.0.201" };
            // The device's own address and an address in another subnet are not reused.
            SavedAddress[] present = {
                new SavedAddress { Ip = "10.0.0.2", Mask = "255.255.255.0" },
                new SavedAddress { Ip = "10.0.1.9", Mask = "255.255.255.0" } };
            string picked = DefaultProfiles.SourceAddress(target, present, peers);
            Assert.DoesNotContain(picked, peers);
            Assert.NotEqual("10.0.1.9", picked);
            Assert.True(IPv4Tools.Same(picked, target.Ip, target.Mask));
            Assert.Equal("10.0.0.77", DefaultProfiles.SourceAddress(target,
                present.Concat(new[] { new SavedAddress { Ip = "10.0.0.77", Mask = "255.255.0.0" } }), peers));
        }

        [Fact]
        public void OfficialSourcesAreOnlyTheMakersOwnHttpsPages()
        {
            DefaultProfile mixed = Row("Dell X", "", "", "https://www.dell.com/a|http://www.dell.com/b|https://notdell.com/c"
                + "|https://dell.com.mirror.example/d|https://manualslib.com/dell|https://dell.com/e");
            Assert.Equal(new[] { "https://www.dell.com/a", "https://dell.com/e" }, DefaultProfiles.OfficialSources(mixed));
            Assert.Empty(DefaultProfiles.OfficialSources(Row("Unknownmaker X", "", "", "https://unknownmaker.com/")));
            // Every entry whose evidence says official has a page to open; mirrors and third-party
            // pages stay in Source only.
            Assert.All(DefaultProfiles.All.Where(p => p.Evidence.StartsWith("官方")),
                p => Assert.NotEmpty(DefaultProfiles.OfficialSources(p)));
            DefaultProfile hitachi = DefaultProfiles.All.First(p => p.Model.StartsWith("Hitachi HUS"));
            Assert.Empty(DefaultProfiles.OfficialSources(hitachi));
        }

        [Fact]
        public void FindingsNamingCatalogueModelsShowTheEnglishModelNames()
        {
            // The sentence a default-address probe writes for an answer (MainForm.15.cs).
            List<DefaultProfile> models = DefaultProfiles.All.Where(p => p.Model.Contains("控制框")).Take(2).ToList();
            Txt shown = L.D("默认候选地址 ARP 响应；候选系列：" + string.Join(" / ", models.Select(p => p.Model)) + "；品牌/设备身份待核实");
            Assert.Equal("ARP reply from a default candidate address; candidate series: " + string.Join(" / ", models.Select(p => p.English[0]))
                + "; brand / device identity to be verified", shown.En);
        }
    }
}
