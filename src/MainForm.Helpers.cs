using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BmcKit {
  public partial class MainForm : Form {
    /// <summary>
    /// Runs an action on the form's thread. It is always posted, even from that thread, so the
    /// caller's own step finishes first; a form without a window, or one being closed, drops it.
    /// </summary>
    void Ui(Action action) {
      if (IsDisposed || !IsHandleCreated) return;
      try { BeginInvoke(action); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// True when the program runs as administrator. Otherwise the admin prompt names the operation,
    /// a restart there elevates the program (resuming the probe when resume is set), and the
    /// operation does not go ahead here.
    /// </summary>
    bool EnsureAdmin(string operation, bool resume) {
      if (AdminOverride != null ? AdminOverride() : Backend.IsAdmin()) return true;
      DialogResult answer;
      if (AdminPromptOverride != null) answer = AdminPromptOverride(operation);
      else using (var prompt = new AdminDialog(operation)) answer = prompt.ShowDialog(this);
      if (answer == DialogResult.OK) Elevate(resume);
      return false;
    }

    /// <summary>
    /// For the adapter, DHCP, scan and record actions, which need administrator rights but never
    /// resume a probe.
    /// </summary>
    bool NeedAdmin() { return EnsureAdmin(L.T("此操作", "This action"), false); }

    /// <summary>
    /// One line per adapter for the exit prompt: its name and what this program changed on it. Only
    /// adapters still present are listed; an unplugged one cannot be restored now and keeps its
    /// backup.
    /// </summary>
    List<KeyValuePair<string, string>> ModifiedAdapters(List<AdapterInfo> adapters, HashSet<string> owned) {
      var modified = new List<KeyValuePair<string, string>>();
      foreach (AdapterInfo a in adapters)
        if (owned.Contains(a.Id)) modified.Add(new KeyValuePair<string, string>(a.Name, DescribeChange(network.ReadBackup(a.Id))));
      return modified;
    }

    /// <summary>
    /// Alias mode added addresses beside the original ones, or cleared original ones, and names
    /// both; otherwise the IPv4 was replaced, and the original DHCP or static addresses are named.
    /// </summary>
    string DescribeChange(NetworkBackup change) {
      string comma = L.T("、", ", ");
      if (change.AliasMode) {
        string added = L.F("新增临时 IP {0}", "temporary IP {0} added", string.Join(comma, change.Added.Select(x => x.Ip)));
        if (change.Removed.Count == 0) return added;
        string cleared = L.F("已清除原有 IP {0}", "original IP {0} cleared", string.Join(comma, change.Removed.Select(x => x.Ip + " / " + x.Mask)));
        return change.Added.Count == 0 ? cleared : added + L.T("；", "; ") + cleared;
      }
      Txt before = change.Dhcp ? L.T("自动获取（DHCP）", "obtained automatically (DHCP)")
        : change.Addresses.Count == 0 ? L.T("无 IPv4", "no IPv4")
        : L.Mix(string.Join(comma, change.Addresses.Select(x => x.Ip + " / " + x.Mask)));
      return L.F("IPv4 改为 {0} / {1}，原为{2}", "IPv4 changed to {0} / {1}; it was {2}", change.AppliedIp, change.AppliedMask, before);
    }

    /// <summary>
    /// Runs off the UI thread at start: firewall rules left behind by a DHCP server that did not
    /// stop are removed. Changed adapters keep their backups for the restore button.
    /// </summary>
    List<string> StartupRecovery() {
      lock (networkLock) return network.RecoverFirewallRules();
    }

    /// <summary>
    /// Runs off the UI thread: what the running capture has written so far, converted and read.
    /// </summary>
    Report ReadLiveSnapshot() {
      return CaptureFile.Read(backend.ConvertEtl(backend.EtlPath), captureLocals ?? LocalMacs());
    }

    /// <summary>
    /// A snapshot holds only captured frames, so the lease the running DHCP server has
    /// acknowledged is added again, as the DHCP page's own events add it.
    /// </summary>
    void AddLiveLease() {
      DhcpEngine engine = dhcpService.Engine;
      if (report == null || !dhcpService.Running || engine == null) return;
      string mac, ip; bool acked;
      lock (engine.Sync) { mac = engine.LockedMac; ip = engine.ClientIp; acked = engine.AckSent; }
      if (acked && mac.Length > 0) report.Add(mac, ip, "未见标签", "本机 DHCP ACK 已发送；访问前核实客户端", "ACK已发送/待验证", engine.Mask, "DHCP客户端");
    }

    /// <summary>
    /// The link as seen after WatchLink's wait, read off the UI thread. An adapter no longer listed
    /// gives no answer, so the shown state stays.
    /// </summary>
    async Task<bool?> WaitCableCheck(AdapterInfo a, bool wasUp) {
      if (LinkOverride != null) return LinkOverride();
      NetworkInterface nic = await Task.Run(() => NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Id.Equals(a.Id, StringComparison.OrdinalIgnoreCase)));
      return nic == null ? (bool?)null : nic.OperationalStatus == OperationalStatus.Up;
    }

    /// <summary>
    /// Address actions need an IPv4 row; the restore and the DHCP page follow the adapter's
    /// backup and the DHCP server. Texts are rebuilt only when they change, or after a language
    /// switch clears the remembered ones.
    /// </summary>
    void NetworkControls() {
      AdapterInfo a = adapters.SelectedItem as AdapterInfo;
      Finding f = Selected();
      bool idle = !busy && !probing, running = dhcpService.Running;
      configure.Enabled = clearSubnet.Enabled = idle && a != null && f != null && !f.Local && DirectLink.IsIpv4(f.Ip);
      NetworkBackup backup = a == null ? null : network.ReadBackup(a.Id);
      bool changed = backup != null;
      modifiedChip.Visible = restore.Visible = changed;
      restore.Enabled = dhcpRestore.Enabled = idle && changed && !running;
      dhcpStart.Enabled = idle && a != null && !running;
      dhcpStop.Enabled = !busy && running;
      string modified = changed ? DescribeChange(backup) : "";
      if (modified != modifiedShown) {
        modifiedShown = modified;
        modifiedChip.Set(L.T("网卡已修改", "Adapter changed"), Tone.Warn);
        tips.SetToolTip(modifiedChip, modified);
      }
      DhcpEngine engine = running ? lastEngine : null;
      string facts = engine == null ? "-" : engine.ServerIp + "|" + engine.ClientIp + "|" + engine.Mask;
      if (facts != dhcpFactsShown) {
        dhcpFactsShown = facts;
        dhcpChip.Set(running ? L.T("运行中", "Running") : L.T("未启动", "Off"), running ? Tone.Ok : Tone.Neutral);
        if (engine != null) dhcpFacts.Set(new[] {
          new KeyValuePair<string, string>(L.T("本机地址", "Laptop address"), engine.ServerIp),
          new KeyValuePair<string, string>(L.T("分配给设备", "Given to device"), engine.ClientIp),
          new KeyValuePair<string, string>(L.T("掩码", "Mask"), engine.Mask) });
        dhcpFacts.Visible = engine != null;
      }
      SyncSelectionBar();
    }

    /// <summary>
    /// One target of a DefaultProfileProbe lane. True only the first time this address answers;
    /// a failed target is logged and a cancelled one just ends.
    /// </summary>
    async Task<bool> ProbeDefaultTarget(AdapterInfo adapter, ProbeTarget target, HashSet<string> locals, HashSet<string> excluded, Dictionary<string, string> added, HashSet<string> respondingAddresses, HashSet<string> answered, CancellationToken token) {
      probeResponded = respondingAddresses.Count;
      scanState.Text = L.F("探测中 · 已完成 {0}/{1} · 正在检查 {2} · 已响应 {3}", "Probing · {0}/{1} done · checking {2} · {3} answered", probeDone, probeTotal, target.Ip, probeResponded);
      UpdateHome();
      string local = null;
      bool first = false;
      Txt outcome;
      try {
        string ans = await Task.Run(() => {
          token.ThrowIfCancellationRequested();
          return DefaultProbeOverride != null ? DefaultProbeOverride(adapter, target, token) : ProbeOne(adapter, target, excluded, added, token, out local);
        });
        // An empty answer means nothing replied; locals are this laptop's MACs.
        if (ans.Length == 0) outcome = L.F("{0}：无响应", "{0}: no reply", target.Ip);
        else if (locals.Contains(ans)) outcome = L.F("{0}：本机地址，已忽略", "{0}: this laptop, ignored", target.Ip);
        else {
          // An address probed with two masks counts once.
          first = respondingAddresses.Add(target.Ip);
          if (local != null) answered.Add(local);
          outcome = L.F("{0}：有响应 / {1}", "{0}: answered / {1}", target.Ip, ans);
          if (report == null) report = new Report(locals);
          report.Add(ans, target.Ip, "未见标签", target.Profiles.Count > 0 ? "默认候选地址 ARP 响应；候选系列：" + string.Join(" / ", target.Profiles.Select(p => p.Model)) + "；品牌/设备身份待核实" : "指定网段 ARP 响应；设备身份待核实", "源地址已观测", "", null);
          ShowReport();
          Log(L.F("{0}。可在“探测 IP 地址”页打开网页。", "{0}. Open its web page on the Find IP address page.", outcome));
          QueueIdentify(adapter, ans, target.Ip);
        }
      } catch (OperationCanceledException) { return false; }
      catch (Exception ex) {
        outcome = L.Mix("{0}：{1}", target.Ip, ex.Message);
        Log(outcome);
      }
      probeDone++;
      foreach (DefaultProfile profile in target.Profiles) {
        List<Txt> results = probeResults[profile];
        // The first real result replaces the single waiting placeholder. The match is on its
        // Chinese text.
        if (results.Count == 1 && results[0].Zh == ProbeWaiting.Zh) results.Clear();
        results.Add(outcome);
        foreach (DataGridViewRow row in defaultsGrid.Rows)
          if (row.Tag == profile) row.Cells[4].Value = string.Join("\r\n", results.Select(x => (string)x));
      }
      return first;
    }

    /// <summary>
    /// A temporary IP is removed after the probe unless an answered source lies in its subnet.
    /// </summary>
    bool SilentSubnet(string ip, Dictionary<string, string> added, HashSet<string> answered) {
      return !answered.Any(x => IPv4Tools.Same(x, ip, added[ip]));
    }

    /// <summary>
    /// Runs off the UI thread. A failed removal is skipped, so the remaining addresses are still
    /// tried; the count says how many went.
    /// </summary>
    int RemoveTemporaryIps(AdapterInfo adapter, List<string> ips) {
      int removed = 0;
      lock (networkLock)
        foreach (string ip in ips)
          try { if (network.RemoveAdded(adapter, ip)) removed++; } catch (Exception) { }
      return removed;
    }
  }
}
