/*
 * These MainForm members back the default-address view: they describe the selected profile, open
 * its vendor sources, set which probe controls are enabled, and give the adapter a local source
 * address before resolving a target's MAC. PrepareSweepSource and ProbeOne both snapshot and
 * change adapter addresses under networkLock. Each address they add is written with its mask into
 * the caller's added map.
 */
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
      // With no profile selected, the detail box shows a no-match message and nothing else is
      // built.
      var p=SelectedProfile(); if(p==null){defaultDetail.Text=L.T("没有匹配的系列。","No matching series."); return;}
      // The candidate-mask note is shown only when the profile has a mask. The reference-only note
      // is shown only when it has no addresses, because such profiles never enable the scan
      // buttons.
      defaultDetail.Text=L.Mix("{0} · {1} · {2}\r\n{3}\r\n{4}{5}{6}",L.D(p.Kind),p.ModelText,L.F("资料依据：{0}","Source basis: {0}",L.D(p.Evidence)),p.NoteText,p.Mask.Length>0?L.F("候选掩码：{0}（不能据此确认设备当前掩码）\r\n","Candidate mask: {0} (this does not confirm the device's current mask)\r\n",p.Mask):L.Mix(""),p.Addresses.Length==0?L.T("仅供参考：没有固定地址、掩码未核实或存在资料冲突，不加入自动探测。\r\n","Reference only: no fixed address, an unverified mask or conflicting sources, so it is not probed automatically.\r\n"):L.Mix(""),DefaultProfiles.OfficialSources(p).Count>0?L.T("厂商官方资料：点右上角“查看官方说明”打开。","Vendor documentation: click \"Vendor docs\" at the top right."):L.T("此条目没有可直接打开的厂商官方资料。","This entry has no vendor documentation to open."));
    }
    /// <summary>
    /// The first URL that fails to open stops the rest and is passed to Error.
    /// </summary>
    void OpenOfficialSources(){var p=SelectedProfile(); if(p==null)return; try{foreach(var u in DefaultProfiles.OfficialSources(p))Process.Start(new ProcessStartInfo(u){UseShellExecute=true});}catch(Exception ex){Error(ex);}}
    void DefaultsControls(){
      // Does nothing while scanAll is null.
      if(scanAll==null)return; var a=adapters.SelectedItem as AdapterInfo;
      // Scanning needs an idle form, a selected adapter and directLink checked.
      bool ready=!busy&&!probing&&a!=null&&directLink.Checked;
      var p=SelectedProfile(); officialButton.Enabled=p!=null&&DefaultProfiles.OfficialSources(p).Count>0;
      scanSelected.Enabled=ready&&p!=null&&p.Addresses.Length>0;
      // Scan-all is enabled only if at least one grid row is tagged with a profile that has
      // addresses.
      scanAll.Enabled=ready&&defaultsGrid.Rows.Cast<DataGridViewRow>().Any(r=>r.Tag is DefaultProfile dp&&dp.Addresses.Length>0);
      scanSubnet.Enabled=ready&&subnetText.Text.Trim().Length>0;
      scanStop.Enabled=defaultProbeCancel!=null&&!defaultProbeCancel.IsCancellationRequested;
      // A non-null cancellation source means a probe is running, so the filters and subnet input
      // stay locked until it is cleared.
      defaultSearch.Enabled=defaultKind.Enabled=defaultBrand.Enabled=directLink.Enabled=subnetText.Enabled=defaultProbeCancel==null;
    }
    bool ProbeAdapterReady(AdapterInfo a) {
      // Physical may be null and still pass. Only an explicit false rejects the adapter, and
      // DefaultProbeOverride skips the link-up check.
      if(a!=null&&a.Ipv4Index>0&&a.Kind==NetworkInterfaceType.Ethernet&&a.Physical!=false&&(DefaultProbeOverride!=null||SelectedLinkUp())) return true;
      Log(L.T("默认管理 IP 探测需要选择已连接的有线 / USB 网卡。","Probing default IPs needs a connected wired / USB adapter.")); return false;
    }
    string PrepareSweepSource(AdapterInfo a,string subnet,List<string> locals,Dictionary<string,string> added){
      lock(networkLock){var before=network.Snapshot(a);var candidates=DirectLink.SweepSources(subnet,before.Addresses,locals);if(candidates.Count==0)throw new InvalidOperationException(L.T("该网段没有可用的本机临时地址。","No free temporary laptop address in this subnet."));
        // If the first candidate is already on the adapter, it is reused and nothing is added.
        if(before.Addresses.Any(x=>x.Ip==candidates[0]))return candidates[0];Exception last=null;
        // Candidates are tried in order with a /24 mask. An InvalidOperationException moves on to
        // the next one, and any other exception propagates.
        foreach(var source in candidates){try{network.AddSameSubnet(a,source,"255.255.255.0");added[source]="255.255.255.0";return source;}catch(InvalidOperationException ex){last=ex;}}
        throw last;
      }
    }
    string ProbeOne(AdapterInfo a,ProbeTarget target,HashSet<string> excluded,Dictionary<string,string> added,CancellationToken token,out string local) {
      local=null;
      // A target equal to a unicast address on any local interface is rejected.
      if(NetworkInterface.GetAllNetworkInterfaces().Any(n=>n.GetIPProperties().UnicastAddresses.Any(x=>x.Address.ToString()==target.Ip))) throw new InvalidOperationException(L.T("目标与本机 IP 相同，已跳过","same as a laptop IP, skipped"));
      var overlap=NetworkManager.Overlapping(NetworkManager.OtherNetworks(a),target.Ip,target.Mask);
      if(overlap!=null) throw new InvalidOperationException(L.F("与网卡“{0}”的网段重叠，已跳过","overlaps adapter \"{0}\", skipped",overlap));
      lock(networkLock){
        token.ThrowIfCancellationRequested();
        var before=network.Snapshot(a);
        // Excluded addresses still on the adapter are dropped from the exclusion list, so they can
        // be reused. Every profile's default address is excluded, so the source never takes a
        // known device IP.
        local=DefaultProfiles.SourceAddress(target,before.Addresses,excluded.Except(before.Addresses.Select(x=>x.Ip)).Concat(DefaultProfiles.All.SelectMany(p=>p.Addresses)));
        var chosen=local;
        // Add the address only when the adapter lacks it. Record it in added so the caller
        // removes it again when its subnet stays silent.
        if(!before.Addresses.Any(x=>x.Ip==chosen)){network.AddSameSubnet(a,local,target.Mask);added[local]=target.Mask;}
        // Later targets see this source as taken unless it is still on the adapter.
        excluded.Add(local);
      }
      token.ThrowIfCancellationRequested();
      // MAC resolution runs outside the lock, so other probes can change addresses meanwhile.
      return Discovery.ResolveMac(a,target.Ip,local);
    }
    void OpenRecords(){
      // The capture directory is created before the modal window opens, and the window is disposed
      // after it closes.
      try{Directory.CreateDirectory(captureDirectory);using(var r=new RecordWindow(captureDirectory,LocalMacs(),PrepareEtl){CaptureRunning=()=>backend.OwnsCapture})r.ShowDialog(this);}catch(Exception ex){Error(ex);}
    }
  }
}
