using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace BmcKit {
  public partial class MainForm : Form {
    void UpdateProfileDetail(){
      var p=SelectedProfile(); if(p==null){defaultDetail.Text=L.T("没有匹配的系列。","No matching series."); return;}
      defaultDetail.Text=L.Mix("{0} · {1} · {2}\r\n{3}\r\n{4}{5}{6}",L.D(p.Kind),p.ModelText,L.F("资料依据：{0}","Source basis: {0}",L.D(p.Evidence)),p.NoteText,p.Mask.Length>0?L.F("候选掩码：{0}（不能据此确认设备当前掩码）\r\n","Candidate mask: {0} (this does not confirm the device's current mask)\r\n",p.Mask):L.Mix(""),p.Addresses.Length==0?L.T("仅供参考：没有固定地址、掩码未核实或存在资料冲突，不加入自动探测。\r\n","Reference only: no fixed address, an unverified mask or conflicting sources, so it is not probed automatically.\r\n"):L.Mix(""),DefaultProfiles.OfficialSources(p).Count>0?L.T("厂商官方资料：点右上角“查看官方说明”打开。","Vendor documentation: click \"Vendor docs\" at the top right."):L.T("此条目没有可直接打开的厂商官方资料。","This entry has no vendor documentation to open."));
    }
    void OpenOfficialSources(){var p=SelectedProfile(); if(p==null)return; try{foreach(var u in DefaultProfiles.OfficialSources(p))Process.Start(new ProcessStartInfo(u){UseShellExecute=true});}catch(Exception ex){Error(ex);}}
    void DefaultsControls(){
      if(scanAll==null)return; var a=adapters.SelectedItem as AdapterInfo;
      // Probing needs the direct-link box checked and no other operation running.
      bool ready=!busy&&!probing&&a!=null&&directLink.Checked;
      var p=SelectedProfile(); officialButton.Enabled=p!=null&&DefaultProfiles.OfficialSources(p).Count>0;
      scanSelected.Enabled=ready&&p!=null&&p.Addresses.Length>0;
      scanAll.Enabled=ready&&defaultsGrid.Rows.Cast<DataGridViewRow>().Any(r=>r.Tag is DefaultProfile dp&&dp.Addresses.Length>0);
      scanSubnet.Enabled=ready&&subnetText.Text.Trim().Length>0;
      scanStop.Enabled=defaultProbeCancel!=null&&!defaultProbeCancel.IsCancellationRequested;
      // Filters and the subnet field stay locked while a probe's cancellation source exists.
      defaultSearch.Enabled=defaultKind.Enabled=defaultBrand.Enabled=directLink.Enabled=subnetText.Enabled=defaultProbeCancel==null;
    }
    bool ProbeAdapterReady(AdapterInfo a) {
      // Physical may be null and still pass. The link-up check is skipped when
      // DefaultProbeOverride is set.
      if(a!=null&&a.Ipv4Index>0&&a.Kind==NetworkInterfaceType.Ethernet&&a.Physical!=false&&(DefaultProbeOverride!=null||SelectedLinkUp())) return true;
      Log(L.T("默认管理 IP 探测需要选择已连接的有线 / USB 网卡。","Probing default IPs needs a connected wired / USB adapter.")); return false;
    }
    async Task ProbeDefaults(bool selectedOnly) {
      if(busy||probing)return; var a=adapters.SelectedItem as AdapterInfo; if(!ProbeAdapterReady(a))return;
      var profiles=selectedOnly?(SelectedProfile()==null?null:new List<DefaultProfile>{SelectedProfile()}):defaultsGrid.Rows.Cast<DataGridViewRow>().Select(r=>r.Tag as DefaultProfile).Where(p=>p!=null).ToList();
      if(profiles==null||profiles.Count==0){Log(L.T("请先选择一个默认管理 IP 条目。","Select a default management IP entry first."));return;}
      // DHCP discovery entries use the all-ones mask instead of the profile mask.
      var targets=profiles.SelectMany(p=>p.Addresses,(p,ip)=>new ProbeTarget(p,ip,p.Kind=="DHCP discovery"?"255.255.255.255":p.Mask)).ToList();
      // Confirmation is asked only when more than one IP will be probed.
      if(targets.Count>1&&MessageBox.Show(L.F("将顺序探测 {0} 个 IP，每个最多约 {1} 秒。继续？","This probes {0} IPs in turn — up to about {1} seconds each. Continue?",targets.Count,AppConstants.DefaultScanSeconds),L.T("Redfish 管理工具","Redfish Tool"),MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
      busy=probing=true;defaultProbeCancel=new CancellationTokenSource();DefaultsControls();SetRunning(true);SetStatus(L.T("探测默认管理 IP…","Probing default IPs…"),Color.RoyalBlue);
      var records=new Dictionary<string,string>(); var added=new Dictionary<string,string>();
      try{await RunProbe(a,profiles,targets,added);AddDefaultFindings(records);if(records.Count>0)SaveAll(records);}
      catch(OperationCanceledException){Log(L.T("默认管理 IP 探测已取消。","Probing the default IPs was cancelled."));SetStatus(L.T("已取消","Cancelled"),Color.DimGray);}
      catch(Exception ex){Error(ex);SetStatus(L.T("出错","Error"),Color.Firebrick);}
      finally{
        // Read the cancel state before disposing the source. If a cancel was requested,
        // SetRunning(false) is skipped at the end.
        CancellationTokenSource cancelSource=defaultProbeCancel;bool cancelWasRequested=cancelSource!=null&&cancelSource.IsCancellationRequested;if(cancelSource!=null)cancelSource.Dispose();
        try{
          if(added.Count>0){
            // First restore the whole adapter. Only if that throws are the temporary addresses
            // removed one by one.
            bool restored=false;try{await network.RestoreAsync(a);restored=true;}catch(Exception ex){Error(ex,L.T("恢复网卡失败","failed to restore adapter"));}
            // Each removal has its own catch, so one failed address does not stop the others from
            // being removed.
            if(!restored)foreach(var p in added){try{network.RemoveAddress(a,p.Key,p.Value);}catch(Exception ex){Error(ex,L.F("恢复临时 IP {0} 失败","failed to restore temporary IP {0}",p.Key));}}
          }
        }
        finally{if(defaultProbeCancel!=null){defaultProbeCancel.Dispose();defaultProbeCancel=null;}busy=probing=false;DefaultsControls();if(!cancelWasRequested)SetRunning(false);}
      }
    }
    async Task ScanSubnet(string text) {
      if(busy||probing)return; var a=adapters.SelectedItem as AdapterInfo; if(!ProbeAdapterReady(a))return;
      string subnet=DirectLink.ValidateSubnet(text);
      if(MessageBox.Show(L.F("将按 {0} 逐一获取资料（每个最多约 {1} 秒）。资料不是 Host 端口探测，不能确认端口是否开放。继续？","This looks up the device documentation for {0} one address at a time — up to about {1} seconds each. The documentation is not a host port probe and does not show whether a port is open. Continue?",subnet,AppConstants.DefaultScanSeconds),L.T("Redfish 管理工具","Redfish Tool"),MessageBoxButtons.OKCancel)!=DialogResult.OK)return;
      // Range(2,253) yields hosts .2 to .254 of the subnet's first three octets, so .1 and .255
      // are never probed. The mask is always /24.
      var targets=Enumerable.Range(2,253).Select(n=>new ProbeTarget(new DefaultProfile("Subnet scan",subnet,text,Array.Empty<string>(),"按资料匹配","","Complete host range"),subnet.Substring(0,subnet.LastIndexOf('.'))+$".{n}","255.255.255.0")).ToList();
      busy=probing=true;defaultProbeCancel=new CancellationTokenSource();DefaultsControls();SetRunning(true);SetStatus(L.T("扫描资料…","Looking up devices…"),Color.RoyalBlue);var records=new Dictionary<string,string>();var added=new Dictionary<string,string>();
      try{await RunProbe(a,new List<DefaultProfile>{new DefaultProfile("Subnet scan",subnet,text,Array.Empty<string>(),"按资料匹配","","Complete host range")},targets,added);AddDefaultFindings(records);if(records.Count>0)SaveAll(records);}
      catch(OperationCanceledException){Log(L.T("子网扫描已取消。","The subnet lookup was cancelled."));SetStatus(L.T("已取消","Cancelled"),Color.DimGray);}catch(Exception ex){Error(ex);SetStatus(L.T("出错","Error"),Color.Firebrick);}
      finally{
        var cancelSource=defaultProbeCancel;bool cancelWasRequested=cancelSource!=null&&cancelSource.IsCancellationRequested;if(cancelSource!=null)cancelSource.Dispose();
        try{
          if(added.Count>0){bool restored=false;try{await network.RestoreAsync(a);restored=true;}catch(Exception ex){Error(ex);}if(!restored)foreach(var p in added){try{network.RemoveAddress(a,p.Key,p.Value);}catch(Exception ex){Error(ex);}}}
        }finally{if(defaultProbeCancel!=null){defaultProbeCancel.Dispose();defaultProbeCancel=null;}busy=probing=false;DefaultsControls();if(!cancelWasRequested)SetRunning(false);}
      }
    }
    string PrepareSweepSource(AdapterInfo a,string subnet,List<string> locals,Dictionary<string,string> added){
      lock(networkLock){var before=network.Snapshot(a);var candidates=DirectLink.SweepSources(subnet,before.Addresses,locals);if(candidates.Count==0)throw new InvalidOperationException(L.T("该网段没有可用的本机临时地址。","No free temporary laptop address in this subnet."));
        if(before.Addresses.Any(x=>x.Ip==candidates[0]))return candidates[0];Exception last=null;
        foreach(var source in candidates){try{network.AddSameSubnet(a,source,"255.255.255.0");added[source]="255.255.255.0";return source;}catch(InvalidOperationException ex){last=ex;}}
        throw last;
      }
    }
    string ProbeOne(AdapterInfo a,ProbeTarget target,HashSet<string> excluded,Dictionary<string,string> added,CancellationToken token,out string local) {
      local=null;
      if(NetworkInterface.GetAllNetworkInterfaces().Any(n=>n.GetIPProperties().UnicastAddresses.Any(x=>x.Address.ToString()==target.Ip))) throw new InvalidOperationException(L.T("目标与本机 IP 相同，已跳过","same as a laptop IP, skipped"));
      // Skip targets whose subnet overlaps another adapter's network, so a temporary address never
      // puts two adapters on one subnet.
      var overlap=NetworkManager.Overlapping(NetworkManager.OtherNetworks(a),target.Ip,target.Mask);
      if(overlap!=null) throw new InvalidOperationException(L.F("与网卡“{0}”的网段重叠，已跳过","overlaps adapter \"{0}\", skipped",overlap));
      // Snapshot, choice and add run as one step under networkLock, so parallel workers cannot
      // pick the same address.
      lock(networkLock){
        token.ThrowIfCancellationRequested();
        var before=network.Snapshot(a);
        // The source address may not be one this run already used and that is no longer on the
        // adapter. It may also not be any default address from any profile, so the laptop never
        // takes a device's own default IP.
        local=DefaultProfiles.SourceAddress(target,before.Addresses,excluded.Except(before.Addresses.Select(x=>x.Ip)).Concat(DefaultProfiles.All.SelectMany(p=>p.Addresses)));
        // An out parameter cannot be captured by the lambda below, so its value is copied to
        // chosen.
        var chosen=local;
        // Add the address only when the adapter lacks it. Record it in added so the caller's
        // finally block removes it again.
        if(!before.Addresses.Any(x=>x.Ip==chosen)){network.AddSameSubnet(a,local,target.Mask);added[local]=target.Mask;}
        excluded.Add(local);
      }
      token.ThrowIfCancellationRequested();
      return Discovery.ResolveMac(a,target.Ip,local);
    }
    async Task RunProbe(AdapterInfo a,List<DefaultProfile> profiles,List<ProbeTarget> targets,Dictionary<string,string> added) {
      string oldBanner=banner.Text,oldNames=errors.Text;
      var tested=new List<TestResult>();
      var local=new HashSet<string>(new[]{a.Address});
      const int maxParallel=4; var next=0;
      async Task worker(){
        while(true){
          defaultProbeCancel.Token.ThrowIfCancellationRequested();
          // Interlocked.Increment gives each worker its own index. Next starts at 0, so the first
          // index taken is 0, and a worker stops once the index reaches targets.Count.
          int index=Interlocked.Increment(ref next)-1;if(index>=targets.Count)break;var target=targets[index];
          SetStatus(L.F("默认管理 IP {0}/{1}：{2}","Default management IP {0}/{1}: {2}",index+1,targets.Count,target.Ip),Color.RoyalBlue);
          banner.Text="";errors.Text="";string mac=null,resolvedLocal=null,found=null,err=null;
          try{
            // When DefaultProbeOverride is set it replaces ProbeOne, so no laptop addresses are
            // added.
            try{mac=await Task.Run(()=>DefaultProbeOverride!=null?DefaultProbeOverride(a,target,defaultProbeCancel.Token):ProbeOne(a,target,local,added,defaultProbeCancel.Token,out resolvedLocal),defaultProbeCancel.Token);found=DefaultProfiles.Look(mac,Macs.Hints(mac,"","",""))?.Model;}
            catch(OperationCanceledException){throw;}
            catch(Exception ex){err=ex.Message;}
          }finally{if(resolvedLocal!=null)lock(networkLock)local.Add(resolvedLocal);}
          // A target cut short by a cancel adds no result.
          if(defaultProbeCancel.Token.IsCancellationRequested)defaultProbeCancel.Token.ThrowIfCancellationRequested();
          var note=L.F("默认管理 IP；{0}；{1}；timeout {2}s；{3}","Default management IP; {0}; {1}; timeout {2}s; {3}",target.Profile.Kind,target.Profile.Evidence,AppConstants.DefaultScanSeconds,err==null&&found==null?target.Profile.NoteText:L.Mix(""));
          tested.Add(new TestResult{Kind=target.Profile.Kind,Ip=target.Ip,Port="HTTPS",Secure=true,Banner=banner.Text,Certificate=mac,Mac=mac,Manufacturer=found,Errors=errors.Text,Note=note});
        }
      }
      // Running count is the worker count plus one. For example, 253 targets give 4 + 1 = 5, and 2
      // targets give 3.
      SetRunning(true,Math.Min(maxParallel,targets.Count)+1);
      // With no targets no worker starts, and WhenAll completes at once.
      var workers=Enumerable.Range(0,Math.Min(maxParallel,targets.Count)).Select(_=>worker()).ToArray();
      await Task.WhenAll(workers);
      if(defaultProbeCancel!=null)defaultProbeCancel.Token.ThrowIfCancellationRequested();
      // Results are grouped under a profile when their note contains its model. A profile without
      // an address is listed as "DHCP".
      foreach(var p in profiles) AddTestDevice(new DiscoverResult{Source=L.T("默认管理 IP","Default management IP"),Ip=p.Addresses.FirstOrDefault()??"DHCP",Port="HTTPS",Secure=true,Pretests=tested.Where(x=>x.Note.Contains(p.Model)).ToArray()});
      banner.Text=oldBanner;errors.Text=oldNames;
    }
    void OpenRecords(){
      try{Directory.CreateDirectory(captureDirectory);using(var r=new RecordWindow(captureDirectory,LocalMacs(),async f=>{var result=await Task.Run(()=>Discovery.CaptureLldp(f,AppConstants.LldpSeconds));if(result.Lldp!=null)AddDiscovery(result);return await Task.Run(()=>Discovery.DescribeCapture(f));}){CaptureRunning=()=>backend.OwnsCapture})r.ShowDialog(this);}catch(Exception ex){Error(ex);}
    }
  }
}
