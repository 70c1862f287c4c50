using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;

namespace BmcKit {
  public partial class MainForm : Form {
    private async void ApplyDefaults() {
      await ProbeDefaults(true);
    }

    private async void ProbeDefaults() {
      await ProbeDefaults(false);
    }

    private async void ScanSubnet() {
      await ScanSubnet(subnetText.Text);
    }

    private async Task ScanSubnet(string text) {
      if (busy || probing || !directLink.Checked) return;
      AdapterInfo a = adapters.SelectedItem as AdapterInfo;
      string network;
      try { network = DirectLink.Subnet24(text); } catch (ArgumentException ex) {
        scanState.Text = (string)L.F("网段无效 · {0}", "Invalid subnet · {0}", new object[] { ex.Message });
        Log(scanState.Text);
        return;
      }
      if (!ProbeAdapterReady(a) || !NeedAdmin()) return;
      List<string> locals = NetworkInterface.GetAllNetworkInterfaces()
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(x => x.Address.ToString()).ToList();
      Dictionary<string, string> added = new Dictionary<string, string>();
      string ip = "";
      // With DefaultProbeOverride set, no temporary address is added and no overlap check runs.
      if (DefaultProbeOverride == null) {
        // Checked before any address is added, so a clash with another adapter's /24 leaves the
        // system unchanged.
        string overlap = NetworkManager.Overlapping(NetworkManager.OtherNetworks(a), network, "255.255.255.0");
        if (overlap != null) {
          scanState.Text = (string)L.F("未扫描 · 网段 {0}（掩码 255.255.255.0）与网卡“{1}”的网段重叠，扫描会影响该网卡的访问。",
            "Not scanned · subnet {0} (mask 255.255.255.0) overlaps adapter \"{1}\"; scanning would disturb its traffic.",
            new object[] { network, overlap });
          Log(scanState.Text);
          return;
        }
        busy = true; ControlsState();
        scanState.Text = (string)L.F("正在为所选网卡准备网段 {0}（掩码 255.255.255.0）的临时地址…",
          "Preparing a temporary address in subnet {0} (mask 255.255.255.0) on the selected adapter…", new object[] { network });
        try { ip = await Task.Run(delegate { return PrepareSweepSource(a, network, locals, added); }); }
        catch (Exception ex) {
          scanState.Text = (string)L.T("未扫描 · 详见日志", "Not scanned · see the log"); Error(ex); return;
        }
        finally { busy = false; ControlsState(); }
      }
      // Local addresses and the temporary source address are excluded from the targets. When ip is
      // empty, that extra entry matches nothing.
      List<ProbeTarget> targets = DirectLink.SubnetTargets(network, locals.Concat(new string[] { ip }));
      Log((string)L.F("开始扫描网段 {0}（掩码 255.255.255.0），共 {1} 个地址{2}。只检查地址上有没有设备，不登录。",
        "Scanning subnet {0} (mask 255.255.255.0): {1} addresses{2}. It only checks whether a device is at each address; nothing logs in.",
        new object[] { network, targets.Count, ip.Length > 0
          ? L.F("，本机临时地址 {0}", ", temporary laptop address {0}", new object[] { ip })
          : L.Mix("", new object[0]) }));
      await RunProbe(a, new List<DefaultProfile>(), targets, added);
    }

    private async Task RunProbe(AdapterInfo a, List<DefaultProfile> candidates, List<ProbeTarget> targets, Dictionary<string, string> added) {
      if (targets.Count == 0 || !NeedAdmin()) return;
      HashSet<string> locals = new HashSet<string>(NetworkInterface.GetAllNetworkInterfaces()
        .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(x => x.Address.ToString()));
      HashSet<string> excluded = new HashSet<string>(locals);
      UsefulAddresses.PreservedSources(a, added, excluded);
      int responded = 0, finished = 0;
      HashSet<string> respondingAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      HashSet<string> answered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
      int next = 0;
      CancellationToken token = sweepCts.Token;
      // All lanes share next, finished and responded without a lock. This relies on each lane
      // resuming on the UI thread after every await, which the control updates inside the loop
      // already need.
      Func<Task> lane = async delegate() {
        while (!token.IsCancellationRequested && next < targets.Count) {
          ProbeTarget target = targets[next++];
          scanState.Text = (string)L.F("探测中 · 已完成 {0}/{1} · 正在检查 {2} · 已响应 {3}",
            "Probing · {0}/{1} done · checking {2} · {3} answered",
            new object[] { finished, targets.Count, target.Ip, responded });
          probeDone = finished; probeResponded = responded;
          UpdateHome();
          string local = null;
          Txt outcome;
          try {
            string ans = await Task.Run(delegate() {
              token.ThrowIfCancellationRequested();
              return DefaultProbeOverride != null
                ? DefaultProbeOverride(a, target, token)
                : ProbeOne(a, target, excluded, added, token, out local);
            });
            // An empty answer means nothing replied.
            if (ans.Length == 0) {
              outcome = L.F("{0}：无响应", "{0}: no reply", new object[] { target.Ip });
            } else if (locals.Contains(ans)) {
              outcome = L.F("{0}：本机地址，已忽略", "{0}: this laptop, ignored", new object[] { target.Ip });
            } else {
              // Counts each target address once, even if a later probe of the same address answers
              // again.
              if (respondingAddresses.Add(target.Ip)) responded++;
              if (local != null) answered.Add(local);
              outcome = L.F("{0}：有响应 / {1}", "{0}: answered / {1}", new object[] { target.Ip, ans });
              if (report == null) report = new Report(locals);
              report.Add(ans, target.Ip, "未见标签", target.Profiles.Count > 0 ? "默认候选地址 ARP 响应；候选系列：" + string.Join(" / ", target.Profiles.Select(p => p.Model)) + "；品牌/设备身份待核实" : "指定网段 ARP 响应；设备身份待核实", "源地址已观测", "", null);
              ShowReport();
              Log((string)L.F("{0}。可在“探测 IP 地址”页打开网页。", "{0}. Open its web page on the Find IP address page.", new object[] { outcome }));
              QueueIdentify(a, ans, target.Ip);
            }
          } catch (OperationCanceledException) { break; }
          catch (Exception ex) {
            outcome = L.Mix("{0}：{1}", new object[] { target.Ip, ex.Message });
            Log((string)outcome);
          }
          finished++;
          foreach (DefaultProfile profile in target.Profiles) {
            List<Txt> results = probeResults[profile];
            // The first real result replaces the single waiting placeholder. The match is on its
            // Chinese text.
            if (results.Count == 1 && results[0].Zh == ProbeWaiting.Zh) results.Clear();
            results.Add(outcome);
            foreach (DataGridViewRow row in defaultsGrid.Rows)
              if (row.Tag == profile) row.Cells[4].Value = string.Join("\r\n", results.Select(x => (string)x));
          }
        }
      };
      // Starts between 1 and Sweep.MaxConcurrency lanes and never more than there are targets.
      // With 3 targets, at most 3 lanes run.
      Task[] lanes = Enumerable.Range(0, Math.Max(1, Math.Min(Sweep.MaxConcurrency, targets.Count)))
        .Select(i => lane()).ToArray();
      await Task.WhenAll(lanes);
      // Temporary addresses that never carried an answered probe are removed. Those that got a
      // reply stay on the adapter.
      List<string> unused = added.Values.Where(ip => !answered.Contains(ip)).ToList();
      if (unused.Count == 0) return;
      await Task.Run(delegate {
        int removed = 0;
        // Removal runs under networkLock. A failed removal is skipped, so the remaining addresses
        // are still tried.
        lock(networkLock) {
          foreach (string ip in unused)
            try { if (network.RemoveAdded(a, ip)) removed++; } catch (Exception) {}
        }
        return removed;
      });
    }

    #region Async actions
    private async Task ProbeDefaults(bool selectedOnly) {
      if (busy || probing || !directLink.Checked) return;
      AdapterInfo a = adapters.SelectedItem as AdapterInfo;
      if (!ProbeAdapterReady(a)) return;
      // With no selected profile the list is empty, and the target check below returns early.
      List<DefaultProfile> candidates = selectedOnly
        ? new DefaultProfile[] {SelectedProfile()}.Where(p => p != null).ToList()
        : defaultsGrid.Rows.Cast<DataGridViewRow>().Select(r => (DefaultProfile)r.Tag).ToList();
      List<ProbeTarget> targets = DefaultProfiles.Targets(candidates);
      if (targets.Count == 0 || !NeedAdmin()) return;
      await RunProbe(a, candidates, targets, new Dictionary<string, string>());
    }
    #endregion
    #region Reports

    IEnumerable<DefaultProfile> FilteredDefaults() {
      string kind = defaultKindFilter.SelectedItem != null ? (string)((Txt)defaultKindFilter.SelectedItem).V : "";
      string brand = defaultBrandFilter.SelectedItem != null ? (string)((Txt)defaultBrandFilter.SelectedItem).V : "";
      string query = GuiSupport.NormalizeSearch(defaultSearch.Text);
      // An empty kind, brand or query disables that filter. The query matches either the search
      // text or the evidence text.
      return DefaultProfiles.All.Where(p =>
        (kind.Length == 0 || p.Kind == kind) &&
        (brand.Length == 0 || DefaultProfiles.Brand(p) == brand) &&
        (query.Length == 0 ||
          p.SearchText.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
          ((string)L.D(p.Evidence)).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0));
    }
    #endregion
  }
}
