/*
 * Builds a report of devices seen in packet captures, with one row per MAC, IP and VLAN, and lets
 * stronger evidence raise a row's confidence. Unicast sources whose IPs were never announced are
 * tracked per MAC. A MAC with more than two such IPs, or with any global address, becomes a
 * router, and its unicast-only rows fold into one "仅 MAC" forwarding row. Snapshots merge into a
 * running report by taking maximum counters and re-running router detection. Results can be
 * sorted, summarised or written as CSV.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Management;

namespace BmcKit
{
public class Finding
{
    public string Mac, Ip, Mask="", Vlan, Role="地址线索", Confidence;
    /// <summary>
    /// Sets collapse repeated evidence and identity hints, and the text properties sort them so the
    /// output is stable.
    /// </summary>
    public readonly HashSet<string> Evidence=new HashSet<string>(); public readonly HashSet<string> Identity=new HashSet<string>();
    public int Count; public bool Local;
    public string EvidenceText{get{return string.Join("；",Evidence.OrderBy(x=>x));}}
    public string IdentityText{get{return string.Join("；",Identity.OrderBy(x=>x));}}
}
public class Report
{
    /// <summary>
    /// Reads a finished capture. With saveCsv the rows are also written to a CSV of the same name
    /// beside it, so a record keeps its capture and its results together.
    /// </summary>
    public static Report FromCapture(string path,HashSet<string> locals,bool saveCsv)
    {
        var r=CaptureFile.Read(path,locals);
        // Path.ChangeExtension swaps only the extension, so "x.pcap" gets its rows in "x.csv" in
        // the same folder.
        if(saveCsv) WriteCsv(Path.ChangeExtension(path,".csv"),r.Sorted());
        return r;
    }
    public const string SwitchRole="疑似交换机", RouterRole="疑似路由器", UnicastOnly="单播源地址/待验证",
      Forwarding="转发其他网段的 IP 报文；对端是路由器或网关";
    /// <summary>
    /// A MAC may show up to this many unannounced IPs of its own before it is treated as forwarding
    /// traffic.
    /// </summary>
    const int MaxOwnAddresses=2;
    public readonly Dictionary<string,Finding> Entries=new Dictionary<string,Finding>();
    public readonly List<string> Warnings=new List<string>();
    public int Packets, EthernetPackets, Skipped, Invalid;
    /// <summary>
    /// Maps each MAC to the IPs it has sent from without announcing them; Forwards reads this map.
    /// </summary>
    readonly Dictionary<string,HashSet<string>> unannounced=new Dictionary<string,HashSet<string>>();
    public readonly HashSet<string> Routers=new HashSet<string>();
    public readonly HashSet<string> LocalMacs;
    public Report(HashSet<string> locals){LocalMacs=locals;}
    public Finding Add(string mac,string ip,string vlan,string evidence,string confidence,string mask="",string role=null)
    {
        mac=Decoder.NormalizeMac(mac); if(mac.Length!=17) return null;
        // The lowest bit of the first octet marks a group address, so "01:00:5e:…" gives 1 and is
        // rejected.
        int first=Convert.ToByte(mac.Substring(0,2),16);
        if(mac=="00:00:00:00:00:00"||(first&1)!=0) return null; // only unicast device MACs are reportable
        // The same MAC with a different IP or VLAN gets its own row.
        string key=mac+"|"+ip+"|"+vlan; Finding f;
        if(!Entries.TryGetValue(key,out f))
        {
            f=new Finding {Mac=mac,Ip=ip,Vlan=vlan,Confidence=confidence,Local=LocalMacs.Contains(mac)};
            if(Routers.Contains(mac)) f.Role=RouterRole;
            Entries[key]=f;
        }
        f.Count++; f.Evidence.Add(evidence); UpdateEvidence(f,confidence,mask,role);
        // Once an IP is confirmed as this MAC's own source, it no longer counts toward making the
        // MAC a router.
        if(confidence=="源地址已观测"&&unannounced.TryGetValue(mac,out var stale)) stale.Remove(ip);
        return f;
    }
    // A unicast source whose IP was never announced by broadcast or multicast.
    public Finding AddUnicastSource(string mac,string ip,string vlan,string evidence)
    {
        mac=Decoder.NormalizeMac(mac);
        // && binds tighter than ||, so local MACs, or rows already confirmed for this exact key,
        // go straight to the confirmed state.
        if(LocalMacs.Contains(mac)||Entries.TryGetValue(mac+"|"+ip+"|"+vlan,out var own)&&own.Confidence=="源地址已观测")
            return Add(mac,ip,vlan,evidence,"源地址已观测","");
        // A known router adds no IP row; it only adds to its forwarding row.
        if(Routers.Contains(mac)) return Forwarded(mac,vlan,0);
        if(!unannounced.TryGetValue(mac,out var ips)) unannounced[mac]=ips=new HashSet<string>();
        ips.Add(ip);
        if(!Forwards(mac)) return Add(mac,ip,vlan,evidence,UnicastOnly,"");
        Routers.Add(mac);
        return Forwarded(mac,vlan,Fold(mac));
    }
    bool Forwards(string mac)
    {
        if(!unannounced.TryGetValue(mac,out var ips)) return false;
        // IPs confirmed as the MAC's own are excluded. For example, three unannounced private IPs
        // give 3 > 2 and mark a router, and a single public IP does too.
        var others=ips.Where(ip=>!Entries.Values.Any(f=>f.Mac==mac&&f.Ip==ip&&f.Confidence=="源地址已观测")).ToList();
        return others.Count>MaxOwnAddresses||others.Any(Global);
    }
    int Fold(string mac)
    {
        // Removes the MAC's unicast-only rows, relabels its plain 地址线索 rows as router rows, and
        // returns the removed observation count.
        var seen=Entries.Where(e=>e.Value.Mac==mac&&e.Value.Confidence==UnicastOnly).ToList();
        foreach(var e in seen) Entries.Remove(e.Key);
        foreach(var f in Entries.Values) if(f.Mac==mac&&f.Role=="地址线索") f.Role=RouterRole;
        return seen.Sum(e=>e.Value.Count);
    }
    Finding Forwarded(string mac,string vlan,int folded)
    {
        var f=Add(mac,"仅 MAC",vlan,Forwarding,"仅发现链路设备","",RouterRole);
        if(f!=null) f.Count+=folded;
        return f;
    }
    public static bool Global(string ip)
    {
        IPAddress a; if(!IPAddress.TryParse(ip,out a)) return false; var x=a.GetAddressBytes();
        // The private ranges are 10/8, 172.16/12, 192.168/16, 169.254/16 and 100.64/10. For
        // 172.20.x, 0x14 & 0xf0 = 0x10, so it is private. For IPv6, link-local and fc00::/7 count
        // as not global.
        return x.Length==4 ? !(x[0]==10||(x[0]==172&&(x[1]&0xf0)==0x10)||(x[0]==192&&x[1]==168)||(x[0]==169&&x[1]==254)||(x[0]==100&&(x[1]&0xc0)==64))
            : !a.IsIPv6LinkLocal && (x[0]&0xfe)!=0xfc;
    }
    public string IdentityFor(string mac){var set=new HashSet<string>(); foreach(var f in Entries.Values.Where(f=>f.Mac==mac)) set.UnionWith(f.Identity); return string.Join("；",set.OrderBy(x=>x));}
    static void UpdateEvidence(Finding f,string confidence,string mask,string role)
    {
        // Ranks are 源地址已观测 > DHCP ACK > ACK已发送/待验证. A weaker value never replaces a stronger one,
        // and other values leave the confidence as it is.
        if(confidence=="源地址已观测"||(confidence=="DHCP ACK"&&f.Confidence!="源地址已观测")) f.Confidence=confidence;
        else if(confidence=="ACK已发送/待验证"&&f.Confidence!="源地址已观测"&&f.Confidence!="DHCP ACK") f.Confidence=confidence;
        if(!string.IsNullOrEmpty(mask)) f.Mask=mask;
        // The generic 地址线索 role never overwrites a more specific role.
        if(!string.IsNullOrEmpty(role)&&(role!="地址线索"||f.Role=="地址线索")) f.Role=role;
    }
    public IEnumerable<Finding> Sorted()
    {
        // Non-local rows come first. Then confirmed or DHCP rows, then other IPs, and MAC-only or
        // 待分配 rows last.
        return Entries.Values.OrderBy(x=>x.Local).ThenBy(x=>x.Confidence=="源地址已观测"||x.Confidence=="DHCP ACK"?0:(x.Ip=="仅 MAC"||x.Ip=="待分配")?2:1).ThenBy(x=>x.Mac).ThenBy(x=>x.Ip);
    }
    public void MergeSnapshot(Report snapshot)
    {
        // Counters take the maximum, not the sum, so merging an overlapping snapshot does not
        // double them.
        Packets=Math.Max(Packets,snapshot.Packets); EthernetPackets=Math.Max(EthernetPackets,snapshot.EthernetPackets);
        Skipped=Math.Max(Skipped,snapshot.Skipped); Invalid=Math.Max(Invalid,snapshot.Invalid);
        foreach(var f in snapshot.Entries.Values)
        {
            string key=f.Mac+"|"+f.Ip+"|"+f.Vlan;
            if(!Entries.TryGetValue(key,out var dest))
            {
                dest=new Finding {Mac=f.Mac,Ip=f.Ip,Vlan=f.Vlan,Confidence=f.Confidence,Local=LocalMacs.Contains(f.Mac)};
                Entries[key]=dest;
            }
            UpdateEvidence(dest,f.Confidence,f.Mask,f.Role);
            dest.Evidence.UnionWith(f.Evidence); dest.Identity.UnionWith(f.Identity); dest.Count=Math.Max(dest.Count,f.Count);
        }
        foreach(string w in snapshot.Warnings) if(!Warnings.Contains(w)) Warnings.Add(w);
        foreach(var pair in snapshot.unannounced)
        {
            if(!unannounced.TryGetValue(pair.Key,out var dest)) unannounced[pair.Key]=dest=new HashSet<string>();
            dest.UnionWith(pair.Value);
        }
        Routers.UnionWith(snapshot.Routers);
        // Router detection runs again over the merged IP sets, because the union may cross the
        // threshold.
        foreach(var m in unannounced.Keys.ToList()) if(!Routers.Contains(m)&&Forwards(m)) Routers.Add(m);
        foreach(var mac in Routers)
        {
            // The VLAN is read before Fold removes the rows that carry it; the fallback is "未见标签".
            string v=Entries.Values.Where(f=>f.Mac==mac&&f.Confidence==UnicastOnly).Select(f=>f.Vlan).FirstOrDefault();
            int folded=Fold(mac);
            // Adds a forwarding row only if none exists. Folded counts 3 + 4 = 7: Add sets Count
            // to 1, then 6 is added, giving 7.
            if(!Entries.Values.Any(f=>f.Mac==mac&&f.Role==RouterRole&&f.Ip=="仅 MAC"))
                Forwarded(mac,v??"未见标签",Math.Max(0,folded-1));
        }
    }
    public string Summary()
    {
        var others=Entries.Values.Where(x=>!x.Local).Select(x=>x.Mac).Distinct().Count();
        return L.F("报文记录: {0}；以太网记录: {1}；非本机 MAC: {2}；跳过链路类型: {3}；截断/异常: {4}{5}","Packets: {0}; Ethernet: {1}; other MACs: {2}; skipped link types: {3}; truncated / invalid: {4}{5}",Packets,EthernetPackets,others,Skipped,Invalid,Warnings.Count==0?"":"\r\n"+string.Join("\r\n",Warnings.Distinct()));
    }
    /// <summary>
    /// Wraps the value in quotes and doubles inner quotes; null becomes "".
    /// </summary>
    public static string Csv(string s){return "\""+(s??"").Replace("\"","\"\"")+"\"";}
    public static void WriteCsv(string path,IEnumerable<Finding> rows)
    {
        var list=rows.ToList();
        // Identity hints are pooled across all rows of a MAC, so each of its rows shows the same
        // set.
        var identities=list.GroupBy(f=>f.Mac).ToDictionary(g=>g.Key,g=>string.Join("；",g.SelectMany(f=>f.Identity).Distinct().OrderBy(x=>x)));
        // The file is overwritten, and UTF8Encoding(true) writes a byte-order mark.
        using(var w=new StreamWriter(path,false,new UTF8Encoding(true))){
            w.WriteLine(L.T("地址或状态,MAC,设备角色,VLAN,依据,可信程度,掩码,DHCP或附注,观测次数,是否本机,MAC注册厂商,识别线索","Address or state,MAC,Role,VLAN,Basis,Confidence,Mask,DHCP or note,Count,This laptop,MAC vendor,Identity hints"));
            foreach(var f in list) w.WriteLine(string.Join(",",new[]{Csv(L.D(f.Ip)),Csv(f.Mac),Csv(L.D(f.Role)),Csv(L.D(f.Vlan)),Csv(L.D(f.EvidenceText)),Csv(L.D(f.Confidence)),Csv(f.Mask),Csv(L.D("同一报文可能被记录多次")),f.Count.ToString(),Csv(L.D(f.Local?"是":"否")),Csv(L.D(MacVendors.Lookup(f.Mac))),Csv(L.D(identities[f.Mac]))}));
        }
    }
}
}
