/*
 * Reads a packet capture and decodes each Ethernet frame to note which MAC addresses, IP addresses
 * and VLAN tags appear on the link, and what kind of device each one seems to be. CaptureFile.Read
 * checks the first four bytes to choose between the PCAPNG reader and the classic PCAP reader.
 * Each record goes through Decode, which passes only Ethernet frames to Decoder.Frame. Frame
 * strips the VLAN tags and then dispatches on EtherType to ARP, IPv4 (with DHCP), IPv6, LLDP, or
 * 802.3 LLC (STP, CDP, PVST+). Every decoder writes counters and findings into the one shared
 * Report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Microsoft.Win32;


namespace BmcKit
{
public static class Decoder
{
 /// <summary>
 /// Drops every non-hex character and upper-cases the rest, then needs exactly 12 digits:
 /// "aa-bb-cc-dd-ee-ff" becomes "AA:BB:CC:DD:EE:FF", while null or any other length gives "".
 /// </summary>
 public static string NormalizeMac(string s){ s=Regex.Replace(s??"","[^0-9a-fA-F]","").ToUpperInvariant(); if(s.Length!=12)return ""; return string.Join(":",Enumerable.Range(0,6).Select(i=>s.Substring(i*2,2))); }
 /// <summary>
 /// Big-endian 16-bit read with no bounds check, so callers must check lengths first.
 /// </summary>
 static int U16(byte[] b,int p){return (b[p]<<8)|b[p+1];}
 static byte[] Slice(byte[] b,int p,int n){var a=new byte[n];Buffer.BlockCopy(b,p,a,0,n);return a;}
 static string Mac(byte[] b,int p){return string.Join(":",Slice(b,p,6).Select(x=>x.ToString("X2")));}
 static string Ip(byte[] b,int p,int n){return new IPAddress(Slice(b,p,n)).ToString();}
 static bool ValidIp(string ip){IPAddress a;if(!IPAddress.TryParse(ip,out a))return false;var x=a.GetAddressBytes();if(x.Length==4)return x[0]!=0 && x[0]!=127 && x[0]<224 && ip!="255.255.255.255";return !a.Equals(IPAddress.IPv6Any)&&!a.Equals(IPAddress.IPv6Loopback)&&!a.IsIPv6Multicast;}
 /// <summary>
 /// Every frame counts as a packet. A frame under 14 bytes has no complete Ethernet header and is
 /// counted invalid.
 /// </summary>
 public static void Frame(byte[] b,Report r)
 {
  r.Packets++;
  if(b.Length<14){r.Invalid++;return;}
  r.EthernetPackets++;
  // Source MAC is bytes 6–11 and the EtherType is at 12. p tracks where the payload starts once
  // the tags are stripped.
  string src=Mac(b,6),vlan="未见标签";int et=U16(b,12),p=14;
  var tags=new List<string>();
  // Peels 802.1Q, 802.1ad and 0x9100 tags, 4 bytes each, keeping the low 12 bits of each as the
  // VLAN ID. Outer 100 and inner 20 give "100/20". A fifth tag or a cut-off tag makes the frame
  // invalid.
  while(et==0x8100 || et==0x88a8 || et==0x9100)
  {
   if(p+4>b.Length || tags.Count==4){r.Invalid++;return;}
   tags.Add((U16(b,p)&0xfff).ToString());
   et=U16(b,p+2);p+=4;
  }
  if(tags.Count>0) vlan=string.Join("/",tags);
  bool seen=false;
  // Group bit of the destination MAC, which is set for both broadcast and multicast.
  bool broadcastDest=((b[0]&1)!=0);
  if(et==0x0806)
  {
   if(p+28>b.Length){r.Invalid++;return;}
   // Accepts only Ethernet/IPv4 ARP with 6- and 4-byte addresses and opcode 1 or 2. The sender MAC
   // is at +8, the sender IP at +14 and the target IP at +24.
   if(U16(b,p)==1 && U16(b,p+2)==0x0800 && b[p+4]==6 && b[p+5]==4 && (U16(b,p+6)==1 || U16(b,p+6)==2))
   {
    string spa=Ip(b,p+14,4),tpa=Ip(b,p+24,4),mac=Mac(b,p+8);
    if(ValidIp(spa)){r.Add(mac,spa,vlan,"ARP 源地址"+(spa==tpa?"（免费 ARP）":"；查询目标 "+tpa),"源地址已观测");seen=true;}
    else if(spa=="0.0.0.0" && ValidIp(tpa)){r.Add(mac,tpa,vlan,"ARP 地址冲突探测；尚不能确认已经使用","探测目标/待验证");seen=true;}
   }
  }
  else if(et==0x0800)
  {
   if(p+20>b.Length || (b[p]>>4)!=4){r.Invalid++;return;}
   int ihl=(b[p]&15)*4,tl=U16(b,p+2);
   // IHL is in 4-byte words and must be at least 20 bytes, and the total length must cover it.
   // ipEnd clamps to the captured bytes when the capture is shorter than the total length.
   if(ihl<20 || tl<ihl || p+ihl>b.Length){r.Invalid++;return;}
   int ipEnd=Math.Min(b.Length,p+tl);
   string ip=Ip(b,p+12,4);
   int udp=p+ihl;
   // Treated as DHCP only for UDP (17) that is not a fragment (mask 0x3fff covers the MF flag and
   // offset), has a full UDP header, and uses port 67 or 68 at both ends.
   bool dhcp=b[p+9]==17 && ((U16(b,p+6)&0x3fff)==0) && udp+8<=ipEnd && ((U16(b,udp)==67 || U16(b,udp)==68) && (U16(b,udp+2)==67 || U16(b,udp+2)==68));
   // Traffic sent to broadcast or multicast, and DHCP, goes through Add. Other unicast sources go
   // through AddUnicastSource.
   if(ValidIp(ip)){ if(broadcastDest || dhcp) r.Add(src,ip,vlan,"IPv4 源地址","源地址已观测"); else r.AddUnicastSource(src,ip,vlan,"IPv4 源地址"); seen=true; }
   if(dhcp)
   {
    // The UDP length includes the 8-byte header. The |= keeps seen true from the IPv4 source even
    // when the DHCP body adds nothing.
    int l=U16(b,udp+4);if(l>=8)seen |= Dhcp(b,udp+8,Math.Min(ipEnd,udp+l),vlan,r,src,ip);
   }
  }
  else if(et==0x86dd)
  {
   if(p+40>b.Length || (b[p]>>4)!=6){r.Invalid++;return;}
   string ip=Ip(b,p+8,16);
   if(ValidIp(ip))
   {
    bool ll=ip.StartsWith("fe80:",StringComparison.OrdinalIgnoreCase);
    // Neighbour discovery means ICMPv6 (58) with hop limit 255 and message type 133–137.
    bool discovery=b[p+6]==58 && b[p+7]==255 && p+41<=b.Length && b[p+40]>=133 && b[p+40]<=137;
    string basis="IPv6 源地址"+(ll?"（链路本地；访问需网卡作用域）":"");
    if(broadcastDest || ll || discovery) r.Add(src,ip,vlan,basis,"源地址已观测");
    else r.AddUnicastSource(src,ip,vlan,basis);
    seen=true;
   }
  }
  else if(et==0x88cc)
  {
   seen=Lldp(b,p,vlan,r,src);
  }
  else if(et<=1500)
  {
   // EtherType values of 1500 or less are 802.3 lengths, so the payload end is the smaller of that
   // length and the captured size.
   int end=Math.Min(b.Length,p+et);
   // LLC DSAP/SSAP 0x42 with control 0x03 is a spanning-tree BPDU.
   if(p+3<=end && b[p]==0x42 && b[p+1]==0x42 && b[p+2]==0x03)
   {
    r.Add(src,"仅 MAC",vlan,"STP 生成树报文；对端是交换机或网桥","仅发现链路设备","","疑似交换机");seen=true;
   }
   else if(p+8<=end && b[p]==0xaa && b[p+1]==0xaa && b[p+2]==0x03 && b[p+3]==0 && b[p+4]==0 && b[p+5]==0x0c)
   {
    int proto=U16(b,p+6);
    if(proto==0x2000) seen=Cdp(b,p+8,end,vlan,r,src);
    else if(proto==0x010b){r.Add(src,"仅 MAC",vlan,"PVST+ 生成树报文；对端是交换机","仅发现链路设备","","疑似交换机");seen=true;}
   }
  }
  // Any frame that reaches here without a finding still records its source MAC.
  if(!seen)r.Add(src,"仅 MAC",vlan,"以太网源 MAC；本报文未给出可用地址","仅发现链路设备");
 }
 /// <summary>
 /// Stops at NUL, drops bytes outside printable ASCII, keeps at most 64 characters and trims. The
 /// caller must keep p+n inside the buffer.
 /// </summary>
 static string Text(byte[] b,int p,int n)
 {
  var s=new StringBuilder();
  for(int i=0;i<n && s.Length<64;i++)
  {
   byte c=b[p+i];
   if(c==0)break;
   if(c>=32 && c<127)s.Append((char)c);
  }
  return s.ToString().Trim();
 }
 /// <summary>
 /// Skips null findings and empty values, so missing LLDP, CDP or DHCP fields add nothing.
 /// </summary>
 static void Hint(Finding f,string label,string value)
 {
  if(f!=null && value.Length>0)f.Identity.Add(label+"："+value);
 }
 /// <summary>
 /// Each TLV header packs a 7-bit type and a 9-bit length, and type 0 ends the list. Type 4 is the
 /// port, 5 the system name, and 7 the capabilities, whose enabled bits are read from the second
 /// word. Type 8 is a management address whose length byte counts the subtype too, hence al==n+1.
 /// </summary>
 static bool Lldp(byte[] b,int p,string vlan,Report r,string source)
 {
  string system="",port="";int capability=-1;var ips=new List<string>();
  while(p+2<=b.Length)
  {
   int h=U16(b,p),type=h>>9,len=h&0x1ff;p+=2;
   if(p+len>b.Length){r.Invalid++;break;}
   if(type==0)break;
   if(type==4)port=Text(b,p,len);
   if(type==5)system=Text(b,p,len);
   if(type==7 && len==4)capability=U16(b,p+2);
   if(type==8 && len>=2)
   {
    int al=b[p],fam=b[p+1],n=fam==1?4:fam==2?16:0;
    if(n>0 && al==n+1 && len>=al+1)
    {
     string ip=Ip(b,p+2,n);
     if(ValidIp(ip))ips.Add(ip);
    }
   }
   p+=len;
  }
  // Mask 0x14 tests the bridge (0x04) and router (0x10) bits, so enabled capabilities of 0x0004
  // mark a switch.
  bool sw=capability>=0 && (capability&0x14)!=0;
  string hint=sw?"疑似交换机":null;
  var items=new List<Finding>();
  foreach(string ip in ips)items.Add(r.Add(source,ip,vlan,"LLDP 管理地址公告","公告地址/待验证","",hint));
  if(items.Count==0 && (sw || system.Length>0 || port.Length>0))items.Add(r.Add(source,"仅 MAC",vlan,sw?"LLDP 公告启用了交换 / 路由能力":"LLDP 公告","仅发现链路设备","",hint));
  foreach(var item in items){Hint(item,"LLDP 系统名",system);Hint(item,"LLDP 端口",port);}
  return items.Count>0;
 }
 static bool Cdp(byte[] b,int p,int end,string vlan,Report r,string source)
 {
  // Skips the 4-byte CDP header. Each TLV length includes its own 4-byte header.
  if(p+4>end){r.Invalid++;return false;}
  p+=4;
  string device="",port="",platform="";long caps=-1;
  var ips=new List<string>();
  while(p+4<=end)
  {
   int type=U16(b,p),len=U16(b,p+2),v=p+4,l=len-4;
   if(len<4 || p+len>end){r.Invalid++;break;}
   if(type==1)device=Text(b,v,l);
   if(type==3)port=Text(b,v,l);
   if(type==6)platform=Text(b,v,l);
   if(type==4 && l==4)caps=(long)U16(b,v)*65536+U16(b,v+2);
   if(type==2 && l>=4)
   {
    // The address TLV starts with a 4-byte count, followed by entries of type, protocol length,
    // protocol, 16-bit address length and address. IPv4 is type 1 with the single protocol byte
    // 0xCC.
    int q=v+4,listEnd=v+l;
    while(q+2<=listEnd)
    {
     int plen=b[q+1];
     if(q+2+plen+2>listEnd)break;
     bool ipv4=b[q]==1 && plen==1 && b[q+2]==0xcc;
     int lengthAt=q+2+plen,alen=U16(b,lengthAt);
     if(lengthAt+2+alen>listEnd)break;
     if(ipv4 && alen==4)
     {
      string ip=Ip(b,lengthAt+2,4);
      if(ValidIp(ip))ips.Add(ip);
     }
     q=lengthAt+2+alen;
    }
   }
   p+=len;
  }
  // With no capabilities TLV, caps stays -1 and the peer is still hinted as a switch.
  bool sw=caps<0 || (caps&0x0f)!=0;
  string hint=sw?"疑似交换机":null;
  var items=new List<Finding>();
  foreach(string ip in ips)items.Add(r.Add(source,ip,vlan,"CDP 管理地址公告","公告地址/待验证","",hint));
  if(items.Count==0)items.Add(r.Add(source,"仅 MAC",vlan,"CDP 公告；对端是 Cisco 网络设备","仅发现链路设备","",hint));
  foreach(var item in items){Hint(item,"CDP 设备",device);Hint(item,"CDP 端口",port);Hint(item,"CDP 平台",platform);}
  return true;
 }
 /// <summary>
 /// Needs a full 236-byte BOOTP header plus the magic cookie, Ethernet hardware type with a 6-byte
 /// length, and op 1 or 2. chaddr is at +28, yiaddr at +16 and ciaddr at +12.
 /// </summary>
 static bool Dhcp(byte[] b,int p,int end,string vlan,Report r,string sourceMac,string sourceIp)
 {
  if(p+240>end||b[p+1]!=1||b[p+2]!=6||(b[p]!=1&&b[p]!=2)||b[p+236]!=99||b[p+237]!=130||b[p+238]!=83||b[p+239]!=99)return false;
  string mac=Mac(b,p+28),your=Ip(b,p+16,4),clientAddress=Ip(b,p+12,4),requested="";
  string serverIdentifier="",subnetMask="",hostname="",vendorClass="";
  int type=0,op=b[p];p+=240;
  while(p<end)
  {
   // Pad (0) and end (255) options have no length byte. A cut-off option counts as invalid and
   // returns without recording anything.
   int code=b[p++];if(code==255)break;if(code==0)continue;if(p>=end){r.Invalid++;return false;}
   int len=b[p++];if(p+len>end){r.Invalid++;return false;}
   if(code==53&&len==1)type=b[p];
   if(code==50&&len==4)requested=Ip(b,p,4);
   if(code==54&&len==4)serverIdentifier=Ip(b,p,4);
   if(code==1&&len==4)subnetMask=Ip(b,p,4);
   if(code==12)hostname=Text(b,p,len);
   if(code==60)vendorClass=Text(b,p,len);
   p+=len;
  }
  // For OFFER, ACK or NAK replies, the IP sender is called a server when there is no server
  // identifier or it matches the sender, and a relay otherwise.
  if(op==2 && (type==2 || type==5 || type==6) && ValidIp(sourceIp))r.Add(sourceMac,sourceIp,vlan,"DHCP 响应端"+(serverIdentifier.Length>0?"；服务标识 "+serverIdentifier:""),"源地址已观测","",serverIdentifier.Length==0||serverIdentifier==sourceIp?"DHCP服务器":"DHCP响应端/中继");
  // OFFER or ACK records yiaddr against the client's chaddr, along with the subnet mask.
  if(op==2 && (type==2||type==5) && ValidIp(your))
  {
   r.Add(mac,your,vlan,type==5?"DHCP ACK 给客户端分配的地址":"DHCP OFFER 提供的地址；尚未确认接受",type==5?"DHCP ACK":"提议地址/待验证",subnetMask,"DHCP客户端");return true;
  }
  // For client requests, ciaddr wins, with INFORM (8) labelled separately. Option 50 comes next,
  // and otherwise a placeholder is recorded.
  if(op==1 && type!=0)
  {
   Finding item;
   if(type==8 && ValidIp(clientAddress))
     item=r.Add(mac,clientAddress,vlan,"DHCP INFORM 仅请求参数；不能证明该 IP 是动态分配","源地址已观测","","DHCP参数请求");
   else if(ValidIp(clientAddress))
   {
    item=r.Add(mac,clientAddress,vlan,"DHCP 客户端当前使用的地址","源地址已观测","","DHCP客户端");
   }
   else if(ValidIp(requested))
     item=r.Add(mac,requested,vlan,"DHCP Option 50 请求地址；可能是历史租约","请求地址/待验证","","DHCP客户端");
   else item=r.Add(mac,"待分配",vlan,"DHCP 客户端请求；没有 DHCP 服务时拿不到分配地址","未取得 IPv4","","DHCP客户端");
   Hint(item,"DHCP 主机名",hostname);Hint(item,"DHCP 厂商类",vendorClass);
   return true;
  }
  return false;
 }
}

}

namespace BmcKit
{

public static partial class CaptureFile
{
 static uint U32(byte[] b,int p,bool le){return le?(uint)(b[p]|(b[p+1]<<8)|(b[p+2]<<16)|(b[p+3]<<24)):(uint)((b[p]<<24)|(b[p+1]<<16)|(b[p+2]<<8)|b[p+3]);}
 static ushort U16(byte[] b,int p,bool le){return le?(ushort)(b[p]|(b[p+1]<<8)):(ushort)((b[p]<<8)|b[p+1]);}
 /// <summary>
 /// A short read throws, so a truncated file aborts the whole Read rather than returning partial
 /// results.
 /// </summary>
 static byte[] ReadBytes(BinaryReader br,int n){var b=br.ReadBytes(n);if(b.Length!=n)throw new InvalidDataException(L.T("抓包文件被截断。","The capture file is truncated."));return b;}

 /// <summary>
 /// The PCAPNG block type 0x0A0D0D0A reads the same in either byte order. Rewinding lets each
 /// reader parse its header from the start.
 /// </summary>
 public static Report Read(string path,HashSet<string> locals)
 {
  var r=new Report(locals);
  using(var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read))
  using(var br=new BinaryReader(fs))
  {
   if(fs.Length<4) throw new InvalidDataException(L.T("不是有效的 PCAP / PCAPNG 文件。","Not a valid PCAP / PCAPNG file."));
   var first=ReadBytes(br,4);fs.Position=0;
   uint n=BitConverter.ToUInt32(first,0);
   if(n==0x0A0D0D0A) ReadNg(br,r); else ReadPcap(br,r);
  }
  return r;
 }

 /// <summary>
 /// Only link type 1 (Ethernet) is decoded. The copy makes frame.Length equal the captured length,
 /// which Frame uses as its bound.
 /// </summary>
 static void Decode(byte[] b,int p,int n,int link,Report r)
 {
  if(n<0||p<0||p+n>b.Length)throw new InvalidDataException(L.T("报文长度越界。","Packet length out of range."));
  if(link!=1){r.Packets++;r.Skipped++;return;}
  var frame=new byte[n];Buffer.BlockCopy(b,p,frame,0,n);Decoder.Frame(frame,r);
 }

 static void ReadPcap(BinaryReader br,Report r)
 {
  var hdr=ReadBytes(br,24);
  // Read as little-endian, a1b2c3d4 or the nanosecond a1b23c4d means a little-endian file, and the
  // byte-swapped forms mean big-endian. The link type is at header offset 20.
  uint magic=U32(hdr,0,true);
  bool le=magic==0xa1b2c3d4||magic==0xa1b23c4d;
  if(!le&&magic!=0xd4c3b2a1&&magic!=0x4d3cb2a1) throw new InvalidDataException(L.T("不支持的抓包文件格式。","Unsupported capture file format."));
  int link=(int)U32(hdr,20,le)&0xffff;
  while(br.BaseStream.Position<br.BaseStream.Length)
  {
   // Each record header is 16 bytes with the captured length at offset 8. The 16 MiB limit stops
   // huge allocations from a corrupt length.
   var p=ReadBytes(br,16);uint cap=U32(p,8,le);
   if(cap>16*1024*1024)throw new InvalidDataException(L.T("报文长度异常。","Abnormal packet length."));
   var b=ReadBytes(br,(int)cap);Decode(b,0,b.Length,link,r);
  }
 }
}

public class CommandResult{public int Code;public string Output;}

public class AdapterInfo
{
 public string Name,Description,Mac,State,Id;public int IfIndex,Ipv4Index;
 public NetworkInterfaceType Kind;
 /// <summary>
 /// null means not yet classified and is shown as pending.
 /// </summary>
 public bool? Physical;
 public string ClassificationReason="";
 public string DeviceType{get{return Physical==true?"物理网卡":(Physical==false?"虚拟网卡":"类型待确认");}}
 public override string ToString(){return Name+"  |  "+State+"  |  "+DeviceType+"  |  "+Mac+"  |  "+Description;}
}

}
