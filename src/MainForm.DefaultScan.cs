/*
 * Starts default-address probes and /24 subnet sweeps on the selected adapter, and filters the
 * list of default profiles. The async void wrappers let UI handlers start the Task-returning
 * methods. Both Task paths first check busy, probing and the direct-link box, then the adapter and
 * admin rights, and pass their targets to DefaultProfileProbe. A sweep passes an empty profile
 * list with targets built from the subnet, while a profile probe uses the profiles' own targets
 * with an empty address dictionary.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;

namespace BmcKit {
  public partial class MainForm : Form {
    private async void ProbeSelectedDefaults() {
      await ProbeDefaults(true);
    }

    private async void ProbeDefaults() {
      await ProbeDefaults(false);
    }

    /// <summary>
    /// The subnet text is read from the field at the moment of the call.
    /// </summary>
    private async void ScanSubnet() {
      await ScanSubnet(subnetText.Text);
    }

    private async Task ScanSubnet(string text) {
      if (busy || probing || !directLink.Checked) return;
      AdapterInfo a = adapters.SelectedItem as AdapterInfo;
      string subnet;
      // Subnet24 reports bad input as an ArgumentException, whose message is shown in the scan
      // state and logged.
      try { subnet = DirectLink.Subnet24(text); } catch (ArgumentException ex) {
        scanState.Text = L.F("网段无效 · {0}", "Invalid subnet · {0}", new object[] { ex.Message });
        Log(scanState.Text);
        return;
      }
      // The adapter and admin checks come after parsing, so a bad subnet is reported even when
      // neither would pass.
      if (!ProbeAdapterReady(a) || !NeedAdmin()) return;
      // This holds every unicast address on every interface, IPv4 and IPv6, as text. It keeps the
      // temporary source from clashing with a laptop address and keeps laptop addresses out of the
      // targets.
      List<string> locals = NetworkInterface.GetAllNetworkInterfaces()
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(x => x.Address.ToString()).ToList();
      // This maps each temporary address that PrepareSweepSource adds to its mask and is handed on
      // to DefaultProfileProbe.
      Dictionary<string, string> added = new Dictionary<string, string>();
      // ip stays empty when the override is set, and then the log line below gets no
      // temporary-address suffix.
      string ip = "";
      // With DefaultProbeOverride set, no temporary address is added and no overlap check runs.
      if (DefaultProbeOverride == null) {
        // Checked before any address is added, so a clash with another adapter's /24 leaves the
        // system unchanged.
        string overlap = NetworkManager.Overlapping(NetworkManager.OtherNetworks(a), subnet, "255.255.255.0");
        if (overlap != null) {
          scanState.Text = L.F("未扫描 · 网段 {0}（掩码 255.255.255.0）与网卡“{1}”的网段重叠，扫描会影响该网卡的访问。",
            "Not scanned · subnet {0} (mask 255.255.255.0) overlaps adapter \"{1}\"; scanning would disturb its traffic.",
            new object[] { subnet, overlap });
          Log(scanState.Text);
          return;
        }
        busy = true; ControlsState();
        scanState.Text = L.F("正在为所选网卡准备网段 {0}（掩码 255.255.255.0）的临时地址…",
          "Preparing a temporary address in subnet {0} (mask 255.255.255.0) on the selected adapter…", new object[] { subnet });
        // This runs off the UI thread under networkLock. A candidate already on the adapter is
        // reused; otherwise each candidate is tried until one can be added.
        try { ip = await Task.Run(delegate { return PrepareSweepSource(a, subnet, locals, added); }); }
        catch (Exception ex) {
          scanState.Text = L.T("未扫描 · 详见日志", "Not scanned · see the log"); Error(ex); return;
        }
        finally { busy = false; ControlsState(); }
      }
      // Local addresses and the temporary source address are excluded from the targets. When ip is
      // empty, that extra entry matches nothing.
      List<ProbeTarget> targets = DirectLink.SubnetTargets(subnet, locals.Concat(new string[] { ip }));
      Log(L.F("开始扫描网段 {0}（掩码 255.255.255.0），共 {1} 个地址{2}。只检查地址上有没有设备，不登录。",
        "Scanning subnet {0} (mask 255.255.255.0): {1} addresses{2}. It only checks whether a device is at each address; nothing logs in.",
        new object[] { subnet, targets.Count, ip.Length > 0
          ? L.F("，本机临时地址 {0}", ", temporary laptop address {0}", new object[] { ip })
          : L.Mix("", new object[0]) }));
      // The profile list is empty because sweep targets come from the subnet, not from profiles.
      await DefaultProfileProbe(a, new List<DefaultProfile>(), targets, added);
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
      // The admin check only runs when at least one target exists.
      if (targets.Count == 0 || !NeedAdmin()) return;
      // A fresh dictionary means a profile probe starts with no recorded temporary addresses.
      await DefaultProfileProbe(a, candidates, targets, new Dictionary<string, string>());
    }
    #endregion
    #region Reports

    IEnumerable<DefaultProfile> FilteredDefaults() {
      string kind = FilterKey(defaultKind);
      string brand = FilterKey(defaultBrand);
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
