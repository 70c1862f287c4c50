/*
 * Turns a fixed table of factory defaults for management ports into DefaultProfile objects once,
 * when the class is first used, and registers each model name as a term along the way. Rank grades
 * how complete an entry's defaults are, and ListOrder sorts the catalogue by brand and by that
 * grade. OfficialSources keeps only the source links hosted on the maker's own site. Targets folds
 * the entries' probeable addresses into one ProbeTarget per address and mask, and SourceAddress
 * then picks the laptop address from which a given target is probed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace BmcKit
{
    // One catalogue entry: the factory defaults a maker documents for one series of management
    // ports. User and Password hold the literal default first; a text that starts with "（" is only
    // a remark (none, set at first login, printed on a label), so no fixed credential is known.
    public class DefaultProfile
    {
        /// <summary>
        /// AddressText keeps the raw address column, so a remark such as DHCP survives for display
        /// and search even though it yields nothing in Addresses.
        /// </summary>
        public string Kind, Model, Mask, User, Password, Evidence, Source, Note, AddressText, SearchText;
        /// <summary>
        /// Holds only texts that parse as IP addresses, and is left empty when none parse or the
        /// mask is empty, so Rank and Targets can read an empty array as no fixed address.
        /// </summary>
        public string[] Addresses;
        /// <summary>
        /// Model, address, user, password and note as the page shows them in English.
        /// </summary>
        public string[] English;

        // A row: kind, model, addresses (" / " between them, or a text when there is no fixed one),
        // mask, user, password, evidence, sources ("|" between them), note, then the five English
        // texts.
        internal DefaultProfile(string[] row)
        {
            Kind = row[0]; Model = row[1]; Mask = row[3]; User = row[4]; Password = row[5];
            // A row must have fourteen cells: English takes cells 9 to 13, and the model term
            // below reads English[0].
            Evidence = row[6]; Source = row[7]; Note = row[8]; English = row.Skip(9).Take(5).ToArray();
            AddressText = row[2];
            Addresses = row[2].Split(new[] { " / " }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => IPAddress.TryParse(x, out _)).ToArray();
            // An address without a mask cannot be placed in a subnet, so the entry counts as
            // having no fixed address: it gets rank 3 and gives no probe target.
            if (Addresses.Length == 0 || Mask.Length == 0) Addresses = new string[0];
            // Texts from both languages are joined so that one substring search matches either
            // language; Evidence and Source are left out of the search text.
            SearchText = string.Join(" ", new[] { Kind, Model, AddressText, User, Password, Note }.Concat(English));
            // The model names reach findings ("候选系列：…"), which are translated through the terms.
            LangData.AddTerm(Model, English[0]);
        }

        public Txt ModelText { get { return L.T(Model, English[0]); } }
        public Txt NoteText { get { return L.T(Note, English[4]); } }
    }

    // One address and mask to probe, with every catalogue entry that names it. A /24 sweep target
    // has no entries.
    public class ProbeTarget
    {
        public string Ip, Mask;
        public List<DefaultProfile> Profiles = new List<DefaultProfile>();
    }

    public static class DefaultProfiles
    {
        /// <summary>
        /// Gives the kind order used within a brand in ListOrder. A kind missing from this list
        /// gets index -1 and sorts ahead of all three.
        /// </summary>
        static readonly string[] Kinds = { "服务器", "存储", "存储网络" };
        /// <summary>
        /// The mainstream brands, listed before the rest; among brands of equal completeness they
        /// keep this order.
        /// </summary>
        public static string[] CommonBrands { get; } = { "Huawei", "xFusion", "H3C", "Dell", "Lenovo", "HPE", "Inspur", "Supermicro" };
        // The makers' own documentation sites. A source on any other host is a mirror or a
        // third-party page and is never offered as vendor documentation.
        static readonly Dictionary<string, string> Sites = new Dictionary<string, string> {
            { "Huawei", "huawei.com" }, { "xFusion", "xfusion.com" }, { "H3C", "h3c.com" }, { "Dell", "dell.com" },
            { "Lenovo", "lenovo.com" }, { "HPE", "hpe.com" }, { "Inspur", "inspur.com" }, { "Supermicro", "supermicro.com" },
            { "IBM", "ibm.com" }, { "Hitachi", "hitachivantara.com" }, { "同有", "toyou.com.cn" }, { "Brocade", "broadcom.com" },
            { "Cisco", "cisco.com" } };

        /// <summary>
        /// Row order matters in three places: ListOrder breaks its last ties by it, brands outside
        /// the common list are ordered by where they first appear, and Targets lists targets in the
        /// order their addresses first occur.
        /// </summary>
        static readonly string[][] Table = {
            new[] { "服务器", "Huawei V3 机架服务器 · iBMC", "192.168.2.100", "255.255.255.0", "root", "Huawei12#$", "官方资料",
                "https://support.huawei.com/enterprise/en/doc/EDOC1000177670/6813b478/logging-in-to-the-ibmc-webui",
                "双系统机型的第二个 iBMC 为 192.168.2.101。",
                "Huawei V3 rack servers · iBMC", "192.168.2.100", "root", "Huawei12#$", "On dual-system models the second iBMC is 192.168.2.101." },
            new[] { "服务器", "Huawei TaiShan 100 · iBMC", "192.168.2.100", "255.255.255.0", "root", "Huawei12#$", "官方资料",
                "https://support.huawei.com/enterprise/en/doc/EDOC1000177670/6813b478/logging-in-to-the-ibmc-webui",
                "与 V3 机架服务器同一代 iBMC 默认值。",
                "Huawei TaiShan 100 · iBMC", "192.168.2.100", "root", "Huawei12#$", "Same iBMC defaults as the V3 rack servers." },
            new[] { "服务器", "Huawei FusionServer V5 / V6 · iBMC", "192.168.2.100", "255.255.255.0", "Administrator", "Admin@9000", "官方资料",
                "https://support.huawei.com/enterprise/en/doc/EDOC1000177670/6813b478/logging-in-to-the-ibmc-webui|https://support-it.huawei.com/ibmc_demo/v296/bmc/online_help/2288_en_v5/pme_help/bmc_help_0043.html",
                "较新的 iBMC 固件改为铭牌上的初始密码；首次登录后须修改。",
                "Huawei FusionServer V5 / V6 · iBMC", "192.168.2.100", "Administrator", "Admin@9000", "Newer iBMC firmware uses the initial password on the nameplate; change it after the first login." },
            new[] { "服务器", "Huawei TaiShan 200 · iBMC", "192.168.2.100", "255.255.255.0", "Administrator", "Admin@9000", "官方资料",
                "https://support-it.huawei.com/ibmc_demo/v296/bmc/online_help/2288_en_v5/pme_help/bmc_help_0043.html",
                "与 FusionServer V5 同一代 iBMC 默认值。",
                "Huawei TaiShan 200 · iBMC", "192.168.2.100", "Administrator", "Admin@9000", "Same iBMC defaults as FusionServer V5." },
            new[] { "存储", "Huawei OceanStor V3 / V5 · 2U 控制框", "192.168.128.101 / 192.168.128.102", "255.255.255.0", "admin", "Admin@storage", "官方＋第三方",
                "https://support.huawei.com/enterprise/en/doc/EDOC1000181478/9999f804/logging-in-to-devicemanager-through-a-management-network-port|https://micronode.ru/_export/xhtml/wiki/service_passwords/huawei",
                "控制器 A、B 的管理网口；3U / 6U 控制框的掩码为 255.255.0.0。DeviceManager 端口 8088。",
                "Huawei OceanStor V3 / V5 · 2U controller enclosure", "192.168.128.101 / 192.168.128.102", "admin", "Admin@storage", "Management ports of controllers A and B; 3U / 6U enclosures use mask 255.255.0.0. DeviceManager listens on port 8088." },
            new[] { "存储", "Huawei OceanStor V7 / Dorado V6 · 控制框", "192.168.128.101 / 192.168.128.102", "255.255.0.0", "admin", "（首次登录时设置）", "官方资料",
                "https://support.huawei.com/enterprise/zh/doc/EDOC1100138463/e0eefbd8",
                "内部心跳地址 127.127.127.10/11 与维护网口 172.31.128.101/102 不是管理地址，不加入探测。",
                "Huawei OceanStor V7 / Dorado V6 · controller enclosure", "192.168.128.101 / 192.168.128.102", "admin", "(set at first login)", "The internal heartbeat addresses 127.127.127.10/11 and the maintenance ports 172.31.128.101/102 are not management addresses and are not probed." },
            new[] { "服务器", "xFusion FusionServer V6 / V7 · iBMC", "192.168.2.100", "255.255.255.0", "Administrator", "Admin@9000", "官方资料",
                "https://support.xfusion.com/",
                "较新的固件改为铭牌上的初始密码；首次登录后须修改。",
                "xFusion FusionServer V6 / V7 · iBMC", "192.168.2.100", "Administrator", "Admin@9000", "Newer firmware uses the initial password on the nameplate; change it after the first login." },
            new[] { "服务器", "H3C UniServer G3 / G5 / G6 / G7 · HDM", "192.168.1.2", "255.255.255.0", "admin", "Password@_", "官方资料",
                "https://www.h3c.com/en/Support/Resource_Center/EN/Home/Severs/00-Public/Trending/Technology_White_Papers/H3C_HDM_Technology_WP/",
                "专用管理口的出厂地址；共享网口需在 BIOS 中启用。",
                "H3C UniServer G3 / G5 / G6 / G7 · HDM", "192.168.1.2", "admin", "Password@_", "Factory address of the dedicated management port; a shared port must be enabled in the BIOS." },
            new[] { "服务器", "Dell PowerEdge · iDRAC7 / iDRAC8 / iDRAC9", "192.168.0.120", "255.255.255.0", "root", "calvin（或信息标签上的随机密码）", "官方资料",
                "https://www.dell.com/idracmanuals",
                "iDRAC9 较新版本出厂启用 DHCP，无 DHCP 时才用静态地址；2019 年后出厂的机器多用信息标签上的随机密码。",
                "Dell PowerEdge · iDRAC7 / iDRAC8 / iDRAC9", "192.168.0.120", "root", "calvin (or the random password on the information tag)", "Recent iDRAC9 versions ship with DHCP on and use the static address only without DHCP; machines shipped since 2019 mostly use the random password on the information tag." },
            new[] { "存储", "Dell PowerVault MD32xx / MD36xx", "192.168.128.101 / 192.168.128.102", "255.255.255.0", "（无）", "（无）", "官方资料",
                "https://www.dell.com/powervaultmanuals",
                "用 MD Storage Manager 管理，出厂不设密码。",
                "Dell PowerVault MD32xx / MD36xx", "192.168.128.101 / 192.168.128.102", "(none)", "(none)", "Managed with MD Storage Manager; no password is set at the factory." },
            new[] { "存储", "Dell PowerVault ME4 / ME5", "10.0.0.2 / 10.0.0.3", "255.255.255.0", "（首次登录时创建）", "（首次登录时创建）", "官方资料",
                "https://www.dell.com/support/kbdoc/en-us/000129194|https://www.dell.com/powervaultmanuals",
                "控制器 A、B 的管理网口；首次登录的引导设置中创建管理用户。",
                "Dell PowerVault ME4 / ME5", "10.0.0.2 / 10.0.0.3", "(created at first login)", "(created at first login)", "Management ports of controllers A and B; the guided setup at the first login creates the management user." },
            new[] { "服务器", "Lenovo ThinkSystem · XCC / XCC2", "192.168.70.125", "255.255.255.0", "USERID", "PASSW0RD", "官方资料",
                "https://pubs.lenovo.com/xcc/|https://pubs.lenovo.com/xcc2/",
                "先尝试 DHCP，无 DHCP 时使用静态地址；密码中的 0 是数字零。",
                "Lenovo ThinkSystem · XCC / XCC2", "192.168.70.125", "USERID", "PASSW0RD", "Tries DHCP first and uses the static address without DHCP; the 0 in the password is a zero." },
            new[] { "服务器", "Lenovo ThinkSystem SR658H · BMC", "见随机资料", "", "（见随机资料）", "（见随机资料）", "官方资料",
                "https://pubs.lenovo.com/",
                "该机型不用 XCC，公开资料未给出确定的出厂地址和掩码。",
                "Lenovo ThinkSystem SR658H · BMC", "See the shipped documents", "(see the shipped documents)", "(see the shipped documents)", "This model has no XCC; public documents give no definite factory address or mask." },
            new[] { "服务器", "HPE ProLiant Gen10 / Gen11 / Gen12 · iLO 5、6、7", "DHCP", "", "Administrator", "（拉出式标签上的随机密码）", "官方资料",
                "https://www.hpe.com/support/ilo5|https://www.hpe.com/support/ilo6",
                "出厂只用 DHCP，没有静态默认地址；主机名和密码印在服务器前部的拉出式标签上。",
                "HPE ProLiant Gen10 / Gen11 / Gen12 · iLO 5, 6, 7", "DHCP", "Administrator", "(random password on the pull-out tag)", "DHCP only at the factory, with no static default; the host name and password are on the pull-out tag at the front." },
            new[] { "存储", "HPE MSA 2040 / 2050 / 1060 / 2060 / 2062", "10.0.0.2 / 10.0.0.3", "255.255.255.0", "（首次登录时创建）", "（首次登录时创建）", "官方＋第三方",
                "https://support.hpe.com/hpesc/public/home|https://techslaves.org/tag/sysadmin-2/",
                "控制器 A、B 的管理网口；MSA 2040 / 2050 出厂账号为 manage / !manage，1060 / 2060 / 2062 首次登录时创建用户。",
                "HPE MSA 2040 / 2050 / 1060 / 2060 / 2062", "10.0.0.2 / 10.0.0.3", "(created at first login)", "(created at first login)", "Management ports of controllers A and B; MSA 2040 / 2050 ship with manage / !manage, while 1060 / 2060 / 2062 create the user at the first login." },
            new[] { "服务器", "Inspur 浪潮 M5 / M6 · BMC", "DHCP", "", "admin", "admin", "官方＋厂商手册转载",
                "https://en.inspur.com/|https://manualshive.com/ru/manual/inspur/on5263m5/2069422?page=141",
                "出厂通过 DHCP 取得地址；首次登录后须修改密码。",
                "Inspur M5 / M6 · BMC", "DHCP", "admin", "admin", "Takes its address from DHCP at the factory; change the password after the first login." },
            new[] { "服务器", "Supermicro X11 / X12 / X13 · BMC", "DHCP", "", "ADMIN", "（机身标签上的唯一密码）", "官方资料",
                "https://www.supermicro.com/en/support/BMC_Unique_Password",
                "出厂通过 DHCP 取得地址；2020 年起出厂的唯一密码印在主板或机箱标签上，更早出厂的 X11 仍为 ADMIN / ADMIN。",
                "Supermicro X11 / X12 / X13 · BMC", "DHCP", "ADMIN", "(unique password on the chassis label)", "Takes its address from DHCP at the factory; boards shipped since 2020 have the unique password on the board or chassis label, earlier X11 boards keep ADMIN / ADMIN." },
            new[] { "服务器", "Supermicro X9 / X10 · IPMI", "DHCP", "", "ADMIN", "ADMIN", "第三方参考",
                "https://1gbits.com/blog/resetting-the-supermicro-ipmi-default-password/",
                "出厂通过 DHCP 取得地址；恢复出厂设置后账号也回到 ADMIN / ADMIN。",
                "Supermicro X9 / X10 · IPMI", "DHCP", "ADMIN", "ADMIN", "Takes its address from DHCP at the factory; a factory reset also restores ADMIN / ADMIN." },
            new[] { "存储", "IBM System Storage DS4700 / DS5020 / DS5100", "192.168.128.101 / 192.168.128.102 / 192.168.129.101 / 192.168.129.102", "255.255.255.0", "（无）", "（无）", "官方资料",
                "https://www.redbooks.ibm.com/abstracts/sg247676.html",
                "192.168.128.x 为控制器 A、B 的第一管理口，192.168.129.x 为第二管理口。",
                "IBM System Storage DS4700 / DS5020 / DS5100", "192.168.128.101 / 192.168.128.102 / 192.168.129.101 / 192.168.129.102", "(none)", "(none)", "192.168.128.x are the first management ports of controllers A and B, 192.168.129.x the second ones." },
            new[] { "存储", "Hitachi HUS 130 / 150", "192.168.0.16 / 192.168.0.17", "255.255.255.0", "（无）", "（无）", "厂商手册转载",
                "https://usermanuals.tech/d/hitachi-storage-navigator-modular-2-user-guide/part20",
                "控制器 0、1 的用户管理口（HUS 110 相同）；维护口 10.0.0.16/17 仅供维护人员使用。出厂未启用账号认证。",
                "Hitachi HUS 130 / 150", "192.168.0.16 / 192.168.0.17", "(none)", "(none)", "User management ports of controllers 0 and 1 (the same on HUS 110); the maintenance ports 10.0.0.16/17 are for service staff. Account authentication is off at the factory." },
            new[] { "存储", "Hitachi AMS 2100 / 2300 / 2500", "192.168.0.16 / 192.168.0.17", "255.255.255.0", "（无）", "（无）", "厂商手册转载",
                "https://usermanuals.tech/d/hitachi-storage-navigator-modular-2-user-guide/part20",
                "与 HUS 100 系列相同的用户管理口默认值，用 Storage Navigator Modular 2 管理。",
                "Hitachi AMS 2100 / 2300 / 2500", "192.168.0.16 / 192.168.0.17", "(none)", "(none)", "Same user management port defaults as the HUS 100 series, managed with Storage Navigator Modular 2." },
            new[] { "存储", "同有 NetStor 系列存储", "见随机资料", "", "（见随机资料）", "（见随机资料）", "官方资料",
                "https://www.toyou.com.cn/",
                "厂商公开资料未给出管理口出厂地址，以随机交付文档为准。",
                "Toyou NetStor storage", "See the shipped documents", "(see the shipped documents)", "(see the shipped documents)", "The maker publishes no factory management address; the delivery documents are authoritative." },
            new[] { "存储网络", "Brocade G610 / G620 / G630 · FC 交换机", "10.77.77.77", "255.255.255.0", "admin", "password", "官方资料",
                "https://techdocs.broadcom.com/",
                "Fabric OS 出厂管理地址；首次登录时要求修改密码。",
                "Brocade G610 / G620 / G630 · FC switch", "10.77.77.77", "admin", "password", "Fabric OS factory management address; the first login asks for a new password." },
            new[] { "存储网络", "Cisco MDS 9100 / 9300 · FC 交换机", "初始化向导中设置", "", "admin", "（初始化向导中设置）", "官方资料",
                "https://www.cisco.com/c/en/us/support/storage-networking/mds-9000-nx-os-san-os-software/products-installation-and-configuration-guides-list.html",
                "出厂没有管理地址，首次开机在控制台的初始化向导中设置地址和 admin 密码。",
                "Cisco MDS 9100 / 9300 · FC switch", "Set in the setup wizard", "admin", "(set in the setup wizard)", "No management address at the factory; the console setup wizard at first boot sets the address and the admin password." },
        };

        /// <summary>
        /// Built once during the class's static initialization. Each constructor call also adds a
        /// term, so the first use of DefaultProfiles registers every model name.
        /// </summary>
        public static List<DefaultProfile> All { get; } = Table.Select(row => new DefaultProfile(row)).ToList();

        /// <summary>
        /// The brand is the model text up to its first space, so a model "X Series · Y" yields "X".
        /// It must match a key of Sites or an entry of CommonBrands for the brand to count as
        /// common or to have official sources.
        /// </summary>
        public static string Brand(DefaultProfile p) { return p.Model.Split(' ')[0]; }

        // A credential is known when the text starts with it rather than with a remark.
        static bool Known(string credential) { return credential.Length > 0 && !credential.StartsWith("（", StringComparison.Ordinal); }
        /// <summary>
        /// A password text that opens with a full-width parenthesis is a remark, so that entry
        /// counts as having no password. An empty text counts the same way.
        /// </summary>
        public static bool HasPassword(DefaultProfile p) { return Known(p.Password); }

        /// <summary>
        /// 0: fixed address, user and password; 1: no fixed password; 2: no fixed user; 3: no fixed
        /// address.
        /// </summary>
        public static int Rank(DefaultProfile p)
        {
            // The checks run from address to user to password, so the most basic missing part
            // decides the rank. An entry whose address is DHCP ranks 3 even with a fixed user and
            // password, and one with a fixed address but a remark as its user ranks 2 whatever its
            // password says.
            return p.Addresses.Length == 0 ? 3 : !Known(p.User) ? 2 : !HasPassword(p) ? 1 : 0;
        }

        /// <summary>
        /// Brands stay together: the common ones first, then by their most complete entry; within
        /// a brand servers, storage, storage network, then by rank.
        /// </summary>
        public static List<DefaultProfile> ListOrder(IEnumerable<DefaultProfile> profiles)
        {
            // Materialized once because the input is enumerated three times below.
            List<DefaultProfile> list = profiles.ToList();
            // Maps each brand to its lowest rank. A brand with entries of rank 0 and rank 3 gets
            // 0, so one complete entry lifts the whole brand.
            Dictionary<string, int> best = list.GroupBy(Brand).ToDictionary(g => g.Key, g => g.Min(p => Rank(p)));
            // Lists brands in order of first appearance; the position gives brands outside the
            // common list a stable order.
            List<string> first = list.Select(Brand).Distinct().ToList();
            // Every key before Kind depends only on the brand, and first.IndexOf is unique per
            // brand, so one brand's entries never interleave with another's. Two common brands
            // with best ranks 0 and 1 sort by best rank, whatever their place in CommonBrands; two
            // with best rank 0 follow CommonBrands order. The uint cast turns -1 into the largest
            // value, giving all non-common brands the same key so first appearance decides. The
            // input index i is the final tie-break.
            return list.Select((p, i) => new { p, i, brand = Brand(p) })
                .OrderBy(x => CommonBrands.Contains(x.brand) ? 0 : 1).ThenBy(x => best[x.brand])
                .ThenBy(x => (uint)Array.IndexOf(CommonBrands, x.brand)).ThenBy(x => first.IndexOf(x.brand))
                .ThenBy(x => Array.IndexOf(Kinds, x.p.Kind)).ThenBy(x => Rank(x.p)).ThenBy(x => x.i)
                .Select(x => x.p).ToList();
        }

        /// <summary>
        /// Returns an empty list for a brand that has no entry in Sites. Otherwise it returns the
        /// Source links that pass the host check, in their input order.
        /// </summary>
        public static List<string> OfficialSources(DefaultProfile p)
        {
            string site;
            if (!Sites.TryGetValue(Brand(p), out site)) return new List<string>();
            // With site "s.com", the hosts "s.com" and "docs.s.com" pass, while "mirror-s.com"
            // fails because the suffix test includes the leading dot. Plain http links and
            // relative or malformed texts fail too.
            return p.Source.Split('|').Where(u => {
                Uri uri;
                return Uri.TryCreate(u, UriKind.Absolute, out uri) && uri.Scheme == Uri.UriSchemeHttps
                    && (uri.Host == site || uri.Host.EndsWith("." + site, StringComparison.Ordinal));
            }).ToList();
        }

        // Factory defaults on a management port are private addresses. Loopback, internal or public
        // addresses in a source are internal links or conflicting notes and are never probed.
        static bool Probeable(string ip)
        {
            IPAddress address;
            // IPv6 and unparseable texts are refused before the bytes are read, so b below always
            // has four entries.
            if (!IPAddress.TryParse(ip, out address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
            byte[] b = address.GetAddressBytes();
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168);
        }

        /// <summary>
        /// One target per address and mask, carrying every entry that names it. Entries without a
        /// fixed address or without a verified mask give none.
        /// </summary>
        public static List<ProbeTarget> Targets(IEnumerable<DefaultProfile> profiles)
        {
            // targets keeps first-seen order for the caller, while seen only looks up an existing
            // target by its key.
            List<ProbeTarget> targets = new List<ProbeTarget>();
            Dictionary<string, ProbeTarget> seen = new Dictionary<string, ProbeTarget>();
            foreach (DefaultProfile p in profiles)
            {
                // An entry without a mask is skipped even if its Addresses field holds something.
                if (p.Mask.Length == 0) continue;
                foreach (string ip in p.Addresses.Where(Probeable))
                {
                    ProbeTarget target;
                    if (!seen.TryGetValue(ip + "/" + p.Mask, out target))
                    {
                        target = new ProbeTarget { Ip = ip, Mask = p.Mask };
                        seen.Add(ip + "/" + p.Mask, target);
                        targets.Add(target);
                    }
                    // Contains keeps an entry that lists the same address twice from appearing
                    // twice on one target.
                    if (!target.Profiles.Contains(p)) target.Profiles.Add(p);
                }
            }
            return targets;
        }

        /// <summary>
        /// The laptop address to probe the target from: an address the adapter already holds in the
        /// target's subnet, otherwise a free one next to the device that avoids every excluded
        /// (peer or local) address.
        /// </summary>
        public static string SourceAddress(ProbeTarget target, IEnumerable<SavedAddress> present, IEnumerable<string> excluded)
        {
            // Walks the present addresses in order and returns the first one that IPv4Tools.Same
            // matches against the target under the target's mask. An address equal to the device's
            // own is passed over, since probing from it would duplicate the device's address.
            foreach (SavedAddress a in present)
                if (a.Ip != target.Ip && IPv4Tools.Same(a.Ip, target.Ip, target.Mask)) return a.Ip;
            // When no held address qualifies, the choice falls to SuggestLocal, which receives the
            // excluded peer and local addresses.
            return IPv4Tools.SuggestLocal(target.Ip, target.Mask, excluded);
        }
    }
}
