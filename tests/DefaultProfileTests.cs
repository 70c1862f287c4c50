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
            // The sentence a default-address probe writes for an answer (MainForm.DefaultScan.cs).
            List<DefaultProfile> models = DefaultProfiles.All.Where(p => p.Model.Contains("控制框")).Take(2).ToList();
            Txt shown = L.D("默认候选地址 ARP 响应；候选系列：" + string.Join(" / ", models.Select(p => p.Model)) + "；品牌/设备身份待核实");
            Assert.Equal("ARP reply from a default candidate address; candidate series: " + string.Join(" / ", models.Select(p => p.English[0]))
                + "; brand / device identity to be verified", shown.En);
        }
    }
}
